/*
 * Connects the checkboxes of three tabs, mapped to the StdItems, Monster and Magic tables. The
 * three Chinese checkboxes are kept in the same state and switch Chinese display on every mapped
 * tab. Extension checkboxes show or hide panels through ExtensionPanelManager, and two Monster
 * checkboxes are kept mutually exclusive while selecting a page in the Monster drop panel. Every
 * handler saves its own setting through ConfigurationManager. Before it changes any Checked value
 * itself, the code detaches all handlers with RemoveCheckBoxEventHandlers and reattaches them with
 * AddCheckBoxEventHandlers, so those changes raise no toggles or saves. The expected order is
 * constructor, then InitializeEventHandlers, then Dispose to detach.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace AldaLia
{
    public class CheckBoxEventHandler
    {
        /// <summary>
        /// Maps each tab page to its table name and is used only to apply Chinese display to every
        /// tab.
        /// </summary>
        private readonly Dictionary<TabPage, string> _tabMappings;
        private readonly CheckBoxControls _checkBoxControls;

        /// <summary>
        /// A bag of form controls passed in by the caller. The handler class never creates these
        /// controls; it only reads them and sets their values.
        /// </summary>
        public class CheckBoxControls
        {
            public CheckBox ChineseCheckBox1 { get; set; }
            public CheckBox ChineseCheckBox2 { get; set; }
            public CheckBox ChineseCheckBox3 { get; set; }
            public CheckBox ExtensionCheckBox1 { get; set; }
            public CheckBox ExtensionCheckBox2 { get; set; }
            public CheckBox ExtensionCheckBox3 { get; set; }
            public CheckBox MonsterDropCheckBox { get; set; }
            public CheckBox MonsterEditCheckBox { get; set; }
            public TabControl TabControl { get; set; }
            public TabPage TabPage1 { get; set; }
            public TabPage TabPage2 { get; set; }
            public TabPage TabPage3 { get; set; }
            
            public CheckBox ChineseCheckBox
            {
                get
                {
                    // Falls back to ChineseCheckBox1 when no mapped tab is selected or TabControl
                    // is null.
                    if (TabControl?.SelectedTab == TabPage1)
                        return ChineseCheckBox1;
                    if (TabControl?.SelectedTab == TabPage2)
                        return ChineseCheckBox2;
                    if (TabControl?.SelectedTab == TabPage3)
                        return ChineseCheckBox3;
                    return ChineseCheckBox1;
                }
            }
        }

        public CheckBoxEventHandler(CheckBoxControls checkBoxControls)
        {
            _checkBoxControls = checkBoxControls;
            // The dictionary initializer throws if any tab page is null or if two of them are the
            // same object, so all three must be distinct and non-null.
            _tabMappings = new Dictionary<TabPage, string>
            {
                { _checkBoxControls.TabPage1, "StdItems" },
                { _checkBoxControls.TabPage2, "Monster" },
                { _checkBoxControls.TabPage3, "Magic" }
            };
        }

        public void InitializeEventHandlers()
        {
            // 启用Magic标签页的扩展功能
            _checkBoxControls.ExtensionCheckBox3.Enabled = true;
            // These values are set before any handler is attached, so this change neither shows a
            // panel nor overwrites the saved ExtensionPanelMagic setting.
            _checkBoxControls.ExtensionCheckBox3.Checked = false;
            
            // 添加所有事件处理器
            AddCheckBoxEventHandlers();
        }
        
        public void SyncCheckBoxStates()
        {
            try
            {
                // Stays false when the selected tab is not one of the three mapped pages, so all
                // three boxes then end up unchecked.
                bool isChineseChecked = false;
                
                // 检测当前选中的标签页
                if (_checkBoxControls.TabControl.SelectedTab == _checkBoxControls.TabPage1)
                {
                    isChineseChecked = _checkBoxControls.ChineseCheckBox1.Checked;
                }
                else if (_checkBoxControls.TabControl.SelectedTab == _checkBoxControls.TabPage2)
                {
                    isChineseChecked = _checkBoxControls.ChineseCheckBox2.Checked;
                }
                else if (_checkBoxControls.TabControl.SelectedTab == _checkBoxControls.TabPage3)
                {
                    isChineseChecked = _checkBoxControls.ChineseCheckBox3.Checked;
                }
                
                // 完全移除事件处理器
                RemoveCheckBoxEventHandlers();
                
                // 设置三个复选框的状态
                _checkBoxControls.ChineseCheckBox1.Checked = _checkBoxControls.ChineseCheckBox2.Checked = 
                    _checkBoxControls.ChineseCheckBox3.Checked = isChineseChecked;
                
                // 重新添加所有事件处理器
                AddCheckBoxEventHandlers();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"同步复选框状态错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so this is safe to call
        /// repeatedly.
        /// </summary>
        private void RemoveCheckBoxEventHandlers()
        {
            // 移除所有中文复选框事件处理器
            _checkBoxControls.ChineseCheckBox1.CheckedChanged -= ChineseCheckBox1_CheckedChanged;
            
            // 移除所有扩展复选框事件处理器  
            _checkBoxControls.ExtensionCheckBox1.CheckedChanged -= ExtensionCheckBox1_CheckedChanged;
            _checkBoxControls.ChineseCheckBox2.CheckedChanged -= ChineseCheckBox2_CheckedChanged;
            _checkBoxControls.ExtensionCheckBox2.CheckedChanged -= ExtensionCheckBox2_CheckedChanged;
            _checkBoxControls.ChineseCheckBox3.CheckedChanged -= ChineseCheckBox3_CheckedChanged;
            _checkBoxControls.ExtensionCheckBox3.CheckedChanged -= ExtensionCheckBox3_CheckedChanged;
            _checkBoxControls.MonsterDropCheckBox.CheckedChanged -= MonsterDropCheckBox_CheckedChanged;
            _checkBoxControls.MonsterEditCheckBox.CheckedChanged -= MonsterEditCheckBox_CheckedChanged;
        }
        
        /// <summary>
        /// Each call adds another subscription. Callers must pair it with a prior
        /// RemoveCheckBoxEventHandlers so that each handler stays attached exactly once.
        /// </summary>
        private void AddCheckBoxEventHandlers()
        {
            // 添加所有中文复选框事件处理器
            _checkBoxControls.ChineseCheckBox1.CheckedChanged += ChineseCheckBox1_CheckedChanged;
            
            // 添加所有扩展复选框事件处理器
            _checkBoxControls.ExtensionCheckBox1.CheckedChanged += ExtensionCheckBox1_CheckedChanged;
            _checkBoxControls.ChineseCheckBox2.CheckedChanged += ChineseCheckBox2_CheckedChanged;
            _checkBoxControls.ExtensionCheckBox2.CheckedChanged += ExtensionCheckBox2_CheckedChanged;
            _checkBoxControls.ChineseCheckBox3.CheckedChanged += ChineseCheckBox3_CheckedChanged;
            _checkBoxControls.ExtensionCheckBox3.CheckedChanged += ExtensionCheckBox3_CheckedChanged;
            _checkBoxControls.MonsterDropCheckBox.CheckedChanged += MonsterDropCheckBox_CheckedChanged;
            _checkBoxControls.MonsterEditCheckBox.CheckedChanged += MonsterEditCheckBox_CheckedChanged;
        }

        private void ChineseCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            // HandleChineseToggle sets the other two boxes with handlers detached, so only this
            // box's key ("ChineseToggleItem") is saved. The other two handlers below work the same
            // way with their own keys.
            HandleChineseToggle(_checkBoxControls.ChineseCheckBox1.Checked);
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ChineseToggleItem", _checkBoxControls.ChineseCheckBox1.Checked);
        }

        private void ChineseCheckBox2_CheckedChanged(object sender, EventArgs e)
        {
            HandleChineseToggle(_checkBoxControls.ChineseCheckBox2.Checked);
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ChineseToggleMonster", _checkBoxControls.ChineseCheckBox2.Checked);
        }

        private void ChineseCheckBox3_CheckedChanged(object sender, EventArgs e)
        {
            HandleChineseToggle(_checkBoxControls.ChineseCheckBox3.Checked);
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ChineseToggleMagic", _checkBoxControls.ChineseCheckBox3.Checked);
        }

        private void ExtensionCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Shows or hides the "default" extension of the StdItems tab directly, with no
            // visibility check.
            HandleExtensionToggleForTab(_checkBoxControls.ExtensionCheckBox1.Checked, _checkBoxControls.TabPage1, "StdItems", "default");
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ExtensionPanelItem", _checkBoxControls.ExtensionCheckBox1.Checked);
        }

        private void ExtensionCheckBox2_CheckedChanged(object sender, EventArgs e)
        {
            // 只控制默认扩展栏（"扩展栏" CheckBox）
            if (_checkBoxControls.ExtensionCheckBox2.Checked)
            {
                // 检查扩展栏是否已可见，避免重复切换
                if (!ExtensionPanelManager.IsExtensionPanelVisible(_checkBoxControls.TabPage2))
                {
                    // Skipping an already visible panel keeps ToggleExtension from being called a
                    // second time, and the drop panel is still switched to page 0.
                    HandleExtensionToggleForTab(true, _checkBoxControls.TabPage2, "Monster", "default");
                }
                SwitchToMonsterTab(0, "扩展面板");
            }
            else
            {
                // 只隐藏默认扩展栏
                HandleExtensionToggleForTab(false, _checkBoxControls.TabPage2, "Monster", "default");
            }
            
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ExtensionPanelMonster", _checkBoxControls.ExtensionCheckBox2.Checked);
        }

        private void ExtensionCheckBox3_CheckedChanged(object sender, EventArgs e)
        {
            HandleExtensionToggleForTab(_checkBoxControls.ExtensionCheckBox3.Checked, _checkBoxControls.TabPage3, "Magic", "default");
            // Save the setting when user manually changes it
            ConfigurationManager.SaveSetting("ExtensionPanelMagic", _checkBoxControls.ExtensionCheckBox3.Checked);
        }
        
        /// <summary>
        /// Keeps MonsterDropCheckBox and MonsterEditCheckBox from both being checked. Checking this
        /// box unchecks the other and selects drop panel page 1. Unchecking it hides the Monster
        /// default extension.
        /// </summary>
        private void MonsterDropCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_checkBoxControls.MonsterDropCheckBox.Checked)
            {
                // 移除MonsterEditCheckBox的事件，避免触发它的切换逻辑
                RemoveCheckBoxEventHandlers();
                
                // 取消勾选MonsterEditCheckBox，确保只有一个处于勾选状态（它的设置也随之保存）
                _checkBoxControls.MonsterEditCheckBox.Checked = false;
                // MonsterEditCheckBox's handler is detached at this point, so its
                // "ExtensionPanelMonster" setting would not be saved unless it is written here.
                ConfigurationManager.SaveSetting("ExtensionPanelMonster", false);
                
                // 重新添加事件处理
                AddCheckBoxEventHandlers();
                
                // 只有在扩展栏未显示时才切换显示，避免重复切换
                if (!ExtensionPanelManager.IsExtensionPanelVisible(_checkBoxControls.TabPage2))
                {
                    HandleExtensionToggleForTab(true, _checkBoxControls.TabPage2, "Monster", "default");
                }
                
                // 切换到爆率面板（索引1）
                SwitchToMonsterTab(1, "爆率面板");
            }
            else
            {
                // 取消勾选时隐藏扩展栏
                HandleExtensionToggleForTab(false, _checkBoxControls.TabPage2, "Monster", "default");
            }
            
            // 保存设置
            ConfigurationManager.SaveSetting("ShowDropRate", _checkBoxControls.MonsterDropCheckBox.Checked);
        }
        
        /// <summary>
        /// Mirrors MonsterDropCheckBox_CheckedChanged but selects drop panel page 0. It writes the
        /// same "ExtensionPanelMonster" key that ExtensionCheckBox2 uses.
        /// </summary>
        private void MonsterEditCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_checkBoxControls.MonsterEditCheckBox.Checked)
            {
                // 移除MonsterDropCheckBox的事件，避免触发它的切换逻辑
                RemoveCheckBoxEventHandlers();
                
                // 取消勾选MonsterDropCheckBox，确保只有一个处于勾选状态（它的设置也随之保存）
                _checkBoxControls.MonsterDropCheckBox.Checked = false;
                // MonsterDropCheckBox's handler is detached, so its "ShowDropRate" value is saved
                // here instead.
                ConfigurationManager.SaveSetting("ShowDropRate", false);
                
                // 重新添加事件处理
                AddCheckBoxEventHandlers();
                
                // 只有在扩展栏未显示时才切换显示，避免重复切换
                if (!ExtensionPanelManager.IsExtensionPanelVisible(_checkBoxControls.TabPage2))
                {
                    HandleExtensionToggleForTab(true, _checkBoxControls.TabPage2, "Monster", "default");
                }
                
                // 切换到扩展面板（索引0）
                SwitchToMonsterTab(0, "扩展面板");
            }
            else
            {
                // 取消勾选时隐藏扩展栏
                HandleExtensionToggleForTab(false, _checkBoxControls.TabPage2, "Monster", "default");
            }
            
            // 保存设置
            ConfigurationManager.SaveSetting("ExtensionPanelMonster", _checkBoxControls.MonsterEditCheckBox.Checked);
        }

        /// <summary>
        /// 切换Monster标签页的扩展面板（统一处理切换逻辑）
        /// 简化为直接操作，不使用异步，避免竞态条件
        /// </summary>
        private void SwitchToMonsterTab(int tabIndex, string tabName)
        {
            // Runs on the calling thread. It blocks for 100 ms, then pumps pending messages so the
            // just-shown panel exists and is laid out before it is looked up.
            try
            {
                // 添加短暂延迟，确保扩展栏已经显示
                System.Threading.Thread.Sleep(100);
                
                // 同步获取 MonsterDropPanel 并立即执行
                Application.DoEvents();
                var monsterDropPanel = FindMonsterDropPanel();
                if (monsterDropPanel != null)
                {
                    // If the panel is not found, nothing happens and no error is reported.
                    monsterDropPanel.SetSelectedTabIndex(tabIndex);
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 切换到{tabName}失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 统一查找 Monster 标签页中的 MonsterDropPanel
        /// </summary>
        private MonsterDropPanel FindMonsterDropPanel()
        {
            try
            {
                var monsterTabPage = _checkBoxControls.TabPage2;
                if (monsterTabPage == null) return null;

                // The tagged panel is only checked for existence; the result comes from the form,
                // not from this panel.
                var extensionPanel = FindControlRecursive<Panel>(monsterTabPage, p => p.Tag as string == "ExtensionPanel");
                if (extensionPanel == null) return null;

                var form = monsterTabPage.FindForm() as Form1;
                // Returns null when the tab is not hosted in a Form1.
                return form?.GetMonsterDropPanel();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 查找MonsterDropPanel失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 递归查找指定类型的控件
        /// </summary>
        private T FindControlRecursive<T>(Control parent, Func<T, bool> predicate = null) where T : Control
        {
            // Searches depth-first in control order, starting with the children of parent, which
            // is not tested itself. A T that fails the predicate is still searched below. For
            // example, if a non-matching Panel contains the matching one, the inner Panel is
            // returned.
            if (parent == null) return null;

            foreach (Control control in parent.Controls)
            {
                if (control is T typedControl)
                {
                    if (predicate == null || predicate(typedControl))
                        return typedControl;
                }
                
                var result = FindControlRecursive(control, predicate);
                if (result != null) return result;
            }
            
            return null;
        }

        /// <summary>
        /// Order matters. The boxes are synced first with handlers detached, then Chinese display
        /// is applied to all tabs, then StdItems field names are refreshed.
        /// </summary>
        private void HandleChineseToggle(bool isChecked)
        {
            try
            {
                // 完全移除事件处理器
                RemoveCheckBoxEventHandlers();
                
                // 同步所有中文复选框状态
                _checkBoxControls.ChineseCheckBox1.Checked = _checkBoxControls.ChineseCheckBox2.Checked = 
                    _checkBoxControls.ChineseCheckBox3.Checked = isChecked;
                
                // 重新添加所有事件处理器
                AddCheckBoxEventHandlers();
                
                // 应用中文切换到所有相关表格
                ApplyChineseToggleToAllTabs(isChecked);
                
                // 立即刷新当前的动态字段名
                ApplyDynamicFieldNamesOnChineseToggle(isChecked);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"中文切换错误: {ex.Message}");
            }
        }

        // 处理指定标签页的扩展栏切换
        private void HandleExtensionToggleForTab(bool isChecked, System.Windows.Forms.TabPage tabPage, string tableName, string extensionType = "default")
        {
            try
            {
                ExtensionPanelManager.ToggleExtension(isChecked, tableName, tabPage, extensionType);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"扩展栏切换错误 ({tableName}, {extensionType}): {ex.Message}");
            }
        }
        
        // 按当前选中的标签页切换扩展栏
        private void HandleExtensionToggle(bool isChecked)
        {
            try
            {
                // Chooses the table from the selected tab. Any other tab leaves the name empty,
                // and nothing is toggled.
                var selectedTab = _checkBoxControls.TabControl.SelectedTab;
                string tableName = "";
                
                if (selectedTab == _checkBoxControls.TabPage1)
                {
                    tableName = "StdItems";
                }
                else if (selectedTab == _checkBoxControls.TabPage2)
                {
                    tableName = "Monster";
                }
                else if (selectedTab == _checkBoxControls.TabPage3)
                {
                    tableName = "Magic";
                }
                
                if (!string.IsNullOrEmpty(tableName))
                {
                    ExtensionPanelManager.ToggleExtension(isChecked, tableName, selectedTab, "default");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"扩展栏切换错误: {ex.Message}");
            }
        }

        private void ApplyChineseToggleToAllTabs(bool isChecked)
        {
            foreach (var tabMapping in _tabMappings)
            {
                // Skips tabs whose caption is empty or the welcome caption "欢迎".
                if (tabMapping.Key.Text != "欢迎" && !string.IsNullOrEmpty(tabMapping.Key.Text))
                {
                    ChineseToggleManager.ToggleChinese(isChecked, tabMapping.Value, tabMapping.Key);
                }
            }
        }

        private void ApplyDynamicFieldNamesOnChineseToggle(bool isChecked)
        {
            try
            {
                // Always uses the StdItems tab, whichever tab is selected, because only StdItems
                // field names depend on StdMode.
                var selectedTab = _checkBoxControls.TabPage1; // StdItems标签
                if (selectedTab == null) return;

                // 查找StdItems的DataGridView
                var stdItemsDataGridView = FindDataGridViewInTabPage(selectedTab);
                if (stdItemsDataGridView == null) return;

                // 获取当前选中项的StdMode值
                var selectedStdMode = GetSelectedItemStdMode(stdItemsDataGridView);
                if (selectedStdMode == null) return;

                // 立即应用动态字段名
                DynamicFieldNameManager.UpdateFieldNamesBasedOnStdMode(stdItemsDataGridView, selectedStdMode.Value, isChecked);

            }
            catch (Exception ex)
            {
                Console.WriteLine($"动态字段名更新错误: {ex.Message}");
            }
        }

        /// <summary>
        /// The row is taken from the first selected cell, else the first selected row, else the
        /// current row.
        /// </summary>
        private int? GetSelectedItemStdMode(DataGridView dataGridView)
        {
            try
            {
                // 获取选中的行
                DataGridViewRow selectedRow = null;

                if (dataGridView.SelectedCells.Count > 0)
                {
                    var selectedCell = dataGridView.SelectedCells[0];
                    selectedRow = dataGridView.Rows[selectedCell.RowIndex];
                }
                else if (dataGridView.SelectedRows.Count > 0)
                {
                    selectedRow = dataGridView.SelectedRows[0];
                }
                else if (dataGridView.CurrentRow != null)
                {
                    selectedRow = dataGridView.CurrentRow;
                }

                if (selectedRow?.DataBoundItem is DataRowView dataRowView)
                {
                    // A missing StdMode column throws and ends in the catch. A null, DBNull or
                    // non-numeric value returns null; "12" returns 12.
                    var stdModeValue = dataRowView["StdMode"];
                    if (stdModeValue != null && stdModeValue != DBNull.Value &&
                        int.TryParse(stdModeValue.ToString(), out int stdMode))
                    {
                        return stdMode;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取StdMode值错误: {ex.Message}");
            }

            return null;
        }

        private DataGridView FindDataGridViewInTabPage(TabPage tabPage)
        {
            if (tabPage == null) return null;

            // 先在直接子控件中查找DataGridView控件
            foreach (Control control in tabPage.Controls)
            {
                // Direct children are checked first, so a grid placed directly on the tab wins
                // over one nested inside a container.
                if (control is DataGridView dgv)
                {
                    return dgv;
                }
            }

            // 如果直接子控件中没有找到，继续递归查找
            return FindDataGridViewInControl(tabPage);
        }

        /// <summary>
        /// Depth-first pre-order search that tests the control itself first.
        /// </summary>
        private DataGridView FindDataGridViewInControl(Control control)
        {
            if (control is DataGridView dgv)
            {
                return dgv;
            }

            foreach (Control child in control.Controls)
            {
                var result = FindDataGridViewInControl(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }


        public CheckBoxControls GetCheckBoxControls()
        {
            return _checkBoxControls;
        }

        /// <summary>
        /// Only detaches the checkbox handlers; the controls themselves stay with the caller.
        /// </summary>
        public void Dispose()
        {
            RemoveCheckBoxEventHandlers();
        }
    }
}
