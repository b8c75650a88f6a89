/*
 * Adds a clickable star to the right edge of the headers of the key columns Idx, Name, MagID and
 * MagName, and uses it to freeze or unfreeze those columns. Static dictionaries keyed by grid
 * instance hold each grid's freeze flags, first-seen header texts, hovered column index and table
 * name, so one set of static handlers serves several grids. InitializeColumnFreeze loads saved
 * flags and attaches the handlers. Mouse moves track the hovered star and CellPainting draws the
 * header text and star. A star click runs ToggleColumnFreeze, which cascades the change, saves
 * every tracked grid's flags through ConfigurationManager and reports on the form's status bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 列冻结管理器
    /// </summary>
    public static class ColumnFreezeManager
    {
        // 冻结状态存储
        private static Dictionary<DataGridView, Dictionary<string, bool>> _freezeStates = new Dictionary<DataGridView, Dictionary<string, bool>>();
        
        // 原始列标题存储
        private static Dictionary<DataGridView, Dictionary<string, string>> _originalHeaders = new Dictionary<DataGridView, Dictionary<string, string>>();
        
        // 当前悬停的列索引存储
        private static Dictionary<DataGridView, int> _hoveredColumns = new Dictionary<DataGridView, int>();
        
        // 表名存储
        private static Dictionary<DataGridView, string> _tableNames = new Dictionary<DataGridView, string>();
        
        // 星星图标
        private const string STAR_ICON = "★";

        /// <summary>
        /// 初始化列冻结功能
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <param name="tableName">表名</param>
        public static void InitializeColumnFreeze(DataGridView dataGridView, string tableName)
        {
            // All state is kept per grid instance in static dictionaries; a grid is removed with
            // ClearFreezeStates when it is disposed.
            if (dataGridView == null) return;

            // Calling this again for the same grid refreshes the table name and flags from the
            // configuration. The header texts recorded on the first call are kept.
            try
            {
                // 保存表名
                _tableNames[dataGridView] = tableName;

                // 初始化冻结状态字典
                if (!_freezeStates.ContainsKey(dataGridView))
                {
                    // Existing per-grid dictionaries are reused on re-initialisation rather than
                    // replaced, so flags for columns no longer present stay in them.
                    _freezeStates[dataGridView] = new Dictionary<string, bool>();
                }

                // 初始化原始列标题字典
                if (!_originalHeaders.ContainsKey(dataGridView))
                {
                    _originalHeaders[dataGridView] = new Dictionary<string, string>();
                }

                // 从配置文件读取冻结状态
                var savedStates = ConfigurationManager.LoadColumnFreezeStates();
                
                // 为关键信息列设置冻结功能
                var keyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Idx", "Name", "MagID", "MagName" };
                
                // Only key columns get state here. Other columns keep their current Frozen value,
                // although the grid itself freezes every column left of a frozen one.
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    if (keyColumns.Contains(column.Name))
                    {
                        // 保存原始列标题
                        if (!_originalHeaders[dataGridView].ContainsKey(column.Name))
                        {
                            // Only the first header text seen is kept. The painter draws the
                            // current HeaderText, so a later Chinese header change shows too.
                            _originalHeaders[dataGridView][column.Name] = column.HeaderText;
                        }

                        // 从配置文件或默认值初始化冻结状态
                        string configKey = $"{tableName}.{column.Name}";
                        // The saved key has the form table.column, for example StdItems.Idx for
                        // the Idx column of StdItems.
                        bool isFrozen;
                        
                        // A saved value wins over the default. Without one, only Idx and MagID
                        // start frozen, matched ignoring case.
                        if (savedStates.ContainsKey(configKey))
                        {
                            isFrozen = savedStates[configKey];
                        }
                        else
                        {
                            // 默认Idx和MagID列为冻结
                            isFrozen = column.Name.Equals("Idx", StringComparison.OrdinalIgnoreCase) ||
                                      column.Name.Equals("MagID", StringComparison.OrdinalIgnoreCase);
                        }
                        
                        // The flag is stored under column.Name exactly as the grid spells it. The
                        // per-grid dictionary uses the default comparer, so later lookups must use
                        // the same spelling.
                        _freezeStates[dataGridView][column.Name] = isFrozen;
                        
                        // 设置冻结状态
                        column.Frozen = isFrozen;
                        
                        // 更新列标题显示
                        UpdateColumnHeader(dataGridView, column);
                        
                        // 设置ToolTip提示
                        column.ToolTipText = isFrozen ? "点击星星解除冻结此列" : "点击星星冻结此列（固定显示）";
                    }
                }

                // 绑定列标题鼠标事件
                dataGridView.ColumnHeaderMouseClick -= OnColumnHeaderMouseClick;
                // Removing before adding keeps repeated initialisation from attaching a handler
                // twice. For the click handler, a double attachment would toggle the star twice
                // per click and cancel itself out.
                dataGridView.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;

                // 绑定鼠标移动事件来检测悬停
                dataGridView.MouseMove -= OnMouseMove;
                dataGridView.MouseMove += OnMouseMove;

                // 绑定鼠标离开事件来清除悬停状态
                dataGridView.MouseLeave -= OnMouseLeave;
                dataGridView.MouseLeave += OnMouseLeave;

                // 绑定列标题绘制事件
                dataGridView.CellPainting -= OnCellPainting;
                dataGridView.CellPainting += OnCellPainting;

                // 控件销毁时释放它在静态字典中的状态
                dataGridView.Disposed -= OnGridDisposed;
                dataGridView.Disposed += OnGridDisposed;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 初始化列冻结功能失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 列标题鼠标点击事件处理
        /// </summary>
        private static void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            var dataGridView = sender as DataGridView;
            // A negative column index is the top-left header cell, which belongs to no column.
            if (dataGridView == null || e.ColumnIndex < 0) return;

            try
            {
                var column = dataGridView.Columns[e.ColumnIndex];
                // Every handler rebuilds the same four case-insensitive names. Click, hover and
                // paint only line up as long as these sets agree.
                var keyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Idx", "Name", "MagID", "MagName" };
                
                // 检查是否是关键列
                if (!keyColumns.Contains(column.Name)) return;

                // 检查是否点击的是星星区域（列标题右侧30像素）
                var headerBounds = dataGridView.GetCellDisplayRectangle(e.ColumnIndex, -1, true);
                
                // e.X here is relative to the header cell. With a 100-pixel-wide header, a click
                // at X 71 or beyond counts as a star click, and anything left of it counts as a
                // text click.
                if (e.X > headerBounds.Width - 30)
                {
                    // 点击的是星星图标区域，切换冻结状态
                    ToggleColumnFreeze(dataGridView, column);
                }
                else
                {
                    // 点击的是列标题文本区域，对程序化排序列执行排序
                    if (column.SortMode == DataGridViewColumnSortMode.Programmatic)
                    {
                        // If this column is already sorted ascending, the click sorts it
                        // descending. Any other state, including another column being the sorted
                        // one, sorts ascending. Programmatic columns are not sorted by the grid
                        // itself, so this call is what sorts them.
                        var direction = dataGridView.SortedColumn == column && 
                                      dataGridView.SortOrder == SortOrder.Ascending 
                            ? ListSortDirection.Descending 
                            : ListSortDirection.Ascending;
                        
                        dataGridView.Sort(column, direction);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 处理列标题点击失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 鼠标移动事件处理
        /// </summary>
        private static void OnMouseMove(object? sender, MouseEventArgs e)
        {
            var dataGridView = sender as DataGridView;
            if (dataGridView == null) return;

            try
            {
                // HitTest and MouseEventArgs use control coordinates, unlike the cell-relative X
                // of the click event, so the header's Left is subtracted below. For a header at
                // Left 150 and Width 100, mouse X 235 gives 85, which is above 80, so the star is
                // hovered.
                var hitTest = dataGridView.HitTest(e.X, e.Y);
                
                // 检查是否在列标题上
                if (hitTest.Type == DataGridViewHitTestType.ColumnHeader && hitTest.ColumnIndex >= 0)
                {
                    var column = dataGridView.Columns[hitTest.ColumnIndex];
                    var keyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Idx", "Name", "MagID", "MagName" };
                    
                    // 检查是否是关键列
                    if (keyColumns.Contains(column.Name))
                    {
                        // 计算列标题区域
                        var headerBounds = dataGridView.GetCellDisplayRectangle(hitTest.ColumnIndex, -1, true);
                        
                        // 检查鼠标是否在星星区域（右侧20像素）
                        if (e.X - headerBounds.Left > headerBounds.Width - 20)
                        {
                            // 悬停在星星区域
                            if (!_hoveredColumns.ContainsKey(dataGridView) || _hoveredColumns[dataGridView] != hitTest.ColumnIndex)
                            {
                                // When a different star is entered, the previously hovered column
                                // (if any) is repainted so that its highlight disappears. The new
                                // column is then repainted with its highlight.
                                var previousIndex = _hoveredColumns.ContainsKey(dataGridView) ? _hoveredColumns[dataGridView] : -1;
                                _hoveredColumns[dataGridView] = hitTest.ColumnIndex;
                                
                                // 清除之前悬停列的状态
                                if (previousIndex >= 0 && previousIndex != hitTest.ColumnIndex)
                                {
                                    dataGridView.InvalidateColumn(previousIndex);
                                }
                                
                                // 重绘当前列以显示悬停效果
                                dataGridView.InvalidateColumn(hitTest.ColumnIndex);
                                // The hand cursor and repaints happen only when the hovered column
                                // changes, so moving within the same star does no extra work.
                                dataGridView.Cursor = Cursors.Hand;
                            }
                        }
                        else
                        {
                            // 不在星星区域，清除悬停状态（也包括从相邻关键列的星星直接移过来的情况）
                            if (_hoveredColumns.ContainsKey(dataGridView) && _hoveredColumns[dataGridView] >= 0)
                            {
                                // The value -1 marks that no star is hovered on this grid. Each
                                // exit branch here and in OnMouseLeave sets it, repaints the old
                                // column and restores the default cursor.
                                var previousIndex = _hoveredColumns[dataGridView];
                                _hoveredColumns[dataGridView] = -1;
                                dataGridView.InvalidateColumn(previousIndex);
                                dataGridView.Cursor = Cursors.Default;
                            }
                        }
                    }
                    else
                    {
                        // 不是关键列，清除悬停状态
                        if (_hoveredColumns.ContainsKey(dataGridView) && _hoveredColumns[dataGridView] >= 0)
                        {
                            // Moving onto a non-key header ends any star hover, including one on
                            // the neighbouring key column.
                            var previousIndex = _hoveredColumns[dataGridView];
                            _hoveredColumns[dataGridView] = -1;
                            dataGridView.InvalidateColumn(previousIndex);
                            dataGridView.Cursor = Cursors.Default;
                        }
                    }
                }
                else
                {
                    // 不在列标题上，清除悬停状态
                    if (_hoveredColumns.ContainsKey(dataGridView) && _hoveredColumns[dataGridView] >= 0)
                    {
                        // Moving into cells, row headers or empty space also ends the hover.
                        var previousIndex = _hoveredColumns[dataGridView];
                        _hoveredColumns[dataGridView] = -1;
                        dataGridView.InvalidateColumn(previousIndex);
                        dataGridView.Cursor = Cursors.Default;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 处理鼠标移动失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 鼠标离开事件处理
        /// </summary>
        private static void OnMouseLeave(object? sender, EventArgs e)
        {
            var dataGridView = sender as DataGridView;
            if (dataGridView == null) return;

            try
            {
                // 清除悬停状态
                if (_hoveredColumns.ContainsKey(dataGridView) && _hoveredColumns[dataGridView] >= 0)
                {
                    // Leaving the grid entirely fires no further MouseMove, so the hover is
                    // cleared here instead.
                    var previousIndex = _hoveredColumns[dataGridView];
                    _hoveredColumns[dataGridView] = -1;
                    dataGridView.InvalidateColumn(previousIndex);
                    dataGridView.Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 处理鼠标离开失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 列标题绘制事件处理
        /// </summary>
        private static void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            var dataGridView = sender as DataGridView;
            if (dataGridView == null) return;

            // 只处理列标题
            if (e.RowIndex != -1 || e.ColumnIndex < 0) return;

            try
            {
                // Only header cells reach this point, since row index -1 marks the header row.
                // Non-key headers fall back to default painting because e.Handled stays false for
                // them.
                var column = dataGridView.Columns[e.ColumnIndex];
                var keyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Idx", "Name", "MagID", "MagName" };
                
                // 只处理关键列
                if (!keyColumns.Contains(column.Name)) return;

                // 先绘制默认的列标题背景和边框
                e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);

                // 检查是否悬停
                bool isHovered = _hoveredColumns.ContainsKey(dataGridView) && 
                               _hoveredColumns[dataGridView] == e.ColumnIndex;
                
                // 检查是否冻结
                bool isFrozen = _freezeStates.ContainsKey(dataGridView) && 
                              (_freezeStates[dataGridView].TryGetValue(column.Name, out var frozenState) && frozenState);

                // 绘制悬停效果的背景
                if (isHovered)
                {
                    // 鼠标悬停时星星区域显示淡蓝色背景
                    var starArea = new Rectangle(
                        e.CellBounds.Right - 20, 
                        e.CellBounds.Top, 
                        20, 
                        e.CellBounds.Height);
                    // The highlight covers the rightmost 20 pixels of the header cell. This is the
                    // same zone that OnMouseMove treats as the star.
                    using (var brush = new SolidBrush(Color.FromArgb(200, 220, 240)))
                    {
                        e.Graphics.FillRectangle(brush, starArea);
                    }
                }

                // 绘制列标题文本（使用原始标题，不显示星星）
                if (_originalHeaders.ContainsKey(dataGridView) && 
                    _originalHeaders[dataGridView].ContainsKey(column.Name))
                {
                    // Only columns recorded at initialisation get text drawn, and the current
                    // HeaderText is used. The text box starts 5 pixels in and ends 25 pixels
                    // before the right edge, so a 100-pixel cell gives a 75-pixel text area that
                    // stays clear of the star.
                    var originalText = column.HeaderText;
                    var textBounds = new Rectangle(
                        e.CellBounds.Left + 5, 
                        e.CellBounds.Top, 
                        e.CellBounds.Width - 25, // 减去星星区域宽度
                        e.CellBounds.Height);
                    
                    TextRenderer.DrawText(
                        e.Graphics, 
                        originalText, 
                        e.CellStyle.Font, 
                        textBounds, 
                        e.CellStyle.ForeColor, 
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                }

                // 绘制星星图标在右侧区域
                var iconBounds = new Rectangle(
                    e.CellBounds.Right - 18, 
                    e.CellBounds.Top, 
                    16, 
                    e.CellBounds.Height);
                
                // 灰色表示非冻结，橙色表示冻结
                var iconColor = isFrozen ? Color.Orange : Color.Gray;
                
                // The star sits in a 16-pixel box starting 18 pixels from the right edge. It is
                // drawn with the cell's own font after the text and highlight, so it paints over
                // them.
                TextRenderer.DrawText(
                    e.Graphics, 
                    STAR_ICON, 
                    e.CellStyle.Font, 
                    iconBounds, 
                    iconColor, 
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

                // Handled stops the grid from drawing its default content over this painting. A
                // key column without a recorded header therefore shows only its background, border
                // and star.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 绘制列标题失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 切换列冻结状态（前后依赖关系）
        /// </summary>
        private static void ToggleColumnFreeze(DataGridView dataGridView, DataGridViewColumn column)
        {
            try
            {
                // A grid that was never initialised has no flags, so a star click on it does
                // nothing.
                if (!_freezeStates.ContainsKey(dataGridView)) return;

                // 获取当前冻结状态并取反
                var currentState = (_freezeStates[dataGridView].TryGetValue(column.Name, out var frozenState) && frozenState);
                var newState = !currentState;
                
                var keyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Idx", "Name", "MagID", "MagName" };
                
                if (newState)
                {
                    // 冻结列时，自动冻结前面所有相关的关键信息列
                    var columnsToFreeze = new List<DataGridViewColumn>();
                    
                    // 找出当前列前面（DisplayIndex更小）的所有关键信息列
                    foreach (DataGridViewColumn col in dataGridView.Columns)
                    {
                        // Freezing pulls in only the unfrozen key columns to the left of the
                        // target in display order, so their stored flags and tooltips match. With
                        // Idx, Name and MagID in that order, freezing MagID also marks Idx and
                        // Name as frozen.
                        if (col.DisplayIndex < column.DisplayIndex && !col.Frozen)
                        {
                            // 只冻结关键信息列（Idx, Name, MagID, MagName）
                            if (keyColumns.Contains(col.Name))
                            {
                                columnsToFreeze.Add(col);
                            }
                        }
                    }
                    
                    // 冻结前面的关键信息列
                    foreach (var frozenColumn in columnsToFreeze)
                    {
                        frozenColumn.Frozen = true;
                        _freezeStates[dataGridView][frozenColumn.Name] = true;
                        frozenColumn.ToolTipText = "点击星星解除冻结此列";
                        
                        // 更新列标题显示
                        UpdateColumnHeader(dataGridView, frozenColumn);
                    }
                }
                else
                {
                    // 解冻列时，也解冻后面所有已冻结的列（保持一致性）
                    var columnsToUnfreeze = new List<DataGridViewColumn>();
                    
                    // 找出当前列后面（DisplayIndex更大）的所有已冻结的列
                    foreach (DataGridViewColumn col in dataGridView.Columns)
                    {
                        // Unfreezing releases every frozen column to the right of the target,
                        // whether key or not. With Idx, Name and MagID all frozen, unfreezing Name
                        // also unfreezes MagID and leaves Idx frozen.
                        if (col.DisplayIndex > column.DisplayIndex && col.Frozen)
                        {
                            columnsToUnfreeze.Add(col);
                        }
                    }
                    
                    // 解冻后面的列
                    foreach (var unfrozenColumn in columnsToUnfreeze)
                    {
                        unfrozenColumn.Frozen = false;
                        // Non-key columns have no flag entry, so only existing entries are cleared
                        // and no new entries are added.
                        if (_freezeStates[dataGridView].ContainsKey(unfrozenColumn.Name))
                        {
                            _freezeStates[dataGridView][unfrozenColumn.Name] = false;
                        }
                        unfrozenColumn.ToolTipText = "点击星星冻结此列（固定显示）";
                        
                        // 更新列标题显示
                        UpdateColumnHeader(dataGridView, unfrozenColumn);
                    }
                }

                // 更新当前列的冻结状态和显示
                column.Frozen = newState;
                // The target itself is updated last; both loops use strict comparisons on
                // DisplayIndex and so never touch it.
                _freezeStates[dataGridView][column.Name] = newState;
                column.ToolTipText = newState ? "点击星星解除冻结此列" : "点击星星冻结此列（固定显示）";

                // 更新列标题显示
                UpdateColumnHeader(dataGridView, column);

                // 保存冻结状态到配置文件
                SaveFreezeStatesToConfig();

                // 更新状态栏提示
                UpdateStatusBar(dataGridView, column, newState);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 切换列冻结状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新列标题显示
        /// </summary>
        private static void UpdateColumnHeader(DataGridView dataGridView, DataGridViewColumn column)
        {
            // This only queues a repaint through OnCellPainting. The star is drawn, not stored in
            // HeaderText, so no header text changes here.
            try
            {
                // 重绘列标题以更新星星图标显示
                dataGridView.InvalidateColumn(column.Index);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 更新列标题失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取指定DataGridView的冻结状态
        /// </summary>
        public static Dictionary<string, bool> GetFreezeStates(DataGridView dataGridView)
        {
            // Returns a copy, so a caller can change it without touching the stored flags. An
            // unknown grid yields an empty dictionary.
            if (_freezeStates.ContainsKey(dataGridView))
            {
                return new Dictionary<string, bool>(_freezeStates[dataGridView]);
            }
            return new Dictionary<string, bool>();
        }

        /// <summary>
        /// 应用冻结状态到DataGridView
        /// </summary>
        public static void ApplyFreezeStates(DataGridView dataGridView, Dictionary<string, bool> states)
        {
            if (dataGridView == null || states == null) return;

            try
            {
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    // Columns absent from states keep their current Frozen value. This method
                    // neither updates tooltips nor saves to the configuration.
                    if (states.TryGetValue(column.Name, out bool isFrozen))
                    {
                        column.Frozen = isFrozen;
                        // For a grid that was never initialised, the column still changes, but no
                        // flag is stored. Painting and saving then ignore it.
                        if (_freezeStates.ContainsKey(dataGridView))
                        {
                            _freezeStates[dataGridView][column.Name] = isFrozen;
                        }
                        UpdateColumnHeader(dataGridView, column);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 应用冻结状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 清除指定DataGridView的冻结状态
        /// </summary>
        public static void ClearFreezeStates(DataGridView dataGridView)
        {
            if (dataGridView == null) return;
            
            // Event handlers stay attached to the grid.
            _freezeStates.Remove(dataGridView);
            // After clearing, a grid that is initialised again rebuilds all of its state from the
            // configuration and its current headers.
            _hoveredColumns.Remove(dataGridView);
            _originalHeaders.Remove(dataGridView);
            _tableNames.Remove(dataGridView);
        }

        private static void OnGridDisposed(object? sender, EventArgs e)
        {
            // sender as DataGridView yields null for any other sender, and ClearFreezeStates
            // returns early on null.
            ClearFreezeStates(sender as DataGridView);
        }

        /// <summary>
        /// 保存冻结状态到配置文件
        /// </summary>
        private static void SaveFreezeStatesToConfig()
        {
            try
            {
                // Flags from all tracked grids are merged into one map keyed table.column. When
                // two grids show the same table, the grid enumerated later overwrites shared
                // entries.
                var states = new Dictionary<string, bool>();
                
                foreach (var kvp in _freezeStates)
                {
                    var dataGridView = kvp.Key;
                    var columnStates = kvp.Value;
                    
                    // 获取关联的表名
                    if (_tableNames.TryGetValue(dataGridView, out string? tableName))
                    {
                        foreach (var columnState in columnStates)
                        {
                            var configKey = $"{tableName}.{columnState.Key}";
                            states[configKey] = columnState.Value;
                        }
                    }
                }
                
                // This runs after each star toggle, once all flags for that toggle are already
                // updated.
                ConfigurationManager.SaveColumnFreezeStates(states);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 保存列冻结状态到配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新状态栏提示
        /// </summary>
        private static void UpdateStatusBar(DataGridView dataGridView, DataGridViewColumn column, bool isFrozen)
        {
            try
            {
                // 尝试找到父表单的状态栏
                var form = dataGridView.FindForm();
                if (form != null)
                {
                    // Only a StatusStrip placed directly on the form is searched. Its first item
                    // is used only when that item is a ToolStripStatusLabel; otherwise nothing is
                    // shown.
                    var statusStrip = form.Controls.OfType<StatusStrip>().FirstOrDefault();
                    if (statusStrip != null && statusStrip.Items.Count > 0)
                    {
                        var statusLabel = statusStrip.Items[0] as ToolStripStatusLabel;
                        if (statusLabel != null)
                        {
                            // 获取原始列标题
                            string columnName = column.HeaderText;
                            // The first-seen header text is preferred over the current one.
                            // Freezing Idx whose recorded header was Idx shows 已冻结列：Idx.
                            if (_originalHeaders.ContainsKey(dataGridView) && 
                                _originalHeaders[dataGridView].ContainsKey(column.Name))
                            {
                                columnName = _originalHeaders[dataGridView][column.Name];
                            }
                            
                            var statusText = isFrozen ? $"已冻结列：{columnName}" : $"已解冻列：{columnName}";
                            statusLabel.Text = statusText;
                            
                            // 强制刷新状态栏
                            statusStrip.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 更新状态栏失败: {ex.Message}");
            }
        }
    }
}
