/*
 * Gives a manual check of MDB support in a small Windows Forms window with two buttons. One button
 * asks DatabaseAdapterFactory for the driver status and prints it, adding installation guidance
 * when the driver is unavailable. The other lets the user pick a file, gets an adapter from the
 * factory, opens the file, lists its tables and reports row and column counts for StdItems,
 * Monster and Magic. Output is appended to a read-only text box, and the label turns blue while
 * running, green on success and red on failure.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// MDB驱动检测测试窗体
    /// </summary>
    public class MdbDriverTestForm : Form
    {
        /// <summary>
        /// Created in InitializeComponent, which the constructor calls, so they are non-null once
        /// the form exists.
        /// </summary>
        private Button btnCheckDriver = null!;
        private Button btnTestMdb = null!;
        private TextBox txtResult = null!;
        private Label lblStatus = null!;

        public MdbDriverTestForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Controls are placed at fixed pixel positions with default anchoring, so resizing the
        /// form does not resize the result box.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "MDB驱动测试";
            this.Size = new Size(600, 400);
            this.StartPosition = FormStartPosition.CenterParent;

            // 创建控件
            btnCheckDriver = new Button();
            btnCheckDriver.Text = "检查MDB驱动";
            btnCheckDriver.Location = new Point(20, 20);
            btnCheckDriver.Size = new Size(120, 30);
            btnCheckDriver.Click += BtnCheckDriver_Click;

            btnTestMdb = new Button();
            btnTestMdb.Text = "测试MDB文件";
            btnTestMdb.Location = new Point(160, 20);
            btnTestMdb.Size = new Size(120, 30);
            btnTestMdb.Click += BtnTestMdb_Click;

            lblStatus = new Label();
            lblStatus.Text = "点击按钮开始测试";
            lblStatus.Location = new Point(20, 60);
            lblStatus.Size = new Size(550, 20);
            lblStatus.ForeColor = Color.Blue;

            txtResult = new TextBox();
            txtResult.Multiline = true;
            txtResult.ScrollBars = ScrollBars.Vertical;
            txtResult.Location = new Point(20, 90);
            txtResult.Size = new Size(550, 260);
            txtResult.ReadOnly = true;
            txtResult.Font = new Font("Consolas", 9);

            this.Controls.Add(btnCheckDriver);
            this.Controls.Add(btnTestMdb);
            this.Controls.Add(lblStatus);
            this.Controls.Add(txtResult);
        }

        /// <summary>
        /// The catch keeps the form open when the status check throws and reports the failure in
        /// the box.
        /// </summary>
        private void BtnCheckDriver_Click(object? sender, EventArgs e)
        {
            try
            {
                lblStatus.Text = "正在检查MDB驱动...";
                lblStatus.ForeColor = Color.Blue;
                txtResult.Clear();

                // 检查MDB驱动状态
                var status = DatabaseAdapterFactory.CheckMdbDriverStatus();
                
                // 显示结果
                txtResult.AppendText($"=== MDB驱动检测结果 ===\r\n");
                // Installation guidance is printed only when the driver is unavailable and the
                // factory supplied a non-empty guide.
                txtResult.AppendText($"驱动可用: {(status.IsAvailable ? "是" : "否")}\r\n");
                txtResult.AppendText($"状态信息: {status.Message}\r\n");

                // 如果驱动不可用，显示安装指导
                if (!status.IsAvailable && !string.IsNullOrEmpty(status.InstallationGuide))
                {
                    txtResult.AppendText($"\r\n=== 安装指导 ===\r\n");
                    txtResult.AppendText(status.InstallationGuide);
                }

                // 更新状态
                lblStatus.Text = status.IsAvailable ? "MDB驱动可用" : "MDB驱动不可用";
                lblStatus.ForeColor = status.IsAvailable ? Color.Green : Color.Red;
            }
            catch (Exception ex)
            {
                txtResult.AppendText($"检测失败: {ex.Message}\r\n");
                lblStatus.Text = "检测失败";
                lblStatus.ForeColor = Color.Red;
            }
        }

        private void BtnTestMdb_Click(object? sender, EventArgs e)
        {
            try
            {
                // 选择MDB文件
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "MDB文件 (*.mdb)|*.mdb|Access数据库 (*.accdb)|*.accdb|所有文件 (*.*)|*.*";
                    openFileDialog.Title = "选择MDB数据库文件";

                    // Cancelling the dialog leaves the label and the earlier output unchanged.
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        lblStatus.Text = "正在测试MDB文件...";
                        lblStatus.ForeColor = Color.Blue;
                        txtResult.Clear();

                        // 测试MDB文件
                        TestMdbFile(openFileDialog.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                txtResult.AppendText($"测试失败: {ex.Message}\r\n");
                lblStatus.Text = "测试失败";
                lblStatus.ForeColor = Color.Red;
            }
        }

        private void TestMdbFile(string mdbPath)
        {
            try
            {
                txtResult.AppendText($"=== 测试MDB文件 ===\r\n");
                txtResult.AppendText($"文件路径: {mdbPath}\r\n");
                // FileInfo.Length throws if the file cannot be found, which the catch at the end
                // of this method reports.
                txtResult.AppendText($"文件大小: {new System.IO.FileInfo(mdbPath).Length} 字节\r\n\r\n");

                // 创建适配器
                using var adapter = DatabaseAdapterFactory.CreateAdapter(mdbPath, null);
                // The using declaration disposes the adapter when the method ends, closing its
                // connection even if a later step throws.
                txtResult.AppendText($"适配器类型: {adapter.DatabaseType}\r\n");

                // 打开数据库
                adapter.OpenDatabase(mdbPath);
                // Reached only if OpenDatabase did not throw.
                txtResult.AppendText($"数据库连接: 成功\r\n");

                // 获取表信息
                var tableNames = adapter.GetTableNames();
                txtResult.AppendText($"找到表数量: {tableNames.Count}\r\n\r\n");

                txtResult.AppendText($"=== 表列表 ===\r\n");
                foreach (var tableName in tableNames)
                {
                    txtResult.AppendText($"- {tableName}\r\n");
                }

                // 测试读取游戏数据表
                txtResult.AppendText($"\r\n=== 游戏数据表测试 ===\r\n");
                // The check against tableNames ignores case, as the database does, so a table
                // stored as "stditems" is read too.
                string[] gameTables = { "StdItems", "Monster", "Magic" };
                
                foreach (var tableName in gameTables)
                {
                    if (tableNames.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Each table gets its own try, so one failed read does not stop the
                        // remaining tables.
                        try
                        {
                            // The whole table is loaded into memory only to count its rows and
                            // columns.
                            var data = adapter.GetTableData(tableName);
                            txtResult.AppendText($"{tableName}: {data.Rows.Count} 行, {data.Columns.Count} 列\r\n");
                        }
                        catch (Exception ex)
                        {
                            txtResult.AppendText($"{tableName}: 读取失败 - {ex.Message}\r\n");
                        }
                    }
                    else
                    {
                        txtResult.AppendText($"{tableName}: 表不存在\r\n");
                    }
                }

                lblStatus.Text = "MDB文件测试完成";
                lblStatus.ForeColor = Color.Green;
            }
            catch (Exception ex)
            {
                // Output written before the failure stays in the box, with the error appended
                // after it.
                txtResult.AppendText($"\r\n错误: {ex.Message}\r\n");
                lblStatus.Text = "MDB文件测试失败";
                lblStatus.ForeColor = Color.Red;
            }
        }
    }
}
