/*
 * Shows a formatted summary of the monster row selected in a data grid and saves inline edits
 * through DatabaseCrudManager. Selection and click events lead to ProcessMonsterSelection, which
 * updates a current-monster label, formats the row and passes it to UpdateEditContent. That method
 * records the row, enables inline editing and subscribes to the static
 * InlineEditingExtension.OnDataChanged event. OnDataChanged either redisplays the Tag row for
 * "refresh_display" or marks the recorded row modified, saves the grid and redisplays.
 * UnbindMonsterSelectionEvents drops every subscription and control reference.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 怪物编辑选择处理器
    /// 专门处理怪物数据的选择和编辑
    /// </summary>
    public class MonsterEditSelectionHandler
    {
        private DataGridView _monsterDataGridView;
        private RichTextBox _editTextBox;
        /// <summary>
        /// Set by UpdateEditContent on each selection and read by OnDataChanged to decide what to
        /// save; unbinding does not clear it.
        /// </summary>
        private DataRow _currentDataRow;
        private Panel _editContainer; // 添加编辑容器引用
        /// <summary>
        /// Guards UnbindMonsterSelectionEvents so handlers are removed only after a bind.
        /// </summary>
        private bool _isEventsBound = false;

        /// <summary>
        /// 绑定怪物选择事件
        /// </summary>
        public void BindMonsterSelectionEvents(DataGridView monsterDataGridView, RichTextBox editTextBox, Panel editContainer)
        {
            // A null grid or text box leaves any earlier binding in place; a null container is
            // accepted and only turns off the label update.
            if (monsterDataGridView == null || editTextBox == null) return;

            // 先解绑旧的事件（如果有）
            UnbindMonsterSelectionEvents();

            // Unbind has to run before these assignments because its finally block nulls the same
            // fields.
            _monsterDataGridView = monsterDataGridView;
            _editTextBox = editTextBox;
            _editContainer = editContainer; // 保存编辑容器引用

            try
            {
                // 绑定怪物数据表格的选择事件
                _monsterDataGridView.SelectionChanged += OnMonsterSelectionChanged;
                _monsterDataGridView.CellClick += OnMonsterCellClick;


                // OnDataChanged is not subscribed here; UpdateEditContent adds it the first time a
                // row is shown.
                _isEventsBound = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"绑定怪物编辑选择事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 解绑怪物选择事件
        /// </summary>
        public void UnbindMonsterSelectionEvents()
        {
            // When nothing is bound this returns early, so the static event subscription is left
            // in place as well.
            if (_monsterDataGridView == null || !_isEventsBound) return;

            try
            {
                _monsterDataGridView.SelectionChanged -= OnMonsterSelectionChanged;
                _monsterDataGridView.CellClick -= OnMonsterCellClick;
                // 静态事件也要退订，否则旧的处理器一直被引用并继续响应编辑
                InlineEditingExtension.OnDataChanged -= OnDataChanged;

                Console.WriteLine("怪物编辑选择事件解绑成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解绑怪物编辑选择事件失败: {ex.Message}");
            }
            finally
            {
                // The references are cleared even if removing a handler threw.
                _isEventsBound = false;
                _monsterDataGridView = null;
                _editTextBox = null;
                _editContainer = null;
            }
        }

        /// <summary>
        /// 处理怪物选择改变
        /// </summary>
        private void OnMonsterSelectionChanged(object sender, EventArgs e)
        {
            var dataGridView = sender as DataGridView;
            // CurrentRow follows the current cell, not the set of selected rows.
            if (dataGridView?.CurrentRow == null) return;

            try
            {
                var selectedRow = dataGridView.CurrentRow;
                ProcessMonsterSelection(selectedRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理怪物选择变化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理怪物单元格点击
        /// </summary>
        private void OnMonsterCellClick(object sender, DataGridViewCellEventArgs e)
        {
            var dataGridView = sender as DataGridView;
            // Header clicks (RowIndex -1) are ignored. A row click can also raise
            // SelectionChanged, so the same row may be processed twice.
            if (dataGridView == null || e.RowIndex < 0) return;

            try
            {
                var selectedRow = dataGridView.Rows[e.RowIndex];
                ProcessMonsterSelection(selectedRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理怪物单元格点击失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理怪物选择并更新编辑面板
        /// </summary>
        private void ProcessMonsterSelection(DataGridViewRow selectedRow)
        {
            // Rows without a bound data item, as in an unbound grid, are skipped.
            if (selectedRow?.DataBoundItem == null)
                return;

            try
            {
                // The cast expects the grid to be bound to a DataTable or DataView; any other item
                // type throws here and is only logged.
                var dataRow = ((DataRowView)selectedRow.DataBoundItem).Row;

                // 获取怪物名称用于更新标签
                var monsterName = GetFieldValue(dataRow, "Name");
                // GetFieldValue returns "0" when there is no Name column or the cell is null, so
                // the label then gets "0".
                UpdateCurrentMonsterLabel(monsterName);

                // 格式化怪物详细信息
                var monsterDetails = FormatMonsterDetails(dataRow);

                // 更新编辑面板
                UpdateEditContent(monsterDetails, dataRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理怪物选择失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新当前怪物名称显示
        /// </summary>
        private void UpdateCurrentMonsterLabel(string monsterName)
        {
            try
            {
                // 直接从RichTextBox的父级容器中查找包含"当前怪物"文本的控件
                if (_editContainer != null)
                {
                    // 方法1：直接查找包含"当前怪物"文本的控件
                    var richTextBox = FindControlInContainer<RichTextBox>(_editContainer,
                        rtb => rtb.Text != null && rtb.Text.Contains("当前怪物"));
                    
                    // The first RichTextBox whose text contains "当前怪物" goes to
                    // MonsterDropPanel.SetHighlightedMonsterName; a Label is searched only when no
                    // such box exists.
                    if (richTextBox != null)
                    {
                        // 直接更新RichTextBox文本
                        MonsterDropPanel.SetHighlightedMonsterName(richTextBox, monsterName);

                    }
                    else
                    {
                        // 方法2：查找Label控件
                        var label = FindControlInContainer<Label>(_editContainer,
                            lbl => lbl.Text != null && lbl.Text.Contains("当前怪物"));
                        
                        if (label != null)
                        {
                            // The whole label text is replaced; e.g. monsterName "Skeleton" gives
                            // "当前怪物：Skeleton".
                            label.Text = $"当前怪物：{monsterName}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 更新当前怪物标签失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 在容器中查找符合条件的控件
        /// </summary>
        private T FindControlInContainer<T>(Control container, Func<T, bool> predicate) where T : Control
        {
            if (container == null)
                return null;

            // Depth-first pre-order: each child is tested and then its whole subtree before the
            // next sibling; the container itself is never tested.
            foreach (Control control in container.Controls)
            {
                if (control is T typedControl && predicate(typedControl))
                    return typedControl;

                var result = FindControlInContainer<T>(control, predicate);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// 格式化怪物详细信息（直接从DataRow格式化）
        /// </summary>
        private string FormatMonsterDetails(DataRow dataRow)
        {
            if (dataRow == null)
                return "请选择怪物以查看其详细信息。";

            try
            {
                var details = new StringBuilder();

                // 检查数据库类型
                var currentAdapter = DatabaseCrudManager.GetCurrentAdapter();
                // Only an adapter whose DatabaseType is exactly "XLS" selects the range layout; a
                // null adapter goes to the other branch.
                bool isXlsDatabase = currentAdapter?.DatabaseType == "XLS";

                // 基本信息
                var lvl = GetFieldValue(dataRow, "Lvl");
                var exp = GetFieldValue(dataRow, "Exp");
                var hp = GetFieldValue(dataRow, "HP");
                var mp = GetFieldValue(dataRow, "MP");

                // 显示基本信息
                    details.AppendLine($"等级: {lvl}");
                    details.AppendLine($"经验值: {exp}");
                    details.AppendLine($"生命值: {hp}");
                    details.AppendLine($"魔法值: {mp}");

                // 防御力信息
                var ac = GetFieldValue(dataRow, "AC");
                var ac2 = GetFieldValue(dataRow, "AC2");
                var mac = GetFieldValue(dataRow, "MAC");
                var mac2 = GetFieldValue(dataRow, "MAC2");
                // Example: AC 3 and AC2 8 give "防御: 3 - 8" for XLS; otherwise the line is just
                // "防御: 3".
                if (isXlsDatabase)
                {
                    details.AppendLine($"防御: {ac} - {ac2}");
                    details.AppendLine($"魔御: {mac} - {mac2}");
                }
                else
                {
                    details.AppendLine($"防御: {ac}");
                    details.AppendLine($"魔御: {mac}");
                }

                // 攻击力信息
                var dc = GetFieldValue(dataRow, "DC");
                var mc = GetFieldValue(dataRow, "MC");
                var sc = GetFieldValue(dataRow, "SC");

                // The XLS branch reads an upper value for each attack type; the other branch reads
                // only DCMAX, so magic and Taoist show one number. Example: DC 5 and DCMAX 12 give
                // "攻击: 5 - 12".
                if (isXlsDatabase)
                {
                    // XLS数据库显示为 "dc - dc2" 格式
                    var dc2 = GetFieldValue(dataRow, "DC2");
                    var mc2 = GetFieldValue(dataRow, "MC2");
                    var sc2 = GetFieldValue(dataRow, "SC2");
                    details.AppendLine($"攻击: {dc} - {dc2}");
                    details.AppendLine($"魔法: {mc} - {mc2}");
                    details.AppendLine($"道术: {sc} - {sc2}");
                }
                else
                {
                    // SQL/MDB数据库显示为 "dc - dcMax" 格式
                    var dcMax = GetFieldValue(dataRow, "DCMAX");
                    details.AppendLine($"攻击: {dc} - {dcMax}");
                    details.AppendLine($"魔法: {mc}");
                    details.AppendLine($"道术: {sc}");

                    // 调试日志
                    Console.WriteLine($"[SQL/MDB数据库] 攻击: {dc}-{dcMax}, 魔法: {mc}, 道术: {sc}");
                }

                // 其他属性
                details.AppendLine();

                // The blank line above separates the combat stats from the movement and speed
                // fields; any missing column shows as "0".
                var coolEye = GetFieldValue(dataRow, "CoolEye");
                var speed = GetFieldValue(dataRow, "SPEED");
                var hit = GetFieldValue(dataRow, "HIT");
                var walkSpd = GetFieldValue(dataRow, "WALK_SPD");
                var walkstep = GetFieldValue(dataRow, "WALKSTEP");
                var walkwait = GetFieldValue(dataRow, "WALKWAIT");
                var attackSpd = GetFieldValue(dataRow, "ATTACK_SPD");

                details.AppendLine($"反隐身: {coolEye}");
                details.AppendLine($"敏捷: {speed}");
                details.AppendLine($"命中率: {hit}");
                details.AppendLine($"移动速度: {walkSpd}");
                details.AppendLine($"行走步伐: {walkstep}");
                details.AppendLine($"行走等待: {walkwait}");
                details.AppendLine($"攻击速度: {attackSpd}");

                return details.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"格式化怪物详细信息失败: {ex.Message}");
                // Any failure, including one from GetCurrentAdapter, yields this fixed message
                // instead of partial text.
                return "获取怪物信息失败";
            }
        }

        /// <summary>
        /// 从DataRow中获取指定字段的值
        /// </summary>
        private string GetFieldValue(DataRow dataRow, string fieldName)
        {
            try
            {
                // 尝试大小写不敏感的字段查找
                if (dataRow?.Table?.Columns != null)
                {
                    // Column names are compared case-insensitively, so "Lvl" finds a column named
                    // "LVL"; the first match in column order is used.
                    foreach (DataColumn column in dataRow.Table.Columns)
                    {
                        if (string.Equals(column.ColumnName, fieldName, StringComparison.OrdinalIgnoreCase))
                        {
                            var value = dataRow[column.ColumnName];
                            // A null or DBNull cell breaks out of the loop and falls through to
                            // "0", the same result as a missing column or an exception.
                            if (value == null || value == DBNull.Value)
                                break;
                            return value.ToString() ?? "";
                        }
                    }
                }
                return "0";
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// 更新编辑内容
        /// </summary>
        private void UpdateEditContent(string content, DataRow dataRow = null)
        {
            // Does nothing after unbinding, because the text box reference is then null.
            if (_editTextBox == null)
                return;

            // The row is recorded before the text is touched, so a later OnDataChanged saves the
            // row now being shown even if the update below throws.
            try
            {
                // 保存当前数据行引用
                _currentDataRow = dataRow;

                // 清空编辑文本框
                if (string.IsNullOrEmpty(content))
                {
                    // Empty content shows the placeholder and detaches any row from the text box.
                    _editTextBox.Text = "请选择怪物以查看其详细信息。";
                    _editTextBox.UpdateDataRow(null);
                }
                else
                {
                    _editTextBox.Text = content;

                    // 如果有数据行，启用内联编辑
                    if (dataRow != null)
                    {
                        _editTextBox.EnableInlineEditing(dataRow);

                        // 订阅数据更改事件（使用简洁的事件订阅）
                        InlineEditingExtension.OnDataChanged -= OnDataChanged; // 避免重复订阅
                        // The event is static and shared by every handler instance; removing
                        // before adding keeps this instance subscribed exactly once however many
                        // rows are selected.
                        InlineEditingExtension.OnDataChanged += OnDataChanged;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新怪物编辑区内容失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 响应DataGridView数据更改（同时保存到数据库）
        /// </summary>
        private void OnDataChanged(string fieldName, string newValue)
        {
            try
            {
                // 特殊处理：刷新显示时直接应用新数据（不需要保存）
                if (fieldName == "refresh_display" && _editTextBox != null)
                {
                    // Redisplay uses the row in the text box's Tag rather than _currentDataRow,
                    // and saves nothing.
                    var dataRow = _editTextBox.Tag as DataRow;
                    if (dataRow != null)
                    {
                        // 重新应用当前数据行的数据
                        var monsterDetails = FormatMonsterDetails(dataRow);
                        _editTextBox.Text = monsterDetails;
                    }
                    return;
                }

                // 只有真实的字段修改才执行保存逻辑（排除refresh触发的重复事件）
                if (fieldName != "refresh_display" && _currentDataRow != null)
                {
                    System.Console.WriteLine($"[编辑区保存] 准备保存字段 '{fieldName}' 的修改");


                    // Saving needs both a recorded row and a bound grid; after unbinding the grid
                    // is null and no save happens.
                    var dataGridView = _monsterDataGridView;
                    if (dataGridView != null)
                    {
                        // 确保DataRow被标记为已修改
                        if (_currentDataRow.RowState == System.Data.DataRowState.Unchanged)
                        {
                            // SetModified throws unless the row is Unchanged, so rows already
                            // Added or Modified are left alone; either way the row counts as
                            // changed when the save runs.
                            _currentDataRow.SetModified();
                        }

                        DatabaseCrudManager.SaveChangesToDatabase(dataGridView, "怪物数据库");
                        System.Console.WriteLine($"[编辑区保存] 字段 '{fieldName}' 保存完成");

                        // 刷新编辑区显示，确保显示的数据与数据库一致
                        if (_editTextBox != null && _currentDataRow != null)
                        {
                            // Reformatting after the save shows the row's values as they stand
                            // once SaveChangesToDatabase returns.
                            var monsterDetails = FormatMonsterDetails(_currentDataRow);
                            _editTextBox.Text = monsterDetails;
                            System.Console.WriteLine($"[编辑区保存] 编辑区显示已刷新");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in saving or formatting are only logged and not rethrown to the
                // inline-editing caller.
                Console.WriteLine($"[错误] 处理怪物数据更改失败: {ex.Message}");
            }
        }
    }
}
