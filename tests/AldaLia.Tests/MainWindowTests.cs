using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AldaLia.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsOnlyTheWelcomePage()
        {
            using var server = new TestServer();
            var form = server.StartForm(remember: false);

            var tabs = TestServer.Get<TabControl>(form, "tabControl2");
            Assert.Equal(new[] { "欢迎" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.Equal("就绪", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
        }

        [Fact]
        public void OpeningTheLastServerFolderFillsThreePages()
        {
            using var server = new TestServer();
            var form = server.StartForm();

            var tabs = TestServer.Get<TabControl>(form, "tabControl2");
            Assert.Equal(new[] { "欢迎", "物品数据库", "怪物数据库", "技能数据库" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.Equal(3, TestServer.Get<DataGridView>(form, "dataGridView1").Rows.Count);
            Assert.Equal(2, TestServer.Get<DataGridView>(form, "dataGridView2").Rows.Count);
            Assert.Equal("火球术", TestServer.Get<DataGridView>(form, "dataGridView3").Rows[0].Cells["MagName"].Value);
            Assert.Equal("物品数据库 共 3 条数据", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
            Assert.Equal(server.Root, TestServer.Get<TextBox>(form, "textBox1").Text);
            Assert.True(TestServer.Get<RadioButton>(form, "radioButton1").Checked);
        }

        [Fact]
        public void EditedCellIsSavedToTheFile()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");

            ((DataTable)grid.DataSource).Rows[1]["Price"] = 999;
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());

            Assert.Equal(999L, server.Query("SELECT Price FROM StdItems WHERE Name='铁剑'").Single()[0]);

            // a row the database refuses is reported, and stays pending
            server.Execute("CREATE UNIQUE INDEX ItemName ON StdItems(Name)");
            ((DataTable)grid.DataSource).Rows[1]["Name"] = "木剑";
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            Assert.Contains(server.Messages, m => m.StartsWith("保存失败"));
            Assert.Equal(DataRowState.Modified, ((DataTable)grid.DataSource).Rows[1].RowState);
        }

        [Fact]
        public void AddedRecordIsSavedAndSelectedRecordsAreDeleted()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");

            // added with a middle row selected in a sorted grid: the current cell is on the new record
            grid.Sort(grid.Columns["Price"], System.ComponentModel.ListSortDirection.Descending);
            TestServer.Select(grid, "Name", 1);
            server.Run(() => TestServer.Get<Button>(form, "btnItemsAdd").PerformClick());
            int added = grid.CurrentCell.RowIndex;
            Assert.Equal("新增数据", grid["Name", added].Value);
            TestServer.EditCell(grid, "Name", added, "金剑");
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            Assert.Equal(4L, server.Query("SELECT COUNT(*) FROM StdItems").Single()[0]);
            Assert.Single(server.Query("SELECT Idx FROM StdItems WHERE Name='金剑'"));

            // a later edit of that row, whose rowid cell is still empty, reaches the file too
            TestServer.EditCell(grid, "Price", added, "55");
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            Assert.Equal(55L, server.Query("SELECT Price FROM StdItems WHERE Name='金剑'").Single()[0]);

            grid.ClearSelection();
            grid.Rows[0].Cells["Name"].Selected = true;
            grid.Rows[1].Cells["Name"].Selected = true;
            var deleted = new[] { grid.Rows[0].Cells["Name"].Value, grid.Rows[1].Cells["Name"].Value };
            server.Run(() => TestServer.Get<Button>(form, "btnItemsDelete").PerformClick());

            var names = server.Query("SELECT Name FROM StdItems").Select(r => r[0]).ToList();
            Assert.Equal(2, names.Count);
            Assert.DoesNotContain(deleted[0], names);
            Assert.DoesNotContain(deleted[1], names);

            // rows added this session, deleted one at a time: each delete reaches its own record
            foreach (var name in new[] { "银剑", "铜剑" })
            {
                server.Run(() => TestServer.Get<Button>(form, "btnItemsAdd").PerformClick());
                TestServer.EditCell(grid, "Name", grid.CurrentCell.RowIndex, name);
            }
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            foreach (var name in new[] { "银剑", "铜剑" })
            {
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["Name"].Value as string == name).Cells["Name"].Selected = true;
                server.Run(() => TestServer.Get<Button>(form, "btnItemsDelete").PerformClick());
            }
            Assert.Equal(names, server.Query("SELECT Name FROM StdItems").Select(r => r[0]));
        }

        [Fact]
        public void SearchFiltersRowsAndClearRestoresThem()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");

            TestServer.Get<TextBox>(form, "textBox2").Text = "铁剑";
            TestServer.Pump();
            Assert.Equal(new[] { "铁剑" }, TestServer.VisibleNames(grid));

            TestServer.Get<Button>(form, "button5").PerformClick();
            TestServer.Pump();
            Assert.Equal(3, TestServer.VisibleNames(grid).Length);
        }

        [Fact]
        public void SortRenumbersIdxFromZeroInTheFile()
        {
            using var server = new TestServer();
            var form = server.StartForm();

            server.Run(() => TestServer.Get<Button>(form, "button6").PerformClick());

            Assert.Equal(new object[] { 0L, 1L, 2L }, server.Query("SELECT Idx FROM StdItems ORDER BY Idx").Select(r => r[0]));
            Assert.Equal(new object[] { 0, 1, 2 }, TestServer.Get<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => Convert.ToInt32(r.Cells["Idx"].Value)).Cast<object>());
        }

        [Fact]
        public void RadiosLoadTheirOwnDatabaseAndAnAbsentOneIsRefused()
        {
            using var server = new TestServer();
            System.IO.File.Copy(server.DbPath, System.IO.Path.Combine(server.Root, "Mud2", "DB", "GEEM2.DB"));
            server.Execute("DELETE FROM StdItems WHERE Idx=9");
            var form = server.StartForm();
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");
            var geem2 = TestServer.Get<RadioButton>(form, "radioButton2");

            server.Run(() => geem2.PerformClick());
            Assert.True(geem2.Checked);
            Assert.Equal(3, grid.Rows.Count);
            Assert.Contains("GEEM2", form.Text);

            server.Run(() => TestServer.Get<RadioButton>(form, "radioButton1").PerformClick());
            Assert.Equal(2, grid.Rows.Count);
            Assert.Contains("ApexM2", form.Text);

            var mdb = TestServer.Get<RadioButton>(form, "radioButton3");
            server.Run(() => mdb.PerformClick());
            Assert.False(mdb.Checked);
            Assert.True(TestServer.Get<RadioButton>(form, "radioButton1").Checked);
            Assert.Contains(server.Messages, m => m.StartsWith("未找到数据库"));
        }

        [Fact]
        public void TypedFolderFindsTheDatabaseBeneathIt()
        {
            using var server = new TestServer();
            // a spreadsheet beside Mud2 is not an XLS database
            System.IO.File.WriteAllText(System.IO.Path.Combine(server.Root, "说明.xls"), "");
            // a server two levels below a folder that holds no database itself
            var deep = System.IO.Path.Combine(server.Root, "备份", "2024", "旧服", "Mud2", "DB");
            System.IO.Directory.CreateDirectory(deep);
            System.IO.File.Copy(server.DbPath, System.IO.Path.Combine(deep, "ApexM2.DB"));
            server.Execute("DELETE FROM StdItems WHERE Idx=9");
            var form = server.StartForm(remember: false);
            var path = TestServer.Get<TextBox>(form, "textBox1");

            path.Text = server.Root;
            server.Run(() => TestServer.Raise(path, "OnKeyDown", new KeyEventArgs(Keys.Enter)));
            Assert.True(TestServer.Get<RadioButton>(form, "radioButton1").Checked);
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");
            Assert.Equal(2, grid.Rows.Count);

            path.Text = System.IO.Path.Combine(server.Root, "备份");
            server.Run(() => TestServer.Raise(path, "OnKeyDown", new KeyEventArgs(Keys.Enter)));
            Assert.Equal(3, grid.Rows.Count);
        }

        [Fact]
        public void FrozenColumnIsRemembered()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var grid = TestServer.Get<DataGridView>(form, "dataGridView1");
            int name = grid.Columns["Name"].Index;
            Assert.False(grid.Columns["Name"].Frozen);

            // A click on the star at the right of the Name header.
            var width = grid.GetCellDisplayRectangle(name, -1, true).Width;
            typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(name, -1, width - 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
            Assert.True(grid.Columns["Name"].Frozen);

            form.Close();
            var again = server.StartForm();
            Assert.True(TestServer.Get<DataGridView>(again, "dataGridView1").Columns["Name"].Frozen);
        }
    }
}
