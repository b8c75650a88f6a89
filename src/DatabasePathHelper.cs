/*
 * Turns a folder the user picked into a server root, then finds a database under it: either an XLS
 * spreadsheet set or a classic database file. FindGameRootDirectory climbs from a data, Envir,
 * Mir200, Mud2 or DB folder up to the root. FindDatabaseInDirectory then runs the XLS search
 * before the classic one, and each search probes a fixed list of candidate folders and stops at
 * the first hit. SearchDatabaseInSubdirectories repeats that probe depth-first in nested folders,
 * and SmartDatabaseSearch chains all three steps into one result with an error text. For XLS the
 * reported path is the root folder; for classic databases it is the file itself.
 */
using System;
using System.IO;
using System.Linq;

namespace AldaLia
{
    /// <summary>
    /// 数据库路径助手类
    /// 负责数据库文件的路径识别、智能定位和显示判断
    /// </summary>
    public class DatabasePathHelper
    {
        /// <summary>
        /// 判断是否应该显示指定的表
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns>是否显示</returns>
        public static bool ShouldDisplayTable(string tableName)
        {
            // A null or empty name is refused without consulting DisplayTables; any other name is
            // shown only if that collection contains it, using whatever comparison its Contains
            // applies.
            return !string.IsNullOrEmpty(tableName) && DatabaseConstants.DisplayTables.Contains(tableName);
        }

