/*
 * Shows a read-only lookup window that lists item special-attribute codes with their names and
 * descriptions, and filters the list by a search on the name column. The constructor builds the
 * controls first and then fills a DataTable and binds it to the grid. That order matters because
 * the data step sets widths and alignment on grid columns that exist only after binding. Typing in
 * the search box sets the table's DefaultView.RowFilter, which the bound grid follows. Two note
 * labels tell which item-database field holds the code for which item types.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    public class ItemSpecialAttributesForm : Form
    {
        private DataGridView dataGridView = null!;
        private Panel headerPanel = null!;
        private Label noteLabel1 = null!;
        private Label noteLabel2 = null!;
        private Panel searchPanel = null!;
        private TextBox textBoxSearch = null!;
        private Label labelSearch = null!;
        /// <summary>
        /// Stays null until LoadData runs, so the search handler checks it before it sets a filter.
        /// </summary>
        private DataTable dataTable = null!;

        public ItemSpecialAttributesForm()
        {
            // Controls must exist before LoadData, because LoadData binds to dataGridView and
            // indexes its columns.
            InitializeComponents();
            LoadData();
        }

        private void InitializeComponents()
        {
            this.Text = "物品特殊属性查询";
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(800, 600);
            this.Font = new Font("微软雅黑", 9F);

            // 搜索面板
            searchPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(15, 8, 15, 8),
                BackColor = Color.White
            };

            // The Location is not set here; the panel's Layout handler below places this label to
            // the left of the text box.
            labelSearch = new Label
            {
                Text = "搜索属性：",
                AutoSize = true,
                Font = new Font("微软雅黑", 9F),
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };

            textBoxSearch = new TextBox
            {
                Width = 250,
                Font = new Font("微软雅黑", 9F),
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            textBoxSearch.TextChanged += TextBoxSearch_TextChanged;

            // Keeps the search box pinned to the right edge on every layout pass, with the label 8
            // px to its left. For example, with a panel 970 px wide, the box goes to x = 970 - 250
            // - 15 = 705, and the label's right edge sits at 697. The label is drawn 3 px lower
            // than the box.
            searchPanel.Layout += (s, e) =>
            {
                textBoxSearch.Location = new Point(searchPanel.Width - textBoxSearch.Width - 15, 9);
                labelSearch.Location = new Point(textBoxSearch.Left - labelSearch.Width - 8, 12);
            };

            searchPanel.Controls.Add(labelSearch);
            searchPanel.Controls.Add(textBoxSearch);

            // 备注面板
            headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                Padding = new Padding(15, 10, 15, 10),
                BackColor = Color.FromArgb(245, 247, 250)
            };

            // The three notes use fixed positions at y = 12, 35 and 56, which fit inside the 80 px
            // header panel.
            noteLabel1 = new Label
            {
                Text = "武器 蜡烛 衣服 类型物品 使用物品数据库 AniCount 字段",
                Location = new Point(15, 12),
                AutoSize = true,
                Font = new Font("微软雅黑", 9F),
                ForeColor = Color.FromArgb(52, 73, 94)
            };

            // A local rather than a field, because nothing changes it after it is added to the
            // panel.
            var warningLabel = new Label
            {
                Text = "注: 如自身学习了流星火雨请不要佩带触发此技能首饰，否则拿下首饰原流星火雨戒指将被删除!",
                Location = new Point(15, 35),
                AutoSize = true,
                Font = new Font("微软雅黑", 8.5F),
                ForeColor = Color.FromArgb(231, 76, 60)
            };

            noteLabel2 = new Label
            {
                Text = "首饰 头盔 类型物品 使用物品数据库 Shape 字段",
                Location = new Point(15, 56),
                AutoSize = true,
                Font = new Font("微软雅黑", 9F),
                ForeColor = Color.FromArgb(52, 73, 94)
            };

            headerPanel.Controls.Add(noteLabel1);
            headerPanel.Controls.Add(warningLabel);
            headerPanel.Controls.Add(noteLabel2);

            // 数据表格
            dataGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                EnableHeadersVisualStyles = false,
                AllowUserToResizeRows = true,
                ColumnHeadersHeight = 30,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                Font = new Font("微软雅黑", 9F, FontStyle.Regular),
                ScrollBars = ScrollBars.Vertical,
                GridColor = Color.FromArgb(224, 224, 224),
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single
            };

            // Selection colors match the normal header colors, so clicking a header leaves it
            // looking unchanged.
            dataGridView.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = SystemColors.Control,
                ForeColor = Color.Black,
                Font = new Font("微软雅黑", 9F, FontStyle.Regular),
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                SelectionBackColor = SystemColors.Control,
                SelectionForeColor = Color.Black
            };

            // WrapMode True, together with AutoSizeRowsMode AllCells, lets long descriptions wrap
            // and makes their rows taller.
            dataGridView.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font("微软雅黑", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(64, 64, 64),
                BackColor = Color.White,
                SelectionBackColor = Color.FromArgb(0, 120, 215),
                SelectionForeColor = Color.White,
                WrapMode = DataGridViewTriState.True,
                Padding = new Padding(3, 2, 3, 2)
            };
            // 行高至少容纳一行带内边距的文字（Mono 不支持 AutoSizeRowsMode，行保持默认高度时文字画不出来）
            dataGridView.RowTemplate.Height = dataGridView.DefaultCellStyle.Font.Height + dataGridView.DefaultCellStyle.Padding.Vertical + 10;

            // Rows after the first alternate to a slightly grey background. Selection colors and
            // wrapping are repeated so that alternating rows look and behave like the others.
            dataGridView.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(250, 250, 250),
                SelectionBackColor = Color.FromArgb(0, 120, 215),
                SelectionForeColor = Color.White,
                WrapMode = DataGridViewTriState.True
            };

            // Docking is laid out in reverse order of adding, so headerPanel, added last, takes
            // the very top. searchPanel docks under it, and the Fill grid, added first, gets the
            // remaining space. Changing this order changes which panel appears on top.
            this.Controls.Add(dataGridView);
            this.Controls.Add(searchPanel);
            this.Controls.Add(headerPanel);
        }

        /// <summary>
        /// Filters only the 属性功能 name column. Codes and descriptions are not searched.
        /// </summary>
        private void TextBoxSearch_TextChanged(object? sender, EventArgs e)
        {
            if (dataTable == null) return;

            string searchText = textBoxSearch.Text.Trim();
            // Empty or whitespace-only input clears the filter, so every row shows again.
            if (string.IsNullOrEmpty(searchText))
            {
                dataTable.DefaultView.RowFilter = "";
            }
            else
            {
                // Single quotes are doubled so the text stays inside the string literal of the
                // filter expression. For example, the input 防'麻 becomes 属性功能 LIKE '%防''麻%'.
                string filter = $"属性功能 LIKE '%{searchText.Replace("'", "''")}%'";
                // If the expression parser rejects the pattern, for example because of characters
                // that LIKE treats specially, the filter is cleared and all rows show instead of
                // raising an error.
                try
                {
                    dataTable.DefaultView.RowFilter = filter;
                }
                catch
                {
                    dataTable.DefaultView.RowFilter = "";
                }
            }
        }

        /// <summary>
        /// Builds the full table in memory from fixed rows and binds it to the grid; nothing is
        /// read from outside this method.
        /// </summary>
        private void LoadData()
        {
            // Every column is a string. The code column must be a string because one row holds two
            // codes separated by a comma.
            dataTable = new DataTable();
            dataTable.Columns.Add("属性代码", typeof(string));
            dataTable.Columns.Add("属性功能", typeof(string));
            dataTable.Columns.Add("功能介绍", typeof(string));

            // 添加数据
            dataTable.Rows.Add("111", "隐身", "人物进入隐身状态，普通怪物看不到人物，破隐身的怪物可以看到人物");
            dataTable.Rows.Add("112", "传送", "人物可以使用命令在传送到指定座标上(@UserMove)");
            dataTable.Rows.Add("113", "麻痹", "人物物理攻击时可以将对方麻痹");
            dataTable.Rows.Add("114", "复活", "人物具备复活功能，人物在死亡时起作用，生效一次掉一个持久");
            dataTable.Rows.Add("115", "火焰", "");
            dataTable.Rows.Add("116", "治愈", "");
            // One row covers two codes, 117 and 170, so a search for either code value would not
            // match by number.
            dataTable.Rows.Add("117,170", "不掉物品", "人物死亡时不会掉任何物品，包括背包里的及身上戴的");
            dataTable.Rows.Add("118", "护身", "人物在被攻击时，先降MP，MP为0时才降HP");
            dataTable.Rows.Add("119", "超负载", "人物可以戴上超过自己负重的物品");
            dataTable.Rows.Add("120", "技巧", "人物在练技能时，得到双倍的练习点");
            dataTable.Rows.Add("121", "探测", "可以查找指定人物当前位置");
            dataTable.Rows.Add("122", "记忆戒指", "");
            dataTable.Rows.Add("124", "记忆手镯", "");
            dataTable.Rows.Add("125", "记忆头盔", "");
            dataTable.Rows.Add("126", "祈祷手镯", "");
            dataTable.Rows.Add("127", "祈祷项链", "");
            dataTable.Rows.Add("128", "祈祷戒指", "");
            dataTable.Rows.Add("129", "祈祷头盔", "");
            dataTable.Rows.Add("130", "神秘戒指", "");
            dataTable.Rows.Add("131", "神秘腰带", "");
            dataTable.Rows.Add("132", "神秘头盔", "");
            dataTable.Rows.Add("133", "魔血戒指", "");
            dataTable.Rows.Add("134", "魔血手镯", "");
            dataTable.Rows.Add("135", "魔血项链", "");
            dataTable.Rows.Add("136", "虹魔戒指", "");
            dataTable.Rows.Add("137", "虹魔手镯", "");
            dataTable.Rows.Add("138", "虹魔项链", "");
            dataTable.Rows.Add("139", "防麻", "防麻痹功能，可以使被攻击方的麻痹功能失效(不防怪物麻痹）");
            dataTable.Rows.Add("140", "无敌(未完全)", "");
            // The multiplier is durability divided by 10000. For example, durability 20000 gives
            // twice the experience, and 5000 gives half.
            dataTable.Rows.Add("141", "经验", "杀怪所得经验为指定倍数(倍数为持久除以10000)，如果物品持久太小，所得经验将比正常还低");
            dataTable.Rows.Add("142", "力量", "人物攻击力倍数(倍数为持久除以10000)，如果物品持久太小，所得攻击力将比正常还低");
            // Rows are shown in insertion order, not sorted by code. These variants, which ignore
            // low durability, follow 141 and 142 directly, and 201 comes before 200 below.
            dataTable.Rows.Add("182", "经验", "杀怪所得经验为指定倍数(倍数为持久除以10000)，不受物品持久太小影响");
            dataTable.Rows.Add("183", "力量", "人物攻击力倍数(倍数为持久除以10000)，不受物品持久太小影响");
            dataTable.Rows.Add("143", "防护身", "");
            dataTable.Rows.Add("144", "防复活", "");
            dataTable.Rows.Add("145", "行会召唤", "有传送装备 或者 权限>=6时，就可以行会传送");
            dataTable.Rows.Add("146", "防红绿毒", "穿戴此属性首饰可对红绿毒进行免疫");
            dataTable.Rows.Add("147", "防诱惑", "穿戴后自己诱惑的宝宝不会被他人诱惑");
            dataTable.Rows.Add("148", "防火墙", "可防止法师火墙，对火墙有绝对的免疫能力");
            dataTable.Rows.Add("150", "麻痹护身", "");
            dataTable.Rows.Add("151", "麻痹火球", "");
            dataTable.Rows.Add("152", "麻痹防御", "");
            dataTable.Rows.Add("153", "麻痹负载", "");
            dataTable.Rows.Add("154", "护身火焰", "");
            dataTable.Rows.Add("155", "护身防御", "");
            dataTable.Rows.Add("156", "护身负载", "");
            dataTable.Rows.Add("157", "传送麻痹", "");
            dataTable.Rows.Add("158", "传送护身", "");
            dataTable.Rows.Add("159", "传送探测", "");
            dataTable.Rows.Add("160", "传送复活", "");
            dataTable.Rows.Add("161", "复活麻痹", "");
            dataTable.Rows.Add("162", "护身复活", "");
            dataTable.Rows.Add("171", "不掉背包物品", "");
            dataTable.Rows.Add("172", "不掉身上装备", "");
            // Several descriptions end with equipment warnings like the one shown in red in the
            // header; they are plain text and do nothing in this form.
            dataTable.Rows.Add("201", "倚天辟地技能(武器)", "学习了倚天辟地技能请不要佩带触发此技能的武器，否则拿下武器原练习的技能将消失");
            dataTable.Rows.Add("200", "流星火雨技能(首饰)", "如果技能不增加技能经验，请修改数据库流星火雨job字段设置为1即可");
            dataTable.Rows.Add("202", "防御", "人物防御倍数(倍数为持久除以10000)，不受物品持久太小影响，限武器、蜡烛、衣服 类型物品数据库字段AniCount");
            dataTable.Rows.Add("203", "魔御", "人物魔御倍数(倍数为持久除以10000)，不受物品持久太小影响，限武器、蜡烛、衣服 类型物品数据库字段AniCount");
            dataTable.Rows.Add("204", "魔道麻痹", "适合道法的魔法攻击麻痹戒指，麻痹戒指在引擎-物品装备-特殊属性设置");
            dataTable.Rows.Add("205", "冰冻", "有一定几率将目标冰冻（物品装备-特殊属性设置几率）");
            dataTable.Rows.Add("206", "蜘蛛网", "一定几率让目标中蜘蛛网（物品装备-特殊属性设置几率）");
            dataTable.Rows.Add("207", "防冰冻", "NPC命令除外、可抵御所有外来冰冻伤害");
            dataTable.Rows.Add("208", "防蜘蛛网", "NPC命令除外、可抵御所有外来蜘蛛网伤害");
            dataTable.Rows.Add("209", "魔道麻痹+复活", "");

            // Binding auto-generates one grid column per table column, in the same order. The
            // index-based column settings that follow depend on this having happened.
            dataGridView.DataSource = dataTable;

            // 设置列宽
            dataGridView.Columns[0].FillWeight = 15;
            // In Fill mode the weights divide the width 15:20:65. For example, a 900 px grid gives
            // about 135, 180 and 585 px, so the description column gets the most room to wrap.
            dataGridView.Columns[1].FillWeight = 20;
            dataGridView.Columns[2].FillWeight = 65;

            // 设置列对齐
            dataGridView.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // The code column is centered, while the name and description columns are left-aligned
            // and vertically centered.
            dataGridView.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridView.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        }
    }
}
