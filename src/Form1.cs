using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 主窗体：服务端目录、数据库类型、物品 / 怪物 / 技能三个表格页和状态栏
    /// </summary>
    public partial class Form1 : Form
    {
        // 当前数据库（XlsAdapter、ItemSelectionHandler、MonsterDropPanel 通过反射读取这些字段）
        private IDatabaseAdapter? _currentAdapter;
        private string _databasePath = string.Empty;
        private string selectedDirectory = string.Empty;
        private string? _currentDbType;

        private readonly DatabaseOperationManager.DatabaseControls databaseControls;
        private readonly MonsterDropPanel monsterDropPanel;
        private readonly CheckBoxEventHandler checkBoxEventHandler;
        private RadioButton? _checkedRadioButton;
        private readonly AutoBackupManager autoBackupManager;

        public Form1()
        {
            InitializeComponent();

            // 标题与状态栏链接文字只取自 UIProtection
            UIProtection.ApplyFormProtection(this);
            toolStripStatusLabelContact.Text = UIProtection.GetProtectedContactText();
            toolStripStatusLabelGroup.Text = UIProtection.GetProtectedGroupText();
            toolStripStatusLabelWebsite.Text = UIProtection.GetProtectedWebsiteText();
            UIProtection.ApplyStatusBarProtection(statusStrip1);

            databaseControls = new DatabaseOperationManager.DatabaseControls
            {
                Form = this,
                TabControl = tabControl2,
                TabPage1 = tabPage1,
                TabPage2 = tabPage2,
                TabPage3 = tabPage3,
                DataGridView1 = dataGridView1,
                DataGridView2 = dataGridView2,
                DataGridView3 = dataGridView3,
                ChineseCheckBox1 = checkBox1,
                ChineseCheckBox2 = checkBox3,
                ChineseCheckBox3 = checkBox5
            };

            // 路径与数据库类型
            button1.Click += (s, e) => selectedDirectory = DatabasePathManager.SelectDirectory(textBox1, selectedDirectory, databaseControls, SelectDatabaseRadioButton);
            textBox1.KeyDown += TextBox1_KeyDown;
            foreach (var radioButton in new[] { radioButton1, radioButton2, radioButton3, radioButton4 })
            {
                radioButton.Click += DatabaseRadioButton_Click;
            }

            // 搜索、清空、排序与表格切换
            TableEventHandler.InitializeEventHandlers(this, tabControl2, tabPage2, tabPage3, textBox2, textBox3, textBox4, button5, button6, button8, button10);

            // 各页的新增 / 删除 / 保存 / 刷新
            BindCrudButtons(btnItemsAdd, btnItemsDelete, btnItemsSave, btnItemsRefresh, dataGridView1, "StdItems");
            BindCrudButtons(btnMonsterAdd, btnMonsterDelete, btnMonsterSave, btnMonsterRefresh, dataGridView2, "Monster");
            BindCrudButtons(btnMagicAdd, btnMagicDelete, btnMagicSave, btnMagicRefresh, dataGridView3, "Magic");

            // 怪物扩展栏：MonsterDropPanel 构造时在窗体中查找 dataGridView2，构造期间让怪物页在窗体中
            tabControl2.TabPages.Add(tabPage2);
            monsterDropPanel = new MonsterDropPanel(this);
            tabControl2.TabPages.Remove(tabPage2);
            new MonsterSelectionHandler(this).BindMonsterSelectionEvent(dataGridView2);

            // 中文 / 扩展栏 / 爆率 / 编辑 复选框
            checkBoxEventHandler = new CheckBoxEventHandler(new CheckBoxEventHandler.CheckBoxControls
            {
                ChineseCheckBox1 = checkBox1,
                ChineseCheckBox2 = checkBox3,
                ChineseCheckBox3 = checkBox5,
                ExtensionCheckBox1 = checkBox2,
                ExtensionCheckBox2 = checkBox4,
                ExtensionCheckBox3 = checkBox6,
                MonsterDropCheckBox = checkBoxDropRate,
                MonsterEditCheckBox = checkBoxMonsterEdit,
                TabControl = tabControl2,
                TabPage1 = tabPage1,
                TabPage2 = tabPage2,
                TabPage3 = tabPage3
            });
            checkBoxEventHandler.InitializeEventHandlers();
            tabControl2.SelectedIndexChanged += (s, e) => checkBoxEventHandler.SyncCheckBoxStates();
            // 三个中文框始终同步，各自的设置也一起保存，重启时无论先恢复哪个都一致
            foreach (var chineseBox in new[] { checkBox1, checkBox3, checkBox5 })
            {
                chineseBox.CheckedChanged += (s, e) => SaveChineseToggleSettings(chineseBox.Checked);
            }

            // 物品页：Need / NeedLevel 单元格的“...”按钮，按 StdMode 显示字段名
            CellButtonHandler.BindCellButtonEvents(dataGridView1);
            dataGridView1.CellClick += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && CellButtonHandler.IsNeedOrNeedLevelField(dataGridView1.Columns[e.ColumnIndex].Name))
                {
                    CellButtonHandler.ShowCellButton(dataGridView1, e.RowIndex, e.ColumnIndex);
                }
            };
            dataGridView1.SelectionChanged += (s, e) =>
            {
                // 先恢复普通中文列名，再按所选行的 StdMode 显示特殊列名
                bool useChinese = DynamicFieldNameManager.GetChineseToggleState(this);
                if (useChinese)
                {
                    ChineseToggleManager.ToggleChinese(true, "StdItems", tabPage1);
                }
                DynamicFieldNameManager.UpdateFieldNamesBasedOnStdMode(dataGridView1,
                    DynamicFieldNameManager.GetStdModeFromSelectedRow(dataGridView1), useChinese);
            };

            // 当前表格的首行 / 上一行 / 下一行 / 末行
            buttonTop.Click += (s, e) => CurrentNavigation()?.NavigateToTop();
            buttonUp.Click += (s, e) => CurrentNavigation()?.NavigateUp();
            buttonDown.Click += (s, e) => CurrentNavigation()?.NavigateDown();
            buttonBottom.Click += (s, e) => CurrentNavigation()?.NavigateToBottom();

            // 菜单
            importMenuItem.Click += (s, e) => ImportExportManager.ImportData(tabControl2, RefreshDatabase, GetCurrentDatabasePath, selectedDirectory);
            exportMenuItem.Click += (s, e) => ImportExportManager.ExportData(tabControl2, GetCurrentDatabasePath, selectedDirectory);
            exitMenuItem.Click += (s, e) => Close();
            insertMonsterMenuItem.Click += (s, e) => DatabaseCrudManager.InsertCustomMonster(dataGridView2);
            insertSkillMenuItem.Click += (s, e) => DatabaseCrudManager.InsertCustomSkill(dataGridView3);
            // 菜单只有一个选中状态：应用到所有页，使各页与菜单一致
            duplicateMenuItem.CheckedChanged += (s, e) =>
            {
                foreach (var grid in new[] { dataGridView1, dataGridView2, dataGridView3 })
                {
                    DuplicateFilterManager.ApplyDuplicateFilter(grid, duplicateMenuItem.Checked);
                }
            };
            backupMenuItem.Click += (s, e) => DatabaseBackupManager.BackupDatabase(_databasePath, this, false, false, _currentDbType);
            restoreMenuItem.Click += (s, e) =>
            {
                if (DatabaseBackupManager.RestoreDatabase(_databasePath, this, _currentDbType)) RefreshDatabase();
            };
            manageBackupsMenuItem.Click += (s, e) => DatabaseBackupManager.ManageBackups(_databasePath, this, _currentDbType);
            autoBackupMenuItem.Click += (s, e) =>
            {
                using (var configForm = new AutoBackupConfigForm(autoBackupManager)) configForm.ShowDialog(this);
            };
            specialAttributesMenuItem.Click += (s, e) => new ItemSpecialAttributesForm().Show(this);
            mdbDriverMenuItem.Click += (s, e) =>
            {
                using (var testForm = new MdbDriverTestForm()) testForm.ShowDialog(this);
            };
            statusBarTestMenuItem.Click += (s, e) =>
            {
                using (var testForm = new StatusBarTestForm()) testForm.ShowDialog(this);
            };
            checkUpdateMenuItem.Click += async (s, e) =>
            {
                var updateInfo = await VersionChecker.CheckForUpdateAsync();
                if (updateInfo.HasUpdate)
                    VersionChecker.ShowUpdateDialog(updateInfo);
                else
                    MessageBox.Show(string.IsNullOrEmpty(updateInfo.Error) ? $"当前已是最新版本 {updateInfo.CurrentVersion}" : $"检查更新失败: {updateInfo.Error}", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            aboutMenuItem.Click += (s, e) => MessageBox.Show(AppInfo.GetAboutMessage(), "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // 自动备份（打开、关闭、定时、按保存次数）
            autoBackupManager = new AutoBackupManager(this);
            autoBackupManager.Start();

            ConfigurationManager.RestoreWindowSize(this);
        }

        /// <summary>
        /// 当前页的表格（欢迎页为 null）
        /// </summary>
        private DataGridView? CurrentGrid()
        {
            return tabControl2.SelectedTab == null ? null : GetDataGridViewForTab(tabControl2.SelectedTab);
        }

        private NavigationButtonHandler? CurrentNavigation()
        {
            var grid = CurrentGrid();
            return grid == null ? null : new NavigationButtonHandler(grid);
        }

        /// <summary>
        /// 恢复复选框保存的状态（事件处理器会据此切换中文列名和扩展栏）。
        /// 每次载入后调用：这时表格页已在窗体中，扩展栏才能找到主窗体
        /// </summary>
        private void RestoreCheckBoxStates()
        {
            checkBox1.Checked = ConfigurationManager.GetSetting("ChineseToggleItem", false);
            checkBox3.Checked = ConfigurationManager.GetSetting("ChineseToggleMonster", false);
            checkBox5.Checked = ConfigurationManager.GetSetting("ChineseToggleMagic", false);
            checkBox2.Checked = ConfigurationManager.GetSetting("ExtensionPanelItem", false);
            checkBox4.Checked = ConfigurationManager.GetSetting("ExtensionPanelMonster", false);
            checkBox6.Checked = ConfigurationManager.GetSetting("ExtensionPanelMagic", false);
            checkBoxDropRate.Checked = ConfigurationManager.GetSetting("ShowDropRate", false);
        }

        private static void SaveChineseToggleSettings(bool isChecked)
        {
            ConfigurationManager.SaveSetting("ChineseToggleItem", isChecked);
            ConfigurationManager.SaveSetting("ChineseToggleMonster", isChecked);
            ConfigurationManager.SaveSetting("ChineseToggleMagic", isChecked);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            DpiAwareLayoutManager.ApplyDpiAwareLayout(this);
            IconScalingManager.InitializeDpiAwareIcons(this);

            // 载入上次使用的服务端目录
            ConfigurationManager.InitializeLastPath(dir =>
            {
                textBox1.Text = dir;
                selectedDirectory = dir;
                DatabasePathManager.ProcessDirectoryChange(dir, databaseControls, SelectDatabaseRadioButton);
            });
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            autoBackupManager.BackupOnClose();
            ConfigurationManager.SaveWindowSize(this);
        }

        private void BindCrudButtons(Button add, Button delete, Button save, Button refresh, DataGridView grid, string tableName)
        {
            add.Click += (s, e) => DatabaseCrudManager.AddNewRecord(grid, tableName);
            delete.Click += (s, e) => DatabaseCrudManager.DeleteSelectedRecord(grid, tableName);
            save.Click += (s, e) => DatabaseCrudManager.SaveChanges(grid, tableName);
            refresh.Click += (s, e) => RefreshDatabase();
        }

        /// <summary>
        /// 在路径框中输入目录后按回车载入
        /// </summary>
        private void TextBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && Directory.Exists(textBox1.Text.Trim()))
            {
                selectedDirectory = textBox1.Text.Trim();
                DatabasePathManager.ProcessDirectoryChange(selectedDirectory, databaseControls, SelectDatabaseRadioButton);
                e.SuppressKeyPress = true;
            }
        }

        private void DatabaseRadioButton_Click(object sender, EventArgs e)
        {
            var radioButton = (RadioButton)sender;
            if (DatabasePathManager.OnDatabaseRadioButtonClicked((string)radioButton.Tag, selectedDirectory, textBox1, databaseControls))
            {
                _checkedRadioButton = radioButton;
            }
            else
            {
                // 未找到该类型的数据库：恢复之前的选择
                radioButton.Checked = false;
                if (_checkedRadioButton != null)
                {
                    _checkedRadioButton.Checked = true;
                }
            }
        }

        /// <summary>
        /// 按检测到的数据库类型选中单选按钮；没有对应按钮的类型（如 BlueM2.DB）则全部不选
        /// </summary>
        private void SelectDatabaseRadioButton(string dbType)
        {
            string type = string.Equals(dbType, "XLS", StringComparison.OrdinalIgnoreCase) ? "XLS数据库" : dbType;
            _checkedRadioButton = new[] { radioButton1, radioButton2, radioButton3, radioButton4 }
                .FirstOrDefault(r => string.Equals((string)r.Tag, type, StringComparison.OrdinalIgnoreCase));
            foreach (var radioButton in new[] { radioButton1, radioButton2, radioButton3, radioButton4 })
            {
                radioButton.Checked = radioButton == _checkedRadioButton;
            }
        }

        /// <summary>
        /// 数据库载入完成（由 DatabaseOperationManager 调用）
        /// </summary>
        internal void OnDatabaseLoaded(IDatabaseAdapter adapter, string dbPath, string? dbType)
        {
            _currentAdapter = adapter;
            _databasePath = dbPath;
            _currentDbType = dbType;

            string dbName = adapter.DatabaseType == "XLS" ? "XLS数据库" : Path.GetFileName(dbPath);
            UIProtection.UpdateFormTitle(this, dbName, textBox1.Text);

            monsterDropPanel.SetBasePath(textBox1.Text);
            autoBackupManager.SetDatabasePath(dbPath, dbType);
            RestoreCheckBoxStates();

            if (CurrentGrid()?.DataSource is DataTable table)
            {
                UpdateStatusBar($"{tabControl2.SelectedTab!.Text} 共 {table.Rows.Count} 条数据");
            }
        }

        public MonsterDropPanel GetMonsterDropPanel()
        {
            return monsterDropPanel;
        }

        /// <summary>
        /// 更新状态栏主文字
        /// </summary>
        public void UpdateStatusBar(string text)
        {
            statusStrip1.Items[0].Text = text;
        }

        public DataGridView GetDataGridViewForTab(TabPage tabPage)
        {
            if (tabPage == tabPage1) return dataGridView1;
            if (tabPage == tabPage2) return dataGridView2;
            if (tabPage == tabPage3) return dataGridView3;
            return null!;
        }

        /// <summary>
        /// 重新载入当前数据库，保留当前页
        /// </summary>
        private void RefreshDatabase()
        {
            if (string.IsNullOrEmpty(_databasePath)) return;

            var selectedTab = tabControl2.SelectedTab;
            DatabaseOperationManager.LoadDatabaseData(_databasePath, databaseControls, _currentDbType);
            if (selectedTab != null && tabControl2.TabPages.Contains(selectedTab))
            {
                tabControl2.SelectedTab = selectedTab;
            }
        }

        /// <summary>
        /// 只重新载入该表格的表，保留滚动位置和当前单元格
        /// </summary>
        private void RefreshDatabaseWithPosition(DataGridView dataGridView)
        {
            if (_currentAdapter == null || !(dataGridView.DataSource is DataTable table) || !(dataGridView.Parent is TabPage page)) return;

            int firstRow = dataGridView.FirstDisplayedScrollingRowIndex;
            int row = dataGridView.CurrentCell?.RowIndex ?? -1;
            int column = dataGridView.CurrentCell?.ColumnIndex ?? -1;

            var chineseBox = page == tabPage1 ? checkBox1 : page == tabPage2 ? checkBox3 : checkBox5;
            DatabaseOperationManager.LoadTableIntoGrid(_currentAdapter, table.TableName, dataGridView, page, chineseBox.Checked);

            if (firstRow >= 0 && firstRow < dataGridView.Rows.Count)
            {
                dataGridView.FirstDisplayedScrollingRowIndex = firstRow;
            }
            if (row >= 0 && row < dataGridView.Rows.Count && column >= 0 && column < dataGridView.Columns.Count && dataGridView.Columns[column].Visible)
            {
                dataGridView.CurrentCell = dataGridView[column, row];
            }
        }

        /// <summary>
        /// 记录一次保存（供自动备份计数）
        /// </summary>
        private void RecordSaveOperation()
        {
            autoBackupManager.RecordSaveOperation();
        }

        private string GetCurrentDatabasePath()
        {
            return _databasePath ?? string.Empty;
        }
    }
}
