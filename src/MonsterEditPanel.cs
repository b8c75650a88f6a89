/*
 * Builds a fixed-size panel with a title, a rich text box for a monster's details, and Save and
 * Reset buttons that are enabled only when the text changes while a row is attached through the
 * text box's Tag. The constructor lays out the controls. InitializeSelectionHandler must be called
 * afterwards to find the grid named "dataGridView2" in the parent form and hand the text box and
 * its container to a MonsterEditSelectionHandler. Save calls the text box's SaveInlineChanges
 * extension. Reset raises a "refresh_display" change that the selection handler answers by
 * reformatting the text.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 怪物编辑面板 - 独立的怪物数据编辑界面
    /// </summary>
    public class MonsterEditPanel : UserControl
    {
        // 主要控件
        private Form _parentForm;
        private Label _titleLabel;
        private Panel _editContainer; // 编辑容器
        private RichTextBox _editTextBox;
        private Panel _actionButtonsPanel; // 操作按钮区域
        private Button _saveButton; // 保存按钮
        private Button _resetButton; // 重置按钮
        
        // Handler类
        private MonsterEditSelectionHandler _selectionHandler;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MonsterEditPanel(Form parentForm)
        {
            // Stored because InitializeSelectionHandler later searches this form's control tree;
            // with a null form the grid is never found.
            _parentForm = parentForm;
            InitializeComponent();
            SetupLayout();
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            // 设置面板基本属性
            Size = new Size(380, 600);
            BackColor = Color.FromArgb(248, 248, 248);
            BorderStyle = BorderStyle.FixedSingle;

            ResumeLayout(false);
        }

        /// <summary>
        /// 设置布局
        /// </summary>
        private void SetupLayout()
        {
            SuspendLayout();

            // 主容器面板
            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                BackColor = Color.FromArgb(248, 248, 248)
            };

            _titleLabel = new Label
            {
                Text = "怪物编辑面板",
                Font = new Font("微软雅黑", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215),
                Dock = DockStyle.Top,
                Height = 35,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 0)
            };

            // 顶部间距
            var topSpacer = new Panel
            {
                Dock = DockStyle.Top,
                Height = 8,
                BackColor = Color.Transparent
            };

            // 编辑容器 - 始终显示
            const int actionButtonsHeight = 50;
            // The bottom padding equals the button strip height, so the text box that fills this
            // container stops above the strip docked at the bottom of mainPanel.
            _editContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 0, actionButtonsHeight), // 增加底部padding，为按钮区域留空间
                BackColor = Color.Transparent
            };

            // 编辑文本框
            _editTextBox = new RichTextBox
            {
                Multiline = true,
                WordWrap = true,
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9),
                ForeColor = Color.Black,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = "请选择怪物以查看其详细信息。",
                AcceptsTab = false  // 禁用Tab键输入，因为Tab被用于字段切换
            };

            _editContainer.Controls.Add(_editTextBox);
            // 编辑内容改变时启用保存和重置按钮
            _editTextBox.TextChanged += OnEditContentChanged;

            // 操作按钮区域
            _actionButtonsPanel = CreateActionButtonsPanel();
            _actionButtonsPanel.Dock = DockStyle.Bottom;
            _actionButtonsPanel.Height = actionButtonsHeight;
            // Docked controls are laid out in reverse order of addition. The title, added last,
            // takes the top edge and the spacer goes under it. The fill container takes what
            // remains. The button strip, added first, is placed last and overlaps the bottom of
            // the fill area, which is why the container reserves that height through its padding.
            mainPanel.Controls.Add(_actionButtonsPanel);

            // 添加所有控件
            mainPanel.Controls.Add(_editContainer);
            mainPanel.Controls.Add(topSpacer);
            mainPanel.Controls.Add(_titleLabel);

            Controls.Add(mainPanel);
            ResumeLayout();
        }

        /// <summary>
        /// 创建操作按钮区域
        /// </summary>
        private Panel CreateActionButtonsPanel()
        {
            // No size is set here; SetupLayout docks the strip to the bottom and sets its height.
            var buttonsPanel = new Panel
            {
                Padding = new Padding(4),
                BackColor = Color.FromArgb(240, 240, 240),
                BorderStyle = BorderStyle.None
            };

            // 保存按钮
            _saveButton = new Button
            {
                Text = "保存修改",
                Size = new Size(80, 28),
                Location = new Point(10, 10),
                Font = new Font("微软雅黑", 9),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false // 初始状态禁用
            };
            _saveButton.FlatAppearance.BorderSize = 0;
            _saveButton.Click += SaveButton_Click;

            // 重置按钮
            _resetButton = new Button
            {
                Text = "重置",
                Size = new Size(60, 28),
                Location = new Point(100, 10),
                Font = new Font("微软雅黑", 9),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false // 初始状态禁用
            };
            _resetButton.FlatAppearance.BorderSize = 0;
            _resetButton.Click += ResetButton_Click;

            // Both buttons sit at fixed pixel positions 10 px from the strip's top: save spans x
            // 10 to 90, and reset starts at x 100.
            buttonsPanel.Controls.AddRange(new Control[]
            {
                _saveButton, _resetButton
            });

            return buttonsPanel;
        }

        /// <summary>
        /// 初始化怪物选择处理器
        /// </summary>
        public void InitializeSelectionHandler()
        {
            try
            {
                // 查找怪物数据表格
                var monsterDataGridView = FindMonsterDataGridView();
                // Without the grid no handler is created, so selecting monsters leaves the text
                // box unchanged.
                if (monsterDataGridView == null)
                {
                    Console.WriteLine("未找到怪物数据表格，无法初始化怪物选择处理器");
                    return;
                }

                // 创建选择处理器
                _selectionHandler = new MonsterEditSelectionHandler();
                // The handler gets the panel's own text box and container, so it writes the
                // details straight into them and looks for the current-monster label inside the
                // container.
                _selectionHandler.BindMonsterSelectionEvents(
                    monsterDataGridView,
                    _editTextBox,
                    _editContainer);

            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化怪物编辑选择处理器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 查找怪物数据表格
        /// </summary>
        private DataGridView FindMonsterDataGridView()
        {
            try
            {
                // 在父窗体中查找名为"dataGridView2"的控件
                var control = FindControlRecursive<DataGridView>(_parentForm, "dataGridView2");
                return control;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"查找怪物数据表格失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 递归查找指定类型的控件
        /// </summary>
        private T FindControlRecursive<T>(Control parent, string name) where T : Control
        {
            if (parent == null) return null;

            // The parent is tested before its children, so the search is depth-first pre-order,
            // and a null or empty name matches any control of type T. Example: searching for
            // "dataGridView2", a grid named "dataGridView1" is skipped but its children are still
            // searched.
            if (parent is T && (string.IsNullOrEmpty(name) || parent.Name == name))
                return parent as T;

            foreach (Control child in parent.Controls)
            {
                var result = FindControlRecursive<T>(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// 编辑内容改变事件处理
        /// </summary>
        private void OnEditContentChanged(object sender, EventArgs e)
        {
            // A non-null Tag marks a loaded monster; while it is null, text changes leave the
            // buttons as they are.
            if (_editTextBox != null && _editTextBox.Tag != null)
            {
                // 启用保存和重置按钮
                _saveButton.Enabled = true;
                _resetButton.Enabled = true;
            }
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // A null Tag means no monster is loaded, so only a warning is shown and nothing is
                // saved.
                if (_editTextBox != null && _editTextBox.Tag != null)
                {
                    // 保存内联修改
                    _editTextBox.SaveInlineChanges();

                    // 禁用保存和重置按钮
                    _saveButton.Enabled = false;
                    _resetButton.Enabled = false;

                    MessageBox.Show("怪物数据已保存！", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("没有选择怪物或数据无效", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // On failure the buttons stay enabled, so the save can be tried again.
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 重置按钮点击事件
        /// </summary>
        private void ResetButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Reset needs the Tag to be a DataRow and a bound selection handler, because that
                // handler's OnDataChanged rebuilds the text from the Tag row on "refresh_display".
                // The buttons are disabled only after the trigger, since rewriting the text raises
                // TextChanged, which turns them back on while Tag is set.
                if (_editTextBox != null && _editTextBox.Tag != null && _editTextBox.Tag is DataRow && _selectionHandler != null)
                {
                    // 触发刷新显示，重新格式化当前数据行
                    InlineEditingExtension.TriggerDataChanged("refresh_display", "");

                    // 禁用保存和重置按钮
                    _saveButton.Enabled = false;
                    _resetButton.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"重置怪物编辑内容失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 清空怪物数据（当取消选中时调用）
        /// </summary>
        public void ClearMonsterData()
        {
            try
            {
                if (_editTextBox != null)
                {
                    // The text is replaced before Tag is cleared, so the TextChanged it raises
                    // still sees the old Tag and enables the buttons; the lines below turn them
                    // off again.
                    _editTextBox.Text = "请选择怪物以查看其详细信息。";
                    _editTextBox.Tag = null;
                }

                // 禁用保存和重置按钮
                _saveButton.Enabled = false;
                _resetButton.Enabled = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清空怪物编辑数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void DisposeSelectionHandler()
        {
            try
            {
                // The null-conditional call turns a repeated call, or a call before
                // InitializeSelectionHandler, into a no-op apart from the log line.
                _selectionHandler?.UnbindMonsterSelectionEvents();
                _selectionHandler = null;
                Console.WriteLine("怪物编辑选择处理器已释放");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"释放怪物编辑选择处理器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The handler is unbound only on managed disposal; base disposal runs whether
                    // or not that step threw.
                    DisposeSelectionHandler();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"释放怪物编辑面板资源失败: {ex.Message}");
                }
            }
            base.Dispose(disposing);
        }
    }
}
