/*
 * Keeps, for each DataGridView, filter expressions grouped by kind, one sort expression, and a
 * saved row key and column index. All of this lives in static dictionaries keyed by the grid's
 * hash code. SetFilter and SetSort store the new value and push it to the DataView of a bound
 * DataTable, either directly or through a BindingSource. When the view rejects a value, the stored
 * value is rolled back. Filters of different kinds are joined with AND, so each kind can change
 * without disturbing the others. Call SaveSelectedRow before a refresh and RestoreSelectedRow
 * after it; Cleanup drops everything stored for a grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 筛选和排序状态管理器 - 统一管理DataGridView的筛选和排序状态
    /// 防止不同操作之间的状态冲突
    /// </summary>
    public static class FilterStateManager
    {
        // 存储每个DataGridView的筛选状态
        private static readonly Dictionary<int, Dictionary<FilterType, string>> _filterStates = new Dictionary<int, Dictionary<FilterType, string>>();
        
        // 存储每个DataGridView的排序状态
        private static readonly Dictionary<int, string> _sortStates = new Dictionary<int, string>();

        // 存储刷新前选中行的主键值（用于刷新后恢复）
        private static readonly Dictionary<int, object> _selectedRowKey = new Dictionary<int, object>();
        
        // 存储刷新前选中列的索引值（用于刷新后恢复）
        private static readonly Dictionary<int, int> _selectedColumnIndex = new Dictionary<int, int>();

        /// <summary>
        /// 筛选类型枚举
        /// </summary>
        public enum FilterType
        {
            Search,    // 查询筛选
            Duplicate, // 重复筛选
            Category   // 分类筛选
        }

        /// <summary>
        /// 获取DataGridView的唯一标识
        /// </summary>
        private static int GetKey(DataGridView dgv)
        {
            // Every dictionary is keyed by this value, so Cleanup must be called with the same
            // grid instance to drop its entries.
            return dgv.GetHashCode();
        }

        /// <summary>
        /// 设置筛选条件
        /// </summary>
        public static void SetFilter(DataGridView dgv, FilterType filterType, string filterExpression)
        {
            if (dgv == null) return;

            int key = GetKey(dgv);

            // The per-grid filter map is created on first use so the lookups and writes below
            // never miss the key.
            if (!_filterStates.ContainsKey(key))
            {
                _filterStates[key] = new Dictionary<FilterType, string>();
            }
            // previousExpression stays null when this kind had no filter, which tells the rollback
            // below to remove the entry rather than restore one.
            _filterStates[key].TryGetValue(filterType, out string previousExpression);

            // 如果筛选条件为空，移除该筛选类型
            if (string.IsNullOrWhiteSpace(filterExpression))
            {
                // A blank expression clears only this kind; the other kinds stay and are
                // recombined below.
                _filterStates[key].Remove(filterType);
            }
            else
            {
                _filterStates[key][filterType] = filterExpression;
            }

            // 应用组合筛选；表达式无法应用时恢复之前的筛选条件，不保存错误的表达式
            if (!ApplyCombinedFilter(dgv))
            {
                if (previousExpression == null) _filterStates[key].Remove(filterType);
                else _filterStates[key][filterType] = previousExpression;
                // The failed apply has already cleared the view's filter, so this second call puts
                // the previous combination back; its result is not checked.
                ApplyCombinedFilter(dgv);
            }
        }

        /// <summary>
        /// 获取筛选条件
        /// </summary>
        public static string GetFilter(DataGridView dgv, FilterType filterType)
        {
            // A null grid, a grid with no state and a kind with no entry all yield an empty
            // string, never null.
            if (dgv == null) return string.Empty;

            int key = GetKey(dgv);

            if (_filterStates.ContainsKey(key) && _filterStates[key].ContainsKey(filterType))
            {
                return _filterStates[key][filterType];
            }

            return string.Empty;
        }

        /// <summary>
        /// 清除指定类型的筛选
        /// </summary>
        public static void ClearFilter(DataGridView dgv, FilterType filterType)
        {
            // Passing null through SetFilter removes only this kind, then recombines and reapplies
            // the kinds that remain.
            SetFilter(dgv, filterType, null);
        }

        /// <summary>
        /// 清除所有筛选条件
        /// </summary>
        public static void ClearAllFilters(DataGridView dgv)
        {
            if (dgv == null) return;

            int key = GetKey(dgv);

            if (_filterStates.ContainsKey(key))
            {
                // The per-grid map is emptied but kept for later SetFilter calls; the view's
                // filter is then reset directly, skipping the combine step and ignoring its
                // result.
                _filterStates[key].Clear();
            }

            // 直接应用空筛选
            ApplyFilterToDataSource(dgv, string.Empty);
        }

        /// <summary>
        /// 检查是否有指定类型的筛选
        /// </summary>
        public static bool HasFilter(DataGridView dgv, FilterType filterType)
        {
            if (dgv == null) return false;

            int key = GetKey(dgv);

            // This is the same blank test SetFilter applies when storing, so a kind counts as
            // present only with a non-blank expression.
            return _filterStates.ContainsKey(key) && 
                   _filterStates[key].ContainsKey(filterType) && 
                   !string.IsNullOrWhiteSpace(_filterStates[key][filterType]);
        }

        /// <summary>
        /// 设置排序条件
        /// </summary>
        public static void SetSort(DataGridView dgv, string sortExpression)
        {
            if (dgv == null) return;

            int key = GetKey(dgv);
            // previousSort is null when nothing was stored, which makes the rollback below remove
            // the entry instead of restoring one.
            _sortStates.TryGetValue(key, out string previousSort);

            if (string.IsNullOrWhiteSpace(sortExpression))
            {
                _sortStates.Remove(key);
            }
            else
            {
                _sortStates[key] = sortExpression;
            }

            // The raw argument is applied even when blank, so an empty or whitespace sort clears
            // the view's sort as well as the stored entry. A sort the view refuses leaves the
            // previous one in effect, and stored.
            if (!ApplySortToDataSource(dgv, sortExpression))
            {
                if (previousSort == null) _sortStates.Remove(key);
                else _sortStates[key] = previousSort;
            }
        }

        /// <summary>
        /// 获取当前排序条件
        /// </summary>
        public static string GetSort(DataGridView dgv)
        {
            if (dgv == null) return string.Empty;

            int key = GetKey(dgv);

            // A grid with no stored sort reports an empty string, never null.
            if (!_sortStates.ContainsKey(key))
            {
                return string.Empty;
            }

            return _sortStates[key];
        }

        /// <summary>
        /// 应用组合筛选
        /// </summary>
        private static bool ApplyCombinedFilter(DataGridView dgv)
        {
            // A null grid counts as success, so SetFilter does not attempt a rollback.
            if (dgv == null) return true;

            int key = GetKey(dgv);

            // With no map, or an emptied one, the view's filter is cleared.
            if (!_filterStates.ContainsKey(key) || _filterStates[key].Count == 0)
            {
                // 没有筛选条件，清除筛选
                return ApplyFilterToDataSource(dgv, string.Empty);
            }

            // 组合所有筛选条件
            var filterParts = new List<string>();

            // Each stored kind becomes one parenthesised clause, so an OR inside one expression
            // stays inside it. For example, Search "Name LIKE 'a%'" and Category "Type = 'B'" give
            // "(Name LIKE 'a%') AND (Type = 'B')". The clause order follows the dictionary's
            // enumeration.
            foreach (var kvp in _filterStates[key])
            {
                if (!string.IsNullOrWhiteSpace(kvp.Value))
                {
                    // 用括号包裹每个筛选条件
                    filterParts.Add($"({kvp.Value})");
                }
            }

            // An empty part list can arise only from blank values, which SetFilter never stores;
            // it still maps to clearing the filter.
            string combinedFilter = filterParts.Count > 0 ? string.Join(" AND ", filterParts) : string.Empty;
            
            // 应用组合筛选
            return ApplyFilterToDataSource(dgv, combinedFilter);
        }

        /// <summary>
        /// 应用筛选到数据源
        /// </summary>
        private static bool ApplyFilterToDataSource(DataGridView dgv, string filter)
        {
            try
            {
                // A missing data source counts as success, and so does one that is neither a
                // DataTable nor a BindingSource over a DataTable. In both cases the expression
                // stays stored but is never applied.
                if (dgv?.DataSource == null) return true;

                if (dgv.DataSource is DataTable dataTable)
                {
                    // DataView.RowFilter parses the expression on assignment, so an invalid
                    // expression throws here and lands in the catch.
                    dataTable.DefaultView.RowFilter = filter;
                }
                else if (dgv.DataSource is BindingSource bindingSource)
                {
                    if (bindingSource.DataSource is DataTable bsDataTable)
                    {
                        bsDataTable.DefaultView.RowFilter = filter;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A bad RowFilter expression throws here; the fallback clears the view's filter,
                // and SetFilter then drops the failing expression and applies the rest again.
                Console.WriteLine($"[FilterStateManager] 应用筛选失败: {ex.Message}");
                // 如果出错，尝试清除筛选
                try
                {
                    // Clearing repeats the same source checks as above; any error while clearing
                    // is ignored, so the method still reports failure.
                    if (dgv?.DataSource is DataTable dt)
                    {
                        dt.DefaultView.RowFilter = string.Empty;
                    }
                    else if (dgv?.DataSource is BindingSource bs && bs.DataSource is DataTable bsDt)
                    {
                        bsDt.DefaultView.RowFilter = string.Empty;
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// 应用排序到数据源
        /// </summary>
        private static bool ApplySortToDataSource(DataGridView dgv, string sort)
        {
            try
            {
                // As with filters, an absent or unsupported source is reported as success and
                // nothing is applied.
                if (dgv?.DataSource == null) return true;

                if (dgv.DataSource is DataTable dataTable)
                {
                    // DataView.Sort checks the named columns when set, so an unknown column throws
                    // into the catch.
                    dataTable.DefaultView.Sort = sort;
                }
                else if (dgv.DataSource is BindingSource bindingSource)
                {
                    if (bindingSource.DataSource is DataTable bsDataTable)
                    {
                        bsDataTable.DefaultView.Sort = sort;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failed sort is logged, and SetSort puts the previous stored sort back.
                Console.WriteLine($"[FilterStateManager] 应用排序失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 清理DataGridView的状态（当DataGridView被销毁时调用）
        /// </summary>
        public static void Cleanup(DataGridView dgv)
        {
            if (dgv == null) return;

            int key = GetKey(dgv);

            // Removes all four per-grid entries; without this call the state of a discarded grid
            // stays in the static dictionaries.
            _filterStates.Remove(key);
            _sortStates.Remove(key);
            _selectedRowKey.Remove(key);
            _selectedColumnIndex.Remove(key);
        }

        /// <summary>
        /// 获取当前所有筛选条件的摘要（用于调试）
        /// </summary>
        public static string GetFilterSummary(DataGridView dgv)
        {
            // A null grid gives "无" and a grid without filters gives "无筛选". Otherwise the result
            // looks like "Search: Name = 'a' | Category: Type = 'b'".
            if (dgv == null) return "无";

            int key = GetKey(dgv);

            if (!_filterStates.ContainsKey(key) || _filterStates[key].Count == 0)
            {
                return "无筛选";
            }

            var parts = new List<string>();

            foreach (var kvp in _filterStates[key])
            {
                parts.Add($"{kvp.Key}: {kvp.Value}");
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// 保存当前选中行的标识（用于刷新后恢复）
        /// </summary>
        public static void SaveSelectedRow(DataGridView dgv)
        {
            try
            {
                // No current row, or the new-row placeholder, saves nothing, and any earlier saved
                // key is left as it was.
                if (dgv?.CurrentRow == null || dgv.CurrentRow.IsNewRow) return;

                int key = GetKey(dgv);
                // The key column comes from the bound table; without a bound DataTable nothing is
                // saved.
                string pkColumn = GetPrimaryKeyColumnName(dgv);

                if (string.IsNullOrEmpty(pkColumn)) return;

                if (dgv.CurrentRow.DataBoundItem is DataRowView rowView)
                {
                    object pkValue = rowView.Row[pkColumn];
                    // A null or DBNull key could not be matched later, so such rows are not saved.
                    if (pkValue != null && pkValue != DBNull.Value)
                    {
                        _selectedRowKey[key] = pkValue;
                        // 保存当前单元格的列索引（用户点击的列）
                        int currentColIndex = dgv.CurrentCell?.ColumnIndex ?? -1;
                        // The column index is saved only together with a key, and only when a
                        // current cell exists.
                        if (currentColIndex >= 0)
                        {
                            _selectedColumnIndex[key] = currentColIndex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FilterStateManager] 保存选中行失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 恢复之前保存的选中行
        /// 注意：此方法不再通过列名匹配来恢复列，避免在列被编辑时恢复错误的列
        /// </summary>
        public static void RestoreSelectedRow(DataGridView dgv)
        {
            try
            {
                if (dgv == null) return;

                int key = GetKey(dgv);

                // A restore needs a non-null saved key; the state is discarded at the end of the
                // timer tick, so one save serves one restore.
                if (!_selectedRowKey.TryGetValue(key, out var savedKey) || savedKey == null)
                    return;

                string pkColumn = GetPrimaryKeyColumnName(dgv);
                if (string.IsNullOrEmpty(pkColumn)) return;

                // 使用定时器延迟恢复，确保所有异步操作都已完成
                var delayTimer = new System.Windows.Forms.Timer();
                // A WinForms timer raises Tick on the UI thread, so the 50 ms wait lets the grid
                // finish rebinding before its rows are searched on that thread.
                delayTimer.Interval = 50; // 50ms延迟，确保所有异步操作完成
                delayTimer.Tick += (sender, e) =>
                {
                    // Stopping and disposing the timer first makes the handler run only once.
                    delayTimer.Stop();
                    delayTimer.Dispose();

                    try
                    {
                        // 遍历当前DataGridView的所有行，按主键值匹配
                        for (int rowIndex = 0; rowIndex < dgv.Rows.Count; rowIndex++)
                        {
                            var row = dgv.Rows[rowIndex];
                            if (row.IsNewRow) continue;

                            // 获取当前行的主键值
                            if (row.DataBoundItem is DataRowView rowView)
                            {
                                object rowPkValue = rowView.Row[pkColumn];
                                // Keys are compared as strings, so a saved int 42 matches a row
                                // value of long 42 or the text "42"; the loop stops at the first
                                // match.
                                if (rowPkValue != null && rowPkValue.ToString() == savedKey.ToString())
                                {
                                    // 先清除所有行的选择状态和颜色
                                    foreach (DataGridViewRow r in dgv.Rows)
                                    {
                                        // Colours left by an earlier restore are reset on every
                                        // row so that only one row stays highlighted.
                                        if (!r.IsNewRow)
                                        {
                                            r.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
                                            r.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Empty;
                                        }
                                    }
                                    dgv.ClearSelection();

                                    // 选中当前行并高亮
                                    row.Selected = true;
                                    for (int colIndex = 0; colIndex < dgv.Columns.Count; colIndex++)
                                    {
                                        dgv[colIndex, rowIndex].Selected = true;
                                    }

                                    // 设置当前行的背景色为浅蓝色
                                    System.Drawing.Color lightBlue = System.Drawing.Color.FromArgb(226, 244, 255);
                                    // 设置更深一点的蓝色作为选中背景色
                                    System.Drawing.Color deepBlue = System.Drawing.Color.FromArgb(184, 218, 255);

                                    // Row style colours persist after the selection moves, so the
                                    // restored row stays tinted until the next restore resets it.
                                    row.DefaultCellStyle.BackColor = lightBlue;
                                    row.DefaultCellStyle.SelectionBackColor = deepBlue;

                                    // 直接使用保存的列索引，而不是通过列名匹配
                                    // 这样可以避免在列被编辑时恢复错误的列
                                    int targetColIndex = -1;
                                    // The saved index is used only if it is still in range and
                                    // visible. For example, a saved index of 5 with 4 columns
                                    // falls back to the first visible column. If no column is
                                    // visible, the current cell is left unchanged.
                                    if (_selectedColumnIndex.TryGetValue(key, out int savedColIndex) && 
                                        savedColIndex >= 0 && 
                                        savedColIndex < dgv.Columns.Count && 
                                        dgv.Columns[savedColIndex].Visible)
                                    {
                                        targetColIndex = savedColIndex;
                                    }
                                    else
                                    {
                                        // 如果保存的列索引不可用，使用第一个可见的列
                                        for (int i = 0; i < dgv.Columns.Count; i++)
                                        {
                                            if (dgv.Columns[i].Visible)
                                            {
                                                targetColIndex = i;
                                                break;
                                            }
                                        }
                                    }

                                    // 设置当前单元格
                                    if (targetColIndex >= 0)
                                    {
                                        // Afterwards the grid scrolls so the row sits about three
                                        // rows below the top: row 10 makes row 7 the first one
                                        // shown, and row 2 gives 0.
                                        dgv.CurrentCell = dgv[targetColIndex, rowIndex];
                                    }

                                    // 滚动到可见位置（稍微往下滚动几行，确保完全可见）
                                    dgv.FirstDisplayedScrollingRowIndex = Math.Max(0, rowIndex - 3);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception) 
                    { 
                        // 恢复失败时静默处理，不影响正常使用
                    }

                    // 清除保存的状态
                    _selectedRowKey.Remove(key);
                    // The saved row and column are dropped whether or not a match was found, so a
                    // later restore without a new save does nothing.
                    _selectedColumnIndex.Remove(key);
                };
                delayTimer.Start();
            }
            catch (Exception ex)
            {
                // Only errors raised while setting up the timer reach this catch; errors inside
                // the tick are swallowed there.
                Console.WriteLine($"[FilterStateManager] 恢复选中行失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取当前DataGridView的主键列名（优先检测常见主键名，回退到第一列）
        /// </summary>
        private static string GetPrimaryKeyColumnName(DataGridView dgv)
        {
            DataTable table = null;
            if (dgv?.DataSource is DataTable dt) table = dt;
            else if (dgv?.DataSource is BindingSource bs && bs.DataSource is DataTable bsDt) table = bsDt;

            // Only a DataTable bound directly or through a BindingSource is supported; anything
            // else yields null, which turns save and restore into no-ops.
            if (table == null) return null;

            // 如果表有定义主键，优先返回主键列
            if (table.PrimaryKey != null && table.PrimaryKey.Length > 0)
            {
                // With a composite primary key, only its first column is used.
                return table.PrimaryKey[0].ColumnName;
            }

            // 优先检测常见主键列名
            string[] candidates = new[] { "rowid", "M_ID", "Id", "ID", "Idx" };
            // Candidate names are tried in this order; the first column is the last resort, and a
            // table without columns yields null.
            foreach (var cand in candidates)
            {
                if (table.Columns.Contains(cand)) return cand;
            }

            // 回退到第一列
            return table.Columns.Count > 0 ? table.Columns[0].ColumnName : null;
        }
    }
}
