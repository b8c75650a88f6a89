/*
 * Empty logging entry points. Three carry Conditional("DEBUG"), so their calls are dropped when
 * DEBUG is undefined. WriteError has no attribute, so its calls stay in every build but do
 * nothing.
 */
using System.Diagnostics;

namespace AldaLia
{
    /// <summary>
    /// 控制台输出帮助类
    /// 
    /// 调试日志方法使用 [Conditional("DEBUG")] 属性
    /// - Release 模式：调用点被编译器完全移除，零运行时开销
    /// 
    /// 所有方法均不产生输出
    /// </summary>
    public static class ConsoleHelper
    {
        [Conditional("DEBUG")]
        public static void WriteLine(string? message)
        {
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string format, params object[] args)
        {
        }

        public static void WriteError(string? message)
        {
        }

        [Conditional("DEBUG")]
        public static void WriteWarning(string? message)
        {
        }
    }
}
