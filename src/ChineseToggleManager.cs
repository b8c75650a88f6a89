/*
 * Switches the column headers of the first DataGridView found on a tab page between plain field
 * names and a two-line form with the Chinese name above the field name. When the current adapter
 * reports the XLS database type, the whole toggle is handed to XlsChineseToggleManager instead.
 * The remaining helpers translate table and field names through the DatabaseConstants mappings.
 * They return the input unchanged when no mapping exists, and an empty string for null or empty
 * input.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 中文显示切换管理器
    /// </summary>
    public static class ChineseToggleManager
    {
        /// <summary>
        /// 切换DataGridView的中文显示
        /// </summary>
        /// <param name="useChinese">是否使用中文字段名</param>
        /// <param name="tableName">表名</param>
        /// <param name="tabPage">TabPage对象</param>
        public static void ToggleChinese(bool useChinese, string tableName, TabPage tabPage)
        {
            // Any failure is only written to the console, so the grid can be left with some
            // headers already changed and others not.
            try
            {
                var dataGridView = FindDataGridViewInTabPage(tabPage);
                // With no grid on the page there is nothing to toggle, and the XLS hand-off below
                // is skipped as well.
                if (dataGridView == null) return;

                // 检查是否为XLS表，如果是则使用专门的管理器
                var adapter = DatabaseCrudManager.GetCurrentAdapter();
                // The null-conditional check lets a missing adapter fall through to the ordinary
                // field mapping instead of throwing.
                if (adapter?.DatabaseType == "XLS")
                {
                    XlsChineseToggleManager.ToggleChinese(useChinese, tableName, tabPage);
                    return;
                }

                // 获取字段中文映射
                var chineseMapping = DatabaseConstants.GetFieldChineseMapping(tableName);
                
                // 启用列标题换行
                dataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;

                // 更新列标题
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    // A column with no Chinese mapping keeps whatever header text it currently has
                    // in Chinese mode; only the English branch resets every column.
                    if (useChinese)
                    {
                        // 使用中英文组合格式
                        if (chineseMapping.TryGetValue(column.Name, out string? chineseName))
                        {
                            // For a column named Name mapped to 名称, this gives two header lines,
                            // 名称 and then Name; the line break only shows because WrapMode was set
                            // to True above.
                            column.HeaderText = $"{chineseName}\n{column.Name}";
                        }
                    }
                    else
                    {
                        // 只显示英文字段名
                        column.HeaderText = column.Name;
                    }
                }

                // 调整行高
                if (useChinese)
                {
                    // AutoSize first measures the two-line headers. If that still leaves them
                    // under 40 pixels, the mode is switched to EnableResizing so that the fixed
                    // height of 40 can be assigned and is not recomputed.
                    dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

                    // 确保中文显示时有足够高度
                    if (dataGridView.ColumnHeadersHeight < 40)
                    {
                        dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                        dataGridView.ColumnHeadersHeight = 40;
                    }
                }
                else
                {
                    // Back in single-line mode, AutoSize lets the header shrink again from any
                    // forced 40-pixel height.
                    dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"中文切换错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 在TabPage中查找DataGridView控件
        /// </summary>
        private static DataGridView? FindDataGridViewInTabPage(TabPage? tabPage)
        {
            if (tabPage == null) return null;
            
            // A grid placed directly on the page wins over any grid nested inside a child
            // container, even one that comes earlier in child order.
            var controls = tabPage.Controls.OfType<DataGridView>().ToList();
            if (controls.Count > 0) return controls[0];
            
            // 递归查找嵌套容器中的DataGridView
            return FindDataGridViewInControl(tabPage);
        }

        /// <summary>
        /// 在控件容器中递归查找DataGridView
        /// </summary>
        private static DataGridView? FindDataGridViewInControl(Control control)
        {
            // This is a depth-first search in child order that returns the first grid reached. The
            // starting control counts too when it is itself a grid.
            if (control is DataGridView dgv)
                return dgv;
            
            foreach (Control child in control.Controls)
            {
                var result = FindDataGridViewInControl(child);
                if (result != null) return result;
            }
            
            return null;
        }

        /// <summary>
        /// 获取表的中文名
        /// </summary>
        public static string GetChineseTableName(string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return string.Empty;
            // Unknown names come back unchanged, so the caller gets either the Chinese name or the
            // name it passed in.
            return DatabaseConstants.TableChineseMapping.ContainsKey(tableName)
                ? DatabaseConstants.TableChineseMapping[tableName]
                : tableName;
        }

        /// <summary>
        /// 获取表的英文名（通过中文名）
        /// </summary>
        public static string GetEnglishTableName(string chineseTableName)
        {
            if (string.IsNullOrEmpty(chineseTableName)) return string.Empty;
            // This is the reverse lookup of GetChineseTableName; a name with no English entry is
            // returned as given.
            return DatabaseConstants.ChineseToEnglishMapping.ContainsKey(chineseTableName)
                ? DatabaseConstants.ChineseToEnglishMapping[chineseTableName]
                : chineseTableName;
        }

        /// <summary>
        /// 检查字段是否有中文映射
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="tableName">表名，默认为StdItems</param>
        public static bool HasChineseMapping(string fieldName, string tableName = "StdItems")
        {
            if (string.IsNullOrEmpty(fieldName)) return false;
            
            // Without a table argument, the lookup uses the StdItems field mapping.
            var chineseMapping = DatabaseConstants.GetFieldChineseMapping(tableName);
            return chineseMapping.ContainsKey(fieldName);
        }

        /// <summary>
        /// 获取字段的中文名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="tableName">表名，默认为StdItems</param>
        public static string GetChineseFieldName(string fieldName, string tableName = "StdItems")
        {
            if (string.IsNullOrEmpty(fieldName)) return string.Empty;
            
            var chineseMapping = DatabaseConstants.GetFieldChineseMapping(tableName);
            // Falls back to the field name itself when the table's mapping has no entry for it.
            return chineseMapping.TryGetValue(fieldName, out string? chineseName) ? chineseName : fieldName;
        }
    }
}
