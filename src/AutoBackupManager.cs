/*
 * Runs a database backup at up to four trigger points: opening a database, closing the program,
 * every Nth recorded save, and a repeating Windows Forms timer. Each trigger is gated by IsEnabled
 * plus its own switch. All of them go through PerformAutoBackup, which needs a path set through
 * SetDatabasePath, skips timer and save-count backups within five minutes of the last success, and
 * hands the work to DatabaseBackupManager.BackupDatabase. Settings and counters are kept through
 * ConfigurationManager: the constructor loads them, SaveConfiguration writes the settings and
 * restarts the timer, and each successful backup writes the total count and last time. The timer
 * does not run until Start is called.
 */
using System;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 自动备份管理器 - 专用轻量级版本
    /// 提供触发式自动备份功能：打开时备份、关闭时备份、保存次数备份、定时器备份
    /// </summary>
    public class AutoBackupManager
    {
        /// <summary>
        /// Windows Forms timer, so Tick fires on the UI thread and the backup runs there; its
        /// interval is set only in Start.
        /// </summary>
        private readonly System.Windows.Forms.Timer _backupTimer;
        /// <summary>
        /// Save calls counted since the last save-count trigger; kept only in memory, so it starts
        /// from zero on each run.
        /// </summary>
        private int _saveOperationCount;
        private System.Windows.Forms.Form _parentForm;

        // 控制不同类型备份的开关
        public bool TimerBackupEnabled { get; set; } = false;        // 定时器备份开关
        public bool OperationCountBackupEnabled { get; set; } = false; // 次数备份开关

        // 统计信息
        public int TotalAutoBackupCount { get; private set; }
        public DateTime LastBackupTime => _lastBackupTime;
        /// <summary>
        /// Loaded from configuration, so the five-minute guard also spans a restart; MinValue means
        /// no backup recorded yet and lets the guard pass.
        /// </summary>
        private DateTime _lastBackupTime = DateTime.MinValue;
        private string _currentDatabasePath = string.Empty;
        /// <summary>
        /// Empty when SetDatabasePath was given null; passed on as-is to BackupDatabase.
        /// </summary>
        private string _currentDatabaseType = string.Empty; // 记录当前数据库类型

        /// <summary>
        /// 是否启用自动备份
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// 是否在程序关闭时自动备份
        /// </summary>
        public bool OnCloseBackupEnabled { get; set; } = true;

        /// <summary>
        /// 是否在打开数据库时自动备份
        /// </summary>
        public bool OnOpenBackupEnabled { get; set; } = true;

        /// <summary>
        /// 定时备份间隔（分钟）
        /// </summary>
        public int TimerIntervalMinutes { get; set; } = 30;

        /// <summary>
        /// 操作次数备份阈值
        /// </summary>
        public int OperationCountThreshold { get; set; } = 20;

        /// <summary>
        /// 最大备份数量
        /// </summary>
        public int MaxBackupCount { get; set; } = 30;

        /// <summary>
        /// 静默模式 - 禁用弹窗提示
        /// </summary>
        public bool SilentMode { get; set; } = true;

        /// <summary>
        /// The timer is built but not started, and LoadConfiguration runs last so stored values
        /// replace the property initializers.
        /// </summary>
        public AutoBackupManager(Form parentForm)
        {
            _parentForm = parentForm;
            _backupTimer = new System.Windows.Forms.Timer();
            _backupTimer.Tick += BackupTimer_Tick;

            LoadConfiguration();
        }

        /// <summary>
        /// 设置数据库路径并可能触发打开备份
        /// </summary>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="databaseType">数据库类型（可选）</param>
        public void SetDatabasePath(string databasePath, string? databaseType = null)
        {
            // Stored before the open backup because PerformAutoBackup reads the field; while the
            // path is empty every trigger returns without backing up.
            _currentDatabasePath = databasePath;
            _currentDatabaseType = databaseType ?? string.Empty;

            // 在打开数据库时自动备份（仅当打开备份开关启用时）
            if (IsEnabled && OnOpenBackupEnabled && !string.IsNullOrEmpty(databasePath))
            {
                // The open reason bypasses the five-minute guard, so opening a database attempts a
                // backup each time.
                PerformAutoBackup("打开数据库", true);
            }
        }

        /// <summary>
        /// 启动自动备份定时器
        /// </summary>
        public void Start()
        {
            // With either switch off, Start returns and leaves the timer in whatever state it
            // already had.
            if (!IsEnabled || !TimerBackupEnabled) return;

            // Minutes to milliseconds: the default 30 gives 30 × 60 × 1000 = 1,800,000 ms.
            _backupTimer.Interval = TimerIntervalMinutes * 60 * 1000;
            _backupTimer.Start();
        }

        /// <summary>
        /// 停止自动备份定时器
        /// </summary>
        public void Stop()
        {
            _backupTimer.Stop();
        }

        /// <summary>
        /// 记录保存操作（用于操作次数备份）
        /// </summary>
        public void RecordSaveOperation()
        {
            // 只有当操作次数备份启用时才执行
            if (!IsEnabled || !OperationCountBackupEnabled) return;

            // Example with threshold 20: the 20th counted call triggers a backup and resets the
            // counter, so the next trigger is the 40th call.
            _saveOperationCount++;
            if (_saveOperationCount >= OperationCountThreshold)
            {
                PerformAutoBackup("操作次数达到阈值", true);
                // The reset happens whether the backup ran, was stopped by the five-minute guard
                // or failed.
                _saveOperationCount = 0;
            }
        }

        /// <summary>
        /// 程序关闭时执行备份
        /// </summary>
        public void BackupOnClose()
        {
            if (!IsEnabled || !OnCloseBackupEnabled) return;

            // Close backups pass showNotification false and, like open backups, bypass the
            // five-minute guard.
            PerformAutoBackup("程序关闭", false); // 关闭时不显示弹窗
        }

        /// <summary>
        /// 定时器触发备份
        /// </summary>
        private void BackupTimer_Tick(object? sender, EventArgs e)
        {
            PerformAutoBackup("定时触发", true);
        }

        /// <summary>
        /// 执行自动备份（静默模式）
        /// </summary>
        private void PerformAutoBackup(string reason, bool showNotification = true)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentDatabasePath)) return;

                // 防止重复备份（5分钟内不重复执行）
                var timeSinceLastBackup = (DateTime.Now - _lastBackupTime).TotalMinutes;
                // Only timer and save-count triggers are throttled, matched by their exact reason
                // strings; example: a success at 10:00 blocks a timer tick at 10:03 but not one at
                // 10:06.
                if (timeSinceLastBackup < 5 && reason != "打开数据库" && reason != "程序关闭")
                {
                    return;
                }

                // 执行轻量级备份（静默模式）- 传递自动备份标识
                if (DatabaseBackupManager.BackupDatabase(_currentDatabasePath, _parentForm, true, true, _currentDatabaseType, MaxBackupCount))
                {
                    // Only a true result from BackupDatabase records the time and count; on false
                    // or an exception neither changes and nothing is saved.
                    _lastBackupTime = DateTime.Now;
                    TotalAutoBackupCount++;

                    // 只在非静默模式下显示通知
                    if (!SilentMode && showNotification && _parentForm != null)
                    {
                        // Reached only with SilentMode off, a trigger that asked for a notice and
                        // a form; the notice goes to the status bar text, not a dialog.
                        var statusLabel = FindStatusLabel(_parentForm);
                        if (statusLabel != null)
                        {
                            statusLabel.Text = $"自动备份完成 ({reason}) - {_lastBackupTime:HH:mm:ss}";
                        }
                    }

                    // 保存统计信息
                    SaveStatistics();
                }
            }
            catch
            {
                // 全面静默处理 - 不干扰用户体验
            }
        }

        /// <summary>
        /// 查找主窗体的状态标签
        /// </summary>
        private ToolStripStatusLabel? FindStatusLabel(Form form)
        {
            // Only the form's direct child controls are searched; the first StatusStrip that holds
            // a ToolStripStatusLabel supplies its first such label.
            foreach (Control control in form.Controls)
            {
                if (control is StatusStrip statusStrip)
                {
                    foreach (ToolStripItem item in statusStrip.Items)
                    {
                        if (item is ToolStripStatusLabel label)
                        {
                            return label;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 从配置加载自动备份设置
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                // Defaults match the property initializers; if a read throws, settings read before
                // it keep their loaded values and the rest keep their initial ones.
                IsEnabled = ConfigurationManager.GetSetting<bool>("AutoBackup_Enabled", true);
                TimerBackupEnabled = ConfigurationManager.GetSetting<bool>("AutoBackup_TimerEnabled", false);
                OperationCountBackupEnabled = ConfigurationManager.GetSetting<bool>("AutoBackup_OperationEnabled", false);
                OnCloseBackupEnabled = ConfigurationManager.GetSetting<bool>("AutoBackup_OnCloseEnabled", true);
                OnOpenBackupEnabled = ConfigurationManager.GetSetting<bool>("AutoBackup_OnOpenEnabled", true);
                TimerIntervalMinutes = ConfigurationManager.GetSetting<int>("AutoBackup_IntervalMinutes", 30);
                OperationCountThreshold = ConfigurationManager.GetSetting<int>("AutoBackup_OperationThreshold", 20);
                MaxBackupCount = ConfigurationManager.GetSetting<int>("AutoBackup_MaxCount", 30);
                SilentMode = ConfigurationManager.GetSetting<bool>("AutoBackup_SilentMode", true);

                // 加载统计信息
                TotalAutoBackupCount = ConfigurationManager.GetSetting<int>("AutoBackup_TotalCount", 0);
                // Read as the text SaveStatistics writes; an empty or unparseable value leaves
                // _lastBackupTime at MinValue.
                var lastBackupTimeStr = ConfigurationManager.GetSetting<string>("AutoBackup_LastTime", string.Empty);
                if (!string.IsNullOrEmpty(lastBackupTimeStr) &&
                    DateTime.TryParse(lastBackupTimeStr, out var parsedTime))
                {
                    _lastBackupTime = parsedTime;
                }
            }
            catch (Exception)
            {
                // 静默处理配置加载错误
            }
        }

        /// <summary>
        /// 保存自动备份设置到配置
        /// </summary>
        public void SaveConfiguration()
        {
            try
            {
                ConfigurationManager.SaveSetting("AutoBackup_Enabled", IsEnabled);
                ConfigurationManager.SaveSetting("AutoBackup_TimerEnabled", TimerBackupEnabled);
                ConfigurationManager.SaveSetting("AutoBackup_OperationEnabled", OperationCountBackupEnabled);
                ConfigurationManager.SaveSetting("AutoBackup_OnCloseEnabled", OnCloseBackupEnabled);
                ConfigurationManager.SaveSetting("AutoBackup_OnOpenEnabled", OnOpenBackupEnabled);
                ConfigurationManager.SaveSetting("AutoBackup_IntervalMinutes", TimerIntervalMinutes);
                ConfigurationManager.SaveSetting("AutoBackup_OperationThreshold", OperationCountThreshold);
                ConfigurationManager.SaveSetting("AutoBackup_MaxCount", MaxBackupCount);
                ConfigurationManager.SaveSetting("AutoBackup_SilentMode", SilentMode);

                // 重启定时器
                Stop();
                // Stop runs first so a changed interval takes effect on restart; Start repeats
                // this same check.
                if (IsEnabled && TimerBackupEnabled)
                {
                    Start();
                }
            }
            catch (Exception)
            {
                // 静默处理配置保存错误
            }
        }

        /// <summary>
        /// 保存统计信息
        /// </summary>
        private void SaveStatistics()
        {
            try
            {
                ConfigurationManager.SaveSetting("AutoBackup_TotalCount", TotalAutoBackupCount);
                // Fixed format so LoadConfiguration can turn it back into a DateTime with
                // DateTime.TryParse.
                ConfigurationManager.SaveSetting("AutoBackup_LastTime", _lastBackupTime.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception)
            {
                // 静默处理统计保存错误
            }
        }

        /// <summary>
        /// 重置统计信息
        /// </summary>
        public void ResetStatistics()
        {
            TotalAutoBackupCount = 0;
            // MinValue lets the next throttled trigger run at once.
            _lastBackupTime = DateTime.MinValue;
            SaveStatistics();
        }
    }
}
