using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace AldaLia.Tests
{
    public class ExtensionPanelTests
    {
        private static Panel ExtensionPanel(Form1 form, string page)
        {
            return TestServer.Get<TabPage>(form, page).Controls.OfType<Panel>().Single(p => (string)p.Tag == "ExtensionPanel");
        }

        [Fact]
        public void ChineseBoxSwitchesAllPagesAndIsKeptAfterRestart()
        {
            using var server = new TestServer();
            server.Execute("INSERT INTO StdItems VALUES(20,'魔法戒指',19,0,0,1,2,3,4,0,1,100)");
            var form = server.StartForm();
            TestServer.ShowPage(form, "tabPage2");

            TestServer.Get<CheckBox>(form, "checkBox3").Checked = true;

            Assert.Equal("价格\nPrice", TestServer.Get<DataGridView>(form, "dataGridView1").Columns["Price"].HeaderText);
            Assert.Equal("经验值\nExp", TestServer.Get<DataGridView>(form, "dataGridView2").Columns["Exp"].HeaderText);
            Assert.EndsWith("\nJob", TestServer.Get<DataGridView>(form, "dataGridView3").Columns["Job"].HeaderText);

            // StdMode 19 relabels AC / MAC of the items page
            TestServer.ShowPage(form, "tabPage1");
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            TestServer.Select(items, "Name", 3);
            Assert.Equal("诅咒", items.Columns["MAC"].HeaderText);
            // a StdMode without special names shows the normal names again
            TestServer.Select(items, "Name", 0);
            Assert.EndsWith("\nMAC", items.Columns["MAC"].HeaderText);

            form.Close();
            var again = server.StartForm();
            Assert.True(TestServer.Get<CheckBox>(again, "checkBox1").Checked);
            Assert.Equal("价格\nPrice", TestServer.Get<DataGridView>(again, "dataGridView1").Columns["Price"].HeaderText);

            TestServer.Get<CheckBox>(again, "checkBox5").Checked = false;
            Assert.Equal("Exp", TestServer.Get<DataGridView>(again, "dataGridView2").Columns["Exp"].HeaderText);
        }

        [Fact]
        public void ItemPaneShowsTheRowAndSavesAClickedValue()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            TestServer.Get<CheckBox>(form, "checkBox2").Checked = true;
            TestServer.Select(items, "Name", 1);

            var pane = TestServer.AllControls(ExtensionPanel(form, "tabPage1")).OfType<RichTextBox>().Single();
            Assert.Contains("铁剑", pane.Text);
            Assert.Contains("特殊条件：佩带需等级 8 级", pane.Text);

            // click the price, type a new one, Enter
            TestServer.ClickText(pane, pane.Text.IndexOf("300", pane.Text.IndexOf("出售价格")));
            var editor = TestServer.Field<TextBox>(typeof(InlineEditingExtension), "_editingTextBox");
            editor.Text = "450";
            server.Run(() => TestServer.Raise(editor, "OnKeyDown", new KeyEventArgs(Keys.Enter)));

            Assert.Equal(450L, server.Query("SELECT Price FROM StdItems WHERE Name='铁剑'").Single()[0]);
        }

        [Fact]
        public void NeedButtonWritesPackedValuesAndThePaneShowsTheCondition()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            TestServer.Get<CheckBox>(form, "checkBox2").Checked = true;
            TestServer.Select(items, "Name", 0);

            TestServer.Raise(items, "OnCellClick", new DataGridViewCellEventArgs(items.Columns["Need"].Index, 0));
            var button = items.Controls.OfType<Button>().Single(b => b.Text == "...");
            server.Run(() => button.PerformClick(), editor =>
            {
                Assert.IsType<NeedConditionEditorForm>(editor);
                var conditions = TestServer.Field<DataGridView>(editor, "dataGridViewConditions");
                conditions.CurrentCell = conditions.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Code"].Value?.ToString() == "10").Cells["Code"];
                TestServer.Field<RadioButton>(editor, "radioMage").Checked = true;
                TestServer.Field<TextBox>(editor, "textBoxInput1").Text = "40";
                TestServer.Field<Button>(editor, "buttonOK").PerformClick();
            });

            var row = server.Query("SELECT Need, NeedLevel FROM StdItems WHERE Name='木剑'").Single();
            Assert.Equal(new object[] { 10L, 40L * 65536 + 1 }, row);
            TestServer.Select(items, "Name", 1);
            TestServer.Select(items, "Name", 0);
            var pane = TestServer.AllControls(ExtensionPanel(form, "tabPage1")).OfType<RichTextBox>().Single();
            Assert.Contains("特殊条件：佩带需 法师 职业且等级 40", pane.Text);

            // 101, a timed item: the minutes are entered and kept as NeedLevel
            TestServer.Raise(items, "OnCellClick", new DataGridViewCellEventArgs(items.Columns["Need"].Index, 1));
            server.Run(() => items.Controls.OfType<Button>().Single(b => b.Text == "...").PerformClick(), editor =>
            {
                var conditions = TestServer.Field<DataGridView>(editor, "dataGridViewConditions");
                conditions.CurrentCell = conditions.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Code"].Value?.ToString() == "101").Cells["Code"];
                Assert.True(TestServer.Field<TextBox>(editor, "textBoxInput1").Visible);
                TestServer.Field<TextBox>(editor, "textBoxInput1").Text = "30";
                TestServer.Field<Button>(editor, "buttonOK").PerformClick();
            });
            Assert.Equal(new object[] { 101L, 30L }, server.Query("SELECT Need, NeedLevel FROM StdItems WHERE Name='铁剑'").Single());
        }

        [Fact]
        public void JumpButtonShowsTheTriggerFunctionOrSaysTheFileIsMissing()
        {
            using var server = new TestServer();
            server.Execute("INSERT INTO StdItems VALUES(30,'回城卷',2,0,3,0,0,0,0,0,0,10)");
            var functions = Path.Combine(server.Root, "Mir200", "Envir", "Market_Def", "QFunction-0.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(functions)!);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllText(functions, "[@StdModeFunc2]\r\n#ACT\r\nBREAK\r\n[@StdModeFunc3]\r\n#ACT\r\nMAPMOVE 3\r\n", Encoding.GetEncoding("GBK"));
            var form = server.StartForm();
            var items = TestServer.Get<DataGridView>(form, "dataGridView1");
            TestServer.Get<CheckBox>(form, "checkBox2").Checked = true;
            TestServer.Select(items, "Name", 3);

            var jump = TestServer.AllControls(ExtensionPanel(form, "tabPage1")).OfType<Button>().Single(b => b.Text == "跳转触发函数");
            Assert.True(jump.Visible);
            server.Run(() => jump.PerformClick());
            var viewer = Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith("QFunction文件查看器"));
            var text = TestServer.AllControls(viewer).OfType<TextBoxBase>().Single();
            Assert.Equal("[@StdModeFunc3]", text.SelectedText);
            viewer.Close();

            File.Delete(functions);
            server.Run(() => jump.PerformClick());
            Assert.Contains(server.Messages, m => m.StartsWith("跳转失败: 文件不存在"));
        }

        [Fact]
        public void MonsterPaneShowsTheMonsterAndSavesAnEditedValue()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            TestServer.ShowPage(form, "tabPage2");
            var monsters = TestServer.Get<DataGridView>(form, "dataGridView2");
            TestServer.Get<CheckBox>(form, "checkBoxMonsterEdit").Checked = true;
            TestServer.Select(monsters, "Name", 1);

            var pane = TestServer.Field<RichTextBox>(form.GetMonsterDropPanel(), "_filterEditTextBox");
            Assert.Contains("生命值: 20", pane.Text);
            Assert.Contains(pane.Parent!.Parent!.Controls.OfType<RichTextBox>(), b => b.Text == "当前怪物：鹿");
            TestServer.ClickText(pane, pane.Text.IndexOf("8", pane.Text.IndexOf("经验")));
            var editor = TestServer.Field<TextBox>(typeof(InlineEditingExtension), "_editingTextBox");
            editor.Text = "99";
            server.Run(() => TestServer.Raise(editor, "OnKeyDown", new KeyEventArgs(Keys.Enter)));

            Assert.Equal(99L, server.Query("SELECT Exp FROM Monster WHERE Name='鹿'").Single()[0]);

            // a quick move on to another monster, then a stop there: the pane follows
            monsters.CurrentCell = monsters["Name", 0];
            monsters.CurrentCell = monsters["Name", 1];
            TestServer.Pump();
            Assert.Contains("生命值: 20", pane.Text);
            // and a quick move back to the monster handled last: the drop page stays on it
            monsters.CurrentCell = monsters["Name", 0];
            monsters.CurrentCell = monsters["Name", 1];
            monsters.CurrentCell = monsters["Name", 0];
            TestServer.Pump();

            // the drop page, never shown before, is on the same monster when 爆率 is ticked
            TestServer.Get<CheckBox>(form, "checkBoxDropRate").Checked = true;
            Assert.Contains("未找到怪物 鸡 的爆率文件", TestServer.Field<RichTextBox>(form.GetMonsterDropPanel(), "_dropTextBox").Text);
        }

        [Fact]
        public void DropFileIsShownEditedSavedAndCreated()
        {
            using var server = new TestServer();
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var gbk = Encoding.GetEncoding("GBK");
            var monItems = Path.Combine(server.Root, "Mir200", "Envir", "MonItems");
            Directory.CreateDirectory(monItems);
            File.WriteAllText(Path.Combine(monItems, "鸡.txt"), "1/10 金币 100\r\n1/100 木剑\r\n#CHILD 1/1 [\\掉落\\宝箱.txt]\r\n", gbk);
            File.WriteAllText(Path.Combine(monItems, "羊.txt"), "");
            server.Execute("INSERT INTO Monster(Name) VALUES('羊')");
            var form = server.StartForm();
            TestServer.ShowPage(form, "tabPage2");
            var monsters = TestServer.Get<DataGridView>(form, "dataGridView2");
            TestServer.Get<CheckBox>(form, "checkBoxDropRate").Checked = true;
            TestServer.Select(monsters, "Name", 0);

            var panel = form.GetMonsterDropPanel();
            var drops = TestServer.Field<RichTextBox>(panel, "_dropTextBox");
            Assert.Contains("金币", drops.Text);

            // 格式规范 aligns the rates
            var format = TestServer.Field<CheckBox>(panel, "_formatCheckBox");
            format.Checked = false;
            TestServer.Select(monsters, "Name", 1);
            TestServer.Select(monsters, "Name", 0);
            Assert.Contains("1/10 金币", drops.Text);
            format.Checked = true;
            Assert.Matches(@"1/10 {2,}金币", drops.Text);

            // a [\掉落\x.txt] link is a file under QuestDiary, with this system's separator: missing, it is offered and created there
            server.Run(() => TestServer.ClickText(drops, drops.Text.IndexOf("宝箱")));
            var linked = Path.Combine(server.Root, "Mir200", "Envir", "QuestDiary", "掉落", "宝箱.txt");
            Assert.Contains(server.Messages, m => m.StartsWith("文件不存在: 文件不存在:\n" + linked));
            Assert.True(File.Exists(linked));

            // 新增 adds a line, 保存 writes the file in its own encoding; with 自动保存 off, toggling 格式规范 keeps the edit pending
            TestServer.Field<CheckBox>(panel, "_autoSaveCheckBox").Checked = false;
            var add = TestServer.AllControls(panel).OfType<Button>().Single(b => b.Text == "新增");
            var save = TestServer.AllControls(panel).OfType<Button>().Single(b => b.Text == "保存");
            add.PerformClick();
            TestServer.Pump();
            Assert.Contains("1/1 新增爆率", drops.Text);
            format.Checked = false;
            TestServer.Pump();
            server.Run(() => save.PerformClick());
            Assert.Contains("1/1 新增爆率", File.ReadAllText(Path.Combine(monItems, "鸡.txt"), gbk));

            // an empty file is shown empty and edited like any other
            TestServer.Select(monsters, "Name", 2);
            Assert.Equal("", drops.Text);
            add.PerformClick();
            TestServer.Pump();
            server.Run(() => save.PerformClick());
            Assert.Equal("1/1 新增爆率", File.ReadAllText(Path.Combine(monItems, "羊.txt"), gbk));

            // a monster without a file offers 创建爆率
            TestServer.Select(monsters, "Name", 1);
            var create = TestServer.AllControls(panel).OfType<Button>().Single(b => b.Text == "创建爆率");
            Assert.True(create.Visible);
            server.Run(() => create.PerformClick());
            Assert.True(File.Exists(Path.Combine(monItems, "鹿.txt")));
        }

        [Fact]
        public void MonsterFiltersNarrowTheGridAndClearRestoresIt()
        {
            using var server = new TestServer();
            server.Execute("INSERT INTO Monster VALUES('自定义怪',155,156,10,50,300,0,0,0,0,1)");
            var form = server.StartForm();
            TestServer.ShowPage(form, "tabPage2");
            var monsters = TestServer.Get<DataGridView>(form, "dataGridView2");
            TestServer.Get<CheckBox>(form, "checkBoxMonsterEdit").Checked = true;
            var panel = form.GetMonsterDropPanel();

            panel.Controls.Find("hpMinTextBox", true).Single().Text = "10";
            panel.Controls.Find("hpMaxTextBox", true).Single().Text = "100";
            var apply = TestServer.AllControls(panel).OfType<Button>().Single(b => b.Text == "应用筛选");
            apply.PerformClick();
            TestServer.Pump();
            Assert.Equal(new[] { "鹿" }, TestServer.VisibleNames(monsters));

            // a wider range replaces the narrower one
            panel.Controls.Find("hpMaxTextBox", true).Single().Text = "1000";
            apply.PerformClick();
            TestServer.Pump();
            Assert.Equal(new[] { "鹿", "自定义怪" }, TestServer.VisibleNames(monsters));

            TestServer.AllControls(panel).OfType<Button>().Single(b => b.Text == "清除筛选").PerformClick();
            TestServer.Pump();
            Assert.Equal(3, TestServer.VisibleNames(monsters).Length);

            ((CheckBox)panel.Controls.Find("customMonsterCheckBox", true).Single()).Checked = true;
            TestServer.Pump();
            Assert.Equal(new[] { "自定义怪" }, TestServer.VisibleNames(monsters));
        }

        [Fact]
        public void MagicPaneShowsLevelsAndSavesAnEditedLevel()
        {
            using var server = new TestServer();
            var form = server.StartForm();
            TestServer.ShowPage(form, "tabPage3");
            var magic = TestServer.Get<DataGridView>(form, "dataGridView3");
            TestServer.Get<CheckBox>(form, "checkBox6").Checked = true;
            TestServer.Select(magic, "MagName", 1);

            var levels = TestServer.AllControls(ExtensionPanel(form, "tabPage3")).OfType<DataGridView>().Single();
            Assert.Equal(15, levels.Rows.Count);
            Assert.Equal("11", levels["RequiredLevel", 1].Value?.ToString());
            Assert.Equal("200", levels["RequiredExp", 1].Value?.ToString());

            TestServer.EditCell(levels, "RequiredLevel", 1, "12");

            Assert.Equal(12L, server.Query("SELECT NeedL2 FROM Magic WHERE MagName='治愈术'").Single()[0]);
        }
    }
}
