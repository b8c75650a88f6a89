/*
 * Lets the user pick one backup from a list and exposes the pick through SelectedBackup. The
 * constructor builds the controls, then fills one row per BackupInfo, with the object stored in
 * the row's Tag. The OK button, a double-click on a row and the Enter key all lead to BtnOK_Click.
 * It copies the selected row's Tag into SelectedBackup before the OK dialog result closes the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static AldaLia.DatabaseBackupManager;

namespace AldaLia
{
    /// <summary>
    /// 备份选择窗口
    /// </summary>
    public class BackupSelectForm : Form
    {
        /// <summary>
        /// Null until OK is clicked with a row selected, so reading it after Cancel or with an
        /// empty list gives null.
        /// </summary>
        public BackupInfo? SelectedBackup { get; private set; }
        
        private ListView listViewBackups = null!;
        private Button btnOK = null!;
        private Button btnCancel = null!;
        private Label lblTitle = null!;

        public BackupSelectForm(List<BackupInfo> backups)
        {
            // Must run before LoadBackups, since the list view is only created here.
            InitializeComponents();
            LoadBackups(backups);
        }

        private void InitializeComponents()
        {
            this.Text = "选择备份";
            this.Size = new System.Drawing.Size(700, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // 标题标签
            lblTitle = new Label
            {
                Text = "请选择要还原的备份：",
                Location = new System.Drawing.Point(15, 15),
                Size = new System.Drawing.Size(650, 25),
                Font = new System.Drawing.Font("微软雅黑", 10F, System.Drawing.FontStyle.Bold)
            };

            // 备份列表
            listViewBackups = new ListView
            {
                Location = new System.Drawing.Point(15, 50),
                Size = new System.Drawing.Size(650, 350),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };

            listViewBackups.Columns.Add("备份文件名", 280);
            listViewBackups.Columns.Add("备份时间", 180);
            listViewBackups.Columns.Add("文件大小", 100);
            listViewBackups.Columns.Add("类型", 80);

            // 双击选择
            listViewBackups.DoubleClick += (s, e) =>
            {
                // btnOK is read when the event fires, after it has been assigned below;
                // PerformClick takes the same route as a real click.
                if (listViewBackups.SelectedItems.Count > 0)
                {
                    btnOK.PerformClick();
                }
            };

            // 按钮
            btnOK = new Button
            {
                Text = "还原",
                Location = new System.Drawing.Point(465, 415),
                Size = new System.Drawing.Size(95, 35),
                DialogResult = DialogResult.OK
            };
            // Because the button carries DialogResult.OK, this handler runs and then the form
            // closes, so SelectedBackup is set before the caller regains control.
            btnOK.Click += BtnOK_Click;

            btnCancel = new Button
            {
                Text = "取消",
                Location = new System.Drawing.Point(570, 415),
                Size = new System.Drawing.Size(95, 35),
                DialogResult = DialogResult.Cancel
            };

            // 添加控件
            this.Controls.Add(lblTitle);
            this.Controls.Add(listViewBackups);
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        private void LoadBackups(List<BackupInfo> backups)
        {
            listViewBackups.Items.Clear();

            foreach (var backup in backups)
            {
                // Subitems follow the column order above: time, then size, then type.
                var item = new ListViewItem(backup.FileName);
                item.SubItems.Add(backup.BackupTime.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(backup.FormattedSize);
                item.SubItems.Add(backup.DatabaseType);
                // Keeps the BackupInfo itself so BtnOK_Click can hand it back without looking it
                // up by file name.
                item.Tag = backup;
                listViewBackups.Items.Add(item);
            }

            // 默认选中第一个（最新的）
            if (listViewBackups.Items.Count > 0)
            {
                listViewBackups.Items[0].Selected = true;
            }
        }

        private void BtnOK_Click(object? sender, EventArgs e)
        {
            if (listViewBackups.SelectedItems.Count > 0)
            {
                // MultiSelect is off, so index 0 is the only selected row.
                SelectedBackup = listViewBackups.SelectedItems[0].Tag as BackupInfo;
            }
        }
    }
}
