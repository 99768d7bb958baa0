/*
 * Routes rotary-axis diagnostics to AxisTrafficLog and gates the full-trajectory log path behind a
 * process environment variable. Log and BoundedLogPath always use AxisTrafficLog's path, while
 * CurrentPath reports it only when the variable is set.
 */
using System;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>桌面进程旋转轴日志委托。完整轨迹由环境变量显式开启。</summary>
    public static class RotaryAxisDesktopLog
    {
        public const string FullTrajectoryTraceEnvironmentVariable = "TELVIBEX_ROTARY_FULL_TRAJECTORY_TRACE";

        /// <summary>true = 以进程环境变量显式开启完整轨迹；默认 false。</summary>
        public static bool IsFullTrajectoryTraceEnabled
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(FullTrajectoryTraceEnvironmentVariable);
                // Only the exact string "1" enables tracing; "true" or " 1" does not. The variable
                // is re-read on every access.
                return string.Equals(value, "1", StringComparison.Ordinal);
            }
        }

        /// <summary>当前日志文件路径；未启用完整轨迹时为 null</summary>
        public static string CurrentPath
        {
            get
            {
                if (!IsFullTrajectoryTraceEnabled)
                    return null;

                return AxisTrafficLog.CurrentPath;
            }
        }

        /// <summary>诊断日志文件路径。</summary>
        public static string BoundedLogPath
        {
            get
            {
                return AxisTrafficLog.CurrentPath;
            }
        }

        /// <summary>
        /// 写入旋转轴诊断信息。
        /// </summary>
        public static void Log(string message)
        {
            AxisTrafficLog.Log(message);
        }
    }
}
