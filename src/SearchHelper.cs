/*
 * Filters WinForms DataGridView rows by a search string, highlights the matched text while cells
 * paint, and renumbers an index column in the database. Grids backed by a DataTable, directly or
 * through a BindingSource, are filtered with a row-filter expression of OR-joined LIKE conditions
 * over visible columns; other grids get per-row Visible toggling. A non-empty search that applies
 * a filter stores the trimmed keyword per grid in a static dictionary and hooks CellPainting,
 * which draws each match over a filled rectangle; clearing removes the keyword and unhooks the
 * painter. FilterTableOptimized routes table filters through FilterStateManager and falls back to
 * FilterTable when an exception escapes its branch. SortByIndex orders rows by their index value
 * in memory, sends only changed values through the database adapter, then asks the owning form to
 * reload through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Data;

namespace AldaLia
{
    /// <summary>
    /// 搜索和排序辅助类
    /// 提供DataGridView的搜索过滤和索引排序功能
    /// </summary>
    public static class SearchHelper
    {
        /// <summary>
        /// 根据搜索文本过滤DataGridView中的数据
        /// </summary>
        /// <param name="dataGridView">要过滤的DataGridView</param>
        /// <param name="searchText">搜索文本</param>
        public static void FilterTable(DataGridView dataGridView, string searchText)
        {
            // Errors are swallowed, so the caller gets no signal that filtering failed and the
            // grid keeps whatever state it reached.
            try
            {
                // A null grid or an unbound grid returns at once, so this method never filters
                // hand-filled grids; the row-visibility fallback below only runs for bound sources
                // that are not DataTables.
                if (dataGridView?.DataSource == null) return;

                // 检查数据源是否为DataTable
                if (dataGridView.DataSource is DataTable dataTable)
                {
                    // Returning skips the row-visibility fallback; ApplyDataTableSearch handles
                    // empty text and its own errors.
                    ApplyDataTableSearch(dataGridView, dataTable, searchText);
                    return;
                }
                else if (dataGridView.DataSource is BindingSource bindingSource)
                {
                    // 如果是BindingSource包装的DataTable
                    if (bindingSource.DataSource is DataTable boundDataTable)
                    {
                        // A BindingSource over anything other than a DataTable falls through to
                        // per-row visibility.
                        ApplyDataTableSearch(dataGridView, boundDataTable, searchText);
                        return;
                    }
                }
                
                // 如果无法应用过滤到数据源，就通过可视化行来过滤
                ApplyRowVisibilitySearch(dataGridView, searchText);
            }
            catch (Exception)
            {
            }
        }

        // 搜索关键词缓存（用于高亮显示）
        private static readonly Dictionary<DataGridView, string> _searchKeywords = new Dictionary<DataGridView, string>();

        /// <summary>
        /// 优化版的表格过滤方法
        /// </summary>
        public static void FilterTableOptimized(DataGridView dataGridView, string searchText)
        {
            // A DataTable, direct or under a BindingSource, is filtered through
            // FilterStateManager; anything else goes to the row-visibility path, which accepts
            // only unbound grids and throws for bound ones, so bound non-table grids reach
            // FilterTable through the catch below.
            try
            {
                // A grid without a data source (filled by hand) is filtered by row visibility below.
                if (dataGridView == null) return;


                // 检查数据源类型并应用过滤
                if (dataGridView.DataSource is DataTable dataTable)
                {
                    // ApplyOptimizedDataTableSearch catches its own exceptions, so a failure there
                    // is never retried through FilterTable.
                    ApplyOptimizedDataTableSearch(dataGridView, dataTable, searchText);
                }
                else if (dataGridView.DataSource is BindingSource bindingSource)
                {
                    // Only the wrapped table matters from here on; the BindingSource itself is not
                    // used to place the filter.
                    if (bindingSource.DataSource is DataTable sourceTable)
                    {
                        ApplyOptimizedBindingSourceSearch(dataGridView, bindingSource, sourceTable, searchText);
                    }
                    else
                    {
                        // 优化失败，回退到可视化过滤
                        ApplyOptimizedRowVisibilitySearch(dataGridView, searchText);
                    }
                }
                else
                {
                    // For an unbound grid this hides rows directly; for any other bound source it
                    // throws InvalidOperationException and the catch hands the call to
                    // FilterTable.
                    ApplyOptimizedRowVisibilitySearch(dataGridView, searchText);
                }
            }
            catch (Exception)
            {
                // 回退到原始过滤方法
                try
                {
                    // FilterTable returns at once for an unbound grid, so an unbound grid whose
                    // row-visibility search threw stays as it was.
                    FilterTable(dataGridView, searchText);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 对DataTable应用过滤
        /// </summary>
        private static void ApplyDataTableSearch(DataGridView dgv, DataTable dataTable, string searchText)
        {
            // Any exception while building or applying the expression retries with
            // ApplySimpleDataTableSearch, passing the same search text.
            try
            {
                // Null, empty or whitespace-only text clears both filter and highlight instead of
                // matching every row.
                if (string.IsNullOrEmpty(searchText?.Trim()))
                {
                    // 清除过滤
                    var bindingSource = dgv.DataSource as BindingSource;
                    // The filter is cleared on the BindingSource when the grid is bound through
                    // one, otherwise on the table's DefaultView.
                    if (bindingSource != null)
                    {
                        bindingSource.Filter = "";
                    }
                    else
                    {
                        dataTable.DefaultView.RowFilter = "";
                    }
                    ClearSearchHighlight(dgv);
                    return;
                }
                
                // Trimmed text feeds both the expression and the highlight, so " abc " searches
                // for "abc", and the fallback also receives the trimmed form.
                searchText = searchText.Trim();
                // 转义 LIKE 模式中的特殊字符
                string escapedText = EscapeLikePattern(searchText);
                
                // 构建搜索过滤器
                var searchConditions = new System.Collections.Generic.List<string>();
                
                // 只搜索可见的列
                foreach (DataColumn col in dataTable.Columns)
                {
                    // Only string-typed columns are searched here, so numeric and date columns
                    // never match; the optimized path searches every visible column.
                    if (col.DataType == typeof(string))
                    {
                        // Table columns are paired with grid columns by name; a table column with
                        // no grid column of that name, or a hidden one, is skipped.
                        var dataGridViewColumn = dgv.Columns[col.ColumnName];
                        if (dataGridViewColumn != null && dataGridViewColumn.Visible)
                        {
                            // Each condition converts the column to text and matches anywhere in
                            // it; for text ab and a column Name it reads CONVERT([Name],
                            // 'System.String') LIKE '%ab%'.
                            searchConditions.Add($"CONVERT([{col.ColumnName}], 'System.String') LIKE '%{escapedText}%'");
                        }
                    }
                }
                
                // 应用过滤
                if (searchConditions.Count > 0)
                {
                    // OR-joining means a row stays when any searched column contains the text.
                    // When no column qualified, the current filter is left untouched and no
                    // highlight is set.
                    string filter = string.Join(" OR ", searchConditions);
                    
                    // The filter goes on the BindingSource when there is one, so it acts on the
                    // view the grid actually shows.
                    var bindingSource = dgv.DataSource as BindingSource;
                    if (bindingSource != null)
                    {
                        bindingSource.Filter = filter;
                    }
                    else
                    {
                        dataTable.DefaultView.RowFilter = filter;
                    }
                    
                    // 应用搜索高亮
                    ApplySearchHighlight(dgv, searchText);
                }
            }
            catch (Exception)
            {
                // 尝试更简单的方法
                ApplySimpleDataTableSearch(dgv, dataTable, searchText);
            }
        }

        /// <summary>
        /// 转义 LIKE 模式中的特殊字符
        /// 转义单引号、方括号、百分号和下划线
        /// </summary>
        private static string EscapeLikePattern(string input)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(input))
                return input;

            // Each of [ ] * % _ is put in brackets in one pass, so the brackets added are not
            // escaped again. Input "a_b" becomes "a[_]b", "a*b" becomes "a[*]b"; "it's" becomes
            // "it''s".
            return System.Text.RegularExpressions.Regex.Replace(input.Replace("'", "''"), @"[\[\]*%_]", "[$0]");
        }

        /// <summary>
        /// 简单的DataTable搜索（备用方法）
        /// </summary>
        private static void ApplySimpleDataTableSearch(DataGridView dgv, DataTable dataTable, string searchText)
        {
            // Exceptions are swallowed, so if this form fails too the grid keeps its previous
            // filter.
            try
            {
                var searchConditions = new System.Collections.Generic.List<string>();
                
                foreach (DataColumn col in dataTable.Columns)
                {
                    if (col.DataType == typeof(string))
                    {
                        var dataGridViewColumn = dgv.Columns[col.ColumnName];
                        if (dataGridViewColumn != null && dataGridViewColumn.Visible)
                        {
                            // Uses '*' wildcards and only doubles single quotes; the other LIKE
                            // special characters are not bracketed in this form.
                            searchConditions.Add($"[{col.ColumnName}] LIKE '*{searchText.Replace("'", "''")}*'");
                        }
                    }
                }
                
                // As in ApplyDataTableSearch, nothing changes when no column qualifies.
                if (searchConditions.Count > 0)
                {
                    string filter = string.Join(" OR ", searchConditions);
                    
                    var bindingSource = dgv.DataSource as BindingSource;
                    if (bindingSource != null)
                    {
                        bindingSource.Filter = filter;
                    }
                    else
                    {
                        dataTable.DefaultView.RowFilter = filter;
                    }
                    
                    // 应用搜索高亮
                    ApplySearchHighlight(dgv, searchText);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 通过行可见性过滤（适用于无数据源的DataGridView）
        /// </summary>
        private static void ApplyRowVisibilitySearch(DataGridView dataGridView, string searchText)
        {
            // Lowercased before trimming, so the comparison below is case-insensitive under the
            // current culture; null becomes empty.
            searchText = searchText?.ToLower().Trim() ?? "";
            
            // Empty text makes every row visible again.
            if (string.IsNullOrEmpty(searchText))
            {
                // 显示所有行
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    row.Visible = true;
                }
                return;
            }
            
            int visibleCount = 0;
            // A row matches when the lowercased ToString of any of its cells contains the text.
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                // The new-row placeholder can't be hidden.
                if (row.IsNewRow) continue;
                bool match = false;
                
                foreach (DataGridViewCell cell in row.Cells)
                {
                    // Null cells are skipped, and a DBNull cell converts to an empty string and is
                    // skipped as well.
                    if (cell.Value != null)
                    {
                        string cellValue = cell.Value?.ToString()?.ToLower();
                        if (!string.IsNullOrEmpty(cellValue) && cellValue.Contains(searchText))
                        {
                            match = true;
                            break;
                        }
                    }
                }
                
                // A bound grid can't hide the row at its current position: that row stays and the
                // rest are still filtered.
                if (match || dataGridView.DataSource == null || row.Index != dataGridView.CurrentRow?.Index)
                {
                    row.Visible = match;
                }
                if (match) visibleCount++;
            }
            
            // 应用搜索高亮
            ApplySearchHighlight(dataGridView, searchText);
        }

        
        
        /// <summary>
        /// 为DataTable优化的搜索过滤
        /// </summary>
        private static void ApplyOptimizedDataTableSearch(DataGridView dataGridView, DataTable dataTable, string searchText)
        {
            // The inner catch only rethrows, so every failure, including one from SetFilter or
            // highlighting, ends in the outer catch and is swallowed.
            try
            {
                // Null becomes empty; only surrounding whitespace is removed.
                string effectiveSearch = searchText?.Trim() ?? "";
                
                
                // 空搜索：清除过滤
                if (string.IsNullOrEmpty(effectiveSearch))
                {
                    // Save runs before the Search filter is cleared and Restore after it, so the
                    // saved selection reflects the view before its rows change.
                    FilterStateManager.SaveSelectedRow(dataGridView);
                    FilterStateManager.ClearFilter(dataGridView, FilterStateManager.FilterType.Search);
                    ClearSearchHighlight(dataGridView);
                    FilterStateManager.RestoreSelectedRow(dataGridView);
                    return;
                }
                
                // 保存选中行
                FilterStateManager.SaveSelectedRow(dataGridView);
                
                // Unlike ApplyDataTableSearch, every visible column is considered here regardless
                // of its type.
                var searchConditions = new System.Collections.Generic.List<string>();
                
                foreach (DataColumn col in dataTable.Columns)
                {
                    // Grid columns are looked up by the table column's name; missing or hidden
                    // grid columns are left out.
                    var dataGridViewColumn = dataGridView.Columns[col.ColumnName];
                    if (dataGridViewColumn?.Visible == true)
                    {
                        // 转义引号和 LIKE 模式中的特殊字符（[ ] * %）
                        string escapedText = EscapeLikePattern(effectiveSearch);

                        // object-typed columns are matched without CONVERT; every other type,
                        // including numbers and dates, is converted to its string form before
                        // LIKE.
                        if (col.DataType == typeof(object))
                        {
                            // 对于object类型列，直接构建条件而不使用CONVERT
                            string searchCondition = $"[{col.ColumnName}] LIKE '%{escapedText}%'";
                            searchConditions.Add(searchCondition);
                        }
                        else
                        {
                            // 对于其他类型的列保持原有的逻辑
                            string searchCondition = $"CONVERT([{col.ColumnName}], 'System.String') LIKE '%{escapedText}%'";
                            searchConditions.Add(searchCondition);
                        }
                    }
                }
                
                // With no visible column the existing Search filter is left in place.
                if (searchConditions.Count > 0)
                {
                    string filter = string.Join(" OR ", searchConditions);


                    // The expression is recorded under FilterType.Search in FilterStateManager
                    // rather than written to RowFilter here.
                    try
                    {
                        // 应用过滤
                        FilterStateManager.SetFilter(dataGridView, FilterStateManager.FilterType.Search, filter);


                        // 应用搜索高亮
                        ApplySearchHighlight(dataGridView, effectiveSearch);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 为绑定到DataTable的BindingSource优化的搜索过滤
        /// </summary>
        private static void ApplyOptimizedBindingSourceSearch(DataGridView dataGridView, BindingSource bindingSource, DataTable dataTable, string searchText)
        {
            // The BindingSource argument is not used; the DataTable path decides where the filter
            // goes.
            ApplyOptimizedDataTableSearch(dataGridView, dataTable, searchText);
        }
        
        /// <summary>
        /// 优化的通过行可见性过滤（适用于无数据源的DataGridView）
        /// </summary>
        private static void ApplyOptimizedRowVisibilitySearch(DataGridView dataGridView, string searchText)
        {
            // 此方法专门处理无数据源的DataGridView（被使用了很少，主要用于手动填充的表格）
            if (dataGridView.DataSource != null)
            {
                // 如果有数据源，不应该使用可视化过滤
                throw new InvalidOperationException("不能在数据绑定的DataGridView上使用行可见性搜索");
            }
            
            // Null text throws NullReferenceException here; FilterTableOptimized catches it and
            // calls FilterTable, which returns at once because the grid is unbound.
            string effectiveSearch = searchText.Trim().ToLower();
            
            // Empty text shows every row except the new-row placeholder and drops the highlight.
            if (string.IsNullOrEmpty(effectiveSearch))
            {
                // 显示所有行（无数据源的表格）
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        row.Visible = true;
                    }
                }
                ClearSearchHighlight(dataGridView);
                return;
            }
            
            // Each row is shown only if the converted text of some cell contains the lowercased
            // search.
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                if (row.IsNewRow) continue;
                
                bool rowVisible = false;
                
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (cell.Value != null)
                    {
                        // 使用统一的类型转换和搜索逻辑
                        string cellStringValue = ConvertCellValueToSearchableString(cell.Value);

                        // Conversion goes through ConvertCellValueToSearchableString, so a double
                        // 3.14159 is searched as "3.14" and a search for "3.141" does not match
                        // it.
                        if (cellStringValue.ToLower().Contains(effectiveSearch))
                        {
                            rowVisible = true;
                            break;
                        }
                    }
                }

                row.Visible = rowVisible;
            }
            
            // 应用搜索高亮
            try
            {
                // The lowercased text is passed on; the painter compares ignoring case, so
                // highlighting still finds mixed-case matches.
                ApplySearchHighlight(dataGridView, effectiveSearch);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 将DataGridViewCell的值转换为可搜索的字符串
        /// 处理各种对象类型，特别是object类型字段
        /// </summary>
        private static string ConvertCellValueToSearchableString(object cellValue)
        {
            // Null gives empty text, which no non-empty search can match.
            if (cellValue == null)
                return "";

            // 如果已经是字符串，直接返回
            if (cellValue is string strValue)
                return strValue;

            // 对于数值类型，转换为字符串
            if (cellValue is int intValue)
                return intValue.ToString();
            if (cellValue is long longValue)
                return longValue.ToString();
            // float, double and decimal use two decimals in the current culture, so 2.5 is
            // searched as "2.50" and 2.567 as "2.57"; a search for "2.567" then finds nothing.
            if (cellValue is float floatValue)
                return floatValue.ToString("F2");
            if (cellValue is double doubleValue)
                return doubleValue.ToString("F2");
            // After the numeric cases, bools become lowercase "true" or "false", DateTime uses
            // yyyy-MM-dd HH:mm:ss, and anything else falls back to its own ToString.
            if (cellValue is decimal decimalValue)
                return decimalValue.ToString("F2");

            // 对于布尔类型
            if (cellValue is bool boolValue)
                return boolValue ? "true" : "false";

            // 对于日期时间类型
            if (cellValue is DateTime dateValue)
                return dateValue.ToString("yyyy-MM-dd HH:mm:ss");

            // 对于其他object类型，尝试直接调用ToString
            // 这会处理很多自定义类型和复杂对象
            return cellValue.ToString() ?? "";
        }

        /// <summary>
        /// 清除筛选 - 恢复所有数据显示
        /// </summary>
        public static void ClearFilter(DataGridView dataGridView)
        {
            // Same order as the empty-search branch of ApplyOptimizedDataTableSearch: save
            // selection, clear the Search filter, drop the highlight, restore selection; errors
            // are swallowed.
            try
            {
                // Unbound grids return at once, so this never resets row visibility on hand-filled
                // grids.
                if (dataGridView?.DataSource == null) return;


                // 保存当前选中行
                FilterStateManager.SaveSelectedRow(dataGridView);

                // 使用FilterStateManager清除搜索过滤
                FilterStateManager.ClearFilter(dataGridView, FilterStateManager.FilterType.Search);

                // 清除搜索高亮
                ClearSearchHighlight(dataGridView);

                // 恢复选中行（延迟执行）
                FilterStateManager.RestoreSelectedRow(dataGridView);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 按照索引字段排序
        /// 通过重新分配索引值来实现排序，确保索引值从0开始且无间隔
        /// </summary>
        /// <param name="dataGridView">要排序的DataGridView</param>
        /// <param name="tableName">表格名称</param>
        /// <returns>是否排序成功</returns>
        public static bool SortByIndex(DataGridView dataGridView, string tableName)
        {
            // Timing starts before the confirmation dialog, so the reported time includes however
            // long the user took to answer it.
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The grid must be bound directly to a DataTable; a grid bound through a
                // BindingSource fails the next check and shows an error.
                if (dataGridView == null || dataGridView.DataSource == null)
                {
                    MessageBox.Show("当前表格没有数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 获取当前数据源
                DataTable? dataTable = dataGridView.DataSource as DataTable;
                if (dataTable == null)
                {
                    MessageBox.Show("无法获取表格数据", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 查找索引列
                string? idxColumnName = FindIndexColumn(dataTable);
                // The index column is the first entry of a fixed candidate list that exists in the
                // table, with Idx checked first.
                if (string.IsNullOrEmpty(idxColumnName))
                {
                    MessageBox.Show("没有找到合适的索引列，无法进行排序", "排序失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // 查找主键列（可能是rowid或M_ID）
                string? pkColumnName = FindPrimaryKeyColumn(dataTable);
                // The key column is chosen separately: rowid, then ID, then M_ID, then Idx, so a
                // table holding Idx and ID but no rowid is renumbered on Idx and keyed by ID.
                if (string.IsNullOrEmpty(pkColumnName))
                {
                    MessageBox.Show("没有找到主键列，无法进行排序", "排序失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // 确认排序操作
                var result = MessageBox.Show(
                    $"将对 {idxColumnName} 字段从0开始依次排序，这将修改数据库中的数据。\n\n是否继续？",
                    "确认排序",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // Any answer but Yes returns false before the database is touched.
                if (result != DialogResult.Yes)
                {
                    return false;
                }

                // 获取数据库适配器
                var adapter = DatabaseCrudManager.GetCurrentAdapter();
                // No adapter means no database work at all; the check comes before any update is
                // built.
                if (adapter == null)
                {
                    MessageBox.Show("无法获取数据库适配器", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 获取真实的表名
                string actualTableName = GetRealTableName(dataTable.TableName, tableName);

                // 执行批量索引排序
                bool success = PerformBatchIndexSorting(adapter, actualTableName, dataTable, idxColumnName, pkColumnName);

                if (success)
                {
                    // ⭐ 排序成功后立即同步到内存并刷新DataGridView
                    // 必须使用当前的 dataGridView 引用，不能依赖 gridDictionary
                    Form1 form = dataGridView.FindForm() as Form1;
                    // The owning form must be a Form1; its non-public instance method
                    // RefreshDatabaseWithPosition is found by name and called with this grid. If
                    // no such method exists, GetMethod returns null, no refresh happens, and the
                    // success message still shows.
                    if (form != null)
                    {
                        var syncMethod = form.GetType().GetMethod("RefreshDatabaseWithPosition",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        syncMethod?.Invoke(form, new object[] { dataGridView });
                    }

                    totalStopwatch.Stop();
                    Console.WriteLine($"[SortByIndex] 排序完成，总耗时: {totalStopwatch.ElapsedMilliseconds}ms");
                    MessageBox.Show($"排序完成！\n耗时: {totalStopwatch.ElapsedMilliseconds}ms", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // PerformBatchIndexSorting returns true or throws, so false from here comes only
                // from the earlier checks or the catch.
                return success;
            }
            catch (Exception ex)
            {
                // Exceptions from the batch update arrive here after PerformBatchIndexSorting has
                // logged them; the user sees the message and the caller gets false.
                totalStopwatch.Stop();
                Console.WriteLine($"[SortByIndex] 排序出错: {ex.Message}，耗时: {totalStopwatch.ElapsedMilliseconds}ms");
                MessageBox.Show($"排序时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// 查找索引列
        /// </summary>
        private static string? FindIndexColumn(DataTable dataTable)
        {
            // 常见的索引列名候选列表
            List<string> possibleIndexColumns = new List<string> { "Idx", "ID", "Index", "No", "Number", "MagID", "MonID", "ItemID", "NPCID" };

            // The first candidate present wins, so a table with both Idx and ID uses Idx.
            foreach (string columnName in possibleIndexColumns)
            {
                if (dataTable.Columns.Contains(columnName))
                {
                    return columnName;
                }
            }

            return null;
        }

        /// <summary>
        /// 查找主键列
        /// 优先级：rowid > ID > M_ID > Idx
        /// </summary>
        private static string? FindPrimaryKeyColumn(DataTable dataTable)
        {
            // 优先使用rowid（SQLite内置列）
            if (dataTable.Columns.Contains("rowid"))
            {
                return "rowid";
            }

            // 其次使用ID列
            if (dataTable.Columns.Contains("ID"))
            {
                return "ID";
            }

            // 再次使用M_ID列
            if (dataTable.Columns.Contains("M_ID"))
            {
                return "M_ID";
            }

            // 最后使用Idx列
            if (dataTable.Columns.Contains("Idx"))
            {
                return "Idx";
            }

            // null makes SortByIndex stop with a warning before asking for confirmation.
            return null;
        }

        /// <summary>
        /// 根据显示名称或数据表名确定真实的表名
        /// </summary>
        private static string GetRealTableName(string dataTableName, string displayName)
        {
            // displayName可能是中文名称，需要映射到英文表名
            if (displayName.Contains("物品") || displayName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
            {
                // Checks run in order, so a display name containing both "物品" and "怪物" maps to
                // StdItems; equality with the English names ignores case.
                return "StdItems";
            }
            else if (displayName.Contains("怪物") || displayName.Equals("Monster", StringComparison.OrdinalIgnoreCase))
            {
                return "Monster";
            }
            else if (displayName.Contains("技能") || displayName.Contains("魔法") || displayName.Equals("Magic", StringComparison.OrdinalIgnoreCase))
            {
                return "Magic";
            }
            else if (!string.IsNullOrEmpty(dataTableName))
            {
                // Names matching none of the three fall back to the DataTable's own TableName, and
                // only when that is empty to the display name.
                return dataTableName;
            }
            else
            {
                return displayName;
            }
        }

        /// <summary>
        /// 执行批量索引排序逻辑
        /// 1. 在内存中根据当前Idx排序
        /// 2. 重新分配Idx为0,1,2,...,n-1
        /// 3. 只更新Idx发生变化的记录
        /// </summary>
        private static bool PerformBatchIndexSorting(IDatabaseAdapter adapter, string tableName, DataTable dataTable,
            string idxColumnName, string pkColumnName)
        {
            // Exceptions are logged and rethrown so SortByIndex can report them.
            try
            {
                Console.WriteLine($"[PerformBatchIndexSorting] 开始排序 - 表:{tableName}, 索引列:{idxColumnName}, 主键列:{pkColumnName}");


                // 步骤1：获取所有数据行并按Idx排序（在内存中）
                var sortedRows = dataTable.AsEnumerable()
                    .OrderBy(row =>
                    {
                        // Sort key is the index value parsed as int; null, DBNull and unparsable
                        // values get int.MaxValue and sort last. OrderBy is stable, so ties keep
                        // table order. The whole DataTable is sorted, not the filtered view, so
                        // rows hidden by a search are renumbered too.
                        var value = row[idxColumnName];
                        if (value == null || value == DBNull.Value)
                            return int.MaxValue;
                        if (int.TryParse(value.ToString(), out int idx))
                            return idx;
                        return int.MaxValue;
                    })
                    .ToList();


                // 步骤2：重新分配Idx值（从0开始，无间隔）
                var updates = new List<(object pkValue, int newIdx)>();
                // Rows receive 0..n-1 in sorted order. Example: index values 5, empty, 2 in table
                // order sort to 2, 5, empty and become 0, 1, 2, so all three are updated; values
                // 0, 1, 3 update only the last, which becomes 2.
                for (int newIdx = 0; newIdx < sortedRows.Count; newIdx++)
                {
                    var row = sortedRows[newIdx];
                    // The key is sent as stored in the row; it must identify the same record in
                    // the database table for the update to land.
                    object pkValue = row[pkColumnName];
                    object oldValue = row[idxColumnName];

                    // 只更新变化的记录
                    if (oldValue == null || oldValue == DBNull.Value || !int.TryParse(oldValue.ToString(), out int oldIdx) || oldIdx != newIdx)
                    {
                        // Rows with a missing or non-integer index are always updated, since
                        // TryParse fails for them.
                        updates.Add((pkValue, newIdx));
                    }
                }


                Console.WriteLine($"[PerformBatchIndexSorting] 需要更新 {updates.Count} 条记录（共 {sortedRows.Count} 条）");


                // Returning true with no updates still lets SortByIndex refresh the grid and show
                // its completion message after this notice.
                if (updates.Count == 0)
                {
                    MessageBox.Show("数据已经是有序的，无需排序", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }

                // 步骤3：执行批量更新
                int updatedCount = adapter.BatchUpdateIndexes(tableName, idxColumnName, pkColumnName, updates);
                // The count from BatchUpdateIndexes is only logged; success does not depend on it
                // equalling updates.Count.
                Console.WriteLine($"[PerformBatchIndexSorting] 批量更新完成，实际更新: {updatedCount} 条");

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PerformBatchIndexSorting] 排序失败: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Removes only the keyword entry; the saved-selection dictionaries are cleared by the
        /// restore timer, not here.
        /// </summary>
        private static void DataGridView_Disposed(object sender, EventArgs e)
        {
            _searchKeywords.Remove((DataGridView)sender);
        }

        /// <summary>
        /// 应用搜索高亮 - 通过 CellPainting 事件实现关键词黄色背景高亮
        /// </summary>
        private static void ApplySearchHighlight(DataGridView dataGridView, string searchText)
        {
            try
            {
                // Blank text means no highlight, so it goes through ClearSearchHighlight, which
                // itself ignores a null grid.
                if (dataGridView == null || string.IsNullOrEmpty(searchText?.Trim()))
                {
                    ClearSearchHighlight(dataGridView);
                    return;
                }

                // 保存搜索关键词
                _searchKeywords[dataGridView] = searchText.Trim();

                // 绑定 CellPainting 事件（先解绑再绑定，避免重复）
                dataGridView.CellPainting -= DataGridView_CellPainting;
                // Removing a handler that was never added does nothing, so the first search
                // subscribes normally and later ones keep exactly one subscription.
                dataGridView.CellPainting += DataGridView_CellPainting;
                // 表格销毁时移除关键词，不让静态字典留住已关闭的窗体
                dataGridView.Disposed -= DataGridView_Disposed;
                dataGridView.Disposed += DataGridView_Disposed;

                // 刷新界面触发重绘
                dataGridView.Invalidate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 清除搜索高亮
        /// </summary>
        private static void ClearSearchHighlight(DataGridView dataGridView)
        {
            try
            {
                // The Disposed handler stays attached; it only removes a keyword entry, which does
                // nothing when none exists.
                if (dataGridView == null) return;

                // 清除搜索缓存
                if (_searchKeywords.ContainsKey(dataGridView))
                {
                    // Even if the painter were still attached, it would draw normally without a
                    // stored keyword.
                    _searchKeywords.Remove(dataGridView);
                }

                // 解绑 CellPainting 事件
                dataGridView.CellPainting -= DataGridView_CellPainting;

                // 刷新界面
                dataGridView.Invalidate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// CellPainting 事件 - 绘制时高亮匹配的搜索关键词
        /// </summary>
        private static void DataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            try
            {
                var dgv = sender as DataGridView;
                // Only grids that ApplySearchHighlight subscribed arrive here.
                if (dgv == null) return;

                // 只在数据单元格（非表头）上绘制
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                // 获取该表格的搜索关键词
                if (!_searchKeywords.TryGetValue(dgv, out string keyword) || string.IsNullOrEmpty(keyword))
                    return;

                // 获取单元格值
                var cellValue = e.Value?.ToString();
                // The raw e.Value is searched, not the formatted value, and a matching cell is
                // then drawn from this raw text; cells without a match fall through to default
                // painting.
                if (string.IsNullOrEmpty(cellValue))
                    return;

                // 检查是否包含搜索关键词（不区分大小写）
                if (cellValue.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                // 先让系统绘制背景和边框
                e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);

                // 绘制高亮文本
                DrawHighlightedText(e.Graphics, cellValue, keyword, e.CellBounds, e.CellStyle);

                // 标记事件已处理
                e.Handled = true;
            }
            catch (Exception)
            {
                // 高亮失败不影响正常显示
            }
        }

        /// <summary>
        /// 绘制带高亮的文本 - 关键词部分有黄色背景
        /// </summary>
        private static void DrawHighlightedText(Graphics graphics, string text, string keyword, Rectangle bounds, DataGridViewCellStyle cellStyle)
        {
            // Callers pass only a non-empty keyword; an empty one would keep the search loop below
            // from advancing.
            try
            {
                // 确定文本对齐方式
                StringAlignment textAlignment = cellStyle.Alignment switch
                {
                    DataGridViewContentAlignment.TopLeft or DataGridViewContentAlignment.MiddleLeft or DataGridViewContentAlignment.BottomLeft => StringAlignment.Near,
                    DataGridViewContentAlignment.TopCenter or DataGridViewContentAlignment.MiddleCenter or DataGridViewContentAlignment.BottomCenter => StringAlignment.Center,
                    DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.BottomRight => StringAlignment.Far,
                    _ => StringAlignment.Near
                };

                // This format is used only on the no-match path; the segmented drawing below uses
                // TextRenderer and places each piece by hand.
                var format = new StringFormat
                {
                    Alignment = textAlignment,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                };

                // The text box is inset 2 px on each side and 1 px at top and bottom: a 100 by 22
                // cell gives a 96 by 20 box.
                var textBounds = new Rectangle(bounds.X + 2, bounds.Y + 1, bounds.Width - 4, bounds.Height - 2);
                var font = cellStyle.Font ?? SystemFonts.DefaultFont;
                // Color.Empty means the style set no fore color, so black is used instead.
                var foreColor = cellStyle.ForeColor != System.Drawing.Color.Empty ? cellStyle.ForeColor : System.Drawing.Color.Black;
                var brush = new SolidBrush(foreColor);
                var highlightBackBrush = new SolidBrush(System.Drawing.Color.Black);
                // This alpha-180 brush fills the area behind each match; the matched text itself
                // is drawn in black over it.
                var highlightTextBrush = new SolidBrush(System.Drawing.Color.FromArgb(180, 255, 255, 150));

                // 查找所有匹配的位置（忽略大小写）
                var indices = new List<int>();
                int searchStart = 0;
                // Collects non-overlapping, case-insensitive matches: in "aaaa" with keyword "aa"
                // the starts are 0 and 2.
                while (searchStart < text.Length)
                {
                    int index = text.IndexOf(keyword, searchStart, StringComparison.OrdinalIgnoreCase);
                    if (index < 0) break;
                    indices.Add(index);
                    searchStart = index + keyword.Length;
                }

                // 如果没有找到关键词，直接绘制文本
                if (indices.Count == 0)
                {
                    // Reached only when the text holds no match; CellPainting checks for one
                    // before calling.
                    graphics.DrawString(text, font, brush, textBounds, format);
                    return;
                }

                // 测量用格式（包含尾随空格）
                var checkFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces)
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.None
                };

                // 测量整个文本的宽度
                var fullSize = TextRenderer.MeasureText(graphics, text, font, Size.Empty, TextFormatFlags.NoPadding);
                // Measured with TextRenderer and NoPadding, the same way each segment is measured,
                // so the segment widths add up to this total.
                float totalWidth = fullSize.Width;

                // 根据对齐方式计算起始X坐标
                float startX;
                // Center example: a 96 px box holding 40 px of text starts 28 px in from its left
                // edge; text wider than the box gives a start left of the box for Center and Far.
                switch (textAlignment)
                {
                    case StringAlignment.Near:
                        startX = textBounds.X;
                        break;
                    case StringAlignment.Center:
                        startX = textBounds.X + (textBounds.Width - totalWidth) / 2;
                        break;
                    case StringAlignment.Far:
                        startX = textBounds.Right - totalWidth;
                        break;
                    default:
                        startX = textBounds.X;
                        break;
                }

                // 分段绘制文本
                float currentX = startX;
                // lastEnd is the index of the first character not yet drawn.
                int lastEnd = 0;

                foreach (int matchIndex in indices)
                {
                    // 绘制匹配位置之前的普通文本
                    if (matchIndex > lastEnd)
                    {
                        // Unmatched text before this match is drawn in the cell's fore color and
                        // moves x on by its measured width.
                        string beforeText = text.Substring(lastEnd, matchIndex - lastEnd);
                        var beforeSize = TextRenderer.MeasureText(graphics, beforeText, font, Size.Empty, TextFormatFlags.NoPadding);
                        TextRenderer.DrawText(graphics, beforeText, font,
                            new Point((int)currentX, textBounds.Y), foreColor, TextFormatFlags.NoPadding);
                        currentX += beforeSize.Width;
                    }

                    // 获取实际匹配的文本（保持原始大小写）
                    string matchedText = text.Substring(matchIndex, keyword.Length);

                    // 绘制匹配的文本（带黄色背景）
                    var matchedSize = TextRenderer.MeasureText(graphics, matchedText, font, Size.Empty, TextFormatFlags.NoPadding);
                    // The fill spans the full box height, then the match is drawn in black on top
                    // of it.
                    var keywordBgRect = new RectangleF(currentX, textBounds.Y, matchedSize.Width, textBounds.Height);

                    // 先绘制背景
                    graphics.FillRectangle(highlightTextBrush, keywordBgRect);

                    // 再绘制文字
                    TextRenderer.DrawText(graphics, matchedText, font,
                        new Point((int)currentX, textBounds.Y), System.Drawing.Color.Black, TextFormatFlags.NoPadding);

                    currentX += matchedSize.Width;
                    // Once x passes the box's right edge drawing stops; the rest is dropped rather
                    // than shown with an ellipsis.
                    lastEnd = matchIndex + keyword.Length;

                    // 如果已经超出了单元格边界，停止绘制
                    if (currentX >= textBounds.Right)
                        break;
                }

                checkFormat.Dispose();

                // 绘制剩余的文本
                if (lastEnd < text.Length && currentX < textBounds.Right)
                {
                    // Text after the last drawn match is drawn only while room remains in the box.
                    string afterText = text.Substring(lastEnd);
                    TextRenderer.DrawText(graphics, afterText, font,
                        new Point((int)currentX, textBounds.Y), foreColor, TextFormatFlags.NoPadding);
                }

                brush.Dispose();
                highlightBackBrush.Dispose();
                highlightTextBrush.Dispose();
                format.Dispose();
            }
            catch (Exception)
            {
                // 绘制失败时静默
            }
        }

        /// <summary>
        /// 获取表的主键列名（优先rowid，然后M_ID、Name，最后Idx）
        /// </summary>
        private static string GetPrimaryKeyColumnName(DataTable dataTable)
        {
            // Serves the selection save and restore helpers; its order (rowid, M_ID, Name, Idx)
            // differs from FindPrimaryKeyColumn, which checks ID and never Name.
            if (dataTable.Columns.Contains("rowid"))
                return "rowid";
            if (dataTable.Columns.Contains("M_ID"))
                return "M_ID";
            if (dataTable.Columns.Contains("Name"))
                return "Name";
            if (dataTable.Columns.Contains("Idx"))
                return "Idx";
            return null;
        }

        /// <summary>
        /// 保存当前选中行的主键值
        /// </summary>
        private static readonly Dictionary<DataGridView, object> _selectedRowKey = new Dictionary<DataGridView, object>();
        /// <summary>
        /// Both dictionaries are keyed by grid and filled by SaveSelectedRowKey; the restore timer
        /// removes both entries after its tick.
        /// </summary>
        private static readonly Dictionary<DataGridView, int> _selectedColumnIndex = new Dictionary<DataGridView, int>();

        private static void SaveSelectedRowKey(DataGridView dataGridView, DataTable dataTable)
        {
            try
            {
                // Nothing is saved without a current row or when the current row is the new-row
                // placeholder.
                if (dataGridView?.CurrentRow == null) return;
                if (dataGridView.CurrentRow.IsNewRow) return;

                string pkColumn = GetPrimaryKeyColumnName(dataTable);
                if (string.IsNullOrEmpty(pkColumn)) return;

                // Only rows bound to a DataRowView can supply a key; other bound items save
                // nothing.
                var selectedRowView = dataGridView.CurrentRow.DataBoundItem as System.Data.DataRowView;
                if (selectedRowView != null)
                {
                    object key = selectedRowView.Row[pkColumn];
                    // A null or DBNull key is not saved, so no restore follows for that row.
                    if (key != null && key != System.DBNull.Value)
                    {
                        _selectedRowKey[dataGridView] = key;
                        // The column is stored only when there is a current cell; otherwise the
                        // restore picks the first visible column.
                        int colIndex = dataGridView.CurrentCell?.ColumnIndex ?? -1;
                        if (colIndex >= 0)
                            _selectedColumnIndex[dataGridView] = colIndex;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 清除筛选后恢复选中行（延迟执行）
        /// </summary>
        private static void RestoreSelectedRowAfterClearFilter(DataGridView dataGridView, DataTable dataTable)
        {
            try
            {
                // The key is read before the filter is cleared, while the current row is still the
                // one the user had.
                SaveSelectedRowKey(dataGridView, dataTable);

                // The filter is cleared on the BindingSource when there is one, otherwise on the
                // table's DefaultView.
                var bindingSource = dataGridView.DataSource as BindingSource;
                if (bindingSource != null)
                {
                    bindingSource.Filter = "";
                }
                else
                {
                    dataTable.DefaultView.RowFilter = "";
                }

                // Without a saved key there is nothing to look for.
                if (!_selectedRowKey.TryGetValue(dataGridView, out object savedKey) || savedKey == null)
                    return;

                string pkColumn = GetPrimaryKeyColumnName(dataTable);
                if (string.IsNullOrEmpty(pkColumn))
                    return;

                // A WinForms timer ticks on the UI thread, so the lookup runs 50 ms later, after
                // the current message handling has returned.
                var delayTimer = new System.Windows.Forms.Timer();
                delayTimer.Interval = 50;
                delayTimer.Tick += (sender, e) =>
                {
                    // Stopping and disposing at the first tick makes the lookup run once.
                    delayTimer.Stop();
                    delayTimer.Dispose();

                    try
                    {
                        // Finds the first row whose key, compared as text, equals the saved key;
                        // text comparison lets a boxed int 7 match a long 7.
                        for (int i = 0; i < dataGridView.Rows.Count; i++)
                        {
                            DataGridViewRow row = dataGridView.Rows[i];
                            if (row.IsNewRow) continue;

                            var rowView = row.DataBoundItem as System.Data.DataRowView;
                            if (rowView == null) continue;

                            object rowKey = rowView.Row[pkColumn];
                            if (rowKey == null || rowKey.ToString() != savedKey.ToString())
                                continue;

                            // 步骤1：清除所有行的高亮颜色
                            foreach (DataGridViewRow r in dataGridView.Rows)
                            {
                                // Per-row colors left by an earlier restore are reset before the
                                // new row is colored.
                                if (!r.IsNewRow)
                                {
                                    r.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
                                    r.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Empty;
                                }
                            }

                            // 步骤2：清除之前的选中状态
                            dataGridView.ClearSelection();

                            // 步骤3：设置行选中状态
                            row.Selected = true;

                            // 步骤4：选中该行的所有单元格（确保蓝色高亮显示完整行）
                            for (int colIdx = 0; colIdx < dataGridView.Columns.Count; colIdx++)
                            {
                                // Every column's cell is selected, hidden ones included, so the
                                // whole row shows as selected.
                                dataGridView[colIdx, i].Selected = true;
                            }

                            // 步骤5：设置行的高亮颜色
                            System.Drawing.Color idleColor = System.Drawing.Color.FromArgb(226, 244, 255);
                            System.Drawing.Color selectedColor = System.Drawing.Color.FromArgb(184, 218, 255);

                            // These fixed colors stay on the row until a later restore resets
                            // them.
                            row.DefaultCellStyle.BackColor = idleColor;
                            row.DefaultCellStyle.SelectionBackColor = selectedColor;

                            // 步骤6：设置CurrentCell（确定编辑位置）
                            int columnIdx = -1;
                            // Goes back to the saved column if it is still in range and visible,
                            // otherwise to the first visible column; with none visible CurrentCell
                            // is not set.
                            if (_selectedColumnIndex.TryGetValue(dataGridView, out int savedCol) &&
                                savedCol >= 0 && savedCol < dataGridView.Columns.Count &&
                                dataGridView.Columns[savedCol].Visible)
                            {
                                columnIdx = savedCol;
                            }
                            else
                            {
                                for (int j = 0; j < dataGridView.Columns.Count; j++)
                                {
                                    if (dataGridView.Columns[j].Visible)
                                    {
                                        columnIdx = j;
                                        break;
                                    }
                                }
                            }

                            if (columnIdx >= 0)
                            {
                                // After the current cell is set, scrolling leaves up to three rows
                                // above the target: row 10 scrolls so row 7 is first, row 1 so row
                                // 0 is first.
                                dataGridView.CurrentCell = dataGridView[columnIdx, i];
                            }

                            // 步骤7：滚动到行可见
                            dataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, i - 3);

                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // 恢复失败静默处理
                    }

                    // Entries are removed whether or not a matching row was found, so a later
                    // restore needs a fresh save.
                    _selectedRowKey.Remove(dataGridView);
                    _selectedColumnIndex.Remove(dataGridView);
                };
                delayTimer.Start();
            }
            catch (Exception)
            {
            }
        }
    }
}
