using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 数据库操作管理器
    /// 负责打开数据库并把 StdItems / Monster / Magic 载入主窗体的三个表格页
    /// </summary>
    public static class DatabaseOperationManager
    {
        /// <summary>
        /// 载入数据所需的控件集合
        /// </summary>
        public class DatabaseControls
        {
            public Form1 Form { get; set; }
            public TabControl TabControl { get; set; }
            public TabPage TabPage1 { get; set; }
            public TabPage TabPage2 { get; set; }
            public TabPage TabPage3 { get; set; }
            public DataGridView DataGridView1 { get; set; }
            public DataGridView DataGridView2 { get; set; }
            public DataGridView DataGridView3 { get; set; }
            public CheckBox ChineseCheckBox1 { get; set; }
            public CheckBox ChineseCheckBox2 { get; set; }
            public CheckBox ChineseCheckBox3 { get; set; }
        }

        /// <summary>
        /// 载入数据库数据到表格（XLS 时 dbPath 为服务端根目录）
        /// </summary>
        public static void LoadDatabaseData(string? dbPath, DatabaseControls controls, string? dbType)
        {
            try
            {
                // 1. 创建并打开适配器
                IDatabaseAdapter adapter = DatabaseAdapterFactory.CreateAdapter(dbPath!, dbType);
                try
                {
                    adapter.OpenDatabase(dbPath!);
                }
                catch
                {
                    adapter.Dispose();
                    throw;
                }

                // 2. 设为当前适配器
                DatabaseCrudManager.SetCurrentAdapter(adapter);
                DatabaseCrudManager.CurrentDatabasePath = dbPath!;
                if (adapter.DatabaseType == "SQLite")
                {
                    DatabaseCrudManager.InitializePersistentConnection(dbPath!);
                }

                // 3. 逐表载入
                var pages = new[]
                {
                    (controls.TabPage1, controls.DataGridView1, "StdItems", controls.ChineseCheckBox1),
                    (controls.TabPage2, controls.DataGridView2, "Monster", controls.ChineseCheckBox2),
                    (controls.TabPage3, controls.DataGridView3, "Magic", controls.ChineseCheckBox3)
                };
                var tableNames = adapter.GetTableNames();
                var tabControl = controls.TabControl;
                tabControl.SuspendLayout();
                foreach (var (page, grid, tableName, chineseBox) in pages)
                {
                    string? actualName = tableNames.FirstOrDefault(t => string.Equals(t, tableName, StringComparison.OrdinalIgnoreCase));
                    if (actualName == null || !DatabasePathHelper.ShouldDisplayTable(tableName))
                    {
                        tabControl.TabPages.Remove(page);
                        grid.DataSource = null;
                        continue;
                    }

                    // 先把页放进窗体，表格有了绑定上下文才会生成列和行
                    if (!tabControl.TabPages.Contains(page))
                    {
                        tabControl.TabPages.Add(page);
                    }
                    LoadTableIntoGrid(adapter, actualName, grid, page, chineseBox.Checked);
                }
                tabControl.ResumeLayout();

                // 4. 通知主窗体
                var firstPage = pages.Select(p => p.Item1).FirstOrDefault(p => tabControl.TabPages.Contains(p));
                if (firstPage != null)
                {
                    tabControl.SelectedTab = firstPage;
                }
                controls.Form.OnDatabaseLoaded(adapter, dbPath!, dbType);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载数据库失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 从适配器读取一个表放入表格，并设置列宽、冻结列和中文列名
        /// </summary>
        public static void LoadTableIntoGrid(IDatabaseAdapter adapter, string tableName, DataGridView grid, TabPage page, bool useChinese)
        {
            DataTable dataTable = adapter.GetTableData(tableName);
            // SetupColumnWidths 会关闭自动生成列，重新载入时先打开；
            // 表格句柄要在绑定前创建（Mono 的表格在创建句柄时会重新绑定，关闭自动生成列后列会丢失）
            if (!grid.IsHandleCreated)
            {
                grid.Handle.ToString();
            }
            grid.DataSource = null;
            grid.AutoGenerateColumns = true;
            grid.DataSource = dataTable;
            ColumnWidthManager.SetupColumnWidths(grid, tableName);
            // rowid 由数据库分配（从不插入或更新），不可编辑：空的 rowid 在 Mono 下无法提交，会挡住对其他单元格的编辑
            if (grid.Columns.Contains("rowid"))
            {
                grid.Columns["rowid"].ReadOnly = true;
            }
            if (useChinese)
            {
                ChineseToggleManager.ToggleChinese(true, tableName, page);
            }
        }
    }
}
