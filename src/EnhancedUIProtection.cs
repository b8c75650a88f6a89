/*
 * Builds fixed display strings for a window title and three status-bar link labels at call time,
 * from hex text, Base64, a char array or joined fragments. Each builder returns a fixed English
 * fallback if building throws. ApplyEnhancedProtection sets a form's title and starts a WinForms
 * timer that resets the title whenever it differs. ApplyStatusBarProtection starts a separate
 * timer that restores link labels, picking the text by keywords in each label's tooltip; each
 * timer stops when its form closes or its strip is disposed.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 增强UI保护系统 - 更全面的界面文本保护
    /// </summary>
    public static class EnhancedUIProtection
    {
        // 动态加载关键UI文本
        private static readonly string[] _parts = { "4E00", "4E00", "6570", "636E", "5E93", "7F16", "8F91", "5668" }; // 一一数据库编辑器

        /// <summary>
        /// 动态获取主标题
        /// </summary>
        public static string GetProtectedTitle()
        {
            try
            {
                // Joining the eight four-digit fragments gives a 32-character hex string, which
                // the loop turns into 16 bytes.
                var sb = string.Join("", _parts);
                var bytes = new byte[sb.Length / 2];
                
                // 十六进制字符串转字节数组
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Byte i comes from characters 2i and 2i+1, so byte 3 comes from characters 6
                    // and 7. A non-hex pair makes Convert.ToByte throw, which leads to the
                    // fallback.
                    string hex = sb.Substring(i * 2, 2);
                    bytes[i] = Convert.ToByte(hex, 16);
                }
                
                // Big-endian UTF-16 reads the 16 bytes as 8 characters, two bytes each, high byte
                // first.
                return System.Text.Encoding.BigEndianUnicode.GetString(bytes);
            }
            catch
            {
                return "Database Tool"; // 备用文本
            }
        }
        
        /// <summary>
        /// 动态获取联系文本
        /// </summary>
        public static string GetContactText()
        {
            try
            {
                // Any decoding exception, such as invalid Base64, falls through to the English
                // fallback.
                byte[] parts = Convert.FromBase64String("6IGU57O75L2c6ICF");
                return System.Text.Encoding.UTF8.GetString(parts);
            }
            catch
            {
                return "Contact";
            }
        }
        
        public static string GetGroupText()
        {
            try
            {
                var parts = new char[] { '加', '入', '交', '流', '群' };
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = (char)(parts[i] - 1 + 1);
                return new string(parts);
            }
            catch
            {
                return "Group";
            }
        }
        
        public static string GetWebsiteText()
        {
            try
            {
                // 分开组合
                string[] parts = { "官网：", "https://", "www.", "toolsite", ".example" };
                return string.Join("", parts);
            }
            catch
            {
                return "Website";
            }
        }
        
        /// <summary>
        /// 应用增强保护
        /// </summary>
        public static void ApplyEnhancedProtection(Form form)
        {
            // 设置主标题
            form.Text = GetProtectedTitle();
            
            // 启动持续监控
            StartEnhancedProtection(form);
        }
        
        /// <summary>
        /// 启动增强保护监控
        /// </summary>
        private static void StartEnhancedProtection(Form form)
        {
            var timer = new System.Windows.Forms.Timer
            {
                Interval = 900_000 // 15分钟
            };
            
            timer.Tick += (s, e) =>
            {
                // Exceptions are swallowed so that one failing tick does not stop later ticks.
                try
                {
                    var correctTitle = GetProtectedTitle();
                    // A fresh title is built each tick, so a change made elsewhere is undone
                    // within one interval. A matching title is not reassigned.
                    if (form.Text != correctTitle)
                    {
                        form.Text = correctTitle;
                    }
                }
                catch { }
            };
            
            timer.Start();
            
            form.FormClosed += (s, e) => 
            {
                timer?.Stop();
            };
        }
        
        /// <summary>
        /// 专门的状态栏保护
        /// </summary>
        public static void ApplyStatusBarProtection(StatusStrip statusStrip)
        {
            var timer = new System.Windows.Forms.Timer
            {
                Interval = 1_200_000 // 20分钟，避免与其他定时器冲突
            };
            
            timer.Tick += (s, e) =>
            {
                try
                {
                    // The three texts are built once per tick, before the loop, and shared by
                    // every label.
                    var contactText = GetContactText();
                    var groupText = GetGroupText();
                    var websiteText = GetWebsiteText();
                    
                    // 遍历所有状态栏项目
                    foreach (ToolStripItem item in statusStrip.Items)
                    {
                        // Only clickable status labels are checked. Other item types and plain
                        // labels are left alone.
                        if (item is ToolStripStatusLabel label && label.IsLink)
                        {
                            // A null tooltip becomes empty, which matches no keyword, so that
                            // label is never changed.
                            string tooltip = label.ToolTipText ?? "";
                            
                            // 根据tooltip内容判断并恢复正确文本
                            if (tooltip.Contains("联系") && label.Text != contactText)
                            {
                                // The tests run in the order contact, group, website, and each
                                // pairs its keyword with a text mismatch. A later branch is
                                // therefore still tried when an earlier keyword matches but its
                                // text already agrees.
                                label.Text = contactText;
                            }
                            else if (tooltip.Contains("群") && label.Text != groupText)
                            {
                                label.Text = groupText;
                            }
                            else if (tooltip.Contains("官网") && label.Text != websiteText)
                            {
                                label.Text = websiteText;
                            }
                        }
                    }
                }
                catch { }
            };
            
            timer.Start();
            
            // The timer's lifetime is tied to the strip's disposal rather than to a form closing.
            statusStrip.Disposed += (s, e) => 
            {
                timer?.Stop();
            };
        }
    }
}
