/*
 * Shows and edits one monster's drop-rate text file, and filters a monster grid on the parent
 * form, inside a WinForms user control with two tab pages whose headers are shrunk out of sight.
 * Page 0 passes the grid, the detail text box and its container to MonsterEditSelectionHandler,
 * and ANDs HP/MP ranges and a custom-monster condition into one Category filter set through
 * FilterStateManager. Page 1 finds the drop file from a database path read off the parent form by
 * reflection, climbs to a Mir200/Envir/MonItems folder and decodes the file by trying several
 * encodings. The text is then aligned and coloured, and bracketed [\...] paths are marked as
 * clickable links. Edits are detected by comparing the text with what this panel last saved, and
 * SaveDropRateFile writes it back in the encoding it was read with, on the 保存 button or
 * automatically. The constructor must load settings and register code-page encodings before the UI
 * is built and before any file is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AldaLia
{
    /// <summary>
    /// 怪物爆率信息面板
    /// </summary>
    public class MonsterDropPanel : UserControl
    {
        #region 控件和字段
        
        /// <summary>
        /// Holds the drop-rate text that alignment, colouring, link marking, change detection and
        /// saving all read from or write to; several methods check for null or disposed because
        /// Dispose sets it to null.
        /// </summary>
        private RichTextBox _dropTextBox;
        /// <summary>
        /// Detail text box on page 0; its container's parent is what
        /// InitializeFilterTabFunctionality hands to the selection handler, so that nesting must
        /// stay as built.
        /// </summary>
        private RichTextBox _filterEditTextBox;
        private RichTextBox _currentMonsterLabel; // 改为RichTextBox以支持颜色高亮
        private CheckBox _autoSaveCheckBox;
        private CheckBox _formatCheckBox;
        private Button _saveButton;
        private Button _addButton;
        private Button _createDropRateButton; // 创建爆率按钮
        private MonsterEditSelectionHandler _monsterEditSelectionHandler;
        /// <summary>
        /// Empty means no monster is selected; save, add and create all refuse to act while it is
        /// empty.
        /// </summary>
        private string _currentMonster = "";
        /// <summary>
        /// Empty or null blocks saving; it is cleared when the file is missing or unreadable so
        /// that a message shown in the text box is never written to disk.
        /// </summary>
        private string _currentFilePath = "";
        private bool _autoSave = true;
        private bool _formatEnabled = true;
        private bool _contentModified = false;
        private Form _parentForm;
        /// <summary>
        /// Text this panel last wrote to disk; OnTextChanged compares the box's text against it,
        /// and only SaveDropRateFile updates it.
        /// </summary>
        private string _originalContent = "";
        /// <summary>
        /// Key into the encoding cache recorded by the read that was kept; SaveDropRateFile writes
        /// with it, and "utf-8" is also the value used when nothing is loaded.
        /// </summary>
        private string _currentEncoding = "utf-8"; // 保存当前文件的编码格式
        // 本面板的两种怪物分类筛选条件，一起放在 FilterStateManager 的 Category 筛选中
        private string _hpMpFilter = "";
        /// <summary>
        /// Both filters are stored as separate strings so that clearing one rebuilds the Category
        /// filter with the other still in place.
        /// </summary>
        private string _customMonsterFilter = "";
        private Font _linkFont; // 超链接使用的常规字体（只创建一次）

        // 格式化优化相关字段
        private bool _isFormatting = false;
        private bool _isInitializing = false; // 标记是否正在初始化，避免触发自动保存

        // P/Invoke for SendMessage
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Windows message that turns redrawing off (wParam 0) or on (wParam 1);
        /// FormatDropRateContent sends it around the bulk recolouring to avoid flicker.
        /// </summary>
        private const int WM_SETREDRAW = 11;

        // 编码缓存
        private static Dictionary<string, Encoding> _encodingCache;

        // 正则表达式缓存
        private static Regex _dropRateRegex;

        #endregion

        #region 方法

        /// <summary>
        /// 静态方法：设置RichTextBox中的当前怪物名称高亮显示
        /// </summary>
        /// <param name="richTextBox">RichTextBox控件</param>
        /// <param name="monsterName">怪物名称</param>
        public static void SetHighlightedMonsterName(RichTextBox richTextBox, string monsterName)
        {
            // A null box is ignored; any other call rewrites the whole text, so earlier styling is
            // lost and only the prefix and name styles set here remain.
            if (richTextBox == null) return;
            
            // 设置文本
            string prefix = "当前怪物：";
            // The literal "未选择" is styled like an empty name, in grey and regular weight, so
            // callers may pass either one to mean no selection.
            string monsterText = string.IsNullOrEmpty(monsterName) ? "未选择" : monsterName;
            richTextBox.Text = prefix + monsterText;
            
            // 设置前缀文本样式
            richTextBox.Select(0, prefix.Length);
            richTextBox.SelectionColor = Color.FromArgb(51, 51, 51); // #333333
            richTextBox.SelectionFont = new Font("微软雅黑", 9F, FontStyle.Regular);
            
            // 设置怪物名称样式
            if (!string.IsNullOrEmpty(monsterName) && monsterName != "未选择")
            {
                // 已选择怪物：使用紫色高亮和粗体
                richTextBox.Select(prefix.Length, monsterText.Length);
                richTextBox.SelectionColor = Color.FromArgb(147, 112, 219); // #9370DB
                richTextBox.SelectionFont = new Font("微软雅黑", 9F, FontStyle.Bold);
            }
            else
            {
                // 未选择怪物：灰色普通文本
                richTextBox.Select(prefix.Length, monsterText.Length);
                richTextBox.SelectionColor = Color.FromArgb(153, 153, 153); // #999999
                richTextBox.SelectionFont = new Font("微软雅黑", 9F, FontStyle.Regular);
            }
            
            // 取消选择
            richTextBox.Select(0, 0);
        }

        /// <summary>
        /// 设置选中的Tab页索引
        /// </summary>
        /// <param name="tabIndex">Tab页索引（0=筛选Tab，1=爆率面板Tab）</param>
        public void SetSelectedTabIndex(int tabIndex)
        {
            // Only the first TabControl among this control's direct children is used; an index
            // outside the page range is ignored, and 0 is the filter page, 1 the drop-rate page.
            try
            {
                var tabControl = Controls.OfType<TabControl>().FirstOrDefault();
                if (tabControl != null && tabIndex >= 0 && tabIndex < tabControl.TabPages.Count)
                {
                    tabControl.SelectedIndex = tabIndex;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 设置Tab索引失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取当前选中的Tab页索引
        /// </summary>
        /// <returns>Tab页索引</returns>
        public int GetSelectedTabIndex()
        {
            // Returns -1 when no TabControl is present or the lookup throws, so callers cannot
            // tell those two cases apart.
            try
            {
                var tabControl = Controls.OfType<TabControl>().FirstOrDefault();
                return tabControl?.SelectedIndex ?? -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 获取Tab索引失败: {ex.Message}");
                return -1;
            }
        }
        #endregion

        #region 事件和属性
        
        /// <summary>
        /// Raised only after SaveDropRateFile has written the file, carrying the monster name and
        /// the exact text saved.
        /// </summary>
        public event EventHandler<DropRateSavedEventArgs> DropRateSaved;

        // 超链接相关
        private readonly Regex _pathRegex = new Regex(@"\[\\[^\]]+\]", RegexOptions.Compiled); // 匹配 [\xxx.txt] 格式
        /// <summary>
        /// Root under which link paths are resolved, as
        /// &lt;base&gt;\Mir200\Envir\QuestDiary\&lt;link&gt;; an empty value makes links resolve
        /// relative to the working directory.
        /// </summary>
        private string _basePath = string.Empty;
        private ToolTip _linkToolTip = new ToolTip();
        /// <summary>
        /// Path the tooltip was last shown for; it stops the tooltip from being shown again while
        /// the mouse stays on one link, and is reset when the pointer leaves the link.
        /// </summary>
        private string _lastHoveredPath = null;
        
        #endregion

        #region 构造函数和初始化
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="parentForm">父窗体</param>
        public MonsterDropPanel(Form parentForm)
        {
            // Settings are loaded first because SetupControlPanel sets the two check boxes'
            // Checked values from _autoSave and _formatEnabled before their handlers are attached,
            // so building the UI triggers no save.
            _parentForm = parentForm;

            // 加载设置
            LoadSettings();

            // 注册GBK编码提供程序
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // 初始化怪物选择处理器
            _monsterEditSelectionHandler = new MonsterEditSelectionHandler();

            // The handler and the encoding provider exist by this point; SetupUI binds the handler
            // to the grid, and gb2312/gbk lookups need the registered provider.
            InitializeComponent();
            SetupUI();
        }
        
        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // 获取父容器和DPI信息
            float dpiScaleFactor = GetCurrentDpiScaleFactor();
            Size parentSize = new Size((int)(350 * dpiScaleFactor), (int)(500 * dpiScaleFactor)); // 使用固定尺寸而不是依赖动态变化的父容器

            // 设置控件尺寸和位置 - 使用固定尺寸确保一致性
            this.Size = parentSize;
            
            // 设置控件基本属性
            this.BackColor = Color.FromArgb(248, 248, 248); // 浅灰白色背景
            this.BorderStyle = BorderStyle.FixedSingle;
            
            // 控件自动停靠，确保填充父容器
            this.Padding = new Padding(0); // 内部无边距
            this.Margin = new Padding(0); // 外部无边距

            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// 设置UI布局
        /// </summary>
        private void SetupUI()
        {
            // Both pages are filled before being added to the TabControl; headers are hidden with
            // a 0x1 item size, so pages are switched through SelectedIndex rather than by clicking
            // a tab.
            this.SuspendLayout();
            
            // 获取DPI缩放因子
            float dpiScaleFactor = GetCurrentDpiScaleFactor();
            
            // 保持在TabControl上下文中一致的内边距，防止布局缩小
            int tabContentPadding = dpiScaleFactor <= 1.0f ? 2 : 3; // 标准1.0缩放使用2，更高DPI使用3

            // 创建TabControl - 隐藏标签页，只显示单一内容
            // 使用固定尺寸，确保布局一致性
            var tabControl = new TabControl
            {
                Location = new Point(0, 0),
                Size = new Size(this.Width, this.Height),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                Font = new Font("微软雅黑", 9F),
                // TabControl内边距参考TabControlSplit
                Padding = new Point(0, tabContentPadding),
                Alignment = TabAlignment.Top,
                Appearance = TabAppearance.FlatButtons,  // 使用平面按钮样式实现隐藏
                ItemSize = new Size(0, 1),  // 将标签头大小设置为0x1（隐藏）
                SizeMode = TabSizeMode.Fixed
            };

            // 创建爆率Tab（第二个Tab）
            var dropRateTabPage = new TabPage()
            {
                Text = "怪物爆率面板",
                BackColor = Color.FromArgb(248, 248, 248), // 浅灰白色背景
                // 内部Tab内完全没有边距
                Padding = new Padding(0) // 内部无边距
            };

            // 创建筛选Tab（第一个Tab）
            var filterTabPage = new TabPage()
            {
                Text = "怪物扩展面板",
                BackColor = Color.FromArgb(248, 248, 248), // 浅灰白色背景
                // 内部Tab内完全没有边距
                Padding = new Padding(0) // 内部无边距
            };

            // 设置爆率Tab内容
            SetupDropRateTab(dropRateTabPage, dpiScaleFactor);

            // 设置筛选Tab内容
            SetupFilterTab(filterTabPage, dpiScaleFactor);

            // 将Tabs添加到TabControl
            tabControl.TabPages.Add(filterTabPage);      // 索引0 - 筛选Tab
            // Page order fixes the indexes used by SetSelectedTabIndex: the filter page is 0 and
            // the drop-rate page is 1.
            tabControl.TabPages.Add(dropRateTabPage);    // 索引1 - 爆率Tab
            
            // 如果没有活动Tab则设置初始Tab
            if (tabControl.SelectedIndex < 0)
            {
                tabControl.SelectedIndex = 0; // 首先显示筛选Tab
            }

            // 将TabControl添加到此UserControl
            this.Controls.Add(tabControl);
            
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// 设置爆率Tab界面
        /// </summary>
        private void SetupDropRateTab(TabPage tabPage, float scaleFactor)
        {
            // 创建主容器 - 使用自包含布局而不是独立的Panel
            var mainContainer = new Panel
            {
                Dock = DockStyle.Fill,
                // 移除主容器边距，紧凑布局
                Padding = new Padding(0), // 完全无内部边距
                BackColor = Color.FromArgb(248, 248, 248) // 浅灰白色背景
            };

            // 将爆率文本框上下移动 - 增加顶部控制面板空间
            int controlPanelHeight = scaleFactor < 0.8f ? 25 : (int)(45 * scaleFactor); // 从30增加到45以上下移动

            // 创建固定控制面板 - 使用Dock代替绝对定位
            var controlPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = controlPanelHeight,
                // 移除控制面板内边距以匹配TabControlSplit
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            // The control panel is filled before it is docked, so SetupControlPanel works from its
            // initial width and relies on Right anchors for the buttons.
            SetupControlPanel(controlPanel, scaleFactor);

            // 创建填充容器 - 用于文本框
            // 添加一些底部边距以防止裁剪并向上移动爆率文本框
            int bottomPadding = scaleFactor < 0.8f ? controlPanelHeight : controlPanelHeight + 5; // 增加底部空间
            // WinForms docks controls in reverse order of addition, so the bottom-docked control
            // panel added first is laid out after this Fill panel and overlaps its bottom; this
            // bottom padding keeps the text box clear of it, e.g. 25 px at 96 DPI and 45+5=50 px
            // at 144 DPI.
            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                // 文本框容器完全无内边距
                Padding = new Padding(0, 0, 0, bottomPadding), // 内部无边距
                BackColor = Color.Transparent
            };

            // 爆率文本框 - 填充容器
            _dropTextBox = new RichTextBox
            {
                Multiline = true,
                WordWrap = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9F), // 等宽字体以保持对齐
                BackColor = Color.White, // 白色背景以保持一致性
                BorderStyle = BorderStyle.FixedSingle,
                Text = "请选择怪物以查看其爆率信息。",
                AcceptsTab = false, // 禁用Tab键进行更好的格式控制
                DetectUrls = false, // 禁用URL检测，我们将手动处理
                EnableAutoDragDrop = false, // 禁用拖拽
                ScrollBars = RichTextBoxScrollBars.Both // 显示水平和垂直滚动条
            };

            // 初始化创建爆率按钮
            _createDropRateButton = new Button
            {
                Text = "创建爆率",
                Font = new Font("微软雅黑", 9F, FontStyle.Bold),
                Size = new Size((int)(120 * scaleFactor), (int)(35 * scaleFactor)),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false, // 初始隐藏
                Cursor = Cursors.Hand // 手型光标
            };
            // Removing the flat border leaves only the blue fill, matching the other flat buttons.
            _createDropRateButton.FlatAppearance.BorderSize = 0;
            _createDropRateButton.Click += OnCreateDropRateButtonClick;

            // 将控件添加到填充容器
            contentPanel.Controls.Add(_dropTextBox);
            // The create button shares the text box's container without docking;
            // ShowCreateDropRateButton places it and brings it in front of the text box.
            contentPanel.Controls.Add(_createDropRateButton); // 添加创建按钮

            // 绑定超链接相关事件
            _dropTextBox.TextChanged += OnTextChanged;
            // LinkClicked has an empty handler; links are detected and opened from MouseMove and
            // MouseClick by matching _pathRegex at the pointer's character.
            _dropTextBox.LinkClicked += OnLinkClicked;
            _dropTextBox.MouseMove += OnMouseMove;
            _dropTextBox.MouseLeave += OnMouseLeave;
            _dropTextBox.MouseClick += OnMouseClick;

            // 顶部间隔面板
            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 5,
                BackColor = Color.Transparent,
                // 细节：完全没有边距以匹配TabControlSplit
                Padding = new Padding(0) // 顶部面板无边距
            };

            _currentMonsterLabel = new RichTextBox
            {
                Text = "当前怪物：未选择",
                Font = new Font("微软雅黑", 9F), // 字体大小9以匹配底部按钮
                ForeColor = Color.FromArgb(51, 51, 51), // #333333 文本颜色
                Dock = DockStyle.Top,
                Height = 25, // 高度25以显示完整汉字（避免被搞小）
                BackColor = Color.FromArgb(248, 248, 248), // #F8F8F8 与代码搜索编辑器背景一致
                BorderStyle = BorderStyle.None, // 无边框
                ReadOnly = true, // 只读，防止编辑
                Cursor = Cursors.Default, // 使用默认光标防止IBeam光标
                TabStop = false, // 不接收Tab焦点
                ScrollBars = RichTextBoxScrollBars.None, // 无滚动条
                Multiline = false, // 单行显示
                WordWrap = false // 禁用自动换行，避免与RichTextBox内置换行冲突
            };

            // 将面板添加到主容器
            mainContainer.Controls.Add(controlPanel);         // 底部停靠
            // Added in this order, the docking pass places the label at the very top, the 5-px
            // spacer below it, the text panel in the remaining space and the control panel over
            // its bottom edge.
            mainContainer.Controls.Add(contentPanel);         // 填充与文本框
            mainContainer.Controls.Add(topPanel);             // 顶部停靠
            mainContainer.Controls.Add(_currentMonsterLabel); // 顶部停靠

            // 将所有内容添加到爆率Tab
            tabPage.Controls.Add(mainContainer);
        }

        /// <summary>
        /// 设置筛选Tab界面
        /// </summary>
        private void SetupFilterTab(TabPage tabPage, float scaleFactor)
        {
            // 创建页面主标题标签
            var titleLabel = new Label
            {
                Text = "怪物扩展面板",
                Font = new Font("Microsoft YaHei", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 64, 64),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = (int)(35 * scaleFactor)
            };

            // 创建主容器 - 与爆率Tab保持一致的样式
            var mainContainer = new Panel
            {
                Dock = DockStyle.Fill,
                // 边距 - 与爆率Tab保持一致
                Padding = new Padding(0), 
                // 背景
                BackColor = Color.FromArgb(248, 248, 248) // #F8F8F8 浅灰白色
            };

            // 当前怪物标签 - 与爆率Tab完全一致
            var currentMonsterLabel = new RichTextBox
            {
                // 文本与显示
                Text = "当前怪物：未选择",
                Font = new Font("微软雅黑", 9F),
                ForeColor = Color.FromArgb(51, 51, 51), // #333333
                // 布局
                Dock = DockStyle.Top,
                Height = 25,
                // 样式
                BackColor = Color.FromArgb(248, 248, 248), // #F8F8F8
                BorderStyle = BorderStyle.None, // 无边框
                ReadOnly = true, // 只读，防止编辑
                Cursor = Cursors.Default, // 使用默认光标防止IBeam
                TabStop = false, // 不接收Tab焦点
                ScrollBars = RichTextBoxScrollBars.None, // 无滚动条
                Multiline = false, // 单行显示
                WordWrap = false, // 禁用自动换行，避免与RichTextBox内置换行冲突
                // 缩进
                SelectionIndent = 4
            };

            // 创建筛选文本编辑区域 - 填充容器
            _filterEditTextBox = new RichTextBox
            {
                Multiline = true,
                WordWrap = true,
                Font = new Font("微软雅黑", 9F),
                ForeColor = Color.Black,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = "请选择怪物以查看其详细信息。",
                AcceptsTab = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                ReadOnly = false // 可编辑的筛选参数
            };

            // 创建底部筛选区域容器 - 高度紧凑（支持响应式布局）
            var filterArea = CreateMonsterFilterArea(scaleFactor);

            // 修改内容面板容器 - 包含文本框和筛选区域
            var contentContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            // 将文本框和筛选区域添加到内容容器
            contentContainer.Controls.Add(_filterEditTextBox);
            // These two children are not docked; their positions come entirely from the
            // SizeChanged handler below, so they keep their default bounds until the container is
            // first resized.
            contentContainer.Controls.Add(filterArea);

            // 监听内容区域大小变化，自动调整两个区域的比例
            contentContainer.SizeChanged += (s, e) =>
            {
                // The filter area gets a fixed 190 px scaled height and the text box gets what is
                // left minus a 2-px gap, e.g. a 400-px container at scale 1.0 gives a 208-px text
                // box and the filter area at y=210.
                if (contentContainer.Height <= 0) return;
                
                const int separatorHeight = 2; // 区域间分隔线高度
                
                // 计算筛选区域高度（支持响应式布局）
                int filterHeight = (int)(190 * scaleFactor); // 响应式高度计算
                
                // 计算文本框高度，确保筛选区域始终可见
                int textBoxHeight = contentContainer.Height - filterHeight - separatorHeight;
                
                // 将文本框移至容器顶部
                _filterEditTextBox.Location = new Point(0, 0);
                _filterEditTextBox.Size = new Size(contentContainer.Width, textBoxHeight);
                
                // 在文本框下方定位筛选区域，中间留出分隔空间
                filterArea.Location = new Point(0, textBoxHeight + separatorHeight);
                filterArea.Size = new Size(contentContainer.Width, filterHeight);
            };

            // 将所有组件添加到主容器 - 无需顶部区域，直接使用当前怪物标签
            mainContainer.Controls.Add(contentContainer);     // 填充 - 包含文本框和筛选区域
            // The label is added after the Fill container, so it is docked first at the top and
            // the container fills what remains.
            mainContainer.Controls.Add(currentMonsterLabel);   // 顶部 - 标签在内容上方

            // 将容器添加到标签页
            tabPage.Controls.Add(mainContainer);
            
            // 筛选Tab功能初始化 - 将筛选Tab连接到DataGridView
            InitializeFilterTabFunctionality();
        }
        
        /// <summary>
        /// 初始化筛选Tab功能
        /// </summary>
        private void InitializeFilterTabFunctionality()
        {
            // Runs once during construction, so the grid must already exist on the parent form; if
            // none is found no selection binding is made and nothing retries it.
            try
            {
                // 查找主窗体中的DataGridView控件
                var dataGridView = FindMonsterDataGridView();
                
                if (dataGridView != null && _filterEditTextBox != null)
                {
                    // 主容器Panel：包含FilterEditTextBox所在的内容容器和“当前怪物”标签
                    var contentPanel = _filterEditTextBox.Parent?.Parent as Panel;
                    
                    // 绑定筛选功能
                    _monsterEditSelectionHandler.BindMonsterSelectionEvents(
                        dataGridView, _filterEditTextBox, contentPanel);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 初始化筛选Tab页功能失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 查找主窗体中的怪物DataGridView控件
        /// </summary>
        private DataGridView FindMonsterDataGridView()
        {
            // Prefers a grid named dataGridView2 and otherwise takes the first DataGridView in
            // depth-first order; the filter actions call this on every click, so they always act
            // on the grid found at that moment.
            try
            {
                // 递归向上查找包含怪物数据表格的控件
                var parentForm = _parentForm;
                if (parentForm == null)
                {
                    return null;
                }
                
                // 查找主要内容区域的DataGridView - 特定为dataGridView2
                var specificGrid = FindControlRecursive<DataGridView>(parentForm, "dataGridView2");
                if (specificGrid != null)
                {
                    return specificGrid;
                }
                
                // 回退：查找任何合适的DataGridView
                var dataGridView = FindControlRecursive<DataGridView>(parentForm, null);
                
                return dataGridView;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 递归查找指定类型的控件
        /// </summary>
        private T FindControlRecursive<T>(Control parent, string name) where T : Control
        {
            // Depth-first, checking the control itself before its children; a null or empty name
            // accepts the first control of type T.
            if (parent == null) return null;
            
            // 检查类型匹配
            if (parent is T)
            {
                if (string.IsNullOrEmpty(name) || parent.Name == name)
                {
                    return parent as T;
                }
            }
            
            // 递归查找子控件
            foreach (Control child in parent.Controls)
            {
                var found = FindControlRecursive<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            
            return null;
        }

        /// <summary>
        /// 创建怪物筛选功能区域
        /// </summary>
        private Panel CreateMonsterFilterArea(float scaleFactor)
        {
            // 检测屏幕分辨率类型 - 使用DPI缩放因子
            // 默认96 DPI = 100%缩放基准线
            // 笔记本屏幕: 125% (120 DPI)
            // 高分辨率笔记本: 150% (144 DPI)  
            // 标准大屏幕: 100% (96 DPI)

            var isSmallScreen = scaleFactor <= 0.7f;  // 笔记本屏幕
            // With the scale factor being DPI/144, 96 DPI (0.667) counts as small, 120 DPI (0.833)
            // as neither and takes the third values, and 144 DPI (1.0) or more counts as medium.
            var isMediumScreen = !isSmallScreen && scaleFactor > 0.85f;  // 中等屏幕
            // 大屏幕是其他情况

            // 根据屏幕类型计算响应式UI的高度和尺寸
            int labelHeight = isSmallScreen ? 27 : isMediumScreen ? 40 : 35;   
            int hpMpRowHeight = isSmallScreen ? 27 : isMediumScreen ? 40 : 35; 
            int controlHeight = isSmallScreen ? 30 : isMediumScreen ? 45 : 40;     
            // The panel's own height is the label, two rows, the button row, padding on both sides
            // and 10 px, e.g. 40+80+45+16+10=191 for medium; the page's SizeChanged handler later
            // replaces it with 190 px scaled.
            int outerPadding = isSmallScreen ? 5 : 8; // 稍微减少响应式顶部/底部内边距
            
            // 总高度：标签 + 两行HP/MP + 底部控件 + 内边距(顶部+底部) + 小的缓冲区
            int totalHeight = labelHeight + (hpMpRowHeight * 2) + controlHeight + (outerPadding * 2) + 10;
            
            // 创建带响应式间距的底部筛选区域
            var filterArea = new Panel
            {
                Height = totalHeight, 
                Padding = new Padding(outerPadding),
                BackColor = Color.White, // 白色背景以区分区域
                BorderStyle = BorderStyle.None
            };
            
            // 1. 添加顶部筛选标题面板
            var labelPanel = new Panel
            {
                Height = labelHeight,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
            
            var headerLabel = new Label
            {
                Text = "怪物属性筛选：\r\n设置HP和MP的数值范围来筛选怪物（留空表示无限制）",
                Font = new Font("微软雅黑", 9),
                ForeColor = Color.FromArgb(64, 64, 64),
                AutoSize = false,
                Dock = DockStyle.Left,
                Width = isSmallScreen ? 160 : isMediumScreen ? 240 : 200,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false, 
                Padding = new Padding(0, 2, 0, 2)
            };

            // 将自定义怪物复选框放置在右侧
            var customMonsterCheckBox = new CheckBox
            {
                Name = "customMonsterCheckBox",
                Text = "自定义怪物",
                Font = new Font("微软雅黑", 9),
                ForeColor = Color.Black,
                AutoSize = true,
                Dock = DockStyle.Right,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, isSmallScreen ? 2 : 5, 5, 0) 
            };
            
            // The check box is added first so the docking pass places the left-docked label before
            // the right-docked check box.
            labelPanel.Controls.Add(customMonsterCheckBox);
            labelPanel.Controls.Add(headerLabel);

            // 2. 创建HP/MP行的容器，留出空间给标签
            var hpMpContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                // Top内绑padding
                Padding = new Padding(0, 5, 0, 0)
            };

            // HP筛选控件 - 单行布局（小型屏幕响应式）
            int hpRowHeight = hpMpRowHeight;
            // 响应式标签宽度 - 确保充足的"Magical Power"类文本的空间
            int labelWidth = isSmallScreen ? 47 : isMediumScreen ? 70 : 60;  // 增加响应式宽度以适应标签文本
            // 所有屏幕截止HP/MP行为, 响应式宽度
            int textBoxWidth = isSmallScreen ? 60 : isMediumScreen ? 90 : 70;
            // Row items are placed by absolute X, e.g. medium: label 0–70, minimum box 75–165, "到"
            // 175–195, maximum box 200–290; small: 0–47, 50–110, 117–130, 133–193.
            int textBoxHeight = isSmallScreen ? 14 : isMediumScreen ? 25 : 22;  // 输入框高度
            int elementSpacing = isSmallScreen ? 13 : isMediumScreen ? 20 : 18;    // 元素之间间距
            int hpInnerPadding = isSmallScreen ? 3 : isMediumScreen ? 8 : 7;           // HP/MP面板中输入框上下内边距
            int inputStartX = isSmallScreen ? 50 : isMediumScreen ? 75 : 65;            // 标签后输入框开始的位置
            int toLabelX = isSmallScreen ? 117 : isMediumScreen ? 175 : 150;              // "to"之后的位置
            int maxBoxX = isSmallScreen ? 133 : isMediumScreen ? 200 : 175;               // 最大值框的位置
            
            var hpRow = new Panel 
            { 
                Height = hpRowHeight,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };

            // HP 标签
            var hpLabel = new Label 
            { 
                Text = "生命值：", 
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = labelWidth,
                Height = textBoxHeight,
                Location = new Point(0, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                TextAlign = ContentAlignment.MiddleLeft
            };
            
            // HP 最小值
            var hpMinTextBox = new TextBox
            {
                Name = "hpMinTextBox",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = textBoxWidth,
                Height = textBoxHeight,
                Location = new Point(inputStartX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                Margin = isSmallScreen ? new Padding(0, 1, 0, 1) : new Padding(3),
                TextAlign = HorizontalAlignment.Center
            };
            
            // "到"标签
            var hpToLabel = new Label
            {
                Text = "到",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = elementSpacing,
                Height = textBoxHeight,
                Location = new Point(toLabelX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                TextAlign = ContentAlignment.MiddleCenter
            };
            
            // HP 最大值
            var hpMaxTextBox = new TextBox
            {
                Name = "hpMaxTextBox",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = textBoxWidth,
                Height = textBoxHeight,
                Location = new Point(maxBoxX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                Margin = isSmallScreen ? new Padding(0, 1, 0, 1) : new Padding(3)
            };
            
            // The boxes are only read when a button is pressed; typing in them does not filter
            // anything.
            hpRow.Controls.AddRange(new Control[] { hpLabel, hpMinTextBox, hpToLabel, hpMaxTextBox });

            // MP筛选控件 - 单行布局（响应式）
            var mpRow = new Panel 
            { 
                Height = hpMpRowHeight,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };

            // MP 标签
            var mpLabel = new Label 
            { 
                Text = "魔法值：", 
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = labelWidth,
                Height = textBoxHeight,
                Location = new Point(0, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                TextAlign = ContentAlignment.MiddleLeft
            };
            
            // MP 最小值
            var mpMinTextBox = new TextBox
            {
                Name = "mpMinTextBox",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = textBoxWidth,
                Height = textBoxHeight,
                Location = new Point(inputStartX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                Margin = isSmallScreen ? new Padding(0, 1, 0, 1) : new Padding(3),
                TextAlign = HorizontalAlignment.Center
            };
            
            // "到"标签
            var mpToLabel = new Label
            {
                Text = "到",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = elementSpacing,
                Height = textBoxHeight,
                Location = new Point(toLabelX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                TextAlign = ContentAlignment.MiddleCenter
            };
            
            // MP 最大值
            var mpMaxTextBox = new TextBox
            {
                Name = "mpMaxTextBox",
                Font = new Font("微软雅黑", isSmallScreen ? 7.5f : 9f), // 笔记本25%缩放时相应减小字体  
                Width = textBoxWidth,
                Height = textBoxHeight,
                Location = new Point(maxBoxX, hpInnerPadding), // 使用 hpInnerPadding 而不是 isSmallScreen 判断
                Margin = isSmallScreen ? new Padding(0, 1, 0, 1) : new Padding(3)
            };
            
            mpRow.Controls.AddRange(new Control[] { mpLabel, mpMinTextBox, mpToLabel, mpMaxTextBox });

            // 3. 底部按钮区域 - 响应式按钮布局
            var buttonRow = new Panel
            {
                Height = controlHeight,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };

            // 响应式按钮大小和位置
            int buttonHeight = isSmallScreen ? 24 : isMediumScreen ? 35 : 31;
            int buttonWidth = isSmallScreen ? 68 : isMediumScreen ? 100 : 85;
            int buttonSpacing = isSmallScreen ? 7 : isMediumScreen ? 10 : 8;
            // 响应式顶部填充（在标签和按钮行之间）
            int buttonTopPadding = isSmallScreen ? 5 : isMediumScreen ? 15 : 8;

            // 计算容器的居中位置
            int containerWidth = isSmallScreen ? 243 : isMediumScreen ? 370 : 300;  // 总响应式宽度
            // The two buttons are centred in a fixed nominal width, not the panel's real width,
            // e.g. medium: 2×100+10=210 wide, (370−210)/2=80, so buttons at x=80 and x=190; the
            // Math.Max keeps at least 5 px on the left.
            int totalButtonWidth = buttonWidth * 2 + buttonSpacing;
            int buttonStartX = (containerWidth - totalButtonWidth) / 2;
            int button1X = Math.Max(5, buttonStartX); // 响应式最小边距
            int button2X = button1X + buttonWidth + buttonSpacing;

            // 筛选按钮（主要按钮）- 响应式位置
            var applyFilterButton = new Button
            {
                Text = "应用筛选",
                Font = new Font("微软雅黑", 9),
                Width = buttonWidth,
                Height = buttonHeight,
                Location = new Point(button1X, buttonTopPadding),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };

            // 清除筛选按钮（次要按钮）- 响应式位置
            var clearFilterButton = new Button
            {
                Text = "清除筛选",
                Font = new Font("微软雅黑", 9),
                Width = buttonWidth,
                Height = buttonHeight,
                Location = new Point(button2X, buttonTopPadding),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };

            buttonRow.Controls.Add(applyFilterButton);
            buttonRow.Controls.Add(clearFilterButton);

            // 应用筛选按钮事件 - 通过DataTable.DefaultView过滤
            applyFilterButton.Click += (sender, e) => {
                // The lambdas capture the four text boxes directly, which is why they are passed
                // as arguments rather than kept in fields.
                ApplyMonsterHpMpFilter(hpMinTextBox, hpMaxTextBox, mpMinTextBox, mpMaxTextBox);
            };
            
            // 清除筛选按钮事件
            clearFilterButton.Click += (sender, e) => {
                ClearMonsterHpMpFilter(hpMinTextBox, hpMaxTextBox, mpMinTextBox, mpMaxTextBox);
            };
            
            // 自定义怪物CheckBox事件
            customMonsterCheckBox.CheckedChanged += (sender, e) => {
                ApplyCustomMonsterFilter(customMonsterCheckBox.Checked);
            };

            // 4. 组装筛选区域 - 按正确顺序添加控件
            hpMpContainer.Controls.Add(buttonRow);
            // Top-docked rows are added in reverse so the docking pass stacks them HP, MP, then
            // buttons from the top down.
            hpMpContainer.Controls.Add(mpRow);
            hpMpContainer.Controls.Add(hpRow);
            
            filterArea.Controls.Add(hpMpContainer);
            filterArea.Controls.Add(labelPanel);
            
            return filterArea;
        }

        /// <summary>
        /// 应用HP/MP筛选 - 通过DataTable.DefaultView过滤
        /// </summary>
        private void ApplyMonsterHpMpFilter(TextBox hpMinTextBox, TextBox hpMaxTextBox, 
                                           TextBox mpMinTextBox, TextBox mpMaxTextBox)
        {
            // Only a grid bound straight to a DataTable is filtered; with any other data source
            // nothing changes and _hpMpFilter keeps its old value.
            try
            {
                var dataGridView = FindMonsterDataGridView();
                if (dataGridView?.DataSource is DataTable dataTable)
                {
                    // 查找列名（MonsterGrid使用"HP"和"MP"）
                    string hpColumnName = GetColumnName(dataTable, "HP");
                    string mpColumnName = GetColumnName(dataTable, "MP");
                    
                    var filterConditions = new List<string>();
                    
                    // HP过滤器
                    if (!string.IsNullOrEmpty(hpColumnName))
                    {
                        // Text that does not parse as an int, including blank, adds no bound, so
                        // e.g. HP min "100" with every other box blank gives "[HP] >= 100".
                        if (int.TryParse(hpMinTextBox.Text, out int hpMin))
                        {
                            filterConditions.Add($"[{hpColumnName}] >= {hpMin}");
                        }
                        if (int.TryParse(hpMaxTextBox.Text, out int hpMax))
                        {
                            filterConditions.Add($"[{hpColumnName}] <= {hpMax}");
                        }
                    }
                    
                    // MP过滤器
                    if (!string.IsNullOrEmpty(mpColumnName))
                    {
                        if (int.TryParse(mpMinTextBox.Text, out int mpMin))
                        {
                            filterConditions.Add($"[{mpColumnName}] >= {mpMin}");
                        }
                        if (int.TryParse(mpMaxTextBox.Text, out int mpMax))
                        {
                            filterConditions.Add($"[{mpColumnName}] <= {mpMax}");
                        }
                    }
                    
                    // 新的范围替换之前的HP/MP条件；搜索、重复和自定义怪物筛选保持不变
                    _hpMpFilter = string.Join(" AND ", filterConditions);
                    // Each call replaces the whole HP/MP part, e.g. HP min 100 and MP max 50 give
                    // "[HP] >= 100 AND [MP] <= 50"; a missing HP or MP column drops its bounds
                    // without notice.
                    ApplyMonsterCategoryFilter(dataGridView);
                }
            }
            catch (Exception)
            {
                // 静默错误处理
            }
        }
        
        /// <summary>
        /// HP/MP范围和自定义怪物条件一起作为 Category 筛选，与搜索、重复筛选组合；无法应用时提示用户
        /// </summary>
        private void ApplyMonsterCategoryFilter(DataGridView dataGridView)
        {
            // Empty parts are left out and each remaining part is wrapped in parentheses, e.g.
            // "([HP] >= 100) AND ((...custom...))"; if both are empty the Category filter is set
            // to an empty string.
            string filter = string.Join(" AND ", new[] { _hpMpFilter, _customMonsterFilter }.Where(f => !string.IsNullOrEmpty(f)).Select(f => $"({f})"));
            FilterStateManager.SetFilter(dataGridView, FilterStateManager.FilterType.Category, filter);
            // Any difference between the string just set and the one read back is treated as a
            // rejected filter, and only a warning is shown.
            if (FilterStateManager.GetFilter(dataGridView, FilterStateManager.FilterType.Category) != filter)
            {
                MessageBox.Show("筛选条件无法应用（例如该列不是数值列），表格保持原来的筛选。", "筛选失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 根据列名获取实际的列名（不区分大小写）
        /// </summary>
        private string GetColumnName(DataTable dataTable, string columnName)
        {
            // Case-insensitive match that returns the table's own spelling for use inside the
            // filter brackets, or null when no column matches.
            foreach (DataColumn column in dataTable.Columns)
            {
                if (string.Equals(column.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return column.ColumnName;
                }
            }
            return null;
        }

        /// <summary>
        /// 清除HP/MP筛选 - 通过DataTable.DefaultView清除
        /// </summary>
        private void ClearMonsterHpMpFilter(TextBox hpMinTextBox, TextBox hpMaxTextBox,
                                           TextBox mpMinTextBox, TextBox mpMaxTextBox)
        {
            // The boxes are cleared even when no grid is found, but the stored HP/MP condition is
            // only dropped when a DataTable-bound grid exists.
            try
            {
                // 清除文本框
                hpMinTextBox.Text = "";
                hpMaxTextBox.Text = "";
                mpMinTextBox.Text = "";
                mpMaxTextBox.Text = "";

                var dataGridView = FindMonsterDataGridView();
                if (dataGridView?.DataSource is DataTable dataTable)
                {
                    // 清除HP/MP条件（其他筛选保持不变）
                    _hpMpFilter = "";
                    ApplyMonsterCategoryFilter(dataGridView);
                }
            }
            catch (Exception)
            {
                // 静默错误处理
            }
        }

        /// <summary>
        /// 应用自定义怪物筛选（通过复选框）
        /// </summary>
        private void ApplyCustomMonsterFilter(bool isChecked)
        {
            // Checking applies a fixed Race/RaceImg range condition and unchecking removes it; the
            // HP/MP part is left as it is either way.
            try
            {
                var dataGridView = FindMonsterDataGridView();
                if (dataGridView?.DataSource is DataTable dataTable)
                {
                    // 查找Race和RaceImg列名
                    string raceColumnName = GetColumnName(dataTable, "Race");
                    string raceImgColumnName = GetColumnName(dataTable, "RaceImg");
                    
                    // When either column is missing, checking the box changes nothing, so the box
                    // can look checked while no custom condition is applied.
                    if (isChecked)
                    {
                        // 勾选时：应用筛选 Race: 154~157(自定义) AND RaceImg=156
                        if (!string.IsNullOrEmpty(raceColumnName) && !string.IsNullOrEmpty(raceImgColumnName))
                        {
                            // 为自定义怪物调整筛选条件，与HP/MP等其他筛选结合
                            _customMonsterFilter = $"([{raceColumnName}] >= 154 AND [{raceColumnName}] <= 157 AND [{raceImgColumnName}] = 156)";
                            ApplyMonsterCategoryFilter(dataGridView);
                        }
                    }
                    else
                    {
                        // 未勾选时：只清除自定义怪物条件，HP/MP等其他筛选保持不变
                        _customMonsterFilter = "";
                        ApplyMonsterCategoryFilter(dataGridView);
                    }
                }
            }
            catch (Exception)
            {
                // 静默错误处理
            }
        }

        /// <summary>
        /// 设置控制面板
        /// </summary>
        private void SetupControlPanel(Panel controlPanel, float scaleFactor)
        {
            // 获取控制面板可用高度
            int availableHeight = controlPanel.Height - controlPanel.Padding.Top - controlPanel.Padding.Bottom;
            
            // 笔记本25%缩放时复选框尺寸响应式
            int checkboxSize = scaleFactor < 0.8f ? Math.Max(0, (int)(availableHeight * 0.3f)) : Math.Max(0, (int)(8 * scaleFactor)); // 笔记本25%缩放时使用较小的大小

            // 自动保存复选框
            _autoSaveCheckBox = new CheckBox
            {
                Text = "自动保存",
                Font = new Font("微软雅黑", 9),
                Location = new Point((int)(5 * scaleFactor), checkboxSize), // 调整位置以匹配TabControlSplit PNG
                AutoSize = true,
                Checked = _autoSave
            };
            // The handler is attached after Checked is set in the initializer, so loading the
            // saved value does not persist it again or trigger a save.
            _autoSaveCheckBox.CheckedChanged += OnAutoSaveChanged;

            // 格式化复选框
            _formatCheckBox = new CheckBox
            {
                Text = "格式规范",
                Font = new Font("微软雅黑", 9),
                Location = new Point((int)(90 * scaleFactor), checkboxSize), // 调整位置以匹配TabControlSplit PNG
                AutoSize = true,
                Checked = _formatEnabled
            };
            _formatCheckBox.CheckedChanged += OnFormatChanged;

            // 笔记本25%缩放时按钮尺寸响应式
            int buttonTopMargin = scaleFactor < 0.8f ? Math.Max(0, (int)(availableHeight * 0.15f)) : Math.Max(0, (int)(3 * scaleFactor));
            // At scale 1.0 buttons are 70×32 at y=3 with the add button 150 px and the save button
            // 72 px from the right; at 96 DPI (0.667) they are 48×24 at 96 px and 45 px.
            int buttonHeight = scaleFactor < 0.8f ? 24 : (int)(32 * scaleFactor);  
            int buttonWidth = scaleFactor < 0.8f ? 48 : (int)(70 * scaleFactor);   
            int addX = scaleFactor < 0.8f ? (int)(145 * scaleFactor) : (int)(150 * scaleFactor); 

            // 新建按钮 - 位于右下角另一个位置
            _addButton = new Button
            {
                Text = "新增",
                Font = new Font("微软雅黑", 9),
                Size = new Size(buttonWidth, buttonHeight),
                Location = new Point(controlPanel.Width - addX, buttonTopMargin), // 与右侧按钮栏有相同填充
                Anchor = AnchorStyles.Top | AnchorStyles.Right, // 匹配停靠按钮顶部填充
                FlatStyle = FlatStyle.Flat,
                Enabled = false // 初始禁用
            };
            // The style is set at once so the disabled grey look matches Enabled=false from the
            // start.
            UpdateAddButtonStyle(false); // 设置初始禁用样式
            _addButton.Click += OnAddButtonClick;

            // 保存按钮 - 位于右下角（按应用布局标准）
            int saveX = scaleFactor < 0.8f ? (int)(68 * scaleFactor) : (int)(72 * scaleFactor); // 笔记本25%缩放时更亲近的位置
            _saveButton = new Button
            {
                Text = "保存",
                Font = new Font("微软雅黑", 9),
                Size = new Size(buttonWidth, buttonHeight),
                Location = new Point(controlPanel.Width - saveX, buttonTopMargin), // 与右侧按钮栏有相同填充
                Anchor = AnchorStyles.Top | AnchorStyles.Right, // 匹配停靠按钮顶部填充
                Enabled = false,
                FlatStyle = FlatStyle.Flat
            };
            _saveButton.Click += OnSaveButtonClick;
            UpdateSaveButtonStyle(false); // 设置初始禁用样式

            controlPanel.Controls.Add(_autoSaveCheckBox);
            controlPanel.Controls.Add(_formatCheckBox);
            controlPanel.Controls.Add(_addButton);
            controlPanel.Controls.Add(_saveButton);
        }
        #endregion

        #region 公共方法
        
        /// <summary>
        /// 显示指定怪物的爆率信息
        /// </summary>
        /// <param name="monsterName">怪物名称</param>
        public void ShowDropRateInfo(string monsterName)
        {
            // An empty name behaves exactly like ClearDropRateInfo.
            if (string.IsNullOrEmpty(monsterName))
            {
                ClearDropRateInfo();
                return;
            }

            _currentMonster = monsterName;
            UpdateCurrentMonsterDisplay(monsterName);
            
            // 信号工作流程：怪物选择 → 启用新增按钮（改变为亮蓝色）
            _addButton.Enabled = true;
            // The add button is enabled as soon as a monster is chosen, even if its drop file
            // turns out to be missing.
            UpdateAddButtonStyle(true);

            // 查找爆率文件
            var dropFilePath = FindDropFile(monsterName);
            _currentFilePath = dropFilePath;

            // FindDropFile returns null rather than a path that does not exist, so
            // _currentFilePath is empty here and saving is refused until a file is created.
            if (string.IsNullOrEmpty(dropFilePath) || !File.Exists(dropFilePath))
            {
                // 如果未找到文件则显示错误信息
                var errorMessage = $"未找到怪物 {monsterName} 的爆率文件。\n\n请确保以下条件：\n1. 游戏服务器目录结构正确\n2. MonItems目录存在\n3. 爆率文件 {monsterName}.txt 存在";
                SetDropRateContent(errorMessage);
                
                // 显示创建爆率按钮
                ShowCreateDropRateButton(true);
                return;
            }
            // Stays null only when every read throws; a read that succeeds always leaves a string,
            // possibly empty.
            string? content = null;

            // 尝试不同编码读取
            string[] encodings = { "gb2312", "utf-8", "gbk", "utf-16" };
            var encodingCache = GetEncodingCache();
            
            // Each successful read overwrites content and _currentEncoding and stops only when the
            // text passes the garbled check, so if every decoding looks garbled the last
            // successful one is kept.
            foreach (var encoding in encodings)
            {
                try
                {
                    var encoder = encodingCache[encoding];
                    content = File.ReadAllText(dropFilePath, encoder);
                    _currentEncoding = encoding;
                    
                    // 检查是否是乱码，使用更快的检查
                    if (!ContainsGarbledTextFast(content))
                        break;
                }
                catch
                {
                    // 尝试下一个编码
                }
            }
            
            // A file that was read, even an empty one, is shown; only a failed read gives the error.
            if (content != null)
            {
                SetDropRateContent(content);
                ShowCreateDropRateButton(false);
            }
            else
            {
                var readError = $"无法读取爆率文件: {dropFilePath}";
                // The path is dropped, so neither 保存 nor auto-save writes this message into the file.
                _currentFilePath = "";
                SetDropRateContent(readError);
                ShowCreateDropRateButton(false);
            }
        }

        /// <summary>
        /// 清除爆率信息显示
        /// </summary>
        public void ClearDropRateInfo()
        {
            // Resets every piece of file state together, so no later save can reach the previous
            // monster's file.
            _currentMonster = "";
            _currentFilePath = "";
            _currentEncoding = "utf-8"; // 重置编码为默认
            UpdateCurrentMonsterDisplay(""); // 重置为"未选择"状态
            
            // 信号工作流程：无怪物选择 → 禁用新增按钮（变为灰色）
            _addButton.Enabled = false;
            UpdateAddButtonStyle(false);
            
            SetDropRateContent("请选择怪物以查看其爆率信息。");
            ShowCreateDropRateButton(false);
        }

        /// <summary>
        /// 格式化爆率文本的空格对齐
        /// </summary>
        /// <param name="content">原始爆率文本</param>
        /// <returns>格式化后的文本</returns>
        private string FormatDropRateAlignment(string content)
        {
            // Right-aligns numerators across all rate lines, e.g. "300/200000 金币" and "1/100 药"
            // become "300/200000  金币" and "  1/100  药"; other lines keep their original text.
            if (string.IsNullOrEmpty(content))
                return content;

            try
            {
                // RemoveEmptyEntries drops blank lines entirely, so the formatted text has none,
                // while whitespace-only lines survive as separate entries.
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var formattedLines = new List<string>();
                var dropRateLines = new List<(string prefix, string numerator, string denominator, string rest, string originalLine)>();
                
                // 第一步：收集所有爆率行并找出最大分子长度用于对齐
                int maxNumeratorLength = 0;
                
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    var trimmedLine = line.Trim();
                    
                    // 跳过空行
                    if (string.IsNullOrEmpty(trimmedLine))
                    {
                        // Whitespace-only lines are kept unchanged in the output.
                        dropRateLines.Add(("", "", "", line, line));
                        continue;
                    }
                    
                    // 解析以分子开头的爆率行（如：300/200000 金币）
                    var match = Regex.Match(trimmedLine, @"^(\d+)/(\d+)\s+(.+)$");
                    // Matching runs on the trimmed line, so a matched line loses its leading
                    // indentation while an unmatched one keeps it.
                    if (match.Success)
                    {
                        var numerator = match.Groups[1].Value;
                        var denominator = match.Groups[2].Value;
                        var rest = match.Groups[3].Value;
                        
                        maxNumeratorLength = Math.Max(maxNumeratorLength, numerator.Length);
                        dropRateLines.Add(("", numerator, denominator, rest, line));
                    }
                    else
                    {
                        // 非爆率行
                        dropRateLines.Add(("", "", "", line, line));
                    }
                }
                
                // 第二步：将分子对齐到最大长度，但保持原始结构
                foreach (var lineInfo in dropRateLines)
                {
                    var numerator = lineInfo.numerator;
                    var denominator = lineInfo.denominator;
                    var rest = lineInfo.rest;
                    var originalLine = lineInfo.originalLine;
                    
                    // A matched line is rebuilt as padded numerator, slash, denominator, two
                    // spaces and the rest, so the original spacing between rate and item is
                    // replaced.
                    if (!string.IsNullOrEmpty(numerator))
                    {
                        // 将分子右对齐到最大长度
                        // 保持原始格式：{分子}/{分母} {物品名称}
                        var leftAlignedLine = $"{numerator.PadLeft(maxNumeratorLength)}/{denominator}  {rest}";
                        formattedLines.Add(leftAlignedLine);
                    }
                    else
                    {
                        // 保持非爆率行不变
                        formattedLines.Add(originalLine);
                    }
                }

                // Lines are joined without a trailing line break.
                return string.Join(Environment.NewLine, formattedLines);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 爆率文本格式化失败: {ex.Message}");
                return content; // 如果格式化失败，返回原始内容
            }
        }
        
        /// <summary>
        /// 更新当前怪物显示并应用样式
        /// </summary>
        private void UpdateCurrentMonsterDisplay(string monsterName)
        {
            SetHighlightedMonsterName(_currentMonsterLabel, monsterName);
        }

        /// <summary>
        /// 获取编码缓存
        /// </summary>
        private Dictionary<string, Encoding> GetEncodingCache()
        {
            // Static and filled on first use, so all panels share one set; the gb2312 and gbk
            // lookups depend on the code-page provider the constructor registers.
            if (_encodingCache == null)
            {
                _encodingCache = new Dictionary<string, Encoding>
                {
                    { "gb2312", Encoding.GetEncoding("gb2312") },
                    { "utf-8", Encoding.UTF8 },
                    { "gbk", Encoding.GetEncoding("gbk") },
                    { "utf-16", Encoding.Unicode }
                };
            }
            return _encodingCache;
        }

        /// <summary>
        /// 快速检查文本是否包含乱码 - 只检查前1000个字符
        /// </summary>
        private bool ContainsGarbledTextFast(string text)
        {
            // Empty text counts as clean; otherwise a U+FFFD or any control character other than
            // CR, LF or tab in the first 1000 characters counts as garbled.
            if (string.IsNullOrEmpty(text))
                return false;

            // 只检查前1000个字符以提高速度
            var checkLength = Math.Min(text.Length, 1000);
            
            // 使用更简单、更快的启发式方法
            for (int i = 0; i < checkLength; i++)
            {
                // Any single such character decides the result.
                char c = text[i];
                
                // 检查替换字符
                if (c == '\uFFFD')
                    return true;
                
                // 检查常见问题
                if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
                    return true;
            }
            
            // 简化中文字符检查
            var chineseCount = 0;
            var printableCount = 0;
            var sampleSize = Math.Min(checkLength, 500);
            
            // Finding one CJK unified ideograph (U+4E00–U+9FFF) among up to 500 visible characters
            // is enough to accept the text at once.
            for (int i = 0; i < checkLength && printableCount < sampleSize; i++)
            {
                char c = text[i];
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                {
                    printableCount++;
                    if (c >= 0x4E00 && c <= 0x9FFF)
                    {
                        chineseCount++;
                        if (chineseCount > 0)
                            return false; // 找到中文字符，不是乱码
                    }
                }
            }
            
            // 可打印字符太少，不视为乱码
            if (printableCount < 10)
                return false;
            
            // ASCII字符太少可能是乱码
            var asciiCount = 0;
            // With no CJK found, text with fewer than 10 visible characters is accepted, and
            // otherwise the ASCII share of the first 200 characters decides.
            var checkLimit = Math.Min(checkLength, 200);
            for (int i = 0; i < checkLength && i < 200; i++)
            {
                if (text[i] <= 127) asciiCount++;
            }
            
            // Garbled when under 80% of the sample is ASCII, e.g. 200 characters with 150 ASCII
            // gives 150 < 160, while a 50-character text needs at least 40.
            return asciiCount < checkLimit * 0.8;
        }

        /// <summary>
        /// 检查文本是否包含乱码（保留向后兼容性的方法）
        /// </summary>
        private bool ContainsGarbledText(string text)
        {
            // Forwards to the fast check, so both names give the same answer.
            return ContainsGarbledTextFast(text);
        }

        /// <summary>
        /// 设置爆率内容 - 包含全面的格式化优化
        /// </summary>
        public void SetDropRateContent(string content)
        {
            // 防止已释放控件的操作
            if (_dropTextBox == null || _dropTextBox.IsDisposed)
            {
                return;
            }
            
            // 防止递归调用
            if (_isFormatting || _isInitializing)
            {
                return;
            }

            try
            {
                // While this flag is set, OnTextChanged ignores the text changes caused by
                // loading, and any nested call to this method returns without doing anything.
                _isFormatting = true;

                // 如果启用了格式化则直接格式化
                if (_formatEnabled && !string.IsNullOrEmpty(content))
                {
                    // Empty content bypasses formatting and is set directly.
                    FormatDropRateContent(content);
                }
                else
                {
                    _dropTextBox.Text = content ?? "";
                }
                
                // Newly loaded content always counts as unmodified, so the save button goes grey.
                // OnFormatChanged, which also comes here, puts a pending edit's flag back.
                _contentModified = false;
                // Hyperlink marking runs after this, so its blue overrides the colours just
                // applied to the same characters.
                UpdateSaveButtonState();

                // 处理超链接
                ProcessHyperlinks();
            }
            finally
            {
                _isFormatting = false;
            }
        }
        
        /// <summary>
        /// 格式化爆率内容 - 单一方法，修复乱码
        /// </summary>
        private void FormatDropRateContent(string content)
        {
            // 防止已释放控件的操作
            if (_dropTextBox == null || _dropTextBox.IsDisposed)
            {
                // Works in place on the text box: aligns the text, sets it, colours it in one
                // batch, and restores redraw and the TextChanged handler in the finally block.
                return;
            }
            
            if (string.IsNullOrEmpty(content))
            {
                _dropTextBox.Text = content;
                return;
            }

            try
            {
                // 确保控件处于良好状态 (Handle makes the handle of a page not shown yet, as the finally does)
                if (_dropTextBox.IsDisposed || _dropTextBox.Handle == IntPtr.Zero)
                    return;
                    
                // Layout and painting are suspended for the whole rewrite; the finally block
                // resumes both even after an exception.
                _dropTextBox.SuspendLayout();
                _dropTextBox.TextChanged -= OnTextChanged;
                
                // 暂停绘制以提高性能
                SendMessage(_dropTextBox.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                
                // 使用共享的正则表达式编译以提高性能
                if (_dropRateRegex == null)
                {
                    // Created here because ApplyFastColorFormatting uses this static regex, so it
                    // must be set before that call.
                    _dropRateRegex = new Regex(@"^(\d+/\d+)\s+(.+)", RegexOptions.Compiled);
                }
                
                // 首先对齐格式
                var formattedContent = FormatDropRateAlignment(content);
                
                // 清除并设置新内容
                _dropTextBox.Clear();
                // Text is set from the aligned version, so what the user edits and what gets saved
                // is the realigned text, not the file's original layout.
                _dropTextBox.Text = formattedContent;
                
                // 快速颜色格式化
                ApplyFastColorFormatting(formattedContent);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] FormatDropRateContent exception: {ex.Message}");
                // On failure the unaligned original is shown, uncoloured.
                _dropTextBox.Text = content; // 出错时，显示原始内容
            }
            finally
            {
                // 恢复绘制
                SendMessage(_dropTextBox.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                
                // 强制重绘
                _dropTextBox.Invalidate();
                // Reattached in finally so that an exception during formatting still leaves change
                // detection wired. An early return in the try comes before the detach, so it is
                // detached here first and never subscribed twice.
                _dropTextBox.TextChanged -= OnTextChanged;
                _dropTextBox.TextChanged += OnTextChanged;
                _dropTextBox.ResumeLayout(true);
            }
        }

        /// <summary>
        /// 快速颜色格式化 - 批处理方式
        /// </summary>
        private void ApplyFastColorFormatting(string content)
        {
            // Positions are found by searching the control's own text rather than being computed,
            // so differences in line-break length between formattedContent and the control do not
            // shift the colours.
            var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var inChildBlock = false;
            var currentPos = 0;
            var colorOperations = new List<ColorOperation>();

            // 收集所有颜色操作
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine))
                {
                    currentPos += line.Length + 1;
                    continue;
                }

                // The search starts after the previous line, so identical lines map to successive
                // occurrences instead of the first one each time.
                int lineStart = _dropTextBox.Text.IndexOf(trimmedLine, currentPos);
                if (lineStart >= 0)
                {
                    // 特殊处理 #CHILD 块
                    if (trimmedLine.StartsWith("#CHILD"))
                    {
                        // The whole #CHILD line is pink, and rate lines after it turn green until
                        // a line ends the block.
                        inChildBlock = true;
                        colorOperations.Add(new ColorOperation(lineStart, trimmedLine.Length, Color.FromArgb(255, 20, 147)));
                    }
                    // 处理 #CALL 命令
                    else if (trimmedLine.StartsWith("#CALL"))
                    {
                        // Only the five characters "#CALL" are blue; the remainder of the line is
                        // grey.
                        colorOperations.Add(new ColorOperation(lineStart, 5, Color.FromArgb(30, 144, 255)));
                        if (trimmedLine.Length > 5)
                        {
                            colorOperations.Add(new ColorOperation(lineStart + 5, trimmedLine.Length - 5, Color.FromArgb(105, 105, 105)));
                        }
                    }
                    // 处理掉落率行
                    else
                    {
                        var match = _dropRateRegex.Match(trimmedLine);
                        if (match.Success)
                        {
                            var rate = match.Groups[1].Value;
                            // Group indexes are relative to the trimmed line, e.g. "1/100  药"
                            // found at 22 gives the rate at 22 (5 characters) and the item at 29.
                            var rateStart = lineStart + match.Groups[1].Index;
                            
                            // 根据是否在子块中选择颜色
                            var rateColor = inChildBlock ? Color.FromArgb(34, 139, 34) : Color.FromArgb(0, 150, 255);
                            colorOperations.Add(new ColorOperation(rateStart, rate.Length, rateColor));
                            
                            // 物品文本颜色
                            if (match.Groups[2].Success)
                            {
                                var itemStart = lineStart + match.Groups[2].Index;
                                colorOperations.Add(new ColorOperation(itemStart, match.Groups[2].Length, Color.FromArgb(20, 20, 20)));
                            }
                        }
                        else
                        {
                            // 非括号行结束子块
                            if (!inChildBlock || (!trimmedLine.StartsWith("(") && !trimmedLine.EndsWith(")")))
                            {
                                // Inside a block, lines that start with "(" or end with ")" keep
                                // it open; any other line that is not a rate line ends it.
                                inChildBlock = false;
                            }
                        }
                    }
                }
                
                // Skips past the matched text plus one character for the line break.
                currentPos = lineStart + trimmedLine.Length + 1;
            }

            // 批量应用所有颜色操作
            ApplyColorOperationsBatch(colorOperations);
        }

        /// <summary>
        /// 批量应用颜色操作
        /// </summary>
        private void ApplyColorOperationsBatch(List<ColorOperation> operations)
        {
            // 按位置排序操作以获得更好的性能
            operations.Sort((a, b) => a.Start.CompareTo(b.Start));
            
            // Operations outside the current text are skipped; afterwards the caret is put at the
            // end with nothing selected.
            foreach (var op in operations)
            {
                if (op.Start >= 0 && op.Start < _dropTextBox.Text.Length && op.Start + op.Length <= _dropTextBox.Text.Length)
                {
                    _dropTextBox.Select(op.Start, op.Length);
                    _dropTextBox.SelectionColor = op.Color;
                }
            }
            
            // 重置选择到文本末尾
            _dropTextBox.Select(_dropTextBox.Text.Length, 0);
        }

        /// <summary>
        /// 添加单行内容到格式化缓冲区
        /// </summary>
        private void AddFormattedLineToBuffer(string line, bool inChildBlock, StringBuilder buffer, List<ColorRange> colorRanges, ref int currentPosition, int lineNumber)
        {
            // Builds text into a StringBuilder while recording ColorRange offsets for each piece,
            // advancing currentPosition by every appended piece plus 1 for "\n", e.g. "1/100 金币"
            // at 0 gives (0,5) for the rate and (5,3) for " 金币", then position 9.
            if (string.IsNullOrEmpty(line)) return;

            int lineStart = currentPosition;
        
        // Handle #CALL lines (fast string check)
            if (line.Length > 5 && line[0] == '#' && line.Substring(0, 5) == "#CALL")
            {
                // Requires more than five characters, so a bare "#CALL" falls through to the other
                // branches.
                buffer.Append("#CALL");
                colorRanges.Add(new ColorRange(lineStart, 5, Color.FromArgb(0, 120, 215))); // 蓝色
                currentPosition += 5;
                
                var content = line.Substring(5);
                buffer.Append(content);
                colorRanges.Add(new ColorRange(currentPosition, content.Length, Color.FromArgb(60, 60, 60)));
                currentPosition += content.Length;
            }
            // Handle #CHILD lines (fast string check)
            else if (line.Length > 6 && line[0] == '#' && line.Substring(0, 6) == "#CHILD")
            {
                buffer.Append(line);
                colorRanges.Add(new ColorRange(lineStart, line.Length, Color.FromArgb(200, 0, 150))); // 品红色
                currentPosition += line.Length;
            }
        // Handle probability lines (竞速：简化匹配)
            else
            {
                // A rate line is rebuilt with exactly one space before the item, whatever
                // whitespace it had.
                var match = Regex.Match(line, @"^(\d+/\d+)\s+(.+)");
                if (match.Success)
                {
                    // 组1：概率值
                    var probability = match.Groups[1].Value;
                    var item = match.Groups[2].Value;
                    
                    // 为概率添加蓝色
                    buffer.Append(probability);
                    var probColor = inChildBlock ? Color.FromArgb(0, 150, 0) : Color.FromArgb(0, 150, 255);
                    colorRanges.Add(new ColorRange(lineStart, probability.Length, probColor));
                    currentPosition += probability.Length;
                    
                    // 为物品名称添加黑色（包含概率后的空格）
                    var itemText = " " + item;
                    buffer.Append(itemText);
                    colorRanges.Add(new ColorRange(currentPosition, itemText.Length, Color.FromArgb(20, 20, 20)));
                    currentPosition += itemText.Length;
                }
                // Handle special lines (括号) - fast char check
                else if (line[0] == '(' || line[line.Length - 1] == ')')
                {
                    buffer.Append(line);
                    colorRanges.Add(new ColorRange(lineStart, line.Length, Color.FromArgb(150, 0, 150))); // 紫色
                    currentPosition += line.Length;
                }
                // Normal text
                else
                {
                    buffer.Append(line);
                    colorRanges.Add(new ColorRange(lineStart, line.Length, Color.FromArgb(80, 80, 80))); // 灰色
                    currentPosition += line.Length;
                }
            }
            
            // Add newline
            buffer.Append("\n");
            // Each line ends with a bare "\n", so range offsets count one character per line
            // break.
            currentPosition += 1;
        }

        /// <summary>
        /// 应用颜色范围
        /// </summary>
        private void ApplyColorRanges(List<ColorRange> colorRanges)
        {
            // 应用所有颜色范围
            for (int i = 0; i < colorRanges.Count; i++)
            {
                // Ranges of zero length or past the end of the text are skipped, and a failure on
                // one range does not stop the others.
                var range = colorRanges[i];
                if (range.Start + range.Length <= _dropTextBox.Text.Length && range.Start >= 0 && range.Length > 0)
                {
                    try
                    {
                        _dropTextBox.Select(range.Start, range.Length);
                        _dropTextBox.SelectionColor = range.Color;
                    }
                    catch (Exception)
                    {
                        // 如果无法应用颜色则跳过此范围
                    }
                }
            }
            
            // 重置选择到末尾
            _dropTextBox.Select(_dropTextBox.TextLength, 0);
        }
        
        /// <summary>
        /// 调整颜色范围以适配实际的文本长度
        /// </summary>
        private void AdjustColorRangesForActualText(List<ColorRange> colorRanges, string originalText, string actualText)
        {
            // Used when the text box holds fewer characters than the built text; each range is
            // shifted left by the number of '\n' before it, e.g. "1/2 a\r\n3/4 b" puts "3/4" at 7,
            // and one '\n' before it moves it to 6 in "1/2 a\n3/4 b".
            var originalNewlines = originalText.Count(c => c == '\n');
            var actualNewlines = actualText.Count(c => c == '\n');
            var originalCarriageReturns = originalText.Count(c => c == '\r');
            var lengthDifference = originalText.Length - actualText.Length;
            
            
            // 如果有长度差异，调整范围
            if (lengthDifference > 0)
            {
                for (int i = 0; i < colorRanges.Count; i++)
                {
                    var range = colorRanges[i];
                    
                    // 计算需要向前移动多少位置
                    // 在当前开始位置之前的每个换行符都需要偏移量调整
                    int newLinesBeforeThisPosition = 0;
                    // The count is taken from the original text, up to the range's old start.
                    for (int j = 0; j < Math.Min(range.Start, originalText.Length); j++)
                    {
                        if (originalText[j] == '\n')
                            newLinesBeforeThisPosition++;
                    }
                    
                    int adjustedStart = range.Start - newLinesBeforeThisPosition;
                    
                    // 确保调整后的范围仍然有效
                    if (adjustedStart >= 0 && adjustedStart + range.Length <= actualText.Length)
                    {
                        colorRanges[i] = new ColorRange(adjustedStart, range.Length, range.Color);
                    }
                    else
                    {
                        // 对于无效范围，移除它们
                        colorRanges.RemoveAt(i);
                        // Stepping back keeps the loop on the element that moved into this index
                        // after the removal.
                        i--; // 调整索引因为我们移除了一个项目
                    }
                }
            }
        }

        /// <summary>
        /// 添加格式化的行到RichTextBox，带有颜色和格式
        /// </summary>
        private void AddFormattedLine(string line, bool inChildBlock = false)
        {
            // Appends straight to the text box; bracket lines are checked before rate lines, so
            // e.g. "1/10 药(大)" ends with ")" and is coloured purple as a whole.
            if (string.IsNullOrEmpty(line)) return;

            // Handle #CALL lines
            if (line.StartsWith("#CALL"))
            {
                AppendColoredText("#CALL", Color.DarkBlue);
                var callContent = line.Substring(5);
                AppendColoredText(callContent, Color.Black);
                _dropTextBox.AppendText(Environment.NewLine);
                return;
            }
            
            // Handle #CHILD lines
            if (line.StartsWith("#CHILD"))
            {
                AppendColoredText(line, Color.DarkMagenta);
                _dropTextBox.AppendText(Environment.NewLine);
                return;
            }
            
            // Handle special lines (parentheses)
            if (line.Trim().StartsWith("(") || line.Trim().EndsWith(")"))
            {
                // The trimmed line decides the case, but the untrimmed line is appended.
                AppendColoredText(line, Color.Purple);
                _dropTextBox.AppendText(Environment.NewLine);
                return;
            }

            // Handle probability lines
            var match = Regex.Match(line, @"^(\d+/\d+)\s+(.+)");
            if (match.Success)
            {
                var probability = match.Groups[1].Value; // Blue probability
                var item = match.Groups[2].Value.Trim(); // Black item name
                
                // Add probability with blue color
                Color probabilityColor;
                if (inChildBlock)
                {
                    probabilityColor = Color.DarkGreen; // In child blocks
                }
                else
                {
                    probabilityColor = Color.DarkBlue; // Normal lines
                }
                
                AppendColoredText(probability, probabilityColor);
                
                // Add item name with black color
                AppendColoredText(" " + item, Color.Black);
                
                _dropTextBox.AppendText(Environment.NewLine);
                return;
            }
            
            // Normal text
            AppendColoredText(line, Color.Black);
            _dropTextBox.AppendText(Environment.NewLine);
        }
        
        /// <summary>
        /// 向文本框附加颜色文本
        /// </summary>
        private void AppendColoredText(string text, Color color)
        {
            if (_dropTextBox == null || _dropTextBox.IsDisposed)
            {
                return;
            }
            
            // Each piece is coloured right after it is appended, by selecting from the old end;
            // the caret is then moved back to the end.
            int start = _dropTextBox.TextLength;
            _dropTextBox.AppendText(text);
            _dropTextBox.Select(start, text.Length);
            _dropTextBox.SelectionColor = color;
            _dropTextBox.Select(_dropTextBox.TextLength, 0);
        }
        
        /// <summary>
        /// 查找怪物爆率文件
        /// </summary>
        private string FindDropFile(string monsterName)
        {
            // Chains database path, MonItems folder and file lookup; a failure at any step, or an
            // exception, gives null.
            if (string.IsNullOrEmpty(monsterName))
                return null;
                
            try
            {
                // 获取数据库路径
                string dbPath = GetDatabasePath();
                
                if (string.IsNullOrEmpty(dbPath))
                    return null;

                // 通过数据库路径推断MonItems目录
                string monItemsDir = FindMonItemsDirectory(dbPath);

                if (string.IsNullOrEmpty(monItemsDir))
                    return null;

                // 在MonItems目录中查找文件
                var filePath = FindDropFileInDirectory(monItemsDir, monsterName);
                
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    return filePath;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 查找爆率文件异常: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 通过数据库路径查找MonItems目录
        /// </summary>
        /// <param name="dbPath">数据库文件路径</param>
        /// <returns>MonItems目录路径，未找到时返回null</returns>
        private string FindMonItemsDirectory(string dbPath)
        {
            // Forward slashes become the system separator first, so the strategies can search for
            // backslashes; the first existing folder any strategy returns wins.
            if (string.IsNullOrEmpty(dbPath))
                return null;

            try
            {
                // 规范化路径分隔符（统一为本系统的分隔符）
                dbPath = dbPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                
                // 基于常见模式的目录遍历策略
                var searchStrategies = new List<(string name, Func<string, string> locator)>
                {
                    ("Mud2目录", path => FindMonItemsByMud2Directory(path)),
                    ("MirServer目录", path => FindMonItemsByMirServerDirectory(path)),
                    ("数据库目录", path => FindMonItemsByDatabaseDirectory(path)),
                    ("递归查找", path => FindMonItemsByRecursiveSearch(path))
                };

                // 按顺序执行每种策略
                foreach (var (strategyName, locator) in searchStrategies)
                {
                    // Strategies run in list order: Mud2, MirServer, database folder, then
                    // climbing upward.
                    var result = locator(dbPath);
                    if (!string.IsNullOrEmpty(result) && Directory.Exists(result))
                    {
                        return result;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 查找MonItems目录异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 策略：如果数据库位于Mud2目录下则查找MonItems
        /// </summary>
        private string FindMonItemsByMud2Directory(string dbPath)
        {
            // E.g. "D:\Server\Mud2\DB\Mon.DB": the text before "mud2" gives D:\Server and its
            // parent is D:\; the match is case-insensitive and may hit "mud2" inside a longer
            // name.
            var mud2Index = dbPath.ToLower().IndexOf("mud2");
            if (mud2Index == -1) return null;

            // 从Mud2位置回退到父目录
            var mud2Parent = dbPath.Substring(0, mud2Index).TrimEnd('\\', '/');
            var grandParent = Path.GetDirectoryName(mud2Parent);
            
            // 尝试主要路径
            var monItemsDir = Path.Combine(grandParent ?? mud2Parent, "Mir200", "Envir", "MonItems");
            // D:\Mir200\Envir\MonItems is tried first, then D:\Server\Mir200\Envir\MonItems among
            // the alternatives.
            if (Directory.Exists(monItemsDir)) return monItemsDir;
            
            // 尝试替代一级
            var alternatives = new[]
            {
                Path.Combine(mud2Parent, "Mir200", "Envir", "MonItems"),
                Path.Combine(Path.GetDirectoryName(mud2Parent) ?? mud2Parent, "Mir200", "Envir", "MonItems"),
                Path.Combine(Path.GetDirectoryName(grandParent ?? mud2Parent) ?? mud2Parent, "Mir200", "Envir", "MonItems")
            };

            // GetDirectoryName returns null for a drive root, so the ?? fallbacks keep each
            // alternative a usable path.
            return alternatives.FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// 策略：如果数据库位于MirServer目录下则查找MonItems
        /// </summary>
        private string FindMonItemsByMirServerDirectory(string dbPath)
        {
            // E.g. "D:\MirServer\Mud2\DB\x.DB" is cut at the first backslash after the match,
            // giving D:\MirServer\Mir200\Envir\MonItems; the match ignores case.
            var mirServerIndex = dbPath.ToLower().IndexOf("mirserver");
            if (mirServerIndex == -1) return null;

            var mirServerPath = dbPath.Substring(0, mirServerIndex + "mirserver".Length);
            
            // 查找实际的MirServer目录结尾（处理大小写变化）
            var nextSeparator = dbPath.IndexOf('\\', mirServerIndex);
            // A separator exists here only if the name is followed by a deeper folder.
            if (nextSeparator > mirServerIndex)
            {
                mirServerPath = dbPath.Substring(0, nextSeparator);
            }
            else
            {
                // 如果mirServerIndex后没有找到分隔符，使用到该位置的整个路径
                mirServerPath = dbPath;
                // 修剪到匹配MirServer目录大小写的末尾
                while (mirServerPath.Length > mirServerIndex + "mirserver".Length)
                {
                    // With no separator after the name, trailing characters that are not letters,
                    // digits or separators are dropped, e.g. "D:\MirServer." becomes
                    // "D:\MirServer".
                    var lastChar = mirServerPath[mirServerPath.Length - 1];
                    if (char.IsLetterOrDigit(lastChar) || lastChar == '\\' || lastChar == '/')
                        break;
                    mirServerPath = mirServerPath.Substring(0, mirServerPath.Length - 1);
                }
            }

            var monItemsDir = Path.Combine(mirServerPath, "Mir200", "Envir", "MonItems");
            return Directory.Exists(monItemsDir) ? monItemsDir : null;
        }

        /// <summary>
        /// 策略：从数据库路径查找MonItems并升级
        /// </summary>
        private string FindMonItemsByDatabaseDirectory(string dbPath)
        {
            // Looks in the parent of the database's folder, e.g. "D:\S\DB\Mon.DB" gives
            // D:\S\Mir200\Envir\MonItems.
            var dbDir = Path.GetDirectoryName(dbPath);
            if (string.IsNullOrEmpty(dbDir)) return null;

            var grandParent = Path.GetDirectoryName(dbDir);
            if (!string.IsNullOrEmpty(grandParent))
            {
                var monItemsDir = Path.Combine(grandParent, "Mir200", "Envir", "MonItems");
                if (Directory.Exists(monItemsDir)) return monItemsDir;
            }

            return null;
        }

        /// <summary>
        /// 策略：向上遍历查找最多5级目录
        /// </summary>
        private string FindMonItemsByRecursiveSearch(string dbPath)
        {
            // An XLS database's path is the server folder itself, which is then the first one checked.
            var currentDir = Directory.Exists(dbPath) ? dbPath : Path.GetDirectoryName(dbPath);
            // Checks the starting folder and up to four of its ancestors, stopping early at the
            // root.
            const int maxLevels = 5;
            
            for (int level = 0; level < maxLevels && !string.IsNullOrEmpty(currentDir); level++)
            {
                var testPath = Path.Combine(currentDir, "Mir200", "Envir", "MonItems");
                if (Directory.Exists(testPath))
                {
                    return testPath;
                }
                
                currentDir = Path.GetDirectoryName(currentDir);
            }

            return null;
        }

        /// <summary>
        /// 在目录中查找爆率文件
        /// </summary>
        private string FindDropFileInDirectory(string monItemsDir, string monsterName)
        {
            // Returns null for a missing folder or any lookup exception.
            if (!Directory.Exists(monItemsDir))
                return null;

            try
            {
                // 优先查找完全匹配的文件名
                var exactPath = Path.Combine(monItemsDir, monsterName + ".txt");
                // The exact name is tried first; the scan below then matches names ignoring case,
                // among .txt files directly in the folder only.
                if (File.Exists(exactPath))
                {
                    return exactPath;
                }

                // 不区分大小写查找
                foreach (var file in Directory.GetFiles(monItemsDir, "*.txt", SearchOption.TopDirectoryOnly))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(file), monsterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a path off the parent form without knowing its type, trying in order the public
        /// DatabasePath property, the private fields _databasePath and selectedDirectory, then a
        /// TextBox named textBox1; the first non-empty value wins, otherwise null.
        /// </summary>
        private string GetDatabasePath()
        {
            if (_parentForm != null)
            {
                // Try via DatabasePath property
                var dbPathProp = _parentForm.GetType().GetProperty("DatabasePath");
                // GetProperty by name alone finds only a public property.
                if (dbPathProp != null)
                {
                    var dbPath = dbPathProp.GetValue(_parentForm) as string;
                    if (!string.IsNullOrEmpty(dbPath))
                    {
                        return dbPath;
                    }
                }
                
                // Try via private field
                var dbPathField = _parentForm.GetType().GetField("_databasePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Field lookups ask for non-public instance fields, so a public or static field of
                // the same name is not found.
                if (dbPathField != null)
                {
                    var dbPath = dbPathField.GetValue(_parentForm) as string;
                    if (!string.IsNullOrEmpty(dbPath))
                    {
                        return dbPath;
                    }
                }
                
                // Try via selectedDirectory field
                var selectedDirField = _parentForm.GetType().GetField("selectedDirectory", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (selectedDirField != null)
                {
                    var selectedDir = selectedDirField.GetValue(_parentForm) as string;
                    if (!string.IsNullOrEmpty(selectedDir))
                    {
                        return selectedDir;
                    }
                }
                
                // As a final fallback, try to find any TextBox with database path
                var textBox1 = FindControlInForm<TextBox>(_parentForm, "textBox1");
                // The text box content is returned as typed, without any check that it is a path.
                if (textBox1 != null && !string.IsNullOrEmpty(textBox1.Text))
                {
                    return textBox1.Text;
                }
            }
            
            return null;
        }
        /// <summary>
        /// Depth-first over the form's tree, testing each child before descending into it; the
        /// first control of type T with exactly this name wins.
        /// </summary>
        private T FindControlInForm<T>(Form form, string name) where T : Control
        {
            if (form == null) return null;
            
            foreach (Control control in form.Controls)
            {
                if (control is T && control.Name == name)
                {
                    return control as T;
                }
                
                var result = FindControlInContainer<T>(control, name);
                if (result != null) return result;
            }
            
            return null;
        }
        
        /// <summary>
        /// 递归查找容器中的控件
        /// </summary>
        private T FindControlInContainer<T>(Control container, string name) where T : Control
        {
            // Same search as FindControlInForm, applied to an arbitrary container.
            if (container == null) return null;
            
            foreach (Control control in container.Controls)
            {
                if (control is T && control.Name == name)
                {
                    return control as T;
                }
                
                var result = FindControlInContainer<T>(control, name);
                if (result != null) return result;
            }
            
            return null;
        }

        /// <summary>
        /// 保存爆率文件
        /// </summary>
        private void SaveDropRateFile()
        {
            // Without both a monster and a file path the user gets a warning and nothing is
            // written.
            if (string.IsNullOrEmpty(_currentMonster) || string.IsNullOrEmpty(_currentFilePath))
            {
                MessageBox.Show("没有选中怪物或找不到爆率文件路径", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 检查内容是否有变化
            if (!_contentModified)
            {
                // An unmodified text returns silently, so the button and auto-save only write
                // after a detected change.
                return;
            }

            // Saves the box's current text, so with formatting on the aligned, blank-line-free
            // text is what reaches disk.
            var content = _dropTextBox.Text;
            
            try
            {
                // 确保目录存在
                var directory = Path.GetDirectoryName(_currentFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    try
                    {
                        Directory.CreateDirectory(directory);
                    }
                    catch (Exception dirEx)
                    {
                        MessageBox.Show($"无法创建目录 {directory}:\n{dirEx.Message}", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                
                // 检查文件是否只读
                if (File.Exists(_currentFilePath))
                {
                    try
                    {
                        var fileAttributes = File.GetAttributes(_currentFilePath);
                        // The user may clear the read-only flag or cancel the save; errors while
                        // reading or changing the attributes are ignored and the write is still
                        // attempted.
                        if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            var result = MessageBox.Show($"文件 {Path.GetFileName(_currentFilePath)} 是只读的。是否要移除只读属性并保存？", 
                                "文件只读", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            
                            if (result == DialogResult.Yes)
                            {
                                File.SetAttributes(_currentFilePath, fileAttributes & ~FileAttributes.ReadOnly);
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                string backupPath = null;
                if (File.Exists(_currentFilePath))
                {
                    try
                    {
                        // 备份原文件
                        backupPath = _currentFilePath + ".backup";
                        File.Copy(_currentFilePath, backupPath, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // 获取编码格式，默认为utf-8（UTF-8不写字节顺序标记，文件开头保持原样）
                var encoderToUse = _currentEncoding == "utf-8" ? new UTF8Encoding(false) : Encoding.GetEncoding(_currentEncoding);
                
                // "utf-8" is written without a byte order mark; any other name is resolved again
                // through Encoding.GetEncoding, which needs the registered code-page provider for
                // gb2312 and gbk.
                File.WriteAllText(_currentFilePath, content, encoderToUse);
                
                // 如果保存成功则删除备份
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // The status message, the new baseline and the event all come only after a write
                // that did not throw.
                ShowStatusMessage($"已成功保存 {_currentMonster} 的爆率文件");
                
                // 更新原始内容为当前内容
                _originalContent = content;
                // Setting the baseline to the saved text is what lets OnTextChanged tell later
                // edits apart from the saved state.
                _contentModified = false;
                UpdateSaveButtonState();
                
                    
                // 触发保存事件通知其他组件
                DropRateSaved?.Invoke(this, new DropRateSavedEventArgs(_currentMonster, content));
            }
            catch (UnauthorizedAccessException)
            {
                // Catch blocks are ordered from specific to general; DirectoryNotFoundException
                // derives from IOException, so it must come before that block.
                MessageBox.Show($"没有权限访问文件 {Path.GetFileName(_currentFilePath)}。\n\n可能的解决方案:\n1. 以管理员身份运行程序\n2. 检查文件是否被其他程序占用\n3. 确保文件不是只读状态", 
                    "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (DirectoryNotFoundException)
            {
                MessageBox.Show($"找不到目录 {Path.GetDirectoryName(_currentFilePath)}。\n\n请确保游戏服务器目录结构完整。", 
                    "目录不存在", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (IOException ex)
            {
                MessageBox.Show($"保存文件时发生IO错误:\n{ex.Message}\n\n可能的原因:\n1. 磁盘空间不足\n2. 文件被其他程序占用\n3. 网络驱动器连接问题", 
                    "IO错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"使用 {_currentEncoding} 编码保存文件失败:\n{ex.Message}", "保存失败", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 更新保存按钮状态
        /// </summary>
        private void UpdateSaveButtonState()
        {
            // The save button is enabled exactly while a change is pending.
            _saveButton.Enabled = _contentModified;
            UpdateSaveButtonStyle(_contentModified);
        }

        /// <summary>
        /// 更新保存按钮样式
        /// </summary>
        private void UpdateSaveButtonStyle(bool enabled)
        {
            // Colours are set by hand because flat buttons with custom colours do not grey out by
            // themselves when disabled.
            if (enabled)
            {
                // 开启 - 蓝色背景，白色文字
                _saveButton.BackColor = Color.FromArgb(0, 120, 215);
                _saveButton.ForeColor = Color.White;
                _saveButton.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            }
            else
            {
                // 关闭 - 灰色背景，灰色文字
                _saveButton.BackColor = Color.FromArgb(204, 204, 204);
                _saveButton.ForeColor = Color.FromArgb(136, 136, 136);
                _saveButton.FlatAppearance.BorderColor = Color.FromArgb(204, 204, 204);
            }
        }

        /// <summary>
        /// Update Add button style based on enabled state
        /// </summary>
        private void UpdateAddButtonStyle(bool enabled)
        {
            if (enabled)
            {
                // Enabled - blue background, white text (#0078D7)
                _addButton.BackColor = Color.FromArgb(0, 120, 215);
                _addButton.ForeColor = Color.White;
                _addButton.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            }
            else
            {
                // Disabled - Gray background, gray text
                _addButton.BackColor = Color.FromArgb(204, 204, 204);
                _addButton.ForeColor = Color.FromArgb(136, 136, 136);
                _addButton.FlatAppearance.BorderColor = Color.FromArgb(204, 204, 204);
            }
        }

        /// <summary>
        /// Show status message in the parent form's StatusStrip
        /// </summary>
        private void ShowStatusMessage(string message)
        {
            // Only a StatusStrip directly on the parent form whose first item is a
            // ToolStripStatusLabel is used; in every other case, or on an exception, nothing is
            // shown.
            if (_parentForm != null)
            {
                try
                {
                    // Try to get StatusStrip from the parent form
                    var statusStrip = _parentForm.Controls.OfType<StatusStrip>().FirstOrDefault();
                    if (statusStrip?.Items.Count > 0)
                    {
                        var statusLabel = statusStrip.Items[0] as ToolStripStatusLabel;
                        if (statusLabel != null)
                        {
                            // Temporarily change status text
                            statusLabel.Text = message;
                            
                            // Restore "就绪" text after 3 seconds
                            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
                            // Each call makes its own one-shot timer that resets the text to "就绪"
                            // after 3 seconds, then stops and disposes itself.
                            timer.Tick += (s, e) => {
                                statusLabel.Text = "就绪";
                                timer.Stop();
                                timer.Dispose();
                            };
                            timer.Start();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 设置基础路径（数据库路径）
        /// </summary>
        public void SetBasePath(string basePath)
        {
            // Links are recoloured only once the text box has a window handle; before that, the
            // next content load marks them.
            _basePath = basePath;
            if (_dropTextBox != null && !_dropTextBox.IsDisposed && _dropTextBox.IsHandleCreated)
            {
                // 路径更改时重新处理超链接
                ProcessHyperlinks();
            }
        }

        /// <summary>
        /// 处理文本中的超链接，让它们显示为可点击样式
        /// </summary>
        private void ProcessHyperlinks()
        {
            // 防止已释放控件或空控件的操作
            if (_dropTextBox == null || _dropTextBox.IsDisposed)
            {
                // Colours each [\...] match blue with a regular font; an empty text does nothing,
                // and when formatting is off the marking is skipped.
                return;
            }
            
            if (string.IsNullOrEmpty(_dropTextBox.Text))
            {
                return;
            }

            try
            {
                // 清除之前的超链接格式
                _dropTextBox.DetectUrls = false;
                
                // 遍历文本中的超链接路径
                var text = _dropTextBox.Text;
                // 如果格式化被禁用，不处理超链接
                if (!_formatEnabled)
                {
                    // The disabled-formatting check comes after DetectUrls is cleared, so built-in
                    // URL detection stays off either way.
                    return;
                }
                
                if (_pathRegex == null)
                {
                    return;
                }
                
                var matches = _pathRegex.Matches(text);
                
                // E.g. "[\npc\a.txt]" matches: a backslash right after "[", one or more characters
                // other than "]", then "]".
                foreach (Match match in matches)
                {
                    var startIndex = match.Index;
                    var length = match.Length;
                    
                    // 将超链接格式应用到文本（蓝色）
                    _dropTextBox.Select(startIndex, length);
                    _dropTextBox.SelectionColor = Color.Blue;
                    // The link font is created once from the text box font and then reused for
                    // every match.
                    _dropTextBox.SelectionFont = _linkFont ??= new Font(_dropTextBox.Font, FontStyle.Regular);
                }
                
                // Moves the caret back to the start so the last link is not left selected.
                _dropTextBox.Select(0, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理超链接时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 将相对路径解析为绝对路径
        /// </summary>
        private string ParseAbsolutePath(string relativePath)
        {
            // E.g. base "D:\S" and "[\npc\a.txt]" give D:\S\Mir200\Envir\QuestDiary\npc\a.txt; a
            // null base path makes Path.Combine throw, which ends in an empty string that callers
            // report as unresolvable.
            try
            {
                // 移除方括号以匹配基Path.Combine格式
                var basePathFromRelative = relativePath.Trim('[', ']');
                
                // 通过移除任何开头的反斜杠或斜杠防止重复
                while (basePathFromRelative.StartsWith("\\") || basePathFromRelative.StartsWith("/"))
                {
                    // Leading slashes are removed so Path.Combine treats the link as relative
                    // instead of replacing the base.
                    basePathFromRelative = basePathFromRelative.Substring(1);
                }
                // 链接中的反斜杠换成本系统的路径分隔符
                basePathFromRelative = basePathFromRelative.Replace('\\', Path.DirectorySeparatorChar);
                
                // 从数据库路径构建完整路径
                var basePath = Path.Combine(_basePath, "Mir200", "Envir", "QuestDiary");
                // A link that is still rooted, such as "D:\x", makes Combine return the link
                // itself, which the check below catches.
                var absolutePath = Path.Combine(basePath, basePathFromRelative);
                
                // 确保路径格式正确，防止重复
                if (absolutePath == basePathFromRelative || !absolutePath.Contains(basePath))
                {
                    // Forces the link under QuestDiary by plain concatenation, e.g. "D:\x" becomes
                    // <base>\QuestDiary\D:\x.
                    absolutePath = basePath + Path.DirectorySeparatorChar + basePathFromRelative;
                }
                
                return absolutePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 解析路径时出错: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取鼠标位置下的路径
        /// </summary>
        private string GetPathAtPosition(Point position)
        {
            try
            {
                // Maps the pointer to the nearest character and re-runs the link regex over the
                // whole text on every call, returning the bracketed match that contains that
                // character.
                var charIndex = _dropTextBox.GetCharIndexFromPosition(position);
                if (charIndex < 0 || charIndex >= _dropTextBox.Text.Length)
                    return null;

                var text = _dropTextBox.Text;
                var matches = _pathRegex.Matches(text);
                
                foreach (Match match in matches)
                {
                    if (charIndex >= match.Index && charIndex < match.Index + match.Length)
                    {
                        return match.Value;
                    }
                }
                
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 鼠标移动事件
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // When formatting is off links are treated as plain text: I-beam cursor and no
            // tooltip.
            try
            {
                // 如果格式化被禁用，设置正常光标并返回
                if (!_formatEnabled)
                {
                    _dropTextBox.Cursor = Cursors.IBeam;
                    HideLinkToolTip();
                    return;
                }
                
                var path = GetPathAtPosition(e.Location);
                
                if (!string.IsNullOrEmpty(path))
                {
                    _dropTextBox.Cursor = Cursors.Hand;
                    
                    // 如果悬停在不同路径上则显示工具提示
                    if (_lastHoveredPath != path)
                    {
                        // The tooltip is shown for 3 seconds, offset 15 px from the pointer, once
                        // per link entered.
                        _lastHoveredPath = path;
                        _linkToolTip?.Show("左键点击: 打开文件\nCtrl+左键: 打开所在目录", _dropTextBox, e.X + 15, e.Y + 15, 3000);
                    }
                }
                else
                {
                    _dropTextBox.Cursor = Cursors.IBeam;
                    HideLinkToolTip();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 鼠标移动处理出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 鼠标离开事件
        /// </summary>
        private void OnMouseLeave(object sender, EventArgs e)
        {
            // Leaving the text box always restores the text cursor and hides any link tooltip.
            _dropTextBox.Cursor = Cursors.IBeam;
            HideLinkToolTip();
        }

        /// <summary>
        /// 隐藏链接工具提示
        /// </summary>
        private void HideLinkToolTip()
        {
            // Clearing the last path lets the tooltip appear again when the same link is entered
            // next time.
            _lastHoveredPath = null;
            _linkToolTip?.Hide(_dropTextBox);
        }

        /// <summary>
        /// 链接点击事件（RichTextBox自动处理）
        /// </summary>
        private void OnLinkClicked(object sender, LinkClickedEventArgs e)
        {
            // 我们手动处理链接点击，所以不需要做任何事情
        }

        /// <summary>
        /// 鼠标点击事件 - 处理超链接点击
        /// </summary>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            // Only left clicks on a link act, and only while formatting is on, matching what
            // OnMouseMove shows.
            try
            {
                // 仅处理左键点击
                if (e.Button != MouseButtons.Left)
                    return;
                
                // 如果格式化被禁用，不处理超链接
                if (!_formatEnabled)
                    return;
                
                var path = GetPathAtPosition(e.Location);
                
                if (!string.IsNullOrEmpty(path))
                {
                    // 点击特定路径时
                    if (ModifierKeys.HasFlag(Keys.Control))
                    {
                        // Ctrl+click opens the containing folder and a plain click opens the file
                        // itself.
                        OpenFileDirectory(path);
                    }
                    else
                    {
                        OpenFile(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 鼠标点击处理出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 打开文件
        /// </summary>
        private void OpenFile(string relativePath)
        {
            try
            {
                // A missing target can be created as an empty UTF-8 file, with its folders, after
                // the user agrees; it is then opened with the system's associated program.
                var absolutePath = ParseAbsolutePath(relativePath);
                if (string.IsNullOrEmpty(absolutePath))
                {
                    MessageBox.Show("无法解析文件路径", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 如果文件不存在则创建
                if (!File.Exists(absolutePath))
                {
                    var result = MessageBox.Show($"文件不存在:\n{absolutePath}\n\n是否要创建此文件？", 
                        "文件不存在", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    
                    if (result == DialogResult.Yes)
                    {
                        // 确保目录存在
                        var directory = Path.GetDirectoryName(absolutePath);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        
                        // 创建空文件
                        File.WriteAllText(absolutePath, "", Encoding.UTF8);
                    }
                    else
                    {
                        return;
                    }
                }

                // 使用系统默认程序打开文件
                Process.Start(new ProcessStartInfo
                {
                    FileName = absolutePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 打开文件出错: {ex.Message}");
                MessageBox.Show($"打开文件时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 打开文件所在目录
        /// </summary>
        private void OpenFileDirectory(string relativePath)
        {
            try
            {
                // Explorer selects the file when it exists and otherwise just opens its folder; a
                // missing folder only produces a warning.
                var absolutePath = ParseAbsolutePath(relativePath);
                if (string.IsNullOrEmpty(absolutePath))
                {
                    MessageBox.Show("无法解析文件路径", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var directory = Path.GetDirectoryName(absolutePath);
                if (string.IsNullOrEmpty(directory))
                {
                    MessageBox.Show("无法获取目录路径", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 如果目录存在则打开 - 如果可能则选中文件
                if (Directory.Exists(directory))
                {
                    // The path is quoted in the /select argument so spaces in it do not split the
                    // command.
                    if (File.Exists(absolutePath))
                    {
                        // 如果文件存在则在资源管理器中选中文件
                        Process.Start("explorer.exe", $"/select,\"{absolutePath}\"");
                    }
                    else
                    {
                        // 否则打开目录
                        Process.Start("explorer.exe", directory);
                    }
                }
                else
                {
                    MessageBox.Show($"目录不存在:\n{directory}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 打开目录出错: {ex.Message}");
                MessageBox.Show($"打开目录时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The text boxes are disposed and nulled explicitly; the label is only nulled and is
            // left to base.Dispose, which disposes the control tree it sits in.
            if (disposing)
            {
                // 释放自定义控件
                if (_dropTextBox != null)
                {
                    if (!_dropTextBox.IsDisposed)
                    {
                        _dropTextBox.Dispose();
                    }
                    _dropTextBox = null;
                }
                
                // 释放工具提示
                if (_linkToolTip != null)
                {
                    _linkToolTip.Dispose();
                    _linkToolTip = null;
                }
                
                // 释放筛选控件
                if (_filterEditTextBox != null)
                {
                    if (!_filterEditTextBox.IsDisposed)
                    {
                        _filterEditTextBox.Dispose();
                    }
                    _filterEditTextBox = null;
                }
                
                if (_currentMonsterLabel != null)
                {
                    _currentMonsterLabel = null;
                }
                
                // 清理怪物选择处理器
                if (_monsterEditSelectionHandler != null)
                {
                    // Unbinding detaches the handler from the grid, so the panel can be disposed
                    // while that grid lives on.
                    _monsterEditSelectionHandler.UnbindMonsterSelectionEvents();
                    _monsterEditSelectionHandler = null;
                }
            }
            
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// 添加按钮点击事件处理 - 在爆率文本框中添加新的爆率条目
        /// </summary>
        private void OnAddButtonClick(object sender, EventArgs e)
        {
            // Appends "1/1 新增爆率" on a new line and selects it for editing; the append fires
            // TextChanged, so with auto-save on it can lead to a save on its own.
            try
            {
                // 检查是否已选择怪物
                if (string.IsNullOrEmpty(_currentMonster))
                {
                    return;
                }
                            
                // 定义新的爆率条目
                string newEntry = "1/1 新增爆率";
                
                // 获取当前文本
                string currentText = _dropTextBox.Text ?? "";
                
                // 在爆率文本框末尾添加新条目
                // 判断是否需要换行
                if (!string.IsNullOrEmpty(currentText))
                {
                    // 如果末尾没有换行符，则需要添加一个
                    if (!currentText.EndsWith("\n") && !currentText.EndsWith("\r\n") && !currentText.EndsWith(Environment.NewLine))
                    {
                        // A line break is added only when the text does not already end with one.
                        newEntry = Environment.NewLine + newEntry;
                    }
                }
                else if (currentText.Contains("请选择怪物"))
                {
                    // 如果文本框为空或还显示初始提示，则先清空
                    _dropTextBox.Clear();
                    currentText = "";
                }
                
                // 添加新条目到文本框
                _dropTextBox.AppendText(newEntry);
                
                // 选中新添加的文本（但不包括开头的换行符）
                string textWithoutLeadingNewlines = newEntry.TrimStart('\n', '\r').TrimStart(Environment.NewLine.ToCharArray());
                // Counting back from the end of the text keeps the selection on the new entry
                // whatever line break the control stores.
                int newTextStart = _dropTextBox.Text.Length - textWithoutLeadingNewlines.Length;
                _dropTextBox.SelectionStart = newTextStart;
                _dropTextBox.SelectionLength = textWithoutLeadingNewlines.Length;
                _dropTextBox.ScrollToCaret();
                
                // 聚焦到文本框：提示用户可以编辑
                _dropTextBox.Focus();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 添加新爆率条目失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 文本变化事件
        /// </summary>
        private void OnTextChanged(object sender, EventArgs e)
        {
            // 防止初始化或格式化期间处理
            if (_isFormatting || _isInitializing)
                return;

            // 使用BeginInvoke避免递归调用
            BeginInvoke(new Action(() => {
                // Runs after the current event has finished; the flags are checked again because
                // content may have started loading in the meantime.
                if (_isFormatting || _isInitializing) return;
                
                // 简化的变更检测
                var currentContent = _dropTextBox.Text;
                // Only a change of state acts, e.g. the first keystroke turns the flag on, later
                // keystrokes do nothing, and undoing back to the saved text turns it off.
                var wasModified = _contentModified;
                _contentModified = currentContent != _originalContent;
                
                // 只有状态实际改变时才更新UI
                if (wasModified != _contentModified)
                {
                    UpdateSaveButtonState();
                    
                    // With auto-save on, each save sets the flag back to false, so every later
                    // edit that differs from the saved text saves again.
                    if (_autoSave && _contentModified)
                    {
                        SaveDropRateFile();
                    }
                }
            }));
        }

        /// <summary>
        /// 自动保存改变事件
        /// </summary>
        private void OnAutoSaveChanged(object sender, EventArgs e)
        {
            // The choice is persisted at once; turning auto-save on while a change is pending
            // saves it immediately.
            _autoSave = _autoSaveCheckBox.Checked;
            
            // 将设置保存到配置文件
            ConfigurationManager.SaveMonsterAutoSave(_autoSave);
            
            // 如果自动保存在内容修改时启用则保存
            if (_autoSave && _contentModified)
            {
                SaveDropRateFile();
            }
        }

        /// <summary>
        /// 格式化改变事件 - 启用/禁用格式化
        /// </summary>
        private void OnFormatChanged(object sender, EventArgs e)
        {
            // Re-runs the current text through SetDropRateContent, which aligns and colours it, or
            // shows it plain when formatting is off.
            _formatEnabled = _formatCheckBox.Checked;
            
            // 将设置保存到配置文件
            ConfigurationManager.SaveMonsterFormatEnabled(_formatEnabled);
            
            // 立即应用或重应用格式化
            if (!string.IsNullOrEmpty(_dropTextBox.Text))
            {
                var currentContent = _dropTextBox.Text;
                var wasModified = _contentModified;
                // SetDropRateContent always clears the modified flag, so it is restored afterwards
                // and a pending edit is not lost from the save button.
                SetDropRateContent(currentContent);
                // a pending edit stays pending
                _contentModified = wasModified;
                UpdateSaveButtonState();
            }
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void OnSaveButtonClick(object sender, EventArgs e)
        {
            SaveDropRateFile();
        }
        
        /// <summary>
        /// 显示或隐藏创建爆率按钮
        /// </summary>
        private void ShowCreateDropRateButton(bool show)
        {
            if (_createDropRateButton == null)
                return;
                
            try
            {
                // The button is centred on the text box's current width at a fixed y of 250 px,
                // which is not scaled by DPI.
                if (show)
                {
                    // 将按钮定位到爆率文本框中心附近（使用调整后的居中）
                    int buttonX = (_dropTextBox.Width - _createDropRateButton.Width) / 2;
                    int buttonY = 250; // 再降低按钮位置
                    _createDropRateButton.Location = new Point(buttonX, buttonY);
                    _createDropRateButton.BringToFront();
                    _createDropRateButton.Visible = true;
                }
                else
                {
                    _createDropRateButton.Visible = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 显示/隐藏创建爆率按钮失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 创建爆率按钮点击事件
        /// </summary>
        private void OnCreateDropRateButtonClick(object sender, EventArgs e)
        {
            try
            {
                // Locates MonItems the same way FindDropFile does, then writes a template file
                // named after the monster and reloads the view.
                if (string.IsNullOrEmpty(_currentMonster))
                {
                    MessageBox.Show("请先选择一个怪物。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // 获取MonItems目录路径
                var dbPath = GetDatabasePath();
                if (string.IsNullOrEmpty(dbPath))
                {
                    MessageBox.Show("无法获取数据库路径。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                
                var monItemsDir = FindMonItemsDirectory(dbPath);
                if (string.IsNullOrEmpty(monItemsDir) || !Directory.Exists(monItemsDir))
                {
                    MessageBox.Show("未找到MonItems目录。\n\n请确保游戏服务器目录结构正确。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                
                // 规划新文件路径
                var newFilePath = Path.Combine(monItemsDir, $"{_currentMonster}.txt");
                
                // 检查文件是否已存在
                if (File.Exists(newFilePath))
                {
                    // If the file already exists it is left untouched and simply reloaded, which
                    // also hides the create button.
                    MessageBox.Show($"爆率文件已存在：\n{newFilePath}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // 刷新显示
                    ShowDropRateInfo(_currentMonster);
                    return;
                }
                
                // 创建默认爆率模板
                var defaultContent = $"; {_currentMonster} 的爆率文件\r\n; 格式: 数量/概率  物品名称\r\n; 例如: 1/100  金币\r\n";
                
                // 获取GB2312编解码器并创建文件
                var encoder = Encoding.GetEncoding("gb2312");
                // The template is written in GB2312, the first encoding ShowDropRateInfo tries, so
                // the reload reads it back in the same encoding; its lines start with ";" and do
                // not match the rate pattern.
                File.WriteAllText(newFilePath, defaultContent, encoder);
                
                MessageBox.Show($"爆率文件创建成功：\n{newFilePath}\n\n现在可以编辑该文件添加爆率信息。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // 刷新显示以显示新创建的文件
                ShowDropRateInfo(_currentMonster);
                
            }
            catch (Exception ex)
            {
                MessageBox.Show($"创建爆率文件失败：\n{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Console.WriteLine($"[ERROR] 创建爆率文件失败: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 获取当前DPI缩放因子
        /// </summary>
        private float GetCurrentDpiScaleFactor()
        {
            // Scale is measured against 144 DPI, not 96, e.g. 96 DPI gives 0.667, 120 DPI 0.833,
            // 144 DPI 1.0 and 192 DPI 1.333; any failure gives 1.0.
            try
            {
                using (var g = this.CreateGraphics())
                {
                    return g.DpiX / 144.0f; // 基础为144 DPI (150%缩放)
                }
            }
            catch
            {
                return 1.0f;
            }
        }
        
        /// <summary>
        /// Load settings from configuration manager
        /// </summary>
        private void LoadSettings()
        {
            // Called before the UI exists; if loading throws, both options fall back to on.
            try
            {
                // Load saved settings from configuration
                _autoSave = ConfigurationManager.LoadMonsterAutoSave();
                _formatEnabled = ConfigurationManager.LoadMonsterFormatEnabled();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 加载怪物爆率面板设置失败: {ex.Message}");
                // Use defaults on error
                _autoSave = true;
                _formatEnabled = true;
            }
        }
        
        /// <summary>
        /// Color range for format highlighting
        /// </summary>
        private struct ColorRange
        {
            /// <summary>
            /// Start and length are offsets into the text built by AddFormattedLineToBuffer,
            /// applied by ApplyColorRanges.
            /// </summary>
            public int Start;
            public int Length;
            public Color Color;
            
            public ColorRange(int start, int length, Color color)
            {
                Start = start;
                Length = length;
                Color = color;
            }
        }

        /// <summary>
        /// Color operation for batch formatting
        /// </summary>
        private struct ColorOperation
        {
            /// <summary>
            /// Offsets into the text box's own text, produced by ApplyFastColorFormatting and
            /// applied in position order by ApplyColorOperationsBatch.
            /// </summary>
            public int Start;
            public int Length;
            public Color Color;
            
            public ColorOperation(int start, int length, Color color)
            {
                Start = start;
                Length = length;
                Color = color;
            }
        }
        
        #endregion
    }
}
