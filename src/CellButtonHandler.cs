/*
 * Shows one "..." button over a chosen grid cell. Clicking it opens NeedConditionEditorForm with
 * the row's need and needlevel values, writes back whatever changed, and saves the table through
 * DatabaseCrudManager. All state is static, so only one button exists at a time across every bound
 * grid, together with the grid, row and column it belongs to. BindCellButtonEvents attaches grid
 * events that remove the button once its cell, layout or focus changes. ShowCellButton creates the
 * button, and HideCellButton disposes it and resets the shared state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;

namespace AldaLia
{
    /// <summary>
    /// 单元格按钮处理器：用于在特定单元格显示"..."按钮并打开条件编辑器
    /// </summary>
    public class CellButtonHandler
    {
        /// <summary>
        /// The single live button, or null; ShowCellButton replaces it and HideCellButton disposes
        /// it and sets it back to null.
        /// </summary>
        private static Button _cellButton = null;
        private static DataGridView _currentDataGridView = null;
        private static int _currentRowIndex = -1;
        private static int _currentColumnIndex = -1;
        /// <summary>
        /// Set while the pointer is over the button, so grid events raised at that time do not
        /// remove the button before its Click handler runs.
        /// </summary>
        private static bool _isButtonActive = false;  // 标志按钮是否正在被点击或显示

        /// <summary>
        /// 绑定DataGridView事件
        /// </summary>
        public static void BindCellButtonEvents(DataGridView dataGridView)
        {
            // A null grid is ignored. Calling this twice on the same grid subscribes every handler
            // twice.
            if (dataGridView == null) return;
            
            try
            {
                // 绑定单元格编辑结束事件
                dataGridView.CellEndEdit += OnCellEndEdit;
                
                // 绑定DataGridView滚动事件（当用户滚动时隐藏按钮）
                dataGridView.Scroll += OnDataGridViewScroll;
                
                // 绑定DataGridView大小改变事件
                dataGridView.Resize += OnDataGridViewResize;

                // 绑定当前单元格改变事件（当用户切换单元格时隐藏按钮）
                dataGridView.CurrentCellChanged += OnCurrentCellChanged;
                
                // 绑定鼠标点击事件（隐藏当前按钮）
                dataGridView.CellClick += OnCellClick;
                
                // 绑定鼠标离开DataGridView事件
                dataGridView.Leave += OnDataGridViewLeave;

                Console.WriteLine("[CellButtonHandler] 单元格按钮事件绑定完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 绑定单元格按钮事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查是否为Need或NeedLevel字段
        /// </summary>
        public static bool IsNeedOrNeedLevelField(string columnName)
        {
            if (string.IsNullOrEmpty(columnName)) return false;
            
            // Uses a culture-sensitive lower-casing. "NeedLevel" and "NEED" return true;
            // "Need_Level" and null return false.
            string lowerColumnName = columnName.ToLower();
            return lowerColumnName == "need" || lowerColumnName == "needlevel";
        }

        /// <summary>
        /// 在指定单元格显示按钮
        /// </summary>
        public static void ShowCellButton(DataGridView dataGridView, int rowIndex, int columnIndex)
        {
            // Header indices (-1) and a null grid are rejected before any existing button is
            // touched.
            if (dataGridView == null || rowIndex < 0 || columnIndex < 0) return;

            try
            {
                // 先隐藏之前的按钮
                HideCellButton();

                // 获取单元格的显示矩形（相对于DataGridView的坐标）
                System.Drawing.Rectangle cellRect = dataGridView.GetCellDisplayRectangle(columnIndex, rowIndex, false);
                
                // GetCellDisplayRectangle gives an empty rectangle for a cell that is scrolled out
                // of view; no button is created then, and the earlier one has already been
                // removed.
                if (cellRect.Width <= 0 || cellRect.Height <= 0) return;

                // 创建新的"..."按钮
                _cellButton = new Button
                {
                    Text = "...",
                    Width = 30,
                    Height = cellRect.Height - 4,
                    Left = cellRect.Left + 2,
                    Top = cellRect.Top + 2,
                    TabStop = false,  // 不可接收焦点，防止按钮获得焦点后点击导致前序按钮消失
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(230, 230, 230),  // 浅灰色，区别于其他按钮
                    ForeColor = Color.Black,
                    Cursor = Cursors.Hand,
                    Font = new System.Drawing.Font("Arial", 8, FontStyle.Bold)
                };

                // The button is a fixed 30 px wide and inset 2 px from the cell's top-left corner.
                // For example, a cell at (100, 40) that is 22 px high gives a button at (102, 42)
                // that is 18 px high.
                _cellButton.FlatAppearance.BorderSize = 1;
                _cellButton.FlatAppearance.BorderColor = Color.Gray;
                _cellButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 200, 200);
                _cellButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(180, 180, 180);

                // 按钮销毁时释放它自己的字体
                _cellButton.Disposed += (s, e) => ((Control)s).Font.Dispose();

                // 添加按钮点击事件处理器
                _cellButton.Click += OnCellButtonClick;
                
                // 为按钮添加鼠标进入/离开事件来标记按钮是否正在使用
                _cellButton.MouseEnter += (s, e) => { _isButtonActive = true; };
                // Neither lambda is detached in HideCellButton; they go with the button when it is
                // disposed.
                _cellButton.MouseLeave += (s, e) => { _isButtonActive = false; };

                // 将按钮添加到DataGridView的Controls中
                dataGridView.Controls.Add(_cellButton);
                // Brings the button above the grid's editing control and other child controls so
                // it can be seen and clicked.
                _cellButton.BringToFront();

                // 保存当前按钮的状态
                _currentDataGridView = dataGridView;
                // State is stored only after the button has been added successfully, so a failure
                // above leaves the fields reset by the earlier HideCellButton call.
                _currentRowIndex = rowIndex;
                _currentColumnIndex = columnIndex;
                _isButtonActive = false;  // 重置激活标志

                Console.WriteLine($"[CellButtonHandler] 在单元格 [{rowIndex}, {columnIndex}] 创建按钮");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 显示单元格按钮失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 隐藏单元格按钮
        /// </summary>
        public static void HideCellButton()
        {
            // Always resets the shared fields, even when no button exists, so callers can treat a
            // call as "nothing is shown now".
            try
            {
                if (_cellButton != null && !_cellButton.IsDisposed)
                {
                    // 先移除事件处理器
                    _cellButton.Click -= OnCellButtonClick;

                    // 从DataGridView中移除按钮
                    if (_cellButton.Parent != null)
                    {
                        _cellButton.Parent.Controls.Remove(_cellButton);
                    }

                    // The Disposed handler attached in ShowCellButton also disposes the button's
                    // own Font at this point.
                    _cellButton.Dispose();
                    _cellButton = null;
                }

                _currentDataGridView = null;
                _currentRowIndex = -1;
                _currentColumnIndex = -1;
                _isButtonActive = false;  // 重置激活标志
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 隐藏单元格按钮失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 按钮点击事件：直接打开条件编辑器
        /// </summary>
        private static void OnCellButtonClick(object sender, EventArgs e)
        {
            try
            {
                // Returns when HideCellButton has already cleared the state, for example after the
                // grid lost focus.
                if (_currentDataGridView == null || _currentRowIndex < 0 || _currentColumnIndex < 0)
                    return;

                // Both Need and NeedLevel are always edited together, whichever of the two cells
                // was clicked.
                // 获取Need和NeedLevel相关信息
                var needIndex = -1;
                // An index stays -1 when the grid has no matching column. That column is then
                // passed to the editor as "" and is never written back.
                var needLevelIndex = -1;
                var needValue = "";
                var needLevelValue = "";

                // 查找Need和NeedLevel字段的索引
                for (int i = 0; i < _currentDataGridView.Columns.Count; i++)
                {
                    if (_currentDataGridView.Columns[i].Name.Equals("need", StringComparison.OrdinalIgnoreCase))
                    {
                        needIndex = i;
                        // Column names are matched ignoring case, and a null cell value becomes
                        // "". If two columns share a name, the later one wins.
                        needValue = _currentDataGridView[i, _currentRowIndex].Value?.ToString() ?? "";
                    }
                    else if (_currentDataGridView.Columns[i].Name.Equals("needlevel", StringComparison.OrdinalIgnoreCase))
                    {
                        needLevelIndex = i;
                        needLevelValue = _currentDataGridView[i, _currentRowIndex].Value?.ToString() ?? "";
                    }
                }

                // 打开Need & NeedLevel条件编辑器
                try
                {
                    // The editor is shown modally, owned by the grid's form. The using block
                    // disposes it on every path.
                    using (var editor = new NeedConditionEditorForm(needValue, needLevelValue))
                    {
                        Console.WriteLine($"[CellButtonHandler] Need条件编辑器创建成功，准备显示...");
                        var ownerForm = _currentDataGridView.FindForm();
                        var result = editor.ShowDialog(ownerForm);
                        Console.WriteLine($"[CellButtonHandler] 对话框返回结果: {result}");
                        
                        // The values are applied only when both the dialog result is OK and the
                        // editor reports Confirmed.
                        if (result == System.Windows.Forms.DialogResult.OK && editor.Confirmed)
                        {
                            // 使用编辑器的值（确保转换为[=组合输入]格式）
                            string newNeedValue = editor.NeedValue;
                            string newNeedLevelValue = editor.NeedLevelValue;

                            // 只有在值真的发生变化时才提交
                            bool needChanged = needIndex >= 0 && needValue != newNeedValue;
                            // Compares against the strings read before the dialog opened. If
                            // neither value changed, nothing is committed or saved.
                            bool needLevelChanged = needLevelIndex >= 0 && needLevelValue != newNeedLevelValue;

                            if (needChanged || needLevelChanged)
                            {
                                // 设置新值
                                if (needChanged && needIndex >= 0)
                                {
                                    _currentDataGridView[needIndex, _currentRowIndex].Value = newNeedValue;
                                }
                                
                                if (needLevelChanged && needLevelIndex >= 0)
                                {
                                    _currentDataGridView[needLevelIndex, _currentRowIndex].Value = newNeedLevelValue;
                                }

                                // 提交编辑的值到DataGridView
                                _currentDataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
                                // 结束数据行的编辑，让新值进入 DataTable（Mono 的表格设值后数据行仍处于编辑中）
                                _currentDataGridView.BindingContext[_currentDataGridView.DataSource].EndCurrentEdit();

                                // 保存更改到数据库
                                string tableName = GetTableNameFromDataGridView(_currentDataGridView);
                                // A DataTable source whose TableName is empty, or a grid with no
                                // DataTable source and no Tag, skips the save. The new values
                                // still stay in the grid.
                                if (!string.IsNullOrEmpty(tableName))
                                {
                                    DatabaseCrudManager.SaveChangesToDatabase(_currentDataGridView, tableName);
                                }
                            }
                        }
                    }
                }
                catch (Exception dialogEx)
                {
                    // Any exception inside the using block ends here, whether it came from opening
                    // the dialog, writing the values back, committing or saving.
                    MessageBox.Show($"无法打开Need & NeedLevel条件编辑器:\n{dialogEx.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // 隐藏按钮
                HideCellButton();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 按钮点击处理失败: {ex.Message}");
                // Both this path and the normal path leave the button hidden only if
                // HideCellButton was reached; here it was not.
                MessageBox.Show($"按钮点击处理失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 从DataGridView获取表名
        /// </summary>
        private static string GetTableNameFromDataGridView(DataGridView dataGridView)
        {
            // The bound DataTable's name is preferred over the Tag text.
            try
            {
                // 优先判断DataSource为DataTable的情况
                if (dataGridView?.DataSource is DataTable dt)
                {
                    return dt.TableName;
                }
                // 其次尝试从Tag中获取表名（如果有的话）
                if (dataGridView?.Tag != null)
                {
                    return dataGridView.Tag.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 获取表名失败: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 单元格编辑结束时隐藏按钮
        /// </summary>
        private static void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // These layout and focus handlers hide the button because its coordinates were fixed
            // when it was created and would no longer match the cell.
            HideCellButton();
        }

        /// <summary>
        /// DataGridView滚动时隐藏按钮
        /// </summary>
        private static void OnDataGridViewScroll(object sender, ScrollEventArgs e)
        {
            HideCellButton();
        }

        /// <summary>
        /// DataGridView大小改变时隐藏按钮
        /// </summary>
        private static void OnDataGridViewResize(object sender, EventArgs e)
        {
            HideCellButton();
        }

        /// <summary>
        /// 当前单元格改变时隐藏按钮
        /// </summary>
        private static void OnCurrentCellChanged(object sender, EventArgs e)
        {
            // 如果按钮正在被激活（被点击或鼠标在按钮上），不要隐藏
            if (_isButtonActive) return;

            // 当用户切换到其他单元格时，隐藏当前按钮
            HideCellButton();
        }

        /// <summary>
        /// DataGridView获得点击事件
        /// </summary>
        private static void OnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // 如果是标题单元格被点击，不做处理
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            // 如果按钮正在被激活（被点击或鼠标在按钮上），不要隐藏
            if (_isButtonActive) return;

            // 如果点击的不是当前活动单元格，隐藏按钮
            if (_currentRowIndex != e.RowIndex || _currentColumnIndex != e.ColumnIndex)
            {
                // A click on the cell that owns the button keeps it; a click on any other data
                // cell removes it.
                HideCellButton();
            }
        }

        /// <summary>
        /// DataGridView失去焦点时隐藏按钮
        /// </summary>
        private static void OnDataGridViewLeave(object sender, EventArgs e)
        {
            // Hides the button whatever the value of _isButtonActive.
            HideCellButton();
        }

        /// <summary>
        /// 强制刷新按钮位置（当布局变化时调用）
        /// </summary>
        public static void UpdateButtonPosition()
        {
            // Public entry point for callers that change layout. It does nothing when no button is
            // shown.
            try
            {
                if (_cellButton == null || _cellButton.IsDisposed || 
                    _currentDataGridView == null || _currentRowIndex < 0 || _currentColumnIndex < 0)
                    return;

                // 重新计算单元格位置
                System.Drawing.Rectangle cellRect = _currentDataGridView.GetCellDisplayRectangle(_currentColumnIndex, _currentRowIndex, false);
                
                // An empty rectangle means the cell is no longer displayed, so the button is
                // removed instead of being moved.
                if (cellRect.Width <= 0 || cellRect.Height <= 0)
                {
                    // 单元格不再可见，隐藏按钮
                    HideCellButton();
                    return;
                }

                // 更新按钮位置
                _cellButton.Left = cellRect.Left + 1;
                _cellButton.Top = cellRect.Top + 1;
                // The button is repositioned 1 px inset and 2 px shorter than the cell, and its
                // width stays 30.
                _cellButton.Height = cellRect.Height - 2;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CellButtonHandler] 更新按钮位置失败: {ex.Message}");
            }
        }
    }
}