        /// <summary>
        /// 智能识别正确的根目录
        /// 支持用户选择文件夹、文件或者任意目录，程序会自动定位正确的根目录
        /// </summary>
        /// <param name="selectedPath">用户选择的路径</param>
        /// <returns>识别的根目录</returns>
        public static string FindGameRootDirectory(string selectedPath)
        {
            // A null input comes back as an empty string, so callers never get null. A path ending
            // in a separator gives an empty folder name below, so none of the name checks match
            // and such a path is always returned unchanged.
            if (string.IsNullOrEmpty(selectedPath))
                return selectedPath ?? string.Empty;

            // 获取用户选择的目录名
            string selectedDirName = Path.GetFileName(selectedPath);

            // 1. XLS数据库检测：用户选择data文件夹 -> /Mir200/Envir/data
            if (selectedDirName?.Equals("data", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Each parent must match by name, ignoring case, before the climb goes on. If any
                // link of data → Envir → Mir200 fails, control falls through to the later checks
                // with the original path. Example: D:\Game\Mir200\Envir\data climbs to D:\Game.
                string? envirDir = Path.GetDirectoryName(selectedPath);
                if (!string.IsNullOrEmpty(envirDir) && Path.GetFileName(envirDir)?.Equals("Envir", StringComparison.OrdinalIgnoreCase) == true)
                {
                    string? mir200Dir = Path.GetDirectoryName(envirDir);
                    if (!string.IsNullOrEmpty(mir200Dir) && Path.GetFileName(mir200Dir)?.Equals("Mir200", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // If Mir200 sits at a drive root, as in C:\Mir200\Envir\data, its parent
                        // C:\ becomes the root.
                        string? rootDir = Path.GetDirectoryName(mir200Dir);
                        if (!string.IsNullOrEmpty(rootDir))
                        {
                            Console.WriteLine($"[路径识别] XLS路径回溯: {selectedPath} -> {rootDir}");
                            return rootDir;
                        }
                    }
                }
            }

            // 2. XLS数据库检测：用户选择Envir文件夹 -> /Mir200/Envir
            if (selectedDirName?.Equals("Envir", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The same climb, one level shorter: D:\Game\Mir200\Envir gives D:\Game.
                string? mir200Dir = Path.GetDirectoryName(selectedPath);
                if (!string.IsNullOrEmpty(mir200Dir) && Path.GetFileName(mir200Dir)?.Equals("Mir200", StringComparison.OrdinalIgnoreCase) == true)
                {
                    string? rootDir = Path.GetDirectoryName(mir200Dir);
                    if (!string.IsNullOrEmpty(rootDir))
                    {
                        Console.WriteLine($"[路径识别] XLS路径回溯: {selectedPath} -> {rootDir}");
                        return rootDir;
                    }
                }
            }

            // 3. XLS数据库检测：用户选择Mir200文件夹 -> 直接根目录
            if (selectedDirName?.Equals("Mir200", StringComparison.OrdinalIgnoreCase) == true)
            {
                // No parent name is checked here, so any folder named Mir200 yields its parent.
                string? rootDir = Path.GetDirectoryName(selectedPath);
                if (!string.IsNullOrEmpty(rootDir))
                {
                    Console.WriteLine($"[路径识别] XLS路径回溯: {selectedPath} -> {rootDir}");
                    return rootDir;
                }
            }

            // 4. 传奇数据库检测：用户选择了根目录（包含Mud2文件夹）
            if (Directory.Exists(Path.Combine(selectedPath, "Mud2")))
            {
                // This test runs before the Mud2 and DB name checks, so a folder holding a Mud2
                // subfolder is kept as the root even if it is itself named Mud2.
                return selectedPath;
            }

            // 5. 传奇数据库检测：用户选择Mud2文件夹，需要回溯到根目录
            if (selectedDirName?.Equals("Mud2", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Unlike the XLS steps, the parent is taken without any name check; a path with no
                // parent is returned as is.
                string? rootDir = Path.GetDirectoryName(selectedPath);
                return rootDir ?? selectedPath;
            }

            // 6. 传奇数据库检测：用户选择DB文件夹，需要回溯两级到根目录
            if (selectedDirName?.Equals("DB", StringComparison.OrdinalIgnoreCase) == true)
            {
                // A DB folder counts only when its parent is named Mud2. D:\Game\Mud2\DB climbs
                // two levels to D:\Game, while D:\Game\DB falls through and is returned unchanged.
                string? mud2Dir = Path.GetDirectoryName(selectedPath);
                if (!string.IsNullOrEmpty(mud2Dir) && Path.GetFileName(mud2Dir)?.Equals("Mud2", StringComparison.OrdinalIgnoreCase) == true)
                {
                    string? rootDir = Path.GetDirectoryName(mud2Dir);
                    return rootDir ?? selectedPath;
                }
            }

            // 7. 用户选择了其他目录（如D:\）
            return selectedPath;
        }

        /// <summary>
        /// 在目录中查找数据库文件（支持XLS和传统数据库）
        /// </summary>
        /// <param name="rootDir">根目录</param>
        /// <returns>找到的数据库文件信息</returns>
        public static (bool found, string? filePath, string? dbType) FindDatabaseInDirectory(string rootDir)
        {
            // A missing or empty root gives (false, null, null) without probing anything.
            if (string.IsNullOrEmpty(rootDir) || !Directory.Exists(rootDir))
                return (false, null, null);

            // 优先检测XLS数据库
            var xlsResult = FindXlsDatabaseFiles(rootDir);
            // XLS comes first, so a root holding a cfg_ spreadsheet and a classic database is
            // reported as XLS.
            if (xlsResult.found)
            {
                // The XLS result's filePath is rootDir itself, so callers get a folder here rather
                // than a file.
                return xlsResult;
            }

            // 然后检测传统数据库文件
            var traditionalResult = FindTraditionalDatabaseFiles(rootDir);

            // The classic search returns the full path of the matched file and the type string
            // mapped to its name, or (false, null, null).
            return traditionalResult;
        }

        /// <summary>
        /// 搜索XLS数据库文件
        /// </summary>
        private static (bool found, string? filePath, string? dbType) FindXlsDatabaseFiles(string rootDir)
        {
            // XLS数据库可能的路径
            var possibleXlsPaths = new[]
            {
                Path.Combine(rootDir, "Mir200", "Envir", "data"),
                Path.Combine(rootDir, "mir200", "Envir", "data"),           // 小写mir200
                Path.Combine(rootDir, "Mir200", "envir", "data"),          // 小写envir
                Path.Combine(rootDir, "mir200", "envir", "data"),          // 全小写
                Path.Combine(rootDir, "Envir", "data"),                     // 直接在根目录下
                Path.Combine(rootDir, "envir", "data"),                     // 小写envir
                Path.Combine(rootDir, "Mirserver", "Mir200", "Envir", "data"), // 包含Mirserver
                Path.Combine(rootDir, "mirserver", "Mir200", "Envir", "data"), // 小写mirserver
                Path.Combine(rootDir, "data"),                              // 直接data目录
                Path.Combine(rootDir, "Data"),                              // 大写Data
                rootDir                                                     // 直接在根目录
            };

            // XLS数据库主要文件
            var xlsMainFiles = new[]
            {
                "cfg_item.xls",
                "cfg_monster.xls",
                "cfg_magic.xls",
                "Cfg_Item.xls",
                "Cfg_Monster.xls",
                "Cfg_Magic.xls",
                "CFG_ITEM.XLS",
                "CFG_MONSTER.XLS",
                "CFG_MAGIC.XLS"
            };

            // Candidates are tried in list order and the first folder that qualifies ends the
            // search, so Mir200\Envir\data wins over a bare data folder or the root itself.
            // Whichever folder matched, the tuple reports rootDir, not that folder.
            foreach (var possiblePath in possibleXlsPaths)
            {
                if (Directory.Exists(possiblePath))
                {
                    // 检查主要文件是否存在
                    foreach (var mainFile in xlsMainFiles)
                    {
                        string xlsPath = Path.Combine(possiblePath, mainFile);
                        // Each spelling in xlsMainFiles is tried as a separate exact name.
                        if (File.Exists(xlsPath))
                        {
                            return (true, rootDir, "XLS");
                        }
                    }

                    // 如果主要文件不存在，检查是否有任何XLS文件
                    try
                    {
                        // "*.xls*" also matches .xlsx and .xlsm. A cfg_ file marks the folder as
                        // XLS; any other spreadsheet does so only when no classic database is
                        // found under the root.
                        var xlsFiles = Directory.GetFiles(possiblePath, "*.xls*", SearchOption.TopDirectoryOnly);
                        // This is reached only when no main file matched in this folder; an empty
                        // listing moves on to the next candidate.
                        if (xlsFiles.Length > 0)
                        {
                            // 检查是否有cfg开头的文件（XLS数据库的标志）
                            var cfgFile = xlsFiles.FirstOrDefault(f =>
                                Path.GetFileName(f).ToLower().StartsWith("cfg_") &&
                                Path.GetFileName(f).ToLower().EndsWith(".xls"));

                            // The cfg_ test lowercases the name and also requires it to end in
                            // .xls, so cfg_item.xlsx does not count as the marker.
                            if (!string.IsNullOrEmpty(cfgFile))
                            {
                                return (true, rootDir, "XLS");
                            }
                            else if (!FindTraditionalDatabaseFiles(rootDir).found)
                            {
                                // 即使没有cfg文件，如果有XLS文件（且没有传统数据库），也认为是XLS数据库
                                return (true, rootDir, "XLS");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A listing failure, such as denied access, is only logged, and the loop
                        // carries on with the next candidate folder.
                        Console.WriteLine($"[XLS检测] 搜索错误: {ex.Message}");
                    }
                }
            }

            // No candidate folder held a qualifying spreadsheet.
            return (false, null, null);
        }

        /// <summary>
        /// 搜索传统数据库文件
        /// </summary>
        private static (bool found, string? filePath, string? dbType) FindTraditionalDatabaseFiles(string rootDir)
        {
            // Keys are file names and values are the type strings handed back to callers; empty
            // keys are skipped below.
            var databaseMapping = DatabaseConstants.DatabaseFileMapping;

            // 可能的数据库路径
            var possiblePaths = new[]
            {
                Path.Combine(rootDir, "Mud2", "DB"),                    // 标准传奇/游艺/英雄路径
                Path.Combine(rootDir, "mud2", "DB"),                    // 小写mud2
                Path.Combine(rootDir, "Mud2", "db"),                    // 小写DB
                Path.Combine(rootDir, "mud2", "db"),                    // 全小写
                Path.Combine(rootDir, "DB"),                            // 直接在根目录下的DB文件夹
                Path.Combine(rootDir, "db"),                            // 直接在根目录下的db文件夹
                rootDir                                                 // 直接在根目录下
            };

            // Folder order is the outer loop, so a database in Mud2\DB is returned before one in
            // the root, even when the root's file comes earlier in the mapping. Within one folder,
            // mapping order decides.
            foreach (var possiblePath in possiblePaths)
            {
                if (Directory.Exists(possiblePath))
                {
                    // 检查所有已知的数据库文件
                    foreach (var kvp in databaseMapping)
                    {
                        string dbFileName = kvp.Key;
                        string dbType = kvp.Value;

                        if (string.IsNullOrEmpty(dbFileName)) continue; // 跳过空文件名（如Envir）

                        string dbFilePath = Path.Combine(possiblePath, dbFileName);
                        // This probe matches the exact name first; the listing below is the
                        // fallback that matches names differing only in case.
                        if (File.Exists(dbFilePath))
                        {
                            // 找到数据库文件
                            return (true, dbFilePath, dbType);
                        }

                        // 尝试更灵活的搜索
                        try
                        {
                            // The folder is listed again for every mapping entry, and a listing
                            // failure skips only the current entry, not the whole folder.
                            var files = Directory.GetFiles(possiblePath, "*.*", SearchOption.TopDirectoryOnly);
                            var matchedFile = files.FirstOrDefault(f =>
                                Path.GetFileName(f).Equals(dbFileName, StringComparison.OrdinalIgnoreCase));

                            if (!string.IsNullOrEmpty(matchedFile))
                            {
                                // 找到匹配的数据库文件
                                return (true, matchedFile, dbType);
                            }
                        }
                        catch (Exception)
                        {
                            // 忽略搜索错误，继续尝试其他路径
                        }
                    }
                }
            }

            // 未在传统数据库路径中找到数据库文件
            return (false, null, null);
        }

        /// <summary>
        /// 智能搜索数据库文件（支持子目录搜索）
        /// </summary>
        /// <param name="rootDir">根目录</param>
        /// <param name="maxDepth">最大搜索深度</param>
        /// <returns>找到的数据库文件信息</returns>
        public static (bool found, string? filePath, string? dbType) SearchDatabaseInSubdirectories(string rootDir, int maxDepth)
        {
            // maxDepth counts levels below rootDir: 1 checks only the immediate subfolders, and 3
            // reaches great-grandchildren. A zero or negative depth, or a missing root, returns
            // not found at once.
            if (string.IsNullOrEmpty(rootDir) || !Directory.Exists(rootDir) || maxDepth <= 0)
                return (false, null, null);

            // One try wraps the whole loop, so an exception raised at this level ends the search
            // here with not found and skips the remaining siblings. A recursive call catches its
            // own errors and just reports not found.
            try
            {
                // 搜索子目录
                var subDirs = Directory.GetDirectories(rootDir, "*", SearchOption.TopDirectoryOnly);

                // The search is depth-first: each subfolder is probed directly, then its own
                // subtree, before the next sibling. A deep match under an earlier sibling
                // therefore beats a shallow one under a later sibling.
                foreach (var subDir in subDirs)
                {
                    // 在子目录中查找数据库
                    var (_, subDbPath, subDbType) = FindDatabaseInDirectory(subDir);
                    // The found flag is discarded here; a returned path is what counts.
                    if (!string.IsNullOrEmpty(subDbPath))
                    {
                        // Path.Combine returns the second argument when it is rooted, so an
                        // absolute classic path passes through unchanged. An XLS result is the
                        // subfolder itself, a folder, not a file.
                        string fullPath = Path.Combine(subDir, subDbPath);
                        // The existence check lets through both a file result and an XLS folder
                        // result.
                        if (File.Exists(fullPath) || Directory.Exists(fullPath))
                        {
                            return (true, fullPath, subDbType);
                        }
                    }

                    // 递归搜索更深层的子目录
                    if (maxDepth > 1)
                    {
                        // Deeper levels are searched beneath every subfolder, whether or not its
                        // own search found anything.
                        var deepResult = SearchDatabaseInSubdirectories(subDir, maxDepth - 1);
                        if (deepResult.found)
                        {
                            return deepResult;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略搜索子目录时的错误
            }

            return (false, null, null);
        }

        /// <summary>
        /// 完整的数据库搜索流程
        /// </summary>
        /// <param name="selectedPath">用户选择的路径</param>
        /// <returns>搜索结果</returns>
        public static (bool found, string rootDirectory, string? dbPath, string? dbType, string? errorMessage) SmartDatabaseSearch(string selectedPath)
        {
            // Any exception from the three steps becomes a not-found result with an empty root and
            // the exception message as errorMessage.
            try
            {
                // 1. 智能识别根目录
                string rootDirectory = FindGameRootDirectory(selectedPath);

                // 2. 在根目录中直接搜索数据库
                var directResult = FindDatabaseInDirectory(rootDirectory);
                // Success needs both the found flag and a non-empty path; for XLS that path is the
                // root folder.
                if (directResult.found && !string.IsNullOrEmpty(directResult.filePath))
                {
                    return (true, rootDirectory, directResult.filePath, directResult.dbType, null);
                }

                // 3. 在子目录中搜索数据库
                var subDirResult = SearchDatabaseInSubdirectories(rootDirectory, maxDepth: 3);
                // Subfolders are searched, up to three levels deep, only when the root itself held
                // nothing. rootDirectory stays the recognized root even though the hit lies
                // deeper.
                if (subDirResult.found && !string.IsNullOrEmpty(subDirResult.filePath))
                {
                    return (true, rootDirectory, subDirResult.filePath, subDirResult.dbType, null);
                }

                // 4. 未找到数据库
                string errorMsg = $"在目录 {rootDirectory} 及其子目录中未找到数据库文件。\n" +
                                 $"请确认选择了正确的服务端目录。\n\n" +
                                 $"支持的数据库文件路径:\n" +
                                 $"- Mir200/Envir/data/cfg_item.xls (XLS数据库)\n" +
                                 $"- Mud2/DB/ApexM2.DB (传奇引擎)\n" +
                                 $"- Mud2/DB/HeroDB.MDB (英雄引擎)\n" +
                                 $"- Mud2/DB/FDB2000.MDB (飞尔引擎)\n" +
                                 $"- Mud2/DB/Hum.DB (其他引擎)";

                // The root is still returned on failure, so the caller can show which folder was
                // searched.
                return (false, rootDirectory, null, null, errorMsg);
            }
            catch (Exception ex)
            {
                return (false, string.Empty, null, null, $"搜索数据库时出错: {ex.Message}");
            }
        }
    }
}
