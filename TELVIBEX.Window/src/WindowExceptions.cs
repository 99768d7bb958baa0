/*
 * Import errors: one signals a skipped lens as a cancellation, the other reports a missing lens
 * serial as an I/O error.
 */
using System.IO;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 用户取消导入镜头时抛出的转换期异常。
    /// </summary>
    internal sealed class LensConflictSkippedException : OperationCanceledException
    {
        internal LensConflictSkippedException() : base("已略过此镜头档，镜头库未更改。")
        {
        }
    }
    /// <summary>
    /// 缺少 20 位机身编号时抛出的转换期异常。
    /// </summary>
    internal sealed class LensSerialNumberRequiredException : IOException
    {
        internal LensSerialNumberRequiredException() : base("The lens file has no lens/scanner SN. Enter the lens SN before importing it.")
        {
        }
    }
}
