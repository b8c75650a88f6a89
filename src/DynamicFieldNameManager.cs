/*
 * Relabels certain DataGridView column headers according to an item's StdMode value, but only
 * while a Chinese-label toggle is on. GetStdModeFromSelectedRow can supply that value and
 * GetChineseToggleState the flag; UpdateFieldNamesBasedOnStdMode takes both and looks the mode up
 * in a static table of column-name-to-header-text maps. Only HeaderText changes. Columns not
 * listed for the mode, and every column when the mode is unmapped or the toggle is off, keep
 * whatever header they already had. The table is shared process-wide, and entries can be added or
 * replaced per key at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 动态字段名管理器
    /// 根据StdMode的值动态更新DataGridView中的字段名
    /// 保持与现有架构的一致性
    /// 支持StdMode 19, 20, 21, 24, 2, 31的特殊字段映射
    /// </summary>
    public static class DynamicFieldNameManager
    {
        /// <summary>
        /// StdMode对应的字段显示名映射
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, string>> StdModeFieldMappings = new Dictionary<int, Dictionary<string, string>>
        {
            [19] = new Dictionary<string, string>
            {
                ["AC"] = "无",
                ["AC2"] = "魔法躲避",
                ["MAC"] = "诅咒",
                ["MAC2"] = "幸运"
            },
            [20] = new Dictionary<string, string>
            {
                ["AC"] = "无",
                ["AC2"] = "准确",
                ["MAC"] = "无",
                ["MAC2"] = "敏捷"
            },
            [21] = new Dictionary<string, string>
            {
                ["AC"] = "攻击速度+",
                ["AC2"] = "体力恢复",
                ["MAC"] = "攻击速度-",
                ["MAC2"] = "魔法恢复"
            },
            [24] = new Dictionary<string, string>
            {
                ["AC"] = "无",
                ["AC2"] = "准确",
                ["MAC"] = "无",
                ["MAC2"] = "敏捷"
            },
            [2] = new Dictionary<string, string>
            {
                ["Shape"] = "触发类型",
                ["AniCount"] = "触发序号"
            },
            [31] = new Dictionary<string, string>
            {
                ["Shape"] = "触发类型",
                ["AniCount"] = "触发序号"
            }
        };

        /// <summary>
        /// 根据StdMode更新字段显示名
        /// </summary>
        /// <param name="dataGridView">要更新的DataGridView</param>
        /// <param name="stdModeValue">StdMode的值</param>
        /// <param name="isChineseEnabled">中文切换状态</param>
        public static void UpdateFieldNamesBasedOnStdMode(DataGridView dataGridView, object stdModeValue, bool isChineseEnabled)
        {
            // Errors are written to the console and otherwise ignored.
            try
            {
                // 只有当中文切换开启时，才需要更新字段名
                if (!isChineseEnabled)
                {
                    return; // 如果没有开启中文切换，不更新字段名
                }
                
                // Accepts an int, or anything whose string form parses as an int. Null, DBNull and
                // text such as "19.0" end the call with no change.
                if (!TryConvertToInt(stdModeValue, out int stdMode))
                {
                    return;
                }

                // 检查是否为支持的StdMode
                if (!StdModeFieldMappings.ContainsKey(stdMode))
                {
                    // Unmapped modes return without resetting headers, so labels set earlier for
                    // another mode stay in place.
                    return;
                }

                // 获取当前StdMode的字段映射配置
                var fieldMappings = StdModeFieldMappings[stdMode];

                // 只更新指定的字段
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    // The column's Name, not its HeaderText, is compared with the mapping keys,
                    // ignoring case, so a column named "ac2" still matches "AC2".
                    string columnName = column.Name;

                    // 检查当前字段是否需要特殊映射
                    var specialMapping = fieldMappings.FirstOrDefault(kvp => 
                        string.Equals(kvp.Key, columnName, StringComparison.OrdinalIgnoreCase));
                    
                    // Dictionary keys are never null, while the default pair's key is null. So
                    // this comparison is true exactly when a match was found.
                    if (!specialMapping.Equals(default(KeyValuePair<string, string>)))
                    {
                        string newChineseName = specialMapping.Value;

                        // 更新表头文本
                        column.HeaderText = newChineseName;

                        // 强制立即刷新UI
                        dataGridView.Invalidate();
                        // The grid is repainted once per matched column, for example up to four
                        // times for StdMode 19.
                        dataGridView.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 动态更新字段名时发生错误: {ex.Message}");
                Console.WriteLine($"[ERROR] 堆栈跟踪: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// 从DataGridView中获取当前选中行的StdMode值
        /// </summary>
        /// <param name="dataGridView">要读取的DataGridView</param>
        /// <returns>StdMode的值，如果获取失败则返回null</returns>
        public static object? GetStdModeFromSelectedRow(DataGridView dataGridView)
        {
            // Errors are logged and returned as null, the same result as when there is no row or
            // no StdMode column.
            try
            {
                // 优先检查当前选中的行
                DataGridViewRow? targetRow = null;
                
                // 方法1: 检查单元格选择
                if (dataGridView.SelectedCells.Count > 0)
                {
                    // Selected cells take priority over selected rows and the current row. With
                    // several cells selected, the row of whichever cell the collection lists first
                    // is used.
                    var selectedCell = dataGridView.SelectedCells[0];
                    targetRow = dataGridView.Rows[selectedCell.RowIndex];
                }
                // 方法2: 检查行标题选择
                else if (dataGridView.SelectedRows.Count > 0)
                {
                    targetRow = dataGridView.SelectedRows[0];
                }
                // 方法3: 当前行
                else if (dataGridView.CurrentRow != null)
                {
                    targetRow = dataGridView.CurrentRow;
                }

                if (targetRow == null)
                    return null;

                // 检查StdMode列是否存在
                if (dataGridView.Columns.Contains("StdMode"))
                {
                    // The raw cell value is returned unconverted and may be null or DBNull;
                    // TryConvertToInt rejects both.
                    return targetRow.Cells["StdMode"].Value;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取StdMode值时发生错误: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 判断DataGridView是否为User Items编辑器
        /// </summary>
        /// <param name="dataGridView">要检查的DataGridView</param>
        /// <returns>是否为User Items编辑器</returns>
        public static bool IsItemsDataGridView(DataGridView dataGridView)
        {
            // Either test is enough: a grid named "dataGridView1", or any grid with a StdMode
            // column.
            try
            {
                // 检查dataGridView1是否为ItemsEditor中的DataGridView
                if (dataGridView.Name == "dataGridView1")
                {
                    return true;
                }

                // 也可以通过检查是否包含StdMode字段来判断
                if (dataGridView.Columns.Contains("StdMode"))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 检查中文切换状态
        /// </summary>
        /// <param name="form">窗体</param>
        /// <returns>中文切换状态</returns>
        public static bool GetChineseToggleState(Form form)
        {
            try
            {
                // 方法1: 通过控件名查找
                var checkBoxNames = new[] { "checkBox1", "chineseCheckBox", "checkBoxChinese", "中文切换" };
                
                // Names are tried in order, and the first one that finds a CheckBox wins. Only the
                // first control found for each name is tested, so a non-CheckBox with that name
                // sends the search on to the next name.
                foreach (var name in checkBoxNames)
                {
                    var control = form.Controls.Find(name, true).FirstOrDefault();
                    if (control is CheckBox checkBox)
                    {
                        return checkBox.Checked;
                    }
                }

                // 方法2: 遍历所有控件查找
                var allCheckBoxes = GetAllCheckBoxes(form);
                foreach (var checkBox in allCheckBoxes)
                {
                    // As a fallback, the first CheckBox in parent-first order whose text contains
                    // "中文" or "chinese" in any letter case decides. If there is none, the toggle
                    // counts as off.
                    if (checkBox.Text.Contains("中文") || 
                        checkBox.Text.Contains("Chinese") || 
                        checkBox.Text.ToLower().Contains("chinese"))
                    {
                        return checkBox.Checked;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取中文切换状态时发生错误: {ex.Message}");
                Console.WriteLine($"[ERROR] 堆栈跟踪: {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// 获取窗体中的所有CheckBox控件
        /// </summary>
        /// <param name="control">父控件</param>
        /// <returns>CheckBox列表</returns>
        private static List<CheckBox> GetAllCheckBoxes(Control control)
        {
            var checkBoxes = new List<CheckBox>();
            
            // Includes the starting control itself, then its descendants in parent-first order.
            if (control is CheckBox checkBox)
            {
                checkBoxes.Add(checkBox);
            }

            foreach (Control child in control.Controls)
            {
                checkBoxes.AddRange(GetAllCheckBoxes(child));
            }

            return checkBoxes;
        }

        /// <summary>
        /// 安全地尝试将对象转换为整数
        /// </summary>
        /// <param name="value">要转换的值</param>
        /// <param name="result">转换结果</param>
        /// <returns>转换是否成功</returns>
        private static bool TryConvertToInt(object? value, out int result)
        {
            result = 0;
            
            if (value == null || value == DBNull.Value)
                return false;
                
            if (value is int intValue)
            {
                result = intValue;
                return true;
            }
            
            // Other types go through their string form. A short 19 gives "19" and parses, while
            // 19.5 or a number beyond int range fails and leaves result at 0.
            if (int.TryParse(value.ToString(), out result))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// 添加新的StdMode字段映射配置
        /// 这是一个可扩展的方法，允许在运行时添加更多StdMode映射
        /// </summary>
        /// <param name="stdMode">StdMode值</param>
        /// <param name="fieldMappings">字段名映射</param>
        public static void AddStdModeMapping(int stdMode, Dictionary<string, string> fieldMappings)
        {
            try
            {
                // The caller's dictionary is stored by reference and replaces any existing mapping
                // for that mode, so later edits to it change the labels applied. Its own key
                // comparer does not matter, because lookups scan the keys with a case-insensitive
                // match.
                StdModeFieldMappings[stdMode] = fieldMappings;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 添加StdMode映射配置时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取当前配置的所有StdMode列表
        /// </summary>
        /// <returns>支持的StdMode值列表</returns>
        public static List<int> GetConfiguredStdModes()
        {
            // Returns a new list copied from the keys, so changing it does not alter the table.
            return StdModeFieldMappings.Keys.ToList();
        }
    }
}
