/*
 * Stores this tool's per-user settings as values under one registry subkey of the current user
 * hive, built from ORG_NAME and APP_NAME. Each method opens that key fresh for each call, and
 * nothing is cached between calls. Most reads use CreateSubKey, so reading a setting also creates
 * an empty key if none exists. Lists are flattened into single strings: paths joined with '|',
 * timed entries as "path;time", and freeze states as "name=bool". Typed settings go through
 * SaveSetting and GetSetting, which agree on "1"/"0" for bools. The two monster flags are written
 * directly through SetValue instead. Each method catches its own errors and turns them into a
 * default, an empty result or a console line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace AldaLia
{
    /// <summary>
    /// 配置管理器 - 管理应用程序配置和注册表操作
    /// 包括数据库路径、窗口大小、用户偏好设置的保存和加载
    /// </summary>
    public class ConfigurationManager
    {
        // 注册表键名
        private const string APP_NAME = "SQLite数据库管理工具";
        /// <summary>
        /// Together with APP_NAME, this forms the path SOFTWARE\ORG_NAME\APP_NAME that every method
        /// here opens. Renaming either constant leaves all earlier saved values behind under the
        /// old path.
        /// </summary>
        private const string ORG_NAME = "数据库工具";
        
        // 配置项键名
        private const string CONFIG_KEY_LAST_DIR = "LastDbDir";
        /// <summary>
        /// SaveDbPath writes the full path here alongside LastDbDir, but LoadLastDbPath reads only
        /// LastDbDir.
        /// </summary>
        private const string CONFIG_KEY_LAST_PATH = "LastDbPath";
        /// <summary>
        /// This holds the plain '|'-joined path list. The timed list is kept apart under the
        /// literal name "PathHistoryWithTime", so the two lists are saved and loaded independently.
        /// </summary>
        private const string CONFIG_KEY_PATH_HISTORY = "PathHistory";
        private const string CONFIG_KEY_MONSTER_AUTO_SAVE = "MonsterAutoSave";
        private const string CONFIG_KEY_MONSTER_FORMAT_ENABLED = "MonsterFormatEnabled";
        private const string CONFIG_KEY_COLUMN_FREEZE_STATES = "ColumnFreezeStates";
        private const string CONFIG_KEY_CHINESE_TOGGLE_ITEM = "ChineseToggleItem";
        private const string CONFIG_KEY_CHINESE_TOGGLE_MONSTER = "ChineseToggleMonster";
        private const string CONFIG_KEY_CHINESE_TOGGLE_MAGIC = "ChineseToggleMagic";
        private const string CONFIG_KEY_EXTENSION_PANEL_ITEM = "ExtensionPanelItem";
        private const string CONFIG_KEY_EXTENSION_PANEL_MONSTER = "ExtensionPanelMonster";
        private const string CONFIG_KEY_EXTENSION_PANEL_MAGIC = "ExtensionPanelMagic";
        private const string CONFIG_KEY_SHOW_DROP_RATE = "ShowDropRate";
        /// <summary>
        /// The window values are written through SaveSetting, so they are stored as decimal text,
        /// and GetSetting&lt;int&gt; converts them back.
        /// </summary>
        private const string CONFIG_KEY_WINDOW_WIDTH = "WindowWidth";
        private const string CONFIG_KEY_WINDOW_HEIGHT = "WindowHeight";
        private const string CONFIG_KEY_WINDOW_STATE = "WindowState";
        private const string CONFIG_KEY_WINDOW_X = "WindowX";
        private const string CONFIG_KEY_WINDOW_Y = "WindowY";
        
        // 导出配置键名
        private const string CONFIG_KEY_EXPORT_INCLUDE_HEADER = "ExportIncludeHeader";
        /// <summary>
        /// The export options are stored through SaveSetting, so these bools become "1"/"0"
        /// strings.
        /// </summary>
        private const string CONFIG_KEY_EXPORT_CLOSE_AFTER = "ExportCloseAfter";
        private const string CONFIG_KEY_EXPORT_OPEN_DIRECTORY = "ExportOpenDirectory";
        private const string CONFIG_KEY_EXPORT_LAST_PATH = "ExportLastPath";

        /// <summary>
        /// 加载上次使用的数据库路径
        /// </summary>
        public static string LoadLastDbPath()
        {
            try
            {
                // Returns LastDbDir, which SaveDbPath fills with the derived game root rather than
                // the file path. The result is an empty string when the value is missing, blank or
                // unreadable.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // The "" default passed to GetValue makes a missing value come back as an
                    // empty string, not null.
                    string dir = key?.GetValue(CONFIG_KEY_LAST_DIR, "")?.ToString() ?? "";
                    
                    // 优先使用 LastDbDir（游戏根目录）
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return dir;
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
            
            return "";
        }

        /// <summary>
        /// 保存数据库路径到配置
        /// </summary>
        /// <param name="path">数据库路径</param>
        /// <param name="findGameRootDirectoryFunc">查找游戏根目录的函数</param>
        public static void SaveDbPath(string path, Func<string, string> findGameRootDirectoryFunc)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
                
                // 确定数据库目录（从文件路径提取目录）
                string dbDir;
                // File.Exists separates a file from a folder. A path that does not exist at all is
                // treated as a directory. For example, an existing "D:\Game\Mud2\DB\x.db" gives
                // dbDir "D:\Game\Mud2\DB" and then the root "D:\Game".
                if (File.Exists(path))
                {
                    // 如果是文件路径，提取目录
                    dbDir = Path.GetDirectoryName(path) ?? string.Empty;
                }
                else
                {
                    // 如果已经是目录
                    dbDir = path;
                }
                
                // 从数据库目录反推游戏根目录
                // 数据库路径格式: 游戏根目录/Mud2/DB 或 游戏根目录/Mud2/db
                // 我们需要提取游戏根目录
                string gameRoot = GetGameRootFromPath(dbDir);
                
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // Only LastDbDir feeds LoadLastDbPath and InitializeLastPath. Writing it first
                    // means the root is stored even though the full path is also kept.
                    key?.SetValue(CONFIG_KEY_LAST_DIR, gameRoot);
                    key?.SetValue(CONFIG_KEY_LAST_PATH, path); // 仍然保存完整路径以便向后兼容
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 从路径中提取游戏根目录
        /// </summary>
        private static string GetGameRootFromPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return string.Empty;
            
            // Replace swaps one char for one char, so an index found in normalizedPath is the same
            // position in fullPath. That is why the substring below can be cut from the
            // unnormalized input.
            string normalizedPath = fullPath.Replace('/', '\\');
            
            // 检查是否包含 Mud2/DB 或 Mud2/db
            string[] markers = { @"\Mud2\DB", @"\mud2\DB", @"\Mud2\db", @"\mud2\db" };
            
            // The first marker found wins, and everything before it is the game root. Example:
            // "D:\Game\Mud2\DB" gives "D:\Game". A path that starts with the marker gives an empty
            // root. The root is cut from the input as given, so its own separators stay (a
            // "/srv/Game/Mud2/DB" path gives "/srv/Game"). With no marker, the unnormalized input
            // is returned as it stands.
            foreach (string marker in markers)
            {
                // IndexOf matches the marker anywhere in the path, not only as a whole trailing
                // segment. For example, "D:\Game\Mud2\DBBackup" also yields "D:\Game".
                int index = normalizedPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // 返回 Mud2 之前的部分
                    return fullPath.Substring(0, index);
                }
            }
            
            // 如果没找到标准路径，返回原路径（可能用户选择了根目录本身）
            return fullPath;
        }

        /// <summary>
        /// 初始化时加载上次使用的目录
        /// </summary>
        public static void InitializeLastPath(Action<string> onPathLoaded)
        {
            try
            {
                string lastDir = LoadLastDbPath();
                // The callback runs only for a saved directory that still exists on disk.
                // Otherwise it is not invoked at all, rather than being given an empty string.
                if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
                {
                    // 将上次目录传给回调
                    onPathLoaded?.Invoke(lastDir);
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        /// <summary>
        /// 加载路径历史记录
        /// </summary>
        /// <returns>历史路径列表</returns>
        public static List<string> LoadPathHistory()
        {
            var historyPaths = new List<string>();
            try
            {
                // OpenSubKey does not create the key and returns null when it is missing, hence
                // the null check. A first run yields an empty list and leaves the registry
                // untouched.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    if (key != null)
                    {
                        string? historyStr = key.GetValue(CONFIG_KEY_PATH_HISTORY) as string;
                        if (!string.IsNullOrEmpty(historyStr))
                        {
                            // RemoveEmptyEntries drops blanks from doubled or trailing separators.
                            // Order is preserved and duplicates are kept as they were stored.
                            string[] paths = historyStr.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string path in paths)
                            {
                                // 验证路径是否仍然存在
                                if (Directory.Exists(path))
                                {
                                    // Folders deleted since the last save are skipped here but
                                    // stay in the stored string until SavePathHistory rewrites it.
                                    historyPaths.Add(path);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 加载路径历史失败: {ex.Message}");
            }
            return historyPaths;
        }
        
        /// <summary>
        /// 加载路径历史记录（带时间）
        /// 格式：路径;时间戳|路径;时间戳（管道符分隔）
        /// </summary>
        /// <returns>历史路径字典，键为路径，值为最后打开时间</returns>
        public static Dictionary<string, DateTime> LoadPathHistoryWithTime()
        {
            var historyDict = new Dictionary<string, DateTime>();
            try
            {
                // The timed list lives under "PathHistoryWithTime". The plain PathHistory value is
                // read only in the else branch below, as a fallback when the timed value is
                // missing or empty.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    if (key != null)
                    {
                        string? historyStr = key.GetValue("PathHistoryWithTime") as string;
                        if (!string.IsNullOrEmpty(historyStr))
                        {
                            string[] pairs = historyStr.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string pair in pairs)
                            {
                                // Split has no limit here, so a path that itself contains ';'
                                // produces more than two parts, and that entry is dropped.
                                string[] parts = pair.Split(';');
                                if (parts.Length == 2)
                                {
                                    string path = parts[0];
                                    if (Directory.Exists(path) && 
                                        DateTime.TryParse(parts[1], out DateTime time))
                                    {
                                        // Assigning through the indexer means a path stored twice
                                        // keeps the time of its later occurrence.
                                        historyDict[path] = time;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // 兼容旧格式（只有路径）
                            string? oldHistoryStr = key.GetValue(CONFIG_KEY_PATH_HISTORY) as string;
                            // SavePathHistoryWithTime writes "" for an empty history, and that
                            // also sends the next load into this fallback.
                            if (!string.IsNullOrEmpty(oldHistoryStr))
                            {
                                string[] paths = oldHistoryStr.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                DateTime now = DateTime.Now;
                                foreach (string path in paths)
                                {
                                    if (Directory.Exists(path))
                                    {
                                        // Each path gets a made-up time, one minute earlier per
                                        // entry already added, so sorting by time later keeps the
                                        // stored order. For example, with A|B|C all existing, A
                                        // gets now, B gets now minus 1 minute and C gets now minus
                                        // 2 minutes.
                                        historyDict[path] = now.AddMinutes(-historyDict.Count); // 按顺序设置时间
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 加载路径历史失败: {ex.Message}");
            }
            return historyDict;
        }

        /// <summary>
        /// 保存路径历史记录
        /// </summary>
        /// <param name="historyPaths">历史路径列表</param>
        public static void SavePathHistory(List<string> historyPaths)
        {
            try
            {
                // With a null or empty list nothing is written, so the previously stored list
                // stays in place.
                if (historyPaths == null || historyPaths.Count == 0)
                    return;
                
                // 过滤掉不存在的路径
                var validPaths = historyPaths.Where(p => System.IO.Directory.Exists(p)).ToList();
                
                // If every path has vanished, an empty string is written, which clears the stored
                // list.
                string historyStr = string.Join("|", validPaths);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    key?.SetValue(CONFIG_KEY_PATH_HISTORY, historyStr);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存路径历史失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 保存路径历史记录（带时间）
        /// 自动清理不存在的目录
        /// </summary>
        /// <param name="historyWithTime">历史路径字典，键为路径，值为最后打开时间</param>
        public static void SavePathHistoryWithTime(Dictionary<string, DateTime> historyWithTime)
        {
            try
            {
                // Unlike SavePathHistory, an empty input here overwrites the stored value with "".
                if (historyWithTime == null || historyWithTime.Count == 0)
                {
                    // 保存空记录
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                    {
                        key?.SetValue("PathHistoryWithTime", "");
                    }
                    return;
                }
                
                // 过滤掉不存在的目录（自动清理）
                var validEntries = historyWithTime
                    .Where(kvp => System.IO.Directory.Exists(kvp.Key))
                    .Select(kvp => $"{kvp.Key};{kvp.Value:yyyy-MM-dd HH:mm:ss}")
                    .ToList();
                
                // Times are written as yyyy-MM-dd HH:mm:ss, so fractional seconds are lost.
                // Entries appear in the dictionary's enumeration order.
                string historyStr = string.Join("|", validEntries);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    key?.SetValue("PathHistoryWithTime", historyStr);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存路径历史失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 添加路径到历史记录
        /// </summary>
        /// <param name="path">要添加的路径</param>
        public static void AddPathToHistoryWithTime(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
                return;
            
            // This reads the timed list, or its fallback from the plain list. Re-adding a path
            // that is already there only refreshes its time, so it moves to the newest position
            // without a duplicate. If there are 11 entries after the insert, the oldest is cut
            // before saving. Only "PathHistoryWithTime" is rewritten, and the plain PathHistory
            // value is left untouched.
            var historyWithTime = LoadPathHistoryWithTime();
            
            // 更新或添加路径和当前时间
            historyWithTime[path] = DateTime.Now;
            
            // 只保留最近10条记录
            var sortedHistory = historyWithTime
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            
            // 保存路径历史
            SavePathHistoryWithTime(sortedHistory);
        }

        /// <summary>
        /// 加载怪物自动保存设置
        /// </summary>
        public static bool LoadMonsterAutoSave()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // The true default covers a missing value. SaveMonsterAutoSave hands a bool to
                    // SetValue, which stores its string form "True"/"False", so a stored value
                    // normally comes back as a string and is parsed below.
                    object? value = key?.GetValue(CONFIG_KEY_MONSTER_AUTO_SAVE, true);
                    if (value is bool boolValue)
                        return boolValue;
                    if (value is string strValue && bool.TryParse(strValue, out bool parsedValue))
                        return parsedValue;
                    // This is reached for text that bool.TryParse rejects, such as "1" written by
                    // SaveSetting, and yields true.
                    return true; // 默认开启
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 加载怪物自动保存设置失败: {ex.Message}");
                // Read errors also yield the default of true.
                return true;
            }
        }
        
        /// <summary>
        /// 保存怪物自动保存设置
        /// </summary>
        public static void SaveMonsterAutoSave(bool autoSave)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // The bool is passed as-is, so SetValue stores it as the text "True" or
                    // "False", not as "1"/"0" the way SaveSetting would.
                    key?.SetValue(CONFIG_KEY_MONSTER_AUTO_SAVE, autoSave);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存怪物自动保存设置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载怪物格式规范设置（禁用时不进行数值上下限验证）
        /// </summary>
        public static bool LoadMonsterFormatEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // This uses the same storage, parsing and default of true as
                    // LoadMonsterAutoSave.
                    object? value = key?.GetValue(CONFIG_KEY_MONSTER_FORMAT_ENABLED, true);
                    if (value is bool boolValue)
                        return boolValue;
                    if (value is string strValue && bool.TryParse(strValue, out bool parsedValue))
                        return parsedValue;
                    return true; // 默认开启
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 加载怪物格式规范设置失败: {ex.Message}");
                return true;
            }
        }
        
        /// <summary>
        /// 保存怪物格式规范设置
        /// </summary>
        public static void SaveMonsterFormatEnabled(bool formatEnabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    // This is stored as "True"/"False" text, matching what
                    // LoadMonsterFormatEnabled parses.
                    key?.SetValue(CONFIG_KEY_MONSTER_FORMAT_ENABLED, formatEnabled);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存怪物格式规范设置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 加载物品列冻结状态
        /// 格式：FieldName1=true|FieldName2=false|...
        /// </summary>
        public static Dictionary<string, bool> LoadColumnFreezeStates()
        {
            var freezeStates = new Dictionary<string, bool>();
            try
            {
                // OpenSubKey returns null when the key is absent, which gives an empty map without
                // creating the key.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    if (key != null)
                    {
                        string? freezeStatesStr = key.GetValue(CONFIG_KEY_COLUMN_FREEZE_STATES) as string;
                        if (!string.IsNullOrEmpty(freezeStatesStr))
                        {
                            string[] pairs = freezeStatesStr.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string pair in pairs)
                            {
                                // The limit of 2 splits at the first '=' only. Pairs whose value
                                // is not "True"/"False" (in any case) are skipped, and a repeated
                                // name keeps its last value.
                                string[] parts = pair.Split(new[] { '=' }, 2);
                                if (parts.Length == 2 && bool.TryParse(parts[1], out bool isFrozen))
                                {
                                    freezeStates[parts[0]] = isFrozen;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 加载列冻结状态失败: {ex.Message}");
            }
            return freezeStates;
        }
        
        /// <summary>
        /// 保存物品列冻结状态
        /// </summary>
        public static void SaveColumnFreezeStates(Dictionary<string, bool> freezeStates)
        {
            try
            {
                // An empty map writes nothing, so the previously stored states remain. For
                // example, {Name: true, Level: false} is stored as "Name=True|Level=False".
                if (freezeStates == null || freezeStates.Count == 0)
                    return;
                
                var pairs = freezeStates.Select(kvp => $"{kvp.Key}={kvp.Value}").ToList();
                string freezeStatesStr = string.Join("|", pairs);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    key?.SetValue(CONFIG_KEY_COLUMN_FREEZE_STATES, freezeStatesStr);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存列冻结状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存窗体大小到注册表（仅保存非最大化状态下的大小）
        /// </summary>
        public static void SaveWindowSize(System.Windows.Forms.Form form)
        {
            // A minimized form saves nothing except the log line. A maximized form saves only the
            // state, so the size and position from the last Normal save are the ones restored.
            try
            {
                // 保存窗口状态
                if (form.WindowState == System.Windows.Forms.FormWindowState.Maximized)
                {
                    // 如果是最大化状态，只保存状态，不保存大小
                    SaveSetting(CONFIG_KEY_WINDOW_STATE, "Maximized");
                }
                else if (form.WindowState == System.Windows.Forms.FormWindowState.Normal)
                {
                    // 普通状态下保存大小和位置
                    SaveSetting(CONFIG_KEY_WINDOW_STATE, "Normal");
                    SaveSetting(CONFIG_KEY_WINDOW_WIDTH, form.Width);
                    SaveSetting(CONFIG_KEY_WINDOW_HEIGHT, form.Height);
                    SaveSetting(CONFIG_KEY_WINDOW_X, form.Left);
                    SaveSetting(CONFIG_KEY_WINDOW_Y, form.Top);
                }
                
                System.Console.WriteLine($"[Config] 保存窗口尺寸: {form.Width}x{form.Height}, 位置: ({form.Left}, {form.Top}), 状态: {form.WindowState}");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存窗口尺寸失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 从注册表恢复窗体大小（恢复为普通窗口状态）
        /// </summary>
        public static void RestoreWindowSize(System.Windows.Forms.Form form)
        {
            try
            {
                // 加载窗口状态
                string windowState = GetSetting<string>(CONFIG_KEY_WINDOW_STATE, "Normal");
                
                // 加载窗口大小和位置
                int width = GetSetting<int>(CONFIG_KEY_WINDOW_WIDTH, 0);
                int height = GetSetting<int>(CONFIG_KEY_WINDOW_HEIGHT, 0);
                int x = GetSetting<int>(CONFIG_KEY_WINDOW_X, -1);
                int y = GetSetting<int>(CONFIG_KEY_WINDOW_Y, -1);
                
                // 如果保存了有效的窗口大小，则恢复
                if (width > 0 && height > 0)
                {
                    // 确保尺寸至少为最小值
                    width = Math.Max(width, form.MinimumSize.Width > 0 ? form.MinimumSize.Width : 800);
                    // Saved sizes are raised to the form's MinimumSize, or to 800x600 when the
                    // form has none. They are then capped by the primary screen's working area.
                    // For example, 500x400 becomes 800x600, and 3000x2000 on a 1920x1040 area
                    // becomes 1920x1040.
                    height = Math.Max(height, form.MinimumSize.Height > 0 ? form.MinimumSize.Height : 600);
                    
                    // 确保尺寸不超过屏幕工作区域
                    var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    width = Math.Min(width, workingArea.Width);
                    height = Math.Min(height, workingArea.Height);
                    
                    form.Width = width;
                    form.Height = height;
                }
                
                // 恢复窗口位置
                if (x >= 0 && y >= 0)
                {
                    // 确保窗口位置在屏幕范围内
                    var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    // This uses the size just applied, so the window is kept fully inside the
                    // primary working area. For example, x=2500 with an area width of 1920 and a
                    // form width of 1000 becomes 920. Saved negative coordinates fail the check
                    // above and are ignored.
                    x = Math.Max(0, Math.Min(x, workingArea.Width - form.Width));
                    y = Math.Max(0, Math.Min(y, workingArea.Height - form.Height));
                    
                    // Manual is required for Left and Top to take effect. Under other
                    // StartPosition values, WinForms repositions the form when it is shown.
                    form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                    form.Left = x;
                    form.Top = y;
                }
                
                // 如果是最大化状态，则恢复窗口状态
                if (windowState == "Maximized")
                {
                    // Maximizing comes after the size and position are set, so those remain the
                    // bounds the form returns to when it is restored.
                    form.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                }
            }
            catch (Exception)
            {
                // 静默失败，保持默认大小
            }
        }
        
        /// <summary>
        /// 获取配置值（泛型方法）
        /// </summary>
        public static T GetSetting<T>(string key, T defaultValue)
        {
            try
            {
                // Like most reads here, this opens the key with CreateSubKey, so a missing key is
                // created rather than skipped.
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    object? value = regKey?.GetValue(key);
                    if (value == null)
                        return defaultValue;
                    
                    if (typeof(T) == typeof(bool))
                    {
                        // Both "1" (from SaveSetting) and "True" in any case (from a direct
                        // SetValue of a bool) read as true. Any other text reads as false.
                        return (T)(object)(value.ToString() == "1" || value.ToString()?.ToLower() == "true");
                    }
                    else if (typeof(T) == typeof(int))
                    {
                        // Stored text is parsed as an integer. Non-numeric text throws, and the
                        // catch below turns that into defaultValue.
                        return (T)(object)Convert.ToInt32(value);
                    }
                    else if (typeof(T) == typeof(string))
                    {
                        return (T)(object)value.ToString()!;
                    }
                    
                    // Any T other than bool, int or string gets defaultValue even when a value is
                    // stored.
                    return defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }
        }
        
        /// <summary>
        /// 保存配置值（泛型方法）
        /// </summary>
        public static void SaveSetting<T>(string key, T value)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{ORG_NAME}\{APP_NAME}"))
                {
                    if (typeof(T) == typeof(bool))
                    {
                        // Bools are stored as "1"/"0", which GetSetting<bool> reads back.
                        regKey?.SetValue(key, (bool)(object)value ? "1" : "0");
                    }
                    else
                    {
                        // Every other type is stored as its ToString text, and null becomes "".
                        // All values therefore end up as registry strings.
                        regKey?.SetValue(key, value?.ToString() ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ERROR] 保存配置失败 ({key}): {ex.Message}");
            }
        }
    
    /// <summary>
        /// 保存导出"包含列标题行"选项
    /// </summary>
        public static void SaveExportIncludeHeader(bool includeHeader)
        {
            SaveSetting(CONFIG_KEY_EXPORT_INCLUDE_HEADER, includeHeader);
        }
        
        /// <summary>
        /// 加载导出"包含列标题行"选项
        /// </summary>
        public static bool LoadExportIncludeHeader()
        {
            // When the option was never saved, the header row defaults to included.
            return GetSetting(CONFIG_KEY_EXPORT_INCLUDE_HEADER, true);
        }
        
        /// <summary>
        /// 保存导出"导出后关闭窗口"选项
        /// </summary>
        public static void SaveExportCloseAfter(bool closeAfter)
        {
            SaveSetting(CONFIG_KEY_EXPORT_CLOSE_AFTER, closeAfter);
        }
        
        /// <summary>
        /// 加载导出"导出后关闭窗口"选项
        /// </summary>
        public static bool LoadExportCloseAfter()
        {
            return GetSetting(CONFIG_KEY_EXPORT_CLOSE_AFTER, false);
        }
        
        /// <summary>
        /// 保存导出"导出完成后打开所在目录"选项
        /// </summary>
        public static void SaveExportOpenDirectory(bool openDirectory)
        {
            SaveSetting(CONFIG_KEY_EXPORT_OPEN_DIRECTORY, openDirectory);
        }
        
        /// <summary>
        /// 加载导出"导出完成后打开所在目录"选项
        /// </summary>
        public static bool LoadExportOpenDirectory()
        {
            return GetSetting(CONFIG_KEY_EXPORT_OPEN_DIRECTORY, false);
        }
        
        /// <summary>
        /// 保存导出最后使用的路径
        /// </summary>
        public static void SaveExportLastPath(string path)
        {
            SaveSetting(CONFIG_KEY_EXPORT_LAST_PATH, path);
        }
        
        /// <summary>
        /// 加载导出最后使用的路径
        /// </summary>
        public static string LoadExportLastPath()
        {
            // An empty string means no export path has been saved yet.
            return GetSetting<string>(CONFIG_KEY_EXPORT_LAST_PATH, "");
        }
    }
}
