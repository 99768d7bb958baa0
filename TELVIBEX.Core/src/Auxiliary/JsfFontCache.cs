/*
 * Keeps one parsed JsfFont per absolute file path for the whole process, so repeated lookups of
 * the same file share one instance until Clear empties the cache; GetOrLoad checks and fills the
 * dictionary under a single lock.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// 按绝对路径缓存 <see cref="JsfFont"/>，避免交互式生成和重复执行多次解析同一个字体文件。
    /// </summary>
    public static class JsfFontCache
    {
        // 字体描述文件通常较大，所有调用点共享同一实例能显著降低运行时内存和 GC 压力。
        private static readonly object _Lock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, JsfFont> _Cache = new Dictionary<string, JsfFont>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 获取字体缓存；路径为空时返回 null，交给调用方使用内置字体或选择默认字体。
        /// </summary>
        /// <param name="path">字体文件路径。</param>
        /// <returns>已解析的字体；路径为空或解析失败时返回对应结果。</returns>
        public static JsfFont GetOrLoad(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // Resolving to a full path first makes relative and absolute spellings of one file map
            // to the same key.
            string fullPath = System.IO.Path.GetFullPath(path);
            lock (_Lock)
            {
                if (_Cache.TryGetValue(fullPath, out var cached))
                    return cached;

                // 在单次锁内完成读取和登记，确保相同路径始终得到同一个字体实例。
                var font = JsfFont.Load(fullPath);
                // If JsfFont.Load throws, nothing is stored for the path; whatever it returns,
                // null included, is cached and returned on later calls.
                _Cache[fullPath] = font;
                return font;
            }
        }

        /// <summary>
        /// 清空字体缓存；交互式生成和执行结束后统一调用，释放引用。
        /// </summary>
        public static void Clear()
        {
            lock (_Lock)
                _Cache.Clear();
        }
    }
}
