/*
 * Turns a user's pick of a row in a monster grid into an update of the form's MonsterDropPanel. A
 * left click (press and release within 5 pixels on a data cell) or a SelectionChanged event runs
 * ProcessMonsterSelection. That method picks the row, checks that the grid looks like monster data
 * and that the monster tab's panel is visible, and reads the name column. The name then passes a
 * 50 ms throttle whose trailing timer replays the last skipped name. The update itself depends on
 * which main tab and which inner tab are active. The throttle fields are shared by every path, so
 * call BindMonsterSelectionEvent first, UnbindMonsterSelectionEvent to stop reacting, and Dispose
 * to release the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 怪物选择事件处理器
    /// 当选中MonsterData表中某行数据时，导航到怪物标签页并更新爆率面板
    /// </summary>
    public class MonsterSelectionHandler
    {
        /// <summary>
        /// Root for every recursive TabControl search and the source of the drop panel. The
        /// constructor rejects null, so later code dereferences it without checks.
        /// </summary>
        private readonly Form1 _parentForm;
        /// <summary>
        /// Not readonly because InitializeMonsterDropPanel can fill it later. It can still be null,
        /// so the methods that use it test it first. The 爆率 branch of
        /// ProcessMonsterSelectionImmediate can only be reached after GetCurrentActiveInternalTab
        /// has already found it non-null.
        /// </summary>
        private MonsterDropPanel _monsterDropPanel;
        /// <summary>
        /// Guards only OnMonsterSelectionChanged. A SelectionChanged raised while that handler is
        /// still running, for example while DoEvents pumps messages during a tab switch, is ignored
        /// instead of re-entering.
        /// </summary>
        private bool _isProcessing = false; // 防止重复触发
        /// <summary>
        /// Null unless a left press on the grid was recorded. MouseUp treats a release as a click
        /// only while this is set, and then clears it.
        /// </summary>
        private Point? _mouseDownPoint = null; // 记录鼠标按下的位置
        /// <summary>
        /// Throttle window used by ProcessMonsterSelectionWithDebounce. It is also reused as the
        /// Thread.Sleep length after a tab switch.
        /// </summary>
        private const int MIN_INTERVAL_MS = 50; // 最小间隔：50毫秒
        /// <summary>
        /// Name of the last selection that actually executed. It starts empty, and empty names are
        /// filtered out before the throttle, so the first real name always differs from it.
        /// </summary>
        private string _lastSelectedMonster = string.Empty; // 最后选中的怪物名称
        /// <summary>
        /// MinValue means nothing has executed yet, which lets the very first selection run at
        /// once.
        /// </summary>
        private DateTime _lastDebounceCallTime = DateTime.MinValue; // 防抖函数的最后调用时间
        /// <summary>
        /// Created on the first throttled selection and reused afterwards. A Windows Forms timer
        /// raises Tick on the UI thread, so its handler shares these fields with the grid events
        /// without locking.
        /// </summary>
        private System.Windows.Forms.Timer _trailingTimer; // 间隔内跳过的选择在间隔结束后补执行
        /// <summary>
        /// Overwritten by every throttled selection, so only the latest one inside a window is
        /// replayed.
        /// </summary>
        private string _pendingMonster = string.Empty; // 间隔内最后一次跳过的怪物

        /// <summary>
        /// 获取当前选中行的索引（统一使用第1个选中的单元格）
        /// </summary>
        /// <param name="dataGridView">DataGridView控件</param>
        /// <returns>选中的行索引，如果无选中则返回-1</returns>
        private int GetCurrentRowIndex(DataGridView dataGridView)
        {
            // 优先使用SelectedCells（Form1.cs支持多选单元格）
            if (dataGridView.SelectedCells.Count > 0)
            {
                // Same three sources, in the same order, as ProcessMonsterSelection, so both agree
                // on which row counts as selected.
                return dataGridView.SelectedCells[0].RowIndex;
            }
            // 其次使用SelectedRows
            if (dataGridView.SelectedRows.Count > 0)
            {
                return dataGridView.SelectedRows[0].Index;
            }
            // 最后使用CurrentRow
            if (dataGridView.CurrentRow != null)
            {
                // Fallback when neither cells nor rows report a selection but the grid still has a
                // current row.
                return dataGridView.CurrentRow.Index;
            }
            // 无选中行
            return -1;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="parentForm">父窗体</param>
        public MonsterSelectionHandler(Form1 parentForm)
        {
            // Failing here means every later use of _parentForm can assume a form.
            _parentForm = parentForm ?? throw new ArgumentNullException(nameof(parentForm));
            // May be null if the form has not created its panel yet; InitializeMonsterDropPanel
            // retries.
            _monsterDropPanel = _parentForm.GetMonsterDropPanel();
        }

        /// <summary>
        /// 初始化MonsterDropPanel面板
        /// 确保面板引用始终指向原始面板
        /// </summary>
        public void InitializeMonsterDropPanel()
        {
            // Only fills a missing reference. An existing one is kept, so the handler stays on the
            // first panel it obtained.
            if (_monsterDropPanel == null)
            {
                // Retried on every executed selection, because ProcessMonsterSelectionImmediate
                // calls this first.
                _monsterDropPanel = _parentForm.GetMonsterDropPanel();
            }
        }

        /// <summary>
        /// 绑定怪物选择事件
        /// </summary>
        /// <param name="monsterDataGridView">怪物数据表格控件</param>
        public void BindMonsterSelectionEvent(DataGridView monsterDataGridView)
        {
            // A null grid is ignored silently, with no handlers attached.
            if (monsterDataGridView == null) return;

            try
            {
                // 避免重复绑定
                monsterDataGridView.SelectionChanged -= OnMonsterSelectionChanged;
                // Removing before adding makes repeated binding harmless, because removing a
                // handler that is not attached does nothing. CellClick is removed but not
                // re-added, so after binding, clicks arrive through MouseDown/MouseUp.
                monsterDataGridView.CellClick -= OnMonsterCellClick;
                monsterDataGridView.MouseDown -= OnMonsterMouseDown;
                monsterDataGridView.MouseUp -= OnMonsterMouseUp;

                // 绑定事件
                monsterDataGridView.SelectionChanged += OnMonsterSelectionChanged;
                // A click on a new row fires both SelectionChanged and MouseUp. The second call
                // with the same name stops at the _lastSelectedMonster check in the throttle.
                monsterDataGridView.MouseDown += OnMonsterMouseDown;
                monsterDataGridView.MouseUp += OnMonsterMouseUp;
            }
            catch (Exception ex)
            {
                // 事件绑定失败不影响主程序运行
                Console.WriteLine("绑定怪物选择事件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 解绑怪物选择事件
        /// </summary>
        /// <param name="monsterDataGridView">怪物数据表格控件</param>
        public void UnbindMonsterSelectionEvent(DataGridView monsterDataGridView)
        {
            // Unbinding a null grid does nothing, and the pending timer is left as is.
            if (monsterDataGridView == null) return;

            try
            {
                // Mirrors the removals in BindMonsterSelectionEvent; handlers that were never
                // attached are skipped without error.
                monsterDataGridView.SelectionChanged -= OnMonsterSelectionChanged;
                monsterDataGridView.CellClick -= OnMonsterCellClick;
                monsterDataGridView.MouseDown -= OnMonsterMouseDown;
                monsterDataGridView.MouseUp -= OnMonsterMouseUp;
                // 解绑后不再补执行等待中的选择
                _trailingTimer?.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("解绑怪物选择事件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取怪物爆率面板引用
        /// </summary>
        /// <returns>怪物爆率面板</returns>
        public MonsterDropPanel GetMonsterDropPanel()
        {
            // Can return null if the form never supplied a panel.
            return _monsterDropPanel;
        }

        /// <summary>
        /// 鼠标按下事件
        /// </summary>
        private void OnMonsterMouseDown(object sender, MouseEventArgs e)
        {
            // Only left presses on a grid are recorded. Other buttons leave any earlier point in
            // place.
            if (sender is DataGridView && e.Button == MouseButtons.Left)
            {
                _mouseDownPoint = e.Location;
            }
        }

        /// <summary>
        /// 鼠标抬起事件
        /// </summary>
        private void OnMonsterMouseUp(object sender, MouseEventArgs e)
        {
            // A release with no recorded press, such as one whose press began outside the grid, is
            // ignored.
            if (sender is not DataGridView dataGridView || e.Button != MouseButtons.Left || !_mouseDownPoint.HasValue)
                return;

            // Example: press at (10,10) and release at (13,14) gives sqrt(9+16) = 5, which is not
            // below 5, so it is a drag and is skipped. Release at (13,13) gives about 4.24 and
            // counts as a click.
            try
            {
                // 鼠标移动距离小于5像素时视为点击
                if (Math.Sqrt(Math.Pow(e.X - _mouseDownPoint.Value.X, 2) + Math.Pow(e.Y - _mouseDownPoint.Value.Y, 2)) < 5)
                {
                    // 获取鼠标位置对应的单元格
                    var hitTest = dataGridView.HitTest(e.X, e.Y);
                    // Headers and blank space do not count; only a hit on a data cell does.
                    if (hitTest.Type == DataGridViewHitTestType.Cell && 
                        hitTest.RowIndex >= 0 && hitTest.ColumnIndex >= 0)
                    {
                        // The row comes from the grid's selection as read by
                        // ProcessMonsterSelection, not from hitTest.RowIndex.
                        ProcessMonsterSelection(dataGridView);
                    }
                }
                // Cleared after each qualifying release, so the next click needs a fresh press.
                _mouseDownPoint = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("处理怪物鼠标抬起事件失败: " + ex.Message);
                // Also cleared on failure, so a stale point cannot turn a later release into a
                // click.
                _mouseDownPoint = null;
            }
        }

        /// <summary>
        /// 选中行变化事件
        /// </summary>
        private void OnMonsterSelectionChanged(object sender, EventArgs e)
        {
            if (sender is not DataGridView dataGridView || _isProcessing) return;

            try
            {
                // Set before processing and cleared in finally, so nested SelectionChanged events
                // during processing return at the check above.
                _isProcessing = true;
                
                // 直接处理怪物选择
                ProcessMonsterSelection(dataGridView);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] 处理怪物选择变化事件失败: " + ex.Message);
                Console.WriteLine("[ERROR] 堆栈跟踪: " + ex.StackTrace);
            }
            finally
            {
                // Reset even after an exception; otherwise later selection changes would stay
                // blocked.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// 单元格点击事件
        /// </summary>
        private void OnMonsterCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex -1 is the column header row and is skipped.
            if (sender is not DataGridView dataGridView || e.RowIndex < 0) return;

            try
            {
                // 处理怪物选择
                dataGridView.CurrentCell = dataGridView[e.ColumnIndex, e.RowIndex];
                // Runs after CurrentCell was set to the clicked cell, so the row read from the
                // selection reflects that click.
                ProcessMonsterSelection(dataGridView);
            }
            catch (Exception ex)
            {
                Console.WriteLine("处理怪物单元格点击事件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理怪物选择
        /// </summary>
        private void ProcessMonsterSelection(DataGridView dataGridView)
        {
            // 获取选中行（统一使用第1个选中的单元格）
            DataGridViewRow selectedRow = null;

            // Precedence: the row of the first selected cell, then the first selected row, then
            // CurrentRow. With none of these, nothing happens.
            if (dataGridView.SelectedCells.Count > 0)
            {
                var cell = dataGridView.SelectedCells[0];
                selectedRow = dataGridView.Rows[cell.RowIndex];
            }
            else if (dataGridView.SelectedRows.Count > 0)
            {
                selectedRow = dataGridView.SelectedRows[0];
            }
            else if (dataGridView.CurrentRow != null)
            {
                selectedRow = dataGridView.CurrentRow;
            }
            else
            {
                return;
            }

            // 检查是否是怪物数据表格
            if (!IsMonsterDataGridView(dataGridView))
                return;

            // 检查怪物爆率面板是否激活
            if (!IsMonsterDropPanelActive())
                return;

            // 获取怪物名称
            var monsterName = GetMonsterNameFromRow(selectedRow);
            // After the grid check and the panel-visibility check, a null or empty name (no name
            // column, or an empty cell) stops here. The throttle state therefore never records an
            // empty name.
            if (string.IsNullOrEmpty(monsterName)) return;

            // 处理怪物选择（带防抖）
            ProcessMonsterSelectionWithDebounce(monsterName);
        }

        /// <summary>
        /// 处理怪物选择（带防抖）
        /// </summary>
        private void ProcessMonsterSelectionWithDebounce(string monsterName)
        {
            // Taken once, so the elapsed check and the stored _lastDebounceCallTime use the same
            // instant.
            var startTime = System.DateTime.Now;
            
            // 如果怪物没变化，直接返回（回到已处理的怪物：等待补执行的选择作废）
            if (monsterName == _lastSelectedMonster)
            {
                _trailingTimer?.Stop();
                // Returning to the monster already shown cancels a pending replay. For example, A
                // runs, B is throttled, then A is picked again within the window: B is dropped and
                // the panel stays on A.
                return;
            }
            
            // Zero when nothing has executed yet; the MinValue test below lets that first call
            // through.
            System.TimeSpan elapsedTime = _lastDebounceCallTime == System.DateTime.MinValue ? 
                System.TimeSpan.Zero : (startTime - _lastDebounceCallTime);
            
            // Only an executed call moves _lastDebounceCallTime. If monster A runs at t=0 and B
            // comes at t=30 ms, B waits and runs at t=50 ms, unless C comes first and takes its
            // place. A skipped name is not stored as the last selection.
            if (_lastDebounceCallTime != System.DateTime.MinValue && 
                elapsedTime.TotalMilliseconds < MIN_INTERVAL_MS)
            {
                // 时间间隔不足：记下这次选择，间隔结束后补执行，停在这个怪物上时面板也会跟上
                _pendingMonster = monsterName;
                // The Tick handler stops the timer before re-entering the throttle, so each Start
                // gives at most one replay.
                if (_trailingTimer == null)
                {
                    _trailingTimer = new System.Windows.Forms.Timer();
                    // The replay goes back through the throttle with the latest pending name. A
                    // name equal to the last executed one just returns; if the window still has
                    // not passed, the name is rescheduled.
                    _trailingTimer.Tick += (s, e) => { _trailingTimer.Stop(); ProcessMonsterSelectionWithDebounce(_pendingMonster); };
                }
                // Stopping before setting Interval restarts the countdown from now, so only the
                // newest throttled name stays pending.
                _trailingTimer.Stop();
                // Waits out the rest of the window: 30 ms elapsed gives 20 ms. The cast truncates,
                // so 49.7 ms gives 1 ms. Math.Max keeps the value positive, as a Timer interval
                // must be.
                _trailingTimer.Interval = Math.Max(1, MIN_INTERVAL_MS - (int)elapsedTime.TotalMilliseconds);
                _trailingTimer.Start();
                // The skipped name updates neither _lastSelectedMonster nor _lastDebounceCallTime.
                return;
            }
            
            // 更新状态（执行这次选择，之前等待补执行的选择作废）
            _trailingTimer?.Stop();
            // Only an executed selection restarts the window.
            _lastDebounceCallTime = startTime;
            _lastSelectedMonster = monsterName;
            
            // Runs synchronously, after the state above is recorded. A failure inside is only
            // logged, so the same name picked again returns early without retrying.
            ProcessMonsterSelectionImmediate(monsterName);
        }
        
        /// <summary>
        /// 处理怪物选择（无防抖）
        /// </summary>
        private void ProcessMonsterSelectionImmediate(string monsterName)
        {
            // Every failure below is written to the console and not rethrown to the grid event.
            try
            {
                // 确保面板引用正确
                InitializeMonsterDropPanel();

                // 先找到怪物Tab的索引
                var monsterTabIndex = GetMonsterTabIndex();
                
                // 根据内部Tab状态切换到对应的面板
                // 爆率Tab→显示爆率、扩展Tab→显示扩展、其他情况→切换至怪物Tab并默认显示爆率
                
                // 检查当前内部Tab页面状态
                var currentInternalTab = GetCurrentActiveInternalTab();
                
                // Compares against the exact strings GetCurrentActiveInternalTab returns. An empty
                // result (monster tab not selected, or neither inner page active) falls to the
                // last branch.
                if (currentInternalTab == "爆率")
                {
                    // 状态一：在爆率面板 - 直接显示爆率
                    _monsterDropPanel.ShowDropRateInfo(monsterName);
                }
                else if (currentInternalTab == "扩展")
                {
                    // 状态二：在扩展面板 - 更新当前怪物标签
                    UpdateExtensionPanelDisplay(monsterName);
                    // Refreshes the drop data first, then the Label on the 扩展 page that starts
                    // with 当前怪物.
                    UpdateCurrentMonsterLabel(monsterName, "扩展");
                }
                else
                {
                    // 状态三：其他情况 - 切换到怪物tabpage，并让monsterDropPanel显示爆率
                    if (!SwitchToMonsterTabAndShowDropRate(monsterName, monsterTabIndex))
                    {
                        // 如果Tab切换失败，尝试直接更新面板显示
                        UpdateMonsterTabPanelDisplay(monsterName);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 处理怪物选择失败: {ex.Message}");
                Console.WriteLine($"[ERROR] 堆栈跟踪: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// 判断是否是怪物数据表格
        /// </summary>
        private bool IsMonsterDataGridView(DataGridView dataGridView)
        {
            // 通过多种方式识别怪物数据表格
            // 1. DataGridView名称为"dataGridView2"
            if (dataGridView.Name == "dataGridView2")
                return true;

            // 2. 通过列名判断：检查是否包含典型的怪物数据列
            foreach (DataGridViewColumn column in dataGridView.Columns)
            {
                // Any header containing Name or 名称, plus any header containing HP, 生命, Level or
                // 等级, qualifies. Contains is case-sensitive here, so a "name" header fails this
                // test, while GetMonsterNameFromRow lowercases headers before matching.
                if (column.HeaderText.Contains("Name") || column.HeaderText.Contains("名称"))
                {
                    // 进一步检查是否是怪物数据的其他典型列
                    foreach (DataGridViewColumn colCheck in dataGridView.Columns)
                    {
                        if (colCheck.HeaderText.Contains("HP") || colCheck.HeaderText.Contains("生命") ||
                            colCheck.HeaderText.Contains("Level") || colCheck.HeaderText.Contains("等级"))
                        {
                            // The inner scan covers all columns again, including the name column
                            // itself.
                            return true;
                        }
                    }
                }
            }

            // Reached when the grid is not named dataGridView2 and lacks a name-plus-stat header
            // pair.
            return false;
        }

        /// <summary>
        /// 判断怪物爆率面板是否激活
        /// </summary>
        private bool IsMonsterDropPanelActive()
        {
            // Any failure counts as inactive, which stops the selection from being processed.
            try
            {
                // 通过TabControl判断
                var tabControl = FindTabControl();
                if (tabControl == null)
                    return false;

                // 检查是否是怪物Tab页
                TabPage monsterTab = null;
                // The first page whose text contains 怪物 or whose name is tabPage2 wins. The same
                // test appears in five other methods here, so changing it means changing all of
                // them.
                foreach (TabPage tab in tabControl.TabPages)
                {
                    if (tab.Text.Contains("怪物") || tab.Name == "tabPage2")
                    {
                        monsterTab = tab;
                        break;
                    }
                }

                // Without a monster page nothing proceeds. Otherwise ExtensionPanelManager decides
                // from that page, not from which page is selected, so a pick made while another
                // main tab is open can still switch tabs.
                if (monsterTab == null)
                    return false;

                // 检查怪物爆率面板是否可见
                return ExtensionPanelManager.IsExtensionPanelVisible(monsterTab);
            }
            catch (Exception ex)
            {
                Console.WriteLine("检查怪物爆率面板状态失败: " + ex.Message);
                // Treated as inactive on error.
                return false;
            }
        }

        /// <summary>
        /// 从DataGridViewRow获取怪物名称
        /// </summary>
        private string GetMonsterNameFromRow(DataGridViewRow row)
        {
            try
            {
                // A row not attached to a grid yields an empty name.
                if (row == null || row.DataGridView == null)
                {
                    return "";
                }

                // 获取DataGridView
                var dataGridView = row.DataGridView;

                // 查找名称列
                int nameColumnIndex = -1;
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    // Lowercased, so "Name", "NAME" and "MonsterName" all match. The first match
                    // in column order wins: with columns ID, MapName, Name, the name comes from
                    // MapName.
                    string header = column.HeaderText.ToLower();
                    if (header == "name" || header == "名称" || 
                        header.Contains("name") || header.Contains("名称"))
                    {
                        // column.Index is the position this column's cell has in row.Cells.
                        nameColumnIndex = column.Index;
                        break;
                    }
                }

                // 获取名称值
                if (nameColumnIndex >= 0 && nameColumnIndex < row.Cells.Count)
                {
                    // A null cell value becomes an empty string.
                    return row.Cells[nameColumnIndex].Value?.ToString() ?? "";
                }

                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取怪物名称失败: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 从选中行获取怪物名称
        /// </summary>
        private string GetMonsterNameFromSelectedRow(DataGridView dataGridView)
        {
            // Same row precedence as ProcessMonsterSelection, then the same name lookup through
            // GetMonsterNameFromRow.
            try
            {
                // 优先使用SelectedCells（Form1.cs支持多选单元格）
                if (dataGridView.SelectedCells.Count > 0)
                {
                    var cell = dataGridView.SelectedCells[0];
                    var row = dataGridView.Rows[cell.RowIndex];
                    return GetMonsterNameFromRow(row);
                }
                // 其次使用SelectedRows
                else if (dataGridView.SelectedRows.Count > 0)
                {
                    return GetMonsterNameFromRow(dataGridView.SelectedRows[0]);
                }
                else if (dataGridView.CurrentRow != null)
                {
                    return GetMonsterNameFromRow(dataGridView.CurrentRow);
                }

                // No selection of any kind gives an empty name.
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取怪物名称失败: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 获取怪物标签页索引
        /// </summary>
        private int GetMonsterTabIndex()
        {
            // Returns the position of the first monster page. If the TabControl is missing, no
            // page matches, or an error occurs, it returns 1.
            try
            {
                var tabControl = FindTabControl();
                if (tabControl == null)
                    return 1; // 默认使用常量值

                // 查找怪物标签页
                for (int i = 0; i < tabControl.TabPages.Count; i++)
                {
                    var tabPage = tabControl.TabPages[i];
                    if (tabPage.Text.Contains("怪物") || tabPage.Name == "tabPage2")
                    {
                        return i;
                    }
                }

                // 如果未找到怪物标签页，使用常量
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取怪物标签页索引失败: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// 查找TabControl
        /// </summary>
        private TabControl FindTabControl()
        {
            try
            {
                // 递归查找TabControl
                return FindControlRecursive<TabControl>(_parentForm, "tabControl2");
            }
            catch (Exception ex)
            {
                Console.WriteLine("查找TabControl失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 递归查找控件
        /// </summary>
        private T FindControlRecursive<T>(Control parent, string name) where T : Control
        {
            if (parent == null)
                return null;

            // Pre-order depth-first: a control is tested before its children. With a null or empty
            // name, the first control of type T in that order is returned.
            if (parent is T && (string.IsNullOrEmpty(name) || parent.Name == name))
                return parent as T;

            foreach (Control child in parent.Controls)
            {
                // Recursion depth follows the nesting depth of the control tree.
                var result = FindControlRecursive<T>(child, name);
                if (result != null)
                    return result;
            }

            // No match anywhere below this parent.
            return null;
        }

        /// <summary>
        /// 更新怪物Tab页显示
        /// 更新爆率面板内容，并同步扩展面板中的怪物标签
        /// </summary>
        private void UpdateMonsterTabPanelDisplay(string monsterName)
        {
            try
            {
                // Called when SwitchToMonsterTabAndShowDropRate returned false. It changes data
                // only, not which tab is shown. Without tabControl2 or a monster page it returns
                // before touching the panel.
                Console.WriteLine($"[DEBUG] UpdateMonsterTabPanelDisplay 开始，怪物: {monsterName}");

                // 查找主TabControl
                var mainTabControl = FindTabControl();
                if (mainTabControl == null)
                {
                    Console.WriteLine("[DEBUG] 未找到主TabControl");
                    return;
                }

                Console.WriteLine($"[DEBUG] 找到主TabControl，Tab数量: {mainTabControl.TabPages.Count}");

                // 查找怪物Tab页
                TabPage monsterTab = null;
                foreach (TabPage tab in mainTabControl.TabPages)
                {
                    Console.WriteLine($"[DEBUG] 检查Tab页: {tab.Text}, Name: {tab.Name}");
                    if (tab.Text.Contains("怪物") || tab.Name == "tabPage2")
                    {
                        monsterTab = tab;
                        Console.WriteLine($"[DEBUG] 找到怪物Tab页: {tab.Text}");
                        break;
                    }
                }

                if (monsterTab == null)
                {
                    Console.WriteLine("[DEBUG] 未找到怪物Tab页");
                    return;
                }

                // 此方法只更新数据，不控制面板显示状态

                Console.WriteLine($"[DEBUG] _monsterDropPanel是否为null: {_monsterDropPanel == null}");

                // 更新MonsterDropPanel内容（不控制显示）
                if (_monsterDropPanel != null)
                {
                    Console.WriteLine("[DEBUG] 调用ShowDropRateInfo更新爆率面板");
                    // The drop data is refreshed before the 扩展 page's RichTextBox.
                    _monsterDropPanel.ShowDropRateInfo(monsterName);

                    Console.WriteLine("[DEBUG] 开始更新扩展面板标签");
                    UpdateExtensionPanelMonsterLabel(monsterName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] 更新怪物Tab页显示失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 更新扩展面板中的怪物标签
        /// </summary>
        private void UpdateExtensionPanelMonsterLabel(string monsterName)
        {
            try
            {
                // Needs at least two inner pages, and the first page whose text contains 扩展.
                Console.WriteLine($"[DEBUG] UpdateExtensionPanelMonsterLabel 开始，怪物: {monsterName}");

                // 直接查找内部TabControl
                var innerTabControl = FindControlRecursive<TabControl>(_monsterDropPanel, null);
                Console.WriteLine($"[DEBUG] 找到内部TabControl: {innerTabControl != null}, Tab数量: {innerTabControl?.TabPages.Count ?? 0}");
                
                // Only the first TabControl under the panel is searched, as in every other
                // inner-tab lookup here.
                if (innerTabControl != null && innerTabControl.TabPages.Count >= 2)
                {
                    TabPage filterTab = null;
                    
                    Console.WriteLine($"[DEBUG] 开始遍历内部Tab页，总数: {innerTabControl.TabPages.Count}");
                    
                    // 查找扩展Tab页
                    for (int i = 0; i < innerTabControl.TabPages.Count; i++)
                    {
                        var tab = innerTabControl.TabPages[i];
                        Console.WriteLine($"[DEBUG] 内部Tab[{i}]: 文本='{tab.Text}', Name='{tab.Name}'");
                        
                        if (tab.Text.Contains("扩展"))
                        {
                            filterTab = tab;
                            Console.WriteLine($"[DEBUG] 找到扩展Tab页: {tab.Text}");
                            break;
                        }
                    }
                    
                    Console.WriteLine($"[DEBUG] 扩展Tab页查找结果: {filterTab?.Text ?? "null"}");

                    // 更新扩展Tab页中的怪物标签
                    if (filterTab != null)
                    {
                        // The first RichTextBox under the 扩展 page is used.
                        var label = FindControlRecursive<RichTextBox>(filterTab, null);
                        Console.WriteLine($"[DEBUG] 扩展Tab页找到的RichTextBox: {label != null}, 文本内容: '{label?.Text}'");
                        
                        // The box is rewritten only when its text already contains 当前怪物; other
                        // text is left alone.
                        if (label != null && label.Text.Contains("当前怪物"))
                        {
                            Console.WriteLine($"[DEBUG] 更新扩展Tab页怪物名称: {monsterName}");
                            MonsterDropPanel.SetHighlightedMonsterName(label, monsterName);
                        }
                        else
                        {
                            Console.WriteLine($"[DEBUG] 扩展Tab页标签更新失败 - Label为null: {label == null}, 文本匹配: {label?.Text?.Contains("当前怪物")}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"[DEBUG] 内部TabControl查找失败或Tab数量不足");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] 更新扩展面板怪物标签失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取当前激活的内部Tab页面
        /// 用于判断用户当前停留在哪个面板
        /// </summary>
        private string GetCurrentActiveInternalTab()
        {
            // Returns 爆率 or 扩展 only when the monster page is the selected main tab and the panel's
            // first inner TabControl has a page whose text contains that word. Every other case
            // gives an empty string.
            try
            {
                // 1. 检查主Tab是否为怪物Tab
                var tabControl = FindTabControl();
                if (tabControl == null) return "";

                TabPage monsterTab = null;
                foreach (TabPage tab in tabControl.TabPages)
                {
                    if (tab.Text.Contains("怪物") || tab.Name == "tabPage2")
                    {
                        monsterTab = tab;
                        break;
                    }
                }

                // Any other main tab selected means the selection will switch tabs.
                if (monsterTab == null || tabControl.SelectedTab != monsterTab)
                    return ""; // 主Tab不是怪物Tab，直接返回空

                // 2. 检查怪物面板内部TabControl
                if (_monsterDropPanel == null) return "";

                var innerTabControl = FindControlRecursive<TabControl>(_monsterDropPanel, null);
                // No inner TabControl or no selected inner page also counts as "other".
                if (innerTabControl == null || innerTabControl.SelectedTab == null) return "";

                var activeInnerTab = innerTabControl.SelectedTab;

                // 3. 判断内部Tab类型
                if (activeInnerTab.Text.Contains("爆率"))
                    return "爆率";
                // 爆率 is tested first, so a page text containing both words reports 爆率.
                if (activeInnerTab.Text.Contains("扩展"))
                    return "扩展";

                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取当前活跃Tab失败: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 更新当前怪物标签：在指定Tab页中更新怪物名称
        /// </summary>
        private void UpdateCurrentMonsterLabel(string monsterName, string tabType)
        {
            try
            {
                // 查找怪物Tab页
                var tabControl = FindTabControl();
                // The monster page is only checked for existence; the labels searched are in the
                // panel's own inner TabControl.
                if (tabControl == null) return;

                TabPage monsterTab = null;
                foreach (TabPage tab in tabControl.TabPages)
                {
                    if (tab.Text.Contains("怪物") || tab.Name == "tabPage2")
                    {
                        monsterTab = tab;
                        break;
                    }
                }

                if (monsterTab == null) return;

                // 查找内部TabControl
                if (_monsterDropPanel == null) return;

                var innerTabControl = FindControlRecursive<TabControl>(_monsterDropPanel, null);
                if (innerTabControl == null) return;

                // 查找指定类型的Tab页并更新标签
                foreach (TabPage tab in innerTabControl.TabPages)
                {
                    // Only the first inner page matching tabType is examined; the loop breaks
                    // after it even if no label there was updated.
                    if ((tabType == "爆率" && tab.Text.Contains("爆率")) ||
                        (tabType == "扩展" && tab.Text.Contains("扩展")))
                    {
                        var label = FindControlRecursive<Label>(tab, null);
                        if (label != null && label.Text.Contains("当前怪物"))
                        {
                            // Replaces the whole label text with the 当前怪物 prefix and the name; a
                            // label without that prefix is skipped.
                            label.Text = $"当前怪物：{monsterName}";
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("更新当前怪物标签失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 切换到怪物标签页并显示怪物爆率
        /// </summary>
        private bool SwitchToMonsterTabAndShowDropRate(string monsterName, int tabIndex)
        {
            try
            {
                // 查找TabControl
                var tabControl = FindTabControl();
                // Returning false sends the caller to UpdateMonsterTabPanelDisplay instead.
                if (tabControl == null)
                {
                    return false;
                }

                // 直接查找怪物标签页
                TabPage monsterTab = null;
                for (int i = 0; i < tabControl.TabPages.Count; i++)
                {
                    var tab = tabControl.TabPages[i];
                    if (tab.Text.Contains("怪物") || tab.Name == "tabPage2")
                    {
                        monsterTab = tab;
                        break;
                    }
                }

                // Located with the same text-or-name test as elsewhere, not by the index argument.
                if (monsterTab == null)
                {
                    return false;
                }

                // 切换到怪物标签页
                if (tabControl.SelectedTab != monsterTab)
                {
                    // Selecting the page raises the tab change. DoEvents then pumps pending
                    // messages, which can re-enter grid handlers; the throttle state was updated
                    // before this call, so the same name returns early there.
                    tabControl.SelectedTab = monsterTab;
                    Application.DoEvents(); // 强制处理UI更新
                }

                // 短暂延迟确保UI更新
                Application.DoEvents();
                // Blocks the UI thread for MIN_INTERVAL_MS; no messages are processed during the
                // pause.
                System.Threading.Thread.Sleep(MIN_INTERVAL_MS);

                // 切换后立即更新MonsterDropPanel显示
                if (_monsterDropPanel != null)
                {
                    // 切换到怪物爆率面板并显示爆率
                    _monsterDropPanel.SetSelectedTabIndex(1); // 怪物爆率面板（索引1）
                    // Inner page 1 is selected and pumped before the drop data is shown.
                    Application.DoEvents(); // 强制处理UI更新
                    _monsterDropPanel.ShowDropRateInfo(monsterName);

                    // True whenever the panel exists, whether or not a tab switch happened.
                    return true;
                }

                // The page exists but there is no panel to update.
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] 切换到怪物爆率面板失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 更新扩展面板显示
        /// </summary>
        private void UpdateExtensionPanelDisplay(string monsterName)
        {
            // the monster is recorded as handled, so the drop page (page 1) is kept on it too
            _monsterDropPanel?.ShowDropRateInfo(monsterName);
        }

        /// <summary>
        /// 更新MonsterDropPanel中爆率Tab页和扩展Tab页的怪物名称
        /// </summary>
        private void UpdateMonsterDropPanelDisplay_DEPRECATED(MonsterDropPanel monsterDropPanel, string monsterName)
        {
            try
            {
                // 直接查找内部TabControl（MonsterDropPanel继承自UserControl，不是TabControl）
                Console.WriteLine($"[DEBUG] 开始查找内部TabControl, _monsterDropPanel是否为null: {_monsterDropPanel == null}");
                // Searches the _monsterDropPanel field for its first inner TabControl, as the
                // other helpers do.
                var innerTabControl = FindControlRecursive<TabControl>(_monsterDropPanel, null);
                Console.WriteLine($"[DEBUG] 找到内部TabControl: {innerTabControl != null}, Tab数量: {innerTabControl?.TabPages.Count ?? 0}");

                // Like UpdateExtensionPanelMonsterLabel, this needs at least two inner pages.
                if (innerTabControl != null && innerTabControl.TabPages.Count >= 2)
                {
                    TabPage dropRateTab = null;
                    TabPage filterTab = null;

                    Console.WriteLine($"[DEBUG] 开始遍历Tab页，总数: {innerTabControl.TabPages.Count}");
                    // 查找爆率Tab页和扩展Tab页
                    for (int i = 0; i < innerTabControl.TabPages.Count; i++)
                    {
                        var tab = innerTabControl.TabPages[i];
                        Console.WriteLine($"[DEBUG] Tab[{i}]: 文本='{tab.Text}', Name='{tab.Name}'");
                        // There is no break, so the last page matching each word wins. A page
                        // whose text has both words counts only as the drop page, because 爆率 is
                        // tested first.
                        if (tab.Text.Contains("爆率"))
                        {
                            dropRateTab = tab;
                            Console.WriteLine($"[DEBUG] 找到爆率Tab页: {tab.Text}");
                        }
                        else if (tab.Text.Contains("扩展"))
                        {
                            filterTab = tab;
                            Console.WriteLine($"[DEBUG] 找到扩展Tab页: {tab.Text}");
                        }
                    }
                    Console.WriteLine($"[DEBUG] Tab页查找结果 - 爆率Tab: {dropRateTab?.Text ?? "null"}, 扩展Tab: {filterTab?.Text ?? "null"}");

                    // 更新爆率Tab页中的怪物名称
                    Console.WriteLine($"[DEBUG] 开始更新爆率Tab页，dropRateTab是否为null: {dropRateTab == null}");
                    // The drop page's first RichTextBox is rewritten only if it already contains
                    // 当前怪物.
                    if (dropRateTab != null)
                    {
                        var dropLabel = FindControlRecursive<RichTextBox>(dropRateTab, null);
                        Console.WriteLine($"[DEBUG] 爆率Tab页找到的RichTextBox: {dropLabel != null}, 文本内容: '{dropLabel?.Text}'");
                        if (dropLabel != null && dropLabel.Text.Contains("当前怪物"))
                        {
                            Console.WriteLine($"[DEBUG] 更新爆率Tab页怪物名称: {monsterName}");
                            MonsterDropPanel.SetHighlightedMonsterName(dropLabel, monsterName);
                        }
                        else
                        {
                            Console.WriteLine($"[DEBUG] 爆率Tab页标签更新失败 - Label为null: {dropLabel == null}, 文本匹配: {dropLabel?.Text?.Contains("当前怪物")}");
                        }
                    }

                    // 更新扩展Tab页中的怪物名称
                    Console.WriteLine($"[DEBUG] 开始更新扩展Tab页，filterTab是否为null: {filterTab == null}");
                    // The same rule applies to the 扩展 page.
                    if (filterTab != null)
                    {
                        var label = FindControlRecursive<RichTextBox>(filterTab, null);
                        Console.WriteLine($"[DEBUG] 扩展Tab页找到的RichTextBox: {label != null}, 文本内容: '{label?.Text}'");
                        if (label != null && label.Text.Contains("当前怪物"))
                        {
                            Console.WriteLine($"[DEBUG] 更新扩展Tab页怪物名称: {monsterName}");
                            MonsterDropPanel.SetHighlightedMonsterName(label, monsterName);
                        }
                        else
                        {
                            Console.WriteLine($"[DEBUG] 扩展Tab页标签更新失败 - Label为null: {label == null}, 文本匹配: {label?.Text?.Contains("当前怪物")}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("更新MonsterDropPanel显示失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Only the trailing timer is released. Grid handlers stay attached until
                // UnbindMonsterSelectionEvent is called.
                _trailingTimer?.Dispose();
                Console.WriteLine("怪物选择事件处理器资源已清理");
            }
            catch (Exception ex)
            {
                Console.WriteLine("清理怪物选择事件处理器资源失败: " + ex.Message);
            }
        }
    }
}
