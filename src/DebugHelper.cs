/*
 * Writes debug messages to the console, and most methods add a fixed tag such as [DATABASE], [UI]
 * or [ERROR]. Every method carries Conditional("DEBUG"), so the compiler drops calls to them,
 * including evaluation of their arguments, from any build where DEBUG is not defined. The methods
 * themselves still remain in the assembly.
 */
using System;

namespace AldaLia
{
    /// <summary>
    /// 调试辅助工具类
    /// 仅在DEBUG配置下输出调试信息，Release配置下自动移除所有调试代码
    /// </summary>
    public static class DebugHelper
    {
        /// <summary>
        /// 输出调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// 输出格式化调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteLine(string format, params object[] args)
        {
            // Same format rules as Console.WriteLine: a placeholder index beyond the supplied args
            // throws FormatException.
            Console.WriteLine(format, args);
        }

        /// <summary>
        /// 输出调试信息不换行（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Write(string message)
        {
            // No newline is written, so the next output continues on the same line.
            Console.Write(message);
        }

        /// <summary>
        /// 输出带前缀的调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteLineWithPrefix(string prefix, string message)
        {
            Console.WriteLine($"[{prefix}] {message}");
        }

        /// <summary>
        /// 输出数据库调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteDatabase(string message)
        {
            Console.WriteLine($"[DATABASE] {message}");
        }

        /// <summary>
        /// 输出广告系统调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteAd(string message)
        {
            Console.WriteLine($"[AD] {message}");
        }

        /// <summary>
        /// 输出UI调试信息（仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteUI(string message)
        {
            Console.WriteLine($"[UI] {message}");
        }

        /// <summary>
        /// 输出错误信息（仅DEBUG模式，生产环境应使用专门的日志系统）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteError(string message)
        {
            Console.WriteLine($"[ERROR] {message}");
        }

        /// <summary>
        /// 输出异常信息（包含堆栈跟踪，仅DEBUG模式）
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteException(System.Exception ex, string context = "")
        {
            // An empty context adds nothing to the tag, while context "Load" gives [EXCEPTION in
            // Load].
            string contextInfo = string.IsNullOrEmpty(context) ? "" : $" in {context}";
            Console.WriteLine($"[EXCEPTION{contextInfo}] {ex.Message}");
            // StackTrace is null for an exception that was never thrown; interpolation then prints
            // just the tag.
            Console.WriteLine($"[STACK] {ex.StackTrace}");
        }
    }
}
