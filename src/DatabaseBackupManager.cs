/*
 * Creates, lists, restores and prunes timestamped backup folders, either for a single database
 * file or for a set of three spreadsheet files kept in a data directory. IsXlsDatabase picks the
 * mode, preferring an explicit type string over probing the path. GetBackupDirectory resolves the
 * shared "Backups" folder that every other method works in. BackupDatabase writes one prefixed,
 * time-named subfolder per backup and then prunes older ones. RestoreDatabase lists folders
 * through GetBackupList, lets the user pick one in a dialog, copies the current files into a
 * pre-restore folder and then overwrites them. Listing and pruning both recognise folders only by
 * their name prefixes, so those prefixes must stay identical everywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 数据库备份管理器
    /// </summary>
    public static class DatabaseBackupManager
    {
        /// <summary>
        /// 更新状态栏消息
        /// </summary>
        private static void UpdateStatusBar(Form parentForm, string message)
        {
            // Any exception while finding or writing the label is swallowed, so a status update
            // can never interrupt a backup or restore.
            try
            {
                // A null form makes this a no-op, which lets callers pass their optional form
                // parameter straight through.
                if (parentForm == null) return;
                
                // 查找状态栏中的标签
                var statusStrip = parentForm.Controls.OfType<StatusStrip>().FirstOrDefault();
                // Only the first StatusStrip placed directly in the form's Controls is searched,
                // and only its first ToolStripStatusLabel is used. A strip nested inside another
                // container is not found.
                if (statusStrip != null)
                {
                    var statusLabel = statusStrip.Items.OfType<ToolStripStatusLabel>().FirstOrDefault();
                    if (statusLabel != null)
                    {
                        // 在UI线程中更新
                        if (parentForm.InvokeRequired)
                        {
                            // Invoke blocks until the UI thread has set the text, so the label is
                            // updated before a calling worker thread continues with the copy.
                            parentForm.Invoke(new Action(() => statusLabel.Text = message));
                        }
                        else
                        {
                            statusLabel.Text = message;
                        }
                    }
                }
            }
            catch
            {
                // 忽略状态栏更新失败
            }
        }

        /// <summary>
        /// 获取备份文件夹路径
        /// </summary>
        private static string GetBackupDirectory(string databasePath, string dbType = null)
        {
            // An empty result is the signal every caller checks for "no usable backup folder".
            if (string.IsNullOrEmpty(databasePath))
                return string.Empty;

            string sourceDir;
            // In spreadsheet mode databasePath is a root folder rather than a file. The base
            // directory therefore comes from probing for the data subfolder instead of from the
            // path's parent.
            if (IsXlsDatabase(databasePath, dbType))
            {
                // XLS数据库：使用XLS数据目录作为基础
                sourceDir = GetXlsDataDirectory(databasePath);
            }
            else
            {
                // MDB数据库：使用MDB文件的目录
                sourceDir = Path.GetDirectoryName(databasePath);
                // A bare drive root has no parent, so GetDirectoryName returns null and this
                // yields the empty result.
                if (string.IsNullOrEmpty(sourceDir))
                    return string.Empty;
            }

            // For example, a database at D:\game\items.mdb gets D:\game\Backups. Backup, listing
            // and cleanup all derive the folder here, so they always agree on it.
            string backupDir = Path.Combine(sourceDir, "Backups");
            
            // 确保备份目录存在
            if (!Directory.Exists(backupDir))
            {
                // The folder is created even when the caller only lists or restores. As a result,
                // the later Directory.Exists checks pass whenever this returns a non-empty path.
                Directory.CreateDirectory(backupDir);
            }

            return backupDir;
        }

        /// <summary>
        /// 备份数据库
        /// </summary>
        public static bool BackupDatabase(string databasePath, Form parentForm = null, bool silent = false, bool isAutoBackup = false, string dbType = null, int keepCount = 30)
        {
            // Every failure, including copy errors, ends in the catch. The catch reports to the
            // status bar and a message box and returns false; callers only see the bool.
            try
            {
                bool isXls = IsXlsDatabase(databasePath, dbType);
                
                // These precondition messages are shown even when silent is true, because silent
                // suppresses only the success dialog.
                if (string.IsNullOrEmpty(databasePath))
                {
                    MessageBox.Show("请先打开一个数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Spreadsheet mode skips this check because its path is a folder. Missing
                // spreadsheets are detected later through the zero copy count.
                if (!isXls && !File.Exists(databasePath))
                {
                    MessageBox.Show("数据库文件不存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 获取备份目录
                string backupDir = GetBackupDirectory(databasePath, dbType);

                if (string.IsNullOrEmpty(backupDir))
                {
                    MessageBox.Show("无法创建备份目录", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 获取当前时间
                DateTime now = DateTime.Now;

                // 创建备份文件夹名：手动_年月日+时+分+秒 或 自动_年月日+时+分+秒
                string backupType = isAutoBackup ? "自动" : "手动";
                // The name is the prefix plus the local time down to the second. Two backups
                // within the same second resolve to the same folder: CreateDirectory reuses it,
                // and the overwriting copies replace its contents.
                string backupFolderName = $"{backupType}_{now:yyyy年MM月dd日HH时mm分ss秒}";
                string backupFolderPath = Path.Combine(backupDir, backupFolderName);

                // 创建备份子文件夹
                Directory.CreateDirectory(backupFolderPath);

                // 更新状态栏
                UpdateStatusBar(parentForm, "正在备份数据库...");

                if (isXls)
                {
                    // XLS数据库：备份多个XLS文件
                    string[] xlsFiles = { "cfg_item.xls", "cfg_monster.xls", "cfg_magic.xls" };
                    // The data directory is resolved the same way as in GetBackupDirectory, so the
                    // backup sits under the folder it copies from.
                    string sourceDir = GetXlsDataDirectory(databasePath);
                    // This counts only files actually copied. Absent files among the three are
                    // skipped, so a partial set still counts as a successful backup.
                    int backupCount = 0;

                    foreach (string xlsFile in xlsFiles)
                    {
                        string sourcePath = Path.Combine(sourceDir, xlsFile);
                        if (File.Exists(sourcePath))
                        {
                            string destPath = Path.Combine(backupFolderPath, xlsFile);
                            File.Copy(sourcePath, destPath, true);
                            backupCount++;
                        }
                    }

                    // With nothing copied, the folder is still empty, so the non-recursive delete
                    // succeeds. It is removed so that it is neither listed nor counted toward the
                    // keep limit.
                    if (backupCount == 0)
                    {
                        // 如果没有找到任何文件，删除备份文件夹
                        Directory.Delete(backupFolderPath);
                        MessageBox.Show("未找到XLS文件", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                else
                {
                    // MDB数据库：备份单个文件
                    string fileName = Path.GetFileName(databasePath);
                    string backupPath = Path.Combine(backupFolderPath, fileName);
                    // The copy keeps the original file name inside the timestamped folder.
                    // GetBackupList and CleanOldBackups find single-file backups by exactly that
                    // name.
                    File.Copy(databasePath, backupPath, true);
                }

                // 更新状态栏显示成功信息
                string successMessage = isAutoBackup 
                    ? $"自动备份成功 - {now:HH:mm:ss}" 
                    : $"数据库备份成功 - {now:HH:mm:ss}";
                UpdateStatusBar(parentForm, successMessage);

                // With silent set, the status bar message above is the only sign of success.
                if (!silent)
                {
                    DialogResult result = MessageBox.Show(
                        $"数据库备份成功！\n\n备份目录：{backupFolderName}\n" +
                        $"备份位置：{backupFolderPath}\n\n" +
                        $"是否打开备份目录？",
                        "备份成功",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // The folder path is quoted so that spaces survive as a single argument to
                    // explorer.
                    if (result == DialogResult.Yes)
                    {
                        // 打开备份目录
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{backupFolderPath}\"",
                            UseShellExecute = true
                        });
                    }
                }

                // 删除旧的备份（保留最近keepCount个备份，默认30个）
                if (isXls)
                {
                    // Cleanup happens after a successful copy, so a failed backup never triggers
                    // deletions. For MDB/SQLite only the folders holding that file name count;
                    // then the folder prefix and creation time decide what is kept.
                    CleanOldBackups(backupDir, null, keepCount);
                }
                else
                {
                    string fileName = Path.GetFileName(databasePath);
                    // With keepCount 30 and 32 matching folders, the two with the oldest creation
                    // times are deleted. A keepCount of zero or below deletes every matching
                    // folder, including the one just created.
                    CleanOldBackups(backupDir, fileName, keepCount);
                }

                // Pruning errors are swallowed inside CleanOldBackups, so they never change this
                // result.
                return true;
            }
            catch (Exception ex)
            {
                // 更新状态栏显示错误信息
                UpdateStatusBar(parentForm, $"备份失败：{ex.Message}");
                
                // The error dialog appears even in silent mode, unlike the success dialog.
                MessageBox.Show($"备份失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// 还原数据库
        /// </summary>
        public static bool RestoreDatabase(string currentDatabasePath, Form parentForm = null, string dbType = null)
        {
            // Any exception ends in the error dialog and false. Files already copied before the
            // exception stay as they are.
            try
            {
                bool isXls = IsXlsDatabase(currentDatabasePath, dbType);
                
                if (string.IsNullOrEmpty(currentDatabasePath))
                {
                    MessageBox.Show("请先打开一个数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 获取备份目录
                string backupDir = GetBackupDirectory(currentDatabasePath, dbType);

                // GetBackupDirectory creates the folder, so in practice this mainly guards against
                // its empty result.
                if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
                {
                    MessageBox.Show("备份目录不存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 获取备份列表
                var backups = GetBackupList(currentDatabasePath, dbType);
                
                if (backups.Count == 0)
                {
                    MessageBox.Show("没有找到备份文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 显示备份选择窗口
                using var selectForm = new BackupSelectForm(backups);
                // Cancelling or closing the dialog returns false without touching any file. The
                // selection is read only after OK.
                if (selectForm.ShowDialog(parentForm) != DialogResult.OK)
                {
                    return false;
                }

                var selectedBackup = selectForm.SelectedBackup;

                // 验证选择的备份文件是否存在
                if (selectedBackup == null || !File.Exists(selectedBackup.FilePath))
                {
                    MessageBox.Show("选择的备份文件不存在", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 确认还原
                DialogResult confirm = MessageBox.Show(
                    $"确定要还原到以下备份吗？\n\n" +
                    $"备份文件：{selectedBackup.FileName}\n" +
                    $"备份时间：{selectedBackup.BackupTime:yyyy-MM-dd HH:mm:ss}\n" +
                    $"文件大小：{selectedBackup.FormattedSize}\n\n" +
                    $"警告：当前数据库将被覆盖！",
                    "确认还原",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    return false;
                }

                // Nothing is written before this point, so every earlier return leaves the current
                // database untouched.
                if (isXls)
                {
                    // XLS数据库：还原多个XLS文件
                    string[] xlsFiles = { "cfg_item.xls", "cfg_monster.xls", "cfg_magic.xls" };
                    string targetDir = GetXlsDataDirectory(currentDatabasePath);
                    // For spreadsheet backups, FilePath points to cfg_item.xls inside a backup
                    // folder, so its directory holds the whole set.
                    string backupSourceDir = Path.GetDirectoryName(selectedBackup.FilePath);

                    // 先备份当前文件
                    string preBackupDir = $"还原前备份_{DateTime.Now:yyyyMMdd_HHmmss}";
                    // The pre-restore folder is created inside the same Backups folder, so
                    // GetBackupList lists it and it can itself be restored. CleanOldBackups
                    // ignores this prefix, so it is never pruned.
                    string preBackupPath = Path.Combine(backupDir, preBackupDir);
                    Directory.CreateDirectory(preBackupPath);

                    foreach (string xlsFile in xlsFiles)
                    {
                        string targetPath = Path.Combine(targetDir, xlsFile);
                        // Only target files that currently exist are saved. A file missing now is
                        // simply absent from the pre-restore folder.
                        if (File.Exists(targetPath))
                        {
                            string preBackupFile = Path.Combine(preBackupPath, xlsFile);
                            File.Copy(targetPath, preBackupFile, true);
                        }
                    }

                    // 还原文件
                    foreach (string xlsFile in xlsFiles)
                    {
                        string sourcePath = Path.Combine(backupSourceDir, xlsFile);
                        string destPath = Path.Combine(targetDir, xlsFile);
                        // Only files present in the backup are copied. A current file without a
                        // counterpart in the backup is left as it is, so the result can mix
                        // backed-up and current files.
                        if (File.Exists(sourcePath))
                        {
                            File.Copy(sourcePath, destPath, true);
                        }
                    }

                    MessageBox.Show(
                        "数据库还原成功！\n\n" +
                        $"已自动备份当前数据库到：\n{preBackupDir}\n\n" +
                        "请重新加载数据库以查看还原后的数据。",
                        "还原成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    // MDB数据库：还原单个文件
                    string preBackupName = $"还原前备份_{DateTime.Now:yyyyMMdd_HHmmss}";
                    // This builds Backups, then the prefixed folder, then the database's own file
                    // name, for example Backups\<prefix>_<time>\items.mdb.
                    string preBackupPath = Path.Combine(backupDir, preBackupName, Path.GetFileName(currentDatabasePath));
                    // The current file is copied into a timestamped folder under its own name, as
                    // the listing looks for it. That copy fails with an exception if the file is
                    // missing, before anything is overwritten.
                    Directory.CreateDirectory(Path.GetDirectoryName(preBackupPath));
                    File.Copy(currentDatabasePath, preBackupPath, true);

                    // 还原数据库文件
                    File.Copy(selectedBackup.FilePath, currentDatabasePath, true);

                    // 显示成功信息
                    MessageBox.Show(
                        "数据库还原成功！\n\n" +
                        $"已自动备份当前数据库为：\n{preBackupName}\n\n" +
                        "请重新加载数据库以查看还原后的数据。",
                        "还原成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"还原失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// 备份信息类
        /// </summary>
        public class BackupInfo
        {
            /// <summary>
            /// In spreadsheet mode this is the path of cfg_item.xls in the backup folder; otherwise
            /// it is the path of the copied database file.
            /// </summary>
            public string FilePath { get; set; } = string.Empty;
            /// <summary>
            /// This holds the backup folder's name, not a file name.
            /// </summary>
            public string FileName { get; set; } = string.Empty;
            /// <summary>
            /// This is taken from the folder's creation time, not parsed from the folder name. It
            /// drives both sorting and pruning.
            /// </summary>
            public DateTime BackupTime { get; set; }
            /// <summary>
            /// For spreadsheet sets this is the sum of whichever of the three files are present.
            /// </summary>
            public long FileSize { get; set; }
            /// <summary>
            /// This holds the backup kind label (manual, automatic or pre-restore), not a database
            /// type.
            /// </summary>
            public string DatabaseType { get; set; } = string.Empty;
            public string FormattedSize => FormatFileSize(FileSize);

            private static string FormatFileSize(long bytes)
            {
                string[] sizes = { "B", "KB", "MB", "GB" };
                double len = bytes;
                int order = 0;
                // The value is divided by 1024 until it drops below 1024 or reaches GB. For
                // example, 1,572,864 bytes becomes 1536 and then 1.5, shown as "1.5 MB". Five
                // terabytes stops at "5120 GB".
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len = len / 1024;
                }
                // "0.##" prints at most two decimals and drops trailing zeros, so 2048 bytes gives
                // "2 KB". The decimal separator follows the current culture.
                return $"{len:0.##} {sizes[order]}";
            }
        }

        /// <summary>
        /// 获取备份列表
        /// </summary>
        public static List<BackupInfo> GetBackupList(string databasePath, string dbType = null)
        {
            var backups = new List<BackupInfo>();

            // Errors are only written to the console. An exception partway through returns the
            // entries gathered so far, unsorted.
            try
            {
                bool isXls = IsXlsDatabase(databasePath, dbType);
                string backupDir = GetBackupDirectory(databasePath, dbType);

                if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
                {
                    return backups;
                }

                // 获取所有备份文件夹
                string[] dirs = Directory.GetDirectories(backupDir);
                foreach (string dir in dirs)
                {
                    var dirInfo = new DirectoryInfo(dir);
                    string dirName = dirInfo.Name;
                    
                    // 支持多种备份类型：手动、自动、还原前备份
                    if (dirName.StartsWith("手动_") || 
                        dirName.StartsWith("自动_") || 
                        dirName.StartsWith("还原前备份_"))
                    {
                        // In spreadsheet mode a folder counts only if it contains cfg_item.xls.
                        // The other two files only add to the size.
                        if (isXls)
                        {
                            // XLS数据库：查找cfg_item.xls作为主文件
                            string xlsPath = Path.Combine(dir, "cfg_item.xls");
                            if (File.Exists(xlsPath))
                            {
                                long totalSize = 0;
                                string[] xlsFiles = { "cfg_item.xls", "cfg_monster.xls", "cfg_magic.xls" };
                                foreach (string xlsFile in xlsFiles)
                                {
                                    string filePath = Path.Combine(dir, xlsFile);
                                    if (File.Exists(filePath))
                                    {
                                        var fileInfo = new FileInfo(filePath);
                                        totalSize += fileInfo.Length;
                                    }
                                }
                                
                                string backupType;
                                if (dirName.StartsWith("还原前备份_"))
                                {
                                    backupType = "还原前备份";
                                }
                                else
                                {
                                    // Only the three known prefixes pass the filter above, so
                                    // anything not manual here is automatic.
                                    backupType = dirName.StartsWith("手动_") ? "手动备份" : "自动备份";
                                }
                                
                                backups.Add(new BackupInfo
                                {
                                    FilePath = xlsPath,
                                    FileName = dirName,
                                    BackupTime = dirInfo.CreationTime,
                                    FileSize = totalSize,
                                    DatabaseType = backupType
                                });
                            }
                        }
                        else
                        {
                            // MDB数据库：查找对应的MDB文件
                            string fileName = Path.GetFileName(databasePath);
                            // Folders without a file of the database's own name are skipped.
                            // Backups of other databases sharing this Backups folder therefore
                            // stay out of the list.
                            string mdbPath = Path.Combine(dir, fileName);
                            
                            if (File.Exists(mdbPath))
                            {
                                var fileInfo = new FileInfo(mdbPath);
                                
                                // The second test below checks the database's own file name. A
                                // database whose name contains the pre-restore text makes every
                                // one of its entries count as pre-restore.
                                string backupType;
                                // 检查是否为还原前备份（通过文件夹名称或文件名）
                                if (dirName.StartsWith("还原前备份_") || fileName.Contains("还原前备份"))
                                {
                                    backupType = "还原前备份";
                                }
                                else
                                {
                                    backupType = dirName.StartsWith("手动_") ? "手动备份" : "自动备份";
                                }
                                
                                backups.Add(new BackupInfo
                                {
                                    FilePath = mdbPath,
                                    FileName = dirName,
                                    BackupTime = dirInfo.CreationTime,
                                    FileSize = fileInfo.Length,
                                    DatabaseType = backupType
                                });
                            }
                        }
                    }
                }

                // 按备份时间降序排序
                backups = backups.OrderByDescending(b => b.BackupTime).ToList();
            }
            catch (Exception ex)
            {
                // 忽略错误，返回空列表
                Console.WriteLine($"获取备份列表失败：{ex.Message}");
            }

            // The list is ordered newest first by folder creation time.
            return backups;
        }

        /// <summary>
        /// 清理旧备份（保留指定数量的最新备份）
        /// </summary>
        private static void CleanOldBackups(string backupDir, string baseFileName, int keepCount)
        {
            // The outer catch covers a missing or unreadable backup folder; in that case nothing
            // is deleted.
            try
            {
                // Only manual and automatic folders of this database count toward the limit.
                // Pre-restore folders and loose files in the root are never deleted here.
                var dirs = Directory.GetDirectories(backupDir)
                    .Where(d => 
                    {
                        string dirName = Path.GetFileName(d);
                        // A null baseFileName (spreadsheet mode) counts every manual and automatic
                        // folder, whatever it contains.
                        return (dirName.StartsWith("手动_") || dirName.StartsWith("自动_")) &&
                            (baseFileName == null || File.Exists(Path.Combine(d, baseFileName)));
                    })
                    .Select(d => new DirectoryInfo(d))
                    .OrderByDescending(d => d.CreationTime)
                    .ToList();

                // 保留最新的备份文件夹，删除旧的
                for (int i = keepCount; i < dirs.Count; i++)
                {
                    // Each delete has its own try, so one locked folder does not stop the rest. A
                    // folder that fails stays and is counted again on the next run.
                    try
                    {
                        // The delete is recursive, so the backup copies inside the folder are
                        // removed with it.
                        dirs[i].Delete(true);
                    }
                    catch
                    {
                        // 忽略删除失败的情况
                    }
                }
            }
            catch
            {
                // 忽略清理失败的情况
            }
        }

        /// <summary>
        /// 管理备份列表（打开管理窗口）
        /// </summary>
        public static void ManageBackups(string databasePath, Form parentForm = null, string dbType = null)
        {
            try
            {
                if (string.IsNullOrEmpty(databasePath))
                {
                    MessageBox.Show("请先打开一个数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string backupDir = GetBackupDirectory(databasePath, dbType);
                
                if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
                {
                    MessageBox.Show("备份目录不存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The list may be empty; the management window opens anyway.
                var backups = GetBackupList(databasePath, dbType);
                
                // 显示备份管理窗口
                using (var manageForm = new BackupManageForm(backups, backupDir, databasePath))
                {
                    manageForm.ShowDialog(parentForm);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开备份管理失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 根据备份目录管理备份列表（直接使用指定的备份目录）
        /// </summary>
        public static void ManageBackupsWithDirectory(string backupDir, string databasePath, Form parentForm = null)
        {
            // Unlike ManageBackups, this takes a caller-given folder and never creates it. Listing
            // goes through GetBackupListFromDirectory, which has no spreadsheet mode and skips
            // pre-restore folders.
            try
            {
                if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
                {
                    MessageBox.Show("备份目录不存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 根据备份目录直接获取备份列表
                Console.WriteLine($"[备份管理] 使用指定备份目录: {backupDir}");
                Console.WriteLine($"[备份管理] 数据库路径: {databasePath}");
                // This window gets the caller's backupDir rather than one derived from
                // databasePath.
                var backups = GetBackupListFromDirectory(backupDir, databasePath);
                Console.WriteLine($"[备份管理] 找到 {backups.Count} 个备份文件");
                
                // 显示备份管理窗口
                using (var manageForm = new BackupManageForm(backups, backupDir, databasePath))
                {
                    manageForm.ShowDialog(parentForm);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开备份管理失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 根据备份目录获取备份列表
        /// </summary>
        private static List<BackupInfo> GetBackupListFromDirectory(string backupDir, string databasePath)
        {
            var backups = new List<BackupInfo>();

            try
            {
                if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
                {
                    return backups;
                }

                // 支持任意数据库文件（不仅限于.db）
                string currentFileName = !string.IsNullOrEmpty(databasePath) && File.Exists(databasePath) 
                    ? Path.GetFileName(databasePath) 
                    : "*.db";

                // When databasePath is empty or its file is missing, currentFileName holds the
                // literal "*.db". That literal serves below as the switch to pattern search.
                Console.WriteLine($"[备份管理] 查找备份文件，匹配文件名: {currentFileName}");

                // 获取所有备份文件夹
                string[] dirs = Directory.GetDirectories(backupDir);
                Console.WriteLine($"[备份管理] 找到 {dirs.Length} 个子目录");
                
                foreach (string dir in dirs)
                {
                    var dirInfo = new DirectoryInfo(dir);
                    string dirName = dirInfo.Name;
                    
                    Console.WriteLine($"[备份管理] 检查目录: {dirName}");
                    
                    // 支持手动和自动备份
                    if (!dirName.StartsWith("手动_") && !dirName.StartsWith("自动_"))
                    {
                        Console.WriteLine($"[备份管理] 跳过非备份目录: {dirName}");
                        continue;
                    }

                    // 查找备份文件（支持任意.db文件或当前文件名）
                    string backupPath = null;
                    
                    // An exact file name requires that name in the folder. The "*.db" case instead
                    // accepts any .db file.
                    if (currentFileName != "*.db")
                    {
                        // 首先尝试查找匹配的文件名
                        backupPath = Path.Combine(dir, currentFileName);
                        if (!File.Exists(backupPath))
                        {
                            Console.WriteLine($"[备份管理] 目录中未找到文件: {currentFileName}");
                            continue;
                        }
                    }
                    else
                    {
                        // 查找该文件夹中的第一个.db文件
                        string[] dbFiles = Directory.GetFiles(dir, "*.db");
                        // A folder with several .db files contributes only the first one returned,
                        // and the file system does not guarantee that order.
                        if (dbFiles.Length == 0)
                        {
                            Console.WriteLine($"[备份管理] 目录中未找到.db文件");
                            continue;
                        }
                        backupPath = dbFiles[0];
                        Console.WriteLine($"[备份管理] 找到备份文件: {Path.GetFileName(backupPath)}");
                    }

                    var fileInfo = new FileInfo(backupPath);
                    // Only manual and automatic prefixes pass the filter above, so this choice
                    // covers every listed folder.
                    string backupType = dirName.StartsWith("手动_") ? "手动备份" : "自动备份";
                    
                    var backupInfo = new BackupInfo
                    {
                        FilePath = backupPath,
                        FileName = dirName,
                        BackupTime = dirInfo.CreationTime,
                        FileSize = fileInfo.Length,
                        DatabaseType = backupType
                    };
                    
                    backups.Add(backupInfo);
                    Console.WriteLine($"[备份管理] 添加备份: {dirName}, 大小: {backupInfo.FormattedSize}");
                }

                // 按备份时间降序排序
                backups = backups.OrderByDescending(b => b.BackupTime).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[备份管理] 获取备份列表失败：{ex.Message}");
            }

            // Errors are only logged, so callers receive an empty or partial list rather than an
            // exception.
            return backups;
        }
        /// <summary>
        /// 判断是否为XLS数据库
        /// </summary>
        private static bool IsXlsDatabase(string databasePath, string dbType)
        {
            // An explicit type wins, compared case-insensitively through ToUpper. Any other
            // non-empty value, such as "MDB", selects single-file mode even when the path is a
            // folder.
            if (!string.IsNullOrEmpty(dbType))
            {
                string dbTypeUpper = dbType.ToUpper();
                return dbTypeUpper == "XLS" || dbTypeUpper == "XLS数据库";
            }
            
            // 检查目录结构
            if (Directory.Exists(databasePath))
            {
                // Detection probes only this one casing and requires the Mir200 level. A root
                // holding just Envir\data is therefore treated as spreadsheet mode only when
                // dbType says so.
                string envPath = Path.Combine(databasePath, "Mir200", "Envir", "data");
                if (Directory.Exists(envPath))
                {
                    return File.Exists(Path.Combine(envPath, "cfg_item.xls"));
                }
            }
            
            // A file path or a nonexistent path lands here and selects single-file mode.
            return false;
        }

        /// <summary>
        /// 获取XLS数据目录
        /// </summary>
        private static string GetXlsDataDirectory(string rootDir)
        {
            // The candidates are tried in order, and the first that holds cfg_item.xls wins. The
            // Mir200 levels are preferred over a bare Envir\data.
            string[] possiblePaths = {
                Path.Combine(rootDir, "Mir200", "Envir", "data"),
                Path.Combine(rootDir, "mir200", "Envir", "data"),
                Path.Combine(rootDir, "Mir200", "envir", "data"),
                Path.Combine(rootDir, "mir200", "envir", "data"),
                Path.Combine(rootDir, "Envir", "data"),
                Path.Combine(rootDir, "envir", "data")
            };

            foreach (string path in possiblePaths)
            {
                if (Directory.Exists(path) && File.Exists(Path.Combine(path, "cfg_item.xls")))
                {
                    return path;
                }
            }

            // When nothing matches, the first candidate is returned even if it does not exist.
            // GetBackupDirectory then creates it, together with Backups, because CreateDirectory
            // also creates missing parent folders.
            return Path.Combine(rootDir, "Mir200", "Envir", "data");
        }
    }
}
