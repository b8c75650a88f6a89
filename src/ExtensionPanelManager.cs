using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 扩展栏管理器：在表格页右侧显示或隐藏扩展栏（Tag 为 "ExtensionPanel" 的 Panel），首次显示时创建并保留
    /// 物品：详情与编辑区；怪物：主窗体的 MonsterDropPanel；技能：详情与15级需求表
    /// </summary>
    public static class ExtensionPanelManager
    {
        private const string ExtensionPanelTag = "ExtensionPanel";
        private const int ExtensionPanelWidth = 360;

        /// <summary>
        /// 该页的扩展栏是否存在且可见
        /// </summary>
        public static bool IsExtensionPanelVisible(TabPage tabPage)
        {
            return FindExtensionPanel(tabPage)?.Visible == true;
        }

        /// <summary>
        /// 显示或隐藏该页的扩展栏（设置由 CheckBoxEventHandler 保存）
        /// </summary>
        public static void ToggleExtension(bool isChecked, string tableName, TabPage tabPage, string extensionType)
        {
            if (tabPage == null) return;

            var panel = FindExtensionPanel(tabPage);
            if (panel == null)
            {
                if (!isChecked) return;
                panel = CreateExtensionPanel(tableName, tabPage);
            }

            // 怪物扩展栏承载主窗体唯一的 MonsterDropPanel
            if (isChecked && tableName == "Monster" && tabPage.FindForm() is Form1 form)
            {
                var dropPanel = form.GetMonsterDropPanel();
                if (dropPanel != null && dropPanel.Parent != panel)
                {
                    dropPanel.Dock = DockStyle.Fill;
                    panel.Controls.Add(dropPanel);
                }
            }

            panel.Visible = isChecked;
        }

        private static Panel? FindExtensionPanel(TabPage? tabPage)
        {
            return tabPage?.Controls.OfType<Panel>().FirstOrDefault(p => p.Tag as string == ExtensionPanelTag);
        }

        private static Panel CreateExtensionPanel(string tableName, TabPage tabPage)
        {
            var grid = tabPage.Controls.OfType<DataGridView>().First();
            var panel = new Panel
            {
                Tag = ExtensionPanelTag,
                Dock = DockStyle.Right,
                Width = ExtensionPanelWidth,
                Height = tabPage.ClientSize.Height,
                BackColor = Color.FromArgb(248, 248, 248),
                Visible = false
            };

            if (tableName == "StdItems")
            {
                // 标签在上，编辑区在下，中间留出“跳转触发函数”按钮的位置
                var inner = new Panel { Dock = DockStyle.Fill, Size = panel.Size };
                var label = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("微软雅黑", 10F, FontStyle.Bold) };
                var container = new Panel { Location = new Point(0, 60), Size = new Size(panel.Width, panel.Height - 60), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
                var richTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("微软雅黑", 9F) };
                container.Controls.Add(richTextBox);
                inner.Controls.Add(container);
                inner.Controls.Add(label);
                panel.Controls.Add(inner);
                new ItemSelectionHandler().BindItemSelectionEvents(grid, label, richTextBox, container);
            }
            else if (tableName == "Magic")
            {
                var richTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("微软雅黑", 9F) };
                var levelGrid = new DataGridView
                {
                    Dock = DockStyle.Bottom,
                    Height = 380,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                levelGrid.Columns.Add("Level", "等级");
                levelGrid.Columns.Add("RequiredLevel", "需要等级");
                levelGrid.Columns.Add("RequiredExp", "修炼经验");
                levelGrid.Columns["Level"].ReadOnly = true;
                levelGrid.Rows.Add(15);
                panel.Controls.Add(richTextBox);
                panel.Controls.Add(levelGrid);
                MagicSelectionHandler.Initialize(grid, richTextBox, levelGrid);
            }

            // 表格保持为页的第一个控件
            tabPage.Controls.Add(panel);
            return panel;
        }
    }
}
