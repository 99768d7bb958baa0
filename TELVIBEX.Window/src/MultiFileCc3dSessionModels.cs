/*
 * Records a file's identity (full path, length, last-write time, SHA-256) and can later rehash the
 * file from disk to prove it has not changed. A selection snapshots one enabled manifest item, its
 * IO mask and expected value, and fingerprints of its source file and of the manifest. The
 * persistence exception carries a retry action for when saving state fails after marking has
 * already finished.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window
{
    /// <summary>弹窗创建时捕获的源文件身份；每次比较必须重新读取磁盘。</summary>
    internal sealed record MultiFileSourceFingerprint(string FullPath, long Length, DateTime LastWriteUtc, string Sha256)
    {
        internal static MultiFileSourceFingerprint Capture(string path)
        {
            var full = Path.GetFullPath(path);
            var info = new FileInfo(full);
            if (!info.Exists) throw new FileNotFoundException("选中的加工文件不存在。", full);
            // Length and write time are taken before hashing so they can be compared afterwards; a
            // file rewritten during the hash is rejected instead of getting a mixed fingerprint.
            long length = info.Length; var write = info.LastWriteTimeUtc;
            string hash;
            using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                hash = Convert.ToHexString(SHA256.HashData(stream));
            // FileInfo caches its values, so without Refresh the comparison below would see the
            // old length and time.
            info.Refresh();
            if (!info.Exists || info.Length != length || info.LastWriteTimeUtc != write)
                throw new IOException("选中的加工文件在读取时发生变化，请保存完成后重试。");
            return new(full, length, write, hash);
        }

        /// <summary>
        /// Record equality compares all four fields, so a change to any of them throws; a missing
        /// file throws FileNotFoundException from Capture.
        /// </summary>
        internal void RequireUnchanged()
        { if (Capture(FullPath) != this) throw new IOException("选中的加工文件已变化，请重新准备；本轮未覆盖文件。"); }
    }

    /// <summary>只持有一份扁平明细和同一次解析得到的 mask/expected 值。</summary>
    internal sealed class MultiFileCc3dSelection
    {
        internal readonly MultiFileMarkDocument Document;
        internal readonly MultiFileMarkItem Item;
        internal readonly string ManifestPath;
        internal readonly string StoredFileName;
        internal readonly MultiFileSourceFingerprint Source;
        internal readonly MultiFileSourceFingerprint ManifestFingerprint;
        private readonly ushort _mask;
        private readonly ushort _expected;

        internal MultiFileCc3dSelection(MultiFileMarkDocument document, MultiFileMarkItem item)
        {
            // The item must be in the document's list and enabled.
            if (document is null || item is null || !document.Items.Contains(item) || !item.Enabled)
                throw new InvalidOperationException("请在清单中选择一个已启用的加工文档。");
            Document = document; Item = item; ManifestPath = document.FileName;
            StoredFileName = item.FileName; _mask = item.IoMask; _expected = item.IoExpectedValue;
            Source = MultiFileSourceFingerprint.Capture(item.ResolveFileName(document.FileName));
            // A blank manifest name leaves ManifestFingerprint null.
            if (!string.IsNullOrWhiteSpace(ManifestPath)) ManifestFingerprint = MultiFileSourceFingerprint.Capture(ManifestPath);
        }

        /// <summary>
        /// Checks only in-memory fields, not the disk.
        /// </summary>
        internal void RequireCurrent()
        {
            if (!Document.Items.Contains(Item) || !Item.Enabled || Item.FileName != StoredFileName ||
                Document.FileName != ManifestPath || Item.IoMask != _mask || Item.IoExpectedValue != _expected)
                throw new InvalidOperationException("多文档选中作业或清单已变化，请重新准备。");
        }
    }

    /// <summary>激光终态已完成后的状态写入失败；调用方必须保留机器停止以供恢复。</summary>
    internal sealed class MultiFileCc3dPersistenceException : IOException
    {
        internal readonly Action RetryPersistence;
        internal MultiFileCc3dPersistenceException(Exception inner, Action retry)
            : base("该文档已加工成功，但加工状态保存失败。请点击清单“保存”重试；恢复前暂停新的加工。", inner)
        { RetryPersistence = retry; }
    }
}
