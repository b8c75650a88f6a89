/*
 * Connects the folder picker and the database-type radio buttons to the path search in
 * DatabasePathHelper and to loading through DatabaseOperationManager. SelectDirectory and
 * ProcessDirectoryChange locate a database, save its path, tick the matching radio button through
 * the callback and load the data. OnDatabaseRadioButtonClicked checks that a database of the
 * clicked type exists before letting the choice stand. The shared _isAutoSelecting flag is raised
 * only around the callback, so the click handler, if the callback triggers it, returns at once
 * instead of searching and loading a second time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 数据库路径管理器
    /// 负责处理数据库路径的选择、验证和智能识别逻辑
    /// </summary>
    public static class DatabasePathManager
    {
        #region 私有字段

        /// <summary>自动选择标志，防止重复触发</summary>
        private static bool _isAutoSelecting = false;

        #endregion

        #region 核心路径处理方法

        /// <summary>
        /// 处理目录选择对话框
        /// </summary>
        /// <param name="textBox1">路径显示文本框</param>
        /// <param name="selectedDirectory">当前选择的目录</param>
        /// <param name="databaseControls">数据库控件集合</param>
        /// <param name="selectRadioButtonCallback">单选按钮选择回调</param>
        /// <returns>选择后的目录路径</returns>
        public static string SelectDirectory(TextBox textBox1, string? selectedDirectory, DatabaseOperationManager.DatabaseControls? databaseControls, Action<string> selectRadioButtonCallback)
        {
            // The dialog is disposed on leaving the block, including on cancel.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择服务端目录";
                dialog.ShowNewFolderButton = false;

                // 智能初始路径设置
                string? initialPath = ConfigurationManager.LoadLastDbPath();
                // The saved path from configuration takes precedence over the current selection.
                // Either one is used only if the folder still exists; otherwise the dialog opens
                // at its default.
                if (!string.IsNullOrEmpty(initialPath) && System.IO.Directory.Exists(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }
                else if (!string.IsNullOrEmpty(selectedDirectory) && System.IO.Directory.Exists(selectedDirectory))
                {
                    dialog.SelectedPath = selectedDirectory;
                }

                // Cancel skips everything and returns the previous selection.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string inputPath = dialog.SelectedPath;
                    Console.WriteLine($"[路径管理] === 开始处理用户选择的目录 ===");
                    Console.WriteLine($"[路径管理] 用户选择路径: {inputPath}");

                    // 使用智能路径识别功能
                    string gameRootDir = DatabasePathHelper.FindGameRootDirectory(inputPath);
                    // Unlike ProcessDirectoryChange, this path climbs from a data, Envir, Mir200,
                    // Mud2 or DB folder to the root before searching, so the text box shows the
                    // root, not the folder picked.
                    Console.WriteLine($"[路径管理] 智能识别根目录: {gameRootDir}");

                    // 查找数据库文件
                    var (found, dbPath, dbType) = DatabasePathHelper.FindDatabaseInDirectory(gameRootDir);
                    Console.WriteLine($"[路径管理] 数据库查找最终结果: found={found}, path={dbPath}, type={dbType}");

                    if (found && !string.IsNullOrEmpty(dbPath))
                    {
                        textBox1.Text = gameRootDir;
                        // SaveDbPath receives the local FindGameRootDirectory, which returns its
                        // argument unchanged, not DatabasePathHelper's climbing version.
                        ConfigurationManager.SaveDbPath(dbPath, FindGameRootDirectory);

                        if (!string.IsNullOrEmpty(dbType))
                        {
                            // The flag is raised only for the callback. If ticking the radio
                            // button fires OnDatabaseRadioButtonClicked, that handler returns true
                            // at once instead of searching, and loading then happens once below
                            // with the detected type.
                            _isAutoSelecting = true;
                            selectRadioButtonCallback(dbType);
                            _isAutoSelecting = false;
                        }

                        if (databaseControls != null)
                        {
                            // Loading is skipped when no controls are supplied; the path is still
                            // shown and saved.
                            DatabaseOperationManager.LoadDatabaseData(dbPath, databaseControls, dbType);
                        }

                        return gameRootDir;
                    }

                    // 在子目录中搜索数据库
                    var (subFound, subDbPath, subDbType) = DatabasePathHelper.SearchDatabaseInSubdirectories(gameRootDir, 3);
                    // The subfolder search goes three levels deep, one more than
                    // ProcessDirectoryChange uses. The text box still shows the recognized root,
                    // not the subfolder that held the database.
                    if (subFound && !string.IsNullOrEmpty(subDbPath))
                    {
                        // 找到数据库，自动选择根目录并加载数据
                        textBox1.Text = gameRootDir;
                        ConfigurationManager.SaveDbPath(subDbPath, FindGameRootDirectory);

                        if (!string.IsNullOrEmpty(subDbType))
                        {
                            _isAutoSelecting = true;
                            selectRadioButtonCallback(subDbType);
                            _isAutoSelecting = false;
                        }

                        // 加载数据库数据
                        if (databaseControls != null)
                        {
                            DatabaseOperationManager.LoadDatabaseData(subDbPath, databaseControls, subDbType);
                        }

                        return gameRootDir;
                    }

                    // 在目标目录中未找到数据库文件，显示路径并提示用户手动选择数据库类型
                    textBox1.Text = gameRootDir;

                    // With no database found, the root is still shown and returned, but nothing is
                    // saved or loaded.
                    MessageBox.Show("在选择的目录中未找到支持的数据库文件。\n支持的数据库类型：ApexM2.db, GEEM2.db, HeroDB.MDB\n请手动选择数据库类型或选择包含数据库文件的目录。", "未找到数据库", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    return gameRootDir;
                }
            }

            return selectedDirectory!;
        }

        /// <summary>
        /// 处理数据库类型单选按钮点击
        /// </summary>
        /// <param name="dbType">数据库类型</param>
        /// <param name="selectedDirectory">当前选择的目录</param>
        /// <param name="textBox1">路径显示文本框</param>
        /// <param name="databaseControls">数据库控件集合</param>
        /// <returns>是否继续默认行为</returns>
        public static bool OnDatabaseRadioButtonClicked(string dbType, string? selectedDirectory, TextBox textBox1, DatabaseOperationManager.DatabaseControls? databaseControls)
        {
            // 如果是自动选择触发的事件，直接返回
            if (_isAutoSelecting)
            {
                // The return value tells the caller whether the radio button may become checked.
                // During an automatic selection the check is allowed without searching, because
                // the code that raised the flag loads the data itself.
                return true;
            }

            // 确定要使用的目录路径
            string? currentDir = selectedDirectory;
            // The text box is the fallback source of the folder when no directory is selected; it
            // is used as given, with no climbing to a root.
            if (string.IsNullOrEmpty(currentDir))
            {
                currentDir = textBox1.Text;
            }

            // 验证目录路径
            if (string.IsNullOrEmpty(currentDir))
            {
                MessageBox.Show("请先选择数据库目录", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false; // 阻止选中状态改变
            }

            // 使用智能搜索功能
            var (found, dbPath, detectedDbType) = DatabasePathHelper.FindDatabaseInDirectory(currentDir);

            // 如果找到数据库，且检测到的类型与单选按钮类型相同，则正常加载数据
            if (found && !string.IsNullOrEmpty(dbPath))
            {
                // 特殊处理：XLS数据库类型识别
                bool dbTypeMatches = string.Equals(detectedDbType, dbType, StringComparison.OrdinalIgnoreCase) ||
                                   (IsXlsType(detectedDbType) && IsXlsType(dbType));

                // Types match ignoring case, and the two XLS spellings count as one type, so
                // clicking XLS数据库 accepts a detected XLS.
                if (dbTypeMatches)
                {
                    // 数据库类型匹配，立即加载数据（不需要SaveDbPath，因为目录未改变）
                    if (databaseControls != null)
                    {
                        // The type passed on is the detected one, which for XLS may be spelled
                        // differently from the clicked type.
                        DatabaseOperationManager.LoadDatabaseData(dbPath, databaseControls, detectedDbType);
                    }

                    return true; // 允许选中状态改变
                }
                else
                {
                    // 数据库类型不匹配：先在目录中找单选按钮自己的数据库文件
                    string? ownDbPath = FindDatabaseFile(currentDir, GetDatabaseFileName(dbType));
                    // A mismatch means another database type was found first. This looks for the
                    // clicked type's own file name in the classic folder layout before going to
                    // subfolders.
                    if (ownDbPath != null)
                    {
                        if (databaseControls != null)
                        {
                            // The data is loaded with the clicked type, since the file found is
                            // the one named for it.
                            DatabaseOperationManager.LoadDatabaseData(ownDbPath, databaseControls, dbType);
                        }

                        return true; // 允许选中状态改变
                    }

                    // 仍未找到，尝试在子目录中搜索
                    var (subFound, subDbPath, subDbType) = DatabasePathHelper.SearchDatabaseInSubdirectories(currentDir, 3);

                    // Only the first database the subfolder search reaches is compared. If its
                    // type differs, the click is refused even when a matching database lies in
                    // another subfolder.
                    bool subDbTypeMatches = string.Equals(subDbType, dbType, StringComparison.OrdinalIgnoreCase) ||
                                          (IsXlsType(subDbType) && IsXlsType(dbType));

                    if (subFound && !string.IsNullOrEmpty(subDbPath) && subDbTypeMatches)
                    {
                        // 在子目录中找到匹配的数据库，加载数据
                        if (databaseControls != null)
                        {
                            DatabaseOperationManager.LoadDatabaseData(subDbPath, databaseControls, subDbType);
                        }

                        return true; // 允许选中状态改变
                    }
                }
            }
            else
            {
                // 未找到数据库文件，尝试在子目录中搜索
                var (subFound, subDbPath, subDbType) = DatabasePathHelper.SearchDatabaseInSubdirectories(currentDir, 3);

                // The same type rule applies here: a subfolder result of any type counts only when
                // it matches the click.
                bool subDbTypeMatches = string.Equals(subDbType, dbType, StringComparison.OrdinalIgnoreCase) ||
                                      (IsXlsType(subDbType) && IsXlsType(dbType));

                if (subFound && !string.IsNullOrEmpty(subDbPath) && subDbTypeMatches)
                {
                    // 在子目录中找到匹配的数据库，加载数据
                    if (databaseControls != null)
                    {
                        DatabaseOperationManager.LoadDatabaseData(subDbPath, databaseControls, subDbType);
                    }

                    return true; // 允许选中状态改变
                }
            }

            // 没有找到匹配的数据库，阻止用户切换
            string requiredDbFile = GetDatabaseFileName(dbType);
            // This is reached on every path that found no matching database. For an unrecognized
            // type GetDatabaseFileName gives an empty name, so the message names no file.
            MessageBox.Show($"在目录 {currentDir} 及其子目录中未找到数据库文件 {requiredDbFile}。\n" +
                           $"请确认选择了正确的服务端目录。",
                          "未找到数据库",
                          MessageBoxButtons.OK,
                          MessageBoxIcon.Warning);
            return false; // 阻止选中状态改变
        }

        #endregion

        #region 私有辅助方法

        /// <summary>
        /// 判断是否为XLS类型
        /// </summary>
        /// <param name="dbType">数据库类型</param>
        /// <returns>是否为XLS类型</returns>
        private static bool IsXlsType(string? dbType)
        {
            if (string.IsNullOrEmpty(dbType)) return false;
            // ToUpper uses the current culture, so xls or Xls both become XLS and match; XLS数据库
            // also matches, since its Chinese part is unchanged.
            string upperType = dbType.ToUpper();
            return upperType == "XLS" || upperType == "XLS数据库";
        }

        /// <summary>
        /// 获取数据库文件名
        /// </summary>
        /// <param name="dbType">数据库类型</param>
        /// <returns>数据库文件名</returns>
        private static string GetDatabaseFileName(string dbType)
        {
            // Matching ignores case, so apexm2.db maps to ApexM2.db. Both XLS spellings map to one
            // combined text naming three spreadsheet files.
            switch (dbType.ToUpper())
            {
                case "APEXM2.DB":
                    return "ApexM2.db";
                case "GEEM2.DB":
                    return "GEEM2.db";
                case "HERODB.MDB":
                    return "HeroDB.MDB";
                case "XLS数据库":
                    return "cfg_item.xls / cfg_monster.xls / cfg_magic.xls";
                case "XLS":
                    return "cfg_item.xls / cfg_monster.xls / cfg_magic.xls";
                default:
                    return ""; // 空文件名也是允许的
            }
        }

        /// <summary>
        /// 查找数据库文件
        /// </summary>
        /// <param name="rootDir">根目录</param>
        /// <param name="dbFileName">数据库文件名</param>
        /// <returns>数据库文件路径，如果未找到则返回null</returns>
        private static string? FindDatabaseFile(string rootDir, string dbFileName)
        {
            // 可能的数据库路径
            string[] possiblePaths = {
                Path.Combine(rootDir, "Mud2", "DB", dbFileName),
                Path.Combine(rootDir, "mud2", "DB", dbFileName),        // 小写mud2
                Path.Combine(rootDir, "Mud2", "db", dbFileName),       // 小写DB
                Path.Combine(rootDir, "mud2", "db", dbFileName),       // 全小写
                Path.Combine(rootDir, "DB", dbFileName),               // 直接在根目录下的DB文件夹
                Path.Combine(rootDir, "db", dbFileName),               // 直接在根目录下的db文件夹
                Path.Combine(rootDir, dbFileName)                     // 直接在根目录下
            };

            // First pass: an exact-name File.Exists over the seven candidates in order, where the
            // first hit wins.
            string? dbFilePath = null;
            foreach (string possiblePath in possiblePaths)
            {
                if (File.Exists(possiblePath))
                {
                    dbFilePath = possiblePath;
                    break;
                }
            }

            // 如果没有找到数据库文件，尝试搜索可能的子目录
            if (string.IsNullOrEmpty(dbFilePath))
            {
                // Second pass, run only after the exact pass fails: the same folders are listed,
                // so a name differing only in case still matches, such as heroDB.mdb for
                // HeroDB.MDB.
                var searchDirs = new[] {
                    Path.Combine(rootDir, "Mud2", "DB"),
                    Path.Combine(rootDir, "mud2", "DB"),        // 小写mud2
                    Path.Combine(rootDir, "Mud2", "db"),       // 小写DB
                    Path.Combine(rootDir, "mud2", "db"),       // 全小写
                    Path.Combine(rootDir, "DB"),               // 直接在根目录下的DB文件夹
                    Path.Combine(rootDir, "db"),               // 直接在根目录下的db文件夹
                    rootDir                                    // 直接在根目录下
                };

                foreach (string searchDir in searchDirs)
                {
                    if (Directory.Exists(searchDir))
                    {
                        // A listing failure in one folder moves on to the next.
                        try
                        {
                            // 搜索该目录下的所有文件
                            var files = Directory.GetFiles(searchDir, "*.*", SearchOption.TopDirectoryOnly);
                            var matchedFile = files.FirstOrDefault(f =>
                                Path.GetFileName(f).Equals(dbFileName, StringComparison.OrdinalIgnoreCase));

                            if (!string.IsNullOrEmpty(matchedFile))
                            {
                                dbFilePath = matchedFile;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // 忽略搜索错误，继续尝试其他目录
                        }
                    }
                }
            }

            // Null when neither pass found the file.
            return dbFilePath;
        }

        /// <summary>
        /// 查找游戏根目录（直接返回传入的路径）
        /// </summary>
        /// <param name="selectedPath">用户选择的路径</param>
        /// <returns>游戏根目录</returns>
        private static string FindGameRootDirectory(string selectedPath)
        {
            // Callers here get back exactly the path they pass, with no climbing to a server root.
            return selectedPath;
        }

        #endregion

        /// <summary>
        /// 处理目录变化的核心逻辑
        /// </summary>
        /// <param name="inputPath">用户输入的路径</param>
        /// <param name="databaseControls">数据库操作控件</param>
        /// <param name="selectRadioButtonCallback">选择单选按钮回调</param>
        /// <returns>是否找到并加载了数据库</returns>
        public static bool ProcessDirectoryChange(string inputPath,
            DatabaseOperationManager.DatabaseControls databaseControls,
            Action<string> selectRadioButtonCallback)
        {
            // Any exception is logged and reported as false, so callers cannot tell an error from
            // a folder with no database.
            try
            {
                // inputPath is used as given, since the local FindGameRootDirectory does not
                // climb; a selected data or Mud2 folder is searched as its own root.
                var gameRootDir = FindGameRootDirectory(inputPath);
                var (found, dbPath, dbType) = DatabasePathHelper.FindDatabaseInDirectory(gameRootDir);
                if (found && !string.IsNullOrEmpty(dbPath))
                {
                    // The path is saved before the radio button is ticked and before loading, so
                    // it is stored even if loading then throws and the method returns false.
                    ConfigurationManager.SaveDbPath(dbPath, FindGameRootDirectory);

                    if (!string.IsNullOrEmpty(dbType))
                    {
                        _isAutoSelecting = true;
                        selectRadioButtonCallback(dbType);
                        _isAutoSelecting = false;
                    }

                    if (databaseControls != null)
                    {
                        DatabaseOperationManager.LoadDatabaseData(dbPath, databaseControls, dbType);
                    }

                    return true;
                }

                // The fallback goes two levels below the folder, against three in SelectDirectory
                // and SmartDatabaseSearch.
                var (subFound, subDbPath, subDbType) = DatabasePathHelper.SearchDatabaseInSubdirectories(gameRootDir, maxDepth: 2);
                if (subFound && !string.IsNullOrEmpty(subDbPath))
                {
                    ConfigurationManager.SaveDbPath(subDbPath, FindGameRootDirectory);

                    if (!string.IsNullOrEmpty(subDbType))
                    {
                        _isAutoSelecting = true;
                        selectRadioButtonCallback(subDbType);
                        _isAutoSelecting = false;
                    }

                    if (databaseControls != null)
                    {
                        DatabaseOperationManager.LoadDatabaseData(subDbPath, databaseControls, subDbType);
                    }

                    return true;
                }

                // Neither pass found a database, so nothing is saved, selected or loaded.
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] ProcessDirectoryChange失败: {ex.Message}");
                return false;
            }
        }
    }
}
