/*
 * Collects export options in a modal WinForms dialog and passes them, as an ExportSettings object,
 * to a callback that does the writing. The constructor builds an eight-row layout of option
 * groups. The caller then supplies table names through SetAvailableTables, which builds one radio
 * per table after a leading all-tables radio, and supplies the callback through SetExportCallback.
 * Changing format, mode or table rewrites the file name in the path box and keeps its folder. On
 * export the dialog creates the target folder, runs the callback, saves the header, close, open
 * and last-path choices, and can then open the file and close itself.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

namespace AldaLia
{
    /// <summary>
    /// Gathers settings only; all file writing happens in the callback stored in exportCallback.
    /// </summary>
    public class ExportDataDialog : Form
    {
        private GroupBox formatGroup;
        private RadioButton formatTxt;
        private RadioButton formatCsv;
        private GroupBox encodingGroup;
        private RadioButton encodingUtf8;
        private RadioButton encodingGbk;
        private GroupBox delimiterGroup;
        private RadioButton delimiterAuto;
        private RadioButton delimiterComma;
        private RadioButton delimiterSemicolon;
        private GroupBox exportModeGroup;
        private RadioButton modeAll;
        private RadioButton modeName;
        private GroupBox headerGroup;
        private CheckBox includeHeader;
        private GroupBox targetTableGroup;
        private GroupBox pathGroup;
        private TextBox pathInput;
        private Button pathButton;
        private Button openDirButton;
        private Button okButton;
        private Button cancelButton;
        private CheckBox closeAfterExportCheckBox;
        private CheckBox openDirectoryCheckBox;

        /// <summary>
        /// Set through SetExportCallback; while it is null, the export button checks the path and
        /// creates the folder but does nothing else.
        /// </summary>
        private Action<ExportSettings> exportCallback;

        /// <summary>
        /// Replaced by reference in SetAvailableTables, not copied; it is read only when the table
        /// radios are rebuilt.
        /// </summary>
        private List<string> availableTables = new List<string>();
        /// <summary>
        /// Maps known table keys to display text, which is used both for the radio labels and as
        /// the base of generated file names; unknown tables show and name files by their raw key.
        /// </summary>
        private Dictionary<string, string> tableNameMapping = new Dictionary<string, string>
        {
            { "StdItems", "物品数据库" },
            { "Monster", "怪物数据库" },
            { "Magic", "技能数据库" }
        };
        /// <summary>
        /// Gives the column that name-only mode reads for each known table, for example Magic to
        /// MagName; any other key, including the all-tables tag, gets Name in GetExportSettings.
        /// </summary>
        private Dictionary<string, string> nameFieldMapping = new Dictionary<string, string>
        {
            { "StdItems", "Name" },
            { "Monster", "Name" },
            { "Magic", "MagName" }
        };

        /// <summary>
        /// Holds the table radios in creation order; after UpdateTableRadios, index 0 is always the
        /// all-tables radio tagged ALL, and SetDefaultPath relies on that position.
        /// </summary>
        private List<RadioButton> tableRadios = new List<RadioButton>();
        
        public ExportDataDialog()
        {
            // Controls must exist before DPI scaling runs, so the order of these two calls
            // matters.
            InitializeComponent();
            DialogDpiManager.ApplyDpiScaling(this);
        }
        
        /// <summary>
        /// Places the seven option groups in autosized rows 0 to 6 and the button strip in a fixed
        /// 70-pixel row 7. At this point there are no table radios yet, so the UpdateFileName call
        /// below returns early without touching the path. LoadSettings runs last, so a saved path
        /// fills the box once the layout is built.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "导出数据";
            this.Size = GetScaledDialogSize(700, 620);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            TableLayoutPanel mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                Padding = new Padding(10)
            };

            CreateFormatGroup();
            mainLayout.Controls.Add(formatGroup, 0, 0);

            CreateEncodingGroup();
            mainLayout.Controls.Add(encodingGroup, 0, 1);

            CreateDelimiterGroup();
            mainLayout.Controls.Add(delimiterGroup, 0, 2);

            CreateExportModeGroup();
            mainLayout.Controls.Add(exportModeGroup, 0, 3);

            CreateHeaderGroup();
            mainLayout.Controls.Add(headerGroup, 0, 4);

            CreateTargetTableGroup();
            mainLayout.Controls.Add(targetTableGroup, 0, 5);

            CreatePathGroup();
            mainLayout.Controls.Add(pathGroup, 0, 6);

            CreateButtonPanel();
            
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Height = 70,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10, 15, 10, 15)
            };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(openDirectoryCheckBox);
            buttonPanel.Controls.Add(closeAfterExportCheckBox);
            mainLayout.Controls.Add(buttonPanel, 0, 7);

            this.Controls.Add(mainLayout);

            for (int i = 0; i < 7; i++)
            {
                mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));

            formatTxt.CheckedChanged += (s, e) => UpdateFileName();
            formatCsv.CheckedChanged += (s, e) => UpdateFileName();
            modeAll.CheckedChanged += (s, e) => UpdateFileName();
            modeName.CheckedChanged += (s, e) => UpdateFileName();

            UpdateFileName();
            LoadSettings();
        }

        /// <summary>
        /// Restores saved choices; any exception is swallowed so the dialog still opens with its
        /// built-in defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (includeHeader != null)
                {
                    includeHeader.Checked = ConfigurationManager.LoadExportIncludeHeader();
                }

                if (closeAfterExportCheckBox != null)
                {
                    closeAfterExportCheckBox.Checked = ConfigurationManager.LoadExportCloseAfter();
                }

                if (openDirectoryCheckBox != null)
                {
                    openDirectoryCheckBox.Checked = ConfigurationManager.LoadExportOpenDirectory();
                }

                // A saved path is reused only while its folder still exists; otherwise the box
                // stays as it was.
                string lastPath = ConfigurationManager.LoadExportLastPath();
                if (!string.IsNullOrEmpty(lastPath) && pathInput != null)
                {
                    string dir = Path.GetDirectoryName(lastPath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        pathInput.Text = lastPath;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks a size step from the DPI factor and applies the same step to width and height.
        /// Worked numbers for 700 by 620: a factor of 1.25 gives 1.05, so 735 by 651; a factor of
        /// 0.6 gives 0.85, so 595 by 527. Results are clamped to 500 to 1000 wide and 450 to 750
        /// high. Any failure returns the unscaled base size.
        /// </summary>
        private Size GetScaledDialogSize(int baseWidth, int baseHeight)
        {
            try
            {
                float dpiScaleFactor = DialogDpiManager.GetCurrentDpiScaleFactor(this);
                
                float widthScaleFactor = 1.0f;
                if (dpiScaleFactor <= 0.7f)
                {
                    widthScaleFactor = 0.85f;
                }
                else if (dpiScaleFactor <= 0.85f)
                {
                    widthScaleFactor = 0.90f;
                }
                else if (dpiScaleFactor <= 1.1f)
                {
                    widthScaleFactor = 1.0f;
                }
                else
                {
                    widthScaleFactor = 1.05f;
                }
                
                // The casts truncate: 700 * 0.90 is 630 exactly, but fractional results lose their
                // decimals.
                int scaledWidth = (int)(baseWidth * widthScaleFactor);
                int scaledHeight = (int)(baseHeight * widthScaleFactor);
                
                scaledWidth = Math.Max(500, Math.Min(1000, scaledWidth));
                scaledHeight = Math.Max(450, Math.Min(750, scaledHeight));
                
                return new Size(scaledWidth, scaledHeight);
            }
            catch
            {
                return new Size(baseWidth, baseHeight);
            }
        }
        
        private void CreateFormatGroup()
        {
            formatGroup = new GroupBox
            {
                Text = "导出格式",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            // Both radios sit in the same flow panel, so WinForms keeps exactly one of them
            // checked; TXT is the starting choice.
            formatTxt = new RadioButton
            {
                Text = "TXT",
                Checked = true,
                AutoSize = true
            };

            formatCsv = new RadioButton
            {
                Text = "CSV",
                AutoSize = true
            };

            flowPanel.Controls.Add(formatTxt);
            flowPanel.Controls.Add(formatCsv);
            formatGroup.Controls.Add(flowPanel);
        }

        private void CreateEncodingGroup()
        {
            encodingGroup = new GroupBox
            {
                Text = "文件编码",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            encodingUtf8 = new RadioButton
            {
                Text = "UTF-8",
                Checked = true,
                AutoSize = true
            };

            encodingGbk = new RadioButton
            {
                Text = "GBK/GB2312(中文)",
                AutoSize = true
            };

            flowPanel.Controls.Add(encodingUtf8);
            flowPanel.Controls.Add(encodingGbk);
            encodingGroup.Controls.Add(flowPanel);
        }

        private void CreateDelimiterGroup()
        {
            delimiterGroup = new GroupBox
            {
                Text = "分隔符",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            // Auto is resolved in GetDelimiter to a comma for CSV and a semicolon for TXT.
            delimiterAuto = new RadioButton
            {
                Text = "自动检测(推荐)",
                Checked = true,
                AutoSize = true
            };

            delimiterComma = new RadioButton
            {
                Text = "逗号 ( , )",
                AutoSize = true
            };

            delimiterSemicolon = new RadioButton
            {
                Text = "分号 ( ; )",
                AutoSize = true
            };

            flowPanel.Controls.Add(delimiterAuto);
            flowPanel.Controls.Add(delimiterComma);
            flowPanel.Controls.Add(delimiterSemicolon);
            delimiterGroup.Controls.Add(flowPanel);
        }

        private void CreateExportModeGroup()
        {
            exportModeGroup = new GroupBox
            {
                Text = "导出方式",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            modeAll = new RadioButton
            {
                Text = "全部",
                Checked = true,
                AutoSize = true
            };

            modeName = new RadioButton
            {
                Text = "只导出名字",
                AutoSize = true
            };

            flowPanel.Controls.Add(modeAll);
            flowPanel.Controls.Add(modeName);
            exportModeGroup.Controls.Add(flowPanel);
        }

        private void CreateHeaderGroup()
        {
            headerGroup = new GroupBox
            {
                Text = "字段名选项",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            includeHeader = new CheckBox
            {
                Text = "包含字段名(推荐)",
                Checked = true,
                AutoSize = true
            };

            flowPanel.Controls.Add(includeHeader);
            headerGroup.Controls.Add(flowPanel);
        }

        /// <summary>
        /// Starts with an empty flow panel; UpdateTableRadios later looks for it as this group's
        /// first control and fills it.
        /// </summary>
        private void CreateTargetTableGroup()
        {
            targetTableGroup = new GroupBox
            {
                Text = "选择要导出的表",
                Height = 60,
                Dock = DockStyle.Fill
            };

            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight
            };

            targetTableGroup.Controls.Add(flowPanel);
        }

        private void CreatePathGroup()
        {
            pathGroup = new GroupBox
            {
                Text = "导出路径",
                Height = 80,
                Dock = DockStyle.Fill
            };

            TableLayoutPanel pathPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(10, 15, 10, 10)
            };

            // Splits the row into 70, 15 and 15 percent for the text box and the two buttons.
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));
            pathPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            pathInput = new TextBox
            {
                Dock = DockStyle.Fill,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                MinimumSize = new Size(350, 25),
                Height = 25
            };

            pathButton = new Button
            {
                Text = "选择...",
                Dock = DockStyle.Fill,
                Height = 25,
                MinimumSize = new Size(70, 25),
                Margin = new Padding(5, 0, 0, 0)
            };
            pathButton.Click += PathButton_Click;

            openDirButton = new Button
            {
                Text = "打开目录",
                Dock = DockStyle.Fill,
                Height = 25,
                MinimumSize = new Size(70, 25),
                Margin = new Padding(5, 0, 0, 0)
            };
            openDirButton.Click += OpenDirButton_Click;

            pathPanel.Controls.Add(pathInput, 0, 0);
            pathPanel.Controls.Add(pathButton, 1, 0);
            pathPanel.Controls.Add(openDirButton, 2, 0);

            pathGroup.Controls.Add(pathPanel);
        }

        /// <summary>
        /// Only creates the controls. InitializeComponent adds them to a right-to-left strip, so
        /// Cancel ends up rightmost, followed by Export and then the two check boxes.
        /// </summary>
        private void CreateButtonPanel()
        {
            closeAfterExportCheckBox = new CheckBox
            {
                Text = "导出后关闭窗口",
                AutoSize = true,
                Checked = false
            };

            openDirectoryCheckBox = new CheckBox
            {
                Text = "导出后打开文件",
                AutoSize = true,
                Checked = false
            };

            // Export has no DialogResult, so clicking it does not close the modal dialog by
            // itself; closing happens only through the close-after-export option in
            // OkButton_Click.
            okButton = new Button
            {
                Text = "导出",
                Size = new Size(100, 35)
            };
            okButton.Click += OkButton_Click;

            // DialogResult Cancel makes this button close the dialog when it is shown modally,
            // without running any handler.
            cancelButton = new Button
            {
                Text = "取消",
                Size = new Size(100, 35),
                DialogResult = DialogResult.Cancel
            };
        }

        /// <summary>
        /// Must be called after construction, because rebuilding the radios needs the target-table
        /// panel; calling it again discards the earlier radios.
        /// </summary>
        public void SetAvailableTables(List<string> tables)
        {
            availableTables = tables;
            UpdateTableRadios();
        }

        public void SetExportCallback(Action<ExportSettings> callback)
        {
            exportCallback = callback;
        }

        /// <summary>
        /// Clears and rebuilds the table radios, always putting the ALL radio first and checked.
        /// Each handler is attached after Checked is set in the initializer, so building the radios
        /// does not itself trigger UpdateFileName.
        /// </summary>
        private void UpdateTableRadios()
        {
            FlowLayoutPanel flowPanel = targetTableGroup.Controls[0] as FlowLayoutPanel;
            flowPanel.Controls.Clear();
            tableRadios.Clear();

            RadioButton allRadio = new RadioButton
            {
                Text = "全部",
                Tag = "ALL",
                AutoSize = true,
                Checked = true
            };
            allRadio.CheckedChanged += (s, e) => UpdateFileName();
            tableRadios.Add(allRadio);
            flowPanel.Controls.Add(allRadio);

            foreach (string table in availableTables)
            {
                // A table missing from the mapping is labelled with its raw key, while its Tag
                // always keeps the raw key.
                string displayName = tableNameMapping.ContainsKey(table) ? tableNameMapping[table] : table;
                RadioButton radio = new RadioButton
                {
                    Text = displayName,
                    Tag = table,
                    AutoSize = true
                };
                radio.CheckedChanged += (s, e) => UpdateFileName();
                tableRadios.Add(radio);
                flowPanel.Controls.Add(radio);
            }
        }

        /// <summary>
        /// Rebuilds the file name from table, mode and format. For example, Monster with CSV and
        /// name-only mode gives the Monster display name plus _names.csv. A switch between two
        /// radios raises CheckedChanged on both, so this runs twice with the same result. With no
        /// table radio selected it leaves the path untouched.
        /// </summary>
        private void UpdateFileName()
        {
            string targetTable = GetSelectedTable();
            if (string.IsNullOrEmpty(targetTable))
                return;

            string baseName;
            if (targetTable == "ALL")
            {
                baseName = "全部数据";
            }
            else
            {
                baseName = tableNameMapping.ContainsKey(targetTable) ? tableNameMapping[targetTable] : targetTable;
            }

            string format = formatCsv.Checked ? ".csv" : ".txt";
            string modeSuffix = modeName.Checked ? "_names" : "";
            string fileName = baseName + modeSuffix + format;

            // An empty path, or one whose folder is the Desktop, is pointed at the Desktop. Any
            // other path keeps its folder and gets only the new file name.
            if (string.IsNullOrEmpty(pathInput.Text) || IsDefaultPath(pathInput.Text))
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string filePath = Path.Combine(desktopPath, fileName);
                pathInput.Text = filePath;
            }
            else
            {
                string dir = Path.GetDirectoryName(pathInput.Text);
                // A bare root or a path with no folder part yields an empty dir, and then the text
                // is left as typed.
                if (!string.IsNullOrEmpty(dir))
                {
                    pathInput.Text = Path.Combine(dir, fileName);
                }
            }
        }

        /// <summary>
        /// Treats empty input as default and otherwise compares the path's folder with the Desktop
        /// folder, ignoring case. If GetDirectoryName throws on a malformed path, it reports false.
        /// </summary>
        private bool IsDefaultPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return true;

            try
            {
                string dir = Path.GetDirectoryName(path);
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                return string.Equals(dir, desktopPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the folder of the current path in Explorer, or the Desktop when the box is empty
        /// or that folder does not exist; any launch failure is shown in an error box.
        /// </summary>
        private void OpenDirButton_Click(object sender, EventArgs e)
        {
            try
            {
                string dir = null;
                
                if (!string.IsNullOrEmpty(pathInput.Text))
                {
                    dir = Path.GetDirectoryName(pathInput.Text);
                }
                
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                
                Process.Start("explorer.exe", dir);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开目录: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Offers a save dialog whose filter and extension follow the chosen format. Its suggested
        /// name uses the selected table's display name, or the raw tag when the table is not
        /// mapped. With ALL selected, for example, TXT and full mode suggest ALL.txt. Only an OK
        /// result replaces the path box.
        /// </summary>
        private void PathButton_Click(object sender, EventArgs e)
        {
            string filter = "";
            string defaultExtension = "";

            if (formatCsv.Checked)
            {
                filter = "CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*";
                defaultExtension = ".csv";
            }
            else if (formatTxt.Checked)
            {
                filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                defaultExtension = ".txt";
            }

            // When no table radio exists, this is an empty string, so the suggested name becomes
            // just the suffix and extension.
            string targetTable = GetSelectedTable();
            string tableName = tableNameMapping.ContainsKey(targetTable) ? tableNameMapping[targetTable] : targetTable;
            string modeSuffix = modeName.Checked ? "_names" : "";
            string defaultFileName = tableName + modeSuffix + defaultExtension;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = filter;
                dialog.Title = "选择保存路径";
                dialog.FileName = defaultFileName;

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    pathInput.Text = dialog.FileName;
                }
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Only emptiness is checked here; whether the path is usable as a file is left to the
            // folder step below and to the callback.
            if (string.IsNullOrEmpty(pathInput.Text))
            {
                MessageBox.Show("请选择保存路径", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The target folder is created before export, so a typed path to a new folder works. A
            // failure, or a path with characters a path can't hold, stops here, before the
            // callback runs.
            string dir;
            try
            {
                dir = Path.GetDirectoryName(pathInput.Text);
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show("路径无效: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("无法创建目录: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Everything after this runs only when a callback is set. If the callback throws, the
            // exception leaves this handler before any setting is saved or the dialog closes.
            if (exportCallback != null)
            {
                // Settings are read once and reused, so the open and close decisions below follow
                // the values passed to the callback.
                ExportSettings settings = GetExportSettings();
                exportCallback(settings);

                if (!string.IsNullOrEmpty(pathInput.Text))
                {
                    ConfigurationManager.SaveExportLastPath(pathInput.Text);
                }

                // The null-coalescing defaults match the check boxes' initial states, so a missing
                // control saves the same value a fresh dialog shows.
                ConfigurationManager.SaveExportIncludeHeader(includeHeader?.Checked ?? true);
                ConfigurationManager.SaveExportCloseAfter(closeAfterExportCheckBox?.Checked ?? false);
                ConfigurationManager.SaveExportOpenDirectory(openDirectoryCheckBox?.Checked ?? false);

                // The file is opened only for a single-table export, and only if the callback left
                // a file at the path; with all tables chosen this step is skipped.
                if (settings.OpenDirectoryAfterExport && !settings.ExportAllTables && !string.IsNullOrEmpty(settings.FilePath))
                {
                    try
                    {
                        if (File.Exists(settings.FilePath))
                        {
                            // UseShellExecute hands the path to the shell, which opens it with
                            // whatever program is registered for its extension.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = settings.FilePath,
                                UseShellExecute = true
                            });
                        }
                        else
                        {
                            MessageBox.Show("文件不存在: " + settings.FilePath, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("无法打开文件: " + ex.Message, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                if (settings.CloseAfterExport)
                {
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns the Tag of the first checked table radio, ALL for the leading radio, or an empty
        /// string when the list is empty or nothing is checked.
        /// </summary>
        private string GetSelectedTable()
        {
            var selectedRadio = tableRadios.FirstOrDefault(r => r.Checked);
            return selectedRadio?.Tag?.ToString() ?? "";
        }

        /// <summary>
        /// Auto, and the fallback when no delimiter radio is checked, give a comma for CSV and a
        /// semicolon for TXT. An explicit comma or semicolon choice wins over the format.
        /// </summary>
        private char GetDelimiter()
        {
            if (delimiterAuto.Checked)
                return formatCsv.Checked ? ',' : ';';
            if (delimiterComma.Checked)
                return ',';
            if (delimiterSemicolon.Checked)
                return ';';
            return formatCsv.Checked ? ',' : ';';
        }

        /// <summary>
        /// Returns an encoding name as a string; turning it into an encoding object is left to the
        /// consumer of ExportSettings.
        /// </summary>
        private string GetEncoding()
        {
            return encodingGbk.Checked ? "gbk" : "utf-8";
        }

        /// <summary>
        /// Builds the full settings from the current controls. The ALL selection becomes an empty
        /// TargetTable with ExportAllTables set. NameField follows nameFieldMapping, for example
        /// Magic gives MagName and ALL gives Name.
        /// </summary>
        public ExportSettings GetExportSettings()
        {
            string targetTable = GetSelectedTable();
            bool exportAll = targetTable == "ALL";

            return new ExportSettings
            {
                Format = formatCsv.Checked ? "csv" : "txt",
                FilePath = pathInput.Text,
                Encoding = GetEncoding(),
                Delimiter = GetDelimiter(),
                TargetTable = exportAll ? "" : targetTable,
                ExportMode = modeName.Checked ? "name" : "all",
                NameField = nameFieldMapping.ContainsKey(targetTable) ? nameFieldMapping[targetTable] : "Name",
                IncludeHeader = includeHeader.Checked,
                CloseAfterExport = closeAfterExportCheckBox.Checked,
                OpenDirectoryAfterExport = openDirectoryCheckBox.Checked,
                ExportAllTables = exportAll
            };
        }

        /// <summary>
        /// Fills the path only when the box is still empty, so a path restored by LoadSettings or
        /// typed by the user is kept. The argument is checked only for emptiness before the
        /// Desktop-based path is built.
        /// </summary>
        public void SetDefaultPath(string defaultPath)
        {
            if (pathInput == null) return;

            if (!string.IsNullOrEmpty(pathInput.Text))
                return;
            
            if (!string.IsNullOrEmpty(defaultPath))
            {
                try
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    // Trace with ALL selected: ALL is not in the mapping, so the else branch runs.
                    // The first radio is the checked ALL radio, and its tag is not mapped either,
                    // so the fallback name stays. A mapped table such as StdItems takes the first
                    // branch instead.
                    string selectedTable = GetSelectedTable();
                    
                    string tableName = "导出数据";
                    if (!string.IsNullOrEmpty(selectedTable) && tableNameMapping.ContainsKey(selectedTable))
                    {
                        tableName = tableNameMapping[selectedTable];
                    }
                    else if (tableRadios.Count > 0 && tableRadios[0].Checked)
                    {
                        var firstRadio = tableRadios[0];
                        var firstTable = firstRadio.Tag?.ToString();
                        if (!string.IsNullOrEmpty(firstTable) && tableNameMapping.ContainsKey(firstTable))
                        {
                            tableName = tableNameMapping[firstTable];
                        }
                    }
                    
                    // Unlike UpdateFileName, no _names suffix is added here even in name-only
                    // mode.
                    string extension = formatCsv.Checked ? ".csv" : ".txt";
                    string fileName = tableName + extension;
                    string prefillPath = Path.Combine(desktopPath, fileName);
                    
                    pathInput.Text = prefillPath;
                }
                catch (Exception)
                {
                    // On failure the fallback always uses a .csv name on the Desktop, whatever
                    // format is selected.
                    pathInput.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "导出数据.csv");
                }
            }
        }
    }
}
