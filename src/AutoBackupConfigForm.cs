/*
 * Presents the automatic-backup settings held by an AutoBackupManager in a fixed-size dialog and
 * writes them back when OK is pressed. The constructor builds every control, then
 * LoadCurrentSettings copies the manager's flags and numbers into check boxes and drop-down lists.
 * Numeric settings pass between the manager and the combos through parallel int arrays, via
 * SetComboBoxValue and GetComboBoxValue, so each array's order must match its combo's items.
 * Enabled states come from two paths: the master check box greys out every trigger and setting
 * control, while each trigger check box enables only its own label and combo. The statistics group
 * reads the manager's counters and can reset them at once, apart from OK or Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 自动备份配置窗口
    /// </summary>
    public class AutoBackupConfigForm : Form
    {
        /// <summary>
        /// The manager is read when the dialog opens and written on OK, and the statistics reset
        /// acts on it immediately.
        /// </summary>
        private readonly AutoBackupManager _backupManager;
        private GroupBox grpEnable;
        private CheckBox chkEnabled;
        private GroupBox grpTriggers;
        private CheckBox chkTimerBackup;
        private CheckBox chkOperationBackup;
        private CheckBox chkOnCloseBackup;
        private CheckBox chkOnOpenBackup;
        private GroupBox grpSettings;
        private Label lblTimerInterval;
        private ComboBox cmbTimerInterval;
        private Label lblOperationCount;
        private ComboBox cmbOperationCount;
        private Label lblMaxBackup;
        private ComboBox cmbMaxBackup;
        private CheckBox chkSilentMode;
        private GroupBox grpStatistics;
        private Label lblTotalBackups;
        private Label lblLastBackupTime;
        private Button btnResetStats;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Components must exist before LoadCurrentSettings runs, because it assigns Checked and
        /// SelectedIndex on them, and those assignments fire the handlers wired during
        /// construction.
        /// </summary>
        public AutoBackupConfigForm(AutoBackupManager backupManager)
        {
            _backupManager = backupManager;
            InitializeComponents();
            LoadCurrentSettings();
        }

        private void InitializeComponents()
        {
            // 窗体设置
            this.Text = "自动备份设置";
            this.Size = new Size(550, 650);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // 启用自动备份组
            grpEnable = new GroupBox
            {
                Text = "启用自动备份",
                Location = new Point(15, 15),
                Size = new Size(500, 60)
            };

            chkEnabled = new CheckBox
            {
                Text = "启用自动备份功能",
                Location = new Point(15, 25),
                Size = new Size(450, 25),
                Font = new Font("微软雅黑", 9F, FontStyle.Bold)
            };
            // This handler is wired before LoadCurrentSettings sets Checked, so loading an enabled
            // manager (false to true) already runs UpdateControlsEnabled once.
            chkEnabled.CheckedChanged += ChkEnabled_CheckedChanged;
            grpEnable.Controls.Add(chkEnabled);

            // 触发方式组
            grpTriggers = new GroupBox
            {
                Text = "触发方式（可多选）",
                Location = new Point(15, 85),
                Size = new Size(500, 140)
            };

            chkTimerBackup = new CheckBox
            {
                Text = "定时自动备份",
                Location = new Point(15, 25),
                Size = new Size(450, 25)
            };
            // Toggling this box only enables or disables the interval label and combo. It does not
            // consult the master check box.
            chkTimerBackup.CheckedChanged += ChkTimerBackup_CheckedChanged;

            chkOperationBackup = new CheckBox
            {
                Text = "操作次数触发备份（每保存N次后自动备份）",
                Location = new Point(15, 55),
                Size = new Size(450, 25)
            };
            chkOperationBackup.CheckedChanged += ChkOperationBackup_CheckedChanged;

            chkOnCloseBackup = new CheckBox
            {
                Text = "程序关闭时自动备份",
                Location = new Point(15, 85),
                Size = new Size(450, 25)
            };

            chkOnOpenBackup = new CheckBox
            {
                Text = "打开数据库时自动备份",
                Location = new Point(15, 115),
                Size = new Size(450, 25)
            };

            grpTriggers.Controls.AddRange(new Control[] {
                chkTimerBackup, chkOperationBackup, chkOnCloseBackup, chkOnOpenBackup
            });

            // 详细设置组
            grpSettings = new GroupBox
            {
                Text = "详细设置",
                Location = new Point(15, 235),
                Size = new Size(500, 180)
            };

            // 定时备份间隔
            lblTimerInterval = new Label
            {
                Text = "定时备份间隔：",
                Location = new Point(15, 30),
                Size = new Size(120, 25),
                TextAlign = ContentAlignment.MiddleLeft
            };

            cmbTimerInterval = new ComboBox
            {
                Location = new Point(145, 30),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Item order must match the array {5, 10, 15, 30, 60} used in LoadCurrentSettings and
            // BtnOK_Click, because values are mapped by index alone.
            cmbTimerInterval.Items.AddRange(new object[] { "5分钟", "10分钟", "15分钟", "30分钟", "60分钟" });

            // 操作次数阈值
            lblOperationCount = new Label
            {
                Text = "操作次数阈值：",
                Location = new Point(15, 65),
                Size = new Size(120, 25),
                TextAlign = ContentAlignment.MiddleLeft
            };

            cmbOperationCount = new ComboBox
            {
                Location = new Point(145, 65),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The order must match {10, 20, 50, 100} in both the load and save paths.
            cmbOperationCount.Items.AddRange(new object[] { "10次", "20次", "50次", "100次" });

            // 最大备份数量
            lblMaxBackup = new Label
            {
                Text = "保留备份数量：",
                Location = new Point(15, 100),
                Size = new Size(120, 25),
                TextAlign = ContentAlignment.MiddleLeft
            };

            cmbMaxBackup = new ComboBox
            {
                Location = new Point(145, 100),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The order must match {5, 10, 20, 50} in both the load and save paths.
            cmbMaxBackup.Items.AddRange(new object[] { "5个", "10个", "20个", "50个" });

            // 静默模式
            chkSilentMode = new CheckBox
            {
                Text = "静默模式（不显示备份成功提示）",
                Location = new Point(15, 140),
                Size = new Size(450, 25)
            };

            grpSettings.Controls.AddRange(new Control[] {
                lblTimerInterval, cmbTimerInterval,
                lblOperationCount, cmbOperationCount,
                lblMaxBackup, cmbMaxBackup,
                chkSilentMode
            });

            // 统计信息组
            grpStatistics = new GroupBox
            {
                Text = "统计信息",
                Location = new Point(15, 425),
                Size = new Size(500, 110)
            };

            // This placeholder text is replaced by UpdateStatistics during construction.
            lblTotalBackups = new Label
            {
                Text = "自动备份总次数：0次",
                Location = new Point(15, 30),
                Size = new Size(350, 25)
            };

            lblLastBackupTime = new Label
            {
                Text = "上次备份时间：从未备份",
                Location = new Point(15, 60),
                Size = new Size(350, 25)
            };

            btnResetStats = new Button
            {
                Text = "重置统计",
                Location = new Point(380, 30),
                Size = new Size(100, 30)
            };
            btnResetStats.Click += BtnResetStats_Click;

            grpStatistics.Controls.AddRange(new Control[] {
                lblTotalBackups, lblLastBackupTime, btnResetStats
            });

            // 底部按钮
            btnOK = new Button
            {
                Text = "确定",
                Location = new Point(310, 550),
                Size = new Size(100, 35),
                DialogResult = DialogResult.OK
            };
            // The button's DialogResult.OK ends a modal dialog once this handler returns, so
            // saving happens inside the handler, before the form closes.
            btnOK.Click += BtnOK_Click;

            btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(415, 550),
                Size = new Size(100, 35),
                DialogResult = DialogResult.Cancel
            };

            // 添加控件到窗体
            this.Controls.AddRange(new Control[] {
                grpEnable, grpTriggers, grpSettings, grpStatistics,
                btnOK, btnCancel
            });

            // Enter activates btnOK and therefore the save in BtnOK_Click. Esc activates
            // btnCancel, which writes nothing back to the manager.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// 加载当前设置
        /// </summary>
        private void LoadCurrentSettings()
        {
            // Assigning Checked raises CheckedChanged only when the value actually differs from
            // the control's current value, which starts as false.
            chkEnabled.Checked = _backupManager.IsEnabled;
            // This runs while the trigger boxes are still unchecked, so the interval labels and
            // combos start disabled. The assignments below re-enable them through their
            // CheckedChanged handlers when a trigger turns true.
            UpdateControlStates(); // 更新控件启用状态

            chkTimerBackup.Checked = _backupManager.TimerBackupEnabled;
            chkOperationBackup.Checked = _backupManager.OperationCountBackupEnabled;
            chkOnCloseBackup.Checked = _backupManager.OnCloseBackupEnabled;
            chkOnOpenBackup.Checked = _backupManager.OnOpenBackupEnabled;

            // 设置下拉框选中项
            SetComboBoxValue(cmbTimerInterval, _backupManager.TimerIntervalMinutes,
                new int[] { 5, 10, 15, 30, 60 });
            // A manager value that is not in the array, such as a threshold of 30, falls back to
            // index 0 ("10次"). Pressing OK would then save 10.
            SetComboBoxValue(cmbOperationCount, _backupManager.OperationCountThreshold,
                new int[] { 10, 20, 50, 100 });
            SetComboBoxValue(cmbMaxBackup, _backupManager.MaxBackupCount,
                new int[] { 5, 10, 20, 50 });

            // Statistics and enabled states are refreshed after all values are assigned, so the
            // final UpdateControlsEnabled call decides the combos' enabled state.
            chkSilentMode.Checked = _backupManager.SilentMode;

            // 统计信息
            UpdateStatistics();

            // 初始化控件启用状态
            UpdateControlsEnabled();
        }

        /// <summary>
        /// 设置下拉框的值
        /// </summary>
        private void SetComboBoxValue(ComboBox combo, int value, int[] values)
        {
            // This is a linear search for the first slot equal to value. For example,
            // TimerIntervalMinutes = 15 stops the loop at i = 2 and selects "15分钟".
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == value)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            // When nothing matches, the first item is selected, so the combo is never left at
            // index -1.
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// 获取下拉框的值
        /// </summary>
        private int GetComboBoxValue(ComboBox combo, int[] values)
        {
            int index = combo.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. This check maps that case, or an index
            // past the array, to the first value.
            if (index < 0 || index >= values.Length)
            {
                return values[0];
            }
            // For example, index 3 in cmbOperationCount maps to 100, the fourth entry of {10, 20,
            // 50, 100}.
            return values[index];
        }

        /// <summary>
        /// 更新统计信息显示
        /// </summary>
        private void UpdateStatistics()
        {
            lblTotalBackups.Text = $"自动备份总次数：{_backupManager.TotalAutoBackupCount}次";
            
            // DateTime.MinValue is treated as the marker that no backup has been recorded yet.
            if (_backupManager.LastBackupTime == DateTime.MinValue)
            {
                lblLastBackupTime.Text = "上次备份时间：从未备份";
            }
            else
            {
                lblLastBackupTime.Text = $"上次备份时间：{_backupManager.LastBackupTime:yyyy-MM-dd HH:mm:ss}";
            }
        }

        private void ChkEnabled_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlsEnabled();
        }

        /// <summary>
        /// 更新控件的启用状态
        /// </summary>
        private void UpdateControlsEnabled()
        {
            // This enables or disables the trigger and setting controls together based on the
            // master checkbox; the interval and threshold combos also follow their own trigger.
            // The labels are left untouched.
            bool isEnabled = chkEnabled.Checked;
            // This is the last state-setting call in LoadCurrentSettings, so it overrides what the
            // per-trigger handlers set on the combos while loading.
            chkTimerBackup.Enabled = isEnabled;
            chkOperationBackup.Enabled = isEnabled;
            chkOnCloseBackup.Enabled = isEnabled;
            chkOnOpenBackup.Enabled = isEnabled;
            // A combo needs both the master box and its own trigger. With the master on and the
            // timer trigger off, cmbTimerInterval stays disabled.
            cmbTimerInterval.Enabled = isEnabled && chkTimerBackup.Checked;
            cmbOperationCount.Enabled = isEnabled && chkOperationBackup.Checked;
            cmbMaxBackup.Enabled = isEnabled;
            chkSilentMode.Enabled = isEnabled;
        }

        /// <summary>
        /// Every control is copied back to the manager before SaveConfiguration runs. If saving
        /// throws, the manager's in-memory properties have already been assigned.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // 保存设置
                _backupManager.IsEnabled = chkEnabled.Checked;
                _backupManager.TimerBackupEnabled = chkTimerBackup.Checked;
                _backupManager.OperationCountBackupEnabled = chkOperationBackup.Checked;
                _backupManager.OnCloseBackupEnabled = chkOnCloseBackup.Checked;
                _backupManager.OnOpenBackupEnabled = chkOnOpenBackup.Checked;

                // Combo indexes are turned back into minutes, counts and retention limits through
                // the same arrays used when loading.
                _backupManager.TimerIntervalMinutes = GetComboBoxValue(cmbTimerInterval,
                    new int[] { 5, 10, 15, 30, 60 });
                _backupManager.OperationCountThreshold = GetComboBoxValue(cmbOperationCount,
                    new int[] { 10, 20, 50, 100 });
                _backupManager.MaxBackupCount = GetComboBoxValue(cmbMaxBackup,
                    new int[] { 5, 10, 20, 50 });

                _backupManager.SilentMode = chkSilentMode.Checked;

                // 保存到文件
                _backupManager.SaveConfiguration();

                MessageBox.Show("自动备份设置已保存", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from a property setter or from SaveConfiguration is only reported
                // by its message; values already assigned stay assigned.
                MessageBox.Show($"保存设置失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnResetStats_Click(object sender, EventArgs e)
        {
            // The reset is applied to the manager immediately, so pressing Cancel afterwards does
            // not undo it.
            DialogResult result = MessageBox.Show(
                "确定要重置统计信息吗？\n\n这将清除自动备份次数和时间记录。",
                "确认重置",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                _backupManager.ResetStatistics();
                // The counters are re-read so the labels show whatever ResetStatistics left,
                // rather than assuming zero.
                UpdateStatistics();
                MessageBox.Show("统计信息已重置", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ChkTimerBackup_CheckedChanged(object sender, EventArgs e)
        {
            // Only the timer label and combo change here. Because the master box disables this
            // trigger box, the user cannot toggle it while automatic backup is off.
            UpdateTimerControlsState();
        }

        private void ChkOperationBackup_CheckedChanged(object sender, EventArgs e)
        {
            UpdateOperationControlsState();
        }

        /// <summary>
        /// 更新控件启用状态（根据复选框状态）
        /// </summary>
        private void UpdateControlStates()
        {
            // Its only caller is LoadCurrentSettings, which calls it before the trigger boxes
            // receive their values.
            UpdateTimerControlsState();
            UpdateOperationControlsState();
        }

        /// <summary>
        /// 更新定时备份相关控件状态
        /// </summary>
        private void UpdateTimerControlsState()
        {
            // Unlike UpdateControlsEnabled, this also sets the label's enabled state and ignores
            // chkEnabled entirely.
            bool isEnabled = chkTimerBackup.Checked;
            lblTimerInterval.Enabled = isEnabled;
            cmbTimerInterval.Enabled = isEnabled;
        }

        /// <summary>
        /// 更新操作次数备份相关控件状态
        /// </summary>
        private void UpdateOperationControlsState()
        {
            // This mirrors UpdateTimerControlsState for the operation-count label and combo.
            bool isEnabled = chkOperationBackup.Checked;
            lblOperationCount.Enabled = isEnabled;
            cmbOperationCount.Enabled = isEnabled;
        }
    }
}
