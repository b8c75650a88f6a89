/*
 * Keeps a skill table, a text detail pane and a 15-row level-requirement grid in step. Selecting a
 * skill row reads its DataRow, renders its fields as text, fills the level grid from the NeedL#
 * and L#Train columns, and hooks the text box for inline editing. Edits coming back from inline
 * editing or the level grid are written into that DataRow and saved through
 * DatabaseCrudManager.SaveChangesToDatabase. Clicking a level-grid cell moves the skill grid's
 * current cell to the matching column of the same skill. Two flags stop reentry: _isUpdatingGrid
 * mutes level-grid edit handlers while the code fills that grid, and _isProcessingSelection mutes
 * skill-grid selection handlers while the code moves the skill grid.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 技能选择处理器 - 负责处理魔法表格选择的变化并更新编辑区
    /// </summary>
    public class MagicSelectionHandler
    {
        private DataGridView? _magicDataGridView;
        private RichTextBox? _editTextBox;
        /// <summary>
        /// Row shown in the text box and level grid; level-grid edits and inline saves write to it.
        /// Set by UpdateEditContent and not cleared by unbinding.
        /// </summary>
        private DataRow? _currentDataRow;
        private Panel? _editContainer;
        /// <summary>
        /// Lets UnbindMagicSelectionEvents do nothing unless a bind got past its argument check.
        /// </summary>
        private bool _isEventsBound = false;

        // 等级需求表格引用
        private DataGridView? _levelRequirementGrid;
        /// <summary>
        /// True only while UpdateLevelRequirementGrid writes cells, so the value-changed,
        /// validating and end-edit handlers skip those writes instead of saving them back.
        /// </summary>
        private bool _isUpdatingGrid = false;
        /// <summary>
        /// Set while OnLevelRequirementCellClick moves the skill grid's current cell; without it
        /// that move would re-render the selection and refill the level grid under the click.
        /// </summary>
        private bool _isProcessingSelection = false; // 防止选择事件循环的标志
        /// <summary>
        /// Shared by all instances and set only by Initialize, so handlers bound directly through
        /// BindMagicSelectionEvents are not unbound by a later Initialize.
        /// </summary>
        private static MagicSelectionHandler? _initializedHandler; // Initialize最近创建的处理器

        /// <summary>
        /// 初始化事件处理
        /// </summary>
        public static void Initialize(DataGridView magicDataGridView, RichTextBox editTextBox, DataGridView levelRequirementGrid)
        {
            // The handler made last is kept, so a second Initialize unbinds it, static event
            // included, before binding the new one.
            try
            {
                // 创建并初始化技能选择处理器
                _initializedHandler?.UnbindMagicSelectionEvents();
                // Assigned before binding, so even if the bind returns early this handler is the
                // one the next Initialize unbinds.
                var handler = _initializedHandler = new MagicSelectionHandler();
                // No edit container is passed; the field is stored but nothing in this class reads
                // it.
                handler.BindMagicSelectionEvents(magicDataGridView, editTextBox, null, levelRequirementGrid);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化技能选择处理器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 绑定技能选择事件
        /// </summary>
        public void BindMagicSelectionEvents(DataGridView magicDataGridView, RichTextBox editTextBox, Panel? editContainer, DataGridView? levelRequirementGrid = null)
        {
            // A null grid or text box returns before unbinding, so an earlier binding, if any,
            // stays active.
            if (magicDataGridView == null || editTextBox == null) return;

            // 先解绑已有事件
            UnbindMagicSelectionEvents();

            // Previous subscriptions were removed just above, so rebinding the same grids does not
            // run each handler twice.
            _magicDataGridView = magicDataGridView;
            _editTextBox = editTextBox;
            _editContainer = editContainer;
            _levelRequirementGrid = levelRequirementGrid;

            try
            {
                // 绑定技能表格选择事件
                _magicDataGridView.SelectionChanged += OnMagicSelectionChanged;
                // Click is bound too, so clicking the already-current row, which raises no
                // SelectionChanged, still refreshes the views.
                _magicDataGridView.CellClick += OnMagicCellClick;

                // 绑定等级需求表格事件
                if (_levelRequirementGrid != null)
                {
                    // The four level-grid handlers are bound only when a level grid is supplied;
                    // Initialize always passes one.
                    _levelRequirementGrid.CellClick += OnLevelRequirementCellClick;
                    _levelRequirementGrid.CellValueChanged += OnLevelRequirementCellValueChanged;
                    _levelRequirementGrid.CellValidating += OnLevelRequirementCellValidating;
                    _levelRequirementGrid.CellEndEdit += OnLevelRequirementCellEndEdit;
                }

                _isEventsBound = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"绑定技能选择事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 解绑技能选择事件
        /// </summary>
        public void UnbindMagicSelectionEvents()
        {
            // Returns early when nothing is bound, which also skips removing the static
            // OnDataChanged subscription.
            if (_magicDataGridView == null || !_isEventsBound) return;

            try
            {
                _magicDataGridView.SelectionChanged -= OnMagicSelectionChanged;
                _magicDataGridView.CellClick -= OnMagicCellClick;
                // 静态事件也要退订，否则旧的处理器一直被引用并继续响应编辑
                InlineEditingExtension.OnDataChanged -= OnDataChanged;

                // 解绑等级需求表格事件
                if (_levelRequirementGrid != null)
                {
                    _levelRequirementGrid.CellClick -= OnLevelRequirementCellClick;
                    _levelRequirementGrid.CellValueChanged -= OnLevelRequirementCellValueChanged;
                    _levelRequirementGrid.CellValidating -= OnLevelRequirementCellValidating;
                    _levelRequirementGrid.CellEndEdit -= OnLevelRequirementCellEndEdit;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解绑技能选择事件失败: {ex.Message}");
            }
            finally
            {
                // Cleared even if a removal threw; the level grid and current row references are
                // left as they were.
                _isEventsBound = false;
                _magicDataGridView = null;
                _editTextBox = null;
            }
        }

        /// <summary>
        /// 技能表格选择变化事件处理
        /// </summary>
        private void OnMagicSelectionChanged(object? sender, EventArgs e)
        {
            // Both this and OnMagicCellClick feed ProcessMagicSelection, so one click can render
            // the same row twice; the selection flag blocks both while the level grid drives the
            // skill grid.
            if (sender is not DataGridView dgv || dgv.CurrentRow == null || _isProcessingSelection) return;

            try
            {
                var selectedRow = dgv.CurrentRow;
                ProcessMagicSelection(selectedRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理技能选择变化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 技能表格单元格点击事件处理
        /// </summary>
        private void OnMagicCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A negative RowIndex is a header click; otherwise the clicked row is used even if it
            // differs from CurrentRow.
            if (sender is not DataGridView dgv || e.RowIndex < 0 || _isProcessingSelection) return;

            try
            {
                var selectedRow = dgv.Rows[e.RowIndex];
                ProcessMagicSelection(selectedRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理技能单元格点击失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理技能选择操作
        /// </summary>
        private void ProcessMagicSelection(DataGridViewRow? selectedRow)
        {
            // Rows without a bound item are ignored.
            if (selectedRow?.DataBoundItem == null) return;

            // The grid must be bound so that each item is a DataRowView; any other item type
            // throws on the cast and is only logged.
            try
            {
                // 获取当前选中的数据行
                var dataRow = ((DataRowView)selectedRow.DataBoundItem).Row;

                // 格式化技能详细信息
                string detailsText = FormatMagicDetails(dataRow);

                // 更新编辑区
                UpdateEditContent(detailsText, dataRow);

                // 更新等级需求表格
                UpdateLevelRequirementGrid(dataRow);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理技能选择失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 格式化技能详细信息
        /// </summary>
        private string FormatMagicDetails(DataRow dataRow)
        {
            // A null row gives the selection prompt; GetFieldValue makes any missing or null field
            // show as 0.
            if (dataRow == null) return "请选择技能以查看其详细信息。";

            try
            {
                var sb = new StringBuilder();

                // 获取关键字段值
                var magName = GetFieldValue(dataRow, "magname");                    // 技能名
                var job = GetFieldValue(dataRow, "job");                    // 职业（种族）
                var spell = GetFieldValue(dataRow, "spell");                 // 魔法消耗
                var power = GetFieldValue(dataRow, "power");                 // 基础伤害
                var maxPower = GetFieldValue(dataRow, "maxpower");           // 基础伤害上限
    
                // 基础信息显示
                sb.AppendLine($"当前技能: {magName}");                                    // 技能名
                sb.AppendLine($"_____________________");
                sb.AppendLine($"职业要求: {GetJobName(job)}");                             // 职业
                sb.AppendLine($"魔法消耗: {spell}");                                      // 魔法消耗
                sb.AppendLine($"伤害范围: {power} - {maxPower}");                         // 伤害范围
                
                // 升级相关信息
                var defSpell = GetFieldValue(dataRow, "defspell");                  // 升级魔法值
                var defPower = GetFieldValue(dataRow, "defpower");                  // 升级伤害
                var defMaxPower = GetFieldValue(dataRow, "defmaxpower");            // 升级伤害上限
                
                sb.AppendLine($"升级魔法值: {defSpell}");
                sb.AppendLine($"升级伤害：{defPower} - {defMaxPower}");

                // 显示扩展信息字段（如果存在）
                if (dataRow.Table.Columns.Contains("CanUpgrade") || dataRow.Table.Columns.Contains("canupgrade"))
                {
                    // The three upgrade lines appear only when a CanUpgrade column exists; only
                    // the exact text "1" reads as yes, so "0", "true" or a missing value read as
                    // no.
                    var canUpgrade = GetFieldValue(dataRow, "canupgrade");
                    var maxUpgradeLv = GetFieldValue(dataRow, "maxupgradelv");
                    var maxTrainLv = GetFieldValue(dataRow, "maxtrainlv");

                    sb.AppendLine($"是否可升级: {(canUpgrade == "1" ? "是" : "否")}");
                    sb.AppendLine($"升级上限: {maxUpgradeLv}");
                    sb.AppendLine($"可修改等级: {maxTrainLv}");
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"格式化技能详细信息失败: {ex.Message}");
                // On error a fixed failure text is returned, and callers put it in the box like
                // normal details.
                return "获取技能信息失败";
            }
        }

        /// <summary>
        /// 获取职业显示名称
        /// </summary>
        private string GetJobName(string jobValue)
        {
            // Codes 0 to 3 map to warrior, mage, Taoist and common; any other value is shown after
            // a prefix, e.g. "5" becomes 职业5. A missing job comes in as "0" and reads as warrior.
            return jobValue switch
            {
                "0" => "战士",
                "1" => "法师",
                "2" => "道士",
                "3" => "通用",
                _ => $"职业{jobValue}"
            };
        }

        /// <summary>
        /// 安全获取字段值（支持大小写不敏感）
        /// </summary>
        private string GetFieldValue(DataRow dataRow, string fieldName)
        {
            try
            {
                // Column names are compared ignoring case, so "magname" finds a MagName column;
                // the first match wins.
                if (dataRow?.Table?.Columns != null)
                {
                    // 大小写不敏感查找字段名
                    foreach (DataColumn column in dataRow.Table.Columns)
                    {
                        if (string.Equals(column.ColumnName, fieldName, StringComparison.OrdinalIgnoreCase))
                        {
                            var value = dataRow[column.ColumnName];
                            // A null or DBNull value breaks out to the same "0" as a missing
                            // column, so callers cannot tell empty, absent and zero apart.
                            if (value == null || value == DBNull.Value)
                            {
                                break;
                            }
                            return value.ToString() ?? "";
                        }
                    }
                }

                return "0";
            }
            catch
            {
                // Any exception, such as reading a deleted row, also yields "0".
                return "0";
            }
        }

        /// <summary>
        /// 更新编辑区内容
        /// </summary>
        private void UpdateEditContent(string content, DataRow? dataRow = null)
        {
            if (_editTextBox == null) return;

            try
            {
                // 保存当前数据行引用，用于保存修改
                _currentDataRow = dataRow;
                
                // _currentDataRow is stored before the text changes, so inline saves and
                // level-grid handlers target this row even if updating the text box then fails.
                if (string.IsNullOrEmpty(content))
                {
                    _editTextBox.Text = "请选择技能以查看其详细信息。";
                    // 清除数据行引用
                    _editTextBox.UpdateDataRow(null);
                }
                else
                {
                    _editTextBox.Text = content;
                    
                    // 更新编辑区数据行引用，支持直接编辑
                    if (dataRow != null)
                    {
                        _editTextBox.EnableInlineEditing(dataRow);
                        
                        // 绑定新的数据处理事件
                        InlineEditingExtension.OnDataChanged -= OnDataChanged;
                        // Removing before adding keeps exactly one subscription of this handler to
                        // the static event, however many selections occur;
                        // UnbindMagicSelectionEvents removes it again.
                        InlineEditingExtension.OnDataChanged += OnDataChanged;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新编辑区内容失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 数据变更事件处理
        /// </summary>
        private void OnDataChanged(string fieldName, string newValue)
        {
            try
            {
                // refresh_display is a sentinel, not a field: it re-renders the row held in the
                // text box's Tag, which may differ from _currentDataRow, and saves nothing.
                if (fieldName == "refresh_display" && _editTextBox != null)
                {
                    // 这是技能等级配置的刷新显示请求
                    var dataRow = _editTextBox.Tag as DataRow;
                    if (dataRow != null)
                    {
                        // 刷新编辑区显示
                        string detailsText = FormatMagicDetails(dataRow);
                        _editTextBox.Text = detailsText;
                    }
                }
                else if (fieldName != "refresh_display" && _currentDataRow != null)
                {
                    Console.WriteLine($"[编辑区保存] 准备保存字段 '{fieldName}' 的修改");
                    
                    // Without a bound skill grid nothing is saved; the field name is only logged.
                    var activeDgv = _magicDataGridView;
                    if (activeDgv != null)
                    {
                        // 确保技能数据行的修改状态被正确设置
                        if (_currentDataRow.RowState == DataRowState.Unchanged)
                        {
                            // Only an Unchanged row is forced to Modified so the save sees it;
                            // Added or already Modified rows keep their state, since SetModified
                            // is valid only on Unchanged rows.
                            _currentDataRow.SetModified();
                        }
                        
                        // 调用DatabaseCrudManager的保存方法
                        DatabaseCrudManager.SaveChangesToDatabase(activeDgv, "技能数据库");
                        Console.WriteLine($"[编辑区保存] 字段 '{fieldName}' 保存完成");
                        
                        // 刷新编辑区显示，确保技能名等字段的更改立即显示
                        if (_editTextBox != null && _currentDataRow != null)
                        {
                            // Re-rendered after the save so that a changed skill name shows at
                            // once.
                            string detailsText = FormatMagicDetails(_currentDataRow);
                            _editTextBox.Text = detailsText;
                            Console.WriteLine($"[编辑区保存] 编辑区显示已刷新");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 处理数据更改失败: {ex.Message}");
            }
        }

        #region 等级需求表格相关方法

        /// <summary>
        /// 更新等级需求表格
        /// </summary>
        private void UpdateLevelRequirementGrid(DataRow dataRow)
        {
            if (_levelRequirementGrid == null || dataRow == null) return;

            try
            {
                // Cleared in finally, so an exception partway through cannot leave the level-grid
                // handlers muted.
                _isUpdatingGrid = true;

                // 遍历15个等级
                for (int level = 1; level <= 15; level++)
                {
                    // The grid must already hold its rows; levels beyond its row count are
                    // skipped, e.g. a 10-row grid shows levels 1 to 10 only.
                    if (level - 1 < _levelRequirementGrid.Rows.Count)
                    {
                        // Columns named Level, RequiredLevel and RequiredExp must exist; a missing
                        // name throws, stops the fill and is logged.
                        var row = _levelRequirementGrid.Rows[level - 1];

                        // 设置等级（不可编辑）
                        row.Cells["Level"].Value = $"{level}级";

                        // 获取需求等级值
                        var needLevelField = $"NeedL{level}";
                        // Example: level 3 fills row index 2 from NeedL3 and L3Train; a missing
                        // column shows 0 rather than a blank.
                        var requiredLevel = GetFieldValue(dataRow, needLevelField);
                        row.Cells["RequiredLevel"].Value = requiredLevel;

                        // 获取所需经验值
                        var trainField = $"L{level}Train";
                        var requiredExp = GetFieldValue(dataRow, trainField);
                        row.Cells["RequiredExp"].Value = requiredExp;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新等级需求表格失败: {ex.Message}");
            }
            finally
            {
                _isUpdatingGrid = false;
            }
        }

        /// <summary>
        /// 保存等级需求表格数据到数据行
        /// </summary>
        private void SaveLevelRequirementGridData(DataRow dataRow)
        {
            if (_levelRequirementGrid == null || dataRow == null) return;

            try
            {
                // Writes all 15 rows back, not only the edited cell, so every NeedL# and L#Train
                // column present takes the grid's current text.
                for (int level = 1; level <= 15; level++)
                {
                    if (level - 1 < _levelRequirementGrid.Rows.Count)
                    {
                        var row = _levelRequirementGrid.Rows[level - 1];

                        // 保存需求等级值
                        var requiredLevelValue = row.Cells["RequiredLevel"].Value?.ToString() ?? "0";
                        var needLevelField = $"NeedL{level}";
                        if (dataRow.Table.Columns.Contains(needLevelField))
                        {
                            // Blank cells are stored as "0". The text goes into the column as-is,
                            // and a value the column type cannot take throws and is logged,
                            // leaving earlier levels already written.
                            dataRow[needLevelField] = string.IsNullOrEmpty(requiredLevelValue) ? "0" : requiredLevelValue;
                        }

                        // 保存所需经验值
                        var requiredExpValue = row.Cells["RequiredExp"].Value?.ToString() ?? "0";
                        var trainField = $"L{level}Train";
                        if (dataRow.Table.Columns.Contains(trainField))
                        {
                            dataRow[trainField] = string.IsNullOrEmpty(requiredExpValue) ? "0" : requiredExpValue;
                        }
                    }
                }

                // 确保数据行状态被设置为已修改
                if (dataRow.RowState == DataRowState.Unchanged)
                {
                    // Unchanged rows are marked Modified so a later save includes them.
                    dataRow.SetModified();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"保存等级需求表格数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 等级需求表格单元格点击事件 - 实现技能表联动
        /// </summary>
        private void OnLevelRequirementCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Also blocked by the selection flag, so a click arriving while the skill grid is
            // being moved is ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _currentDataRow == null || _isProcessingSelection) return;

            try
            {
                // Set before touching the skill grid, whose CurrentCell change raises its
                // selection events; finally clears it.
                _isProcessingSelection = true; // 设置处理标志

                // Zero-based row index: row 0 is level 1, row 14 is level 15.
                var targetLevel = e.RowIndex; // 行索引对应等级(0-14 -> 1-15级)
                var currentMagId = GetFieldValue(_currentDataRow, "MagID");
                var currentMagName = GetFieldValue(_currentDataRow, "MagName");
                // Mapping uses the column's Name: RequiredExp goes to L#Train, while RequiredLevel
                // and any other column, such as Level, go to NeedL#; e.g. row 4 in RequiredExp
                // targets L5Train.
                var clickedColumnName = (sender as DataGridView)?.Columns[e.ColumnIndex]?.Name;

                // 调试输出：被点击单元格的信息
                Console.WriteLine($"[联动调试] 等级需求表格点击 - 等级:{targetLevel + 1}级, 列:{clickedColumnName}({e.ColumnIndex})");
                Console.WriteLine($"[联动调试] 当前技能 - ID:{currentMagId}, 名称:{currentMagName}");

                // 技能表的列名应该与等级需求表的列名完全一致
                string? targetColumnName = null;

                // 根据被点击的列确定目标技能列名
                if (clickedColumnName == "RequiredLevel")
                {
                    // 等级需求列 -> 技能表的NeedL列
                    targetColumnName = $"NeedL{targetLevel + 1}";
                }
                else if (clickedColumnName == "RequiredExp")
                {
                    // 所需经验列 -> 技能表的L#Train列
                    targetColumnName = $"L{targetLevel + 1}Train";
                }
                else
                {
                    // 默认使用等级需求列
                    targetColumnName = $"NeedL{targetLevel + 1}";
                }

                // 联动技能表格到对应技能和列
                if (_magicDataGridView != null && !string.IsNullOrEmpty(currentMagId))
                {
                    // 精确匹配技能ID和列名
                    for (int rowIndex = 0; rowIndex < _magicDataGridView.Rows.Count; rowIndex++)
                    {
                        // Skill rows are scanned from the top for the first whose MagID text
                        // equals the current one; a missing ID is searched for as "0", since
                        // GetFieldValue returns that instead of an empty string.
                        var magicRow = _magicDataGridView.Rows[rowIndex];
                        if (magicRow.DataBoundItem != null)
                        {
                            var magicDataRow = ((DataRowView)magicRow.DataBoundItem).Row;
                            var magicId = GetFieldValue(magicDataRow, "MagID");
                            
                            // 匹配相同的技能ID
                            if (magicId == currentMagId)
                            {
                                // 在技能表中查找匹配的列名
                                int targetDataGridColumnIndex = -1;
                                // Skill-grid columns are matched by Name ignoring case, so the
                                // grid column names must match the data column names.
                                for (int colIndex = 0; colIndex < _magicDataGridView.Columns.Count; colIndex++)
                                {
                                    var column = _magicDataGridView.Columns[colIndex];
                                    if (string.Equals(column.Name, targetColumnName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        targetDataGridColumnIndex = colIndex;
                                        break;
                                    }
                                }
                                
                                if (targetDataGridColumnIndex >= 0)
                                {
                                    // 先清除所有行的选中状态和背景色
                                    _magicDataGridView.ClearSelection();
                                    
                                    // 清除所有行的默认背景色（不只是当前选中行）
                                    ClearAllRowBackgrounds(_magicDataGridView);
                                    
                                    // 设置新的选中单元格
                                    _magicDataGridView.CurrentCell = _magicDataGridView.Rows[rowIndex].Cells[targetDataGridColumnIndex];
                                    _magicDataGridView.Rows[rowIndex].Cells[targetDataGridColumnIndex].Selected = true;
                                    
                                    // 滚动到可见区域
                                    _magicDataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, rowIndex - 2);
                                    // Both scroll positions keep two rows or columns of context
                                    // before the target: row 10 scrolls to first row 8, and column
                                    // 1 clamps to 0.
                                    _magicDataGridView.FirstDisplayedScrollingColumnIndex = Math.Max(0, targetDataGridColumnIndex - 2);
                                    
                                    Console.WriteLine($"[联动调试] 已选中第{rowIndex}行第{targetDataGridColumnIndex}列 ({targetColumnName})，已清除整行背景");
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine($"[联动调试] 未找到列{targetColumnName}");
                                    // The scan stops at the first matching ID whether or not the
                                    // column was found.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理等级需求表格点击失败: {ex.Message}");
            }
            finally
            {
                _isProcessingSelection = false; // 清除处理标志
            }
        }

        /// <summary>
        /// 等级需求表格值变化事件
        /// </summary>
        private void OnLevelRequirementCellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Skips writes made by UpdateLevelRequirementGrid; a user edit rewrites all level
            // fields into the row but does not save to the database.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _currentDataRow == null || _isUpdatingGrid) return;

            try
            {
                // 保存更改到数据行
                SaveLevelRequirementGridData(_currentDataRow);

                // 更新编辑区显示
                string detailsText = FormatMagicDetails(_currentDataRow);
                if (_editTextBox != null)
                {
                    _editTextBox.Text = detailsText;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理等级需求表格值变化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 等级需求表格单元格编辑结束事件 - 立即保存到数据表
        /// </summary>
        private void OnLevelRequirementCellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // Same row write as the value-changed handler, followed by a database save through the
            // skill grid.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _currentDataRow == null || _isUpdatingGrid) return;

            try
            {
                // 立即保存更改到数据行
                SaveLevelRequirementGridData(_currentDataRow);

                // 立即保存到数据库
                if (_magicDataGridView != null)
                {
                    DatabaseCrudManager.SaveChangesToDatabase(_magicDataGridView, "技能数据库");
                }

                // 更新编辑区显示
                string detailsText = FormatMagicDetails(_currentDataRow);
                if (_editTextBox != null)
                {
                    _editTextBox.Text = detailsText;
                }
            }
            catch (Exception ex)
            {
                // 保存失败时告知用户（数据库保存本身的失败由 SaveChangesToDatabase 提示）
                MessageBox.Show($"保存等级需求失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 等级需求表格输入验证事件
        /// </summary>
        private void OnLevelRequirementCellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            // Runs whenever a cell is left, but only the two numeric columns are checked.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _isUpdatingGrid) return;

            try
            {
                var columnName = (sender as DataGridView)?.Columns[e.ColumnIndex]?.Name;

                // 如果是数值列，验证输入
                if (columnName == "RequiredLevel" || columnName == "RequiredExp")
                {
                    // Checks the typed text; a blank value passes, and
                    // SaveLevelRequirementGridData later stores it as "0".
                    var newValue = e.FormattedValue?.ToString() ?? "";

                    // 允许空值（会被设置为默认值0）
                    if (string.IsNullOrWhiteSpace(newValue))
                    {
                        return;
                    }

                    // 验证是否为非负整数
                    if (!int.TryParse(newValue, out int intValue) || intValue < 0)
                    {
                        // Cancel keeps focus in the cell until it holds a non-negative int: "12"
                        // passes, while "-3", "3.5", "abc" and anything above int.MaxValue are
                        // rejected.
                        e.Cancel = true;
                        MessageBox.Show("请输入有效的非负整数值", "输入验证", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"验证等级需求表格输入失败: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// 清除DataGridView中所有行的背景色
        /// </summary>
        private static void ClearAllRowBackgrounds(DataGridView dataGridView)
        {
            try
            {
                // The new-row placeholder is skipped; Color.Empty makes each row inherit the grid
                // and column styles again, dropping any row-level highlight.
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        // 重置行的背景色到默认状态
                        row.DefaultCellStyle.BackColor = Color.Empty;
                        row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清除行背景失败: {ex.Message}");
            }
        }
    }
}
