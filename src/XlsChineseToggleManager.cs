using System;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// XLS 表的中文列名切换（列名取自 XlsFieldMapping）
    /// </summary>
    public static class XlsChineseToggleManager
    {
        /// <summary>
        /// 切换 XLS 表格的中文显示，格式与 ChineseToggleManager 相同："中文\n字段名"
        /// </summary>
        public static void ToggleChinese(bool useChinese, string tableName, TabPage tabPage)
        {
            try
            {
                var dataGridView = tabPage?.Controls.OfType<DataGridView>().FirstOrDefault();
                if (dataGridView == null) return;

                dataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    string chineseName = XlsFieldMapping.GetChineseFieldName(tableName, column.Name);
                    column.HeaderText = useChinese && chineseName != column.Name ? $"{chineseName}\n{column.Name}" : column.Name;
                }

                dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                if (useChinese && dataGridView.ColumnHeadersHeight < 40)
                {
                    dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                    dataGridView.ColumnHeadersHeight = 40;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"XLS中文切换错误: {ex.Message}");
            }
        }
    }
}
