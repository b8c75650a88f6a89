namespace AldaLia
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.importMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.insertMonsterMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.insertSkillMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.duplicateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backupMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.backupMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restoreMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manageBackupsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.autoBackupMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.specialAttributesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mdbDriverMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusBarTestMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.buttonTop = new System.Windows.Forms.Button();
            this.buttonUp = new System.Windows.Forms.Button();
            this.buttonDown = new System.Windows.Forms.Button();
            this.buttonBottom = new System.Windows.Forms.Button();
            this.topPanel = new System.Windows.Forms.Panel();
            this.textBoxPanel = new System.Windows.Forms.Panel();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.radioButton4 = new System.Windows.Forms.RadioButton();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.tabControl2 = new System.Windows.Forms.TabControl();
            this.tabPageWelcome = new System.Windows.Forms.TabPage();
            this.labelWelcome = new System.Windows.Forms.Label();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.itemsTopPanel = new System.Windows.Forms.Panel();
            this.btnItemsAdd = new System.Windows.Forms.Button();
            this.btnItemsDelete = new System.Windows.Forms.Button();
            this.btnItemsSave = new System.Windows.Forms.Button();
            this.btnItemsRefresh = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.dataGridView2 = new System.Windows.Forms.DataGridView();
            this.monsterTopPanel = new System.Windows.Forms.Panel();
            this.btnMonsterAdd = new System.Windows.Forms.Button();
            this.btnMonsterDelete = new System.Windows.Forms.Button();
            this.btnMonsterSave = new System.Windows.Forms.Button();
            this.btnMonsterRefresh = new System.Windows.Forms.Button();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.button8 = new System.Windows.Forms.Button();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.checkBox4 = new System.Windows.Forms.CheckBox();
            this.checkBoxDropRate = new System.Windows.Forms.CheckBox();
            this.checkBoxMonsterEdit = new System.Windows.Forms.CheckBox();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.dataGridView3 = new System.Windows.Forms.DataGridView();
            this.magicTopPanel = new System.Windows.Forms.Panel();
            this.btnMagicAdd = new System.Windows.Forms.Button();
            this.btnMagicDelete = new System.Windows.Forms.Button();
            this.btnMagicSave = new System.Windows.Forms.Button();
            this.btnMagicRefresh = new System.Windows.Forms.Button();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.button10 = new System.Windows.Forms.Button();
            this.checkBox5 = new System.Windows.Forms.CheckBox();
            this.checkBox6 = new System.Windows.Forms.CheckBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelContact = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelGroup = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelWebsite = new System.Windows.Forms.ToolStripStatusLabel();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView3)).BeginInit();
            this.topPanel.SuspendLayout();
            this.textBoxPanel.SuspendLayout();
            this.tabControl2.SuspendLayout();
            this.tabPageWelcome.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.itemsTopPanel.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.monsterTopPanel.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.magicTopPanel.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.Controls.Add(this.textBoxPanel);
            this.topPanel.Controls.Add(this.radioButton1);
            this.topPanel.Controls.Add(this.radioButton2);
            this.topPanel.Controls.Add(this.radioButton3);
            this.topPanel.Controls.Add(this.radioButton4);
            this.topPanel.Controls.Add(this.textBox2);
            this.topPanel.Controls.Add(this.button5);
            this.topPanel.Controls.Add(this.button6);
            this.topPanel.Controls.Add(this.buttonTop);
            this.topPanel.Controls.Add(this.buttonUp);
            this.topPanel.Controls.Add(this.buttonDown);
            this.topPanel.Controls.Add(this.buttonBottom);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Name = "topPanel";
            this.topPanel.Size = new System.Drawing.Size(1280, 45);
            // 
            // textBoxPanel
            // 
            this.textBoxPanel.Controls.Add(this.textBox1);
            this.textBoxPanel.Controls.Add(this.button1);
            this.textBoxPanel.Location = new System.Drawing.Point(8, 5);
            this.textBoxPanel.Name = "textBoxPanel";
            this.textBoxPanel.Size = new System.Drawing.Size(430, 35);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textBox1.Location = new System.Drawing.Point(2, 5);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(388, 24);
            this.textBox1.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.button1.Location = new System.Drawing.Point(394, 2);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(34, 30);
            this.button1.TabIndex = 1;
            this.button1.Text = "...";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new System.Drawing.Point(446, 12);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.TabIndex = 2;
            this.radioButton1.Tag = "ApexM2.DB";
            this.radioButton1.Text = "ApexM2.db";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new System.Drawing.Point(546, 12);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.TabIndex = 3;
            this.radioButton2.Tag = "GEEM2.DB";
            this.radioButton2.Text = "GEEM2.db";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Location = new System.Drawing.Point(646, 12);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.TabIndex = 4;
            this.radioButton3.Tag = "HeroDB.MDB";
            this.radioButton3.Text = "HeroDB.MDB";
            this.radioButton3.UseVisualStyleBackColor = true;
            // 
            // radioButton4
            // 
            this.radioButton4.AutoSize = true;
            this.radioButton4.Location = new System.Drawing.Point(746, 12);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.TabIndex = 5;
            this.radioButton4.Tag = "XLS数据库";
            this.radioButton4.Text = "XLS数据库";
            this.radioButton4.UseVisualStyleBackColor = true;
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(840, 11);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(130, 24);
            this.textBox2.TabIndex = 6;
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(976, 7);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(80, 32);
            this.button5.TabIndex = 7;
            this.button5.Text = "清空";
            this.button5.UseVisualStyleBackColor = true;
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(1062, 7);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(99, 32);
            this.button6.TabIndex = 8;
            this.button6.Text = "排序";
            this.button6.UseVisualStyleBackColor = true;
            // 
            // buttonTop
            // 
            this.buttonTop.Location = new System.Drawing.Point(1163, 7);
            this.buttonTop.Name = "buttonTop";
            this.buttonTop.Size = new System.Drawing.Size(28, 32);
            this.buttonTop.TabIndex = 20;
            this.buttonTop.Text = "首";
            this.buttonTop.UseVisualStyleBackColor = true;
            // 
            // buttonUp
            // 
            this.buttonUp.Location = new System.Drawing.Point(1192, 7);
            this.buttonUp.Name = "buttonUp";
            this.buttonUp.Size = new System.Drawing.Size(28, 32);
            this.buttonUp.TabIndex = 21;
            this.buttonUp.Text = "上";
            this.buttonUp.UseVisualStyleBackColor = true;
            // 
            // buttonDown
            // 
            this.buttonDown.Location = new System.Drawing.Point(1221, 7);
            this.buttonDown.Name = "buttonDown";
            this.buttonDown.Size = new System.Drawing.Size(28, 32);
            this.buttonDown.TabIndex = 22;
            this.buttonDown.Text = "下";
            this.buttonDown.UseVisualStyleBackColor = true;
            // 
            // buttonBottom
            // 
            this.buttonBottom.Location = new System.Drawing.Point(1250, 7);
            this.buttonBottom.Name = "buttonBottom";
            this.buttonBottom.Size = new System.Drawing.Size(28, 32);
            this.buttonBottom.TabIndex = 23;
            this.buttonBottom.Text = "末";
            this.buttonBottom.UseVisualStyleBackColor = true;
            // 
            // tabControl2
            // 
            this.tabControl2.Controls.Add(this.tabPageWelcome);
            this.tabControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl2.Location = new System.Drawing.Point(0, 45);
            this.tabControl2.Name = "tabControl2";
            this.tabControl2.SelectedIndex = 0;
            this.tabControl2.Size = new System.Drawing.Size(1280, 693);
            this.tabControl2.TabIndex = 9;
            // 
            // tabPageWelcome
            // 
            this.tabPageWelcome.Controls.Add(this.labelWelcome);
            this.tabPageWelcome.Location = new System.Drawing.Point(4, 26);
            this.tabPageWelcome.Name = "tabPageWelcome";
            this.tabPageWelcome.Size = new System.Drawing.Size(1272, 663);
            this.tabPageWelcome.TabIndex = 0;
            this.tabPageWelcome.Text = "欢迎";
            this.tabPageWelcome.UseVisualStyleBackColor = true;
            // 
            // labelWelcome
            // 
            this.labelWelcome.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelWelcome.Name = "labelWelcome";
            this.labelWelcome.Text = "请点击上方的 ... 按钮选择服务端目录（或在其左边输入目录后按回车），程序会自动识别其中的数据库（ApexM2.db、GEEM2.db、HeroDB.MDB 或 cfg_*.xls）。";
            this.labelWelcome.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.dataGridView1);
            this.tabPage1.Controls.Add(this.itemsTopPanel);
            this.tabPage1.Location = new System.Drawing.Point(4, 26);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(1272, 663);
            this.tabPage1.TabIndex = 1;
            this.tabPage1.Text = "物品数据库";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 78);
            this.dataGridView1.MultiSelect = true;
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersWidth = 30;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView1.Size = new System.Drawing.Size(1272, 585);
            this.dataGridView1.TabIndex = 1;
            // 
            // itemsTopPanel
            // 
            this.itemsTopPanel.Controls.Add(this.btnItemsAdd);
            this.itemsTopPanel.Controls.Add(this.btnItemsDelete);
            this.itemsTopPanel.Controls.Add(this.btnItemsSave);
            this.itemsTopPanel.Controls.Add(this.btnItemsRefresh);
            this.itemsTopPanel.Controls.Add(this.checkBox1);
            this.itemsTopPanel.Controls.Add(this.checkBox2);
            this.itemsTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.itemsTopPanel.Location = new System.Drawing.Point(0, 0);
            this.itemsTopPanel.Name = "itemsTopPanel";
            this.itemsTopPanel.Size = new System.Drawing.Size(1272, 78);
            this.itemsTopPanel.TabIndex = 0;
            // 
            // btnItemsAdd
            // 
            this.btnItemsAdd.Location = new System.Drawing.Point(8, 5);
            this.btnItemsAdd.Name = "btnItemsAdd";
            this.btnItemsAdd.Size = new System.Drawing.Size(40, 35);
            this.btnItemsAdd.TabIndex = 0;
            this.btnItemsAdd.Text = "新增";
            this.btnItemsAdd.UseVisualStyleBackColor = true;
            // 
            // btnItemsDelete
            // 
            this.btnItemsDelete.Location = new System.Drawing.Point(55, 5);
            this.btnItemsDelete.Name = "btnItemsDelete";
            this.btnItemsDelete.Size = new System.Drawing.Size(40, 35);
            this.btnItemsDelete.TabIndex = 1;
            this.btnItemsDelete.Text = "删除";
            this.btnItemsDelete.UseVisualStyleBackColor = true;
            // 
            // btnItemsSave
            // 
            this.btnItemsSave.Location = new System.Drawing.Point(102, 5);
            this.btnItemsSave.Name = "btnItemsSave";
            this.btnItemsSave.Size = new System.Drawing.Size(40, 35);
            this.btnItemsSave.TabIndex = 2;
            this.btnItemsSave.Text = "保存";
            this.btnItemsSave.UseVisualStyleBackColor = true;
            // 
            // btnItemsRefresh
            // 
            this.btnItemsRefresh.Location = new System.Drawing.Point(149, 5);
            this.btnItemsRefresh.Name = "btnItemsRefresh";
            this.btnItemsRefresh.Size = new System.Drawing.Size(40, 35);
            this.btnItemsRefresh.TabIndex = 3;
            this.btnItemsRefresh.Text = "刷新";
            this.btnItemsRefresh.UseVisualStyleBackColor = true;
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(8, 48);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.TabIndex = 6;
            this.checkBox1.Text = "中文";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(88, 48);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.TabIndex = 7;
            this.checkBox2.Text = "扩展栏";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.dataGridView2);
            this.tabPage2.Controls.Add(this.monsterTopPanel);
            this.tabPage2.Location = new System.Drawing.Point(4, 26);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(1272, 663);
            this.tabPage2.TabIndex = 2;
            this.tabPage2.Text = "怪物数据库";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // dataGridView2
            // 
            this.dataGridView2.AllowUserToResizeRows = false;
            this.dataGridView2.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView2.Location = new System.Drawing.Point(0, 78);
            this.dataGridView2.MultiSelect = true;
            this.dataGridView2.Name = "dataGridView2";
            this.dataGridView2.RowHeadersWidth = 30;
            this.dataGridView2.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView2.Size = new System.Drawing.Size(1272, 585);
            this.dataGridView2.TabIndex = 1;
            // 
            // monsterTopPanel
            // 
            this.monsterTopPanel.Controls.Add(this.btnMonsterAdd);
            this.monsterTopPanel.Controls.Add(this.btnMonsterDelete);
            this.monsterTopPanel.Controls.Add(this.btnMonsterSave);
            this.monsterTopPanel.Controls.Add(this.btnMonsterRefresh);
            this.monsterTopPanel.Controls.Add(this.textBox3);
            this.monsterTopPanel.Controls.Add(this.button8);
            this.monsterTopPanel.Controls.Add(this.checkBox3);
            this.monsterTopPanel.Controls.Add(this.checkBox4);
            this.monsterTopPanel.Controls.Add(this.checkBoxDropRate);
            this.monsterTopPanel.Controls.Add(this.checkBoxMonsterEdit);
            this.monsterTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.monsterTopPanel.Location = new System.Drawing.Point(0, 0);
            this.monsterTopPanel.Name = "monsterTopPanel";
            this.monsterTopPanel.Size = new System.Drawing.Size(1272, 78);
            this.monsterTopPanel.TabIndex = 0;
            // 
            // btnMonsterAdd
            // 
            this.btnMonsterAdd.Location = new System.Drawing.Point(8, 5);
            this.btnMonsterAdd.Name = "btnMonsterAdd";
            this.btnMonsterAdd.Size = new System.Drawing.Size(40, 35);
            this.btnMonsterAdd.TabIndex = 0;
            this.btnMonsterAdd.Text = "新增";
            this.btnMonsterAdd.UseVisualStyleBackColor = true;
            // 
            // btnMonsterDelete
            // 
            this.btnMonsterDelete.Location = new System.Drawing.Point(55, 5);
            this.btnMonsterDelete.Name = "btnMonsterDelete";
            this.btnMonsterDelete.Size = new System.Drawing.Size(40, 35);
            this.btnMonsterDelete.TabIndex = 1;
            this.btnMonsterDelete.Text = "删除";
            this.btnMonsterDelete.UseVisualStyleBackColor = true;
            // 
            // btnMonsterSave
            // 
            this.btnMonsterSave.Location = new System.Drawing.Point(102, 5);
            this.btnMonsterSave.Name = "btnMonsterSave";
            this.btnMonsterSave.Size = new System.Drawing.Size(40, 35);
            this.btnMonsterSave.TabIndex = 2;
            this.btnMonsterSave.Text = "保存";
            this.btnMonsterSave.UseVisualStyleBackColor = true;
            // 
            // btnMonsterRefresh
            // 
            this.btnMonsterRefresh.Location = new System.Drawing.Point(149, 5);
            this.btnMonsterRefresh.Name = "btnMonsterRefresh";
            this.btnMonsterRefresh.Size = new System.Drawing.Size(40, 35);
            this.btnMonsterRefresh.TabIndex = 3;
            this.btnMonsterRefresh.Text = "刷新";
            this.btnMonsterRefresh.UseVisualStyleBackColor = true;
            // 
            // textBox3
            // 
            this.textBox3.Location = new System.Drawing.Point(210, 11);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new System.Drawing.Size(180, 24);
            this.textBox3.TabIndex = 4;
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(396, 7);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(80, 32);
            this.button8.TabIndex = 5;
            this.button8.Text = "清空";
            this.button8.UseVisualStyleBackColor = true;
            // 
            // checkBox3
            // 
            this.checkBox3.AutoSize = true;
            this.checkBox3.Location = new System.Drawing.Point(8, 48);
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.TabIndex = 6;
            this.checkBox3.Text = "中文";
            this.checkBox3.UseVisualStyleBackColor = true;
            // 
            // checkBox4
            // 
            this.checkBox4.AutoSize = true;
            this.checkBox4.Location = new System.Drawing.Point(88, 48);
            this.checkBox4.Name = "checkBox4";
            this.checkBox4.TabIndex = 7;
            this.checkBox4.Text = "扩展栏";
            this.checkBox4.UseVisualStyleBackColor = true;
            // 
            // checkBoxDropRate
            // 
            this.checkBoxDropRate.AutoSize = true;
            this.checkBoxDropRate.Location = new System.Drawing.Point(168, 48);
            this.checkBoxDropRate.Name = "checkBoxDropRate";
            this.checkBoxDropRate.TabIndex = 8;
            this.checkBoxDropRate.Text = "爆率";
            this.checkBoxDropRate.UseVisualStyleBackColor = true;
            // 
            // checkBoxMonsterEdit
            // 
            this.checkBoxMonsterEdit.AutoSize = true;
            this.checkBoxMonsterEdit.Location = new System.Drawing.Point(248, 48);
            this.checkBoxMonsterEdit.Name = "checkBoxMonsterEdit";
            this.checkBoxMonsterEdit.TabIndex = 9;
            this.checkBoxMonsterEdit.Text = "编辑";
            this.checkBoxMonsterEdit.UseVisualStyleBackColor = true;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.dataGridView3);
            this.tabPage3.Controls.Add(this.magicTopPanel);
            this.tabPage3.Location = new System.Drawing.Point(4, 26);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(1272, 663);
            this.tabPage3.TabIndex = 3;
            this.tabPage3.Text = "技能数据库";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // dataGridView3
            // 
            this.dataGridView3.AllowUserToResizeRows = false;
            this.dataGridView3.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView3.Location = new System.Drawing.Point(0, 78);
            this.dataGridView3.MultiSelect = true;
            this.dataGridView3.Name = "dataGridView3";
            this.dataGridView3.RowHeadersWidth = 30;
            this.dataGridView3.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView3.Size = new System.Drawing.Size(1272, 585);
            this.dataGridView3.TabIndex = 1;
            // 
            // magicTopPanel
            // 
            this.magicTopPanel.Controls.Add(this.btnMagicAdd);
            this.magicTopPanel.Controls.Add(this.btnMagicDelete);
            this.magicTopPanel.Controls.Add(this.btnMagicSave);
            this.magicTopPanel.Controls.Add(this.btnMagicRefresh);
            this.magicTopPanel.Controls.Add(this.textBox4);
            this.magicTopPanel.Controls.Add(this.button10);
            this.magicTopPanel.Controls.Add(this.checkBox5);
            this.magicTopPanel.Controls.Add(this.checkBox6);
            this.magicTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.magicTopPanel.Location = new System.Drawing.Point(0, 0);
            this.magicTopPanel.Name = "magicTopPanel";
            this.magicTopPanel.Size = new System.Drawing.Size(1272, 78);
            this.magicTopPanel.TabIndex = 0;
            // 
            // btnMagicAdd
            // 
            this.btnMagicAdd.Location = new System.Drawing.Point(8, 5);
            this.btnMagicAdd.Name = "btnMagicAdd";
            this.btnMagicAdd.Size = new System.Drawing.Size(40, 35);
            this.btnMagicAdd.TabIndex = 0;
            this.btnMagicAdd.Text = "新增";
            this.btnMagicAdd.UseVisualStyleBackColor = true;
            // 
            // btnMagicDelete
            // 
            this.btnMagicDelete.Location = new System.Drawing.Point(55, 5);
            this.btnMagicDelete.Name = "btnMagicDelete";
            this.btnMagicDelete.Size = new System.Drawing.Size(40, 35);
            this.btnMagicDelete.TabIndex = 1;
            this.btnMagicDelete.Text = "删除";
            this.btnMagicDelete.UseVisualStyleBackColor = true;
            // 
            // btnMagicSave
            // 
            this.btnMagicSave.Location = new System.Drawing.Point(102, 5);
            this.btnMagicSave.Name = "btnMagicSave";
            this.btnMagicSave.Size = new System.Drawing.Size(40, 35);
            this.btnMagicSave.TabIndex = 2;
            this.btnMagicSave.Text = "保存";
            this.btnMagicSave.UseVisualStyleBackColor = true;
            // 
            // btnMagicRefresh
            // 
            this.btnMagicRefresh.Location = new System.Drawing.Point(149, 5);
            this.btnMagicRefresh.Name = "btnMagicRefresh";
            this.btnMagicRefresh.Size = new System.Drawing.Size(40, 35);
            this.btnMagicRefresh.TabIndex = 3;
            this.btnMagicRefresh.Text = "刷新";
            this.btnMagicRefresh.UseVisualStyleBackColor = true;
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(210, 11);
            this.textBox4.Name = "textBox4";
            this.textBox4.Size = new System.Drawing.Size(180, 24);
            this.textBox4.TabIndex = 4;
            // 
            // button10
            // 
            this.button10.Location = new System.Drawing.Point(396, 7);
            this.button10.Name = "button10";
            this.button10.Size = new System.Drawing.Size(80, 32);
            this.button10.TabIndex = 5;
            this.button10.Text = "清空";
            this.button10.UseVisualStyleBackColor = true;
            // 
            // checkBox5
            // 
            this.checkBox5.AutoSize = true;
            this.checkBox5.Location = new System.Drawing.Point(8, 48);
            this.checkBox5.Name = "checkBox5";
            this.checkBox5.TabIndex = 6;
            this.checkBox5.Text = "中文";
            this.checkBox5.UseVisualStyleBackColor = true;
            // 
            // checkBox6
            // 
            this.checkBox6.AutoSize = true;
            this.checkBox6.Location = new System.Drawing.Point(88, 48);
            this.checkBox6.Name = "checkBox6";
            this.checkBox6.TabIndex = 7;
            this.checkBox6.Text = "扩展栏";
            this.checkBox6.UseVisualStyleBackColor = true;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabelContact,
            this.toolStripStatusLabelGroup,
            this.toolStripStatusLabelWebsite});
            this.statusStrip1.Location = new System.Drawing.Point(0, 738);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1280, 22);
            this.statusStrip1.TabIndex = 10;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.Text = "就绪";
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabelContact
            // 
            this.toolStripStatusLabelContact.IsLink = true;
            this.toolStripStatusLabelContact.Name = "toolStripStatusLabelContact";
            this.toolStripStatusLabelContact.ToolTipText = "联系作者";
            // 
            // toolStripStatusLabelGroup
            // 
            this.toolStripStatusLabelGroup.IsLink = true;
            this.toolStripStatusLabelGroup.Name = "toolStripStatusLabelGroup";
            this.toolStripStatusLabelGroup.ToolTipText = "加入交流群";
            // 
            // toolStripStatusLabelWebsite
            // 
            this.toolStripStatusLabelWebsite.IsLink = true;
            this.toolStripStatusLabelWebsite.Name = "toolStripStatusLabelWebsite";
            this.toolStripStatusLabelWebsite.ToolTipText = "访问官方网站";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileMenu,
            this.editMenu,
            this.backupMenu,
            this.toolsMenu,
            this.helpMenu});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1280, 24);
            this.menuStrip1.TabIndex = 11;
            // 
            // importMenuItem
            // 
            this.importMenuItem.Name = "importMenuItem";
            this.importMenuItem.Text = "导入数据...";
            // 
            // exportMenuItem
            // 
            this.exportMenuItem.Name = "exportMenuItem";
            this.exportMenuItem.Text = "导出数据...";
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Text = "退出";
            // 
            // fileMenu
            // 
            this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.importMenuItem,
            this.exportMenuItem,
            this.toolStripSeparator1,
            this.exitMenuItem});
            this.fileMenu.Name = "fileMenu";
            this.fileMenu.Text = "文件(&F)";
            // 
            // insertMonsterMenuItem
            // 
            this.insertMonsterMenuItem.Name = "insertMonsterMenuItem";
            this.insertMonsterMenuItem.Text = "插入自定义怪物";
            // 
            // insertSkillMenuItem
            // 
            this.insertSkillMenuItem.Name = "insertSkillMenuItem";
            this.insertSkillMenuItem.Text = "插入自定义技能";
            // 
            // duplicateMenuItem
            // 
            this.duplicateMenuItem.Name = "duplicateMenuItem";
            this.duplicateMenuItem.Text = "只显示重复名称";
            this.duplicateMenuItem.CheckOnClick = true;
            // 
            // editMenu
            // 
            this.editMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.insertMonsterMenuItem,
            this.insertSkillMenuItem,
            this.toolStripSeparator2,
            this.duplicateMenuItem});
            this.editMenu.Name = "editMenu";
            this.editMenu.Text = "编辑(&E)";
            // 
            // backupMenuItem
            // 
            this.backupMenuItem.Name = "backupMenuItem";
            this.backupMenuItem.Text = "备份数据库";
            // 
            // restoreMenuItem
            // 
            this.restoreMenuItem.Name = "restoreMenuItem";
            this.restoreMenuItem.Text = "恢复数据库...";
            // 
            // manageBackupsMenuItem
            // 
            this.manageBackupsMenuItem.Name = "manageBackupsMenuItem";
            this.manageBackupsMenuItem.Text = "管理备份...";
            // 
            // autoBackupMenuItem
            // 
            this.autoBackupMenuItem.Name = "autoBackupMenuItem";
            this.autoBackupMenuItem.Text = "自动备份设置...";
            // 
            // backupMenu
            // 
            this.backupMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.backupMenuItem,
            this.restoreMenuItem,
            this.manageBackupsMenuItem,
            this.toolStripSeparator3,
            this.autoBackupMenuItem});
            this.backupMenu.Name = "backupMenu";
            this.backupMenu.Text = "备份(&B)";
            // 
            // specialAttributesMenuItem
            // 
            this.specialAttributesMenuItem.Name = "specialAttributesMenuItem";
            this.specialAttributesMenuItem.Text = "物品特殊属性表";
            // 
            // mdbDriverMenuItem
            // 
            this.mdbDriverMenuItem.Name = "mdbDriverMenuItem";
            this.mdbDriverMenuItem.Text = "MDB驱动检测...";
            // 
            // statusBarTestMenuItem
            // 
            this.statusBarTestMenuItem.Name = "statusBarTestMenuItem";
            this.statusBarTestMenuItem.Text = "状态栏测试...";
            // 
            // toolsMenu
            // 
            this.toolsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.specialAttributesMenuItem,
            this.mdbDriverMenuItem,
            this.statusBarTestMenuItem});
            this.toolsMenu.Name = "toolsMenu";
            this.toolsMenu.Text = "工具(&T)";
            // 
            // checkUpdateMenuItem
            // 
            this.checkUpdateMenuItem.Name = "checkUpdateMenuItem";
            this.checkUpdateMenuItem.Text = "检查更新";
            // 
            // aboutMenuItem
            // 
            this.aboutMenuItem.Name = "aboutMenuItem";
            this.aboutMenuItem.Text = "关于...";
            // 
            // helpMenu
            // 
            this.helpMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.checkUpdateMenuItem,
            this.aboutMenuItem});
            this.helpMenu.Name = "helpMenu";
            this.helpMenu.Text = "帮助(&H)";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1280, 760);
            this.Controls.Add(this.tabControl2);
            this.Controls.Add(this.topPanel);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView3)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.magicTopPanel.ResumeLayout(false);
            this.magicTopPanel.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.monsterTopPanel.ResumeLayout(false);
            this.monsterTopPanel.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.itemsTopPanel.ResumeLayout(false);
            this.itemsTopPanel.PerformLayout();
            this.tabPage1.ResumeLayout(false);
            this.tabPageWelcome.ResumeLayout(false);
            this.tabControl2.ResumeLayout(false);
            this.textBoxPanel.ResumeLayout(false);
            this.textBoxPanel.PerformLayout();
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Panel textBoxPanel;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.RadioButton radioButton3;
        private System.Windows.Forms.RadioButton radioButton4;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.TabControl tabControl2;
        private System.Windows.Forms.TabPage tabPageWelcome;
        private System.Windows.Forms.Label labelWelcome;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Panel itemsTopPanel;
        private System.Windows.Forms.Button btnItemsAdd;
        private System.Windows.Forms.Button btnItemsDelete;
        private System.Windows.Forms.Button btnItemsSave;
        private System.Windows.Forms.Button btnItemsRefresh;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.DataGridView dataGridView2;
        private System.Windows.Forms.Panel monsterTopPanel;
        private System.Windows.Forms.Button btnMonsterAdd;
        private System.Windows.Forms.Button btnMonsterDelete;
        private System.Windows.Forms.Button btnMonsterSave;
        private System.Windows.Forms.Button btnMonsterRefresh;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.CheckBox checkBox3;
        private System.Windows.Forms.CheckBox checkBox4;
        private System.Windows.Forms.CheckBox checkBoxDropRate;
        private System.Windows.Forms.CheckBox checkBoxMonsterEdit;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.DataGridView dataGridView3;
        private System.Windows.Forms.Panel magicTopPanel;
        private System.Windows.Forms.Button btnMagicAdd;
        private System.Windows.Forms.Button btnMagicDelete;
        private System.Windows.Forms.Button btnMagicSave;
        private System.Windows.Forms.Button btnMagicRefresh;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.Button button10;
        private System.Windows.Forms.CheckBox checkBox5;
        private System.Windows.Forms.CheckBox checkBox6;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelContact;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelGroup;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelWebsite;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileMenu;
        private System.Windows.Forms.ToolStripMenuItem importMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exportMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.Windows.Forms.ToolStripMenuItem editMenu;
        private System.Windows.Forms.ToolStripMenuItem insertMonsterMenuItem;
        private System.Windows.Forms.ToolStripMenuItem insertSkillMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem duplicateMenuItem;
        private System.Windows.Forms.ToolStripMenuItem backupMenu;
        private System.Windows.Forms.ToolStripMenuItem backupMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restoreMenuItem;
        private System.Windows.Forms.ToolStripMenuItem manageBackupsMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem autoBackupMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsMenu;
        private System.Windows.Forms.ToolStripMenuItem specialAttributesMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mdbDriverMenuItem;
        private System.Windows.Forms.ToolStripMenuItem statusBarTestMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpMenu;
        private System.Windows.Forms.ToolStripMenuItem checkUpdateMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutMenuItem;
        private System.Windows.Forms.Button buttonTop;
        private System.Windows.Forms.Button buttonUp;
        private System.Windows.Forms.Button buttonDown;
        private System.Windows.Forms.Button buttonBottom;
    }
}
