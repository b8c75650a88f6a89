/*
 * Writes a plain-text log of screen, DPI and control layout details. Initialize picks the file
 * path and truncates the file, and the logging methods format lines and send them through Log. Log
 * appends under a lock and does nothing while the path is empty, so calls made before Initialize,
 * or after both locations failed, are dropped. The Log* methods wrap their work in try/catch and
 * record an error message as a log line instead of throwing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// 调试日志记录器 - 用于记录UI布局相关信息
    /// </summary>
    public static class UIDebugLogger
    {
        /// <summary>
        /// Empty means logging is off; it stays empty until Initialize succeeds in one of its two
        /// locations.
        /// </summary>
        private static string _logFilePath = string.Empty;
        /// <summary>
        /// Serializes appends within this process, so concurrent Log calls each write their whole
        /// line in turn.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// 初始化日志文件
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // 保存到程序运行目录
                string programDir = AppDomain.CurrentDomain.BaseDirectory;
                // The path is set before the file is written, so if the write fails the catch
                // replaces it with the desktop path.
                _logFilePath = Path.Combine(programDir, "UI_Debug_Log.txt");
                
                // 清空或创建日志文件
                File.WriteAllText(_logFilePath, string.Empty);
                
                // These header lines go through Log, which only works because _logFilePath is
                // already set.
                Log("=== UI布局调试日志 ===");
                Log($"日志创建时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Log($"程序路径: {programDir}");
                Log("");
            }
            catch (Exception ex)
            {
                // 如果在程序目录创建失败，尝试保存到桌面
                try
                {
                    string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    _logFilePath = Path.Combine(desktopDir, "UI_Debug_Log.txt");
                    // The fallback file starts with the error that sent logging here; the normal
                    // header lines are not written in this case.
                    File.WriteAllText(_logFilePath, $"初始化失败，使用备用路径: {ex.Message}\n\n");
                }
                catch
                {
                    // Clearing the path turns every later Log call into a no-op rather than
                    // retrying the write.
                    _logFilePath = string.Empty;
                }
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        public static void Log(string message)
        {
            if (string.IsNullOrEmpty(_logFilePath))
                return;

            try
            {
                lock (_lockObject)
                {
                    // Each message becomes its own line, and the file is opened and closed per
                    // call, so nothing stays buffered in this class between calls.
                    File.AppendAllText(_logFilePath, message + Environment.NewLine);
                }
            }
            catch
            {
                // 静默失败，避免影响正常程序运行
            }
        }

        /// <summary>
        /// 记录系统信息
        /// </summary>
        public static void LogSystemInfo()
        {
            try
            {
                Log("=== 系统环境信息 ===");
                Log($"操作系统: {Environment.OSVersion}");
                Log($"系统位数: {(Environment.Is64BitOperatingSystem ? "64位" : "32位")}");
                Log($"进程位数: {(Environment.Is64BitProcess ? "64位" : "32位")}");
                Log($".NET版本: {Environment.Version}");
                Log("");

                Log("=== 屏幕信息 ===");
                Log($"主屏幕分辨率: {Screen.PrimaryScreen.Bounds.Width} x {Screen.PrimaryScreen.Bounds.Height}");
                Log($"主屏幕工作区: {Screen.PrimaryScreen.WorkingArea.Width} x {Screen.PrimaryScreen.WorkingArea.Height}");
                Log($"屏幕数量: {Screen.AllScreens.Length}");
                
                for (int i = 0; i < Screen.AllScreens.Length; i++)
                {
                    var screen = Screen.AllScreens[i];
                    Log($"  屏幕{i + 1}: {screen.Bounds.Width}x{screen.Bounds.Height}, 主屏幕:{screen.Primary}");
                }

                // 获取DPI信息
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // A Graphics for window handle zero reports the desktop DPI; dividing by 96
                    // gives the scale, so 144 DPI logs 150.0% and 1.50.
                    float dpiX = g.DpiX;
                    float dpiY = g.DpiY;
                    Log("");
                    Log("=== DPI信息 ===");
                    Log($"DPI X: {dpiX} ({dpiX / 96f * 100f:F1}%)");
                    Log($"DPI Y: {dpiY} ({dpiY / 96f * 100f:F1}%)");
                    Log($"DPI缩放比例: {dpiX / 96f:F2}");
                }

                Log("");
            }
            catch (Exception ex)
            {
                Log($"记录系统信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录窗体信息
        /// </summary>
        public static void LogFormLayout(Form form)
        {
            try
            {
                Log("=== 窗体布局信息 ===");
                Log($"窗体名称: {form.Name}");
                Log($"窗体标题: {form.Text}");
                Log($"窗体大小: {form.Size.Width} x {form.Size.Height}");
                Log($"客户区大小: {form.ClientSize.Width} x {form.ClientSize.Height}");
                Log($"窗体位置: X={form.Location.X}, Y={form.Location.Y}");
                Log($"窗体状态: {form.WindowState}");
                Log($"窗体边框: {form.FormBorderStyle}");
                Log($"自动缩放模式: {form.AutoScaleMode}");
                Log($"自动缩放尺寸: {form.AutoScaleDimensions.Width} x {form.AutoScaleDimensions.Height}");
                Log($"当前自动缩放尺寸: {form.CurrentAutoScaleDimensions.Width} x {form.CurrentAutoScaleDimensions.Height}");
                
                // 计算缩放比例
                float scaleX = form.CurrentAutoScaleDimensions.Width / form.AutoScaleDimensions.Width;
                // Ratio of current to designed scaling dimensions; designed 96x96 and current
                // 144x144 gives 1.500. If AutoScaleDimensions is zero, the float division gives
                // Infinity or NaN instead of throwing.
                float scaleY = form.CurrentAutoScaleDimensions.Height / form.AutoScaleDimensions.Height;
                Log($"实际缩放比例: X={scaleX:F3}, Y={scaleY:F3}");
                Log("");
            }
            catch (Exception ex)
            {
                Log($"记录窗体信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录控件信息
        /// </summary>
        public static void LogControlLayout(Control control, string description = "", int indent = 0)
        {
            try
            {
                // Two spaces per level, so at indent 2 the header line has four leading spaces and
                // the property lines six.
                string indentStr = new string(' ', indent * 2);
                string controlType = control.GetType().Name;
                string controlName = string.IsNullOrEmpty(control.Name) ? "(无名称)" : control.Name;
                
                Log($"{indentStr}[{controlType}] {controlName} {description}");
                Log($"{indentStr}  大小: {control.Size.Width} x {control.Size.Height}");
                Log($"{indentStr}  位置: X={control.Location.X}, Y={control.Location.Y}");
                Log($"{indentStr}  边界: {control.Bounds}");
                Log($"{indentStr}  Dock: {control.Dock}");
                Log($"{indentStr}  Anchor: {control.Anchor}");
                Log($"{indentStr}  可见: {control.Visible}");
                Log($"{indentStr}  Padding: {control.Padding}");
                Log($"{indentStr}  Margin: {control.Margin}");
                
                // 记录容器类控件的额外信息
                if (control is Panel || control is TabControl || control is SplitContainer)
                {
                    Log($"{indentStr}  子控件数量: {control.Controls.Count}");
                }
            }
            catch (Exception ex)
            {
                Log($"记录控件信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归记录所有控件
        /// </summary>
        public static void LogControlTree(Control control, int indent = 0, int maxDepth = 3)
        {
            // The depth check comes before logging, so with the default maxDepth of 3 the root and
            // three levels below it are written, four in total; deeper children are never visited.
            if (indent > maxDepth)
                return;

            try
            {
                // LogControlLayout catches its own errors, so a failure on one control still lets
                // its children be walked.
                LogControlLayout(control, "", indent);

                foreach (Control child in control.Controls)
                {
                    LogControlTree(child, indent + 1, maxDepth);
                }
            }
            catch (Exception ex)
            {
                Log($"记录控件树失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录关键控件信息
        /// </summary>
        public static void LogKeyControls(Form form)
        {
            try
            {
                Log("=== 关键控件信息 ===");

                // 查找 TabControl
                var tabControls = FindControl<TabControl>(form, "tabControl2");
                // Null when no TabControl has that exact name, in which case the tab section is
                // skipped and only the grid and panel lists follow.
                if (tabControls != null)
                {
                    Log("主TabControl (tabControl2):");
                    LogControlLayout(tabControls, "", 1);
                    foreach (TabPage page in tabControls.TabPages)
                    {
                        Log($"  标签页: {page.Text}");
                        LogControlLayout(page, "", 2);
                    }
                }

                // 查找 DataGridView
                var grids = FindControls<DataGridView>(form);
                Log("");
                Log($"找到 {grids.Count} 个DataGridView:");
                foreach (var grid in grids)
                {
                    LogControlLayout(grid, "", 1);
                }

                // 查找 Panel
                var panels = FindControls<Panel>(form);
                Log("");
                Log($"找到 {panels.Count} 个Panel:");
                foreach (var panel in panels)
                {
                    // Unnamed panels still count in the total above but get no detailed entry.
                    if (!string.IsNullOrEmpty(panel.Name))
                    {
                        LogControlLayout(panel, "", 1);
                    }
                }

                Log("");
            }
            catch (Exception ex)
            {
                Log($"记录关键控件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Depth-first: a control is tested before its children, and its whole subtree is searched
        /// before the next sibling, so the first match in that order wins; null when none matches.
        /// </summary>
        private static T? FindControl<T>(Control parent, string name) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                if (control is T typedControl && control.Name == name)
                    return typedControl;

                var found = FindControl<T>(control, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Collects every match in the same depth-first order, nested ones included; because the
        /// test is "is T", subclasses count too, so asking for Panel also gathers controls derived
        /// from Panel.
        /// </summary>
        private static System.Collections.Generic.List<T> FindControls<T>(Control parent) where T : Control
        {
            var list = new System.Collections.Generic.List<T>();
            foreach (Control control in parent.Controls)
            {
                if (control is T typedControl)
                    list.Add(typedControl);

                list.AddRange(FindControls<T>(control));
            }
            return list;
        }

        /// <summary>
        /// 记录分隔线
        /// </summary>
        public static void LogSeparator()
        {
            Log("");
            Log("========================================");
            Log("");
        }

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        public static string GetLogFilePath()
        {
            // Empty before Initialize, or when both log locations failed.
            return _logFilePath;
        }
    }
}
