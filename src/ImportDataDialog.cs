/*
 * Presents a dialog where the user pastes, loads or drops CSV/TXT text, picks a target table and
 * starts an import. Text reaches the editor by typing, through the browse button or by a drop, and
 * both file routes go through LoadFileToEditArea. The caller must call SetAvailableTables after
 * construction, because that is where the table radio buttons are built. The Import button only
 * enables once the editor holds non-blank text and a radio is checked. On click, settings read
 * from the controls go by reflection to a private static PerformImport on ImportExportManager,
 * Form1 is refreshed the same way, and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 导入数据对话框
    /// </summary>
    public class ImportDataDialog : Form
    {
        /// <summary>
        /// Multiline editor whose text becomes ImportSettings.DataContent; its TextChanged drives
        /// the Import button's enabled state.
        /// </summary>
        private TextBox dataEditTextBox;
        /// <summary>
        /// Its Checked value is copied into ImportSettings.ClearTable when the import starts.
        /// </summary>
        private CheckBox clearTableCheckBox;
        private Button clearTextButton;
        /// <summary>
        /// Path text box; it is filled by browsing, dropping or SetDefaultPath, and read by
        /// OkButton_Click and GetImportSettings.
        /// </summary>
        private TextBox pathInput;
        /// <summary>
        /// Browse button that sits inside the bordered input panel and is repositioned on every
        /// resize of that panel.
        /// </summary>
        private Button pathButton;
        /// <summary>
        /// Import button; UpdateImportButtonState toggles it, and PerformImport disables it for the
        /// duration of a run.
        /// </summary>
        private Button okButton;
        
        // 可用表列表
        private List<string> availableTables = new List<string>();
        
        // 表名映射
        private Dictionary<string, string> tableNameMapping = new Dictionary<string, string>
        {
            { "StdItems", "物品数据库" },
            { "Monster", "怪物数据库" },
            { "Magic", "技能数据库" }
        };
        
        // 表选择单选按钮
        private List<RadioButton> tableRadios = new List<RadioButton>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public ImportDataDialog()
        {
            // Builds all controls first, so the DPI manager can scale a finished tree; the table
            // radios do not exist yet and come only from SetAvailableTables.
            InitializeComponent();
            // 应用 DPI 缩放
            DialogDpiManager.ApplyDpiScaling(this);
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "导入数据";
            this.Size = GetScaledDialogSize(1200, 800);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // 创建主布局 - 上下结构
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(15)
            };

            // 上部：文本编辑区（整个顶部）
            CreateDataEditTextBox();
            mainLayout.Controls.Add(dataEditTextBox, 0, 0);

            // 目标表选择
            var targetTablePanel = CreateTargetTablePanel();
            mainLayout.Controls.Add(targetTablePanel, 0, 1);

            // 路径面板
            var pathPanel = CreatePathPanel();
            mainLayout.Controls.Add(pathPanel, 0, 2);

            CreateButtonPanel();

            // 按钮面板 - 水平排列
            var buttonPanel = new Panel { Height = 60, Dock = DockStyle.Fill };
            var buttonSubPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Right,
                AutoSize = true,
                Padding = new Padding(5, 15, 15, 10),
                WrapContents = false
            };
            
            CreateDataOptionsGroup();  // 这会初始化 clearTextButton
            buttonSubPanel.Controls.Add(clearTextButton);
            buttonSubPanel.Controls.Add(okButton);
            
            buttonPanel.Controls.Add(buttonSubPanel);
            mainLayout.Controls.Add(buttonPanel, 0, 3);

            this.Controls.Add(mainLayout);

            // 设置行比例 - 文本编辑区占75%
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 75));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        }

        /// <summary>
        /// 获取缩放后的对话框尺寸
        /// </summary>
        private Size GetScaledDialogSize(int baseWidth, int baseHeight)
        {
            // Picks a size step from the DPI factor and clamps it to 500–1400 by 400–900. For
            // example, factor 1.25 gives 1.05 and 1260×840; factor 0.7 gives 0.85 and 1020×680.
            try
            {
                // Called from InitializeComponent, so this reads the factor before ApplyDpiScaling
                // has run in the constructor.
                float scaleFactor = DialogDpiManager.GetCurrentDpiScaleFactor(this);
                float sizeMultiplier = 1.0f;
                
                if (scaleFactor <= 0.7f)
                    sizeMultiplier = 0.85f;
                else if (scaleFactor <= 0.85f)
                    sizeMultiplier = 0.9f;
                else if (scaleFactor <= 1.1f)
                    sizeMultiplier = 1.0f;
                else
                    sizeMultiplier = 1.05f;
                
                int newWidth = (int)(baseWidth * sizeMultiplier);
                int newHeight = (int)(baseHeight * sizeMultiplier);
                
                // 确保尺寸不会过小或过大
                newWidth = Math.Max(500, Math.Min(1400, newWidth));
                // With the default 1200×800 base, no step reaches the clamps; they only matter for
                // other base sizes.
                newHeight = Math.Max(400, Math.Min(900, newHeight));
                
                return new Size(newWidth, newHeight);
            }
            catch
            {
                // The fallback returns the unclamped base size, so a failure in the DPI lookup
                // yields exactly 1200×800 here.
                return new Size(baseWidth, baseHeight);
            }
        }

        /// <summary>
        /// 创建数据编辑文本框
        /// </summary>
        private void CreateDataEditTextBox()
        {
            // Text is set inside the initializer, before TextChanged is hooked, so creation raises
            // no button-state update.
            dataEditTextBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                AllowDrop = true,
                Text = string.Empty  // 初始为空
            };
            
            // 绑定文本变化事件，以便实时更新导入按钮状态
            dataEditTextBox.TextChanged += DataEditTextBox_TextChanged;
            
            // 启用拖拽支持
            dataEditTextBox.DragEnter += DataEditTextBox_DragEnter;
            // DragEnter decides whether a drop is allowed at all; DragDrop then loads the first
            // .txt/.csv file.
            dataEditTextBox.DragDrop += DataEditTextBox_DragDrop;
        }

        /// <summary>
        /// 数据编辑框文本变化事件处理
        /// </summary>
        private void DataEditTextBox_TextChanged(object? sender, EventArgs e)
        {
            // During construction okButton may still be null; UpdateImportButtonState checks for
            // that, so early text changes are harmless.
            UpdateImportButtonState();
        }
        
        /// <summary>
        /// 目标表选择面板（单选框方式）
        /// </summary>
        private Panel CreateTargetTablePanel()
        {
            // This panel's child order matters: UpdateTableRadios reaches the flow panel as
            // Controls[0], so tableRowPanel must be added before the checkbox.
            var targetTablePanel = new Panel { Height = 40, Dock = DockStyle.Fill, Margin = new Padding(5) };
            
            // 目标表选择行（包含标签和清空复选框）
            var tableRowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Height = 40
            };
            
            // The label must stay at index 0 of the flow panel; UpdateTableRadios saves it from
            // there before clearing and re-adds it.
            var tableLabel = new Label { Text = "目标表：", AutoSize = true, Margin = new Padding(0, 8, 10, 0) };
            tableRowPanel.Controls.Add(tableLabel);
            
            // Docked right in the same panel as the left-docked radio row, so the checkbox stays
            // at the far edge whatever the number of tables.
            clearTableCheckBox = new CheckBox
            {
                Text = "导入前清空表数据",
                AutoSize = true,
                Dock = DockStyle.Right,
                Margin = new Padding(0, 8, 5, 0)
            };
            
            // 单选框会在这之后动态添加
            
            targetTablePanel.Controls.Add(tableRowPanel);
            targetTablePanel.Controls.Add(clearTableCheckBox);
            
            // The returned panel is added as the second child of the main layout, which is the
            // index UpdateTableRadios relies on.
            return targetTablePanel;
        }
        
        /// <summary>
        /// 创建数据选项面板（仅包含清空文本按钮）
        /// </summary>
        private void CreateDataOptionsGroup()
        {
            // Must be created before InitializeComponent adds it to the button flow panel; it sits
            // to the left of the Import button.
            clearTextButton = new Button
            {
                Text = "清空文本",
                Size = new Size(100, 35),
                UseVisualStyleBackColor = true,
                Margin = new Padding(5, 2, 5, 2)
            };
            // Clearing the editor raises TextChanged, which disables the Import button again.
            clearTextButton.Click += ClearTextButton_Click;
        }

        /// <summary>
        /// 创建文件路径面板
        /// </summary>
        private Panel CreatePathPanel()
        {
            // The label sits at a fixed spot, and the input panel starts at a DPI-dependent X (75
            // or 100) so it clears the label.
            var pathPanel = new Panel { Height = 40, Dock = DockStyle.Fill, Margin = new Padding(5) };
            
            var pathLabel = new Label { Text = "文件路径：", AutoSize = true, Location = new Point(0, 10) };
            pathPanel.Controls.Add(pathLabel);
            
            // 输入容器 - 固定高度
            int inputContainerHeight = GetInputContainerHeight();
            int inputContainerX = GetInputContainerX();
            
            // MaximumSize with height set and width 0 pins the height while leaving the width
            // free, so the later resize to height 35 is clamped back to 21 or 28.
            var inputPanel = new Panel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = System.Drawing.SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(inputContainerX, 5),
                Size = new Size(200, inputContainerHeight),
                MaximumSize = new Size(0, inputContainerHeight),
                MinimumSize = new Size(200, inputContainerHeight)
            };
            
            // 添加布局事件处理，确保内部控件正确布局
            inputPanel.Resize += (s, e) => {
                // This handler is attached before pathInput and pathButton exist, and it can fire
                // while they are still null, hence the guard.
                if (pathInput != null && pathButton != null)
                {
                    // 重新计算按钮位置（右对齐）
                    int buttonWidth = GetButtonWidth();
                    // At 96 DPI the button is 25 px wide and offset 27; for a 200 px panel it sits
                    // at x=173, and the text box gets 200−27−6=167 px.
                    int buttonOffsetX = buttonWidth + 2; // 按钮宽度 + 2px偏移
                    pathButton.Size = new Size(buttonWidth, inputPanel.Height - 2);
                    pathButton.Location = new Point(inputPanel.Width - buttonOffsetX, 1);
                    
                    // 重新计算文本框位置（填充左侧空间）
                    int textBoxWidth = inputPanel.Width - buttonOffsetX - 6;
                    pathInput.Size = new Size(textBoxWidth, inputPanel.Height - 8);
                    pathInput.Location = new Point(2, 4);
                    
                    // 确保按钮始终可见
                    pathButton.Visible = true;
                    pathButton.Enabled = true;
                    // The button and text box share the panel, so bringing the button to the front
                    // keeps it drawn above a text box that may overlap it.
                    pathButton.BringToFront();
                }
            };
            
            // 创建文本框
            pathInput = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Location = new Point(2, 4),
                Size = new Size(154, 16)  // 初始大小，稍后会被 resize 事件重新调整
            };
            inputPanel.Controls.Add(pathInput);
            
            // 创建按钮 - 使用完全无边框无背景色的设计
            pathButton = new Button
            {
                BackColor = Color.Transparent,
                FlatAppearance = { BorderSize = 0 },
                FlatStyle = FlatStyle.Flat,
                Location = new Point(158, 1),
                Size = new Size(38, 32),
                UseVisualStyleBackColor = false
            };
            
            // 使用与其他地方一致的方式加载图片
            try
            {
                // 方式1: 通过 Properties.Resources 读取
                Image? buttonImage = null;
                // Each lookup is wrapped on its own, so a failed first source still lets the
                // second one run.
                try
                {
                    // Looks for an image under the key "button1.Image" in the project's shared
                    // resources first.
                    buttonImage = Properties.Resources.ResourceManager.GetObject("button1.Image") as Image;
                }
                catch (System.Exception) { }
                
                // 方式2: 如果方式1失败，尝试从 Form1 资源读取
                if (buttonImage == null)
                {
                    try
                    {
                        // Second source: the resource set tied to Form1, read with the same key.
                        var resMgr = new System.Resources.ResourceManager(typeof(Form1));
                        buttonImage = resMgr.GetObject("button1.Image") as Image;
                    }
                    catch (System.Exception) { }
                }
                
                // 使用图片
                if (buttonImage != null)
                {
                    // Below 120 DPI the image is shrunk to 75%; at 120 DPI or more the same image
                    // instance is used unchanged.
                    Image scaledImage = GetScaledButtonImage(buttonImage);
                    pathButton.Image = scaledImage;
                }
                else
                {
                    // 如果没有图片，显示文本按钮
                    pathButton.Text = "...";
                    // The text fallback is applied whenever neither source yields an Image,
                    // whether because of a missing key or a non-image value.
                    pathButton.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Bold);
                }
            }
            catch (System.Exception)
            {
                // 如果加载图片失败，显示文本按钮
                pathButton.Text = "...";
                pathButton.Font = new Font("Microsoft Sans Serif", 12, FontStyle.Bold);
            }
            
            // 确保按钮可见和可用
            pathButton.Visible = true;
            // Browsing fills both the path box and the editor, since PathButton_Click loads the
            // chosen file immediately.
            pathButton.Click += PathButton_Click;
            inputPanel.Controls.Add(pathButton); // 按钮在输入容器中，右对齐
            
            pathPanel.Controls.Add(inputPanel);
            
            // 动态调整容器大小以适应父Panel
            pathPanel.Resize += (s, e) => {
                // Width follows the outer panel minus 115 px for the label area, never below 200.
                // For example, 600 px gives 485 px; the requested height of 35 is capped by
                // MaximumSize.
                if (inputPanel != null)
                {
                    int newContainerWidth = Math.Max(200, pathPanel.Width - 115);
                    inputPanel.Size = new Size(newContainerWidth, 35);
                    // Runs on every outer resize; its body only looks up the main layout and has
                    // no visible effect.
                    DebugPathPanelSizes();
                }
            };
            
            return pathPanel;
        }

        /// <summary>
        /// 调试：获取主布局面板
        /// </summary>
        private void DebugPathPanelSizes()
        {
            try
            {
                // The form's only direct child is the main TableLayoutPanel added in
                // InitializeComponent, hence index 0.
                var mainLayout = this.Controls[0] as TableLayoutPanel;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 创建按钮面板
        /// </summary>
        private void CreateButtonPanel()
        {
            // Created here but only placed on screen when InitializeComponent adds it to the
            // button flow panel.
            okButton = new Button
            {
                Text = "导入数据",
                Size = new Size(100, 35),
                UseVisualStyleBackColor = true,
                Margin = new Padding(5, 2, 5, 2)
            };

            // The click validates input before importing, because the enabled state alone does not
            // cover the file-only case.
            okButton.Click += OkButton_Click;
        }

        /// <summary>
        /// 设置可用表列表
        /// </summary>
        public void SetAvailableTables(List<string> tables)
        {
            // The list is stored by reference rather than copied, and the radios are rebuilt from
            // it straight away.
            availableTables = tables;
            // Calling this again drops all earlier radios, so the checked table resets to the
            // first entry.
            UpdateTableRadios();
        }
        
        /// <summary>
        /// 更新表单选按钮列表
        /// </summary>
        private void UpdateTableRadios()
        {
            // 获取表选择面板中的 FlowLayoutPanel
            var tableRowPanel = (base.Controls[0] as TableLayoutPanel)
                ?.Controls[1] as Panel;
            // Reaches the radio row by fixed indices: form child 0, layout child 1, panel child 0.
            // Reordering the Add calls in InitializeComponent or CreateTargetTablePanel breaks
            // this lookup.
            var tableFlowPanel = tableRowPanel?.Controls[0] as FlowLayoutPanel;
            
            // 获取标签（保护标签不被删除）
            var tableLabel = tableFlowPanel?.Controls[0];
            
            // 清空所有单选按钮，只保留标签
            tableFlowPanel?.Controls.Clear();
            // Controls.Clear removes the label as well, so it is put back first to keep it ahead
            // of the radios.
            tableFlowPanel?.Controls.Add(tableLabel);
            // The field list is cleared along with the panel so that GetSelectedTable only ever
            // sees the current radios.
            tableRadios.Clear();
            
            // 为每个表创建单选按钮
            foreach (var table in availableTables)
            {
                // Known raw table names show a localized label, and any other name is shown as is.
                // The raw name is kept in Tag, which GetSelectedTable returns.
                string displayName = tableNameMapping.ContainsKey(table) 
                    ? tableNameMapping[table] 
                    : table;
                
                // All radios share one flow panel, so WinForms makes them mutually exclusive
                // without extra code.
                var radio = new RadioButton
                {
                    Text = displayName,
                    Tag = table,
                    AutoSize = true,
                    Margin = new Padding(10, 5, 10, 5)
                };
                
                // Unchecking also raises CheckedChanged; reacting only to the newly checked radio
                // avoids a second update per switch.
                radio.CheckedChanged += (s, e) => 
                {
                    if (radio.Checked)
                    {
                        // The captured radio is this loop iteration's own variable, so each
                        // handler tests its own button.
                        UpdateImportButtonState();
                    }
                };
                
                // 默认选中第一项
                if (tableRadios.Count == 0)
                {
                    // Checking happens before the radio is added to tableRadios, so the update
                    // fired here still sees no selection; the call after the loop corrects the
                    // state.
                    radio.Checked = true;
                }
                
                tableRadios.Add(radio);
                // Table order in availableTables decides the radio order and which table is
                // preselected.
                tableFlowPanel?.Controls.Add(radio);
            }
            
            // Final sync after every radio is registered; an empty table list leaves the Import
            // button disabled.
            UpdateImportButtonState();
        }

        /// <summary>
        /// 浏览按钮点击事件
        /// </summary>
        private void PathButton_Click(object? sender, EventArgs e)
        {
            // The dialog is disposed at the end of the using block. Only the OK result changes
            // anything, so cancelling keeps the current path and text.
            using (var openFileDialog = new OpenFileDialog
            {
                Filter = "数据文件 (*.csv;*.txt)|*.csv;*.txt|所有文件 (*.*)|*.*",
                Title = "选择要导入的文件"
            })
            {
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // The null-forgiving operator relies on CreatePathPanel having created
                    // pathInput during construction.
                    pathInput!.Text = openFileDialog.FileName;
                    // 自动加载文件到编辑区
                    LoadFileToEditArea(openFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// 加载文件到编辑区
        /// </summary>
        private void LoadFileToEditArea(string filePath)
        {
            // Errors outside the per-encoding attempts surface as an error message box; this
            // method never rethrows.
            try
            {
                // 注册编码提供者以支持GBK等编码
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                
                // 尝试不同的编码读取文件
                string[] encodingsToTry = { "utf-8", "gbk", "gb2312" };
                // Stays empty if every encoding throws, which sends control to the warning branch.
                string fileContent = "";
                
                // Each pass uses exception fallbacks, so a decode failure moves on to the next
                // encoding instead of inserting replacement characters.
                foreach (string encodingName in encodingsToTry)
                {
                    try
                    {
                        // Registering the code-pages provider beforehand is what makes "gbk" and
                        // "gb2312" resolvable on .NET Core; repeated registration happens on every
                        // load.
                        Encoding encoding = Encoding.GetEncoding(encodingName, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                        fileContent = File.ReadAllText(filePath, encoding);
                        // The first encoding whose read does not throw wins. Invalid bytes throw,
                        // so a file that is not valid UTF-8 is read as GBK.
                        break; // 成功读取则跳出循环
                    }
                    catch
                    {
                        // 尝试下一种编码
                        continue;
                    }
                }
                
                // An empty file also lands in the warning branch, since its content reads as the
                // empty string.
                if (!string.IsNullOrEmpty(fileContent))
                {
                    // 更新文本编辑区（即使内容在外部修改，也能看到）
                    dataEditTextBox!.Text = fileContent;
                }
                else
                {
                    // On this path the editor keeps its previous text, so the Import button state
                    // is unchanged.
                    MessageBox.Show("无法读取文件内容，请检查文件格式。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Callers still proceed after a failure; for example, DragDrop sets the path box
                // even when this shows an error.
                MessageBox.Show($"读取文件时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 清空文本按钮点击事件
        /// </summary>
        private void ClearTextButton_Click(object? sender, EventArgs e)
        {
            // Clear raises TextChanged, which disables the Import button through
            // UpdateImportButtonState.
            if (dataEditTextBox != null)
            {
                dataEditTextBox.Clear();
            }
        }
        
        /// <summary>
        /// 数据编辑框拖拽进入事件处理
        /// </summary>
        private void DataEditTextBox_DragEnter(object? sender, DragEventArgs e)
        {
            // 检查是否包含文件数据
            if (e.Data!.GetDataPresent(DataFormats.FileDrop))
            {
                // 获取文件列表
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                
                // 检查是否有支持的文件类型
                bool hasValidFile = false;
                // The drop is accepted if at least one dropped file has an allowed extension, even
                // when other files do not.
                foreach (string file in files)
                {
                    // The extension is lowercased, so ".CSV" and ".Txt" also qualify; files
                    // without an extension give an empty string and are skipped.
                    string extension = Path.GetExtension(file).ToLower();
                    if (extension == ".txt" || extension == ".csv")
                    {
                        hasValidFile = true;
                        break;
                    }
                }
                
                // 如果有有效文件，允许拖拽；否则阻止
                if (hasValidFile)
                {
                    // Copy is the only effect allowed, so the source files are never moved.
                    e.Effect = DragDropEffects.Copy;
                }
                else
                {
                    e.Effect = DragDropEffects.None;
                }
            }
            else
            {
                // Non-file data such as dragged text is refused here.
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// 数据编辑框拖拽放下事件处理
        /// </summary>
        private void DataEditTextBox_DragDrop(object? sender, DragEventArgs e)
        {
            // Any cast or read failure in this handler is reported in a message box instead of
            // escaping the drag-drop callback.
            try
            {
                // 获取文件列表
                string[] files = (string[])e.Data!.GetData(DataFormats.FileDrop);
                
                // 只处理第一个有效的文件
                string? validFile = null;
                // The files are scanned in drop order, so the first qualifying file wins and the
                // rest are ignored.
                foreach (string file in files)
                {
                    string extension = Path.GetExtension(file).ToLower();
                    if (extension == ".txt" || extension == ".csv")
                    {
                        validFile = file;
                        break;
                    }
                }
                
                // 如果有有效文件，加载它
                if (validFile != null)
                {
                    // 读取文件内容并显示在数据编辑区
                    LoadFileToEditArea(validFile);
                    
                    // 同时更新文件路径
                    if (pathInput != null)
                    {
                        // The path is set after loading, so the path box names the file even if
                        // the load reported an error.
                        pathInput.Text = validFile;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"文件加载失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        private void OkButton_Click(object? sender, EventArgs e)
        {
            // 判断导入方式
            bool useEditData = !string.IsNullOrWhiteSpace(dataEditTextBox?.Text);
            // The file route requires the path to exist now, but the file is not read here; only
            // its text already in the editor becomes DataContent.
            bool useFile = !string.IsNullOrEmpty(pathInput!.Text) && File.Exists(pathInput.Text);
            
            // Both checks are needed because the button can be enabled by text alone, while the
            // file route is validated only here.
            if (!useEditData && !useFile)
            {
                MessageBox.Show("请在编辑区输入数据或选择要导入的文件", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning early leaves the dialog open with its inputs untouched.
                return;
            }
            
            // 检查目标表
            if (string.IsNullOrEmpty(GetSelectedTable()))
            {
                // Reachable only if no radio is checked, for example when SetAvailableTables was
                // never called or got an empty list.
                MessageBox.Show("请选择要导入到的表", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            // 直接执行导入
            PerformImport();
        }

        /// <summary>
        /// 直接执行导入操作
        /// </summary>
        private void PerformImport()
        {
            // Disabling the button before the synchronous import stops a second click from
            // starting another run while this one is in progress.
            try
            {
                // 显示等待提示
                okButton!.Enabled = false;
                // The text change appears only if the UI repaints, since the import runs on the UI
                // thread.
                okButton.Text = "导入中...";
                
                // 获取导入设置
                ImportSettings settings = GetImportSettings();
                
                // 获取数据库路径
                if (string.IsNullOrEmpty(GetCurrentDatabasePath()))
                {
                    // Checked up front so a missing database fails before any reflective call is
                    // made.
                    throw new InvalidOperationException("无法获取当前数据库路径，请确保已选择数据库");
                }
                
                // 调用 ImportExportManager 的 PerformImport (通过反射，因为它是 private)
                var performImportMethod = typeof(ImportExportManager).GetMethod("PerformImport", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                
                // Lookup is by name and binding flags only, so a renamed target, or one made
                // public or instance, is not found and ends up here.
                if (performImportMethod == null)
                {
                    throw new InvalidOperationException("无法找到 PerformImport 方法");
                }
                
                // The path is passed as a delegate, so the importer reads the current database
                // path when it calls it rather than a value fixed now.
                performImportMethod.Invoke(null, new object[] { settings, new Func<string>(() => GetCurrentDatabasePath()) });
                
                // 导入成功后刷新主窗体的数据显示
                var mainForm = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                // Refresh is best effort: a missing Form1, a missing method or an exception inside
                // it never turns a successful import into an error.
                if (mainForm != null)
                {
                    try
                    {
                        var refreshMethod = typeof(Form1).GetMethod("RefreshDatabase", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (refreshMethod != null)
                        {
                            // RefreshDatabase is invoked with no arguments; a version of it that
                            // takes parameters would throw, and that exception is swallowed below.
                            refreshMethod.Invoke(mainForm, null);
                        }
                    }
                    catch (System.Exception)
                    {
                        // 忽略刷新失败
                    }
                }
                
                // 显示成功消息
                MessageBox.Show("数据导入成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // 注意：不调用 DialogResult = OK，让对话框保持打开状态
            }
            catch (System.Reflection.TargetInvocationException tex)
            {
                // Exceptions thrown inside the reflected PerformImport arrive wrapped, so the
                // inner one is shown to give the real message and type name.
                var innerEx = tex.InnerException ?? tex;
                MessageBox.Show($"导入失败：{innerEx.Message}\n\n详细信息：{innerEx.GetType().Name}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Covers failures raised before or around the reflective call, such as the
                // missing-path and missing-method checks above.
                MessageBox.Show($"导入失败：{ex.Message}\n\n详细信息：{ex.GetType().Name}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 恢复按钮状态
                okButton!.Enabled = true;
                // The button is re-enabled whatever the outcome, without re-checking the editor
                // text or table selection.
                okButton.Text = "导入数据";
            }
        }

        /// <summary>
        /// 获取当前数据库路径
        /// </summary>
        private string GetCurrentDatabasePath()
        {
            // Returns the empty string whenever Form1 is not open, the method is missing, the
            // result is not a non-empty string, or the call throws.
            try
            {
                var mainForm = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                if (mainForm != null)
                {
                    // Targets a private instance method named GetCurrentDatabasePath on Form1; the
                    // local variable name refreshMethod is reused here for it.
                    var refreshMethod = typeof(Form1).GetMethod("GetCurrentDatabasePath", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (refreshMethod != null)
                    {
                        object? result = refreshMethod.Invoke(mainForm, null);
                        string? dbPath = result as string;
                        if (!string.IsNullOrEmpty(dbPath))
                        {
                            return dbPath;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // 忽略异常
            }
            return string.Empty;
        }
        /// <summary>
        /// 获取选中的表名
        /// </summary>
        private string GetSelectedTable()
        {
            // Returns the raw table name stored in Tag, not the displayed label, or the empty
            // string when no radio is checked.
            return tableRadios.FirstOrDefault(r => r.Checked)?.Tag?.ToString() ?? string.Empty;
        }
        
        /// <summary>
        /// 检测文件编码
        /// </summary>
        private string DetectFileEncoding(string filePath)
        {
            // Returns an encoding name as a string; any failure during setup falls back to
            // "utf-8".
            try
            {
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                string[] encodingsToTry = { "utf-8", "gbk", "gb2312" };
                
                foreach (string encodingName in encodingsToTry)
                {
                    try
                    {
                        // Without exception fallbacks, invalid bytes are replaced instead of
                        // throwing. A readable file therefore returns "utf-8" on the first pass.
                        Encoding encoding = Encoding.GetEncoding(encodingName);
                        string[] lines = File.ReadAllLines(filePath, encoding);
                        
                        // 前几行含非ASCII字符时视为 GBK
                        if (lines.Take(3).Any(c => c.Any(ch => ch > 127)) && encodingName == "gbk")
                        {
                            // GBK is chosen only when the UTF-8 read threw and one of the first
                            // three GBK-decoded lines contains a char above 127.
                            return "gbk";
                        }
                        else if (encodingName == "utf-8")
                        {
                            return "utf-8";
                        }
                    }
                    catch { }
                }
                
                // Reached when every attempt threw or none of the branch conditions matched, as in
                // a third pass for "gb2312".
                return "utf-8";
            }
            catch
            {
                return "utf-8";
            }
        }

        /// <summary>
        /// 获取导入设置
        /// </summary>
        public ImportSettings GetImportSettings()
        {
            // Encoding, delimiter, format and conflict handling are fixed values; only path,
            // table, clear flag and editor text come from the controls.
            return new ImportSettings
            {
                Format = "auto",              // 始终自动检测格式
                FilePath = pathInput!.Text,   // 文件路径模式
                Encoding = "utf-8",           // 始终使用UTF-8编码
                Delimiter = ',',              // 始终使用逗号分隔符
                TargetTable = GetSelectedTable(),
                ClearTable = clearTableCheckBox.Checked,
                ConflictHandling = "prompt",  // 始终使用默认冲突处理
                DataContent = GetDataContent(), // 添加数据编辑区的内容
            };
        }
        
        /// <summary>
        /// 获取数据编辑区的内容
        /// </summary>
        public string GetDataContent()
        {
            // Returns the empty string, never null, before the editor exists.
            return dataEditTextBox?.Text ?? "";
        }
        
        /// <summary>
        /// 更新导入按钮的启用状态
        /// </summary>
        private void UpdateImportButtonState()
        {
            // 确保控件已经初始化
            if (okButton != null && dataEditTextBox != null)
            {
                // Whitespace-only text counts as empty, matching the check in OkButton_Click.
                bool hasDataInEditArea = !string.IsNullOrWhiteSpace(dataEditTextBox.Text);
                bool hasSelectedTable = !string.IsNullOrEmpty(GetSelectedTable());
                
                // 当有数据内容且选择了表时，才启用导入按钮
                bool shouldEnable = hasDataInEditArea && hasSelectedTable;
                
                // Only the editor route enables the button here; a valid path with an empty editor
                // leaves it disabled.
                okButton.Enabled = shouldEnable;
            }
        }
        
        /// <summary>
        /// 设置默认选择的文件路径
        /// </summary>
        public void SetDefaultPath(string defaultPath)
        {
            // Does nothing if called before the controls are built.
            if (pathInput != null)
            {
                try
                {
                    // 优先使用用户桌面路径
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    
                    // 获取当前选中的表，选择对应的数据库
                    string selectedTable = GetSelectedTable();
                    // This branch only looks up the display name and leaves the path unchanged, so
                    // every table gets the same default below.
                    if (!string.IsNullOrEmpty(selectedTable) && tableNameMapping.ContainsKey(selectedTable))
                    {
                        string dbName = tableNameMapping[selectedTable];
                        // 不预设文件名，让用户自己选择
                    }
                    
                    // 固定设置桌面路径 物品数据库
                    string fixedPath = Path.Combine(desktopPath, "物品数据库.txt");
                    // Only the path box changes; the file is not loaded, so the editor and Import
                    // button stay as they were.
                    pathInput.Text = fixedPath;
                }
                catch (Exception)
                {
                    // 如果出错，使用备用路径
                    try
                    {
                        // Fallback: the bare desktop folder, and failing that an empty path.
                        string? desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        pathInput.Text = desktopPath;
                    }
                    catch
                    {
                        pathInput.Text = "";
                    }
                }
            }
        }
        
        /// <summary>
        /// 根据当前选择的表找到最匹配的文件
        /// </summary>
        private string FindBestMatchFile(string[] candidateFiles)
        {
            // 表名映射表
            Dictionary<string, string> tableNameMapping = new Dictionary<string, string>
            {
                { "StdItems", "物品数据库" },
                { "Monster", "怪物数据库" },
                { "Magic", "技能数据库" }
            };
            
            // 获取当前选中的表
            string currentTable = GetSelectedTable();
            
            // 检查是否能根据表名找到对应的文件
            if (!string.IsNullOrEmpty(currentTable) && tableNameMapping.ContainsKey(currentTable))
            {
                // Matching uses the localized display name, not the raw table name, for example
                // "StdItems" maps to "物品数据库".
                string dbName = tableNameMapping[currentTable];
                
                // 在候选文件中找到包含对应数据库名的文件
                foreach (var file in candidateFiles)
                {
                    // Comparison is against the name without extension and uses Contains, which is
                    // case-sensitive.
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                    if (fileName.Contains(dbName))
                    {
                        // Candidates are checked in array order, so the first file whose name
                        // contains the mapped name is returned.
                        return file;
                    }
                }
            }
            
            // 如果没找到，返回第一个CSV文件
            var csvFile = candidateFiles.FirstOrDefault(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
            // Without a name match, the first ".csv" file (any letter case) wins over other types.
            if (csvFile != null)
            {
                return csvFile;
            }
            
            // 最后返回第一个文件
            return candidateFiles[0];
        }
        
        /// <summary>
        /// 根据DPI缩放获取输入容器的高度
        /// </summary>
        private int GetInputContainerHeight()
        {
            // The DPI of a Graphics created from this form decides the height: 28 px from 120 DPI
            // (125%) up, 21 px below.
            using (Graphics graphics = this.CreateGraphics())
            {
                float dpiX = graphics.DpiX;
                // 96 DPI (100%): 21px 基准
                // 120 DPI (125%): 28px - 必须规则
                // 144 DPI (150%): 28px - 必须规则
                // 192 DPI (200%): 28px
                // 因此对于 120 及以上 DPI，统一使用 28px
                return dpiX >= 120 ? 28 : 21;
            }
        }
        
        /// <summary>
        /// 根据DPI缩放获取输入容器的X起始位置
        /// </summary>
        private int GetInputContainerX()
        {
            // Matches the label width at each DPI: 100 px from 120 DPI up, 75 px below.
            using (Graphics graphics = this.CreateGraphics())
            {
                float dpiX = graphics.DpiX;
                return dpiX >= 120 ? 100 : 75;
            }
        }

        /// <summary>
        /// 获取缩放后的按钮宽度
        /// </summary>
        private int GetButtonWidth()
        {
            // Runs on every input-panel resize, each time creating and disposing a Graphics to
            // read the DPI.
            using (Graphics graphics = this.CreateGraphics())
            {
                float dpiX = graphics.DpiX;
                // 对于 120 及以上 DPI，使用 38px，否则 25px
                return dpiX >= 120 ? 38 : 25;
            }
        }

        /// <summary>
        /// 获取缩放后的按钮图片
        /// </summary>
        private Image GetScaledButtonImage(Image originalImage)
        {
            // At 96 DPI a 32×32 image becomes 24×24 to fit the 25 px button; from 120 DPI up the
            // original instance is returned.
            using (Graphics graphics = this.CreateGraphics())
            {
                float dpiX = graphics.DpiX;
                
                // 对于4K等高 DPI (120 及以上)，不需要缩放
                if (dpiX >= 120)
                {
                    // The caller then owns either the shared resource image or a new bitmap,
                    // depending on DPI.
                    return originalImage;
                }
                
                // 对于低DPI，计算缩放后的图片大小（与按钮尺寸成比例）
                int scaledWidth = (int)(originalImage.Width * 0.75f);
                int scaledHeight = (int)(originalImage.Height * 0.75f);
                
                // 创建缩放后的位图
                Bitmap scaledBitmap = new Bitmap(scaledWidth, scaledHeight);
                using (Graphics g = Graphics.FromImage(scaledBitmap))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    // Draws the whole source image into the smaller bitmap with bicubic
                    // interpolation, so it is resampled rather than cropped.
                    g.DrawImage(originalImage, 0, 0, scaledWidth, scaledHeight);
                }
                
                return scaledBitmap;
            }
        }
    }
}
