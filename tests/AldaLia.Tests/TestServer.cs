using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AldaLia.Tests
{
    /// <summary>
    /// A small server folder with Mud2/DB/ApexM2.DB (plain rowid tables), and helpers to drive Form1.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "aldalia-" + Guid.NewGuid().ToString("N"));
        public string DbPath => Path.Combine(Root, "Mud2", "DB", "ApexM2.DB");
        public List<string> Messages { get; } = new List<string>();
        private readonly List<Form> _forms = new List<Form>();

        public TestServer(bool withDatabase = true)
        {
            // Each test starts with no saved settings.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\数据库工具\SQLite数据库管理工具", false);
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            if (withDatabase)
            {
                Execute("CREATE TABLE StdItems(Idx INTEGER, Name TEXT, StdMode INTEGER, Shape INTEGER, AniCount INTEGER, AC INTEGER, AC2 INTEGER, MAC INTEGER, MAC2 INTEGER, Need INTEGER, NeedLevel INTEGER, Price INTEGER);" +
                        "INSERT INTO StdItems VALUES(5,'木剑',5,1,0,0,0,0,0,0,1,100),(7,'铁剑',5,2,0,0,0,0,0,0,8,300),(9,'布衣(男)',10,0,0,2,2,0,0,0,1,100);" +
                        "CREATE TABLE Monster(Name TEXT, Race INTEGER, RaceImg INTEGER, Lvl INTEGER, Exp INTEGER, HP INTEGER, MP INTEGER, AC INTEGER, MAC INTEGER, DC INTEGER, DCMAX INTEGER);" +
                        "INSERT INTO Monster VALUES('鸡',0,0,1,3,5,0,0,0,0,1),('鹿',0,0,3,8,20,0,0,0,1,3);" +
                        "CREATE TABLE Magic(MagID INTEGER, MagName TEXT, Job INTEGER, NeedL1 INTEGER, L1Train INTEGER, NeedL2 INTEGER, L2Train INTEGER, NeedL3 INTEGER, L3Train INTEGER);" +
                        "INSERT INTO Magic VALUES(1,'火球术',1,7,50,11,200,16,400),(2,'治愈术',2,7,50,11,200,16,400);");
            }
        }

        public void Execute(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={DbPath};Pooling=False");
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        public List<object?[]> Query(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={DbPath};Pooling=False");
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                reader.GetValues(row!);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Starts the program's main window; with remember, the folder is the last one used, so start-up loads it.</summary>
        public Form1 StartForm(bool remember = true)
        {
            if (remember)
            {
                ConfigurationManager.SaveDbPath(DbPath, p => p);
            }
            var form = new Form1();
            _forms.Add(form);
            form.Show();
            Pump();
            return form;
        }

        /// <summary>Runs an action that may open modal dialogs; each dialog's caption and text are recorded and it is
        /// answered with Yes/OK, or by answer for a dialog of the program's own.</summary>
        public void Run(Action action, Action<Form>? answer = null)
        {
            var timer = new Timer { Interval = 50 };
            var answered = new HashSet<Form>();
            var started = DateTime.Now;
            timer.Tick += (s, e) =>
            {
                // a dialog the test did not close is closed after a while, so a test fails instead of hanging
                if ((DateTime.Now - started).TotalSeconds > 30)
                {
                    foreach (var stuck in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        Messages.Add("NOT CLOSED: " + stuck.Text);
                        stuck.Close();
                    }
                }
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && answered.Add(f)).ToList())
                {
                    if (answer != null && !(dialog.GetType().FullName ?? "").StartsWith("System."))
                    {
                        // answered outside this tick, so the timer goes on answering the message boxes it opens
                        dialog.BeginInvoke(new Action(() => answer(dialog)));
                        continue;
                    }
                    var text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string;
                    Messages.Add(dialog.Text + ": " + text);
                    var yes = AllControls(dialog).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.DialogResult == DialogResult.OK || b.Text == "Yes" || b.Text == "OK");
                    if (yes != null) yes.PerformClick(); else dialog.Close();
                }
            };
            timer.Start();
            try
            {
                action();
                Pump();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        public static void Pump(int milliseconds = 300)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Brings one of Form1's pages (tabPage1/2/3) to the front, as a click on its tab would.</summary>
        public static void ShowPage(Form form, string page)
        {
            Get<TabControl>(form, "tabControl2").SelectedTab = Get<TabPage>(form, page);
        }

        public static void Select(DataGridView grid, string column, int row)
        {
            grid.CurrentCell = grid[column, row];
            Pump(100);
        }

        /// <summary>Types a new value into a grid cell and leaves it, as a user would.</summary>
        public static void EditCell(DataGridView grid, string column, int row, string text)
        {
            grid.CurrentCell = grid[column, row];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.EndEdit();
            Pump(50);
        }

        public static string[] VisibleNames(DataGridView grid, string column = "Name")
        {
            return grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => r.Cells[column].Value?.ToString() ?? "").ToArray();
        }

        public static T Field<T>(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.GetValue(target is Type ? null : target);
        }

        /// <summary>Raises a protected On... event method of a control, as a user's click or key would.</summary>
        public static void Raise(Control control, string method, EventArgs args)
        {
            var info = control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null);
            info!.Invoke(control, new object[] { args });
            Pump(100);
        }

        /// <summary>Clicks the text at the given index of a rich text box.</summary>
        public static void ClickText(RichTextBox box, int index)
        {
            var point = box.GetPositionFromCharIndex(index);
            Raise(box, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, point.X + 2, point.Y + 2, 0));
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in AllControls(child)) yield return grandChild;
            }
        }

        public void Dispose()
        {
            foreach (var form in _forms)
            {
                form.Close();
                form.Dispose();
            }
            DatabaseCrudManager.GetCurrentAdapter()?.Dispose();
            Pump(50);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
