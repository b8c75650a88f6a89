/*
 * Narrows a DataGridView bound to a DataTable to the rows whose name-like column value occurs more
 * than once, or removes that narrowing again. The filter and sort are set through
 * FilterStateManager under its Duplicate filter type. The duplicate search runs only over the rows
 * matching the Search filter string read from the same manager. The work resolves the table, picks
 * a name column and a key column, groups rows by trimmed, case-insensitive name, and turns the
 * keys of every group with two or more rows into an IN expression. FindDuplicateRowsByName
 * performs the same grouping over the whole table without any filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 数据库过滤管理器
    /// 负责管理各种数据库过滤功能（重复项过滤、搜索过滤等）
    /// 使用过滤状态管理器避免过滤条件冲突
    /// </summary>
    public static class DuplicateFilterManager
    {
        /// <summary>
        /// 应用重复项过滤
        /// </summary>
        /// <param name="dataGridView">数据表格</param>
        /// <param name="showDuplicatesOnly">是否只显示重复项</param>
        public static void ApplyDuplicateFilter(DataGridView dataGridView, bool showDuplicatesOnly)
        {
            // On any error only the Duplicate filter is cleared, so other filter types set through
            // FilterStateManager are left as they were.
            try
            {
                if (dataGridView?.DataSource == null)
                    return;

                // Any other data source, such as a list, returns null here and leaves the grid
                // unchanged.
                DataTable dataTable = GetDataTable(dataGridView);
                if (dataTable == null)
                    return;

                // 如果不过滤，取消重复项过滤并返回
                if (!showDuplicatesOnly)
                {
                    // 使用过滤状态管理器清除重复项过滤
                    FilterStateManager.SaveSelectedRow(dataGridView);
                    // The selected row is saved before the filter and sort change and restored
                    // after them. Restoring it earlier would act on the old view.
                    FilterStateManager.ClearFilter(dataGridView, FilterStateManager.FilterType.Duplicate);
                    // The loaded order: by Idx where the table has one, else the table's own order.
                    FilterStateManager.SetSort(dataGridView, dataTable.Columns.Contains("Idx") ? "[Idx] ASC" : "");
                    FilterStateManager.RestoreSelectedRow(dataGridView);
                    return;
                }

                // 获取用于过滤的列名（优先使用 name 列）
                string filterColumnName = GetFilterColumnName(dataTable);
                // Without a name column, the "1=0" filter matches no row. Turning the filter on
                // therefore shows an empty grid rather than every row.
                if (string.IsNullOrEmpty(filterColumnName))
                {
                    FilterStateManager.SetFilter(dataGridView, FilterStateManager.FilterType.Duplicate, "1=0");
                    return;
                }

                // 找出重复的行（使用 HashSet 提高性能）
                // 在当前视图的数据中查找重复项
                string currentFilter = FilterStateManager.GetFilter(dataGridView, FilterStateManager.FilterType.Search);
                // Duplicates are counted only among rows matching the Search filter. A name seen
                // once in the search results is not shown even if it repeats elsewhere in the
                // table.
                HashSet<object> duplicateRowIds = FindDuplicateRowsInCurrentView(dataTable, filterColumnName, currentFilter);

                if (duplicateRowIds.Count == 0)
                {
                    FilterStateManager.SetFilter(dataGridView, FilterStateManager.FilterType.Duplicate, "1=0");
                    return;
                }

                // 获取主键列名（优先使用 rowid）
                string primaryKeyColumn = GetPrimaryKeyColumn(dataTable);
                // This is empty only for a table with no columns. In that case the existing
                // filters are left untouched.
                if (string.IsNullOrEmpty(primaryKeyColumn))
                {
                    return;
                }

                // 构建重复项过滤表达式
                string duplicateFilter = BuildFilterExpression(primaryKeyColumn, duplicateRowIds);

                // 使用过滤状态管理器设置重复项过滤
                FilterStateManager.SetFilter(dataGridView, FilterStateManager.FilterType.Duplicate, duplicateFilter);

                // 按名称排序重复项
                FilterStateManager.SetSort(dataGridView, $"[{filterColumnName}] ASC");
            }
            catch (Exception ex)
            {
                // Errors go only to the console; the user sees no dialog.
                Console.WriteLine($"[DuplicateFilterManager] 应用重复过滤失败: {ex.Message}");
                
                // 出错时清除重复项过滤，保留其他过滤
                try
                {
                    FilterStateManager.ClearFilter(dataGridView, FilterStateManager.FilterType.Duplicate);
                }
                catch { }
            }
        }

        /// <summary>
        /// 获取 DataTable（支持直接绑定和 BindingSource）
        /// </summary>
        private static DataTable GetDataTable(DataGridView dataGridView)
        {
            // Both direct DataTable binding and a BindingSource wrapping a DataTable are accepted.
            if (dataGridView?.DataSource == null)
                return null;

            // 直接绑定 DataTable
            if (dataGridView.DataSource is DataTable directTable)
                return directTable;

            // BindingSource 包装
            if (dataGridView.DataSource is BindingSource bindingSource &&
                bindingSource.DataSource is DataTable bindingTable)
                return bindingTable;

            return null;
        }

        /// <summary>
        /// 查找重复的行（按名称列，使用 HashSet 优化性能）
        /// </summary>
        private static HashSet<object> FindDuplicateRowsByName(DataTable dataTable, string filterColumnName)
        {
            HashSet<object> duplicateIds = new HashSet<object>();

            if (dataTable.Rows.Count == 0)
                return duplicateIds;

            // 获取主键列名（优先使用 rowid）
            string primaryKeyColumn = GetPrimaryKeyColumn(dataTable);
            if (string.IsNullOrEmpty(primaryKeyColumn))
                return duplicateIds;

            // 按过滤列分组，找出重复的值
            var groupedByName = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

            // Unlike the current-view variant, this walks every row of the table regardless of any
            // filter.
            foreach (DataRow row in dataTable.Rows)
            {
                // 跳过已删除的行
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // The value is trimmed, and the dictionary ignores case, so "Axe " and "axe" fall
                // into one group.
                string name = row[filterColumnName]?.ToString()?.Trim() ?? string.Empty;
                object rowId = row[primaryKeyColumn];

                // 跳过空名称
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (!groupedByName.ContainsKey(name))
                {
                    groupedByName[name] = new List<object>();
                }

                groupedByName[name].Add(rowId);
            }

            // 找出有多个相同名称的组
            foreach (var group in groupedByName)
            {
                // Only groups with two or more rows contribute. Every member of such a group is
                // added, not just the later ones.
                if (group.Value.Count > 1)
                {
                    // 添加重复的行ID
                    foreach (object id in group.Value)
                    {
                        duplicateIds.Add(id);
                    }
                }
            }

            return duplicateIds;
        }

        /// <summary>
        /// 在当前视图中查找重复项（只检查当前过滤条件下的数据）
        /// </summary>
        private static HashSet<object> FindDuplicateRowsInCurrentView(DataTable dataTable, string filterColumnName, string currentFilter)
        {
            HashSet<object> duplicateIds = new HashSet<object>();

            if (dataTable.Rows.Count == 0)
                return duplicateIds;

            // 获取主键列名（优先使用 rowid）
            string primaryKeyColumn = GetPrimaryKeyColumn(dataTable);
            if (string.IsNullOrEmpty(primaryKeyColumn))
                return duplicateIds;

            // 获取当前过滤条件下的所有行
            DataRow[] currentRows;
            // DataTable.Select() with no argument returns the current rows in table order.
            if (string.IsNullOrEmpty(currentFilter))
            {
                // 如果没有过滤条件，获取所有行
                currentRows = dataTable.Select();
            }
            else
            {
                try
                {
                    // The Search filter uses DataTable expression syntax. An expression that fails
                    // to parse falls back to all rows instead of aborting the search.
                    currentRows = dataTable.Select(currentFilter);
                }
                catch
                {
                    // 过滤条件无效时，获取所有行
                    currentRows = dataTable.Select();
                }
            }

            // 按过滤列分组，找出重复的值（只在当前视图中）
            var groupedByName = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in currentRows)
            {
                // 跳过已删除的行
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // A DBNull value converts to an empty string, so rows with a null name are skipped
                // like blank ones.
                string name = row[filterColumnName]?.ToString()?.Trim() ?? string.Empty;
                object rowId = row[primaryKeyColumn];

                // 跳过空名称
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (!groupedByName.ContainsKey(name))
                {
                    groupedByName[name] = new List<object>();
                }

                groupedByName[name].Add(rowId);
            }

            // 找出有多个相同名称的组
            foreach (var group in groupedByName)
            {
                // For example, names Axe, axe and Bow with keys 1, 2 and 3 group into Axe:[1,2]
                // and Bow:[3], so the result is {1,2}.
                if (group.Value.Count > 1)
                {
                    // 添加重复的行ID
                    foreach (object id in group.Value)
                    {
                        duplicateIds.Add(id);
                    }
                }
            }

            return duplicateIds;
        }

        /// <summary>
        /// 获取用于过滤的列名
        /// </summary>
        private static string GetFilterColumnName(DataTable dataTable)
        {
            // 优先使用 name（MDB 数据库的物品名称列）
            if (dataTable.Columns.Contains("name"))
                return "name";
            
            // 其次使用 Name
            if (dataTable.Columns.Contains("Name"))
                return "Name";
            
            // 最后使用 magname（技能名称列）
            if (dataTable.Columns.Contains("magname"))
                return "magname";
            
            // Column lookups in a DataColumnCollection are case-insensitive when only one column
            // matches. The checks above therefore also catch other casings, and the returned name
            // still indexes rows correctly.
            if (dataTable.Columns.Contains("MagName"))
                return "MagName";
            
            return string.Empty;
        }

        /// <summary>
        /// 获取主键列名
        /// </summary>
        private static string GetPrimaryKeyColumn(DataTable dataTable)
        {
            // 优先使用 DataTable 的主键
            if (dataTable.PrimaryKey != null && dataTable.PrimaryKey.Length > 0)
            {
                // With a composite primary key only the first key column is used. Rows sharing
                // that first value are then selected together.
                return dataTable.PrimaryKey[0].ColumnName;
            }

            // 其次使用 rowid
            if (dataTable.Columns.Contains("rowid"))
                return "rowid";
            
            // 使用 MDB 数据库的主键
            if (dataTable.Columns.Contains("M_ID"))
                return "M_ID";
            
            // 其他可能的主键列
            if (dataTable.Columns.Contains("Id"))
                return "Id";
            
            // When the table has no primary key and none of these known names, the first column is
            // used. If its values are not unique, the IN filter can match extra rows sharing a
            // listed value.
            if (dataTable.Columns.Contains("ID"))
                return "ID";
            
            // 最后使用第一列作为标识
            if (dataTable.Columns.Count > 0)
                return dataTable.Columns[0].ColumnName;
            
            return string.Empty;
        }

        /// <summary>
        /// 构建过滤表达式
        /// </summary>
        private static string BuildFilterExpression(string primaryKeyColumn, HashSet<object> rowIds)
        {
            // An empty set becomes "1=0", which matches no row.
            if (rowIds.Count == 0)
                return "1=0";

            // 使用主键列直接过滤（没有主键值的行，如未保存的新增行，不放进列表）
            string rowIdList = string.Join(",", rowIds.Where(id => id != null && id != DBNull.Value).Select(id =>
                id is string ? $"'{id.ToString().Replace("'", "''")}'" : id.ToString()
            ));
            
            // For example, keys {5, 9} on M_ID give "[M_ID] IN (5,9)". A string key a'b becomes
            // 'a''b'. If every key was null or DBNull, the filter is "1=0".
            return rowIdList.Length > 0 ? $"[{primaryKeyColumn}] IN ({rowIdList})" : "1=0";
        }
    }
}
