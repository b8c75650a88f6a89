/*
 * Lets a user pick an item-wear condition code from a fixed grid and enter its parameters,
 * producing a Need string (the code) and a NeedLevel number that can pack two values. The
 * constructor stores the incoming strings and builds the controls. On Load, the stored Need
 * selects a grid row and the stored NeedLevel is unpacked into the inputs. Each row selection
 * rewrites Need and changes which inputs are shown; each input edit or profession choice repacks
 * NeedLevel and redraws a colored summary line. Two flags, _isInitializing and
 * _isUpdatingFromCalculation, stop those handlers from reacting while the code itself sets
 * controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    public class NeedConditionEditorForm : Form
    {
        /// <summary>
        /// Read-only RichTextBox rather than a Label so that separate runs of the summary can carry
        /// different colors.
        /// </summary>
        private RichTextBox labelSpecialCondition;
        private DataGridView dataGridViewConditions;
        private Label labelNeedValue;
        /// <summary>
        /// Read-only mirror of Need; OK copies its text, not the field, into _needValue.
        /// </summary>
        private TextBox textBoxNeedValue;
        private Label labelNeedLevelLabel;
        private TextBox textBoxNeedLevel;
        private Button buttonOK;
        private Button buttonCancel;
        /// <summary>
        /// Bottom-anchored panel holding the first input row and a second row that either input2 or
        /// the profession radios occupy.
        /// </summary>
        private Panel panelInputs;
        private Label labelInput1;
        private TextBox textBoxInput1;
        private Label labelInput2;
        private TextBox textBoxInput2;
        private Label labelProfession;
        private RadioButton radioWarrior;
        private RadioButton radioMage;
        private RadioButton radioTaoist;
        
        /// <summary>
        /// Need string being edited: the constructor argument at first, then the bare code text
        /// after each row click, then the Need box text on OK.
        /// </summary>
        private string _needValue;
        /// <summary>
        /// NeedLevel as decimal text; for composite codes it packs two values as high * 65536 +
        /// low, and it becomes "0" whenever the shown inputs don't parse.
        /// </summary>
        private string _needLevelValue;
        private bool _confirmed = false;
        /// <summary>
        /// Code that drives every switch in the form (which inputs show, how NeedLevel is packed,
        /// which summary sentence is built); parsed from Need on load and from the selected row
        /// afterwards.
        /// </summary>
        private int _currentConditionCode = 0;
        /// <summary>
        /// While true, the TextChanged and CheckedChanged handlers return at once, so clearing or
        /// filling inputs from code doesn't repack NeedLevel and overwrite the stored value.
        /// </summary>
        private bool _isUpdatingFromCalculation = false;

        /// <summary>
        /// Read by the caller after the dialog closes; Confirmed is true only when OK closed it.
        /// </summary>
        public string NeedValue => _needValue;
        public string NeedLevelValue => _needLevelValue;
        public bool Confirmed => _confirmed;

        // 标记是否正在初始化
        private bool _isInitializing = true;
        
        /// <summary>
        /// Null arguments become empty strings. Loading the stored values waits for the Load event,
        /// after the grid is filled; until then _isInitializing keeps SelectionChanged from
        /// replacing Need with a row's code while rows are added.
        /// </summary>
        public NeedConditionEditorForm(string currentValue, string needLevelValue = "")
        {
            _needValue = currentValue ?? "";
            _needLevelValue = needLevelValue ?? "";
            
            InitializeComponent();
            // Must follow InitializeComponent, which creates the grid this fills.
            InitializeConditionList();
            
            Load += (s, e) =>
            {
                LoadCurrentValue();
            };
        }
        
        /// <summary>
        /// Builds every control in code with fixed pixel positions, top to bottom: summary line,
        /// condition grid, input panel, read-only Need and NeedLevel boxes, then OK and Cancel.
        /// Inside the panel, input2 and the profession radios share y = 30; UpdateInputControls
        /// never shows both at once. The warrior radio starts checked, so a profession always
        /// counts as chosen.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            this.Text = "Need & NeedLevel 条件编辑器";
            this.Size = new Size(700, 785);
            this.MinimumSize = new Size(600, 750);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            
            // 特殊条件显示（顶部）
            labelSpecialCondition = new RichTextBox
            {
                Text = "特殊条件：请选择条件",
                Location = new Point(10, 10),
                Size = new Size(660, 30),
                Font = new Font("微软雅黑", 10, FontStyle.Regular),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = this.BackColor,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ScrollBars = RichTextBoxScrollBars.None,
                HideSelection = true
            };
            this.Controls.Add(labelSpecialCondition);
            
            // 条件列表（上部）
            dataGridViewConditions = new DataGridView
            {
                Location = new Point(10, 45),
                Size = new Size(660, 505),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("微软雅黑", 9, FontStyle.Regular),
                ScrollBars = ScrollBars.Vertical, // 只保留垂直滚动条
                AllowUserToResizeRows = false,
                RowTemplate = { Height = 22 },
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                GridColor = Color.FromArgb(224, 224, 224),
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("微软雅黑", 9, FontStyle.Regular),
                    BackColor = SystemColors.Control,
                    ForeColor = Color.Black,
                    SelectionBackColor = SystemColors.Control,
                    SelectionForeColor = Color.Black
                },
                EnableHeadersVisualStyles = false,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("微软雅黑", 9, FontStyle.Regular),
                    ForeColor = Color.FromArgb(64, 64, 64)
                }
            };
            
            dataGridViewConditions.Columns.Add(new DataGridViewTextBoxColumn 
            { 
                Name = "Code", 
                HeaderText = "条件", 
                Width = 60,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });
            dataGridViewConditions.Columns.Add(new DataGridViewTextBoxColumn 
            { 
                Name = "Description", 
                HeaderText = "说明",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill  // 第二列自动填充剩余空间
            });
            
            dataGridViewConditions.SelectionChanged += DataGridViewConditions_SelectionChanged;
            this.Controls.Add(dataGridViewConditions);
            
            // 输入区域（中部）
            panelInputs = new Panel
            {
                Location = new Point(10, 560),
                Size = new Size(660, 60),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            
            // 输入框1
            labelInput1 = new Label 
            { 
                Location = new Point(0, 0), 
                Size = new Size(200, 25),
                Font = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleRight,
                Visible = false
            };
            panelInputs.Controls.Add(labelInput1);
            
            textBoxInput1 = new TextBox 
            { 
                Location = new Point(205, 0), 
                Size = new Size(350, 25),
                Font = new Font("微软雅黑", 9),
                Visible = false
            };
            textBoxInput1.TextChanged += TextBoxInput_TextChanged;
            panelInputs.Controls.Add(textBoxInput1);
            
            // 输入框2
            labelInput2 = new Label 
            { 
                Location = new Point(0, 30), 
                Size = new Size(200, 25),
                Font = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleRight,
                Visible = false
            };
            panelInputs.Controls.Add(labelInput2);
            
            textBoxInput2 = new TextBox 
            { 
                Location = new Point(205, 30), 
                Size = new Size(350, 25),
                Font = new Font("微软雅黑", 9),
                Visible = false
            };
            textBoxInput2.TextChanged += TextBoxInput_TextChanged;
            panelInputs.Controls.Add(textBoxInput2);
            
            // 职业选择（条件10-13）
            labelProfession = new Label 
            { 
                Text = "职业：",
                Location = new Point(0, 30), 
                Size = new Size(200, 25),
                Font = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleRight,
                Visible = false
            };
            panelInputs.Controls.Add(labelProfession);
            
            radioWarrior = new RadioButton
            {
                Text = "战士",
                Location = new Point(205, 30),
                Size = new Size(80, 25),
                Font = new Font("微软雅黑", 9),
                Checked = true,
                Visible = false
            };
            radioWarrior.CheckedChanged += RadioProfession_CheckedChanged;
            panelInputs.Controls.Add(radioWarrior);
            
            radioMage = new RadioButton
            {
                Text = "法师",
                Location = new Point(295, 30),
                Size = new Size(80, 25),
                Font = new Font("微软雅黑", 9),
                Visible = false
            };
            radioMage.CheckedChanged += RadioProfession_CheckedChanged;
            panelInputs.Controls.Add(radioMage);
            
            radioTaoist = new RadioButton
            {
                Text = "道士",
                Location = new Point(385, 30),
                Size = new Size(80, 25),
                Font = new Font("微软雅黑", 9),
                Visible = false
            };
            radioTaoist.CheckedChanged += RadioProfession_CheckedChanged;
            panelInputs.Controls.Add(radioTaoist);
            
            this.Controls.Add(panelInputs);
            
            // Need值显示（靠近底部）
            labelNeedValue = new Label 
            { 
                Text = "Need：",
                Location = new Point(10, 620), 
                Size = new Size(200, 25),
                Font = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Left | AnchorStyles.Bottom
            };
            this.Controls.Add(labelNeedValue);
            
            textBoxNeedValue = new TextBox 
            { 
                Location = new Point(215, 620), 
                Size = new Size(350, 25),
                Font = new Font("微软雅黑", 9),
                ReadOnly = true,
                BackColor = SystemColors.Control,
                Anchor = AnchorStyles.Left | AnchorStyles.Bottom
            };
            this.Controls.Add(textBoxNeedValue);
            
            // NeedLevel值显示（靠近底部）
            labelNeedLevelLabel = new Label 
            { 
                Text = "NeedLevel：",
                Location = new Point(10, 650), 
                Size = new Size(200, 25),
                Font = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Left | AnchorStyles.Bottom
            };
            this.Controls.Add(labelNeedLevelLabel);
            
            textBoxNeedLevel = new TextBox 
            { 
                Location = new Point(215, 650), 
                Size = new Size(350, 25),
                Font = new Font("微软雅黑", 9),
                ReadOnly = true,
                BackColor = SystemColors.Control,
                Anchor = AnchorStyles.Left | AnchorStyles.Bottom
            };
            this.Controls.Add(textBoxNeedLevel);
            
            // 按钮区域（底部）
            buttonOK = new Button 
            { 
                Text = "确定", 
                Location = new Point(450, 685), 
                Size = new Size(100, 35),
                Font = new Font("微软雅黑", 9),
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            buttonOK.Click += ButtonOK_Click;
            this.Controls.Add(buttonOK);
            
            buttonCancel = new Button 
            { 
                Text = "取消", 
                Location = new Point(570, 685), 
                Size = new Size(100, 35),
                Font = new Font("微软雅黑", 9),
                DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            buttonCancel.Click += ButtonCancel_Click;
            this.Controls.Add(buttonCancel);
            
            this.AcceptButton = buttonOK;
            this.CancelButton = buttonCancel;
            
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Fills the grid with the fixed code table. Each row's Code cell is the text
        /// LoadCurrentValue compares with the extracted code and the text SelectionChanged parses
        /// into _currentConditionCode. Clearing first keeps rows from doubling if this runs again.
        /// </summary>
        private void InitializeConditionList()
        {
            dataGridViewConditions.Rows.Clear();
            
            // 基础条件（不需要计算）
            dataGridViewConditions.Rows.Add("0", "佩带需等级 X 级");
            dataGridViewConditions.Rows.Add("1", "佩带需 X 点攻击");
            dataGridViewConditions.Rows.Add("2", "佩带需 X 点魔法");
            dataGridViewConditions.Rows.Add("3", "佩带需 X 点道术");
            dataGridViewConditions.Rows.Add("4", "佩带需转生等级 X 转");
            dataGridViewConditions.Rows.Add("5", "佩带需 X 点声望");
            dataGridViewConditions.Rows.Add("6", "佩戴需要加入行会");
            dataGridViewConditions.Rows.Add("7", "佩带需成为沙巴克成员");
            dataGridViewConditions.Rows.Add("8", "佩带需成为会员");
            
            // 组合条件（需要计算）
            dataGridViewConditions.Rows.Add("10", "佩带需指定职业且指定等级（需计算字段）");
            dataGridViewConditions.Rows.Add("11", "佩带需指定职业及攻击（需计算字段）");
            dataGridViewConditions.Rows.Add("12", "佩带需指定职业且魔法（需计算字段）");
            dataGridViewConditions.Rows.Add("13", "佩带需指定职业且道术（需计算字段）");
            dataGridViewConditions.Rows.Add("40", "佩带需指定转生等级且指定等级（需计算字段）");
            dataGridViewConditions.Rows.Add("41", "佩带需指定转生等级且指定攻击（需计算字段）");
            dataGridViewConditions.Rows.Add("42", "佩带需指定转生等级且指定魔法（需计算字段）");
            dataGridViewConditions.Rows.Add("43", "佩带需指定转生等级且指定道术（需计算字段）");
            dataGridViewConditions.Rows.Add("44", "佩带需指定转生等级且指定声望（需计算字段）");
            dataGridViewConditions.Rows.Add("50", "佩带需指定等级且指定声望（需计算字段）");
            dataGridViewConditions.Rows.Add("51", "佩带需指定攻击且指定声望（需计算字段）");
            dataGridViewConditions.Rows.Add("52", "佩带需指定魔法且指定声望（需计算字段）");
            dataGridViewConditions.Rows.Add("53", "佩带需指定精神力且指定声望（需计算字段）");
            dataGridViewConditions.Rows.Add("60", "佩带需成为行会掌门");
            dataGridViewConditions.Rows.Add("70", "佩带需成为沙城城主");
            dataGridViewConditions.Rows.Add("81", "佩带需指定类型会员，且会员等级满足（需计算字段）");
            dataGridViewConditions.Rows.Add("82", "佩带需指定或大于类型会员，且会员等级满足，字段设置（需计算字段）");
            dataGridViewConditions.Rows.Add("101", "计时物品 X 分钟后消失");
        }
        
        /// <summary>
        /// Runs once on Load. Shows both stored strings, selects the row whose Code equals the
        /// leading digits of Need, then clears _isInitializing before building the inputs so later
        /// clicks are handled. The Need box keeps the full stored text, trailing characters
        /// included, until a row is clicked.
        /// </summary>
        private void LoadCurrentValue()
        {
            textBoxNeedValue.Text = _needValue;
            textBoxNeedLevel.Text = _needLevelValue;
            
            // 解析条件代码并选中
            if (!string.IsNullOrWhiteSpace(_needValue))
            {
                // 根据Need值选择对应的条件
                try
                {
                    string conditionCode = ExtractConditionCode(_needValue);
                    
                    // If no row has this code, nothing is selected, but the parsed number still
                    // drives the inputs and summary.
                    int.TryParse(conditionCode, out _currentConditionCode);
                    
                    // 在列表中选中对应的行
                    foreach (DataGridViewRow row in dataGridViewConditions.Rows)
                    {
                        if (row.Cells["Code"].Value?.ToString() == conditionCode)
                        {
                            // Selected while _isInitializing is still true, so SelectionChanged
                            // ignores it and Need is not cut down to the bare code.
                            row.Selected = true;
                            // Scrolls so the matched row is the first visible one.
                            dataGridViewConditions.FirstDisplayedScrollingRowIndex = row.Index;
                            break;
                        }
                    }
                    
                    _isInitializing = false;
                    UpdateInputControls();
                    UpdateSpecialConditionDisplay();
                }
                catch (Exception)
                {
                    // Even on failure the flag is cleared so grid clicks work, but the inputs and
                    // summary are not refreshed.
                    _isInitializing = false;
                }
            }
            else
            {
                // With no stored Need value, code 0 (the first row) is in effect, and its input is
                // shown; later clicks work normally.
                _isInitializing = false;
                UpdateInputControls();
                UpdateSpecialConditionDisplay();
            }
        }
        
        /// <summary>
        /// Returns the first one to three digits of the trimmed value, or "0" when it is blank or
        /// doesn't start with a digit. Examples: "101" gives "101", " 40x" gives "40", "1234" gives
        /// "123", "A5" gives "0".
        /// </summary>
        private string ExtractConditionCode(string needValue)
        {
            if (string.IsNullOrWhiteSpace(needValue))
                return "0";
            
            // 尝试匹配条件代码（1-3位数字）
            string value = needValue.Trim();
            if (char.IsDigit(value[0]))
            {
                int i = 0;
                while (i < value.Length && char.IsDigit(value[i]))
                {
                    i++;
                    // Stops at three digits, the length of the longest code in the grid (101).
                    if (i >= 3) break;
                }
                return value.Substring(0, i);
            }
            
            return "0";
        }
        
        /// <summary>
        /// Ignored until LoadCurrentValue finishes. On a user's pick, Need becomes just the code
        /// text; NeedLevel is left as it was, and UpdateInputControls decodes it using the new
        /// code's layout.
        /// </summary>
        private void DataGridViewConditions_SelectionChanged(object sender, EventArgs e)
        {
            if (_isInitializing) return;
            
            if (dataGridViewConditions.SelectedRows.Count > 0)
            {
                var selectedRow = dataGridViewConditions.SelectedRows[0];
                // A row whose Code cell is null counts as code 0.
                string code = selectedRow.Cells["Code"].Value?.ToString() ?? "0";
                int.TryParse(code, out int conditionCode);
                _currentConditionCode = conditionCode;
                
                // Need值直接使用条件代码
                textBoxNeedValue.Text = code;
                _needValue = code;
                
                UpdateInputControls();
                UpdateSpecialConditionDisplay();
            }
        }
        
        /// <summary>
        /// Hides and clears every input, resets the profession to warrior, then shows the label and
        /// box set for the current code; codes 6, 7, 8, 60 and 70 show none. The flag is raised
        /// during the reset so that Clear and Checked don't call CalculateNeedLevel and zero
        /// NeedLevel. Afterwards a stored non-zero NeedLevel is unpacked back into the inputs.
        /// </summary>
        private void UpdateInputControls()
        {
            // 重置所有控件
            _isUpdatingFromCalculation = true;
            
            labelInput1.Visible = false;
            textBoxInput1.Visible = false;
            labelInput2.Visible = false;
            textBoxInput2.Visible = false;
            labelProfession.Visible = false;
            radioWarrior.Visible = false;
            radioMage.Visible = false;
            radioTaoist.Visible = false;
            textBoxInput1.Clear();
            textBoxInput2.Clear();
            // Resets the profession as well, so a code without a stored NeedLevel starts from
            // warrior.
            radioWarrior.Checked = true;
            
            // 根据条件类型显示对应的输入控件
            switch (_currentConditionCode)
            {
                case 0: // 人物等级
                    labelInput1.Text = "人物等级等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                case 1: // 人物攻击
                    labelInput1.Text = "人物攻击等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                case 2: // 人物魔法
                    labelInput1.Text = "人物魔法等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                case 3: // 人物道术
                    labelInput1.Text = "人物道术等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                case 4: // 转生等级
                    labelInput1.Text = "人物转生等级等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                case 5: // 声望
                    labelInput1.Text = "人物声望等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                // For codes 10-13, the profession radios take the second-row slot that input2 uses
                // for other codes.
                case 10: // 职业+等级
                    labelInput1.Text = "人物等级等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelProfession.Visible = true;
                    radioWarrior.Visible = true;
                    radioMage.Visible = true;
                    radioTaoist.Visible = true;
                    break;
                case 11: // 职业+攻击
                     labelInput1.Text = "人物攻击等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelProfession.Visible = true;
                    radioWarrior.Visible = true;
                    radioMage.Visible = true;
                    radioTaoist.Visible = true;
                    break;
                case 12: // 职业+魔法
                     labelInput1.Text = "人物魔法等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelProfession.Visible = true;
                    radioWarrior.Visible = true;
                    radioMage.Visible = true;
                    radioTaoist.Visible = true;
                    break;
                case 13: // 职业+道术
                     labelInput1.Text = "人物道术等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelProfession.Visible = true;
                    radioWarrior.Visible = true;
                    radioMage.Visible = true;
                    radioTaoist.Visible = true;
                    break;
                case 40: // 转生+等级
                    labelInput1.Text = "人物等级等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物转生等级：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 41: // 转生+攻击
                    labelInput1.Text = "人物攻击等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物转生等级：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 42: // 转生+魔法
                     labelInput1.Text = "人物魔法等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物转生等级：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 43: // 转生+道术
                     labelInput1.Text = "人物道术等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物转生等级：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 44: // 转生+声望
                     labelInput1.Text = "人物声望等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物转生等级：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 50: // 等级+声望
                    labelInput1.Text = "人物等级等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物声望等于或大于：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 51: // 攻击+声望
                    labelInput1.Text = "人物攻击等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物声望等于或大于：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 52: // 魔法+声望
                     labelInput1.Text = "人物魔法等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物声望等于或大于：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 53: // 道术+声望
                     labelInput1.Text = "人物道术等于或大于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "人物声望等于或大于：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                // Codes 81 and 82 take the same two inputs and share every path in this form.
                case 81: // 会员类型+等级
                case 82:
                    labelInput1.Text = "人物会员类型等于：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    labelInput2.Text = "会员等级大于等于：";
                    labelInput2.Visible = true;
                    textBoxInput2.Visible = true;
                    break;
                case 101: // 计时物品 X 分钟后消失
                    labelInput1.Text = "物品持续分钟数：";
                    labelInput1.Visible = true;
                    textBoxInput1.Visible = true;
                    break;
                // 其他条件不需要输入
            }
            
            // Lowered before ParseNeedLevel, which raises and lowers the flag itself.
            _isUpdatingFromCalculation = false;
            
            // 如果有NeedLevel值，尝试解析并显示
            if (!string.IsNullOrWhiteSpace(_needLevelValue) && _needLevelValue != "0")
            {
                ParseNeedLevel();
            }
        }
        
        /// <summary>
        /// True for code 4 and the composite codes 10-13, 40-44, 50-53 and 81-82; false for 0-3, 5,
        /// 101 and every other code.
        /// </summary>
        private bool IsConditionNeedCalculation(int conditionCode)
        {
            switch (conditionCode)
            {
                case 4:
                case 10: case 11: case 12: case 13:
                case 40: case 41: case 42: case 43: case 44:
                case 50: case 51: case 52: case 53:
                case 81: case 82:
                    return true;
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// An edit to either input box repacks NeedLevel, unless the change came from code.
        /// </summary>
        private void TextBoxInput_TextChanged(object sender, EventArgs e)
        {
            if (_isUpdatingFromCalculation) return;
            CalculateNeedLevel();
        }
        
        /// <summary>
        /// CheckedChanged fires both for the button losing the check and for the one gaining it;
        /// acting only on the checked one runs the calculation once per choice.
        /// </summary>
        private void RadioProfession_CheckedChanged(object sender, EventArgs e)
        {
            if (_isUpdatingFromCalculation) return;
            if (((RadioButton)sender).Checked)
            {
                CalculateNeedLevel();
            }
        }
        
        /// <summary>
        /// Builds NeedLevel from the visible inputs for the current code, then writes it to the
        /// field, the read-only box and the summary.
        /// </summary>
        private void CalculateNeedLevel()
        {
            // A failed parse, or a code with no case below (6-8, 60, 70), stores NeedLevel as "0".
            long needLevel = 0;
            
            try
            {
                switch (_currentConditionCode)
                {
                    case 0: // 等级
                    case 1: // 攻击
                    case 2: // 魔法
                    case 3: // 道术
                    case 5: // 声望
                    case 101: // 计时物品分钟数
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val1))
                        {
                            needLevel = val1;
                        }
                        break;
                        
                    // Code 4 stores the typed value unpacked, the same way codes 0-3 and 5 do.
                    case 4: // 转生
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val4))
                        {
                            needLevel = val4;
                        }
                        break;
                        
                    case 10: // 职业+等级
                    case 11: // 职业+攻击
                    case 12: // 职业+魔法
                    case 13: // 职业+道术
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val10))
                        {
                            int profession = radioWarrior.Checked ? 0 : (radioMage.Checked ? 1 : 2);
                            // Value in the high part, profession 0/1/2 in the low part. Example:
                            // level 35 with mage gives 35 * 65536 + 1 = 2293761.
                            needLevel = val10 * 65536 + profession;
                        }
                        break;
                        
                    case 40: // 转生+等级
                    case 41: // 转生+攻击
                    case 42: // 转生+魔法
                    case 43: // 转生+道术
                    case 44: // 转生+声望
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val40) &&
                            long.TryParse(textBoxInput2.Text.Trim(), out long val41))
                        {
                            // Input1 goes in the high part and input2 in the low part: 80 and 2
                            // give 80 * 65536 + 2 = 5242882. If either box fails to parse,
                            // NeedLevel becomes 0.
                            needLevel = val40 * 65536 + val41;
                        }
                        break;
                        
                    case 50: // 等级+声望
                    case 51: // 攻击+声望
                    case 52: // 魔法+声望
                    case 53: // 道术+声望
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val50) &&
                            long.TryParse(textBoxInput2.Text.Trim(), out long val51))
                        {
                            // Same packing, with input2 as the low part.
                            needLevel = val50 * 65536 + val51;
                        }
                        break;
                        
                    case 81: // 会员类型+等级
                    case 82: // 会员类型+等级（指定或大于）
                        if (long.TryParse(textBoxInput1.Text.Trim(), out long val81) &&
                            long.TryParse(textBoxInput2.Text.Trim(), out long val82))
                        {
                            // Member type in the high part, member level in the low part: type 3
                            // and level 5 give 3 * 65536 + 5 = 196613.
                            needLevel = val81 * 65536 + val82;
                        }
                        break;
                }
                
                // The box is set before the summary redraw, which reads NeedLevel from
                // textBoxNeedLevel rather than from the field.
                _needLevelValue = needLevel.ToString();
                textBoxNeedLevel.Text = _needLevelValue;
                
                // 更新特殊条件显示
                UpdateSpecialConditionDisplay();
            }
            catch (Exception)
            {
                // 解析失败时不做处理
            }
        }
        
        /// <summary>
        /// Reverse of CalculateNeedLevel for the current code. Single-value codes show the number
        /// unchanged; two-value codes split it into quotient and remainder by 65536. Text that
        /// isn't a whole number leaves the inputs untouched. The flag keeps these writes to the
        /// boxes and radios from repacking.
        /// </summary>
        private void ParseNeedLevel()
        {
            if (!long.TryParse(_needLevelValue, out long needLevel)) return;
            
            _isUpdatingFromCalculation = true;
            
            try
            {
                switch (_currentConditionCode)
                {
                    case 0: // 等级
                    case 1: // 攻击
                    case 2: // 魔法
                    case 3: // 道术
                    case 4: // 转生
                    case 5: // 声望
                    case 101: // 计时物品分钟数
                        textBoxInput1.Text = needLevel.ToString();
                        break;
                        
                    case 10: // 职业+等级
                    case 11: // 职业+攻击
                    case 12: // 职业+魔法
                    case 13: // 职业+道术
                        {
                            long level = needLevel / 65536;
                            // Example: 2293761 splits into 35 and 1, which shows level 35 with
                            // mage. Remainders 0, 1 and 2 choose warrior, mage and taoist; any
                            // other remainder falls back to warrior.
                            int profession = (int)(needLevel % 65536);
                            textBoxInput1.Text = level.ToString();
                            if (profession == 0) radioWarrior.Checked = true;
                            else if (profession == 1) radioMage.Checked = true;
                            else if (profession == 2) radioTaoist.Checked = true;
                            else radioWarrior.Checked = true; // 默认战士
                        }
                        break;
                        
                    case 40: // 转生+等级
                    case 41: // 转生+攻击
                    case 42: // 转生+魔法
                    case 43: // 转生+道术
                    case 44: // 转生+声望
                        {
                            // High part fills input1 and low part input2, matching the packing:
                            // 5242882 gives 80 and 2.
                            long rebirth = needLevel / 65536;
                            long level = needLevel % 65536;
                            textBoxInput1.Text = rebirth.ToString();
                            textBoxInput2.Text = level.ToString();
                        }
                        break;
                        
                    case 50: // 等级+声望
                    case 51: // 攻击+声望
                    case 52: // 魔法+声望
                    case 53: // 道术+声望
                    case 81: // 会员类型+等级
                    case 82: // 会员类型+等级（指定或大于）
                        {
                            long high = needLevel / 65536;
                            long low = needLevel % 65536;
                            textBoxInput1.Text = high.ToString();
                            textBoxInput2.Text = low.ToString();
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // 忽略解析错误
            }
            finally
            {
                // Reset in finally so that an exception can't leave the input handlers blocked.
                _isUpdatingFromCalculation = false;
            }
        }
        
        /// <summary>
        /// Redraws the summary line: reads NeedLevel from its box (0 if blank or not a number),
        /// adds the prefix, then adds the code's sentence split into colored runs.
        /// </summary>
        private void UpdateSpecialConditionDisplay()
        {
            labelSpecialCondition.Clear();
            
            long needLevel = 0;
            if (!string.IsNullOrWhiteSpace(textBoxNeedLevel.Text))
            {
                long.TryParse(textBoxNeedLevel.Text.Trim(), out needLevel);
            }
            
            // 添加前缀（黑色）
            labelSpecialCondition.AppendText("特殊条件：");
            
            // 获取文本并找出需要着色的部分
            string text = GetSpecialConditionText(_currentConditionCode, needLevel);
            
            // 解析文本并分别着色数字、其他文字和职业名称
            AppendColoredTextWithNumbers(text);
        }
        
        /// <summary>
        /// Appends at the end and colors only that span, then leaves an empty selection at the end
        /// so the new text isn't left selected and the next append starts after it.
        /// </summary>
        private void AppendColoredText(string text, Color color)
        {
            int start = labelSpecialCondition.TextLength;
            labelSpecialCondition.AppendText(text);
            labelSpecialCondition.Select(start, text.Length);
            labelSpecialCondition.SelectionColor = color;
            labelSpecialCondition.Select(labelSpecialCondition.TextLength, 0); // 取消选择
        }
        
        /// <summary>
        /// Walks the text once and emits job names in orange, runs of digits in red and every other
        /// run in blue. A job name is checked before each run and also ends a run, so it is never
        /// absorbed into surrounding text. Example: "佩带需 法师 职业且等级 35" gives "佩带需 " blue, "法师"
        /// orange, " 职业且等级 " blue, "35" red.
        /// </summary>
        private void AppendColoredTextWithNumbers(string text)
        {
            // 颜色定义
            Color arabicColor = Color.Red;  // 阿拉伯数字红色
            Color textColor = Color.FromArgb(18, 44, 252);  // 其他文字蓝色
            Color jobColor = Color.FromArgb(255, 102, 0);  // 职业名称橙色
            
            // 定义职业名称数组
            string[] jobs = { "战士", "法师", "道士" };
            
            int i = 0;
            while (i < text.Length)
            {
                // 先检查是否是职业名称（优先级最高）
                bool isJob = false;
                foreach (string job in jobs)
                {
                    if (i + job.Length <= text.Length && text.Substring(i, job.Length) == job)
                    {
                        AppendColoredText(job, jobColor);
                        i += job.Length;
                        isJob = true;
                        break;
                    }
                }
                
                if (isJob) continue;
                
                // 检查数字类型
                string content = "";
                // The first character always matches the run type and isn't a job start, so the
                // inner loop consumes at least one character and the outer loop always advances.
                bool isArabicDigit = char.IsDigit(text[i]);
                
                while (i < text.Length)
                {
                    char currentChar = text[i];
                    
                    // 判断当前字符类型
                    bool currentIsDigit = char.IsDigit(currentChar);
                    
                    // 如果类型改变，结束当前分组
                    if (currentIsDigit != isArabicDigit)
                        break;
                    
                    // 检查是否是职业名称的开始（不能包含在分组中）
                    bool isJobStart = false;
                    foreach (string job in jobs)
                    {
                        if (i + job.Length <= text.Length && text.Substring(i, job.Length) == job)
                        {
                            isJobStart = true;
                            break;
                        }
                    }
                    
                    if (isJobStart)
                        break;
                    
                    content += currentChar;
                    i++;
                }
                
                // 着色当前分组
                if (content.Length > 0)
                {
                    Color color = isArabicDigit ? arabicColor : textColor;
                    AppendColoredText(content, color);
                }
            }
        }
        
        /// <summary>
        /// Summary sentence for a code; any code without a case gives "未知条件". Composite codes go to
        /// helpers that prefer the live inputs over needLevel.
        /// </summary>
        private string GetSpecialConditionText(int code, long needLevel)
        {
            switch (code)
            {
                case 0: // 佩带需等级 X 级
                    return $"佩带需等级 {needLevel} 级";
                case 1: // 佩带需 X 点攻击
                    return $"佩带需 {needLevel} 点攻击";
                case 2: // 佩带需 X 点魔法
                    return $"佩带需 {needLevel} 点魔法";
                case 3: // 佩带需 X 点道术
                    return $"佩带需 {needLevel} 点道术";
                case 4: // 佩带需转生等级 X 转
                    return $"佩带需转生等级 {needLevel} 转";
                case 5: // 佩带需 X 点声望
                    return $"佩带需 {needLevel} 点声望";
                case 6: // 佩戴需要加入行会
                    return "佩戴需要加入行会";
                case 7: // 佩带需成为沙巴克成员
                    return "佩带需成为沙巴克成员";
                case 8: // 会员
                    return "佩带需成为会员";
                case 10: // 佩带需指定职业且指定等级
                    return GetJobLevelText(needLevel, "等级");
                case 11: // 佩带需指定职业及攻击
                    return GetJobLevelText(needLevel, "攻击");
                case 12: // 佩带需指定职业且魔法
                    return GetJobLevelText(needLevel, "魔法");
                case 13: // 佩带需指定职业且道术
                    return GetJobLevelText(needLevel, "道术");
                case 40: // 佩带需指定转生等级且指定等级
                    return GetRebirthLevelText(needLevel, "等级");
                case 41: // 佩带需指定转生等级且指定攻击
                    return GetRebirthLevelText(needLevel, "攻击");
                case 42: // 佩带需指定转生等级且指定魔法
                    return GetRebirthLevelText(needLevel, "魔法");
                case 43: // 佩带需指定转生等级且指定道术
                    return GetRebirthLevelText(needLevel, "道术");
                case 44: // 佩带需指定转生等级且指定声望
                    return GetRebirthLevelText(needLevel, "声望");
                case 50: // 佩带需指定等级且指定声望
                    return GetLevelPrestigeText(needLevel, "等级");
                case 51: // 佩带需指定攻击且指定声望
                    return GetLevelPrestigeText(needLevel, "攻击");
                case 52: // 佩带需指定魔法且指定声望
                    return GetLevelPrestigeText(needLevel, "魔法");
                case 53: // 佩带需指定精神力且指定声望
                    return GetLevelPrestigeText(needLevel, "精神力");
                case 60: // 佩带需成为行会掌门
                    return "佩带需成为行会掌门";
                case 70: // 佩带需成为沙城城主
                    return "佩带需成为沙城城主";
                case 81: // 会员类型+等级
                case 82:
                    return GetMemberTypeText(needLevel);
                case 101: // 限时物品，道具持续 X 分钟后消失
                    return $"计时物品 {needLevel} 分钟后消失";
                default:
                    return "未知条件";
            }
        }
        
        /// <summary>
        /// Level comes from input1 when it has text (0 if that text doesn't parse), otherwise from
        /// the high part of needLevel; the profession always comes from the radios. A level of 0
        /// drops the number from the sentence.
        /// </summary>
        private string GetJobLevelText(long needLevel, string attrName)
        {
            long level = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput1.Text))
            {
                long.TryParse(textBoxInput1.Text.Trim(), out level);
            }
            else
            {
                level = needLevel / 65536;
            }
            
            string profession = "战士";
            if (radioWarrior.Checked) profession = "战士";
            else if (radioMage.Checked) profession = "法师";
            else if (radioTaoist.Checked) profession = "道士";
            
            if (level == 0)
                return "佩带需 " + profession + " 职业且" + attrName;
            return $"佩带需 {profession} 职业且{attrName} {level}";
        }
        
        /// <summary>
        /// Level comes from input1 or the high part, rebirth from input2 or the low part. Input2 is
        /// parsed as int, so text outside the int range counts as 0. The numbers are left out only
        /// when both are 0.
        /// </summary>
        private string GetRebirthLevelText(long needLevel, string attrName)
        {
            long level = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput1.Text))
            {
                long.TryParse(textBoxInput1.Text.Trim(), out level);
            }
            else
            {
                level = needLevel / 65536;
            }
            
            int rebirth = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput2.Text))
            {
                int.TryParse(textBoxInput2.Text.Trim(), out rebirth);
            }
            else
            {
                rebirth = (int)(needLevel % 65536);
            }
            
            if (level == 0 && rebirth == 0)
                return "佩带需指定转生等级且" + attrName;
            return $"佩带需 {rebirth} 转且{attrName} {level}";
        }
        
        /// <summary>
        /// Same pattern, with prestige from input2 or the low part as the second value.
        /// </summary>
        private string GetLevelPrestigeText(long needLevel, string attrName)
        {
            long level = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput1.Text))
            {
                long.TryParse(textBoxInput1.Text.Trim(), out level);
            }
            else
            {
                level = needLevel / 65536;
            }
            
            int prestige = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput2.Text))
            {
                int.TryParse(textBoxInput2.Text.Trim(), out prestige);
            }
            else
            {
                prestige = (int)(needLevel % 65536);
            }
            
            if (level == 0 && prestige == 0)
                return "佩带需" + attrName + "且声望";
            return $"佩带需{attrName} {level} 且声望 {prestige}";
        }
        
        /// <summary>
        /// Member type comes from input1 or the high part, member level from input2 or the low
        /// part; the generic sentence is used when both are 0.
        /// </summary>
        private string GetMemberTypeText(long needLevel)
        {
            long memberType = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput1.Text))
            {
                long.TryParse(textBoxInput1.Text.Trim(), out memberType);
            }
            else
            {
                memberType = needLevel / 65536;
            }
            
            int memberLevel = 0;
            if (!string.IsNullOrWhiteSpace(textBoxInput2.Text))
            {
                int.TryParse(textBoxInput2.Text.Trim(), out memberLevel);
            }
            else
            {
                memberLevel = (int)(needLevel % 65536);
            }
            
            if (memberType == 0 && memberLevel == 0)
                return "佩带需指定会员类型且会员等级";
            return $"佩带需会员类型 {memberType} 且会员等级 {memberLevel}";
        }
        
        /// <summary>
        /// Copies both boxes into the fields behind NeedValue and NeedLevelValue and sets
        /// Confirmed. The button's DialogResult is OK, and AcceptButton lets Enter do the same.
        /// </summary>
        private void ButtonOK_Click(object sender, EventArgs e)
        {
            // Need值直接使用条件数字（textBoxNeedValue.Text）
            _needValue = textBoxNeedValue.Text;
            _needLevelValue = textBoxNeedLevel.Text;
            _confirmed = true;
            Close();
        }
        
        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            // The fields are not restored here, so NeedValue and NeedLevelValue may already hold
            // values set by row clicks or input edits; only Confirmed marks the cancel.
            _confirmed = false;
            Close();
        }
    }
}
