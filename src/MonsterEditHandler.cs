/*
 * Links a monster data grid to a MonsterEditPanel by watching the grid's selection events, and
 * clears the panel when no usable monster row is selected. BindMonsterEditEvents stores the grid
 * and panel and subscribes three handlers. UnbindMonsterEditEvents removes those handlers and
 * forgets both references. Every handler ends in ProcessMonsterSelection, which finds the row
 * through GetSelectedMonsterRow. The static FindMonsterDataGridView and IsMonsterDataGridView pick
 * a likely monster grid out of a control tree by its column names. Errors are written to the
 * console and not rethrown.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 怪物编辑处理器
    /// 负责处理怪物数据编辑区的主界面集成逻辑
    /// </summary>
    public class MonsterEditHandler
    {
        private DataGridView _monsterDataGridView;
        private MonsterEditPanel _editPanel;
        /// <summary>
        /// True only between a completed subscription and the next unbind; UnbindMonsterEditEvents
        /// checks it so it never removes handlers it did not add.
        /// </summary>
        private bool _isEventsBound = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MonsterEditHandler()
        {
        }

        /// <summary>
        /// 绑定怪物编辑事件
        /// </summary>
        public void BindMonsterEditEvents(DataGridView dataGridView, MonsterEditPanel editPanel)
        {
            try
            {
                // 先解绑旧的事件（如果有）
                UnbindMonsterEditEvents();
                
                _monsterDataGridView = dataGridView;
                _editPanel = editPanel;
                
                // With either argument null the fields are still stored, but nothing is subscribed
                // and _isEventsBound stays false.
                if (_monsterDataGridView != null && _editPanel != null)
                {
                    // 绑定数据表格的选择事件
                    _monsterDataGridView.SelectionChanged += OnMonsterSelectionChanged;
                    _monsterDataGridView.CellClick += OnMonsterCellClick;
                    _monsterDataGridView.CurrentCellChanged += OnMonsterCurrentCellChanged;
                    
                    _isEventsBound = true;

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 绑定怪物编辑事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 解绑怪物编辑事件
        /// </summary>
        public void UnbindMonsterEditEvents()
        {
            try
            {
                if (_monsterDataGridView != null && _isEventsBound)
                {
                    _monsterDataGridView.SelectionChanged -= OnMonsterSelectionChanged;
                    _monsterDataGridView.CellClick -= OnMonsterCellClick;
                    _monsterDataGridView.CurrentCellChanged -= OnMonsterCurrentCellChanged;
                    
                }
                
                // These resets run even when nothing was bound, so after any call the handler
                // holds no grid or panel.
                _isEventsBound = false;
                _monsterDataGridView = null;
                _editPanel = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 解绑怪物编辑事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理怪物选择变化
        /// </summary>
        public void ProcessMonsterSelection()
        {
            // Does nothing until BindMonsterEditEvents has stored both a grid and a panel.
            if (_monsterDataGridView == null || _editPanel == null)
                return;

            try
            {
                var selectedRow = GetSelectedMonsterRow();
                // A null row covers no selection, the new-row placeholder and a lookup failure;
                // each resets the panel through ClearMonsterData. When a row is found, the method
                // returns without touching the panel.
                if (selectedRow == null)
                {
                    // 没有选中有效怪物，清空编辑面板
                    _editPanel.ClearMonsterData();
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 处理怪物选择失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理怪物选择变化
        /// </summary>
        private void OnMonsterSelectionChanged(object sender, EventArgs e)
        {
            ProcessMonsterSelection();
        }

        /// <summary>
        /// 处理怪物单元格点击
        /// </summary>
        private void OnMonsterCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for a column-header click, which is ignored.
            if (e.RowIndex >= 0)
            {
                // 确保点击的单元格被选中
                var dataGridView = sender as DataGridView;
                if (dataGridView != null)
                {
                    // Setting CurrentCell can itself raise CurrentCellChanged and
                    // SelectionChanged, so one click may run ProcessMonsterSelection more than
                    // once.
                    dataGridView.CurrentCell = dataGridView[e.ColumnIndex, e.RowIndex];
                    ProcessMonsterSelection();
                }
            }
        }

        /// <summary>
        /// 处理怪物当前单元格变化
        /// </summary>
        private void OnMonsterCurrentCellChanged(object sender, EventArgs e)
        {
            ProcessMonsterSelection();
        }

        /// <summary>
        /// 获取选中的怪物行
        /// </summary>
        private DataGridViewRow GetSelectedMonsterRow()
        {
            if (_monsterDataGridView == null)
                return null;

            // Sources are tried in order: first selected cell, then first selected row, then
            // CurrentRow. Example: with one cell selected in row 3, row 3 is returned even if a
            // different row is CurrentRow.
            DataGridViewRow row = null;
            try
            {
                // 优先从选中的单元格获取
                if (_monsterDataGridView.SelectedCells.Count > 0)
                {
                    var selectedCell = _monsterDataGridView.SelectedCells[0];
                    row = _monsterDataGridView.Rows[selectedCell.RowIndex];
                }
                // 然后从选中的行获取
                else if (_monsterDataGridView.SelectedRows.Count > 0)
                {
                    row = _monsterDataGridView.SelectedRows[0];
                }
                // 最后从当前行获取
                else if (_monsterDataGridView.CurrentRow != null)
                {
                    row = _monsterDataGridView.CurrentRow;
                }

                // The trailing new-row placeholder is rejected, so sitting on the empty input row
                // yields null.
                if (row != null && !row.IsNewRow)
                {
                    return row;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取选中怪物行失败: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 从选中行获取怪物名称
        /// </summary>
        private string GetMonsterNameFromSelectedRow(DataGridViewRow selectedRow)
        {
            if (selectedRow == null)
                return null;

            try
            {
                // 查找名称列 - 第一个Name列
                var nameColumn = selectedRow.DataGridView.Columns
                    .Cast<DataGridViewColumn>()
                    .FirstOrDefault(col => 
                        string.Equals(col.Name, "Name", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(col.HeaderText, "Name", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(col.HeaderText, "怪物名称", StringComparison.OrdinalIgnoreCase));

                // A column qualifies by its Name "Name", or by header text "Name" or "怪物名称", all
                // compared case-insensitively; the first in column order wins. A null cell value
                // gives null.
                if (nameColumn != null)
                {
                    return selectedRow.Cells[nameColumn.Index].Value?.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取怪物名称失败: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 验证选中行是否是有效的怪物数据行
        /// </summary>
        private bool IsValidMonsterRow(DataGridViewRow row)
        {
            // A row is valid only when it is a real row whose name cell, found by
            // GetMonsterNameFromSelectedRow, holds non-blank text; any exception counts as
            // invalid.
            if (row == null || row.IsNewRow)
                return false;

            try
            {
                // 检查是否有怪物名称
                var monsterName = GetMonsterNameFromSelectedRow(row);
                return !string.IsNullOrWhiteSpace(monsterName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 查找怪物数据表格控件
        /// </summary>
        public static DataGridView FindMonsterDataGridView(Control container)
        {
            if (container == null)
                return null;

            // 首先在当前容器的直接子控件中查找
            foreach (Control control in container.Controls)
            {
                // All direct children are tested before any is descended into, so a matching grid
                // placed directly in the container wins over any nested one.
                if (control is DataGridView dgv && IsMonsterDataGridView(dgv))
                {
                    return dgv;
                }
            }

            // 递归查找嵌套容器
            foreach (Control control in container.Controls)
            {
                // Each child's subtree is searched the same way before the next sibling's, and the
                // first match in collection order is returned.
                var result = FindMonsterDataGridView(control);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// 检查是否是怪物数据表格
        /// </summary>
        private static bool IsMonsterDataGridView(DataGridView dgv)
        {
            // A grid without columns never qualifies.
            if (dgv == null || dgv.Columns.Count == 0)
                return false;

            // 检查列名是否包含怪物数据特征
            var columnNames = dgv.Columns.Cast<DataGridViewColumn>()
                .Select(col => col.Name.ToLower()).ToList();

            // 怪物数据表格应该包含这些列中的大部分
            var monsterIndicators = new[] { "name", "level", "hp", "mp", "ac", "mac", "dc", "mc", "sc" };
            // Only the column Name, lowercased, is compared, and it must equal an indicator
            // exactly; header text plays no part.
            var matchCount = monsterIndicators.Count(indicator => columnNames.Contains(indicator));

            // Length is 9, so integer division gives 4. Example: columns Name, Level, HP, MP match
            // 4 and qualify; Name, HP, MP match 3 and do not.
            return matchCount >= monsterIndicators.Length / 2; // 至少匹配一半的关键列
        }
    }
}
