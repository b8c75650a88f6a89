using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace AldaLia.Tests
{
    public class MenuTests
    {
        private static void Click(Form1 form, string menuItem)
        {
            var item = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Name == menuItem);
            item.PerformClick();
            TestServer.Pump();
        }

        [Fact]
        public void TemplateMonsterAndSkillAreInsertedAndSaved()
        {
            using var server = new TestServer();
            server.Execute("ALTER TABLE Monster ADD COLUMN Appr INTEGER; ALTER TABLE Magic ADD COLUMN EffectType INTEGER");
            var form = server.StartForm();

            TestServer.ShowPage(form, "tabPage2");
            server.Run(() => Click(form, "insertMonsterMenuItem"));
            server.Run(() => TestServer.Get<Button>(form, "btnMonsterSave").PerformClick());
            TestServer.ShowPage(form, "tabPage3");
            server.Run(() => Click(form, "insertSkillMenuItem"));
            server.Run(() => TestServer.Get<Button>(form, "btnMagicSave").PerformClick());

            Assert.Single(server.Query("SELECT * FROM Monster WHERE Name='自定义怪物添加' AND Race=156"));
            Assert.Equal(3L, server.Query("SELECT COUNT(*) FROM Magic").Single()[0]);
        }

        [Fact]
        public void DuplicateNamesOnlyAndBack()
        {
            using var server = new TestServer();
            server.Execute("INSERT INTO StdItems VALUES(11,'铁剑',5,2,0,0,0,0,0,0,8,300); INSERT INTO Magic VALUES(3,'火球术',1,7,50,11,200,16,400)");
            var form = server.StartForm();
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");

            server.Run(() => Click(form, "duplicateMenuItem"));
            Assert.Equal(new[] { "铁剑", "铁剑" }, TestServer.VisibleNames(items));

            // unchecked on another page: every page shows all rows again
            TestServer.ShowPage(form, "tabPage3");
            server.Run(() => Click(form, "duplicateMenuItem"));
            Assert.Equal(4, TestServer.VisibleNames(items).Length);
            // in the loaded order, not by name, on a page without Idx
            Assert.Equal(new[] { "火球术", "治愈术", "火球术" }, TestServer.VisibleNames(TestServer.Get<DataGridView>(form, "dataGridView3"), "MagName"));
        }

        [Fact]
        public void CsvFileIsImportedAndAnEmptyInputIsRefused()
        {
            using var server = new TestServer();
            var csv = Path.Combine(server.Root, "items.csv");
            // the export's shape: the grid's rowid first, one field more than the table, Price last
            File.WriteAllText(csv, "rowid,Idx,Name,StdMode,Shape,AniCount,AC,AC2,MAC,MAC2,Need,NeedLevel,Price\r\n" +
                "4,20,青铜剑,5,0,0,0,0,0,0,0,0,500\r\n5,21,银剑,5,0,0,0,0,0,0,0,0,\r\n1,5,木剑,5,1,0,0,0,0,0,0,1,150\r\n", new UTF8Encoding(false));
            // names are unique: 木剑 is a conflict, and the answer 更新 updates the stored 木剑
            server.Execute("CREATE UNIQUE INDEX ItemName ON StdItems(Name)");
            var gbk = Path.Combine(server.Root, "gbk.csv");
            File.WriteAllText(gbk, "Idx,Name,StdMode,Price\r\n22,金剑,5,700\r\n", Encoding.GetEncoding("gbk"));
            var form = server.StartForm();

            bool refused = false;
            server.Run(() => Click(form, "importMenuItem"), dialog =>
            {
                var ok = TestServer.Field<Button>(dialog, "okButton");
                refused = !ok.Enabled;
                // the file the user picks with the browse button is loaded into the edit area
                typeof(ImportDataDialog).GetMethod("LoadFileToEditArea", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(dialog, new object[] { csv });
                ok.PerformClick();
                // a GBK file dropped on the edit area is read as GBK
                TestServer.Raise(TestServer.Field<TextBox>(dialog, "dataEditTextBox"), "OnDragDrop",
                    new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { gbk }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                ok.PerformClick();
                dialog.Close();
            });

            Assert.True(refused);
            Assert.Contains(server.Messages, m => m.StartsWith("成功: 数据导入成功"));
            Assert.Equal(500L, server.Query("SELECT Price FROM StdItems WHERE Name='青铜剑'").Single()[0]);
            // a blank field is NULL, not the row above's value
            Assert.Equal(DBNull.Value, server.Query("SELECT Price FROM StdItems WHERE Name='银剑'").Single()[0]);
            Assert.Contains("青铜剑", TestServer.VisibleNames(TestServer.Get<DataGridView>(form, "dataGridView1")));
            Assert.Equal(700L, server.Query("SELECT Price FROM StdItems WHERE Name='金剑'").Single()[0]);
            Assert.Equal(new object[] { 150L, 5L }, server.Query("SELECT Price, Idx FROM StdItems WHERE Name='木剑'").Single());
        }

        [Fact]
        public void TablesAreExportedToCsvAndTxt()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            TestServer.Get<TextBox>(form, "textBox2").Text = "铁剑";
            TestServer.Pump();
            var folder = Path.Combine(server.Root, "export");

            void Export(string table, bool csv, string file) => server.Run(() => Click(form, "exportMenuItem"), dialog =>
            {
                TestServer.AllControls(dialog).OfType<RadioButton>().Single(r => (string?)r.Tag == table).Checked = true;
                TestServer.Field<RadioButton>(dialog, csv ? "formatCsv" : "formatTxt").Checked = true;
                TestServer.Field<CheckBox>(dialog, "openDirectoryCheckBox").Checked = false;
                TestServer.Field<TextBox>(dialog, "pathInput").Text = Path.Combine(folder, file);
                TestServer.Field<Button>(dialog, "okButton").PerformClick();
                if (!dialog.IsDisposed) dialog.Close();
            });
            Export("StdItems", true, "items.csv");
            Export("ALL", false, "all.txt");

            var items = File.ReadAllText(Directory.GetFiles(folder, "*.csv").Single());
            Assert.Contains("铁剑", items);
            Assert.DoesNotContain("木剑", items);
            var all = string.Join("\n", Directory.GetFiles(folder, "*.txt").Select(File.ReadAllText));
            Assert.Contains("火球术", all);
            Assert.Contains("鹿", all);
        }

        [Fact]
        public void BackupIsRestoredAndBackupsAreListed()
        {
            using var server = new TestServer();
            ConfigurationManager.SaveSetting("AutoBackup_Enabled", false);
            var form = server.StartForm();
            var backups = Path.Combine(server.Root, "Mud2", "DB", "Backups");

            server.Run(() => Click(form, "backupMenuItem"));
            Assert.Single(Directory.GetDirectories(backups, "手动_*"));

            server.Execute("UPDATE StdItems SET Price=1 WHERE Name='铁剑'");
            server.Run(() => Click(form, "restoreMenuItem"), dialog =>
            {
                Assert.IsType<BackupSelectForm>(dialog);
                TestServer.Field<Button>(dialog, "btnOK").PerformClick();
            });
            Assert.Equal(300L, server.Query("SELECT Price FROM StdItems WHERE Name='铁剑'").Single()[0]);
            Assert.Equal("300", TestServer.Get<DataGridView>(form, "dataGridView1").Rows[1].Cells["Price"].Value.ToString());

            ListView? list = null;
            server.Run(() => Click(form, "manageBackupsMenuItem"), dialog =>
            {
                list = TestServer.Field<ListView>(dialog, "listViewBackups");
                dialog.Close();
            });
            Assert.True(list!.Items.Count >= 1);
        }

        [Fact]
        public void AutoBackupSettingsAreSavedAndABackupFollowsTheSaves()
        {
            using var server = new TestServer();
            ConfigurationManager.SaveSetting("AutoBackup_OnOpenEnabled", false);
            var form = server.StartForm();
            var backups = Path.Combine(server.Root, "Mud2", "DB", "Backups");

            server.Run(() => Click(form, "autoBackupMenuItem"), dialog =>
            {
                TestServer.Field<CheckBox>(dialog, "chkOperationBackup").Checked = true;
                TestServer.Field<ComboBox>(dialog, "cmbOperationCount").SelectedIndex = 0;
                TestServer.Field<ComboBox>(dialog, "cmbMaxBackup").SelectedIndex = 0;
                TestServer.Field<Button>(dialog, "btnOK").PerformClick();
                if (!dialog.IsDisposed) dialog.Close();
            });
            Assert.True(ConfigurationManager.GetSetting("AutoBackup_OperationEnabled", false));
            Assert.Equal(10, ConfigurationManager.GetSetting("AutoBackup_OperationThreshold", 0));

            // six older automatic backups of this database: with 5个 kept, the oldest go; another database's backup stays
            for (int i = 0; i < 7; i++)
            {
                var old = Directory.CreateDirectory(Path.Combine(backups, "自动_old" + i)).FullName;
                File.WriteAllText(Path.Combine(old, i < 6 ? "ApexM2.DB" : "GEEM2.DB"), "");
                Directory.SetLastWriteTime(old, new DateTime(2020, 1, 1 + i % 6));
            }

            // ten saves: five with the items page's 保存, five levels edited in the magic pane
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            for (int i = 0; i < 5; i++)
            {
                ((DataTable)items.DataSource).Rows[0]["Price"] = 200 + i;
                server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            }
            TestServer.ShowPage(form, "tabPage3");
            TestServer.Get<CheckBox>(form, "checkBox6").Checked = true;
            var magic = TestServer.Get<DataGridView>(form, "dataGridView3");
            TestServer.Select(magic, "MagName", 0);
            var levels = TestServer.AllControls(form).OfType<DataGridView>().Single(g => g.Columns.Contains("RequiredLevel"));
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(7, Directory.GetDirectories(backups, "自动_*").Length);
                TestServer.EditCell(levels, "RequiredLevel", 0, (20 + i).ToString());
            }
            Assert.Equal(24L, server.Query("SELECT NeedL1 FROM Magic WHERE MagID=1").Single()[0]);
            var kept = Directory.GetDirectories(backups, "自动_*").Select(Path.GetFileName).ToList();
            Assert.Equal(6, kept.Count);
            Assert.Single(kept, k => !k.StartsWith("自动_old"));
            Assert.Contains("自动_old6", kept);
        }

        [Fact]
        public void NavigationButtonsMoveTheSelection()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            int Row() => items.CurrentCell.RowIndex;

            TestServer.Get<Button>(form, "buttonBottom").PerformClick();
            Assert.Equal(2, Row());
            TestServer.Get<Button>(form, "buttonUp").PerformClick();
            Assert.Equal(1, Row());
            TestServer.Get<Button>(form, "buttonTop").PerformClick();
            Assert.Equal(0, Row());
            TestServer.Get<Button>(form, "buttonDown").PerformClick();
            Assert.Equal(1, Row());
        }

        [Fact]
        public void UpdateCheckShowsANewerVersionOrTheErrorAndAboutShowsTheProgram()
        {
            using var server = new TestServer();
            var form = server.StartForm(remember: false);
            var stub = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "version_server.py")}\" --port 0 --version 9.0.0 --note 新功能")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            try
            {
                Environment.SetEnvironmentVariable("ALDALIA_VERSION_URL", stub.StandardOutput.ReadLine());
                server.Run(() => { Click(form, "checkUpdateMenuItem"); TestServer.Pump(2000); }, _ => { });
                Assert.Contains(server.Messages, m => m.StartsWith("发现新版本") && m.Contains("9.0.0") && m.Contains("新功能"));
            }
            finally
            {
                stub.Kill();
            }

            Environment.SetEnvironmentVariable("ALDALIA_VERSION_URL", "http://127.0.0.1:9/version.json");
            server.Run(() => { Click(form, "checkUpdateMenuItem"); TestServer.Pump(2000); });
            Environment.SetEnvironmentVariable("ALDALIA_VERSION_URL", null);
            Assert.Contains(server.Messages, m => m.StartsWith("检查更新: 检查更新失败"));

            server.Run(() => Click(form, "aboutMenuItem"));
            Assert.Contains(server.Messages, m => m == "关于: " + AppInfo.GetAboutMessage());
        }

        [Fact]
        public void SpecialAttributeTableSearchNarrowsTheRows()
        {
            using var server = new TestServer();
            var form = server.StartForm(remember: false);

            Click(form, "specialAttributesMenuItem");
            var table = Application.OpenForms.OfType<ItemSpecialAttributesForm>().Single();
            var grid = TestServer.Field<DataGridView>(table, "dataGridView");
            int all = grid.Rows.Cast<DataGridViewRow>().Count(r => r.Visible);
            TestServer.Field<TextBox>(table, "textBoxSearch").Text = "流星火雨";
            TestServer.Pump();

            int found = grid.Rows.Cast<DataGridViewRow>().Count(r => r.Visible);
            Assert.InRange(found, 1, all - 1);
            table.Close();
        }

        [Fact]
        public void MdbDriverCheckAndMdbFileEndInTheProgramsOwnText()
        {
            using var server = new TestServer();
            var mdb = Path.Combine(server.Root, "Mud2", "DB", "HeroDB.MDB");
            File.WriteAllBytes(mdb, new byte[4096]);
            var form = server.StartForm(remember: false);

            string result = "";
            server.Run(() => Click(form, "mdbDriverMenuItem"), dialog =>
            {
                TestServer.Field<Button>(dialog, "btnCheckDriver").PerformClick();
                typeof(MdbDriverTestForm).GetMethod("TestMdbFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(dialog, new object[] { mdb });
                result = TestServer.Field<TextBox>(dialog, "txtResult").Text;
                dialog.Close();
            });

            Assert.Contains("无法打开MDB数据库", result);
            Assert.True(form.Visible);
        }

        [Fact]
        public void StatusBarTestButtonsWriteTheStatusLine()
        {
            using var server = new TestServer();
            var form = server.StartForm(remember: false);

            string status = "";
            server.Run(() => Click(form, "statusBarTestMenuItem"), dialog =>
            {
                TestServer.Field<Button>(dialog, "btnError").PerformClick();
                status = TestServer.AllControls(dialog).OfType<StatusStrip>().Single().Items[0].Text;
                dialog.Close();
            });

            Assert.Contains("错误", status);
        }
    }
}
