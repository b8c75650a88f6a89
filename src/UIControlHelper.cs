/*
 * Shows or hides fixed groups of WinForms controls, and manages the window title and status-bar
 * texts the application displays. UIControlHelper only flips Visible on the controls it is handed,
 * and each Show/Hide pair takes the same parameter list. UIProtection keeps its title and contact
 * texts as XOR-encoded byte arrays, which DecryptString turns back into UTF-8 strings on every
 * request. UpdateFormTitle extends the decoded title with a version string, a GameName read from a
 * nearby Config.ini and an optional database name. ApplyFormProtection and
 * ApplyStatusBarProtection each start a WinForms timer that writes the decoded texts back, and
 * ValidateUIIntegrity checks that they are still in place.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// Stateless visibility toggles that only assign Visible, so layout, text and enabled state
    /// stay as they were. A null argument throws NullReferenceException partway through, and the
    /// controls set before it stay changed.
    /// </summary>
    public class UIControlHelper
    {
        /// <summary>
        /// Show and Hide methods come in mirrored pairs over identical parameter lists. A control
        /// added to one method of a pair must also be added to the other, or it stays shown or
        /// hidden when the group is switched.
        /// </summary>
        public static void ShowUserControl(Button btnAddUser, Button btnModUser, Button btnDeleteUser, TextBox textBoxID, TextBox textBoxUsername, TextBox textBoxPW, Label lblAddUser)
        {
            btnAddUser.Visible = true;
            btnModUser.Visible = true;
            btnDeleteUser.Visible = true;
            textBoxID.Visible = true;
            textBoxUsername.Visible = true;
            textBoxPW.Visible = true;
            lblAddUser.Visible = true;
        }

        /// <summary>
        /// Exact inverse of ShowUserControl over the same seven controls.
        /// </summary>
        public static void HideUserControl(Button btnAddUser, Button btnModUser, Button btnDeleteUser, TextBox textBoxID, TextBox textBoxUsername, TextBox textBoxPW, Label lblAddUser)
        {
            btnAddUser.Visible = false;
            btnModUser.Visible = false;
            btnDeleteUser.Visible = false;
            textBoxID.Visible = false;
            textBoxUsername.Visible = false;
            textBoxPW.Visible = false;
            lblAddUser.Visible = false;
        }
        /// <summary>
        /// The PDF group has ten controls: three action buttons, two file-pick buttons, four text
        /// boxes and the heading label.
        /// </summary>
        public static void ShowPDFControl(Button btnAddPDF, Button btnModPDF, Button btnDeletePDF, Button btnSelectPDF, Button btnSelectImg, TextBox textBoxManualName, TextBox textBoxManualID, TextBox textBoxManualImg, TextBox textBoxManualPATH, Label lblAddFile)
        {
            btnAddPDF.Visible = true;
            btnModPDF.Visible = true;
            btnDeletePDF.Visible = true;
            btnSelectPDF.Visible = true;
            btnSelectImg.Visible = true;
            textBoxManualName.Visible = true;
            textBoxManualID.Visible = true;
            textBoxManualImg.Visible = true;
            textBoxManualPATH.Visible = true;
            lblAddFile.Visible = true;
        }

        /// <summary>
        /// Inverse of ShowPDFControl over the same ten controls.
        /// </summary>
        public static void HidePDFControl(Button btnAddPDF, Button btnModPDF, Button btnDeletePDF, Button btnSelectPDF, Button btnSelectImg, TextBox textBoxManualName, TextBox textBoxManualID, TextBox textBoxManualImg, TextBox textBoxManualPATH, Label lblAddFile)
        {
            btnAddPDF.Visible = false;
            btnModPDF.Visible = false;
            btnDeletePDF.Visible = false;
            btnSelectPDF.Visible = false;
            btnSelectImg.Visible = false;
            textBoxManualName.Visible = false;
            textBoxManualID.Visible = false;
            textBoxManualImg.Visible = false;
            textBoxManualPATH.Visible = false;
            lblAddFile.Visible = false;
        }
        /// <summary>
        /// All eight task controls get the same value, so the order of the assignments has no
        /// effect.
        /// </summary>
        public static void ShowTaskControl(Label lblAddTask, Button btnAddTask, TextBox textBoxDUEDATE, TextBox textBoxIDTASK, TextBox textBoxTASK, Button btnDeleteTask, TextBox textBoxTID, Button btnModifyTask)
        {
            lblAddTask.Visible = true;
            btnAddTask.Visible = true;
            textBoxDUEDATE.Visible = true;
            textBoxIDTASK.Visible = true;
            textBoxTASK.Visible = true;
            btnDeleteTask.Visible = true;
            textBoxTID.Visible = true;
            btnModifyTask.Visible = true;
        }

        /// <summary>
        /// Inverse of ShowTaskControl over the same eight controls.
        /// </summary>
        public static void HideTaskControl(Label lblAddTask, Button btnAddTask, TextBox textBoxDUEDATE, TextBox textBoxIDTASK, TextBox textBoxTASK, Button btnDeleteTask, TextBox textBoxTID, Button btnModifyTask)
        {
            lblAddTask.Visible = false;
            btnAddTask.Visible = false;
            textBoxDUEDATE.Visible = false;
            textBoxIDTASK.Visible = false;
            textBoxTASK.Visible = false;
            btnDeleteTask.Visible = false;
            textBoxTID.Visible = false;
            btnModifyTask.Visible = false;
        }
        /// <summary>
        /// The home view is only the heading label and the instruction text box.
        /// </summary>
        public static void ShowHome(Label lblHome, TextBox textBoxInstruct)
        {
            lblHome.Visible = true;
            textBoxInstruct.Visible = true;
        }

        public static void HideHome(Label lblHome, TextBox textBoxInstruct)
        {
            lblHome.Visible = false;
            textBoxInstruct.Visible = false;
        }
        /// <summary>
        /// The assignments run in a different order from HideUpdateControl, which has no effect
        /// because each control is set on its own to the same value.
        /// </summary>
        public static void ShowUpdateControl(Button btnDeleteUpdate, Button btnAddUpdate, TextBox textBoxUID, Label lblUpdate, TextBox textBoxUpdateText, Button btnModUpdate)
        {
            btnDeleteUpdate.Visible = true;
            lblUpdate.Visible = true;
            btnAddUpdate.Visible = true;
            textBoxUID.Visible = true;
            textBoxUpdateText.Visible = true;
            btnModUpdate.Visible = true;
        }

        public static void HideUpdateControl(Button btnDeleteUpdate, Button btnAddUpdate, TextBox textBoxUID, Label lblUpdate, TextBox textBoxUpdateText, Button btnModUpdate)
        {
            btnDeleteUpdate.Visible = false;
            btnAddUpdate.Visible = false;
            textBoxUID.Visible = false;
            lblUpdate.Visible = false;
            textBoxUpdateText.Visible = false;
            btnModUpdate.Visible = false;
        }





    }
    /// <summary>
    /// Static holder for the decoded title and contact strings and for the timers that re-apply
    /// them. It keeps no per-form state: each Apply call captures its own form or status strip in a
    /// new timer closure.
    /// </summary>
    public static class UIProtection
    {
        /// <summary>
        /// Expression-bodied, so it is read on every access and UpdateFormTitle always shows the
        /// current VersionConfig.UIVersion value.
        /// </summary>
        private static string _softwareVersion => VersionConfig.UIVersion;
        private static string _versionType => "";
        /// <summary>
        /// Returned as-is by GetAuthorInfo; unlike the other texts it is not stored encoded.
        /// </summary>
        private static string _authorInfo => VersionConfig.AuthorFull;
        
        // XOR密钥 - 每个字节都与此密钥进行异或运算
        private static readonly byte _key = 42; // 0x2A
        
        // 使用XOR加密的混淆字节数组 - 每个字节都与密钥42进行异或
        // 这样任何反汇编器都无法直接看到实际的字符串内容
        private static readonly byte[] _encryptedTitle = new byte[] 
        {
            206, 146, 170, 206, 146, 170, 204, 191, 154, 204, 167, 132, 207, 144, 185, 205, 150, 
            188, 194, 148, 187, 207, 179, 130
        };
        
        /// <summary>
        /// Uses the same XOR scheme as the title. The status-bar timer writes the decoded text into
        /// the label whose tooltip mentions contacting the author, and ValidateUIIntegrity looks
        /// for it on a link label.
        /// </summary>
        private static readonly byte[] _encryptedContact = new byte[] 
        {
            206, 151, 182, 194, 170, 175, 197, 150, 176, 206, 146, 170, 206, 146, 170
        };
        
        /// <summary>
        /// The status-bar timer enforces the decoded value on the label whose tooltip contains the
        /// group keyword.
        /// </summary>
        private static readonly byte[] _encryptedGroup = new byte[] 
        {
            207, 160, 138, 207, 175, 143, 206, 144, 142, 204, 159, 171, 205, 148, 142
        };
        
        /// <summary>
        /// The status-bar timer enforces the decoded value on the label whose tooltip contains the
        /// website keyword.
        /// </summary>
        private static readonly byte[] _encryptedWebsite = new byte[] 
        {
            207, 132, 178, 205, 151, 187, 197, 150, 176, 66, 94, 94, 90, 89, 16, 5, 5, 93, 93, 93, 4, 27, 27, 18, 27, 27, 27, 4, 82, 83, 80
        };
        
        /// <summary>
        /// Exposed only through GetProtectedContactUrl; none of the timers or integrity checks in
        /// this class use it.
        /// </summary>
        private static readonly byte[] _encryptedContactUrl = new byte[] 
        {
            66, 94, 94, 90, 89, 16, 5, 5, 91, 71, 4, 91, 91, 4, 73, 69, 71, 5, 91, 5, 112, 121, 28, 27, 115, 107, 67, 89, 30, 111
        };
        
        // 解密函数 - 对每个字节执行异或解密
        private static string DecryptString(byte[] encrypted)
        {
            // The output has exactly one byte per input byte, and multi-byte UTF-8 sequences then
            // decode to fewer characters than bytes. XOR with the same key undoes itself, so
            // encoding a new text means running this same loop over its UTF-8 bytes.
            byte[] decrypted = new byte[encrypted.Length];
            for (int i = 0; i < encrypted.Length; i++)
            {
                decrypted[i] = (byte)(encrypted[i] ^ _key);
            }
            // Nothing is cached, so every getter decodes again and returns a new string.
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }
        
        // 公共属性，用于解密并获取字符串
        public static string GetProtectedTitle() => DecryptString(_encryptedTitle);
        /// <summary>
        /// These getters are the only way to read the encoded arrays; callers in this class compare
        /// against their results with ordinal string equality.
        /// </summary>
        public static string GetProtectedContactText() => DecryptString(_encryptedContact);
        public static string GetAuthorInfo() => _authorInfo;
        public static string GetProtectedGroupText() => DecryptString(_encryptedGroup);
        public static string GetProtectedWebsiteText() => DecryptString(_encryptedWebsite);
        public static string GetProtectedContactUrl() => DecryptString(_encryptedContactUrl);

        [System.Diagnostics.Conditional("DEBUG")]
        public static void GenerateCorrectEncryption()
        {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void ValidateEncryption()
        {
        }

        /// <summary>
        /// 应用窗体保护机制
        /// </summary>
        /// <param name="form">要保护的窗体</param>
        public static void ApplyFormProtection(Form form)
        {
            // 设置标题（已加密）
            form.Text = GetProtectedTitle();
            
            // 启动持续监控机制
            StartTitleProtection(form);
        }
        
        /// <summary>
        /// 只更新窗体标题的动态部分，保留保护机制
        /// </summary>
        /// <param name="form">要更新的窗体</param>
        /// <param name="dynamicInfo">动态信息部分（如数据库名）</param>
        public static void UpdateFormTitle(Form form, string? dynamicInfo)
        {
            // Passes a null path, so no Config.ini lookup happens and the title never gets a
            // version-name part.
            UpdateFormTitle(form, dynamicInfo, null);
        }

        /// <summary>
        /// 只更新窗体标题的动态部分，支持从路径查询版本名称
        /// </summary>
        /// <param name="form">要更新的窗体</param>
        /// <param name="dynamicInfo">动态信息部分（如数据库名）</param>
        /// <param name="currentPath">当前工作路径，用于查询版本名称</param>
        public static void UpdateFormTitle(Form form, string? dynamicInfo, string? currentPath)
        {
            // 构建新的标题：标题 版本号   版本名称: xxx   数据库名: xxx
            string baseTitle = GetProtectedTitle();
            
            // 尝试从路径获取版本名称
            string? versionName = GetVersionNameFromPath(currentPath);
            
            // 构建状态栏显示信息
            var titleParts = new System.Text.StringBuilder(baseTitle);
            // Layout example: with base T, version 1.2, versionName Demo and dynamicInfo main, the
            // result is "T 1.2", then ten spaces and 版本名称: Demo, then ten spaces and 数据库名: main.
            // Every title built here starts with the decoded base, which lets it pass the title
            // timer's StartsWith check.
            titleParts.Append($" {_softwareVersion}");
            
            if (!string.IsNullOrEmpty(_versionType))
            {
                titleParts.Append($"{_versionType}");
            }
            
            // 添加当前路径版本名称（如果存在）
            if (!string.IsNullOrEmpty(versionName))
            {
                // A part whose value is null or empty is left out entirely rather than shown
                // blank, padding included.
                titleParts.Append($"          版本名称: {versionName}");
            }
            
            // 添加数据库名（如果存在）
            if (!string.IsNullOrEmpty(dynamicInfo))
            {
                titleParts.Append($"          数据库名: {dynamicInfo}");
            }
            
            // Assigned directly, so it replaces the bare title set by ApplyFormProtection; the
            // title timer leaves it alone as long as it still begins with the base.
            form.Text = titleParts.ToString();
        }
        
        /// <summary>
        /// 从当前路径的Config.ini中读取GameName作为版本名称
        /// </summary>
        /// <param name="currentPath">当前游戏根目录</param>
        /// <returns>GameName值，如果无法读取返回null</returns>
        private static string? GetVersionNameFromPath(string? currentPath)
        {
            // With no path there is no search and no exception; UpdateFormTitle then simply leaves
            // out the version name.
            if (string.IsNullOrEmpty(currentPath))
            {
                return null;
            }

            // Any IO or path error during the search lands in the outer catch and yields null, so
            // a bad Config.ini never makes a title update fail.
            try
            {
                // 在当前路径和父目录中查找Config.ini
                string searchPath = currentPath;
                // Checks at most three directories: currentPath, its parent and its grandparent.
                // Example: for C:\a\b\c with Config.ini only in C:\a\b, the second pass finds it.
                for (int i = 0; i < 3; i++) // 向上查找3级目录
                {
                    string configPath = System.IO.Path.Combine(searchPath, "Config.ini");
                    // The search stops at the first directory that holds a Config.ini, whatever
                    // the file contains; higher directories are not checked after that.
                    if (System.IO.File.Exists(configPath))
                    {
                        // Ends up holding the first read whose GameName line is valid, or the
                        // ASCII read as a last resort, or null when every read threw.
                        string[]? allLines = null;
                        
                        // 尝试使用不同编码读取，优先级：GBK > GB2312 > UTF-8 > ASCII
                        string[] encodings = { "GBK", "GB2312", "UTF-8", "ASCII" };
                        
                        // The Chinese code pages are tried before UTF-8, so a file whose GameName
                        // decodes without '?' under GBK is accepted as GBK even if it was saved in
                        // another encoding.
                        foreach (var enc in encodings)
                        {
                            try
                            {
                                System.Text.Encoding encoding = null;
                                
                                if (enc == "UTF-8")
                                {
                                    encoding = Encoding.UTF8;
                                }
                                else if (enc == "ASCII")
                                {
                                    encoding = Encoding.ASCII;
                                }
                                else
                                {
                                    // GBK和GB2312编码
                                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                    // GetEncoding resolves GBK and GB2312 only once the code-pages
                                    // provider is registered; if it still fails, the catch moves
                                    // on to the next encoding.
                                    encoding = Encoding.GetEncoding(enc);
                                }
                                
                                allLines = System.IO.File.ReadAllLines(configPath, encoding);
                                
                                // 检查读取到的内容是否正确（不应该包含问号）
                                bool foundValidName = false;
                                // Only the first GameName= line is judged; later duplicates are
                                // ignored both here and in the final scan.
                                foreach (string line in allLines)
                                {
                                    if (line.StartsWith("GameName=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string name = line.Substring("GameName=".Length).Trim();
                                        // An empty value, or one containing '?', counts as a
                                        // failed decode, because the code-page and ASCII decoders
                                        // put '?' in place of bytes they cannot map.
                                        if (!name.Contains("?") && name.Length > 0)
                                        {
                                            foundValidName = true;
                                        }
                                        break;
                                    }
                                }
                                
                                // 如果找到有效的GameName，使用这个编码
                                if (foundValidName)
                                {
                                    break;
                                }
                                else if (enc != "ASCII")
                                {
                                    // The ASCII read is kept even when its name is invalid, so the
                                    // final scan still runs and rejects the '?' or missing name
                                    // itself.
                                    allLines = null; // 重置，尝试下一个编码
                                }
                            }
                            catch
                            {
                                // 这个编码失败，继续尝试下一个
                            }
                        }
                        
                        // Null only when the file exists but every read threw; the search then
                        // ends without trying parent directories.
                        if (allLines == null)
                        {
                            break;
                        }
                        
                        // Looks up GameName again on the chosen lines, because the validity loop
                        // above only set a flag and did not keep the name.
                        foreach (string line in allLines)
                        {
                            if (line.StartsWith("GameName=", StringComparison.OrdinalIgnoreCase))
                            {
                                // U+FFFD, the character UTF-8 decoding inserts for invalid bytes,
                                // is rejected as well. An empty name passes here and returns "",
                                // which UpdateFormTitle then leaves out.
                                string name = line.Substring("GameName=".Length).Trim();
                                
                                // 检查乱码：出现问号或无效字符代表该路径版本名称为空
                                if (name.Contains("?") || name.Contains("�"))
                                {
                                    return null;
                                }
                                
                                return name;
                            }
                        }
                        // A Config.ini with no GameName= line also ends the search here, returning
                        // null.
                        break;
                    }
                    
                    // 向上查找一级
                    string? parentDir = System.IO.Path.GetDirectoryName(searchPath);
                    // GetDirectoryName returns null at a root such as C:\, and the equality test
                    // stops a path that does not get shorter, so the loop never revisits a
                    // directory.
                    if (string.IsNullOrEmpty(parentDir) || parentDir == searchPath)
                    {
                        break;
                    }
                    searchPath = parentDir;
                }
            }
            catch
            {
                // 读取失败时忽略
            }
            
            // Reached when nothing usable was found or an exception was swallowed.
            return null;
        }

        /// <summary>
        /// 启动标题保护监控，使用加密标题进行保护
        /// </summary>
        /// <param name="form">窗体</param>
        private static void StartTitleProtection(Form form)
        {
            // 获取解密后的标题用于监控
            string protectedTitle = GetProtectedTitle();
            
            // 创建定时器进行定期检查
            var protectionTimer = new System.Windows.Forms.Timer();
            // The first check comes ten minutes after start, not at once; until then the title set
            // by ApplyFormProtection is not enforced.
            protectionTimer.Interval = 600000; // 每10分钟检查一次，避免过度频繁
            // WinForms timer ticks run on the UI thread, so the handler can set form.Text
            // directly. Any title that starts with the decoded base passes; any other is reset to
            // the bare base, which drops the version and database parts.
            protectionTimer.Tick += (s, e) => 
            {
                // 使用解密后的标题进行保护监控
                if (!form.Text.StartsWith(protectedTitle))
                {
                    form.Text = protectedTitle; // 重新应用解密后的标题
                }
            };
            // Each call starts one more timer; every such timer is stopped when its form closes.
            protectionTimer.Start();

            // 当窗体关闭时停止定时器
            form.FormClosed += (s, e) => protectionTimer?.Stop();
        }

        /// <summary>
        /// 应用状态栏保护机制
        /// </summary>
        /// <param name="statusStrip">要保护的状态栏</param>
        public static void ApplyStatusBarProtection(System.Windows.Forms.StatusStrip statusStrip)
        {
            // 启动持续监控机制
            StartStatusBarProtection(statusStrip);
        }

        /// <summary>
        /// 启动状态栏保护监控
        /// </summary>
        /// <param name="statusStrip">状态栏</param>
        private static void StartStatusBarProtection(System.Windows.Forms.StatusStrip statusStrip)
        {
            // 获取解密后的值用于监控
            string protectedContact = GetProtectedContactText();
            // The texts are decoded once here and captured by the closure, so each tick compares
            // against fixed strings without decoding again.
            string protectedGroup = GetProtectedGroupText();
            string protectedWebsite = GetProtectedWebsiteText();
            
            // 创建定时器进行定期检查
            var protectionTimer = new System.Windows.Forms.Timer();
            protectionTimer.Interval = 720000; // 每12分钟检查一次，避免过度频繁
            protectionTimer.Tick += (s, e) => 
            {
                // 检查并保护状态栏各项
                try
                {
                    // Labels are found by tooltip keyword, not by their current text, so a label
                    // whose text was changed is still found and reset. A label without a matching
                    // tooltip is never touched.
                    foreach (System.Windows.Forms.ToolStripItem item in statusStrip.Items)
                    {
                        // Only ToolStripStatusLabel items are checked; other item types in the
                        // strip are skipped.
                        if (item is System.Windows.Forms.ToolStripStatusLabel statusLabel)
                        {
                            // Because of the else-if chain, a tooltip holding several keywords
                            // counts only as its first match, in the order contact, group,
                            // website.
                            if (statusLabel.ToolTipText?.Contains("联系作者") == true)
                            {
                                if (statusLabel.Text != protectedContact)
                                {
                                    statusLabel.Text = protectedContact;
                                }
                            }
                            else if (statusLabel.ToolTipText?.Contains("交流群") == true)
                            {
                                if (statusLabel.Text != protectedGroup)
                                {
                                    statusLabel.Text = protectedGroup;
                                }
                            }
                            else if (statusLabel.ToolTipText?.Contains("官方网站") == true)
                            {
                                if (statusLabel.Text != protectedWebsite)
                                {
                                    statusLabel.Text = protectedWebsite;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 如果访问状态栏失败，忽略错误
                }
            };
            // This timer runs until the status strip is disposed; unlike the title timer it is not
            // tied to the form closing.
            protectionTimer.Start();

            // 当状态栏被释放时停止定时器
            statusStrip.Disposed += (s, e) => protectionTimer?.Stop();
        }

        /// <summary>
        /// 验证UI元素是否存在并有效（防止修改破坏）
        /// </summary>
        /// <param name="form">窗体</param>
        /// <param name="statusStrip">状态栏</param>
        /// <returns>如果UI元素有效返回true，否则返回false</returns>
        public static bool ValidateUIIntegrity(Form form, System.Windows.Forms.StatusStrip statusStrip)
        {
            // Any exception thrown during the check is reported as false.
            try
            {
                // 检查窗体标题是否被修改
                if (form.Text != GetProtectedTitle())
                {
                    // The comparison is exact, not StartsWith as in the title timer, so a title
                    // extended by UpdateFormTitle fails this check.
                    return false;
                }

                // 检查状态栏项目是否存在
                bool hasContact = false, hasGroup = false, hasWebsite = false;
                // Each of the three texts must appear on at least one link-style status label.
                // Duplicates or extra labels do not cause a failure, and labels that are not links
                // are ignored.
                foreach (System.Windows.Forms.ToolStripItem item in statusStrip.Items)
                {
                    if (item is System.Windows.Forms.ToolStripStatusLabel statusLabel && statusLabel.IsLink)
                    {
                        // The three tests are separate ifs, so one label can set more than one
                        // flag only if two decoded texts are equal.
                        if (statusLabel.Text == GetProtectedContactText()) hasContact = true;
                        if (statusLabel.Text == GetProtectedGroupText()) hasGroup = true;
                        if (statusLabel.Text == GetProtectedWebsiteText()) hasWebsite = true;
                    }
                }

                // 如果关键项目被移除或内容被修改，返回false
                return hasContact && hasGroup && hasWebsite;
            }
            catch
            {
                return false;
            }
        }
    }
}
