using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AldaLia.Tests
{
    public class XlsTests
    {
        [Fact]
        public void XlsServerOpensWithAttributesExpanded()
        {
            using var server = new TestServer(withDatabase: false);
            XlsServer.Create(server);
            // the XLS server lies in a subfolder of the chosen one
            Directory.CreateDirectory(Path.Combine(server.Root, "服务端"));
            Directory.Move(Path.Combine(server.Root, "Mir200"), Path.Combine(server.Root, "服务端", "Mir200"));
            var form = server.StartForm(remember: false);
            TestServer.Get<TextBox>(form, "textBox1").Text = server.Root;

            server.Run(() => TestServer.Get<RadioButton>(form, "radioButton4").PerformClick());

            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            Assert.Equal(4, TestServer.Get<TabControl>(form, "tabControl2").TabPages.Count);
            Assert.Equal(2, items.Rows.Count);
            Assert.Equal("9", items.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "铁剑").Cells["DC2"].Value.ToString());
            Assert.Equal("20", TestServer.Get<DataGridView>(form, "dataGridView2").Rows[1].Cells["HP"].Value.ToString());
            Assert.True(TestServer.Get<RadioButton>(form, "radioButton4").Checked);
        }

        private static Form1 StartXls(TestServer server)
        {
            XlsServer.Create(server);
            ConfigurationManager.SaveDbPath(server.Root, p => p);
            return server.StartForm(remember: false);
        }

        [Fact]
        public void EditedCellAndAttributeAreSavedAndRowsAreAddedAndDeleted()
        {
            using var server = new TestServer(withDatabase: false);
            var form = StartXls(server);
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            var table = (DataTable)items.DataSource;
            var iron = table.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "铁剑");

            iron["Price"] = 999;
            iron["DC2"] = 11;
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            Assert.Equal("999", XlsServer.Cell(server, "cfg_item.xls", 1, "Price"));
            // only the edited block changes: its type prefix and an ID without a column stay
            Assert.Equal("2#3#5|3#4#11|3#99#7|", XlsServer.Cell(server, "cfg_item.xls", 1, "Attribute"));
            // an untouched row keeps its Attribute as written, with no zero blocks added, and its text column
            Assert.Equal("3#3#2|3#4#5|3#99#1|", XlsServer.Cell(server, "cfg_item.xls", 0, "Attribute"));
            Assert.Equal("新手", XlsServer.Cell(server, "cfg_item.xls", 0, "Memo"));

            // each row keeps its own Attribute when rows move: a new row above it, then a deleted row
            string AttributeOf(string name) => Enumerable.Range(0, XlsServer.RowCount(server, "cfg_item.xls"))
                .Where(r => XlsServer.Cell(server, "cfg_item.xls", r, "Name") == name).Select(r => XlsServer.Cell(server, "cfg_item.xls", r, "Attribute")).Single();
            TestServer.Select(items, "Name", 0);
            server.Run(() => TestServer.Get<Button>(form, "btnItemsAdd").PerformClick());
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            Assert.Equal(3, XlsServer.RowCount(server, "cfg_item.xls"));
            Assert.Equal("2#3#5|3#4#11|3#99#7|", AttributeOf("铁剑"));

            items.ClearSelection();
            items.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == "木剑").Cells["Name"].Selected = true;
            server.Run(() => TestServer.Get<Button>(form, "btnItemsDelete").PerformClick());
            Assert.Equal(2, XlsServer.RowCount(server, "cfg_item.xls"));
            Assert.NotEqual("木剑", XlsServer.Cell(server, "cfg_item.xls", 0, "Name"));
            Assert.Equal("2#3#5|3#4#11|3#99#7|", AttributeOf("铁剑"));
            // the last row too: nothing else changes, and the file still loses it
            items.ClearSelection();
            items.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == "铁剑").Cells["Name"].Selected = true;
            server.Run(() => TestServer.Get<Button>(form, "btnItemsDelete").PerformClick());
            Assert.Equal(1, XlsServer.RowCount(server, "cfg_item.xls"));

            // cfg_monster's real SPEED column is saved to its own cell, not into Attribute
            var deer = ((DataTable)TestServer.Get<DataGridView>(form, "dataGridView2").DataSource).Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "鹿");
            deer["SPEED"] = 20;
            TestServer.ShowPage(form, "tabPage2");
            server.Run(() => TestServer.Get<Button>(form, "btnMonsterSave").PerformClick());
            Assert.Equal("20", XlsServer.Cell(server, "cfg_monster.xls", 1, "SPEED"));
            Assert.Equal("3#1#20|", XlsServer.Cell(server, "cfg_monster.xls", 1, "Attribute"));
        }

        [Fact]
        public void SortRenumbersIdxInTheFile()
        {
            using var server = new TestServer(withDatabase: false);
            var form = StartXls(server);

            server.Run(() => TestServer.Get<Button>(form, "button6").PerformClick());

            var byName = Enumerable.Range(0, 2).ToDictionary(r => XlsServer.Cell(server, "cfg_item.xls", r, "Name"), r => XlsServer.Cell(server, "cfg_item.xls", r, "Idx"));
            Assert.Equal("0", byName["铁剑"]);
            Assert.Equal("1", byName["木剑"]);

            // a repeated Idx (Idx is the key of an XLS sheet) still gives each row its own number
            var items = (DataTable)TestServer.Get<DataGridView>(form, "dataGridView1").DataSource;
            foreach (DataRow row in items.Rows) row["Idx"] = 3;
            server.Run(() => TestServer.Get<Button>(form, "btnItemsSave").PerformClick());
            server.Run(() => TestServer.Get<Button>(form, "button6").PerformClick());
            Assert.Equal(new[] { "0", "1" }, Enumerable.Range(0, 2).Select(r => XlsServer.Cell(server, "cfg_item.xls", r, "Idx")).OrderBy(i => i));
        }

        [Fact]
        public void ChineseBoxShowsTheXlsNamesAndBack()
        {
            using var server = new TestServer(withDatabase: false);
            var form = StartXls(server);
            var monsters = TestServer.Get<DataGridView>(form, "dataGridView2");

            TestServer.Get<CheckBox>(form, "checkBox1").Checked = true;
            Assert.Equal("出售价格\nPrice", TestServer.Get<DataGridView>(form, "dataGridView1").Columns["Price"].HeaderText);
            Assert.Equal("怪物等级\nLvl", monsters.Columns["Lvl"].HeaderText);

            TestServer.Get<CheckBox>(form, "checkBox1").Checked = false;
            Assert.Equal("Lvl", monsters.Columns["Lvl"].HeaderText);
        }

        [Fact]
        public void DropFileOfAnXlsServerIsFound()
        {
            using var server = new TestServer(withDatabase: false);
            var monItems = Path.Combine(server.Root, "Mir200", "Envir", "MonItems");
            Directory.CreateDirectory(monItems);
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            File.WriteAllText(Path.Combine(monItems, "鹿.txt"), "1/5 鹿角\r\n", System.Text.Encoding.GetEncoding("GBK"));
            var form = StartXls(server);
            TestServer.ShowPage(form, "tabPage2");
            TestServer.Get<CheckBox>(form, "checkBoxDropRate").Checked = true;
            var monsters = TestServer.Get<DataGridView>(form, "dataGridView2");
            TestServer.Select(monsters, "Name", 1);

            Assert.Contains("鹿角", TestServer.Field<RichTextBox>(form.GetMonsterDropPanel(), "_dropTextBox").Text);
        }

        [Fact]
        public void MissingPluginsFolderIsReportedAndNothingLoads()
        {
            using var server = new TestServer(withDatabase: false);
            XlsServer.Create(server);
            var plugins = PluginManagers.NpoiPluginManager.PluginDirectory;
            Directory.Move(plugins, plugins + ".away");
            try
            {
                Assert.False(DatabaseAdapterFactory.CheckXlsDriverStatus().IsAvailable);
                var form = server.StartForm(remember: false);
                TestServer.Get<TextBox>(form, "textBox1").Text = server.Root;
                server.Run(() => TestServer.Get<RadioButton>(form, "radioButton4").PerformClick());

                Assert.Contains(server.Messages, m => m.StartsWith("缺少NPOI插件") && m.Contains(plugins));
                Assert.Single(TestServer.Get<TabControl>(form, "tabControl2").TabPages);
            }
            finally
            {
                Directory.Move(plugins + ".away", plugins);
            }
        }
    }
}
