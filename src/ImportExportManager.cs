/*
 * Moves table data between the WinForms UI, the open database and delimited text files. Export
 * reads either the DataGridView on a table's tab, keeping only visible rows and columns, or the
 * whole table through the current IDatabaseAdapter or a direct SQLite connection, and writes one
 * delimited line per row. Import takes text from the dialog's edit area or a file, detects the
 * delimiter and a header row, maps fields to columns, and inserts through the adapter in batches
 * or, with no adapter, in one SQLite transaction. Tabs are matched to the StdItems, Monster and
 * Magic tables by fixed caption fragments.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 数据导入导出管理器类
    /// 负责处理各种数据库表的导入导出，支持CSV和TXT文本格式
    /// 支持主键冲突处理等特性
    /// </summary>
    public static class ImportExportManager
    {
        // ===== 统一的导入导出核心功能 =====
        
        /// <summary>
        /// 更新主窗体状态栏
        /// </summary>
        /// <param name="message">要显示的消息</param>
        private static void UpdateStatusBar(string message)
        {
            // Finds the open form whose class is named Form1, then the first StatusStrip among its
            // direct child controls, and writes the message into the strip's first item if that
            // item is a ToolStripStatusLabel. Any missing piece just leaves the bar untouched.
            // Exceptions raised here only go to the console, so a status update does not interrupt
            // the export that called it.
            try
            {
                // 获取活动的Form1窗口
                var activeForm = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "Form1");
                if (activeForm != null)
                {
                    // 查找StatusStrip
                    var statusStrip = activeForm.Controls.OfType<StatusStrip>().FirstOrDefault();
                    if (statusStrip != null && statusStrip.Items.Count > 0)
                    {
                        // 查找第一个StatusLabel，通常是主要状态显示区域
                        var statusLabel = statusStrip.Items[0] as ToolStripStatusLabel;
                        if (statusLabel != null)
                        {
                            statusLabel.Text = message;
                            
                            // 5秒后清空状态
                            Task.Delay(5000).ContinueWith(_ =>
                            {
                                // The delay continuation runs on a thread-pool thread, so the
                                // reset is marshalled back to the form's UI thread with
                                // BeginInvoke instead of touching the label directly.
                                activeForm.BeginInvoke(new Action(() =>
                                {
                                    // The label goes back to 就绪 only if it still shows this
                                    // message. A newer message written within the five seconds is
                                    // left in place for its own timer.
                                    if (statusLabel.Text == message)
                                    {
                                        statusLabel.Text = "就绪";
                                    }
                                }));
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[导出] 更新状态栏失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 显示数据导入对话框
        /// 允许用户选择文件、文件格式、冲突处理方式等导入选项
        /// </summary>
        /// <param name="tabControl">标签控件，用于获取可用表字段</param>
        /// <param name="getCurrentDbPath">获取当前数据库路径的回调函数</param>
        /// <param name="refreshCallback">导入完成后的刷新回调函数</param>
        public static void ShowImportDialog(TabControl tabControl, Func<string> getCurrentDbPath = null, Action refreshCallback = null, string currentDirectory = null)
        {
            // Runs the whole import on the UI thread: it checks that a database is loaded, shows
            // ImportDataDialog, runs PerformImport with the chosen settings, then refreshes and
            // reports. When PerformImport throws, the refresh below does not run.
            try
            {
                // 检查是否已加载数据库
                if (tabControl.TabPages.Count <= 1) // 只有欢迎页面
                {
                    // A tab count of one or zero means only the welcome page is present, which is
                    // taken as no database loaded, and no dialog is opened.
                    MessageBox.Show("请先加载数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 使用独立的导入对话框
                var dialog = new ImportDataDialog();
                
                // 获取可用的表（用于显示选择的表名）
                var availableTables = GetAvailableTables(tabControl);
                // The dialog receives internal table names (StdItems, Monster, Magic) derived from
                // the tab captions, one per matching tab, not the captions themselves.
                dialog.SetAvailableTables(availableTables);
                
                // 设置默认路径
                if (!string.IsNullOrEmpty(currentDirectory))
                {
                    dialog.SetDefaultPath(currentDirectory);
                }
                
                // 显示对话框
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    var settings = dialog.GetImportSettings();
                    // ImportFromCsv checks the database path before ImportDataToDatabase picks the
                    // adapter route, which ignores that path. So getCurrentDbPath must return a
                    // non-empty path even when an adapter is set.
                    PerformImport(settings, getCurrentDbPath);
                    
                    // 判断是否为Xls格式
                    var adapter = DatabaseCrudManager.GetCurrentAdapter();
                    // The adapter kind is recognized only by its class name containing Xls. A null
                    // adapter counts as not Xls and takes the callback branch.
                    bool isXlsFormat = adapter != null && adapter.GetType().Name.Contains("Xls");
                    
                    if (isXlsFormat)
                    {
                        // Xls格式：通过主窗体的刷新方法重新加载数据
                        System.Threading.Thread.Sleep(200);
                        // After a 200 ms pause on the UI thread, the form's non-public instance
                        // method RefreshDatabase is found and invoked by reflection with no
                        // arguments. If the form or the method is not found, nothing is refreshed.
                        // refreshCallback runs in this branch only when the reflective call
                        // throws; Invoke reports such an exception wrapped in
                        // TargetInvocationException, which the catch also takes.
                        try
                        {
                            // 获取主窗体并执行刷新
                            var form1 = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "Form1");
                            if (form1 != null)
                            {
                                var method = form1.GetType().GetMethod("RefreshDatabase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (method != null)
                                {
                                    method.Invoke(form1, null);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // 刷新失败不阻塞用户
                            if (refreshCallback != null)
                            {
                                refreshCallback();
                            }
                        }
                    }
                    else
                    {
                        // SQL格式：执行刷新以显示数据库中的数据
                        if (refreshCallback != null)
                        {
                            // For every other adapter, or none, refreshCallback is the only
                            // refresh. When it is null, the grids keep showing what they showed
                            // before the import.
                            refreshCallback();
                        }
                    }
                    
                    // The success message follows a normal return from PerformImport; a cancel at
                    // a conflict prompt or a failed row throws instead.
                    MessageBox.Show("数据导入成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the import path, including OperationCanceledException from a
                // conflict prompt or from the fallback confirmation, is shown here with its
                // message and is not rethrown to the caller.
                MessageBox.Show($"导入数据时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 显示数据导出对话框
        /// 允许用户选择导出格式、表、导出模式等选项
        /// </summary>
        public static void ShowExportDialog(TabControl tabControl, Func<string> getCurrentDbPath = null, string currentDirectory = null)
        {
            // Only checks that a getCurrentDbPath callback was supplied. The callback itself is
            // not invoked on this path, because the export reads from the grids on the tabs.
            try
            {
                // 检查是否已加载数据库
                if (getCurrentDbPath == null)
                {
                    MessageBox.Show("请先选择数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 使用新的独立导出对话框
                var dialog = new ExportDataDialog();
                
                // 获取可用的表
                var availableTables = GetAvailableTables(tabControl);
                // An empty list means no tab caption contains any of the three known table
                // fragments, so the grid-based export has nothing to read.
                if (availableTables.Count == 0)
                {
                    MessageBox.Show("没有可导出的表", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                dialog.SetAvailableTables(availableTables);
                // A null directory is passed as an empty string, which leaves the choice of
                // default location to the dialog.
                dialog.SetDefaultPath(currentDirectory ?? "");
                
                // 设置导出回调
                dialog.SetExportCallback((settings) =>
                {
                    // The export runs inside this callback, when the dialog invokes it. Success is
                    // reported in the status bar and failure in a message box; nothing here closes
                    // the dialog.
                    try
                    {
                        int total = PerformExportFromUI(tabControl, settings);
                        // total counts data rows only, without the header line. For an all-tables
                        // export it is the sum over the tables that exported, and the file name is
                        // shown only for a single-table export.
                        UpdateStatusBar(settings.ExportAllTables
                            ? $"✅ 批量导出成功，共 {total} 条数据"
                            : $"✅ 导出成功，共 {total} 条数据 → {Path.GetFileName(settings.FilePath)}");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });
                
                // ShowDialog blocks until the dialog closes. Its result is not checked, because
                // exporting happens inside the callback.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 从当前UI执行导出操作（使用已过滤的数据）
        /// </summary>
        private static int PerformExportFromUI(TabControl tabControl, ExportSettings settings)
        {
            // Exports what the grid on the chosen tab holds. Hidden columns and hidden rows, such
            // as rows filtered out of view, are left out, and the try/catch rethrows unchanged so
            // errors reach the callback's message box. The return value is the number of data
            // lines written.
            try
            {
                // 如果是导出所有表，则循环处理每个表
                if (settings.ExportAllTables)
                {
                    return ExportAllTablesFromUI(tabControl, settings);
                }
                
                // 查找目标表的DataGridView
                var dataGridView = FindDataGridViewByTable(tabControl, settings.TargetTable);
                if (dataGridView == null)
                {
                    // A table name other than StdItems, Monster or Magic, or a table whose tab is
                    // not open, ends here with an exception.
                    throw new InvalidOperationException($"未找到表 {settings.TargetTable} 对应的数据视图");
                }
                
                // 确保导出目录存在
                var directory = Path.GetDirectoryName(settings.FilePath);
                // Path.GetDirectoryName gives an empty or null result for a bare file name. In
                // that case no folder is created and the file is written relative to the current
                // working directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // 从DataGridView获取数据
                var lines = new List<string>();
                
                // 添加字段名（如果需要）
                if (settings.IncludeHeader)
                {
                    var headers = new List<string>();
                    
                    // 如果是字段名导出模式，只使用NameField
                    if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                    {
                        // In name mode the header is the configured NameField, even when no grid
                        // column matches it.
                        headers.Add(settings.NameField);
                    }
                    else
                    {
                        // 全部字段模式 - 使用所有可见列
                        foreach (DataGridViewColumn column in dataGridView.Columns)
                        {
                            if (column.Visible)
                            {
                                headers.Add(column.Name); // 使用Name，因为这是系统字段名
                            }
                        }
                    }
                    
                    var headerLine = string.Join(settings.Delimiter.ToString(), headers);
                    
                    lines.Add(headerLine);
                }
                
                // 添加数据行
                int exportedCount = 0;
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    // IsNewRow excludes the blank placeholder row a grid shows when adding rows is
                    // allowed. Visible excludes rows hidden by filtering, so the file matches what
                    // the user sees.
                    if (!row.IsNewRow && row.Visible)
                    {
                        var rowData = new List<string>();
                        
                        // 如果是字段名导出模式，只导出指定字段的值
                        if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                        {
                            // The column is looked up by Name or HeaderText, ignoring case. If
                            // none matches, the row still produces a line, an empty one, and is
                            // still counted.
                            var columnIndex = FindColumnIndex(dataGridView, settings.NameField);
                            if (columnIndex >= 0)
                            {
                                // A null cell value becomes an empty field, so a null and an empty
                                // string export the same way.
                                rowData.Add(row.Cells[columnIndex].Value?.ToString() ?? "");
                            }
                        }
                        else
                        {
                            // 全部字段模式 - 导出所有可见列的值
                            foreach (DataGridViewColumn column in dataGridView.Columns)
                            {
                                if (column.Visible)
                                {
                                    rowData.Add(row.Cells[column.Index].Value?.ToString() ?? "");
                                }
                            }
                        }
                        
                        var rowLine = string.Join(settings.Delimiter.ToString(), rowData);
                        lines.Add(rowLine);
                        exportedCount++;
                    }
                }
                
                // 写入文件
                var encoding = GetEncodingFromString(settings.Encoding);
                
                // WriteAllLines replaces any existing file at the path, and an unknown encoding
                // name falls back to UTF-8.
                File.WriteAllLines(settings.FilePath, lines, encoding);
                
                // Only data lines are counted; the header line is not.
                return exportedCount;
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 导出所有表数据（UI导出）
        /// </summary>
        private static int ExportAllTablesFromUI(TabControl tabControl, ExportSettings settings)
        {
            // 获取所有可用的表
            var tables = new[] { "StdItems", "Monster", "Magic" };
            // The three tables are exported in this fixed order, each to its own file in the
            // folder of settings.FilePath. The file name the user chose is not used. Example:
            // Format csv in name mode gives 物品数据库_names.csv. A Format other than lowercase csv
            // gives a .txt extension.
            var tableNames = new Dictionary<string, string>
            {
                { "StdItems", "物品数据库" },
                { "Monster", "怪物数据库" },
                { "Magic", "技能数据库" }
            };
            
            int totalCount = 0;
            var exportedTables = new List<string>();
            var exportedPaths = new List<string>(); // 记录所有导出路径
            
            // 确保导出目录存在
            var baseDir = Path.GetDirectoryName(settings.FilePath);
            // The base folder is created once, before the loop. A null directory becomes an empty
            // string in Path.Combine, which gives a bare file name relative to the working
            // directory.
            if (!string.IsNullOrEmpty(baseDir) && !Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            
            // 为每个表生成独立的导出文件并导出
            foreach (var tableName in tables)
            {
                // Each table has its own try block, so a missing tab or a failed write is only
                // logged to the console and the remaining tables still export. The returned total
                // covers only the tables that succeeded.
                try
                {
                    // 查找对应的DataGridView
                    var dataGridView = FindDataGridViewByTable(tabControl, tableName);
                    if (dataGridView == null)
                    {
                        Console.WriteLine($"[导出] 未找到表 {tableName} 对应的数据视图，跳过");
                        continue;
                    }
                    
                    // 生成该表的导出文件路径
                    var tableDisplayName = tableNames[tableName];
                    var extension = settings.Format == "csv" ? ".csv" : ".txt";
                    var modeSuffix = settings.ExportMode == "name" ? "_names" : "";
                    var fileName = $"{tableDisplayName}{modeSuffix}{extension}";
                    var fullPath = Path.Combine(baseDir ?? "", fileName);
                    
                    // 名称字段（Magic使用MagName，其他使用Name）
                    var nameField = tableName == "Magic" ? "MagName" : "Name";
                    
                    // 创建该表的导出设置
                    var tableSettings = new ExportSettings
                    {
                        Format = settings.Format,
                        FilePath = fullPath,
                        Encoding = settings.Encoding,
                        Delimiter = settings.Delimiter,
                        TargetTable = tableName,
                        ExportMode = settings.ExportMode,
                        NameField = nameField,  // 设置字段名
                        IncludeHeader = settings.IncludeHeader,
                        ExportAllTables = false // 避免递归
                    };
                    
                    // 导出该表
                    var count = ExportSingleTableFromDataGridView(dataGridView, tableSettings);
                    // The NameField passed in comes from the table itself (MagName for Magic, Name
                    // otherwise) and replaces any field chosen in the dialog. ExportAllTables is
                    // false in these settings, so the single-table writer is used for each table.
                    totalCount += count;
                    exportedTables.Add($"{tableDisplayName} ({count}行)");
                    exportedPaths.Add(fullPath); // 记录路径
                    
                    // 导出完成时只记录到日志，不显示任何提示
                    Console.WriteLine($"[导出] 表 {tableDisplayName} 导出成功，共 {count} 行");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[导出] 表 {tableName} 导出失败: {ex.Message}");
                }
            }
            
            // 导出完成后，逐个打开所有导出的文件
            if (settings.OpenDirectoryAfterExport && exportedPaths.Count > 0)
            {
                // With OpenDirectoryAfterExport set, each exported file itself is opened with its
                // associated program through the shell, and a 200 ms pause spaces the launches
                // apart.
                foreach (var path in exportedPaths)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            // 使用默认程序打开文件
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = path,
                                UseShellExecute = true
                            });
                            
                            // 稍后让下一个文件打开（避免同时打开多个程序冲突）
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be opened is only logged. The export count is already
                        // final at this point.
                        Console.WriteLine($"[导出] 无法打开文件 {path}: {ex.Message}");
                    }
                }
            }
            
            return totalCount;
        }
        
        /// <summary>
        /// 导出单个表的数据
        /// </summary>
        private static int ExportSingleTableFromDataGridView(DataGridView dataGridView, ExportSettings settings)
        {
            // Builds the same lines as PerformExportFromUI from a grid the caller has already
            // located: an optional header, then one line per visible, non-new row, in the order of
            // the grid's Columns collection. It does not create folders; the caller does that. The
            // file is replaced if it exists, and the number of data lines is returned.
            var lines = new List<string>();
            
            // 添加字段名（如果需要）
            if (settings.IncludeHeader)
            {
                var headers = new List<string>();
                
                // 如果是字段名导出模式，只使用NameField
                if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                {
                    headers.Add(settings.NameField);
                }
                else
                {
                    // 全部字段模式 - 使用所有可见列
                    foreach (DataGridViewColumn column in dataGridView.Columns)
                    {
                        if (column.Visible)
                        {
                            headers.Add(column.Name);
                        }
                    }
                }
                
                var headerLine = string.Join(settings.Delimiter.ToString(), headers);
                lines.Add(headerLine);
            }
            
            // 添加数据行
            int exportedCount = 0;
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                if (!row.IsNewRow && row.Visible)
                {
                    var rowData = new List<string>();
                    
                    // 如果是字段名导出模式，只导出指定字段的值
                    if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                    {
                        // When NameField matches no column, each row gives an empty line that is
                        // still counted, as in PerformExportFromUI.
                        var columnIndex = FindColumnIndex(dataGridView, settings.NameField);
                        if (columnIndex >= 0)
                        {
                            rowData.Add(row.Cells[columnIndex].Value?.ToString() ?? "");
                        }
                    }
                    else
                    {
                        // 全部字段模式 - 导出所有可见列的值
                        foreach (DataGridViewColumn column in dataGridView.Columns)
                        {
                            if (column.Visible)
                            {
                                rowData.Add(row.Cells[column.Index].Value?.ToString() ?? "");
                            }
                        }
                    }
                    
                    var rowLine = string.Join(settings.Delimiter.ToString(), rowData);
                    lines.Add(rowLine);
                    exportedCount++;
                }
            }
            
            // 写入文件
            var encoding = GetEncodingFromString(settings.Encoding);
            File.WriteAllLines(settings.FilePath, lines, encoding);
            
            return exportedCount;
        }

        
        /// <summary>
        /// 按表名查找DataGridView
        /// </summary>
        private static DataGridView FindDataGridViewByTable(TabControl tabControl, string tableName)
        {
            // 表名到显示名称的映射
            var tableNames = new Dictionary<string, string>
            {
                { "StdItems", "物品" },
                { "Monster", "怪物" },
                { "Magic", "技能" }
            };
            
            // 查找对应的标签页
            string targetTabText = null;
            // Maps the internal table name to a short caption fragment. An unknown table name
            // leaves targetTabText null, so no tab matches and null is returned.
            if (tableNames.ContainsKey(tableName))
            {
                targetTabText = tableNames[tableName];
            }
            
            foreach (TabPage tabPage in tabControl.TabPages)
            {
                if (targetTabText != null && tabPage.Text.Contains(targetTabText))
                {
                    // Only the first tab whose caption contains the fragment is searched. If that
                    // tab holds no grid, null is returned without trying later tabs.
                    return FindDataGridViewInControl(tabPage);
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// 在控件中递归查找DataGridView
        /// </summary>
        private static DataGridView FindDataGridViewInControl(Control control)
        {
            // The search is depth-first in Controls order: the control itself is checked first,
            // then each child subtree in turn. The first grid found is returned, so a tab with
            // several grids yields the earliest one.
            if (control is DataGridView dgv) return dgv;
            
            foreach (Control child in control.Controls)
            {
                var found = FindDataGridViewInControl(child);
                if (found != null) return found;
            }
            
            return null;
        }
        
        /// <summary>
        /// 查找列的索引
        /// </summary>
        private static int FindColumnIndex(DataGridView dataGridView, string columnName)
        {
            // 按列名或列标题查找
            for (int i = 0; i < dataGridView.Columns.Count; i++)
            {
                // Both Name and HeaderText are compared ordinally, ignoring case, and the first
                // column matching either one wins. -1 means no match; callers then write no value
                // for that row.
                if (string.Equals(dataGridView.Columns[i].Name, columnName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dataGridView.Columns[i].HeaderText, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// 获取可用表列表
        /// </summary>
        private static List<string> GetAvailableTables(TabControl tabControl)
        {
            // Each tab with a caption adds at most one table name: the first one whose fragment
            // the caption contains. Two tabs that contain the same fragment add the same name
            // twice. The welcome page adds nothing unless its caption contains one of the
            // fragments.
            var tables = new List<string>();
            
            // 显示名称到表名的映射
            var tableNames = new Dictionary<string, string>
            {
                { "物品", "StdItems" },
                { "怪物", "Monster" },
                { "技能", "Magic" }
            };
            
            foreach (TabPage tabPage in tabControl.TabPages)
            {
                if (!string.IsNullOrEmpty(tabPage.Text))
                {
                    // 从标签页文本解析表名
                    string tabText = tabPage.Text;
                    
                    foreach (var kvp in tableNames)
                    {
                        if (tabText.Contains(kvp.Key))
                        {
                            tables.Add(kvp.Value);
                            break;
                        }
                    }
                }
            }
            
            return tables;
        }
        
        /// <summary>
        /// 执行导入操作
        /// </summary>
        private static void PerformImport(ImportSettings settings, Func<string> getCurrentDbPath = null)
        {
            // The format is lowercased first, so CSV, Txt and AUTO are accepted. All three go
            // through the same text parser, because the delimiter is detected from the data rather
            // than taken from the format. Any other value throws NotSupportedException.
            try
            {
                var format = settings.Format.ToLower();
                
                // auto 类型：用户不指定文件格式，直接当 CSV/TXT 文本数据处理
                if (format == "csv" || format == "txt" || format == "auto")
                {
                    ImportFromCsv(settings, getCurrentDbPath);
                }
                else
                {
                    throw new NotSupportedException($"不支持的文件格式: {settings.Format}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 显示冲突处理对话框
        /// </summary>
        private static string ShowConflictDialog(string tableName, int rowNumber, Dictionary<string, object> values)
        {
            // 显示冲突详情
            string conflictInfo = "";
            // Builds the key shown to the user from the record's values: M_ID for an adapter whose
            // class name contains Mdb, rowid for any other. The adapter import drops rowid from
            // records of non-Mdb databases, so SQLite conflicts show the missing-rowid text.
            bool isMdbDatabase = DatabaseCrudManager.GetCurrentAdapter()?.GetType().Name.Contains("Mdb") ?? false;
            
            if (isMdbDatabase && values.ContainsKey("M_ID"))
            {
                conflictInfo = $"M_ID={values["M_ID"]} (MDB主键)";
            }
            else if (!isMdbDatabase && values.ContainsKey("rowid"))
            {
                conflictInfo = $"rowid={values["rowid"]} (SQLite主键)";
            }
            else
            {
                conflictInfo = isMdbDatabase ? "主键冲突(缺少M_ID)" : "主键冲突(缺少rowid)";
            }
            
            var result = MessageBox.Show(
                $"导入第 {rowNumber} 行数据时发生主键冲突\n" +
                $"表: {tableName}\n" +
                $"冲突信息: {conflictInfo}\n\n" +
                $"请选择处理方式：",
                "主键冲突处理",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);
            
            // The choice takes two steps. No on the first box skips at once. Yes opens a second
            // box, where Yes updates and No skips. Cancel, or closing either box, returns cancel.
            // The strings update, skip and cancel are exactly what the caller switches on.
            switch (result)
            {
                case DialogResult.Yes:
                    // 再次询问是更新还是跳过
                    var subResult = MessageBox.Show(
                        "选择具体操作：\n\n" +
                        "是(Yes) - 更新现有记录\n" +
                        "否(No) - 跳过此记录",
                        "冲突处理选择",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);
                    
                    if (subResult == DialogResult.Yes)
                        return "update";
                    else if (subResult == DialogResult.No)
                        return "skip";
                    else
                        return "cancel";
                
                case DialogResult.No:
                    return "skip";
                
                case DialogResult.Cancel:
                default:
                    return "cancel";
            }
        }

        /// <summary>
        /// 解析导入数据（自动检测表头和分隔符）
        /// </summary>
        /// <param name="lines">导入数据行</param>
        /// <param name="tableName">目标表名</param>
        /// <param name="adapter">数据库适配器</param>
        /// <returns>解析结果</returns>
        private static ImportDataParseResult ParseImportData(string[] lines, string tableName, IDatabaseAdapter adapter)
        {
            // Turns raw lines into rows: it drops blank lines, detects the delimiter, splits every
            // line on it, and decides from the first line alone whether that line is a header. A
            // header goes to Headers, not to DataRows. Null or all-blank input returns an empty
            // result with no rows.
            var result = new ImportDataParseResult();
            
            if (lines == null || lines.Length == 0)
                return result;
            
            // 过滤掉空行
            var validLines = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            if (validLines.Length == 0)
                return result;
            
            // 检测最合适的分隔符
            result.DetectedDelimiter = DetectDelimiter(validLines);
            
            // 获取数据库表的列信息
            var dbColumns = adapter.GetTableColumns(tableName);
            // Column names are lowercased so the header test ignores case. dbColumns.Count also
            // caps how many first-line fields are examined.
            var dbColumnNames = dbColumns.Select(c => c.Name.ToLower()).ToHashSet();
            
            // 解析第一行以判断是否是表头
            var firstLineFields = validLines[0].Split(new[] { result.DetectedDelimiter }, StringSplitOptions.None);
            
            // 检测是否有表头
            result.HasHeader = IsHeaderRow(firstLineFields, dbColumnNames, dbColumns.Count);
            
            if (result.HasHeader)
            {
                result.Headers = firstLineFields.ToList();
                
                // 解析数据行
                for (int i = 1; i < validLines.Length; i++)
                {
                    // StringSplitOptions.None keeps empty fields, so a,,c yields three fields and
                    // positional mapping stays aligned with the columns.
                    var fields = validLines[i].Split(new[] { result.DetectedDelimiter }, StringSplitOptions.None);
                    result.DataRows.Add(fields);
                }
            }
            else
            {
                // 没有表头，所有行都是数据
                for (int i = 0; i < validLines.Length; i++)
                {
                    var fields = validLines[i].Split(new[] { result.DetectedDelimiter }, StringSplitOptions.None);
                    result.DataRows.Add(fields);
                }
            }
            
            return result;
        }

        /// <summary>
        /// 判断是否是表头行
        /// </summary>
        /// <param name="fields">第一行字段</param>
        /// <param name="dbColumnNames">数据库列名集合</param>
        /// <param name="expectedColumnCount">期望列数</param>
        /// <returns>是否是表头</returns>
        private static bool IsHeaderRow(string[] fields, HashSet<string> dbColumnNames, int expectedColumnCount)
        {
            // Looks at no more than the first ten fields, fewer if the row or the table is
            // shorter. It counts the non-numeric fields that equal a column name or contain a
            // common field-name fragment, and calls the row a header when more than half of them
            // do. Example: Idx, Name, StdMode, 5 against a 30-column table checks 4 fields; the
            // first three match, 3/4 = 0.75 > 0.5, so the row is a header.
            if (fields == null || fields.Length == 0)
                return false;
            
            int matchCount = 0;
            // Exactly half is not enough: 2 of 4 gives 0.5, which is not greater than 0.5. With a
            // table reporting no columns, checkCount is 0, and 0.0/0 is NaN, which compares false,
            // so the row is treated as data.
            int checkCount = Math.Min(fields.Length, Math.Min(expectedColumnCount, 10)); // 只检查前10个字段
            
            for (int i = 0; i < checkCount; i++)
            {
                // Fields that parse as numbers never count toward a header, so a first row of
                // purely numeric values is always data.
                var field = fields[i].Trim();
                
                // 如果字段明显是文本（不是数字），更可能是表头
                if (!string.IsNullOrEmpty(field) && 
                    !double.TryParse(field, out _))
                {
                    // 检查字段名是否匹配数据库列名（忽略大小写）
                    if (dbColumnNames.Contains(field.ToLower()))
                    {
                        matchCount++;
                    }
                    // 或者至少看起来像字段名（包含常见的字段名特征）
                    else if (IsLikelyFieldName(field))
                    {
                        matchCount++;
                    }
                }
            }
            
            // 如果超过50%的字段匹配，认为是表头
            return (double)matchCount / checkCount > 0.5;
        }

        /// <summary>
        /// 判断字符串是否可能是字段名
        /// </summary>
        /// <param name="field">字段内容</param>
        /// <returns>是否可能是字段名</returns>
        private static bool IsLikelyFieldName(string field)
        {
            // A substring test against a fixed list of lowercase fragments, so any text containing
            // one of them counts, not only real column names. For example, Paid contains id and
            // HP_Max contains hp.
            if (string.IsNullOrEmpty(field))
                return false;
            
            field = field.Trim();
            
            // 常见字段名模式
            var commonPatterns = new[] 
            { 
                "id", "name", "type", "value", "count", "level", "hp", "mp", "ac", "dc", "mc", "sc",
                "idx", "stdmode", "shape", "weight", "looks", "price", "job", "need", "color"
            };
            
            var lowerField = field.ToLower();
            return commonPatterns.Any(pattern => lowerField.Contains(pattern));
        }

        /// <summary>
        /// 创建字段映射策略
        /// </summary>
        /// <param name="parseResult">解析结果</param>
        /// <param name="columns">数据库列信息</param>
        /// <returns>字段映射策略</returns>
        private static FieldMappingStrategy CreateFieldMappingStrategy(ImportDataParseResult parseResult, List<ColumnInfo> columns)
        {
            // Maps field positions to columns. With a header, position i maps to the column whose
            // name equals header i after trimming and lowercasing. Without one, position i maps to
            // columns[i], in the order the adapter returned the columns.
            var strategy = new FieldMappingStrategy
            {
                HasHeader = parseResult.HasHeader,
                Columns = columns
            };
            
            if (parseResult.HasHeader && parseResult.Headers.Count > 0)
            {
                // 建立字段名称映射
                strategy.FieldToColumnMap = new Dictionary<int, ColumnInfo>();
                // Keys are lowercased names, so two columns whose names differ only in case make
                // ToDictionary throw ArgumentException.
                var columnDict = columns.ToDictionary(c => c.Name.ToLower(), c => c);
                
                // Each header field is matched to a column by name, whatever its position. A header
                // name that matches no column gets no entry, and that field is dropped from every row.
                for (int i = 0; i < parseResult.Headers.Count; i++)
                {
                    var headerName = parseResult.Headers[i].Trim().ToLower();
                    if (columnDict.TryGetValue(headerName, out var columnInfo))
                    {
                        strategy.FieldToColumnMap[i] = columnInfo;
                    }
                }
            }
            else
            {
                // 没有表头，使用顺序映射
                strategy.FieldToColumnMap = new Dictionary<int, ColumnInfo>();
                // Example without a header: for columns Idx, Name, StdMode, the row
                // 7,Sword,5,extra maps 7 to Idx, Sword to Name and 5 to StdMode. The fourth field
                // has no entry and is dropped. A row with only two fields leaves StdMode unset.
                for (int i = 0; i < columns.Count; i++)
                {
                    strategy.FieldToColumnMap[i] = columns[i];
                }
            }
            
            return strategy;
        }
        
        /// <summary>
        /// 应用字段映射到数据行
        /// </summary>
        /// <param name="row">数据行</param>
        /// <param name="strategy">映射策略</param>
        /// <param name="values">输出值字典</param>
        /// <param name="shouldLog">是否需要调试日志</param>
        /// <param name="readOnlyFields">只读字段集合（主键字段，AutoNumber字段等）</param>
        private static void ApplyFieldMapping(string[] row, FieldMappingStrategy strategy, Dictionary<string, object> values, bool shouldLog, HashSet<string> readOnlyFields)
        {
            // Fills values for one row, keyed by the column's own name as the adapter returned it.
            // Read-only fields (checked with the set's comparer, which ignores case in both
            // callers) and blank fields are left out of values entirely. If a header names the
            // same column twice, the later field wins.
            for (int i = 0; i < row.Length; i++)
            {
                if (strategy.FieldToColumnMap.TryGetValue(i, out var columnInfo))
                {
                    var value = row[i];
                    
                    // 跳过只读字段，避免"不能损坏现有索引"错误
                    var columnName = columnInfo.Name;
                    if (readOnlyFields.Contains(columnName))
                    {
                        continue;
                    }
                    
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // 根据数据库列类型转换值
                        var convertedValue = ConvertValue(value, columnInfo.DataType);
                        values[columnName] = convertedValue;
                    }
                }
            }
        }

        /// <summary>
        /// 检测导入数据的字段分隔符
        /// </summary>
        /// <param name="lines">数据行</param>
        /// <returns>检测到的分隔符</returns>
        private static char DetectDelimiter(string[] lines)
        {
            // Scores each candidate on the first five lines, skipping any blank ones among them
            // without replacing them. A candidate's score is its average field count times the
            // number of lines whose count is within 1 of that average. Example: three lines a,b,c
            // give comma 3 x 3 = 9 and tab 1 x 3 = 3, so comma wins. A delimiter absent from every
            // line still scores the line count, since each line then has one field.
            if (lines == null || lines.Length == 0)
                return ',';
            
            var sampleLines = lines.Take(Math.Min(5, lines.Length)).Where(line => !string.IsNullOrWhiteSpace(line));
            var delimiters = new[] { ',', '\t', ';', '|' };
            
            // 统计每个分隔符在样本中的分布
            var delimiterScores = new Dictionary<char, int>();
            
            foreach (var delimiter in delimiters)
            {
                delimiterScores[delimiter] = 0;
                var fieldCounts = new List<int>();
                
                foreach (var line in sampleLines)
                {
                    var fields = line.Split(delimiter);
                    fieldCounts.Add(fields.Length);
                }
                
                if (fieldCounts.Count > 0)
                {
                    // 计算字段数的一致性（一致性越高分数越高）
                    var avgCount = fieldCounts.Average();
                    var consistency = fieldCounts.Count(c => Math.Abs(c - avgCount) <= 1); // 允许一定误差
                    // The product is truncated to int. On a tie, the entry the dictionary
                    // enumerates first wins, because OrderByDescending keeps equal keys in their
                    // original order.
                    delimiterScores[delimiter] = (int)(avgCount * consistency); // 综合平均字段数和一致性
                }
            }
            
            // 选择分数最高的分隔符
            var bestDelimiter = delimiterScores.OrderByDescending(kvp => kvp.Value).First().Key;
            
            return bestDelimiter;
        }
        
        /// <summary>
        /// 从CSV格式导入数据到数据库
        /// 支持编辑区内容和文件两种数据来源
        /// </summary>
        private static void ImportFromCsv(ImportSettings settings, Func<string> getCurrentDbPath = null)
        {
            // 获取数据内容
            string[] lines;
            // Takes the edit-area text if it holds anything but whitespace, otherwise the file. It
            // splits that text into rows and hands them to ImportDataToDatabase, where header
            // detection and field mapping happen. Splitting the edit text on both \r and \n with
            // RemoveEmptyEntries turns \r\n line ends into single breaks and drops empty lines.
            if (!string.IsNullOrWhiteSpace(settings.DataContent))
            {
                // 优先使用编辑区内容
                lines = settings.DataContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else if (!string.IsNullOrEmpty(settings.FilePath) && File.Exists(settings.FilePath))
            {
                // 从文件读取
                lines = File.ReadAllLines(settings.FilePath, Encoding.GetEncoding(settings.Encoding));
            }
            else
            {
                throw new InvalidOperationException("请在编辑区输入数据或选择有效的文件路径");
            }
            // Only an empty file reaches this exception. Non-blank edit-area text always yields at
            // least one entry.
            if (lines.Length == 0)
            {
                throw new InvalidOperationException("文件为空");
            }
            
            // 自动检测分隔符
            char detectedDelimiter = DetectDelimiter(lines);
            // 解析数据行（适用于文件数据和剪贴板数据）
            var data = new List<string[]>();
            // The delimiter detected here is used only to split the rows. ParseImportData detects
            // a delimiter again after the rows are rejoined with tabs.
            bool firstDataRowProcessed = false;
            
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                    
                // 解析当前行 - 直接使用检测到的分隔符
                string[] row;
                if (detectedDelimiter == '\t')
                {
                    row = line.Split(new[] { '\t' }, StringSplitOptions.None);
                }
                else
                {
                    row = line.Split(new[] { detectedDelimiter }, StringSplitOptions.None);
                }
                
                // 清理每个字段的前后空白和引号
                for (int j = 0; j < row.Length; j++)
                {
                    // Each field is trimmed, then any leading and trailing double quotes are
                    // removed; a field written as "Sword" with quotes becomes Sword. The line has
                    // already been split at this point, so the quotes play no part in where fields
                    // break.
                    row[j] = row[j].Trim().Trim('"');
                }
                
                // 第一行数据行的处理
                if (!firstDataRowProcessed && row.Length > 0)
                {
                    // 检查第一个字段是否是数字
                    if (int.TryParse(row[0].Trim(), out _))
                    {
                        // 第一个字段是数字，这是数据行
                        data.Add(row);
                        // Both branches add the row unchanged, so the first row stays in data
                        // whether or not its first field is numeric; ParseImportData later decides
                        // whether it is a header.
                        firstDataRowProcessed = true;
                    }
                    else
                    {
                        // 第一个字段不是数字，可能是表头
                        data.Add(row);
                        firstDataRowProcessed = true;
                    }
                }
                else
                {
                    // 不是第一行或已经处理过第一行，直接添加
                    data.Add(row);
                }
            }
            
            if (data.Count == 0)
            {
                throw new InvalidOperationException("没有有效的数据行");
            }

            // 执行导入
            var dbPath = getCurrentDbPath?.Invoke() ?? GetCurrentDatabasePath();
            // A null result from the callback, or no callback at all, falls to
            // GetCurrentDatabasePath and then ends in this exception.
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new InvalidOperationException("无法获取当前数据库路径");
            }
            
            ImportDataToDatabase(dbPath, settings.TargetTable, data, settings);
        }
        
        /// <summary>
        /// 导出数据到文件
        /// </summary>
        private static void PerformExport(ExportSettings settings, Func<string> getCurrentDbPath = null)
        {
            // Export route that reads from the database instead of the grids. Only csv and txt are
            // accepted, in any letter case, and both produce the same delimited text.
            try
            {
                if (settings.Format.ToLower() == "csv" || settings.Format.ToLower() == "txt")
                {
                    ExportToCsv(settings, getCurrentDbPath);
                }
                else
                {
                    throw new NotSupportedException($"不支持的文件格式: {settings.Format}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 导出到CSV文件
        /// </summary>
        private static void ExportToCsv(ExportSettings settings, Func<string> getCurrentDbPath = null)
        {
            // 确保目录存在
            var directory = Path.GetDirectoryName(settings.FilePath);
            // Creates the target folder first. A non-empty database path is required even when the
            // adapter route is taken, because the path check comes before ExportDataFromDatabase
            // chooses its route.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            var dbPath = getCurrentDbPath?.Invoke() ?? GetCurrentDatabasePath();
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new InvalidOperationException("无法获取当前数据库路径");
            }
            
            ExportDataFromDatabase(dbPath, settings);
            
            // 导出完成后在资源管理器中定位文件
            try
            {
                // explorer.exe /select, opens a folder window with the exported file highlighted.
                // The quotes keep a path with spaces as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + settings.FilePath + "\"");
            }
            catch
            {
                // 忽略打开资源管理器的错误，因为这不影响导出成功
            }
        }
        
        /// <summary>
        /// 获取当前数据库路径的占位方法
        /// 导出时由调用者传入实际路径
        /// </summary>
        private static string GetCurrentDatabasePath()
        {
            // Callers that pass no path callback get this value, which the empty-path checks in
            // ImportFromCsv and ExportToCsv turn into an exception.
            return "";
        }
        
        /// <summary>
        /// 转义SQL标识符中的右方括号
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            // Doubles each closing bracket so a name can sit inside brackets in SQL: a]b becomes
            // a]]b and is written [a]]b]. A null name returns null.
            return name?.Replace("]", "]]");
        }
        
        /// <summary>
        /// 将数据导入到数据库
        /// </summary>
        private static void ImportDataToDatabase(string dbPath, string tableName, List<string[]> data, ImportSettings settings)
        {
            // 检查是否有数据需要导入
            if (data.Count == 0)
            {
                return;
            }
            
            // 优先使用数据库适配器（适配器已打开MDB）
            var adapter = DatabaseCrudManager.GetCurrentAdapter();
            // Whenever DatabaseCrudManager has a current adapter, the adapter route is taken and
            // dbPath is not used.
            if (adapter != null)
            {
                ImportWithAdapter(adapter, tableName, data, settings);
                return;
            }
            
            // 降级模式：使用SQLite直接连接（可能不兼容MDB）
            // 添加用户知情提示
            var confirmResult = MessageBox.Show(
                $"检测到数据库适配器不可用，系统将使用SQLite降级模式进行导入。\n\n" +
                $"降级模式说明：\n" +
                $"• 使用基础SQLite连接进行批量导入\n" +
                $"• 可能缺少某些高级功能和优化\n" +
                $"• 导入性能可能较慢\n\n" +
                $"是否继续使用降级模式导入数据？",
                "数据库降级模式确认",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            
            // Only Yes continues. No throws OperationCanceledException, which ShowImportDialog
            // shows as an error, and nothing is written.
            if (confirmResult != DialogResult.Yes)
            {
                // 用户取消降级模式，应该抛出异常让上层重试
                throw new OperationCanceledException("用户取消了降级模式导入操作");
            }
            
            // Data Source is the bare path; Microsoft.Data.Sqlite's default mode opens the file
            // there, or creates it if it is missing.
            var connectionString = $"Data Source={dbPath};";
            
            try
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    
                    // 开始事务
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Everything below, including the optional DELETE, runs in one
                        // transaction. An exception reaching the catch at the end rolls all of it
                        // back, so the table is left as it was before the import.
                        try
                        {
                            // 检查表是否存在
                            var columns = GetTableColumns(connection, tableName, transaction);
                            if (columns.Count == 0)
                            {
                                throw new InvalidOperationException($"表 {tableName} 不存在或没有列");
                            }
                            
                            // 创建适配器并解析导入数据
                            var dummyAdapter = new SqliteAdapter(connectionString);
                            // The rows were already split once, so they are rejoined with a tab and
                            // detection runs again on the joined text. A field that itself
                            // contains a tab is split into two fields at this point.
                            var parseResult = ParseImportData(data.Select(row => string.Join("\t", row)).ToArray(), tableName, dummyAdapter);
                            
                            // 清空表数据（如果选择）
                            if (settings.ClearTable)
                            {
                                var deleteSql = $"DELETE FROM [{EscapeIdentifier(tableName)}]";
                                using (var deleteCommand = new SqliteCommand(deleteSql, connection, transaction))
                                {
                                    deleteCommand.ExecuteNonQuery();
                                }
                            }
                            
                            // 获取数据库列信息
                            var dbColumns = dummyAdapter.GetTableColumns(tableName);
                            
                            // 创建字段映射策略
                            var mappingStrategy = CreateFieldMappingStrategy(parseResult, dbColumns);
                            
                            // 批量插入数据
                            int autoIndex = 0;
                            
                            // 检查是否需要自动生成Idx（仅对StdItems表）
                            bool isStdItemsTable = tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase);
                            
                            // 如果是StdItems且不是清空表，尝试获取下一个可用的Idx值
                            if (isStdItemsTable && !settings.ClearTable)
                            {
                                // For StdItems, new Idx values continue after the largest stored
                                // one: with MAX(Idx) = 41 the first imported row gets 42. An empty
                                // table gives NULL, which leaves autoIndex at 0, and after
                                // clearing, numbering also starts at 0.
                                try
                                {
                                    var maxIdxSql = $"SELECT MAX([Idx]) FROM [{EscapeIdentifier(tableName)}] WHERE [Idx] IS NOT NULL";
                                    using (var maxCommand = new SqliteCommand(maxIdxSql, connection, transaction))
                                    {
                                        var result = maxCommand.ExecuteScalar();
                                        if (result != null && result != DBNull.Value)
                                        {
                                            autoIndex = Convert.ToInt32(result) + 1;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    autoIndex = 0; // 失败时从0开始
                                }
                            }
                            else if (isStdItemsTable && settings.ClearTable)
                            {
                                // 清空表的情况下，直接从0开始
                                autoIndex = 0;
                            }
                            
                            // 构建INSERT语句
                            var fieldNames = mappingStrategy.FieldToColumnMap.Values.Select(c => c.Name).Distinct().ToList();
                            // The columns are the distinct mapped column names, so each appears
                            // once even if a header named it twice. Example: mapped Idx and Name
                            // give INSERT INTO [StdItems] ([Idx], [Name]) VALUES (@Idx, @Name).
                            var fields = string.Join(", ", fieldNames.Select(c => $"[{EscapeIdentifier(c)}]"));
                            var parameters = string.Join(", ", fieldNames.Select(c => $"@{c}"));
                            
                            var insertSql = $"INSERT INTO [{EscapeIdentifier(tableName)}] ({fields}) VALUES ({parameters})";
                            // skip becomes INSERT OR IGNORE, so a row that violates a uniqueness
                            // constraint is dropped without error. update becomes INSERT OR
                            // REPLACE, which deletes the conflicting stored row and inserts the
                            // new one. Any other value keeps the plain INSERT, and its failures
                            // are handled per row below.
                            if (settings.ConflictHandling == "skip")
                            {
                                insertSql = $"INSERT OR IGNORE INTO [{EscapeIdentifier(tableName)}] ({fields}) VALUES ({parameters})";
                            }
                            else if (settings.ConflictHandling == "update")
                            {
                                insertSql = $"INSERT OR REPLACE INTO [{EscapeIdentifier(tableName)}] ({fields}) VALUES ({parameters})";
                            }
                            
                            // 批量导入数据
                            // 获取适配器信息以正确判断数据库类型
                            var currentAdapter = DatabaseCrudManager.GetCurrentAdapter();
                            // The adapter is queried again here. On this route it was null when
                            // checked above, so unless it has been set since, the name is empty
                            // and rowid, not M_ID, is treated as read-only.
                            var dbTypeName = currentAdapter?.GetType().Name ?? "";
                            // 定义主键和自动编号字段
                            var readOnlyFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                            {
                                "AutoNumber", "Identity"
                            };
                            // 根据数据库类型判断主键字段
                            bool isMdbDb = dbTypeName.Contains("Mdb");
                            if (isMdbDb)
                            {
                                readOnlyFields.Add("M_ID");
                            }
                            else
                            {
                                readOnlyFields.Add("rowid");
                            }
                            
                            using (var command = new SqliteCommand(insertSql, connection, transaction))
                            {
                                for (int rowIndex = 0; rowIndex < parseResult.DataRows.Count; rowIndex++)
                                {
                                    var row = parseResult.DataRows[rowIndex];
                                    
                                    try
                                    {
                                        // One command is reused for every row, so its parameters
                                        // are cleared before the current row's values are bound.
                                        command.Parameters.Clear();
                                        
                                        // 应用字段映射
                                        var values = new Dictionary<string, object>();
                                        bool shouldLog = rowIndex < 3;
                                        ApplyFieldMapping(row, mappingStrategy, values, shouldLog, readOnlyFields);
                                        
                                        // 对于StdItems表，自动生成Idx
                                        if (isStdItemsTable)
                                        {
                                            // Idx is generated for every StdItems row and replaces
                                            // any Idx in the imported data. The counter advances
                                            // before the insert runs, so a row that fails still
                                            // uses up its number.
                                            values["Idx"] = autoIndex;
                                            autoIndex++; // 递增Idx确保唯一性
                                        }
                                        
                                        // 添加参数
                                        foreach (var param in values)
                                        {
                                            command.Parameters.AddWithValue($"@{param.Key}", param.Value ?? DBNull.Value);
                                        }
                                        // A blank or missing field is NULL: every column of the
                                        // INSERT gets its parameter.
                                        foreach (var name in fieldNames.Where(n => !values.ContainsKey(n)))
                                        {
                                            command.Parameters.AddWithValue($"@{name}", DBNull.Value);
                                        }
                                        
                                        command.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only with error does a failed row stop the import: the
                                        // thrown exception reaches the outer catch, which rolls
                                        // back every row inserted so far. With any other setting,
                                        // a failed row is dropped without a count or a message.
                                        if (settings.ConflictHandling == "error")
                                        {
                                            throw new Exception($"导入数据时发生错误: {ex.Message}\n\n解决方案:\n1. 选择'导入前清空表数据'选项\n2. 选择'跳过记录'以忽略冲突记录\n3. 选择'覆盖记录'以用新数据替换现有记录");
                                        }
                                    }
                                }
                            }

                            // Commit runs once, after all rows. Until then, other connections see
                            // none of this import's changes.
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        
        /// <summary>
        /// 字段映射策略类
        /// </summary>
        private class FieldMappingStrategy
        {
            /// <summary>
            /// HasHeader and Columns are copied from the parse result and the table.
            /// ApplyFieldMapping reads only FieldToColumnMap.
            /// </summary>
            public bool HasHeader { get; set; }
            public List<ColumnInfo> Columns { get; set; }
            /// <summary>
            /// Keys are zero-based field positions in a row and values are the target columns. A
            /// position with no entry is not imported.
            /// </summary>
            public Dictionary<int, ColumnInfo> FieldToColumnMap { get; set; }
        }
        
        /// <summary>
        /// 从数据库导出数据
        /// </summary>
        private static void ExportDataFromDatabase(string dbPath, ExportSettings settings)
        {
            // 优先使用数据库适配器（避免连接冲突）
            var adapter = DatabaseCrudManager.GetCurrentAdapter();
            // The direct SQLite connection below is used only when no current adapter exists. It
            // reads the whole table, or only NameField in name mode.
            if (adapter != null)
            {
                ExportWithAdapter(adapter, settings);
                return;
            }
            
            // 降级模式：使用直接连接
            var connectionString = $"Data Source={dbPath};";
            
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                
                // 构建查询SQL
                string sql;
                if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                {
                    sql = $"SELECT [{EscapeIdentifier(settings.NameField)}] FROM [{EscapeIdentifier(settings.TargetTable)}]";
                }
                else
                {
                    sql = $"SELECT * FROM [{EscapeIdentifier(settings.TargetTable)}]";
                }
                
                using (var command = new SqliteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    var lines = new List<string>();
                    
                    // 添加表头（如果需要）
                    if (settings.IncludeHeader)
                    {
                        var headers = new List<string>();
                        // Header names come from the reader, so they follow the query's column
                        // order and spelling.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            headers.Add(reader.GetName(i));
                        }
                        lines.Add(string.Join(settings.Delimiter.ToString(), headers));
                    }
                    
                    // 添加数据行
                    while (reader.Read())
                    {
                        var values = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // NULL columns come back as DBNull, whose text is empty, so they
                            // export as empty fields.
                            values.Add(reader.GetValue(i)?.ToString() ?? "");
                        }
                        lines.Add(string.Join(settings.Delimiter.ToString(), values));
                    }
                    
                    // 写入文件
                    File.WriteAllLines(settings.FilePath, lines, Encoding.GetEncoding(settings.Encoding));
                }
            }
        }
        
        /// <summary>
        /// 获取表的列名
        /// </summary>
        private static List<string> GetTableColumns(SqliteConnection connection, string tableName, SqliteTransaction transaction)
        {
            // Returns the column names in declared order. A table that does not exist yields an
            // empty list rather than an exception, which the caller treats as a missing table.
            var columns = new List<string>();
            
            // The command joins the pending transaction; the provider refuses one without it.
            var sql = $"PRAGMA table_info([{EscapeIdentifier(tableName)}])";
            using (var command = new SqliteCommand(sql, connection, transaction))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(1)); // 列名在第二列
                }
            }
            
            return columns;
        }
        
        /// <summary>
        /// 外部调用的导入方法
        /// </summary>
        public static void ImportData(TabControl tabControl, Action refreshCallback = null, Func<string> getCurrentDbPath = null, string currentDirectory = null)
        {
            // ImportData takes its parameters in a different order from ShowImportDialog, so the
            // arguments are reordered when passed on.
            ShowImportDialog(tabControl, getCurrentDbPath, refreshCallback, currentDirectory);
        }

        /// <summary>
        /// 导出数据主方法
        /// 提供统一的导出入口，根据表控件和回调函数执行导出操作
        /// </summary>
        public static void ExportData(TabControl tabControl, Func<string> getCurrentDbPath = null, string currentDirectory = null)
        {
            // Passes its arguments straight through to the export dialog.
            ShowExportDialog(tabControl, getCurrentDbPath, currentDirectory);
        }
        #region 数据库适配器方法
        
        /// <summary>
        /// 使用数据库适配器导出数据（避免连接冲突）
        /// </summary>
        private static void ExportWithAdapter(IDatabaseAdapter adapter, ExportSettings settings)
        {
            // Reads the whole table through the adapter into a DataTable and writes it out. In
            // name mode only NameField is written, but the full table is still loaded. Column
            // order follows the DataTable's Columns. Console lines trace the header choice, the
            // line count, the encoding and the first three lines.
            try
            {
                Console.WriteLine($"[适配器导出] 开始导出 - 表: {settings.TargetTable}, 包含字段名: {settings.IncludeHeader}");
                
                // 获取表数据
                System.Data.DataTable dataTable;
                if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                {
                    // 字段名导出模式 - 获取所有数据然后提取需要的列
                    dataTable = adapter.GetTableData(settings.TargetTable);
                }
                else
                {
                    // 全部字段模式
                    dataTable = adapter.GetTableData(settings.TargetTable);
                }
                
                var lines = new List<string>();
                
                // 添加字段名（如果需要）
                if (settings.IncludeHeader)
                {
                    Console.WriteLine($"[适配器导出] 添加字段名到导出文件");
                    var headers = new List<string>();
                    
                    // 如果是字段名导出模式，只使用NameField
                    if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                    {
                        // With a header, a missing NameField is reported by this exception.
                        // Without a header this check is skipped, and the first row's
                        // row[settings.NameField] throws from DataRow instead.
                        if (dataTable.Columns.Contains(settings.NameField))
                        {
                            headers.Add(settings.NameField);
                            Console.WriteLine($"[适配器导出] 字段名模式 - 字段: {settings.NameField}");
                        }
                        else
                        {
                            throw new InvalidOperationException($"表 {settings.TargetTable} 中不存在字段 {settings.NameField}");
                        }
                    }
                    else
                    {
                        // 全部字段模式 - 使用所有可用字段
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            headers.Add(column.ColumnName);
                        }
                        Console.WriteLine($"[适配器导出] 全部字段模式 - 字段数: {headers.Count}, 字段: [{string.Join(", ", headers.Take(10))}...]");
                    }
                    
                    var headerLine = string.Join(settings.Delimiter.ToString(), headers);
                    lines.Add(headerLine);
                    Console.WriteLine($"[适配器导出] 字段名行: {headerLine}");
                }
                else
                {
                    Console.WriteLine($"[适配器导出] 跳过字段名，直接导出数据");
                }
                
                // 添加数据行
                foreach (DataRow row in dataTable.Rows)
                {
                    var values = new List<string>();
                    
                    // 如果是字段名导出模式，只导出指定字段的值
                    if (settings.ExportMode == "name" && !string.IsNullOrEmpty(settings.NameField))
                    {
                        // DBNull values give empty text.
                        values.Add(row[settings.NameField]?.ToString() ?? "");
                    }
                    else
                    {
                        // 全部字段模式 - 导出所有列的值
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            values.Add(row[column]?.ToString() ?? "");
                        }
                    }
                    
                    var dataLine = string.Join(settings.Delimiter.ToString(), values);
                    lines.Add(dataLine);
                }
                
                // 写入文件
                var encoding = GetEncodingFromString(settings.Encoding);
                
                Console.WriteLine($"[适配器导出] 写入文件: {settings.FilePath}, 总行数: {lines.Count}, 编码: {settings.Encoding}");
                
                // 先输出前3行用于调试
                Console.WriteLine($"[适配器导出] 文件前3行预览:");
                for (int i = 0; i < Math.Min(3, lines.Count); i++)
                {
                    Console.WriteLine($"[适配器导出] 第{i+1}行: {lines[i]}");
                }
                
                File.WriteAllLines(settings.FilePath, lines, encoding);
                
                Console.WriteLine($"[适配器导出] 文件写入完成");
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 使用数据库适配器导入数据（避免连接冲突）
        /// </summary>
        private static void ImportWithAdapter(IDatabaseAdapter adapter, string tableName, List<string[]> data, ImportSettings settings)
        {
            // Imports through the adapter in stages. Every row is parsed and mapped, then records
            // are inserted in batches of up to 1000 with InsertRecords. When a batch fails, its
            // records are retried one by one with InsertRecord, and the user is asked at each key
            // conflict. Counters track imported, skipped and failed records; any failure turns
            // into an exception at the end, and a cancel at a prompt stops at once.
            try
            {
                int importedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;
                
                // 获取列信息
                var columns = adapter.GetTableColumns(tableName);
                if (columns.Count == 0)
                {
                    throw new InvalidOperationException($"表 {tableName} 不存在或没有列");
                }
                
                // 解析导入数据（自动检测表头）
                // 已拆分的行用制表符重新连接（字段中的逗号、分号不会再被拆开）
                var parseResult = ParseImportData(data.Select(row => string.Join("\t", row)).ToArray(), tableName, adapter);
                
                // Input made only of a header line ends here, before the table is cleared or
                // anything is written.
                if (parseResult.DataRows.Count == 0)
                {
                    return;
                }
                
                
                // 清空表数据（如果选择）
                if (settings.ClearTable)
                {
                    try
                    {
                        adapter.ClearTable(tableName);
                    }
                    catch (Exception ex)
                    {
                        // 清除失败时抛出异常，因为用户明确选择了清除选项
                        throw new InvalidOperationException($"清空表 {tableName} 失败: {ex.Message}", ex);
                    }
                }
                
                // 通过适配器类型判断数据库类型
                bool isMdbDatabase = adapter.GetType().Name.Contains("Mdb");
                
                // 获取主键字段信息 - 基于数据库类型判断
                HashSet<string> readOnlyFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AutoNumber", "Identity" };
                
                // MDB: M_ID stays in the record, where an 更新 at a conflict finds the stored
                // record by it; MdbAdapter's inserts leave M_ID out themselves.
                if (!isMdbDatabase)
                {
                    readOnlyFields.Add("rowid");
                }
                
                // 列结构字典
                Dictionary<string, ColumnInfo> columnStructure = new Dictionary<string, ColumnInfo>();
                foreach (var col in columns)
                {
                    columnStructure[col.Name.ToLower()] = col;
                }
                
                var mappingStrategy = CreateFieldMappingStrategy(parseResult, columns);
                
                // Idx自动编号（使用数据转换后的值）
                int autoIndex = 0;
                bool isStdItemsTable = tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase);
                
                // 获取当前最大Idx值（在开始导入前）
                if (isStdItemsTable && !settings.ClearTable)
                {
                    // The next Idx is the largest non-null stored Idx plus one, taken from a full
                    // read of the table. With no stored values, DefaultIfEmpty(-1) makes it 0;
                    // stored values 0 to 41 give 42. Any failure while reading or converting
                    // starts numbering at 0.
                    try
                    {
                        var currentData = adapter.GetTableData(tableName);
                        if (currentData.Columns.Contains("Idx"))
                        {
                            autoIndex = currentData.AsEnumerable()
                                .Where(row => row["Idx"] != DBNull.Value)
                                .Select(row => Convert.ToInt32(row["Idx"]))
                                .DefaultIfEmpty(-1)
                                .Max() + 1;
                        }
                    }
                    catch (Exception)
                    {
                        autoIndex = 0;
                    }
                }
                else if (isStdItemsTable && settings.ClearTable)
                {
                    autoIndex = 0;
                }
                
                // 收集所有处理好的记录
                List<Dictionary<string, object>> allRecords = new List<Dictionary<string, object>>();
                
                // 预处理所有行
                for (int i = 0; i < parseResult.DataRows.Count; i++)
                {
                    var row = parseResult.DataRows[i];
                    
                    try
                    {
                        var values = new Dictionary<string, object>();
                        bool shouldLog = i < 5 || (i % 50 == 0);
                        ApplyFieldMapping(row, mappingStrategy, values, shouldLog, readOnlyFields);
                        
                        // 对StdItems表自动生成Idx
                        if (isStdItemsTable)
                        {
                            // Idx is set on every StdItems record and replaces any imported Idx,
                            // so such records never end up with zero values.
                            values["Idx"] = autoIndex;
                            autoIndex++;
                        }
                        
                        // A record with no values, because all its fields are blank or read-only,
                        // is not imported and not counted. The flush check sits inside this
                        // branch, so an empty last row does not trigger the final flush; the block
                        // after the loop writes what remains.
                        if (values.Count > 0)
                        {
                            allRecords.Add(values);
                            
                            // 批量提交（每1000条记录提交一次，平衡性能和内存）
                            if (allRecords.Count >= 1000 || i == parseResult.DataRows.Count - 1)
                            {
                                try
                                {
                                    // Example: 2500 non-empty rows flush after the 1000th and
                                    // 2000th records and at the last row with the remaining 500.
                                    adapter.InsertRecords(tableName, allRecords);
                                    importedCount += allRecords.Count;
                                    
                                    allRecords.Clear();
                                }
                                catch (Exception)
                                {
                                    // 如果批量插入失败，回退到单条插入
                                    foreach (var singleRecord in allRecords)
                                    {
                                        try
                                        {
                                            adapter.InsertRecord(tableName, singleRecord);
                                            importedCount++;
                                        }
                                        catch (Exception insertEx)
                                        {
                                            // 处理主键冲突
                                            if (insertEx.Message.Contains("UNIQUE constraint failed") || 
                                                insertEx.Message.Contains("PRIMARY KEY constraint failed") ||
                                                insertEx.Message.Contains("duplicate key"))
                                            {
                                                // Conflicts are recognized only from the exception
                                                // text: SQLite's UNIQUE or PRIMARY KEY constraint
                                                // messages, or duplicate key. Each one prompts the
                                                // user for that record. Any other single-insert
                                                // failure is counted as an error and the loop moves
                                                // on.
                                                string conflictAction = ShowConflictDialog(tableName, i + 1, singleRecord);
                                                
                                                switch (conflictAction)
                                                {
                                                    case "skip":
                                                        skippedCount++;
                                                        break;
                                                    case "update":
                                                        try
                                                        {
                                                            // 更新逻辑需要主键条件
                                                            var whereCondition = new Dictionary<string, object>();
                                                            
                                                            // 优先检查M_ID（MDB数据库的主键）
                                                            if (DatabaseCrudManager.GetCurrentAdapter()?.GetType().Name.Contains("Mdb") == true)
                                                            {
                                                                // A record without a non-null M_ID cannot be
                                                                // updated. The exception thrown for it is caught
                                                                // below and counted as an error.
                                                                if (singleRecord.ContainsKey("M_ID") && singleRecord["M_ID"] != null)
                                                                {
                                                                    whereCondition["M_ID"] = singleRecord["M_ID"];
                                                                }
                                                                else
                                                                {
                                                                    throw new InvalidOperationException($"MDB数据库记录缺少必需的主键字段M_ID，无法执行更新操作。表: {tableName}");
                                                                }
                                                            }
                                                            // SQLite：rowid是只读字段，不在导入记录中；按冲突的唯一约束列定位现有记录
                                                            else if (insertEx.Message.Contains("UNIQUE constraint failed: "))
                                                            {
                                                                // The constrained columns are read back from the
                                                                // message text. Example: failed: StdItems.Name'.
                                                                // trims to StdItems.Name after removing trailing
                                                                // dots and quotes, and is split on comma-space. The
                                                                // part after the last dot, Name, becomes a WHERE key
                                                                // with the record's value, or null if the record has
                                                                // none.
                                                                string constraintColumns = insertEx.Message.Substring(insertEx.Message.IndexOf("UNIQUE constraint failed: ") + "UNIQUE constraint failed: ".Length).TrimEnd('.', '\'');
                                                                foreach (string column in constraintColumns.Split(new[] { ", " }, StringSplitOptions.None))
                                                                {
                                                                    string name = column.Substring(column.LastIndexOf('.') + 1);
                                                                    whereCondition[name] = singleRecord.TryGetValue(name, out var value) ? value : null;
                                                                }
                                                            }
                                                            // 对于SQLite数据库，使用rowid作为主键
                                                            else if (singleRecord.ContainsKey("rowid") && singleRecord["rowid"] != null)
                                                            {
                                                                whereCondition["rowid"] = singleRecord["rowid"];
                                                            }
                                                            else
                                                            {
                                                                throw new InvalidOperationException($"SQLite数据库记录缺少必需的主键字段rowid，无法执行更新操作。表: {tableName}");
                                                            }
                                                            
                                                            // The stored record keeps its key and, for StdItems, its Idx: the
                                                            // Idx generated for a new row is not written over it.
                                                            var updateValues = singleRecord.Where(field => !whereCondition.ContainsKey(field.Key) && !(isStdItemsTable && field.Key == "Idx"))
                                                                .ToDictionary(field => field.Key, field => field.Value);
                                                            // Only fields outside the WHERE keys are written. If
                                                            // none are left, no update runs, yet the record
                                                            // still counts as imported.
                                                            if (updateValues.Count > 0) adapter.UpdateRecord(tableName, updateValues, whereCondition);
                                                            importedCount++;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            errorCount++;
                                                        }
                                                        break;
                                                    case "cancel":
                                                    default:
                                                        // Cancel leaves the method at once. Earlier batches
                                                        // stay written, the remaining rows are not
                                                        // processed, and the caller shows this instead of
                                                        // its success message.
                                                        throw new OperationCanceledException($"导入已取消：已导入 {importedCount} 条，其余数据未导入"); // 提前退出导入过程
                                                }
                                            }
                                            else
                                            {
                                                errorCount++;
                                            }
                                        }
                                    }
                                    
                                    // The batch buffer is emptied whether the single inserts
                                    // succeeded, were skipped or failed, so the next rows start a
                                    // new batch.
                                    allRecords.Clear(); // 清空缓存继续批量操作
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancel passes through this catch so that the broader one below cannot
                        // turn it into an error count.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Any other failure while mapping or flushing this row adds one error, and
                        // the loop continues with the next row.
                        errorCount++;
                    }
                }
                
                // 处理剩余的未提交记录
                if (allRecords.Count > 0)
                {
                    // Writes the records left when the last row did not trigger a flush. Failures
                    // here are counted without any conflict prompt.
                    try
                    {
                        adapter.InsertRecords(tableName, allRecords);
                        importedCount += allRecords.Count;
                    }
                    catch (Exception)
                    {
                        // 回退到单条插入处理剩余记录
                        foreach (var singleRecord in allRecords)
                        {
                            try
                            {
                                adapter.InsertRecord(tableName, singleRecord);
                                importedCount++;
                            }
                            catch (Exception)
                            {
                                errorCount++;
                            }
                        }
                    }
                }

                // 有失败的行时报告结果，而不是显示导入成功
                if (errorCount > 0)
                {
                    // Example: 98 imported, 0 skipped and 2 failed produce an exception whose
                    // message lists all three counts, and ShowImportDialog shows it as an import
                    // error.
                    throw new InvalidOperationException($"已导入 {importedCount} 条，跳过 {skippedCount} 条，{errorCount} 条导入失败");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// 将字符串值转换为目标数据类型
        /// </summary>
        private static object ConvertValue(string value, Type targetType)
        {
            // Converts text by exact target type: int, double, decimal, DateTime and bool,
            // nullable or not. Any other type, including long, short and string, gets the text
            // back unchanged. Unparsable text gives the type's default (0, 0.0, 0M,
            // DateTime.MinValue, false) and a console line. Parsing of double, decimal and
            // DateTime uses the current culture's formats.
            try
            {
                // 空值处理
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A blank value gives zero for the three numeric types and an empty string for
                    // every other type, DateTime and bool included. ApplyFieldMapping skips blank
                    // fields before calling, so it never reaches this branch.
                    if (targetType == typeof(int) || targetType == typeof(int?))
                        return 0;
                    if (targetType == typeof(double) || targetType == typeof(double?))
                        return 0.0;
                    if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                        return 0M;
                    return string.Empty;
                }
                
                // 数字类型转换
                if (targetType == typeof(int) || targetType == typeof(int?))
                {
                    if (int.TryParse(value, out int intValue))
                        return intValue;
                    Console.WriteLine($"[类型转换] 整数转换失败: '{value}' -> 使用默认值 0");
                    return 0;
                }
                
                if (targetType == typeof(double) || targetType == typeof(double?))
                {
                    if (double.TryParse(value, out double doubleValue))
                        return doubleValue;
                    Console.WriteLine($"[类型转换] 浮点数转换失败: '{value}' -> 使用默认值 0.0");
                    return 0.0;
                }
                
                if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                {
                    if (decimal.TryParse(value, out decimal decimalValue))
                        return decimalValue;
                    Console.WriteLine($"[类型转换] 小数转换失败: '{value}' -> 使用默认值 0");
                    return 0M;
                }
                
                // 日期类型转换
                if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                {
                    if (DateTime.TryParse(value, out DateTime dateValue))
                        return dateValue;
                    Console.WriteLine($"[类型转换] 日期转换失败: '{value}' -> 使用默认值");
                    return DateTime.MinValue;
                }
                
                // 布尔类型转换
                if (targetType == typeof(bool) || targetType == typeof(bool?))
                {
                    // bool.TryParse accepts true or false in any case. Otherwise an integer
                    // decides, with 0 meaning false and any other value true, so 2 gives true and
                    // yes gives false.
                    if (bool.TryParse(value, out bool boolValue))
                        return boolValue;
                    // 尝试从数字转换（0=false, 非0=true）
                    if (int.TryParse(value, out int numValue))
                        return numValue != 0;
                    Console.WriteLine($"[类型转换] 布尔值转换失败: '{value}' -> 使用默认值 false");
                    return false;
                }
                
                // 字符串类型直接返回
                return value;
            }
            catch (Exception ex)
            {
                // The catch returns the same defaults as the parse failures above.
                Console.WriteLine($"[类型转换] 转换异常: '{value}' -> {targetType.Name}, 错误: {ex.Message}");
                
                // 返回默认值
                if (targetType == typeof(int) || targetType == typeof(int?))
                    return 0;
                if (targetType == typeof(double) || targetType == typeof(double?))
                    return 0.0;
                if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                    return 0M;
                if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                    return DateTime.MinValue;
                if (targetType == typeof(bool) || targetType == typeof(bool?))
                    return false;
                
                return string.Empty;
            }
        }
        
        /// <summary>
        /// 根据编码名称获取编码对象
        /// </summary>
        private static Encoding GetEncodingFromString(string encodingName)
        {
            // Maps a name to an Encoding, ignoring case. Null or unknown names, and any failure
            // during lookup, fall back to UTF-8. Registering CodePagesEncodingProvider makes GBK
            // and GB2312 available on .NET Core and later, where Encoding.GetEncoding does not
            // know them by default.
            try
            {
                // 确保注册了代码页编码提供程序
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                
                switch (encodingName?.ToLower())
                {
                    case "utf-8":
                    case "utf8":
                        // Encoding.UTF8 writes a byte-order mark at the start of a file written
                        // with File.WriteAllLines.
                        return Encoding.UTF8;
                    case "gbk":
                        return Encoding.GetEncoding("GBK");
                    case "gb2312":
                        return Encoding.GetEncoding("GB2312");
                    case "ascii":
                        return Encoding.ASCII;
                    case "unicode":
                        // unicode here means UTF-16 little-endian.
                        return Encoding.Unicode;
                    default:
                        return Encoding.UTF8;
                }
            }
            catch (Exception)
            {
                return Encoding.UTF8;
            }
        }
        #endregion
    }
}
