/*
 * Rescales an already laid-out WinForms dialog for the current monitor DPI, treating 144 DPI
 * (150%) as the design baseline. ApplyDpiScaling reads the horizontal DPI once, divides it by 144,
 * and passes that single factor to every helper. The form's own size is changed first. Then each
 * descendant control, parents before children, has its font, its size and its padding and margin
 * adjusted. Every helper maps the factor to a fixed multiplier through the same four bands (at
 * most 0.7, at most 0.85, at most 1.1, above), so in-between DPIs snap to a band instead of
 * scaling proportionally. Nothing records that a form was already scaled, so calling it twice
 * compounds the changes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// 对话框DPI调整工具类 - 解决高DPI设置问题
    /// 
    /// 功能：
    /// - 检测当前系统DPI设置
    /// - 自动调整对话框尺寸和字体大小
    /// - 提供统一的DPI调整接口
    /// 
    /// 使用方法：
    /// DialogDpiManager.ApplyDpiScaling(dialog);
    /// </summary>
    public static class DialogDpiManager
    {
        /// <summary>
        /// 基准DPI值 - 144 DPI(150%缩放)作为基准
        /// 150%缩放设置(144 DPI) = 1.5 × 96 DPI
        /// </summary>
        private const float BaseDpi = 144f;

        /// <summary>
        /// 应用DPI缩放到对话框
        /// </summary>
        /// <param name="dialog">需要调整的对话框</param>
        public static void ApplyDpiScaling(Form dialog)
        {
            // Any exception from here on is swallowed. That can leave the form with some controls
            // resized and others not, and nothing reports it.
            try
            {
                // 强制使用当前实际的DPI设置
                using (Graphics g = dialog.CreateGraphics())
                {
                    // Only DpiX is read. At 96 DPI the factor is 96/144 ≈ 0.667, at 120 DPI about
                    // 0.833, and at 192 DPI about 1.333.
                    var scaleFactor = g.DpiX / BaseDpi;
                    
                    // 如果缩放因子接近1.0，则不需要调整
                    if (Math.Abs(scaleFactor - 1.0f) < 0.1f)
                    {
                        // Factors within 0.1 of 1.0 stop here, so the 1.0 band in the helpers
                        // below is reached only by factors just outside that window, such as those
                        // between 0.85 and 0.9.
                        Console.WriteLine($"  缩放因子接近1.0，跳过缩放");
                        return;
                    }

                    // 针对不同DPI设置调整窗体尺寸
                    ScaleDialogSize(dialog, scaleFactor);
                    
                    // 递归调整所有子控件
                    ScaleControlsRecursive(dialog, scaleFactor);
                    
                    // 输出窗体最终尺寸
                    Console.WriteLine($"  窗体最终尺寸: {dialog.Size}");
                    
                    // 特别调试状态栏和TabControl的位置
                    DebugStatusBar(dialog);
                }
            }
            catch (Exception)
            {
                // 静默处理错误，确保关闭时不会崩溃
            }
        }

        /// <summary>
        /// 调整窗体尺寸
        /// </summary>
        private static void ScaleDialogSize(Form dialog, float scaleFactor)
        {
            // 计算尺寸缩放比例，但使用更保守的缩放策略
            // 高DPI模式下，我们需要考虑DPI缩放后控件自动放大的影响
            float sizeScaleFactor = GetSizeScaleFactor(scaleFactor);
            
            // 计算新的尺寸
            var newWidth = (int)(dialog.Width * sizeScaleFactor);
            // The multiplier comes from the band table, not from the DPI factor itself. At 96 DPI
            // the factor 0.667 maps to 0.85, so an 800×600 form becomes 680×510.
            var newHeight = (int)(dialog.Height * sizeScaleFactor);
            
            // 考虑最小和最大尺寸限制
            newWidth = Math.Max(500, Math.Min(1200, newWidth));
            // The form is kept between 500×400 and 1200×800 whatever its design size. A
            // 1400px-wide form at multiplier 1.05 becomes 1200 wide, and a 450px-high form at 0.85
            // gives 382, which is lifted back to 400.
            newHeight = Math.Max(400, Math.Min(800, newHeight));
            
            // 调整窗体尺寸
            dialog.Size = new Size(newWidth, newHeight);
        }
        
        /// <summary>
        /// 获取尺寸缩放系数
        /// </summary>
        private static float GetSizeScaleFactor(float dpiScaleFactor)
        {
            // The bands line up with common settings against the 144 baseline: 96 DPI gives about
            // 0.667, 120 DPI about 0.833, 144 DPI 1.0, and 168 DPI and up exceed 1.1. The other
            // band helpers below use the same thresholds.
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                return 0.85f; // 窗体尺寸缩小到85%
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                return 0.9f; // 减少窗体尺寸10%
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                return 1.0f; // 保持原始尺寸
            }
            else // 175% DPI及以上
            {
                return 1.05f; // 略微增加窗体尺寸
            }
        }

        /// <summary>
        /// 递归调整所有控件
        /// </summary>
        private static void ScaleControlsRecursive(Control parent, float scaleFactor)
        {
            // 处理所有子控件
            foreach (Control control in parent.Controls)
            {
                // 调整当前控件
                ScaleControl(control, scaleFactor);
                
                // 递归处理子控件
                if (control.HasChildren)
                {
                    // Children are visited only after their parent has been processed. ScaleFont
                    // relies on this, because a container's font has already been changed when its
                    // children are checked.
                    ScaleControlsRecursive(control, scaleFactor);
                }
            }
        }

        /// <summary>
        /// 调整单个控件
        /// </summary>
        private static void ScaleControl(Control control, float scaleFactor)
        {
            // A failure in any of the three steps skips the remaining steps for this control only.
            // The recursion still continues with its children and siblings.
            try
            {
                // 调整字体
                ScaleFont(control, scaleFactor);
                
                // 调整尺寸
                ScaleControlSize(control, scaleFactor);
                
                // 调整Padding, Margin等
                ScalePadding(control, scaleFactor);
            }
            catch (Exception)
            {
                // 静默处理错误，确保关闭时不会崩溃
            }
        }

        /// <summary>
        /// 调整控件字体大小
        /// </summary>
        private static void ScaleFont(Control control, float scaleFactor)
        {
            // A control inside a scaled container that inherits the container's font already has
            // the scaled font; scaling it again would shrink nested text once per level.
            if (control.Font != null && !(control.Parent != null && !(control.Parent is Form) && control.Font.Equals(control.Parent.Font)))
            {
                // 计算字体缩放比例
                float fontScaleFactor = GetFontScaleFactor(scaleFactor);
                
                // 计算新字号
                float originalFontSize = control.Font.Size;
                // At 96 DPI a 9pt font times 0.9 is 8.1, which is raised to the 8pt floor; the
                // change of 1.0 exceeds 0.5, so the font becomes 8pt. At 120 DPI the same 9pt font
                // gives 8.55, a change of only 0.45, so it is left alone.
                float newFontSize = originalFontSize * fontScaleFactor;
                
                // 应用字号限制
                newFontSize = Math.Max(8.0f, Math.Min(16.0f, newFontSize));
                
                // 只有在字号改变时才应用新字体
                if (Math.Abs(newFontSize - originalFontSize) > 0.5f)
                {
                    // Family and style are kept; only the size changes.
                    control.Font = new Font(
                        control.Font.FontFamily, 
                        newFontSize, 
                        control.Font.Style);
                }
            }
        }
        
        /// <summary>
        /// 获取控件字体缩放系数
        /// </summary>
        private static float GetFontScaleFactor(float dpiScaleFactor)
        {
            // Font multipliers are milder than the control size multipliers in the same band (0.9
            // against 0.75 in the lowest band), so text shrinks less than the boxes around it.
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                return 0.9f; // 减少字体大小10%
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                return 0.95f; // 减少字体大小5%
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                return 1.0f; // 保持原始大小
            }
            else // 175% DPI及以上
            {
                return 1.05f; // 略微增加字体大小
            }
        }

        /// <summary>
        /// 调整控件尺寸
        /// </summary>
        private static void ScaleControlSize(Control control, float scaleFactor)
        {
            // 计算控件尺寸缩放系数，考虑DPI模式
            float controlSizeScale = GetControlSizeScale(scaleFactor);

            // 特殊处理某些控件类型
            if (control is GroupBox)
            {
                // 分组框：根据DPI调整高度
                if (control.Height > 0)
                {
                    // At 96 DPI a 120px group box becomes 90px. The 35px floor keeps small boxes
                    // from collapsing, and width is never touched.
                    int newHeight = (int)(control.Height * controlSizeScale);
                    // 限制分组框最小高度（较高的分组框按比例缩小，不截断内容）
                    newHeight = Math.Max(35, newHeight);
                    // 只有在有显著改变时才修改高度
                    if (Math.Abs(newHeight - control.Height) > 1)
                    {
                        // 直接修改Height属性，避免影响Width
                        control.Height = newHeight;
                    }
                }
            }
            else if (control is Button)
            {
                // 按钮：根据DPI调整高度
                if (control.Height > 0)
                {
                    // At 96 DPI a 32px button becomes 24px, which is inside the 18–50 range.
                    // Changes of one pixel or less are ignored so that rounding alone causes no
                    // resize.
                    int newHeight = (int)(control.Height * controlSizeScale);
                    // 限制按钮高度范围
                    newHeight = Math.Max(18, Math.Min(50, newHeight));
                    if (Math.Abs(newHeight - control.Height) > 1)
                    {
                        control.Height = newHeight;
                    }
                }
            }
            else if (control is TextBox)
            {
                // 输入框：根据DPI同时调整宽度和高度
                int originalWidth = control.Width;
                // Text box height does not use the shared control size multiplier; it uses its own
                // table in GetTextBoxHeight.
                int originalHeight = control.Height;
                
                // The 200–600 width clamp never widens a box past its designed width: a designed
                // 100px text box stays 100px.
                int newWidth = (int)(originalWidth * controlSizeScale);
                // At 96 DPI a 300px-wide box becomes 225px wide, and its 24px height times 0.67
                // gives 16, which is also the floor.
                int newHeight = GetTextBoxHeight(originalHeight, scaleFactor);
                
                // 限制输入框宽度范围
                newWidth = Math.Max(Math.Min(200, originalWidth), Math.Min(600, newWidth));
                // 限制输入框高度范围
                newHeight = Math.Max(16, Math.Min(40, newHeight));

                // Size and MinimumSize are set to the same value so layout cannot shrink the box
                // below it. A MaximumSize axis of 0 means no limit and is kept that way; a nonzero
                // limit is replaced by the new size.
                if (newWidth != originalWidth || newHeight != originalHeight)
                {
                    control.Size = new Size(newWidth, newHeight);
                    control.MinimumSize = new Size(newWidth, newHeight);
                    if (control.MaximumSize.Width > 0 || control.MaximumSize.Height > 0)
                    {
                        control.MaximumSize = new Size(
                            control.MaximumSize.Width == 0 ? 0 : newWidth,
                            control.MaximumSize.Height == 0 ? 0 : newHeight
                        );
                    }
                }
            }
            else if (control is RadioButton || control is CheckBox)
            {
                // 单选按钮和复选框：两个方向都按DPI调整
                int newWidth = (int)(control.Width * controlSizeScale);
                // Both axes scale. At 96 DPI a 120×17 check box gives 90×12, and the height floor
                // then lifts it to 15.
                int newHeight = (int)(control.Height * controlSizeScale);
                
                // 限制最小尺寸，确保可点击性
                newWidth = Math.Max(25, Math.Min(200, newWidth));
                newHeight = Math.Max(15, Math.Min(30, newHeight));

                // The new size is applied only when either axis moves by more than one pixel.
                if (Math.Abs(newWidth - control.Width) > 1 || Math.Abs(newHeight - control.Height) > 1)
                {
                    control.Size = new Size(newWidth, newHeight);
                }
            }
            else if (control is TabControl)
            {
                // TabControl：针对高DPI缩放问题进行特殊处理
                TabControl tabControl = control as TabControl;
                // Only the TabControl's height is changed; width and location stay as designed,
                // and the console lines are diagnostic only.
                Size originalTabSize = tabControl.Size;
                Point originalLocation = tabControl.Location;
                
                Console.WriteLine($"[DPI调试] TabControl原始信息:");
                Console.WriteLine($"  名称: {tabControl.Name}");
                Console.WriteLine($"  原始尺寸: {originalTabSize}");
                Console.WriteLine($"  原始位置: {originalLocation}");
                Console.WriteLine($"  Dock: {tabControl.Dock}");
                Console.WriteLine($"  Anchor: {tabControl.Anchor}");
                Console.WriteLine($"  当前DPI缩放因子: {scaleFactor:F2}");
                
                // 根据DPI缩放调整TabControl高度
                int newTabHeight = GetTabControlHeight(tabControl.Height, scaleFactor);
                // Uses the same one-pixel tolerance as the other control kinds.
                if (Math.Abs(newTabHeight - tabControl.Height) > 1)
                {
                    Console.WriteLine($"  调整前高度: {tabControl.Height}");
                    tabControl.Height = newTabHeight;
                    Console.WriteLine($"  调整后高度: {tabControl.Height}");
                }
                
                // 输出父容器信息
                if (tabControl.Parent != null)
                {
                    Console.WriteLine($"  父容器: {tabControl.Parent.GetType().Name}");
                    Console.WriteLine($"  父容器尺寸: {tabControl.Parent.Size}");
                    Console.WriteLine($"  在父容器中的位置: {tabControl.Location}");
                }
            }
            else if (control is FlowLayoutPanel || control is TableLayoutPanel)
            {
                // 布局面板：根据DPI调整高度
                if (control.Height > 0)
                {
                    // At 96 DPI a 40px panel becomes 30px, and heights are confined to 20–100.
                    // Controls that match none of these branches, such as labels and plain panels,
                    // keep their size.
                    int newHeight = (int)(control.Height * controlSizeScale);
                    // 限制面板高度范围
                    newHeight = Math.Max(20, Math.Min(100, newHeight));
                    if (Math.Abs(newHeight - control.Height) > 1)
                    {
                        control.Height = newHeight;
                    }
                }
            }
        }
        
        /// <summary>
        /// 获取文本框在当前DPI下的高度
        /// </summary>
        private static int GetTextBoxHeight(int originalHeight, float dpiScaleFactor)
        {
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                // Text box heights use their own multipliers (0.67 in the lowest band), separate
                // from the 0.75 used for other controls.
                return (int)(originalHeight * 0.67f); // 缩小到67%
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                return (int)(originalHeight * 0.8f); // 缩小到80%
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                return originalHeight; // 保持原始高度
            }
            else // 175% DPI及以上
            {
                return (int)(originalHeight * 1.05f); // 略微增加到105%
            }
        }
        
        /// <summary>
        /// 获取TabControl在当前DPI下的高度
        /// </summary>
        private static int GetTabControlHeight(int originalHeight, float dpiScaleFactor)
        {
            // Logs the calculation and returns the original height times 0.75, 0.85, 1.0 or 1.05
            // by band, truncated. At 96 DPI a 400px height gives 300.
            Console.WriteLine($"[DPI调试] TabControl高度计算:");
            Console.WriteLine($"  原始高度: {originalHeight}");
            Console.WriteLine($"  DPI缩放因子: {dpiScaleFactor:F2}");
            
            // 根据不同的DPI设置调整TabControl高度
            int adjustedHeight;
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                adjustedHeight = (int)(originalHeight * 0.75f); // 缩放到75%
                Console.WriteLine($"  100% DPI模式: 缩放到75% = {adjustedHeight}");
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                adjustedHeight = (int)(originalHeight * 0.85f); // 缩放到85%
                Console.WriteLine($"  125% DPI模式: 缩放到85% = {adjustedHeight}");
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                adjustedHeight = originalHeight; // 保持原始高度
                Console.WriteLine($"  150% DPI模式: 保持原始高度 = {adjustedHeight}");
            }
            else // 175% DPI及以上
            {
                adjustedHeight = (int)(originalHeight * 1.05f); // 略微增加到105%
                Console.WriteLine($"  175%+ DPI模式: 增加到105% = {adjustedHeight}");
            }
            
            return adjustedHeight;
        }
        
        /// <summary>
        /// 调试显示状态栏和TabControl的位置信息
        /// </summary>
        private static void DebugStatusBar(Form form)
        {
            // Only reports positions; nothing is moved.
            Console.WriteLine($"[DPI调试] 查找状态栏和TabControl:");
            
            // 查找StatusStrip
            var statusStrip = FindControlByType<StatusStrip>(form);
            // Only the first StatusStrip found by the depth-first search is examined.
            if (statusStrip != null)
            {
                Console.WriteLine($"  找到StatusStrip: {statusStrip.Name}");
                Console.WriteLine($"    位置: {statusStrip.Location}");
                Console.WriteLine($"    尺寸: {statusStrip.Size}");
                Console.WriteLine($"    Dock: {statusStrip.Dock}");
                Console.WriteLine($"    可见: {statusStrip.Visible}");
            }
            else
            {
                Console.WriteLine($"  未找到StatusStrip");
            }
            
            // 查找所有TabControl
            var tabControls = FindControlsByType<TabControl>(form);
            foreach (var tc in tabControls)
            {
                Console.WriteLine($"  找到TabControl: {tc.Name}");
                Console.WriteLine($"    位置: {tc.Location}");
                Console.WriteLine($"    尺寸: {tc.Size}");
                Console.WriteLine($"    Dock: {tc.Dock}");
                Console.WriteLine($"    Anchor: {tc.Anchor}");
                
                // 检查TabControl是否会覆盖状态栏
                int tabBottom = tc.Location.Y + tc.Height;
                Console.WriteLine($"    底部Y坐标: {tabBottom}");
                
                if (statusStrip != null)
                {
                    int statusTop = statusStrip.Location.Y;
                    // Both Y values are relative to each control's own parent, so this figure is
                    // meaningful only when the TabControl and the status strip share a parent.
                    int overlap = tabBottom - statusTop;
                    Console.WriteLine($"    与状态栏重叠: {overlap}px (正数表示重叠)");
                }
                
                // 检查窗体总高度
                Console.WriteLine($"  窗体客户区尺寸: {form.ClientSize}");
                // The form sizes are printed once for each TabControl found, and not at all when
                // there is none.
                Console.WriteLine($"  窗体总尺寸: {form.Size}");
            }
        }
        
        /// <summary>
        /// 查找指定类型的控件
        /// </summary>
        private static T FindControlByType<T>(Control parent) where T : Control
        {
            // Depth-first, parent-first search over descendants, excluding the starting control
            // itself. It returns the first match, or null when none exists.
            foreach (Control control in parent.Controls)
            {
                if (control is T)
                {
                    return control as T;
                }
                
                if (control.HasChildren)
                {
                    var found = FindControlByType<T>(control);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// 查找所有指定类型的控件
        /// </summary>
        private static System.Collections.Generic.List<T> FindControlsByType<T>(Control parent) where T : Control
        {
            // Collects every match at any depth, including matches nested inside another match.
            var result = new System.Collections.Generic.List<T>();
            
            foreach (Control control in parent.Controls)
            {
                if (control is T)
                {
                    result.Add(control as T);
                }
                
                if (control.HasChildren)
                {
                    result.AddRange(FindControlsByType<T>(control));
                }
            }
            
            return result;
        }

        /// <summary>
        /// 获取控件尺寸缩放系数
        /// </summary>
        private static float GetControlSizeScale(float dpiScaleFactor)
        {
            // These size multipliers are shared by group boxes, buttons, text box widths, check
            // boxes and layout panels.
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                return 0.75f; // 减少控件尺寸25%
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                return 0.85f; // 减少控件尺寸15%
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                return 1.0f; // 保持原始尺寸
            }
            else // 175% DPI及以上
            {
                return 1.05f; // 略微增加控件尺寸5%
            }
        }

        /// <summary>
        /// 调整控件Padding和Margin
        /// </summary>
        private static void ScalePadding(Control control, float scaleFactor)
        {
            // 调整Padding
            if (control.Padding != Padding.Empty)
            {
                // A zero Padding or Margin is left untouched. Any other value is scaled per side
                // and truncated: a side of 3 at 96 DPI becomes (int)(3 × 0.8) = 2.
                float paddingScale = GetPaddingScale(scaleFactor);
                
                Padding newPadding = new Padding(
                    (int)(control.Padding.Left * paddingScale),
                    (int)(control.Padding.Top * paddingScale),
                    (int)(control.Padding.Right * paddingScale),
                    (int)(control.Padding.Bottom * paddingScale)
                );
                
                control.Padding = newPadding;
            }
            
            // 调整Margin
            if (control.Margin != Padding.Empty)
            {
                // Margin uses the same multiplier as Padding.
                float paddingScale = GetPaddingScale(scaleFactor);
                
                Padding newMargin = new Padding(
                    (int)(control.Margin.Left * paddingScale),
                    (int)(control.Margin.Top * paddingScale),
                    (int)(control.Margin.Right * paddingScale),
                    (int)(control.Margin.Bottom * paddingScale)
                );
                
                control.Margin = newMargin;
            }
        }
        
        /// <summary>
        /// 获取Padding和Margin缩放系数
        /// </summary>
        private static float GetPaddingScale(float dpiScaleFactor)
        {
            if (dpiScaleFactor <= 0.7f) // 100% DPI
            {
                return 0.8f; // 减少Padding和Margin 20%
            }
            else if (dpiScaleFactor <= 0.85f) // 125% DPI
            {
                return 0.9f; // 减少Padding和Margin 10%
            }
            else if (dpiScaleFactor <= 1.1f) // 150% DPI
            {
                return 1.0f; // 保持原始大小
            }
            else // 175% DPI及以上
            {
                // Above the 150% band, spacing grows 10%, twice the 5% used for sizes and fonts.
                return 1.1f; // 略微增加Padding和Margin 10%
            }
        }
        
        /// <summary>
        /// 获取当前DPI缩放系数
        /// </summary>
        public static float GetCurrentDpiScaleFactor(Control control)
        {
            // Uses the same 144-DPI baseline as ApplyDpiScaling, so 1.0 means 150% rather than
            // 100%. Any failure also yields 1.0, which looks the same as a real 144-DPI reading.
            try
            {
                using (Graphics g = control.CreateGraphics())
                {
                    return g.DpiX / BaseDpi;
                }
            }
            catch
            {
                return 1.0f; // 默认不缩放
            }
        }
    }
}
