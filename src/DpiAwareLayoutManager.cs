/*
 * Adjusts one particular form's layout by control name, measuring DPI against the standard 96
 * instead of the 144 baseline used by DialogDpiManager, so the two produce different factors on
 * the same screen. ApplyDpiAwareLayout takes one of three paths. Near 100% it sets hard-coded
 * sizes and positions on named panels, buttons and check boxes. Near 150% it does nothing. Any
 * other scale shifts a few sizes by an amount proportional to the distance from 150%. Each named
 * control is found by a recursive search from the form and skipped when it is absent or of another
 * type. No record is kept of what was applied, so a second call moves the check boxes another 3px.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// DPI感知布局管理器
    /// 
    /// 功能：
    /// - 检测系统DPI设置
    /// - 在150%缩放时保持最佳布局
    /// - 在100%缩放时自动调整为紧凑布局
    /// </summary>
    public static class DpiAwareLayoutManager
    {
        /// <summary>
        /// 应用DPI感知布局
        /// </summary>
        /// <param name="form">需要调整的窗体</param>
        public static void ApplyDpiAwareLayout(Form form)
        {
            // Errors, including those from CreateGraphics, are swallowed, and any changes already
            // made stay in place.
            try
            {
                // 获取当前DPI设置
                using (Graphics g = form.CreateGraphics())
                {
                    float dpi = g.DpiX;
                    // 96 DPI gives 1.0, 120 DPI 1.25, 144 DPI 1.5 and 192 DPI 2.0; only the
                    // horizontal DPI is read.
                    float scaleFactor = dpi / 96f; // 标准DPI是96
                    
                    // 只对100%缩放(96 DPI)进行紧凑化调整
                    if (Math.Abs(scaleFactor - 1.0f) < 0.1f)
                    {
                        // This path sets fixed pixel values rather than scaling the current ones.
                        AdjustControlsFor100Percent(form);
                    }
                    else if (Math.Abs(scaleFactor - 1.5f) < 0.1f)
                    {
                        // 150%缩放 - 保持原有设计
                        Console.WriteLine("150%缩放检测到，保持原有布局设计");
                    }
                    else
                    {
                        // 其他缩放比例，应用自适应调整
                        AdjustControlsForCustomScale(form, scaleFactor);
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理错误
            }
        }
        
        /// <summary>
        /// 为100%缩放调整控件
        /// </summary>
        private static void AdjustControlsFor100Percent(Form form)
        {
            Console.WriteLine("应用100%缩放优化布局...");
            
            // 1. 调整路径输入框区域
            AdjustTextBoxPanel(form);
            
            // 2. 调整按钮宽度
            AdjustButtons(form);
            
            // 3. 调整顶部面板
            AdjustTopPanels(form);
            
            // 4. 调整复选框位置
            AdjustCheckBoxes(form);
        }
        
        /// <summary>
        /// 调整路径输入框面板 - 优化版本
        /// </summary>
        private static void AdjustTextBoxPanel(Form form)
        {
            var textBoxPanel = FindControlByName(form, "textBoxPanel") as Panel;
            if (textBoxPanel != null)
            {
                // 减少面板高度 - 从35px减少到28px
                textBoxPanel.Height = 28; // 35px -> 28px
                
                // 设置路径输入框面板的最小和最大尺寸
                textBoxPanel.MinimumSize = new Size(200, 22);
                textBoxPanel.MaximumSize = new Size(600, 28);
                
                // 调整内部控件
                var textBox = FindControlByName(textBoxPanel, "textBox1") as TextBox;
                if (textBox != null)
                {
                    // Placing the 24px-high box at y = 2 ends it at 26, inside the new 28px panel
                    // height.
                    textBox.Location = new Point(2, 2); // 向上移动
                    textBox.Height = 24; // 减少输入框高度
                }
                
                var button = FindControlByName(textBoxPanel, "button1") as Button;
                if (button != null)
                {
                    button.Size = new Size(32, 26); // 浏览按钮变小
                    // With a width of 32 at x = Width − 34, the button's right edge sits 2px
                    // inside the panel. The panel width is read once, at this moment.
                    button.Location = new Point(textBoxPanel.Width - 34, 1); // 右对齐，向上
                }
                
                Console.WriteLine("路径输入框面板已调整: 高度 35px -> 28px");
            }
        }
        
        /// <summary>
        /// 调整按钮尺寸
        /// </summary>
        private static void AdjustButtons(Form form)
        {
            // 清空按钮和排序按钮
            var clearButton = FindControlByName(form, "button5") as Button;
            if (clearButton != null)
            {
                clearButton.Size = new Size(70, 26); // 80x32 -> 70x26
                Console.WriteLine("清空按钮已调整: 80×32px -> 70×26px");
            }
            
            var sortButton = FindControlByName(form, "button6") as Button;
            if (sortButton != null)
            {
                sortButton.Size = new Size(85, 26); // 99x32 -> 85x26
                Console.WriteLine("排序按钮已调整: 99×32px -> 85×26px");
            }
            
            // CRUD按钮压缩
            AdjustCrudButtons(form, "btnItemsAdd", "btnItemsSave", "btnItemsDelete", "btnItemsRefresh");
            // Each call handles one editor's group of four buttons; names that find no Button are
            // skipped.
            AdjustCrudButtons(form, "btnMonsterAdd", "btnMonsterSave", "btnMonsterDelete", "btnMonsterRefresh");
            AdjustCrudButtons(form, "btnMagicAdd", "btnMagicSave", "btnMagicDelete", "btnMagicRefresh");
        }
        
        /// <summary>
        /// 调整CRUD按钮
        /// </summary>
        private static void AdjustCrudButtons(Form form, params string[] buttonNames)
        {
            foreach (var buttonName in buttonNames)
            {
                var button = FindControlByName(form, buttonName) as Button;
                if (button != null)
                {
                    // Every button gets 35×28 and a slot 42px apart (8, 50, 92, 134), in the order
                    // Add, Delete, Save, Refresh whatever order the names were passed in.
                    // Positions are relative to each button's own parent. The Contains checks are
                    // case-sensitive, and a name containing none of the four words keeps its old
                    // location.
                    button.Size = new Size(35, 28); // 40x35 -> 35x28
                    // 重新排列按钮位置
                    if (buttonName.Contains("Add"))
                    {
                        button.Location = new Point(8, 5);
                    }
                    else if (buttonName.Contains("Delete"))
                    {
                        button.Location = new Point(50, 5);
                    }
                    else if (buttonName.Contains("Save"))
                    {
                        button.Location = new Point(92, 5);
                    }
                    else if (buttonName.Contains("Refresh"))
                    {
                        button.Location = new Point(134, 5);
                    }
                }
            }
        }
        
        /// <summary>
        /// 调整顶部面板
        /// </summary>
        private static void AdjustTopPanels(Form form)
        {
            var topPanelNames = new[] { "itemsTopPanel", "monsterTopPanel", "magicTopPanel" };
            foreach (var panelName in topPanelNames)
            {
                var panel = FindControlByName(form, panelName) as Panel;
                if (panel != null)
                {
                    // Sets a fixed 65px whatever the panel's current height.
                    panel.Height = 65; // 78px -> 65px，减少13px
                    Console.WriteLine($"{panelName}高度已调整: 78px -> 65px");
                }
            }
        }
        
        /// <summary>
        /// 调整复选框位置
        /// </summary>
        private static void AdjustCheckBoxes(Form form)
        {
            // 查找checkBox1-6并向上移动
            var checkBoxNames = new[] { "checkBox1", "checkBox2", "checkBox3", "checkBox4", "checkBox5", "checkBox6" };
            foreach (var checkBoxName in checkBoxNames)
            {
                var checkBox = FindControlByName(form, checkBoxName) as CheckBox;
                if (checkBox != null)
                {
                    var currentLocation = checkBox.Location;
                    // The move is relative to the current position, so every call shifts the boxes
                    // another 3px up.
                    checkBox.Location = new Point(currentLocation.X, currentLocation.Y - 3); // 向上移动3px
                }
            }
        }
        
        /// <summary>
        /// 为自定义缩放调整控件
        /// </summary>
        private static void AdjustControlsForCustomScale(Form form, float scaleFactor)
        {
            Console.WriteLine($"应用自定义缩放布局: {scaleFactor:F2}x");
            
            // 根据DPI缩放比例自动计算减少量
            int adjustment = (int)((1.5f - scaleFactor) * 10); // 基于150%基准计算调整量
            
            // 调整面板
            var textBoxPanel = FindControlByName(form, "textBoxPanel") as Panel;
            if (textBoxPanel != null)
            {
                // The minimum height is 3px below the panel height. The 25px floor only takes
                // effect once the adjustment exceeds 10, that is, for factors of about 0.4 or
                // lower.
                int newHeight = Math.Max(25, 35 - adjustment); // 最小25px
                textBoxPanel.Height = newHeight;
                textBoxPanel.MinimumSize = new Size(200, newHeight - 3);
                textBoxPanel.MaximumSize = new Size(600, newHeight);
            }
            
            // 按钮尺寸调整使用较小的调整量
            int buttonAdjustment = (int)((1.5f - scaleFactor) * 5);
            // Uses half the panel step. At 125% (int)1.25 = 1 makes the clear button 79×31 and the
            // sort button 98×31. At 200% (int)−2.5 = −2 makes them 82×34 and 101×34. The floors of
            // 70, 85 and 26 equal the fixed 100% sizes.
            var clearButton = FindControlByName(form, "button5") as Button;
            if (clearButton != null)
            {
                clearButton.Size = new Size(Math.Max(70, 80 - buttonAdjustment), Math.Max(26, 32 - buttonAdjustment));
            }
            
            var sortButton = FindControlByName(form, "button6") as Button;
            if (sortButton != null)
            {
                sortButton.Size = new Size(Math.Max(85, 99 - buttonAdjustment), Math.Max(26, 32 - buttonAdjustment));
            }
        }
        
        /// <summary>
        /// 根据名称查找控件
        /// </summary>
        private static Control? FindControlByName(Control parent, string name)
        {
            // Parent-first search that tests the starting control first and returns the first
            // exact, case-sensitive Name match at any depth, or null.
            if (parent.Name == name)
            {
                return parent;
            }
            
            foreach (Control child in parent.Controls)
            {
                var found = FindControlByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// 获取当前DPI缩放比例
        /// </summary>
        public static float GetCurrentScaleFactor(Control control)
        {
            // Exceptions from CreateGraphics reach the caller here.
            using (Graphics g = control.CreateGraphics())
            {
                return g.DpiX / 96f;
            }
        }
        
        /// <summary>
        /// 检查是否需要调整布局
        /// </summary>
        public static bool ShouldAdjustLayout(Control control)
        {
            // True for any factor more than 0.1 away from 1.5, including 1.0.
            float scaleFactor = GetCurrentScaleFactor(control);
            // 只有当缩放不是150%时才调整
            return Math.Abs(scaleFactor - 1.5f) > 0.1f;
        }
    }
}
