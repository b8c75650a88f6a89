/*
 * Turns labeled numbers in a RichTextBox's display text into click-to-edit fields bound to the
 * DataRow kept in that control's Tag. Mouse handlers map the pointer to a character, find its line
 * and test a per-table list of regex patterns; a hit becomes an EditInfo naming one or two
 * columns. A click lays one or two shared TextBoxes over the values, filled from the row rather
 * than from the display; Enter or losing focus writes changed values back and raises
 * OnDataChanged, while Escape discards them. All state is static, so one edit session exists at a
 * time across every enabled control, and nothing responds until EnableInlineEditing has run on a
 * control.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Linq;

namespace AldaLia
{
    /// <summary>
    /// RichTextBox行内编辑扩展（毫秒级优化版本+通用字段查找）
    /// </summary>
    public static class InlineEditingExtension
    {
        /// <summary>
        /// The RichTextBox that took the last accepted click. The edit boxes are parented to it,
        /// and FinishEditing returns focus to it. It is shared by every enabled control.
        /// </summary>
        private static RichTextBox _currentTextBox;
        /// <summary>
        /// The row being edited or hovered. Its table name picks the pattern list, and every write
        /// goes to it. MouseMove replaces it only while no edit is open, so an open session keeps
        /// writing to the row it started with.
        /// </summary>
        private static DataRow _currentDataRow;
        /// <summary>
        /// The first overlay box, used for single values and for the first half of a pair. If it is
        /// disposed, for example together with a RichTextBox it was parented to,
        /// EnsureEditingTextBoxAvailable replaces it.
        /// </summary>
        private static TextBox _editingTextBox;
        /// <summary>
        /// The second overlay box, for the other half of a range. Its Tag holds the second field
        /// name as written in the pattern list; FinishEditing and the digit filter read it back
        /// from there.
        /// </summary>
        private static TextBox _secondEditingTextBox;
        /// <summary>
        /// Blocks a second session from starting. FinishEditing clears it in its finally block
        /// before hiding the boxes, and the Start methods clear it when they exit early because a
        /// column is missing.
        /// </summary>
        private static bool _isEditing = false;
        /// <summary>
        /// The first field's name as written in the pattern list, before it is matched to the
        /// column's actual casing. It is null after FinishEditing.
        /// </summary>
        private static string _editingFieldName = string.Empty;

        /// <summary>
        /// 根据DPI计算距离阈值
        /// </summary>
        private static int GetDpiAwareDistanceThreshold()
        {
            // 获取当前屏幕DPI
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The scale factor is relative to 96 DPI. At 96 DPI it is 1.0 and the threshold is
                // 133 px; at 144 DPI it is 1.5 and (int)199.5 gives 199 px. The threshold is
                // compared with |dx|+|dy|, not a straight-line distance.
                float dpiX = g.DpiX / 96f; // 96 DPI是标准DPI
                // 基础阈值133，根据DPI缩放
                return (int)(133 * dpiX);
            }
        }

        /// <summary>
        /// 根据DPI计算编辑框宽度
        /// </summary>
        private static int GetDpiAwareEditingBoxWidth(bool doubleWidth = true)
        {
            // 获取当前屏幕DPI
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Uses the same 96-DPI scaling as the distance threshold, measured on the screen's
                // device context because no control handle is passed.
                float dpiX = g.DpiX / 96f; // 96 DPI是标准DPI
                // 基础宽度50，根据DPI缩放
                int baseWidth = (int)(50 * dpiX);
                if (doubleWidth)
                {
                    // At 96 DPI the base is 50, and (int)(50*1.2) gives 60 px; at 144 DPI the base
                    // of 75 becomes 90. Every call in this class passes true, so the factor always
                    // applies.
                    baseWidth = (int)(baseWidth * 1.2); // 再增加20%
                }
                return baseWidth;
            }
        }

        /// <summary>
        /// 确保编辑文本框可用（如果已被销毁则重新创建）

        /// </summary>
        private static void EnsureEditingTextBoxAvailable()
        {
            // Creation is lazy and can repeat. A null or disposed box is replaced, and the new
            // instance gets the handlers wired again. A live box is kept as it is, so its handlers
            // are never attached twice.
            if (_editingTextBox == null || _editingTextBox.IsDisposed)
            {
                // 如果实例已被销毁，将其设置为null以便垃圾回收
                if (_editingTextBox != null && _editingTextBox.IsDisposed)
                {
                    _editingTextBox = null;
                }

                // 创建新的编辑框
                _editingTextBox = new TextBox
                {
                    Visible = false,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = new Font("Consolas", 9),
                    BackColor = Color.LightYellow,
                    ForeColor = Color.Black
                };

                // 将现有的事件处理程序重新绑定到新实例
                _editingTextBox.KeyDown += EditingTextBox_KeyDown;
                // A single-line box lets Tab move the focus away; as an input key it reaches
                // KeyDown, which switches to the second box.
                _editingTextBox.PreviewKeyDown += (s, e) => e.IsInputKey |= e.KeyCode == Keys.Tab;
                // Leaving the box commits the edit through FinishEditing(true), unless focus has
                // already moved to the second box.
                _editingTextBox.Leave += EditingTextBox_Leave;
                // The digit filter is shared with the second box. It decides field by field
                // whether to strip characters that are not digits.
                _editingTextBox.TextChanged += EditingTextBox_TextChanged; // 添加输入限制
            }
        }

        /// <summary>
        /// 确保第二个编辑文本框可用（如果已被销毁则重新创建）
        /// </summary>
        private static void EnsureSecondEditingTextBoxAvailable()
        {
            // Replaced lazily in the same way as the first box. Its KeyDown and Leave handlers
            // point back at the first box instead of at this one.
            if (_secondEditingTextBox == null || _secondEditingTextBox.IsDisposed)
            {
                // 如果实例已被销毁，将其设置为null以便垃圾回收
                if (_secondEditingTextBox != null && _secondEditingTextBox.IsDisposed)
                {
                    _secondEditingTextBox = null;
                }

                // 创建新的编辑框
                _secondEditingTextBox = new TextBox
                {
                    Visible = false,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = new Font("Consolas", 9),
                    BackColor = Color.LightBlue,
                    ForeColor = Color.Black
                };

                // 将现有的事件处理程序重新绑定到新实例
                _secondEditingTextBox.KeyDown += SecondEditingTextBox_KeyDown;
                // The same Tab-as-input-key trick as the first box, so Tab reaches
                // SecondEditingTextBox_KeyDown and jumps back to the first box instead of moving
                // focus out.
                _secondEditingTextBox.PreviewKeyDown += (s, e) => e.IsInputKey |= e.KeyCode == Keys.Tab;
                _secondEditingTextBox.Leave += SecondEditingTextBox_Leave;
                _secondEditingTextBox.TextChanged += EditingTextBox_TextChanged; // 添加输入限制
            }
        }

        /// <summary>
        /// 启用RichTextBox的行内编辑功能
        /// </summary>
        /// <param name="textBox">目标RichTextBox</param>
        /// <param name="dataRow">关联的数据行</param>
        public static void EnableInlineEditing(this RichTextBox textBox, DataRow dataRow = null)
        {
            // 绑定事件
            textBox.MouseClick -= TextBox_MouseClick;
            textBox.MouseMove -= TextBox_MouseMove;
            textBox.MouseLeave -= TextBox_MouseLeave;

            // The handlers were removed just above, so calling EnableInlineEditing again on the
            // same control still leaves one subscription of each.
            textBox.MouseClick += TextBox_MouseClick;
            textBox.MouseMove += TextBox_MouseMove;
            textBox.MouseLeave += TextBox_MouseLeave;

            // 存储数据行引用
            textBox.Tag = dataRow;

            // 确保编辑文本框可用
            EnsureEditingTextBoxAvailable();
        }

        /// <summary>
        /// 更新RichTextBox关联的数据行
        /// </summary>
        /// <param name="textBox">目标RichTextBox</param>
        /// <param name="dataRow">新的数据行</param>
        public static void UpdateDataRow(this RichTextBox textBox, DataRow dataRow)
        {
            // Replaces only the row. The next hover or click reads it from Tag, but an open edit
            // keeps writing to the row it captured, because _currentDataRow is re-read only on a
            // new click or an idle hover.
            textBox.Tag = dataRow;
        }

        /// <summary>
        /// 鼠标点击事件处理 - 直接点击进入编辑状态
        /// </summary>
        private static void TextBox_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks are ignored while a session is open. The boxes must close through Enter,
            // Escape or focus loss before another value can be opened.
            if (!(sender is RichTextBox textBox) || _isEditing)
                return;

            // 从RichTextBox的Tag获取数据行
            _currentDataRow = textBox.Tag as DataRow;
            // A control enabled without a row, or whose Tag holds anything other than a DataRow,
            // never enters editing.
            if (_currentDataRow == null)
                return;

            // Recorded before the character check, so even a click that maps to no character
            // switches the current control.
            _currentTextBox = textBox;

            // 直接使用GetCharIndexFromPosition获取准确的字符位置
            int charIndex = GetAccurateCharIndexFromPosition(textBox, e.Location);
            // GetAccurateCharIndexFromPosition returns -1 for any index outside the text,
            // including every click on an empty control.
            if (charIndex < 0)
                return;

            // 检查是否点击了正在编辑的区域（避免重复触发）
            if (_isEditing)
                return;

            // 直接处理点击，不需要双击检测
            HandleTextBoxClick(textBox, e, charIndex);
        }

        /// <summary>
        /// 获取准确的字符位置
        /// </summary>
        private static int GetAccurateCharIndexFromPosition(RichTextBox textBox, Point location)
        {
            // GetCharIndexFromPosition returns the nearest character, so a click far to the right
            // of a short line still hits that line's last character. The distance test in the
            // callers filters that case out.
            int charIndex = textBox.GetCharIndexFromPosition(location);

            // 验证字符索引是否在有效范围内
            if (charIndex < 0 || charIndex >= textBox.Text.Length)
                return -1;

            // Only indexes from 0 to Length-1 get this far, and an empty text always yields -1.
            return charIndex;
        }

        /// <summary>
        /// 处理文本框点击
        /// </summary>
        public static void HandleTextBoxClick(RichTextBox textBox, MouseEventArgs e, int charIndex)
        {
            // 如果正在编辑，先结束编辑
            if (_isEditing)
            {
                // This method is public and may be called while an edit is open. The open values
                // are committed first, which also clears _isEditing so a new session can start.
                FinishEditing(true);
            }

            // 验证点击位置是否在文本附近（使用DPI感知的阈值）
            Point textLocation = textBox.GetPositionFromCharIndex(charIndex);
            // Manhattan distance from the pointer to the top-left corner of the hit character. At
            // 96 DPI, a pointer at (300,20) against a character at (120,18) gives 180+2=182, which
            // exceeds 133, so the click counts as empty space beside the line.
            int totalDistance = Math.Abs(e.Location.X - textLocation.X) +
                              Math.Abs(e.Location.Y - textLocation.Y);
            int distanceThreshold = GetDpiAwareDistanceThreshold();
            if (totalDistance > distanceThreshold)
                return;

            // 查找当前位置的可编辑数值
            var editInfo = FindEditableValueAtPosition(textBox.Text, charIndex);
            // The lookup uses _currentDataRow, set from the clicked control, to choose its
            // patterns. In the Need pattern the lazy first group takes one character and the
            // second group is always empty. Its match therefore covers the label plus one
            // character, and the empty group still makes it a dual match for need and needlevel,
            // which routes it to the dialog.
            if (editInfo != null)
            {
                // 检查是否是Need字段并且包含条件格式
                if (editInfo.FieldName == "need" && editInfo.SecondFieldName == "needlevel")
                {
                    // 打开Need条件编辑器
                    OpenNeedConditionEditor(editInfo);
                    // The Need pair is edited only through the dialog; the inline boxes never open
                    // for it.
                    return;
                }

                // A dual match opens both boxes, with focus on whichever value the click fell in.
                if (editInfo.IsDualValue)
                {
                    StartDualValueEditing(editInfo);
                }
                else
                {
                    // The single path also reloads the value from the row instead of using the
                    // matched text.
                    StartSingleEditing(editInfo);
                }
            }
        }

        /// <summary>
        /// 鼠标移动事件处理 - 优化鼠标样式
        /// </summary>
        private static void TextBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is RichTextBox textBox))
                return;

            // 使用准确的字符位置获取
            int charIndex = GetAccurateCharIndexFromPosition(textBox, e.Location);
            // Away from the text the cursor falls back to the I-beam. It is assigned only when it
            // differs, so repeated move events do not reset it each time.
            if (charIndex < 0 || charIndex >= textBox.Text.Length)
            {
                if (textBox.Cursor != Cursors.IBeam)
                    textBox.Cursor = Cursors.IBeam;
                return;
            }

            // 验证鼠标位置是否在文本附近（使用DPI感知的阈值）
            Point textLocation = textBox.GetPositionFromCharIndex(charIndex);
            // Uses the same distance rule as HandleTextBoxClick, so hovering and clicking agree on
            // which positions count as on the text.
            int totalDistance = Math.Abs(e.Location.X - textLocation.X) +
                              Math.Abs(e.Location.Y - textLocation.Y);
            int distanceThreshold = GetDpiAwareDistanceThreshold();
            if (totalDistance > distanceThreshold)
            {
                if (textBox.Cursor != Cursors.IBeam)
                    textBox.Cursor = Cursors.IBeam;
                return;
            }

            // 检查是否悬停在可编辑区域上（按这个文本框自己的数据行取模式；编辑中不改动当前行）
            if (!_isEditing)
            {
                _currentDataRow = textBox.Tag as DataRow;
            }
            var editInfo = FindEditableValueAtPosition(textBox.Text, charIndex);
            // Shows the hand for any pattern match, including the Need label and patterns whose
            // field name is empty or whose column is missing. A click there can still open
            // nothing.
            if (editInfo != null)
            {
                if (textBox.Cursor != Cursors.Hand)
                {
                    textBox.Cursor = Cursors.Hand; // 手型光标，类似HTML可点击链接
                }
            }
            else
            {
                if (textBox.Cursor != Cursors.IBeam)
                {
                    textBox.Cursor = Cursors.IBeam; // 文本编辑光标
                }
            }
        }

        /// <summary>
        /// 鼠标离开事件处理 - 重置光标
        /// </summary>
        private static void TextBox_MouseLeave(object sender, EventArgs e)
        {
            if (sender is RichTextBox textBox)
            {
                // Reset without checking the current cursor, because no further MouseMove arrives
                // to correct it once the pointer has left.
                textBox.Cursor = Cursors.IBeam;
            }
        }

        /// <summary>
        /// 打开Need条件编辑器

        /// </summary>
        private static void OpenNeedConditionEditor(EditInfo editInfo)
        {

        // Both values are needed: the control supplies the dialog owner and the route to the grid
        // used for saving, and the row holds the two columns.
        if (_currentDataRow == null || _currentTextBox == null)
                return;

            try
            {
                // 获取Need和NeedLevel字段的实际名称
                string needFieldName = GetActualFieldName(_currentDataRow, "need");
                // Column names are matched without regard to case. If either column is absent, the
                // method returns silently and shows no dialog.
                string needLevelFieldName = GetActualFieldName(_currentDataRow, "needlevel");

                // 检查字段是否存在
                if (string.IsNullOrEmpty(needFieldName) || !_currentDataRow.Table.Columns.Contains(needFieldName) ||
                    string.IsNullOrEmpty(needLevelFieldName) || !_currentDataRow.Table.Columns.Contains(needLevelFieldName))
                    return;

                // 从数据源获取当前值，而不是从editInfo
                string currentNeedValue = _currentDataRow[needFieldName]?.ToString() ?? "0";
                // A DBNull cell becomes an empty string here. The "0" fallback applies only when
                // the indexer yields null. The same holds for the reads in both Start methods.
                string currentNeedLevelValue = _currentDataRow[needLevelFieldName]?.ToString() ?? "0";

                // 创建并显示条件编辑器，直接传递当前值
                using (var conditionEditorForm = new NeedConditionEditorForm(currentNeedValue, currentNeedLevelValue))
                {
                    var parentForm = _currentTextBox.FindForm();
                    // The dialog is modal. Its owner is the form that hosts the RichTextBox, or
                    // none if FindForm finds no form.
                    DialogResult result = conditionEditorForm.ShowDialog(parentForm);

                    // 如果用户确认了更改
                    if (result == DialogResult.OK && conditionEditorForm.Confirmed)
                    {
                        // 直接更新数据行中的字段值
                        _currentDataRow[needFieldName] = conditionEditorForm.NeedValue;
                        // Both fields are written only when the dialog returns OK and also reports
                        // Confirmed, and they get the dialog's values exactly as given.
                        _currentDataRow[needLevelFieldName] = conditionEditorForm.NeedLevelValue;

                        // 只有在数据没有被标记为已更改时才调用SetModified
                        if (_currentDataRow.RowState == DataRowState.Unchanged)
                        {
                            // Only an Unchanged row is forced to Modified; a row that is Added or
                            // already Modified keeps its state.
                            _currentDataRow.SetModified();
                        }

                        // 直接保存到数据库
                        var dataGridView = FindDataGridViewForTextBox(_currentTextBox);
                        // Unlike inline edits, which only raise OnDataChanged, this path saves at
                        // once. If the enclosing TabPage holds no grid, the row stays changed but
                        // is not saved here.
                        if (dataGridView != null)
                        {
                            DatabaseCrudManager.SaveChangesToDatabase(dataGridView, "物品数据库");
                        }

                        // 触发刷新显示事件
                        OnDataChanged?.Invoke("refresh_display", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, the dialog or the save ends up in this message box.
                // Values already written to the row are not rolled back.
                MessageBox.Show("打开Need条件编辑器失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 查找RichTextBox对应的DataGridView

        /// </summary>
        private static DataGridView FindDataGridViewForTextBox(RichTextBox textBox)
        {
            try
            {
                // 从当前TextBox向上查找父控件直到找到包含DataGridView的容器
                Control parent = textBox;
                // Walks up to the nearest TabPage ancestor. A control outside every TabPage ends
                // with parent null, and the method returns null.
                while (parent != null && !(parent is TabPage))
                {
                    parent = parent.Parent;
                }

                if (parent is TabPage tabPage)
                {
                    // 在当前TabPage中查找DataGridView
                    return FindDataGridViewRecursive(tabPage);
                }
            }
            catch
            {
                // 查找失败时返回null
            }

            // Exceptions during the walk or the search also produce null, so callers see the same
            // result as when no grid exists.
            return null;
        }

        /// <summary>
        /// 递归查找DataGridView

        /// </summary>
        private static DataGridView FindDataGridViewRecursive(Control parent)
        {
            // Searches depth first in Controls order. A grid nested inside an earlier child is
            // found before a direct grid in a later child.
            foreach (Control control in parent.Controls)
            {
                if (control is DataGridView dataGridView)
                {
                    return dataGridView;
                }

                var result = FindDataGridViewRecursive(control);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// 查找指定位置的可编辑数值

        /// </summary>
        private static EditInfo FindEditableValueAtPosition(string text, int charIndex)
        {
            // 分割文本为行，找到对应的行
            string[] lines = text.Split('\n');
            // Splitting on '\n' assumes each line break in Text is one character, so the running
            // offsets line up with the RichTextBox's character indexes.
            int currentIndex = 0;

            foreach (string line in lines)
            {
                int lineEnd = currentIndex + line.Length;

                // The upper bound is inclusive, so the newline's own index belongs to the line
                // before it. For "ab\ncd", "ab" covers 0 to 2 and "cd" covers 3 to 5; index 4
                // lands in "cd" at relative index 1.
                if (charIndex >= currentIndex && charIndex <= lineEnd)
                {
                    return FindEditableValueInLine(line, charIndex - currentIndex, currentIndex);
                }

                // Skips past the newline to the first character of the next line.
                currentIndex = lineEnd + 1; // +1 for newline character
            }

            return null;
        }

        /// <summary>
        /// 获取当前表格对应的可编辑模式

        /// </summary>
        private static object[] GetPatternsForCurrentTable(DataRow currentRow)
        {
            // With no row or table to judge by, the method falls back to the combined list of
            // every pattern.
            if (currentRow?.Table == null)
                return GetAllPatterns(); // 无法确定时使用通用模式

            // The table type comes from substring tests on the table name, so "stditems", any name
            // containing "item", and names containing "monster", "magic" or "skill" map to the
            // three lists.
            string tableType = GetTableTypeFromRow(currentRow);

            switch (tableType)
            {
                case "stditems":
                    return GetItemPatterns();
                case "monster":
                    return GetMonsterPatterns();
                case "magic":
                    return GetMagicPatterns();
                default:
                    return GetAllPatterns(); // 未知表格类型时使用通用模式

            }
        }

        /// <summary>
        /// 从数据行获取表格类型

        /// </summary>
        private static string GetTableTypeFromRow(DataRow row)
        {
            if (row?.Table == null)
                return "unknown";

            string tableName = row.Table.TableName.ToLower();

            // The tests run in order, so a name containing both "item" and "monster" counts as an
            // item table.
            if (tableName.Contains("stditems") || tableName.Contains("item"))
                return "stditems";
            if (tableName.Contains("monster"))
                return "monster";
            if (tableName.Contains("magic") || tableName.Contains("skill"))
                return "magic";

            // Any other name is returned in lowercase. Because it passed none of the substring
            // tests, it never equals a switch case, so unknown tables fall through to
            // GetAllPatterns.
            return tableName; // 返回实际表名
        }

        /// <summary>
        /// 获取物品表格的可编辑模式（第二个tab页）

        /// </summary>
        private static object[] GetItemPatterns()
        {
            // 根据HTML翻译为C#正则表达式模式
            // 使用与中转站显示完全一致的标签格式
            var patterns = new[]
            {
                // 攻击/魔法/道术/防御/魔御（范围值模式）
                new { Pattern = @"攻击：(\d+)-(\d+)", Field1 = "dc", Field2 = "dc2", IsDualValue = true },
                new { Pattern = @"魔法：(\d+)-(\d+)", Field1 = "mc", Field2 = "mc2", IsDualValue = true },
                new { Pattern = @"道术：(\d+)-(\d+)", Field1 = "sc", Field2 = "sc2", IsDualValue = true },
                new { Pattern = @"防御：(\d+)-(\d+)", Field1 = "ac", Field2 = "ac2", IsDualValue = true },
                new { Pattern = @"魔御：(\d+)-(\d+)", Field1 = "mac", Field2 = "mac2", IsDualValue = true },

                // 特殊条件 (need, needlevel) - 新增Need条件编辑器支持
                new { Pattern = @"特殊条件：(.+?)()", Field1 = "need", Field2 = "needlevel", IsDualValue = true },

                // 单值模式 - 使用准确的HTML标签文本
                new { Pattern = @"幸运：(\d+)", Field1 = "ac", Field2 = "", IsDualValue = false },
                new { Pattern = @"准确：(\d+)", Field1 = "ac2", Field2 = "", IsDualValue = false },
                new { Pattern = @"诅咒：(\d+)", Field1 = "mac", Field2 = "", IsDualValue = false },
                new { Pattern = @"攻速：(\d+)", Field1 = "mac2", Field2 = "", IsDualValue = false },
                new { Pattern = @"等级：(\d+)", Field1 = "needlevel", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品持久：(\d+)", Field1 = "duramax", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品重量：(\d+)", Field1 = "weight", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品内观：(\d+)", Field1 = "looks", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品编号：(\d+)", Field1 = "idx", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品类型：(.+)", Field1 = "stdmode", Field2 = "", IsDualValue = false },
                new { Pattern = @"出售价格：(\d+)", Field1 = "price", Field2 = "", IsDualValue = false },
                new { Pattern = @"库 存  量 ：(\d+)", Field1 = "stock", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品颜色：(\d+)", Field1 = "color", Field2 = "", IsDualValue = false },
                new { Pattern = @"物品外观：(\d+)", Field1 = "shape", Field2 = "", IsDualValue = false },
                new { Pattern = @"HP   增加：(\d+)", Field1 = "hp", Field2 = "", IsDualValue = false },
                new { Pattern = @"MP  增加：(\d+)", Field1 = "mp", Field2 = "", IsDualValue = false },
                new { Pattern = @"触发类型：(\d+)", Field1 = "shape", Field2 = "", IsDualValue = false },
                new { Pattern = @"触发序号：(\d+)", Field1 = "anicount", Field2 = "", IsDualValue = false }
            };

            // Anonymous objects with the same property names and types share one type, so the
            // typed array converts to object[]. FindEditableValueInLine reads the properties
            // through dynamic, so every list must keep the names Pattern, Field1, Field2 and
            // IsDualValue; a difference would only surface at runtime. The list order decides
            // which pattern wins when matches overlap.
            return patterns;
        }

        /// <summary>
        /// 获取怪物表格的可编辑模式（第三个tab页）

        /// </summary>
        private static object[] GetMonsterPatterns()
        {
            // 检测是否为XLS文件，应用不同的HTML格式
            var adapter = DatabaseCrudManager.GetCurrentAdapter();
            // Only an adapter that reports "XLS" gets the range patterns; a null adapter takes the
            // other branch.
            bool isXlsFile = adapter?.DatabaseType == "XLS";

            // In the other branch only the attack range is dual, paired with dcmax; every other
            // stat maps to one column.
            object[] patterns;

            // In the XLS list, five labels are ranges over ac/ac2, mac/mac2, dc/dc2, mc/mc2 and
            // sc/sc2. The last six use \d*, which also matches a label followed by no digits and
            // yields an empty value.
            if (isXlsFile)
            {
                // XLS文件：按新的标签顺序排列
                // 怪物名称->等级->经验值->生命值->魔法值->防御->魔御->攻击->魔法->道术->反隐身->敏捷->命中率->移动速度->行走步伐->行走等待->攻击速度
                patterns = new[]
                {
                    new { Pattern = @"怪物名称: (.+)", Field1 = "name", Field2 = "", IsDualValue = false },
                    new { Pattern = @"等级: (\d+)", Field1 = "lvl", Field2 = "", IsDualValue = false },
                    new { Pattern = @"经验值: (\d+)", Field1 = "exp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"生命值: (\d+)", Field1 = "hp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"魔法值: (\d+)", Field1 = "mp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"防御: (\d+) - (\d+)", Field1 = "ac", Field2 = "ac2", IsDualValue = true },
                    new { Pattern = @"魔御: (\d+) - (\d+)", Field1 = "mac", Field2 = "mac2", IsDualValue = true },
                    new { Pattern = @"攻击: (\d+) - (\d+)", Field1 = "dc", Field2 = "dc2", IsDualValue = true },
                    new { Pattern = @"魔法: (\d+) - (\d+)", Field1 = "mc", Field2 = "mc2", IsDualValue = true },
                    new { Pattern = @"道术: (\d+) - (\d+)", Field1 = "sc", Field2 = "sc2", IsDualValue = true },
                    new { Pattern = @"反隐身: (\d+)", Field1 = "cooleye", Field2 = "", IsDualValue = false },
                    new { Pattern = @"敏捷: (\d*)", Field1 = "speed", Field2 = "", IsDualValue = false },
                    new { Pattern = @"命中率: (\d*)", Field1 = "hit", Field2 = "", IsDualValue = false },
                    new { Pattern = @"移动速度: (\d*)", Field1 = "walk_spd", Field2 = "", IsDualValue = false },
                    new { Pattern = @"行走步伐: (\d*)", Field1 = "walkstep", Field2 = "", IsDualValue = false },
                    new { Pattern = @"行走等待: (\d*)", Field1 = "walkwait", Field2 = "", IsDualValue = false },
                    new { Pattern = @"攻击速度: (\d*)", Field1 = "attack_spd", Field2 = "", IsDualValue = false }
                };
            }
            else
            {
                // Mon类型（和DB数据库）：按新的标签顺序排列
                // 怪物名称->等级->经验值->生命值->魔法值->防御->魔御->攻击->魔法->道术->反隐身->敏捷->命中率->移动速度->行走步伐->行走等待->攻击速度
                patterns = new[]
                {
                    new { Pattern = @"怪物名称: (.+)", Field1 = "name", Field2 = "", IsDualValue = false },
                    new { Pattern = @"等级: (\d+)", Field1 = "lvl", Field2 = "", IsDualValue = false },
                    new { Pattern = @"经验值: (\d+)", Field1 = "exp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"生命值: (\d+)", Field1 = "hp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"魔法值: (\d+)", Field1 = "mp", Field2 = "", IsDualValue = false },
                    new { Pattern = @"防御: (\d+)", Field1 = "ac", Field2 = "", IsDualValue = false },
                    new { Pattern = @"魔御: (\d+)", Field1 = "mac", Field2 = "", IsDualValue = false },
                    new { Pattern = @"攻击: (\d+) - (\d+)", Field1 = "dc", Field2 = "dcmax", IsDualValue = true },
                    new { Pattern = @"魔法: (\d+)", Field1 = "mc", Field2 = "", IsDualValue = false },
                    new { Pattern = @"道术: (\d+)", Field1 = "sc", Field2 = "", IsDualValue = false },
                    new { Pattern = @"反隐身: (\d+)", Field1 = "cooleye", Field2 = "", IsDualValue = false },
                    new { Pattern = @"敏捷: (\d+)", Field1 = "speed", Field2 = "", IsDualValue = false },
                    new { Pattern = @"命中率: (\d+)", Field1 = "hit", Field2 = "", IsDualValue = false },
                    new { Pattern = @"移动速度: (\d+)", Field1 = "walk_spd", Field2 = "", IsDualValue = false },
                    new { Pattern = @"行走步伐: (\d+)", Field1 = "walkstep", Field2 = "", IsDualValue = false },
                    new { Pattern = @"行走等待: (\d+)", Field1 = "walkwait", Field2 = "", IsDualValue = false },
                    new { Pattern = @"攻击速度: (\d+)", Field1 = "attack_spd", Field2 = "", IsDualValue = false }
                };
            }

            // Both branches use an ASCII colon followed by a space, whereas the item list uses a
            // full-width colon, so item labels and monster labels never match each other's
            // patterns.
            return patterns;
        }

        /// <summary>
        /// 获取魔法表格的可编辑模式（第四个tab页）

        /// </summary>
        private static object[] GetMagicPatterns()
        {
            // The first pattern's field names are empty. Hovering it shows the hand cursor, but a
            // click stops at the missing-column check. Levels run from 15 down so that, for
            // example, a "15级:" line is caught by its own pattern before the "5级:" or "1级:"
            // patterns, which would also match inside it.
            var patterns = new[]
            {
                // 魔法值和伤害（范围值）
                new { Pattern = @"当前技能: (.+)", Field1 = "", Field2 = "", IsDualValue = false },
                new { Pattern = @"职业要求: (.+)", Field1 = "job", Field2 = "", IsDualValue = false },
                new { Pattern = @"魔法消耗: (\d+)", Field1 = "spell", Field2 = "", IsDualValue = false },
                new { Pattern = @"伤害范围: (\d+) - (\d+)", Field1 = "power", Field2 = "maxpower", IsDualValue = true },
                new { Pattern = @"升级魔法值: (\d+)", Field1 = "defspell", Field2 = "", IsDualValue = false },
                new { Pattern = @"升级伤害：(\d+) - (\d+)", Field1 = "defpower", Field2 = "defmaxpower", IsDualValue = true },
                
                // 升级相关
                new { Pattern = @"是否可升级: (.+)", Field1 = "canupgrade", Field2 = "", IsDualValue = false },
                new { Pattern = @"升级上限: (\d+)", Field1 = "maxupgradelv", Field2 = "", IsDualValue = false },
                new { Pattern = @"可修改等级: (\d+)", Field1 = "maxtrainlv", Field2 = "", IsDualValue = false },
                
                // L8-L15 需求值（等级和熟练度）
                new { Pattern = @"15级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL15", Field2 = "L15Train", IsDualValue = true },
                new { Pattern = @"14级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL14", Field2 = "L14Train", IsDualValue = true },
                new { Pattern = @"13级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL13", Field2 = "L13Train", IsDualValue = true },
                new { Pattern = @"12级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL12", Field2 = "L12Train", IsDualValue = true },
                new { Pattern = @"11级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL11", Field2 = "L11Train", IsDualValue = true },
                new { Pattern = @"10级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL10", Field2 = "L10Train", IsDualValue = true },
                new { Pattern = @"9级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL9", Field2 = "L9Train", IsDualValue = true },
                new { Pattern = @"8级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL8", Field2 = "L8Train", IsDualValue = true },
                
                // L0-L7 需求值（等级和熟练度）
                new { Pattern = @"7级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL7", Field2 = "L7Train", IsDualValue = true },
                new { Pattern = @"6级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL6", Field2 = "L6Train", IsDualValue = true },
                new { Pattern = @"5级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL5", Field2 = "L5Train", IsDualValue = true },
                new { Pattern = @"4级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL4", Field2 = "L4Train", IsDualValue = true },
                new { Pattern = @"3级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL3", Field2 = "L3Train", IsDualValue = true },
                new { Pattern = @"2级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL2", Field2 = "L2Train", IsDualValue = true },
                new { Pattern = @"1级:\s+等级: (\d+),\s+熟练度: (\d+)", Field1 = "NeedL1", Field2 = "L1Train", IsDualValue = true }
            };

            return patterns;
        }

        /// <summary>
        /// 获取通用表格的可编辑模式（未知表格类型时使用）

        /// </summary>
        private static object[] GetAllPatterns()
        {
            // 组合所有类型的模式，用于未知表格类型
            var itemPatterns = GetItemPatterns();
            var monsterPatterns = GetMonsterPatterns();
            var magicPatterns = GetMagicPatterns();


            // Items come first, then monsters, then magic, and this order sets precedence where
            // matches overlap. Building the combined list also queries the current adapter,
            // through GetMonsterPatterns.
            var allPatterns = new object[itemPatterns.Length + monsterPatterns.Length + magicPatterns.Length];
            itemPatterns.CopyTo(allPatterns, 0);
            monsterPatterns.CopyTo(allPatterns, itemPatterns.Length);
            magicPatterns.CopyTo(allPatterns, itemPatterns.Length + monsterPatterns.Length);



            return allPatterns;
        }

        /// <summary>
        /// 在行中查找可编辑的数值

        /// </summary>
        private static EditInfo FindEditableValueInLine(string line, int relativeIndex, int lineStartIndex)
        {
            // 获取当前表格对应的模式
            var currentPatterns = GetPatternsForCurrentTable(_currentDataRow);

            // Patterns are tried in list order, and within each pattern every occurrence on the
            // line is tried. The first match whose span contains the clicked position is returned,
            // and later patterns are not consulted.
            foreach (dynamic pattern in currentPatterns)
            {
                var matches = Regex.Matches(line, pattern.Pattern);
                foreach (Match match in matches)
                {
                    if (match.Success)
                    {
                        // Groups.Count > 2 requires a second capture group. A pattern flagged dual
                        // without one takes the single-value branch and edits only Field1.
                        int valueStart = match.Index;
                        // The end is inclusive, so the position just past the match also counts. A
                        // match at 4 with length 6 accepts relative indexes 4 through 10, which
                        // covers the label as well as the digits.
                        int valueEnd = match.Index + match.Length;

                        // 允许在标签到数值的延伸区域也能编辑
                        if (relativeIndex >= valueStart && relativeIndex <= valueEnd)
                        {
                            // 识别为有效的可编辑区域
                            if (pattern.IsDualValue && match.Groups.Count > 2)
                            {
                                // 双数值模式
                                int firstValueStart = match.Groups[1].Index;
                                // Group indexes are relative to the line. Adding lineStartIndex
                                // turns them into offsets into the whole text, as
                                // GetPositionFromCharIndex expects.
                                int firstValueEnd = match.Groups[1].Index + match.Groups[1].Length;
                                // Both ends of the second group are inclusive. A click on the
                                // separator between the two numbers focuses the first box.
                                int secondValueStart = match.Groups[2].Index;
                                int secondValueEnd = match.Groups[2].Index + match.Groups[2].Length;

                                // 判断是否点击了第二个数值区域
                                bool focusSecondBox = relativeIndex >= secondValueStart && relativeIndex <= secondValueEnd;

                                // Value and SecondValue hold the displayed digits, but the Start
                                // methods reload both values from the row before showing the
                                // boxes.
                                return new EditInfo
                                {
                                    FieldName = pattern.Field1,
                                    Value = match.Groups[1].Value,
                                    StartIndex = lineStartIndex + firstValueStart,
                                    EndIndex = lineStartIndex + firstValueEnd,
                                    IsDualValue = true,
                                    SecondFieldName = pattern.Field2,
                                    SecondValue = match.Groups[2].Value,
                                    SecondStartIndex = lineStartIndex + secondValueStart,
                                    SecondEndIndex = lineStartIndex + secondValueEnd,
                                    FocusSecondBox = focusSecondBox
                                };
                            }
                            else
                            {
                                // 单数值模式
                                return new EditInfo
                                {
                                    FieldName = pattern.Field1,
                                    Value = match.Groups[1].Value,
                                    StartIndex = lineStartIndex + match.Groups[1].Index,
                                    EndIndex = lineStartIndex + match.Groups[1].Index + match.Groups[1].Length,
                                    IsDualValue = false
                                };
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 开始单数值编辑

        /// </summary>
        private static void StartSingleEditing(EditInfo editInfo)
        {
            if (_currentTextBox == null)
                return;

            // The flag is set before the column check, and that check's early exit clears it
            // again.
            _isEditing = true;
            _editingFieldName = editInfo.FieldName;

            // 确保编辑文本框可用

            EnsureEditingTextBoxAvailable();

            // 计算数值在控件中的位置
            Point valueLocation = _currentTextBox.GetPositionFromCharIndex(editInfo.StartIndex);

            // 设置编辑框位置和大小 - 根据DPI计算宽度
            try
            {
                // The box sits at the top-left of the first digit. Its width is the fixed
                // DPI-based width, not the width of the displayed number.
                _editingTextBox.Location = new Point(valueLocation.X, valueLocation.Y);
                int editBoxWidth = GetDpiAwareEditingBoxWidth(true);
                _editingTextBox.Size = new Size(editBoxWidth, _currentTextBox.Font.Height + 4);

                // 检查字段是否存在，不存在则退出编辑
                string actualFieldName = GetActualFieldName(_currentDataRow, editInfo.FieldName);
                // If the pattern's field has no column in the row, the session ends without
                // showing the box, which was only repositioned while still hidden.
                if (string.IsNullOrEmpty(actualFieldName) || !_currentDataRow.Table.Columns.Contains(actualFieldName))
                {
                    _isEditing = false;
                    return;
                }

                string dataSourceValue = _currentDataRow[actualFieldName]?.ToString() ?? "0";

                _editingTextBox.Text = dataSourceValue;
                // Parenting the box to the RichTextBox puts it in that control's client
                // coordinates, which are what GetPositionFromCharIndex returns.
                _editingTextBox.Parent = _currentTextBox;
                _editingTextBox.Visible = true;
                _editingTextBox.BringToFront();
                _editingTextBox.Focus();
                // Selecting all the text makes the first keystroke replace the old value.
                _editingTextBox.SelectAll();
            }
            catch (ObjectDisposedException)
            {
                _editingTextBox = null;
                return;
            }

            // 延迟选中对应的DataGridView单元格，确保编辑框已准备就绪
            DelayedSelectCorrespondingCell(editInfo.FieldName);
        }

        /// <summary>
        /// 开始双数值编辑

        /// </summary>
        private static void StartDualValueEditing(EditInfo editInfo)
        {
            if (_currentTextBox == null)
                return;

            _isEditing = true;
            _editingFieldName = editInfo.FieldName;

            // 确保编辑文本框可用

            EnsureSecondEditingTextBoxAvailable();
            EnsureEditingTextBoxAvailable();

            // 计算第一个数值在控件中的位置
            Point valueLocation = _currentTextBox.GetPositionFromCharIndex(editInfo.StartIndex);

            // 设置第一个编辑框位置和大小 - 根据DPI计算宽度
            _editingTextBox.Location = new Point(valueLocation.X, valueLocation.Y);
            int firstEditBoxWidth = GetDpiAwareEditingBoxWidth(true);
            _editingTextBox.Size = new Size(firstEditBoxWidth, _currentTextBox.Font.Height + 4);

            // 检查字段是否存在，不存在则退出编辑
            string actualFieldName = GetActualFieldName(_currentDataRow, editInfo.FieldName);
            string actualSecondFieldName = GetActualFieldName(_currentDataRow, editInfo.SecondFieldName);

            // Both columns must exist; if either is missing, neither box opens.
            if (string.IsNullOrEmpty(actualFieldName) || !_currentDataRow.Table.Columns.Contains(actualFieldName) ||
                string.IsNullOrEmpty(actualSecondFieldName) || !_currentDataRow.Table.Columns.Contains(actualSecondFieldName))
            {
                _isEditing = false;
                return;
            }

            // 从数据行获取最新值，确保显示的是实际值而不是文本框中的显示值
            string dataSourceValue1 = _currentDataRow[actualFieldName]?.ToString() ?? "0";
            string dataSourceValue2 = _currentDataRow[actualSecondFieldName]?.ToString() ?? "0";
        
            if (_editingTextBox == null || _editingTextBox.IsDisposed)
            {
                return;
            }

            try
            {
                _editingTextBox.Text = dataSourceValue1;
                _editingTextBox.Parent = _currentTextBox;
                _editingTextBox.Visible = true;
                _editingTextBox.BringToFront();
            }
            catch (ObjectDisposedException)
            {
                _editingTextBox = null;
                return;
            }

            // 计算第二个数值在控件中的位置
            Point secondValueLocation = _currentTextBox.GetPositionFromCharIndex(editInfo.SecondStartIndex);

            // 设置第二个编辑框位置和大小 - 根据DPI计算宽度
            // 确保第二个编辑框的X坐标和Y坐标具有初始合理的值
            int spacing = 5; // 添加5像素的间距
            // The second box never overlaps the first. With the first box at X=100 and 60 px wide,
            // the second starts at Max(its value's X, 165).
            int secondEditBoxX = Math.Max(secondValueLocation.X, valueLocation.X + firstEditBoxWidth + spacing); // 确保在第一个编辑框右侧且有间距
            // Takes the second value's own Y. For two numbers on one line this equals the first
            // box's row.
            int secondEditBoxY = secondValueLocation.Y; // 确保在同一行

            // 重新确保第二个编辑框实例可用，因为之前的检查可能已经释放了它
            EnsureSecondEditingTextBoxAvailable();

            try
            {
                _secondEditingTextBox.Location = new Point(secondEditBoxX, secondEditBoxY);
                int secondEditBoxWidth = GetDpiAwareEditingBoxWidth(true);
                _secondEditingTextBox.Size = new Size(secondEditBoxWidth, _currentTextBox.Font.Height + 4);

                _secondEditingTextBox.Text = dataSourceValue2;
                _secondEditingTextBox.Parent = _currentTextBox;
                _secondEditingTextBox.Visible = true;
                _secondEditingTextBox.BringToFront();
            }
            catch (ObjectDisposedException)
            {
                _secondEditingTextBox = null;
                return;
            }
            // The pattern-side name goes into Tag; FinishEditing and the digit filter resolve it
            // to the real column through GetActualFieldName.
            _secondEditingTextBox.Tag = editInfo.SecondFieldName; // 保存第二个字段名以便在保存时使用

            // 根据点击位置设置焦点
            if (editInfo.FocusSecondBox)
            {
                _secondEditingTextBox.Focus();
                _secondEditingTextBox.SelectAll();
            }
            else
            {
                _editingTextBox.Focus();
                _editingTextBox.SelectAll();
            }

            // 延迟选中对应的DataGridView单元格，确保编辑框已准备就绪
            // 根据实际编辑的字段选择对应的单元格
            string fieldToSelect = editInfo.FocusSecondBox ? editInfo.SecondFieldName : editInfo.FieldName;
            // The grid cell follows the box that got focus at the start. Tabbing between the boxes
            // later does not change it.
            DelayedSelectCorrespondingCell(fieldToSelect);
        }

        /// <summary>
        /// 延迟选择对应的DataGridView单元格
        /// </summary>
        /// <param name="fieldName">要选择的字段名</param>
        private static void DelayedSelectCorrespondingCell(string fieldName)
        {
            // A Windows Forms Timer ticks on the UI thread. Stopping and disposing it in the first
            // Tick makes it fire once, about 100 ms after the boxes are shown.
            System.Windows.Forms.Timer delayTimer = new System.Windows.Forms.Timer();
            delayTimer.Interval = 100; // 设置100毫秒延迟
            delayTimer.Tick += (s, e) =>
            {
                delayTimer.Stop();
                delayTimer.Dispose();
                // 延迟后选中对应的单元格
                SelectCorrespondingCell(fieldName);
            };
            delayTimer.Start();
        }

        /// <summary>
        /// 选择对应的DataGridView单元格
        /// </summary>
        /// <param name="fieldName">要选择的字段名</param>
        private static void SelectCorrespondingCell(string fieldName)
        {
            try
            {
                if (_currentDataRow == null)
                    return;

                // 查找主窗体
                Form mainForm = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "Form1");
                if (mainForm == null)
                    return;

                // 根据当前表格类型查找对应的DataGridView
                DataGridView dataGridView = FindDataGridView(mainForm);
                if (dataGridView == null)
                    return;

                // 查找当前数据行在DataGridView中的索引
                int rowIndex = FindRowIndex(dataGridView, _currentDataRow);
                // The row is located by reference, through the DataRowView behind each grid row. A
                // row that is filtered out or not bound there gives -1, and nothing is selected.
                if (rowIndex < 0)
                    return;

                // 查找对应字段的列索引
                int columnIndex = FindColumnIndex(dataGridView, fieldName);
                // The column is matched by DataPropertyName, so a grid column not bound to the
                // field is never selected.
                if (columnIndex < 0)
                    return;

                // 只设置CurrentCell而不切换ActiveControl，这样可以选中单元格但不触发编辑
                dataGridView.CurrentCell = dataGridView[columnIndex, rowIndex];

                // 清除DataGridView中所有行的背景色，确保默认不显示绿色
                ClearAllRowBackgrounds(dataGridView);
            }
            catch (Exception)
            {
                // 选择单元格时出错，静默忽略
            }
        }

        /// <summary>
        /// 清除DataGridView中所有行的背景色
        /// </summary>
        /// <param name="dataGridView">要清除背景色的DataGridView</param>
        private static void ClearAllRowBackgrounds(DataGridView dataGridView)
        {
            try
            {
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        // Empty restores the inherited styling. The placeholder for a new row is
                        // skipped.
                        row.DefaultCellStyle.BackColor = Color.Empty; // 恢复默认背景色
                        row.DefaultCellStyle.SelectionBackColor = Color.Empty; // 恢复默认选中背景色
                    }
                }
            }
            catch (Exception)
            {
                // 清除行背景色时出错，静默忽略
            }
        }

        /// <summary>
        /// 查找DataGridView

        /// </summary>
        private static DataGridView FindDataGridView(Form form)
        {
            if (_currentDataRow?.Table == null)
                return null;

            // The grid is chosen by the exact lowercased table name, unlike the substring rules in
            // GetTableTypeFromRow. Any other name, "items" for example, uses dataGridView1.
            string tableName = _currentDataRow.Table.TableName;

            // 根据表名查找对应的DataGridView
            switch (tableName.ToLower())
            {
                case "stditems":
                    // Controls.Find with true searches all descendants by Name, and the first
                    // match is used.
                    return form.Controls.Find("dataGridView1", true).FirstOrDefault() as DataGridView;
                case "monster":
                    return form.Controls.Find("dataGridView2", true).FirstOrDefault() as DataGridView;
                case "magic":
                    return form.Controls.Find("dataGridView3", true).FirstOrDefault() as DataGridView;
                default:
                    return form.Controls.Find("dataGridView1", true).FirstOrDefault() as DataGridView;
            }
        }

        /// <summary>
        /// 查找数据行在DataGridView中的索引

        /// </summary>
        private static int FindRowIndex(DataGridView dataGridView, DataRow dataRow)
        {
            for (int i = 0; i < dataGridView.Rows.Count; i++)
            {
                // A linear scan comparing each bound DataRowView's Row with the target by
                // reference; the first hit wins.
                if (dataGridView.Rows[i].DataBoundItem is DataRowView rowView && rowView.Row == dataRow)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 查找字段对应的列索引

        /// </summary>
        private static int FindColumnIndex(DataGridView dataGridView, string fieldName)
        {
            for (int i = 0; i < dataGridView.Columns.Count; i++)
            {
                // Compares DataPropertyName, not the column's Name or header, without regard to
                // case.
                if (string.Equals(dataGridView.Columns[i].DataPropertyName, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 开始编辑

        /// </summary>
        private static void StartEditing(string fieldName, string value, int startIndex, int endIndex)
        {
            if (_currentTextBox == null)
                return;

            _isEditing = true;
            _editingFieldName = fieldName;

            // 计算数值在控件中的位置
            Point valueStart = _currentTextBox.GetPositionFromCharIndex(startIndex);
            Point valueEnd = _currentTextBox.GetPositionFromCharIndex(endIndex);

            // 设置编辑框位置和大小
            _editingTextBox.Location = new Point(valueStart.X, valueStart.Y);
            // The width spans the value plus 10 px, but never less than 60. A 20 px value gives
            // 60, an 80 px value gives 90.
            _editingTextBox.Size = new Size(Math.Max(60, valueEnd.X - valueStart.X + 10), _currentTextBox.Font.Height + 4);
            _editingTextBox.Text = value;

            // 将编辑框添加到RichTextBox中，确保正确的层次结构
            _editingTextBox.Parent = _currentTextBox;
            _editingTextBox.Visible = true;
            _editingTextBox.BringToFront();

            // 设置焦点并选择所有文本
            _editingTextBox.Focus();
            _editingTextBox.SelectAll();
        }

        /// <summary>
        /// 编辑文本框键盘事件

        /// </summary>
        private static void EditingTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits and Escape discards. Handled stops the key from going any further.
            if (e.KeyCode == Keys.Enter)
            {
                FinishEditing(true);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                FinishEditing(false);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Tab && _secondEditingTextBox != null && _secondEditingTextBox.Visible)
            {
                // Tab键切换到第二个编辑框
                _secondEditingTextBox.Focus();
                // Tab reaches here only because PreviewKeyDown marked it as an input key; without
                // a visible second box it does nothing.
                _secondEditingTextBox.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// 编辑文本框失去焦点事件
        /// </summary>
        private static void EditingTextBox_Leave(object sender, EventArgs e)
        {
            // 检查焦点是否转移到了第二个编辑文本框
            if (_secondEditingTextBox != null && _secondEditingTextBox.Visible && _secondEditingTextBox.Focused)
            {
                // Returns when the second box already reports focus, so moving between the halves
                // of a range keeps the session open.
                return; // 如果焦点转移到第二个文本框，则不关闭编辑模式
            }
            
            FinishEditing(true);
        }

        /// <summary>
        /// 第二个编辑文本框键盘事件
        /// </summary>
        private static void SecondEditingTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                FinishEditing(true);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                FinishEditing(false);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Tab)
            {
                // Tab从第二个编辑框返回到第一个编辑框
                _editingTextBox.Focus();
                // Tab always returns to the first box. The second box is visible only during a
                // dual session, and the first box is always open alongside it.
                _editingTextBox.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// 第二个编辑文本框失去焦点事件
        /// </summary>
        private static void SecondEditingTextBox_Leave(object sender, EventArgs e)
        {
            // 检查焦点是否转移到了第一个编辑文本框
            if (_editingTextBox != null && _editingTextBox.Visible && _editingTextBox.Focused)
            {
                // Mirrors the first box's check, so tabbing back keeps the session open.
                return; // 如果焦点转移到第一个文本框，则不关闭编辑模式
            }
            
            FinishEditing(true);
        }

        /// <summary>
        /// 编辑文本框文本变化事件 - 数值字段限制只能输入数字
        /// </summary>
        private static void EditingTextBox_TextChanged(object sender, EventArgs e)
        {
            // Runs for both boxes; the sender decides which field's rules apply.
            if (!(sender is TextBox textBox))
                return;

            // 获取当前文本
            string currentText = textBox.Text;

            // 如果文本为空，则不处理
            if (string.IsNullOrEmpty(currentText))
                return;

            // 文本字段（如怪物名称：文本列且存的不是数字）保留输入的文字，数值字段限制为数字
            string fieldName = GetActualFieldName(_currentDataRow, sender == _secondEditingTextBox ? _secondEditingTextBox.Tag?.ToString() : _editingFieldName);
            // Text is left alone only when the column is a string column whose stored value is not
            // all digits, such as a name. A string column holding "120" counts as numeric and is
            // filtered. A field that resolves to "" (no row or no column) is always filtered.
            if (fieldName != "" && _currentDataRow.Table.Columns[fieldName].DataType == typeof(string) &&
                !System.Text.RegularExpressions.Regex.IsMatch(_currentDataRow[fieldName]?.ToString() ?? "", @"^\d+$"))
                return;

            // 检查是否只包含数字，如果不是则过滤掉非数字字符
            if (!System.Text.RegularExpressions.Regex.IsMatch(currentText, @"^\d+$"))
            {
                // 正则表达式：只允许0-9的数字
                string filteredText = System.Text.RegularExpressions.Regex.Replace(currentText, @"[^\d]", "");

                // 更新文本框内容
                textBox.Text = filteredText;

                // 将光标移到末尾
                textBox.SelectionStart = textBox.Text.Length;
            }
        }

        /// <summary>
        /// 完成编辑
        /// </summary>
        private static void FinishEditing(bool saveChanges)
        {
            // With no session or no control there is nothing to do. This is also what makes the
            // Leave event, raised when a focused box is hidden in the finally block, harmless.
            if (!_isEditing || _currentTextBox == null)
                return;

            try
            {
                if (saveChanges && _currentDataRow != null)
                {
                    // An empty box is not saved at all, so clearing a value leaves the column
                    // unchanged.
                    string newValue1 = _editingTextBox?.Text ?? "";

                    bool dataChanged = false;

                    // 保存第一个值
                    if (!string.IsNullOrEmpty(newValue1))
                    {
                        string actualFieldName1 = GetActualFieldName(_currentDataRow, _editingFieldName);
                        // The comparison is on text. An old int 12 against a typed "012" counts as
                        // a change, and the parse then stores 12.
                        string oldValue = _currentDataRow[actualFieldName1]?.ToString() ?? "";

                        // 只有当值实际改变时才更新
                        if (oldValue != newValue1)
                        {Console.WriteLine($"[编辑区保存] 字段 '{_editingFieldName}' 值已改变: '{oldValue}' → '{newValue1}'");

                            // 尝试保持数据类型
                            if (int.TryParse(newValue1, out int intValue))
                            {
                                // Text that parses as an Int32 is stored as an int; anything else,
                                // including numbers outside the Int32 range, is stored as the raw
                                // string.
                                _currentDataRow[actualFieldName1] = intValue;
                            }
                            else
                            {
                                _currentDataRow[actualFieldName1] = newValue1;
                            }
                            dataChanged = true;
                        }
                        else
                        {
                            Console.WriteLine($"[编辑区保存] 字段 '{_editingFieldName}' 值未改变，跳过保存");
                        }
                    }

                    // 保存第二个值（如果存在且可见）
                    if (_secondEditingTextBox != null && _secondEditingTextBox.Visible)
                    {
                        string newValue2 = _secondEditingTextBox.Text;
                        string secondField = _secondEditingTextBox.Tag?.ToString();

                        if (!string.IsNullOrEmpty(newValue2) && !string.IsNullOrEmpty(secondField))
                        {
                            string actualSecondField = GetActualFieldName(_currentDataRow, secondField);
                            string oldValue2 = _currentDataRow[actualSecondField]?.ToString() ?? "";

                            // 只有当值实际改变时才更新
                            if (oldValue2 != newValue2)
                            {Console.WriteLine($"[编辑区保存] 字段 '{secondField}' 值已改变: '{oldValue2}' → '{newValue2}'");

                                // 尝试保持数据类型
                                if (int.TryParse(newValue2, out int intValue))
                                {
                                    _currentDataRow[actualSecondField] = intValue;
                                }
                                else
                                {
                                    _currentDataRow[actualSecondField] = newValue2;
                                }
                                dataChanged = true;
                            }
                            else
                            {
                                Console.WriteLine($"[编辑区保存] 字段 '{secondField}' 值未改变，跳过保存");
                            }
                        }
                    }

                    // 只有当数据真正改变时才触发保存事件
                    if (dataChanged)
                    {
                        Console.WriteLine("[编辑区保存] 数据已修改，触发保存事件");
                        // The event carries the first field name and first value even when only
                        // the second value changed, so listeners must read the row itself to see
                        // what changed.
                        OnDataChanged?.Invoke(_editingFieldName, newValue1);
                    }
                    else
                    {
                        // When nothing changed, a "refresh_display" event is raised instead, so
                        // the display is redrawn from the row.
                        Console.WriteLine("[编辑区保存] 数据未修改，不触发保存");
                        // 确保显示已刷新，避免UI与数据不同步
                        OnDataChanged?.Invoke("refresh_display", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Save errors are shown here, and the finally block still closes the session.
                MessageBox.Show("保存数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 先结束编辑状态：隐藏有焦点的编辑框会触发Leave，此时不能再保存（Esc放弃的值）
                _isEditing = false;

                // 隐藏编辑框
                _editingTextBox.Visible = false;
                if (_secondEditingTextBox != null)
                {
                    _secondEditingTextBox.Visible = false;
                }

                // Cleared so that a later TextChanged on the hidden box cannot resolve a stale
                // field.
                _editingFieldName = null;

                // 恢复焦点到RichTextBox，确保能继续交互
                if (_currentTextBox != null)
                {
                    // Returns focus to the RichTextBox.
                    _currentTextBox.Focus();

                    // 重新设置鼠标样式（检测当前鼠标位置）
                    Point currentMousePosition = _currentTextBox.PointToClient(Cursor.Position);
                    // The pointer has not moved, so the cursor is recomputed from its current
                    // position. Unlike MouseMove, no distance test applies here.
                    int charIndex = _currentTextBox.GetCharIndexFromPosition(currentMousePosition);
                    if (charIndex >= 0)
                    {
                        var editInfo = FindEditableValueAtPosition(_currentTextBox.Text, charIndex);
                        _currentTextBox.Cursor = editInfo != null ? Cursors.Hand : Cursors.IBeam;
                    }
                    else
                    {
                        _currentTextBox.Cursor = Cursors.IBeam;
                    }
                }
            }
        }

        /// <summary>
        /// 获取数据行中匹配字段的实际字段名（不区分大小写）

        /// </summary>
        private static string GetActualFieldName(DataRow dataRow, string fieldName)
        {
            // An empty or null name, such as the magic pattern's blank field, resolves to "".
            if (string.IsNullOrEmpty(fieldName))
                return "";

            // 如果dataRow为null，安全返回空字符串
            if (dataRow?.Table?.Columns == null)
                return "";

            // 直接查找列名，使用OrdinalIgnoreCase进行不区分大小写的比较
            foreach (DataColumn column in dataRow.Table.Columns)
            {
                // Returns the first column whose name matches without regard to case, in the
                // column's own casing, so "dc" resolves to "DC".
                if (string.Equals(column.ColumnName, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return column.ColumnName;
                }
            }

            // "" means not found; callers treat it as a missing column.
            return "";
        }

        /// <summary>
        /// 数据更改事件

        /// </summary>
        public static event Action<string, string> OnDataChanged;

        /// <summary>
        /// 保存RichTextBox中的行内编辑更改
        /// </summary>
        /// <param name="textBox">目标RichTextBox</param>
        public static void SaveInlineChanges(this RichTextBox textBox)
        {
            // Writes nothing itself. It only raises "save_changes", and only when the control's
            // Tag holds a DataRow; exceptions from listeners are swallowed.
            try
            {
                // 从RichTextBox的Tag获取数据行
                if (textBox.Tag is DataRow)
                {
                    // 触发保存事件，通知编辑窗口保存数据
                    OnDataChanged?.Invoke("save_changes", "");
                }
            }
            catch (Exception)
            {
                // 保存失败，静默处理
            }
        }

        /// <summary>
        /// 触发数据更改事件（供外部调用）
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="newValue">新值</param>
        public static void TriggerDataChanged(string fieldName, string newValue)
        {
            // Exceptions thrown by listeners are caught and written to the console here.
            // FinishEditing raises the event directly, without this wrapper.
            try
            {
                OnDataChanged?.Invoke(fieldName, newValue);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"触发数据更改事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 编辑信息类
        /// </summary>
        private class EditInfo
        {
            /// <summary>
            /// The field name as written in the pattern list; GetActualFieldName maps it to the
            /// column's real casing.
            /// </summary>
            public string FieldName { get; set; } = string.Empty;
            public string Value { get; set; } = string.Empty;
            /// <summary>
            /// StartIndex and EndIndex are offsets into the control's whole text, with EndIndex one
            /// past the last digit.
            /// </summary>
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
            public bool IsDualValue { get; set; }  // 标记是否为双数值
            /// <summary>
            /// Empty for single matches; for dual matches it holds the second column's name as
            /// written in the pattern list.
            /// </summary>
            public string SecondFieldName { get; set; } = string.Empty;  // 第二个字段名
            public string SecondValue { get; set; } = string.Empty;  // 第二个值
            /// <summary>
            /// Offset into the whole text; StartDualValueEditing uses it to place the second box.
            /// </summary>
            public int SecondStartIndex { get; set; }  // 第二个值的起始位置
            public int SecondEndIndex { get; set; }  // 第二个值的结束位置
            /// <summary>
            /// True when the click fell inside the second capture group, boundaries included.
            /// </summary>
            public bool FocusSecondBox { get; set; }  // 是否需要聚焦到第二个编辑框
        }
    }
}
