/*
 * Lists database backups supplied by the caller and lets the user restore one over the database
 * file, delete several, or open the backup folder. The constructor stores the list, the backup
 * directory and the database path, builds the controls, then fills the ListView. Each row's Tag
 * holds its BackupInfo, which the restore and delete handlers read back. Deletion removes entries
 * from the same list object the caller passed in, and Refresh redraws from that in-memory list
 * instead of rescanning the disk. Restore copies the chosen file over a target path, which it
 * infers from the backup directory's parent when the given database path is empty or missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// 备份管理面板
    /// </summary>
    public class BackupManageForm : Form
    {
        private ListView listViewBackups;
        private Button btnDelete;
        private Button btnRestore;
        private Button btnOpenFolder;
        private Button btnRefresh;
        private Button btnClose;
        private Label lblTitle;
        private Label lblInfo;

        private readonly string backupDirectory;
        private readonly string databasePath;
        /// <summary>
        /// The caller's list is held by reference. DeleteSelectedBackups removes entries from it,
        /// and LoadBackups redraws from it.
        /// </summary>
        private List<DatabaseBackupManager.BackupInfo> backups;

        public BackupManageForm(List<DatabaseBackupManager.BackupInfo> backupList, string backupDir, string dbPath)
        {
            this.backups = backupList;
            this.backupDirectory = backupDir;
            this.databasePath = dbPath;
            InitializeComponents();
            LoadBackups();
        }

        private void InitializeComponents()
        {
            // 窗体设置
            this.Text = "备份管理";
            this.Size = new Size(800, 580);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimumSize = new Size(700, 450);

            // 标题
            lblTitle = new Label
            {
                Text = "数据库备份管理",
                Location = new Point(15, 15),
                Size = new Size(750, 25),
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // 提示信息
            lblInfo = new Label
            {
                Text = "提示：自动保留最近10个备份，旧备份将被自动清理",
                Location = new Point(15, 45),
                Size = new Size(750, 20),
                ForeColor = Color.Gray,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // 列表视图
            listViewBackups = new ListView
            {
                Location = new Point(15, 75),
                Size = new Size(750, 380),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            // The column order must match the sub-items added in LoadBackups: name, time, size,
            // type.
            listViewBackups.Columns.Add("备份文件名", 320);
            listViewBackups.Columns.Add("备份时间", 200);
            listViewBackups.Columns.Add("文件大小", 100);
            listViewBackups.Columns.Add("类型", 100);

            // 右键菜单
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            // The context menu calls the same methods as the Delete and Open Folder buttons.
            ToolStripMenuItem deleteItem = new ToolStripMenuItem("删除", null, (s, e) => DeleteSelectedBackups());
            ToolStripMenuItem openItem = new ToolStripMenuItem("打开所在文件夹", null, (s, e) => OpenBackupFolder());
            contextMenu.Items.AddRange(new ToolStripItem[] { deleteItem, openItem });
            listViewBackups.ContextMenuStrip = contextMenu;

            // 按钮区域
            btnRefresh = new Button
            {
                Text = "刷新",
                Location = new Point(15, 470),
                Size = new Size(95, 35),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            // Refresh only redraws the in-memory list, so files added or removed on disk outside
            // this form do not appear.
            btnRefresh.Click += (s, e) => LoadBackups();

            btnRestore = new Button
            {
                Text = "还原选中",
                Location = new Point(120, 470),
                Size = new Size(95, 35),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnRestore.Click += (s, e) => RestoreSelectedBackup();

            btnDelete = new Button
            {
                Text = "删除选中",
                Location = new Point(225, 470),
                Size = new Size(95, 35),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnDelete.Click += (s, e) => DeleteSelectedBackups();

            btnOpenFolder = new Button
            {
                Text = "打开文件夹",
                Location = new Point(330, 470),
                Size = new Size(110, 35),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnOpenFolder.Click += (s, e) => OpenBackupFolder();

            btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(670, 470),
                Size = new Size(95, 35),
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            // 添加控件到窗体
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblInfo);
            this.Controls.Add(listViewBackups);
            this.Controls.Add(btnRefresh);
            this.Controls.Add(btnRestore);
            this.Controls.Add(btnDelete);
            this.Controls.Add(btnOpenFolder);
            this.Controls.Add(btnClose);

            // btnClose carries DialogResult.OK, so both Esc and the Close button end the dialog
            // with OK.
            this.CancelButton = btnClose;
        }

        /// <summary>
        /// 加载备份列表
        /// </summary>
        private void LoadBackups()
        {
            // Clearing first lets this run repeatedly (from the constructor, Refresh and after
            // deletion) without duplicating rows.
            listViewBackups.Items.Clear();

            // A null or empty list leaves the view empty and replaces the tip text with a
            // no-backups message.
            if (backups == null || backups.Count == 0)
            {
                lblInfo.Text = "暂无备份文件";
                lblInfo.ForeColor = Color.Gray;
                return;
            }

            foreach (var backup in backups)
            {
                var item = new ListViewItem(backup.FileName);
                item.SubItems.Add(backup.BackupTime.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(backup.FormattedSize);
                item.SubItems.Add(backup.DatabaseType);
                item.Tag = backup; // 保存备份信息对象
                listViewBackups.Items.Add(item);
            }

            // The total is the sum of the recorded FileSize values. For example, 1,048,576 and
            // 524,288 bytes give 1,572,864, shown as "1.5 MB".
            long totalSize = 0;
            foreach (var backup in backups)
            {
                totalSize += backup.FileSize;
            }
            string formattedTotalSize = FormatFileSize(totalSize);
            lblInfo.Text = $"共 {backups.Count} 个备份文件，总大小：{formattedTotalSize}";
            lblInfo.ForeColor = Color.Black;
        }

        /// <summary>
        /// 还原选中的备份
        /// </summary>
        private void RestoreSelectedBackup()
        {
            if (listViewBackups.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要还原的备份", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Restore requires exactly one row, because it copies a single file over one target.
            if (listViewBackups.SelectedItems.Count > 1)
            {
                MessageBox.Show("一次只能还原一个备份", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 获取选中的备份
            var selectedBackup = listViewBackups.SelectedItems[0].Tag as DatabaseBackupManager.BackupInfo;
            // A missing backup file is reported here, before any path inference or confirmation.
            if (selectedBackup == null || !File.Exists(selectedBackup.FilePath))
            {
                MessageBox.Show("备份文件不存在", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 确定还原目标路径
            string targetPath = databasePath;

            // When no usable database path was given, the backup's own file name is placed in the
            // parent of the backup directory. For a backup directory ending in Data\Backups and a
            // file a.db, the target becomes Data\a.db.
            if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
            {
                string dbFileName = new FileInfo(selectedBackup.FilePath).Name;

                var backupDirInfo = new DirectoryInfo(backupDirectory);
                var parentDir = backupDirInfo.Parent;

                if (parentDir != null && parentDir.Exists)
                {
                    targetPath = Path.Combine(parentDir.FullName, dbFileName);

                    Console.WriteLine($"[还原] 自动推断目标路径: {targetPath}");
                }
                else
                {
                    MessageBox.Show(
                        "无法确定还原目标路径。\n\n请确保数据库目录结构正确：\n路径\\Mud2\\DB\\数据库文件.db",
                        "错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }
            }

            // 确认还原
            DialogResult result = MessageBox.Show(
                $"确定要还原此备份吗？\n\n" +
                $"备份：{selectedBackup.FileName}\n" +
                $"时间：{selectedBackup.BackupTime:yyyy-MM-dd HH:mm:ss}\n" +
                $"还原到：{targetPath}\n\n" +
                $"当前数据库将被覆盖，此操作不可恢复！",
                "确认还原",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            // Only an explicit Yes continues; No or closing the box returns without touching any
            // file.
            if (result != DialogResult.Yes)
            {
                return;
            }

            try
            {
                Console.WriteLine($"[还原] 开始还原备份");
                Console.WriteLine($"[还原] 源文件: {selectedBackup.FilePath}");
                Console.WriteLine($"[还原] 目标文件: {targetPath}");

                // 确保目标目录存在
                string targetDir = Path.GetDirectoryName(targetPath);
                // The target directory is created if absent, because File.Copy throws when the
                // destination folder does not exist. The copy then overwrites any existing target
                // file.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                    Console.WriteLine($"[还原] 创建目标目录: {targetDir}");
                }

                // 覆盖当前数据库
                File.Copy(selectedBackup.FilePath, targetPath, true);

                Console.WriteLine($"[还原] 文件复制成功");

                MessageBox.Show(
                    $"数据库还原成功！\n\n还原位置：{targetPath}\n\n请重新打开数据库以查看还原后的数据。",
                    "还原成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // 关闭备份管理窗口
                this.DialogResult = DialogResult.OK;
                // The dialog result is set before closing, but the Close button produces the same
                // OK result.
                this.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[还原] 还原失败: {ex.Message}");
                MessageBox.Show(
                    $"还原失败：{ex.Message}",
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 删除选中的备份
        /// </summary>
        private void DeleteSelectedBackups()
        {
            if (listViewBackups.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择要删除的备份", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult result = MessageBox.Show(
                $"确定要删除选中的 {listViewBackups.SelectedItems.Count} 个备份吗？\n\n此操作不可恢复！",
                "确认删除",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes)
            {
                return;
            }

            int successCount = 0;
            int failCount = 0;

            // Each selected row is handled on its own. Rows whose file is already gone are skipped
            // and counted as neither success nor failure, so successCount can be smaller than the
            // selection.
            foreach (ListViewItem item in listViewBackups.SelectedItems)
            {
                var backupInfo = item.Tag as DatabaseBackupManager.BackupInfo;
                if (backupInfo != null && File.Exists(backupInfo.FilePath))
                {
                    try
                    {
                        // The whole directory containing the backup file is deleted recursively,
                        // including any other files in it. Only after that is the entry dropped
                        // from the list.
                        string backupDir = Path.GetDirectoryName(backupInfo.FilePath);
                        if (!string.IsNullOrEmpty(backupDir) && Directory.Exists(backupDir))
                        {
                            Directory.Delete(backupDir, true);
                            // Removing from backups rather than from SelectedItems keeps the
                            // foreach over the selection valid. LoadBackups below rebuilds the
                            // rows from the shortened list.
                            backups.Remove(backupInfo);
                            successCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"删除备份失败：{ex.Message}");
                        // A failed Directory.Delete counts one failure and leaves the entry in the
                        // list, so it still shows after the reload.
                        failCount++;
                    }
                }
            }

            // 刷新列表
            LoadBackups();

            // When anything failed, both counts are shown. Otherwise only the success count is
            // reported.
            if (failCount > 0)
            {
                MessageBox.Show(
                    $"删除完成\n成功：{successCount} 个\n失败：{failCount} 个",
                    "删除结果",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    $"成功删除 {successCount} 个备份",
                    "删除成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// 打开备份文件夹
        /// </summary>
        private void OpenBackupFolder()
        {
            try
            {
                if (Directory.Exists(backupDirectory))
                {
                    // With UseShellExecute, the directory path is handed to the shell, which opens
                    // it in the default file browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = backupDirectory,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show(
                        "备份目录不存在",
                        "错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"打开文件夹失败：{ex.Message}",
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The value is divided by 1024 until it drops below 1024 or reaches GB, and printed with
        /// up to two decimals. For example, 1536 gives "1.5 KB", 0 gives "0 B", and 5 TB stays in
        /// GB as "5120 GB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
