/*
 * Shows the details of the item row selected in a grid as formatted text in a rich text box, lets
 * that text be edited inline and saved, and for trigger items offers a button that opens a script
 * file at the matching function label. Binding stores the controls and subscribes to
 * SelectionChanged and CellClick; both lead to ProcessItemSelection, which formats the row from a
 * stdmode-dependent list of display keys, writes the text, styles the special-condition line,
 * enables inline editing and toggles the jump button. Edits come back through the static
 * OnDataChanged event, which either refreshes the text or marks the row modified, saves through
 * the grid and refreshes. The jump button reads anicount, builds a file path from a text box on
 * the main form and tries up to four ways of showing the target label, from driving a launched
 * Notepad window to an in-app viewer. Field values are read case-insensitively, and missing or
 * null values become "0", so the formatting code never sees null.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace AldaLia
{
    // ========================================
    // 物品选择处理器 (Item Selection Handler)
    //
    // 桌面端专用功能
    // 职责：处理物品编辑界面中的选择事件和格式化显示
    // ========================================
    public class ItemSelectionHandler
    {
        // ========================================
        // Win32 API 声明
        // ========================================
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        
        /// <summary>
        /// FindWindowEx searches the child windows of a parent; ControlNotepadSelection uses it to
        /// find the text control inside the Notepad window by class name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        
        /// <summary>
        /// All four parameters are IntPtr, so for EM_SETSEL the start and end character offsets are
        /// passed directly in wParam and lParam.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        
        /// <summary>
        /// Brings the Notepad window to the front before its selection is changed, so the user sees
        /// the highlighted label.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        // Win32 常量
        private const uint WM_GETTEXT = 0x000D;
        private const uint WM_GETTEXTLENGTH = 0x000E;
        /// <summary>
        /// EM_SETSEL and EM_SCROLLCARET are the two messages ControlNotepadSelection sends: the
        /// first selects a character range in an edit control, the second scrolls that selection
        /// into view.
        /// </summary>
        private const uint EM_SETSEL = 0x00B1;
        private const uint EM_SCROLLCARET = 0x00B7;
        private const uint EM_LINEFROMCHAR = 0x00C9;
        private const uint EM_LINEINDEX = 0x00BB;
        
        /// <summary>
        /// Its rows must be bound to DataRowView items. Set by BindItemSelectionEvents, cleared by
        /// UnbindItemSelectionEvents, and passed by OnDataChanged to the save call.
        /// </summary>
        private DataGridView _itemDataGridView;
        private Label _currentItemLabel;
        /// <summary>
        /// Every formatting path checks this for null, because unbinding clears it while the static
        /// data-changed event can still reach this instance.
        /// </summary>
        private RichTextBox _editTextBox;
        /// <summary>
        /// Replaced on every selection, including with null; OnDataChanged saves from it and
        /// JumpButton_Click reads anicount from it.
        /// </summary>
        private DataRow _currentDataRow; // 保存当前显示的DataRow，用于内联编辑
        /// <summary>
        /// Created by CreateJumpButton inside the edit container's parent panel and made visible
        /// only for stdmode 2 or 31.
        /// </summary>
        private Button _jumpButton; // 跳转到触发函数的按钮
        private Panel _editContainer; // 编辑区域容器,用于动态添加按钮
        /// <summary>
        /// Lets UnbindItemSelectionEvents do nothing until a bind has attached both grid handlers.
        /// </summary>
        private bool _isEventsBound = false;
        
        // 编码检测：缓存编码对象，避免重复创建
        private static System.Collections.Generic.Dictionary<string, System.Text.Encoding> _encodingCache = null;
        
        // ========================================
        // 检查当前数据库类型（私有方法）
        // ========================================
        private bool IsXlsDatabase()
        {
            // Any failure along the reflection path ends in the catch, and the method then reports
            // false, so stock stays visible.
            try
            {
                // 通过通用主窗体接口获取当前数据库类型
                var mainForm = System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>()
                    .FirstOrDefault(form => form.Name == "Form1");
                
                if (mainForm != null)
                {
                    // Reads the main form's private instance field _currentAdapter by reflection;
                    // if no such field exists, GetField returns null and the result is false.
                    var adapterField = mainForm.GetType().GetField("_currentAdapter", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // The "as" cast yields null when the field holds something other than an
                    // IDatabaseAdapter, which also leads to false.
                    var currentAdapter = adapterField?.GetValue(mainForm) as IDatabaseAdapter;
                    
                    if (currentAdapter != null)
                    {
                        // The comparison is exact and case-sensitive, so only a DatabaseType of
                        // exactly "XLS" hides the stock line in FormatItemDetails.
                        return currentAdapter.DatabaseType == "XLS";
                    }
                }
            }
            catch
            {
                // 忽略异常，使用默认值
            }
            
            // Reached when there is no main form, no field, or a null adapter.
            return false;
        }
        
        /// <summary>
        /// 获取当前 DPI 缩放比例
        /// 传 IntPtr.Zero 而非 textBox1.Handle，避免在 form.Show() 之前
        /// 创建句柄导致 WebView2 初始化失败
        /// </summary>
        private float GetCurrentDpiScaleFactor()
        {
            try
            {
                // A Graphics for IntPtr.Zero uses the screen device context, so no control handle
                // is created here.
                using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Dividing by 144 maps 144 dpi to 1.0. At 96 dpi the factor is about 0.667 and
                    // at 192 dpi about 1.333; CreateJumpButton switches to fixed small sizes below
                    // 0.8.
                    return g.DpiX / 144f;
                }
            }
            catch
            {
                // If creating the Graphics fails, the factor is 1.0, which gives the 120 by 28
                // button.
                return 1.0f;
            }
        }

        /// <summary>
        /// Can be called repeatedly: each call first unbinds the previous grid and then rebinds, so
        /// the same handlers are not attached twice. The label and container may be null; without a
        /// container no jump button is created.
        /// </summary>
        public void BindItemSelectionEvents(DataGridView itemDataGridView, Label currentItemLabel, RichTextBox editTextBox, Panel editContainer)
        {
            // A null grid or text box makes the call a no-op and leaves any earlier binding in
            // place.
            if (itemDataGridView == null || editTextBox == null)
                return;
                
            // 先解绑之前的事件，确保使用新参数
            UnbindItemSelectionEvents();
            
            // 保存控件引用
            _itemDataGridView = itemDataGridView;
            _currentItemLabel = currentItemLabel;
            _editTextBox = editTextBox;
            // Unlike the other references, the container is kept after unbinding; CreateJumpButton
            // reads its Parent and Top.
            _editContainer = editContainer;
            
            // 创建跳转按钮
            if (_editContainer != null)
            {
                // The button is built before the events are wired, so UpdateJumpButtonVisibility
                // already has a button to toggle on the first selection.
                CreateJumpButton();
            }

            
            // 绑定新的事件
            try
            {
                // Both events lead to ProcessItemSelection. CellClick is needed because clicking
                // the row that is already current raises no SelectionChanged, and without it that
                // click would not refresh the display.
                _itemDataGridView.SelectionChanged += OnItemSelectionChanged;
                _itemDataGridView.CellClick += OnItemCellClick;
                // Set only after both handlers are attached; UnbindItemSelectionEvents relies on
                // it to decide whether there is anything to remove.
                _isEventsBound = true;
                
            }
            catch (Exception)
            {
                // 忽略绑定错误
            }
        }
        
        // ========================================
        // 解绑物品选择事件
        // ========================================
        public void UnbindItemSelectionEvents()
        {
            // Also returns early when nothing is bound, so the static OnDataChanged unsubscribe
            // below only runs after a successful bind.
            if (_itemDataGridView == null || !_isEventsBound)
                return;
                
            try
            {
                // Removing handlers that were never added is a no-op for .NET events, so these
                // lines cannot throw for that reason.
                _itemDataGridView.SelectionChanged -= OnItemSelectionChanged;
                _itemDataGridView.CellClick -= OnItemCellClick;
                // 静态事件也要退订，否则旧的处理器一直被引用并继续响应编辑
                InlineEditingExtension.OnDataChanged -= OnDataChanged;
                
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally clears references even if unsubscribing threw. _editContainer,
                // _jumpButton and _currentDataRow keep their values.
                _isEventsBound = false;
                _itemDataGridView = null;
                _currentItemLabel = null;
                _editTextBox = null;
            }
        }
        
        // ========================================
        // 物品选择改变事件
        // ========================================
        private void OnItemSelectionChanged(object sender, EventArgs e)
        {
            var dataGridView = sender as DataGridView;
            // SelectionChanged also fires when the grid is cleared or rebound; with no current row
            // there is nothing to show.
            if (dataGridView?.CurrentRow == null) return;
            
            try
            {
                var selectedRow = dataGridView.CurrentRow;
                // Exceptions are swallowed here and in ProcessItemSelection, so a bad row leaves
                // the previous text in the edit area.
                ProcessItemSelection(selectedRow);
            }
            catch (Exception)
            {
            }
        }
        
        // ========================================
        // 物品单元格点击事件
        // ========================================
        private void OnItemCellClick(object sender, DataGridViewCellEventArgs e)
        {
            var dataGridView = sender as DataGridView;
            // RowIndex is -1 for a column-header click, which must not be used as a row index.
            if (dataGridView == null || e.RowIndex < 0) return;
            
            try
            {
                // Uses the clicked row directly, so the display follows the click even when the
                // current row did not change.
                var selectedRow = dataGridView.Rows[e.RowIndex];
                ProcessItemSelection(selectedRow);
            }
            catch (Exception)
            {
            }
        }
        
        // ========================================
        // 处理物品选择（核心逻辑）
        // ========================================
        private void ProcessItemSelection(DataGridViewRow selectedRow)
        {
            // Rows with no bound data item, such as an unbound row, are skipped and leave the
            // display unchanged.
            if (selectedRow?.DataBoundItem == null)
                return;
                
            try
            {
                // The hard cast assumes the grid is bound to a DataTable or DataView. Any other
                // data source throws here, and the catch leaves the edit area as it was.
                var dataRowView = (DataRowView)selectedRow.DataBoundItem;
                var dataRow = dataRowView.Row;
                
                // 格式化物品详细信息
                var formattedContent = FormatItemDetails(dataRow);
                

                
                // 更新编辑区内容，并保存DataRow引用
                UpdateEditContent(formattedContent, dataRow);
                
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }
        
        // ========================================
        // 格式化物品详细信息
        // ========================================
        private string FormatItemDetails(System.Data.DataRow dataRow)
        {
            // Only a null row gets this prompt; ProcessItemSelection never passes null.
            if (dataRow == null)
                return "请选择物品以查看其详细信息。";
                
            try
            {
                // Builds the text line by line: the name, a rule, then one line per display key
                // for the row's stdmode, with a rule wherever the list holds "separator".
                var content = new System.Text.StringBuilder();
                
                // 获取基本信息
                var name = GetFieldValue(dataRow, "name");
                var stdmodeStr = GetFieldValue(dataRow, "stdmode");
                
                // A missing column yields "0" from GetFieldValue, and non-numeric text fails
                // TryParse and leaves 0. Both cases format as stdmode 0 and get the basic list.
                int.TryParse(stdmodeStr, out int stdmode);
                
                // 显示物品名称
                content.AppendLine($"当前物品：{name}");
                content.AppendLine("_____________________");
                

                
                // 获取顺序配置
                var displayItems = GetDisplayItemsForType(stdmode);
                
                // XLS数据库特殊处理：隐藏物品库存显示
                if (IsXlsDatabase())
                {
                    // Removes only the stock key; the order of the other keys is kept.
                    displayItems = displayItems.Where(item => item != "item_stock").ToArray();
                }
                
                foreach (var itemType in displayItems)
                {
                    // "separator" is handled here rather than in FormatDisplayItem, which has no
                    // case for it.
                    if (itemType == "separator")
                    {
                        content.AppendLine("_____________________");
                        continue;
                    }
                    
                    // For example, stdmode 5 starts with "attack_range", which gives a line such
                    // as "攻击：10-20" from columns dc and dc2.
                    var itemContent = FormatDisplayItem(dataRow, itemType, stdmode);
                    // Only the default branch of FormatDisplayItem returns an empty string, so
                    // unknown keys add no line.
                    if (!string.IsNullOrEmpty(itemContent))
                    {
                        content.AppendLine(itemContent);
                    }
                }
                
                // Always contains at least the name and rule lines, so the result is never empty.
                return content.ToString();
            }
            catch (Exception)
            {
                // Any exception during formatting replaces the whole text with this message
                // instead of a partial result.
                return "获取物品信息失败";
            }
        }
        
        // ========================================
        // 根据物品类型获取显示项目列表
        // ========================================
        private string[] GetDisplayItemsForType(int stdmode)
        {
            // 武器类 (stdmode: 5, 6)
            if (stdmode == 5 || stdmode == 6)
            {
                // Weapons show luck, accuracy, curse and attack speed read from the single columns
                // ac, ac2, mac and mac2, so those columns are read differently for these stdmodes.
                return new string[] 
                { 
                    "attack_range", "magic_range", "taoism_range", 
                    "luck", "accuracy", "curse", "attack_speed", "condition",
                    "separator", 
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // 旧外功书 (stdmode: 19, 20)
            if (stdmode == 19 || stdmode == 20)
            {
                // For stdmode 19 and 20, the ac2, mac and mac2 columns are shown under
                // stdmode-specific labels from GetDynamicFieldName instead of as ranges.
                return new string[] 
                { 
                    "dynamic_ac2", "dynamic_mac", "dynamic_mac2",
                    "attack_range", "magic_range", "taoism_range", 
                    "hp_increase", "mp_increase", "condition",
                    "separator",
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // 内功药书 (stdmode: 21)
            if (stdmode == 21)
            {
                // The only list that includes dynamic_ac, so stdmode 21 is the only type that
                // labels the ac column through GetDynamicFieldName.
                return new string[] 
                { 
                    "dynamic_ac", "dynamic_ac2", "dynamic_mac", "dynamic_mac2",
                    "attack_range", "magic_range", "taoism_range", 
                    "hp_increase", "mp_increase", "condition",
                    "separator",
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // stdmode: 24
            if (stdmode == 24)
            {
                // Only the ac2 and mac2 columns get stdmode-specific labels here.
                return new string[] 
                { 
                    "dynamic_ac2", "dynamic_mac2",
                    "attack_range", "magic_range", "taoism_range", 
                    "hp_increase", "mp_increase", "condition",
                    "separator",
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // 触发类 (stdmode: 2, 31)
            if (stdmode == 2 || stdmode == 31)
            {
                // Trigger items show the shape and anicount columns under trigger labels; anicount
                // is also the number JumpButton_Click builds the function label from.
                return new string[] 
                { 
                    "trigger_type", "trigger_count", "separator",
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // 衣服类 (stdmode: 10, 11)
            // 盾牌类 (stdmode: 12)
            // 头盔/斗笠 (stdmode: 15, 16)
            // 戒指 (stdmode: 22)
            // 手镯 (stdmode: 26)
            // 马牌 (stdmode: 28)
            // 气血石 (stdmode: 53)
            // 靴子 (stdmode: 62)
            // 腰带 (stdmode: 64)
            // 军鼓 (stdmode: 65)
            // 称号/项链 (stdmode: 71, 73, 74)
            if (stdmode == 10 || stdmode == 11 || stdmode == 12 || 
                stdmode == 15 || stdmode == 16 || stdmode == 22 || 
                stdmode == 26 || stdmode == 28 || stdmode == 30 || 
                stdmode == 53 || stdmode == 62 || stdmode == 63 || 
                stdmode == 64 || stdmode == 65 || stdmode == 70 || 
                stdmode == 71 || stdmode == 73 || stdmode == 74)
            {
                // The condition also matches 30, 63 and 70, which are not named in the comments
                // above; all listed codes share this armour-style list with defence and
                // magic-defence ranges.
                return new string[] 
                { 
                    "defense_range", "magic_defense_range", "attack_range", 
                    "magic_range", "taoism_range", "hp_increase", 
                    "mp_increase", "condition",
                    "separator",
                    "item_id", "item_type", "item_appearance", "item_looks",
                    "item_weight", "item_durability", "item_price", "item_stock", "item_color"
                };
            }
            
            // 药品类 (stdmode: 0, 1, 49 或其他未知类型)
            // 默认只显示基本信息
            return new string[] 
            { 
                "item_id", "item_type", "item_appearance", "item_looks",
                "item_weight", "item_durability", "item_price", "item_stock", "item_color"
            };
        }
        
        // ========================================
        // 格式化显示项目
        // ========================================
        private string FormatDisplayItem(System.Data.DataRow dataRow, string itemType, int stdmode)
        {
            // Each key reads fixed column names, and one column can feed several keys: ac appears
            // in "defense_range" and "luck", and shape in "trigger_type" and "item_appearance".
            switch (itemType)
            {
                // Ranges are printed as "low-high" from two columns; a missing column shows as 0,
                // e.g. "攻击：0-0".
                case "attack_range":
                    {
                        var dc = GetFieldValue(dataRow, "dc");
                        var dc2 = GetFieldValue(dataRow, "dc2");
                        return $"攻击：{dc}-{dc2}";
                    }
                    
                case "magic_range":
                    {
                        var mc = GetFieldValue(dataRow, "mc");
                        var mc2 = GetFieldValue(dataRow, "mc2");
                        return $"魔法：{mc}-{mc2}";
                    }
                    
                case "taoism_range":
                    {
                        var sc = GetFieldValue(dataRow, "sc");
                        var sc2 = GetFieldValue(dataRow, "sc2");
                        return $"道术：{sc}-{sc2}";
                    }
                    
                case "defense_range":
                    {
                        var ac = GetFieldValue(dataRow, "ac");
                        var ac2 = GetFieldValue(dataRow, "ac2");
                        return $"防御：{ac}-{ac2}";
                    }
                    
                case "magic_defense_range":
                    {
                        var mac = GetFieldValue(dataRow, "mac");
                        var mac2 = GetFieldValue(dataRow, "mac2");
                        return $"魔御：{mac}-{mac2}";
                    }
                    
                // For weapons, the ac column is shown on its own as luck instead of as the low end
                // of a defence range.
                case "luck":
                    {
                        var ac = GetFieldValue(dataRow, "ac");
                        return $"幸运：{ac}";
                    }
                    
                case "accuracy":
                    {
                        var ac2 = GetFieldValue(dataRow, "ac2");
                        return $"准确：{ac2}";
                    }
                    
                case "curse":
                    {
                        var mac = GetFieldValue(dataRow, "mac");
                        return $"诅咒：{mac}";
                    }
                    
                case "attack_speed":
                    {
                        var mac2 = GetFieldValue(dataRow, "mac2");
                        return $"攻速：{mac2}";
                    }

                // Delegates to FormatNeedCondition, which always returns a non-empty line, so
                // every list containing "condition" shows that line.
                case "condition":
                    {
                        return FormatNeedCondition(dataRow);
                    }
                    
                case "dynamic_ac":
                case "dynamic_ac2":
                case "dynamic_mac":
                case "dynamic_mac2":
                    {
                        // Strips the prefix to get the column name: "dynamic_mac2" reads column
                        // "mac2" and asks GetDynamicFieldName for "MAC2", which for stdmode 21
                        // gives "魔法恢复".
                        var fieldName = itemType.Replace("dynamic_", "");
                        var fieldValue = GetFieldValue(dataRow, fieldName);
                        // ToUpper is needed because GetDynamicFieldName matches upper-case names
                        // such as "AC2".
                        var displayName = GetDynamicFieldName(fieldName.ToUpper(), stdmode);
                        return $"{displayName}：{fieldValue}";
                    }
                    
                case "trigger_type":
                    {
                        var shape = GetFieldValue(dataRow, "shape");
                        // The trigger labels are looked up with the mixed-case keys "Shape" and
                        // "AniCount", matching the cases in GetDynamicFieldName.
                        var displayName = GetDynamicFieldName("Shape", stdmode);
                        return $"{displayName}：{shape}";
                    }
                    
                case "trigger_count":
                    {
                        var anicount = GetFieldValue(dataRow, "anicount");
                        var displayName = GetDynamicFieldName("AniCount", stdmode);
                        return $"{displayName}：{anicount}";
                    }
                    
                case "item_id":
                    {
                        var idx = GetFieldValue(dataRow, "idx");
                        return $"物品编号：{idx}";
                    }
                    
                case "item_type":
                    {
                        // The type name comes from the stdmode value itself, not from a column.
                        var typeName = GetItemTypeName(stdmode);
                        return $"物品类型：{typeName}";
                    }
                    
                case "item_appearance":
                    {
                        var shape = GetFieldValue(dataRow, "shape");
                        return $"物品外观：{shape}";
                    }
                    
                case "item_looks":
                    {
                        var looks = GetFieldValue(dataRow, "looks");
                        return $"物品内观：{looks}";
                    }
                    
                case "item_weight":
                    {
                        var weight = GetFieldValue(dataRow, "weight");
                        return $"物品重量：{weight}";
                    }
                    
                case "item_durability":
                    {
                        // Durability has its own formatter, FormatDurability, instead of an inline
                        // read.
                        return FormatDurability(dataRow);
                    }
                    
                case "hp_increase":
                    {
                        var hp = GetFieldValue(dataRow, "hp");
                        return $"HP   增加：{hp}";
                    }
                    
                case "mp_increase":
                    {
                        var mp = GetFieldValue(dataRow, "mp");
                        return $"MP  增加：{mp}";
                    }
                    
                case "item_price":
                    {
                        var price = GetFieldValue(dataRow, "price");
                        return $"出售价格：{price}";
                    }
                    
                case "item_stock":
                    {
                        var stock = GetFieldValue(dataRow, "stock");
                        return $"库 存  量 ：{stock}";
                    }
                    
                case "item_color":
                    {
                        var color = GetFieldValue(dataRow, "color");
                        return $"物品颜色：{color}";
                    }
                    
                case "衣服":
                    {
                        return "衣服：";
                    }
                    
                // Unknown keys give an empty string, which FormatItemDetails drops.
                default:
                    return "";
            }
        }
        
        // ========================================
        // 格式化持久显示
        // ========================================
        private string FormatDurability(System.Data.DataRow dataRow)
        {
            // Only the duramax column is read.
            var duramax = GetFieldValue(dataRow, "duramax");
            
            // 只显示 duramax 数值
            return $"物品持久：{duramax}";
        }
        
        // ========================================
        // 获取物品类型名称（中文）
        // ========================================
        private string GetItemTypeName(int stdmode)
        {
            // Codes without a case, such as 2, 19, 21 or 31, come back as the number: stdmode 21
            // shows "物品类型：21".
            switch (stdmode)
            {
                case 12: return "盾牌";
                case 15: return "头盔";
                case 16: return "斗笠面巾";
                case 22: return "戒指";
                case 26: return "手镯";
                case 28: return "马牌";
                case 53: return "气血石";
                case 62: return "靴子";
                case 64: return "腰带";
                case 65: return "军鼓";
                case 73: return "称号";
                case 5:
                case 6: return "武器";
                case 10:
                case 11: return "衣服";
                default: return stdmode.ToString();
            }
        }
        
        // ========================================
        // 获取Dynamic类型字段的显示名称
        // ========================================
        private string GetDynamicFieldName(string fieldName, int stdmode)
        {
            // stdmode 19: 酒（无 / 魔法躲避 / 诅咒 / 幸运）
            if (stdmode == 19)
            {
                // Each stdmode block maps the same upper-case names to its own labels. A name not
                // listed in a block, or any stdmode without a block, comes back unchanged, e.g.
                // "AC2" for stdmode 5.
                switch (fieldName)
                {
                    case "AC": return "无";
                    case "AC2": return "魔法躲避";
                    case "MAC": return "诅咒";
                    case "MAC2": return "幸运";
                    default: return fieldName;
                }
            }
            // stdmode 20: 毒（无 / 准确 / 无 / 敏捷）
            else if (stdmode == 20)
            {
                switch (fieldName)
                {
                    case "AC": return "无";
                    case "AC2": return "准确";
                    case "MAC": return "无";
                    case "MAC2": return "敏捷";
                    default: return fieldName;
                }
            }
            // stdmode 21: 生命丹（攻击速度+ / 体力恢复 / 攻击速度- / 魔法恢复）
            else if (stdmode == 21)
            {
                switch (fieldName)
                {
                    // For stdmode 21 the four columns become speed and recovery labels, so ac and
                    // mac carry opposite-signed speed values here.
                    case "AC": return "攻击速度+";
                    case "AC2": return "体力恢复";
                    case "MAC": return "攻击速度-";
                    case "MAC2": return "魔法恢复";
                    default: return fieldName;
                }
            }
            // stdmode 24: 宠物转生药（无 / 准确 / 无 / 敏捷）
            else if (stdmode == 24)
            {
                switch (fieldName)
                {
                    case "AC": return "无";
                    case "AC2": return "准确";
                    case "MAC": return "无";
                    case "MAC2": return "敏捷";
                    default: return fieldName;
                }
            }
            // stdmode 2: 触发类（触发类型 / 触发序号）
            else if (stdmode == 2)
            {
                // For stdmode 2 and 31 only Shape and AniCount are mapped; any other name passes
                // through.
                switch (fieldName)
                {
                    case "Shape": return "触发类型";
                    case "AniCount": return "触发序号";
                    default: return fieldName;
                }
            }
            // stdmode 31: 触发暗器（触发类型 / 触发序号）
            else if (stdmode == 31)
            {
                switch (fieldName)
                {
                    case "Shape": return "触发类型";
                    case "AniCount": return "触发序号";
                    default: return fieldName;
                }
            }
            // 其他类型返回原始字段名
            return fieldName;
        }
        

        
        // ========================================
        // 获取字段值（兼容不同数据库类型）
        // ========================================
        private string GetFieldValue(System.Data.DataRow dataRow, string fieldName)
        {
            try
            {
                // Any null link in the row, table or columns chain leads to the "0" below.
                if (dataRow?.Table?.Columns != null)
                {
                    // 处理不同数据源的列名格式
                    foreach (System.Data.DataColumn column in dataRow.Table.Columns)
                    {
                        // Matches names ignoring case and returns the first match in column order,
                        // so "StdMode" and "stdmode" read the same column.
                        if (string.Equals(column.ColumnName, fieldName, StringComparison.OrdinalIgnoreCase))
                        {
                            var value = dataRow[column.ColumnName];
                            // Null and DBNull become "0". So do a missing column and any
                            // exception, so callers never get null, and int.TryParse succeeds in
                            // those cases.
                            return (value == null || value == DBNull.Value) ? "0" : value.ToString();
                        }
                    }
                }
                return "0";
            }
            catch
            {
                return "0";
            }
        }
        

        
        // ========================================
        // 格式化特殊条件字段
        // ========================================
        private string FormatNeedCondition(System.Data.DataRow dataRow)
        {
            try
            {
                // Both values come through GetFieldValue, so missing columns reach the parser as
                // "0".
                var need = GetFieldValue(dataRow, "need");
                var needLevel = GetFieldValue(dataRow, "needlevel");
                
                // 使用独立的解析库
                var result = NeedConditionParser.ParseNeedCondition(need, needLevel);
                
                // An empty or null parser result falls back to the raw pair; need "3" and
                // needlevel "20" give "特殊条件：3-20".
                if (!string.IsNullOrEmpty(result))
                {
                    // Every return starts with "特殊条件：", the marker
                    // ApplyHyperlinkStyleToSpecialCondition searches for.
                    return "特殊条件：" + result;
                }
                
                // 默认返回未解析的原始值
                return "特殊条件：" + need + "-" + needLevel;
            }
            catch
            {
                // Matches what the raw fallback would print for two missing columns.
                return "特殊条件：0-0";
            }
        }
        
        // ========================================
        // 更新编辑区内容
        // ========================================
        private void UpdateEditContent(string content, System.Data.DataRow dataRow = null)
        {
            // After unbinding, the text box is null and updates are dropped.
            if (_editTextBox == null) return;
            
            try
            {
                // 立即更新DataRow引用，确保同步
                _currentDataRow = dataRow;
                
                // FormatItemDetails never returns an empty string, so the selection path always
                // takes the else branch.
                if (string.IsNullOrEmpty(content))
                {
                    // Shows the prompt, turns inline editing off by passing a null row, and hides
                    // the jump button.
                    _editTextBox.Text = "请选择物品以查看其详细信息。";
                    // 清除编辑状态
                    InlineEditingExtension.UpdateDataRow(_editTextBox, null);
                    if (_jumpButton != null)
                    {
                        _jumpButton.Visible = false;
                    }
                }
                else
                {
                    // The style is applied after each Text assignment, here and in OnDataChanged,
                    // so every new text gets the blue underlined condition line.
                    _editTextBox.Text = content;
                    
                    // 应用特殊条件超链接样式（蓝色+下划线）
                    ApplyHyperlinkStyleToSpecialCondition(_editTextBox);
                    
                    // 如果提供了DataRow，启用内联编辑功能
                    if (dataRow != null)
                    {
                        // Inline editing is enabled only when a row is supplied; the text alone is
                        // not editable back to data.
                        InlineEditingExtension.EnableInlineEditing(_editTextBox, dataRow);
                        
                        // 订阅编辑完成事件，当编辑区修改后刷新显示
                        InlineEditingExtension.OnDataChanged -= OnDataChanged;
                        // Removing before adding keeps exactly one subscription of this instance's
                        // handler on the static event, however many rows are selected.
                        InlineEditingExtension.OnDataChanged += OnDataChanged;
                    }
                    
                    // 更新跳转按钮显示状态
                    UpdateJumpButtonVisibility(dataRow);
                }
                
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }
        
        // ========================================
        // 数据更改事件处理
        // ========================================
        private void OnDataChanged(string fieldName, string newValue)
        {
            // Handles two kinds of notice: the "refresh_display" name only redraws, and any other
            // field name saves and then redraws.
            try
            {
                // 如果是刷新显示请求，重新格式化编辑区内容
                if (fieldName == "refresh_display" && _editTextBox != null)
                {
                    // 获取当前编辑的DataRow（从EditTextBox的Tag中获取）
                    var currentRow = _editTextBox.Tag as System.Data.DataRow;
                    // Takes the row from the text box's Tag rather than _currentDataRow; if Tag
                    // holds no DataRow, the refresh is skipped.
                    if (currentRow != null)
                    {
                        var formattedContent = FormatItemDetails(currentRow);
                        _editTextBox.Text = formattedContent;
                        // The text was just replaced, so the condition line is styled again.
                        ApplyHyperlinkStyleToSpecialCondition(_editTextBox);
                    }
                }
                // 如果修改了其他字段（非refresh_display），自动保存到DataSource
                else if (fieldName != "refresh_display" && _currentDataRow != null)
                {
                    // Logs before and after saving, so a missing second log line shows that the
                    // save threw.
                    System.Console.WriteLine($"[编辑区保存] 准备保存字段 '{fieldName}' 的修改");
                    
                    // 获取正确的DataGridView
                    var dataGridView = _itemDataGridView;
                    // With no bound grid, the change is neither saved nor redisplayed here.
                    if (dataGridView != null)
                    {
                        // 标记DataRow为已修改，确保保存时会被包括
                        if (_currentDataRow.RowState == DataRowState.Unchanged)
                        {
                            // DataRow.SetModified throws unless the row is Unchanged; rows already
                            // Added or Modified keep their state.
                            _currentDataRow.SetModified();
                        }
                        
                        // 执行保存
                        DatabaseCrudManager.SaveChangesToDatabase(dataGridView, "物品数据库");
                        System.Console.WriteLine($"[编辑区保存] 字段 '{fieldName}' 保存完成");
                        
                        // 刷新编辑区显示以反映最新数据
                        if (_editTextBox != null && _currentDataRow != null)
                        {
                            // Formats from _currentDataRow so the text shows the values as they
                            // were saved.
                            var formattedContent = FormatItemDetails(_currentDataRow);
                            _editTextBox.Text = formattedContent;
                            ApplyHyperlinkStyleToSpecialCondition(_editTextBox);
                            System.Console.WriteLine("[编辑区保存] 编辑区显示已刷新");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only reach the console; the edit area keeps whatever text it had.
                System.Console.WriteLine($"[错误] 处理数据更改失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 更新跳转按钮的显示状态
        /// </summary>
        private void UpdateJumpButtonVisibility(System.Data.DataRow dataRow)
        {
            // A null row leaves the current visibility unchanged.
            if (_jumpButton == null || dataRow == null)
                return;
                
            try
            {
                // 检查是否为触发道具类型
                var stdmodeStr = GetFieldValue(dataRow, "stdmode");
                // Visible only for stdmode 2 or 31, the same codes that get trigger keys in
                // GetDisplayItemsForType. A missing stdmode column reads as "0" and hides the
                // button.
                if (int.TryParse(stdmodeStr, out int stdmode))
                {
                    bool isTriggerItem = stdmode == 2 || stdmode == 31;
                    _jumpButton.Visible = isTriggerItem;
                }
                else
                {
                    _jumpButton.Visible = false;
                }
            }
            catch
            {
                // Any failure hides the button, so a jump is never offered for a row that could
                // not be classified.
                _jumpButton.Visible = false;
            }
        }
        
        // ========================================
        // 对特殊条件文本应用超链接样式
        // ========================================
        private void ApplyHyperlinkStyleToSpecialCondition(RichTextBox textBox)
        {
            try
            {
                string text = textBox.Text;
                // Finds only the first "特殊条件：", which FormatNeedCondition puts at the start of its
                // line.
                int startIndex = text.IndexOf("特殊条件：");
                
                if (startIndex >= 0)
                {
                    // 找到"特殊条件："所在行的起始位置
                    int lineStart = text.LastIndexOf('\n', startIndex);
                    // LastIndexOf from startIndex finds the newline ending the previous line; -1
                    // means the marker is on the first line. In "A\nB特殊条件：x\nC" startIndex is 3
                    // and lineStart is 2.
                    if (lineStart < 0) lineStart = 0;
                    else lineStart++; // 跳过换行符本身
                    
                    // 找到这一行的结束位置（下一个换行符或文本末尾）
                    int lineEnd = text.IndexOf('\n', startIndex);
                    // Continuing that example, the next newline is at 9, so the selected length is
                    // 7 and covers "B特殊条件：x".
                    if (lineEnd < 0) lineEnd = text.Length;
                    
                    // 计算该行的长度
                    int lineLength = lineEnd - lineStart;
                    
                    // 选择该行的内容
                    textBox.Select(lineStart, lineLength);
                    
                    // 设置超链接样式：蓝色字体 + 下划线
                    textBox.SelectionColor = System.Drawing.Color.Blue;
                    // Builds the underlined font from the selection's font, or from the box font
                    // when SelectionFont is null because the range mixes fonts. The new style
                    // replaces the old one rather than adding to it.
                    textBox.SelectionFont = new System.Drawing.Font(
                        textBox.SelectionFont ?? textBox.Font, 
                        System.Drawing.FontStyle.Underline);
                    
                    // 重置选择，避免影响后续操作
                    textBox.Select(textBox.TextLength, 0);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[错误] 应用超链接样式失败: {ex.Message}");
            }
        }
        
        // ========================================
        // 创建跳转按钮
        // ========================================
        private void CreateJumpButton()
        {
            // Without a container there is no anchor for placing the button.
            if (_editContainer == null) 
                return;
                
            // 获取编辑区域的父容器(一般是Panel1)
            var parentPanel = _editContainer.Parent as Panel;
            // The button goes into the container's parent so it can sit above the edit area. If
            // the parent is not a Panel, no button is made and any earlier one stays.
            if (parentPanel == null)
                return;
                
            // 清理旧按钮（防止重复创建）
            if (_jumpButton != null)
            {
                // Removes and disposes a button from an earlier bind, so repeated binds leave only
                // one in the panel.
                if (_jumpButton.Parent != null)
                {
                    _jumpButton.Parent.Controls.Remove(_jumpButton);
                }
                _jumpButton.Dispose();
            }
            
            // 获取当前DPI缩放比例
            float dpiScaleFactor = GetCurrentDpiScaleFactor();
            
            // 计算缩放后的尺寸和位置
            int buttonWidth = dpiScaleFactor < 0.8f ? 80 : (int)(120 * dpiScaleFactor);
            // Below a factor of 0.8 fixed sizes are used; otherwise sizes scale. A factor of 1.333
            // gives a 160 by 37 button, a 10-pixel margin and a font of about 10.7.
            int buttonHeight = dpiScaleFactor < 0.8f ? 24 : (int)(28 * dpiScaleFactor);
            int marginRight = dpiScaleFactor < 0.8f ? 5 : (int)(8 * dpiScaleFactor);
            
            // 按钮位置：在编辑区域上方右侧
            int buttonY = _editContainer.Top - buttonHeight - 2;
            
            // 缩放字体大小
            float fontSize = dpiScaleFactor < 0.8f ? 7f : 8f * dpiScaleFactor;
            
            // The location is in the parent's coordinates, like _editContainer.Top. With a parent
            // 800 wide, a container top of 100 and a factor of 1.0, the button lands at (672, 70).
            _jumpButton = new Button
            {
                Text = "跳转触发函数",
                Size = new System.Drawing.Size(buttonWidth, buttonHeight),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,  // 锚定右上角，跟随父容器调整
                Location = new System.Drawing.Point(parentPanel.Width - marginRight - buttonWidth, buttonY),
                Visible = false,  // 默认隐藏
                BackColor = System.Drawing.Color.FromArgb(255, 255, 255),
                ForeColor = System.Drawing.Color.FromArgb(0, 120, 215),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Microsoft YaHei", fontSize, System.Drawing.FontStyle.Regular),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                Margin = System.Windows.Forms.Padding.Empty,
                Padding = System.Windows.Forms.Padding.Empty
            };
            
            // 取消边框
            _jumpButton.FlatAppearance.BorderSize = 0;
            

            // The handler reads _currentDataRow when clicked, not the row that was current when
            // the button was made.
            _jumpButton.Click += JumpButton_Click;
            
            // 将按钮添加到父容器（Panel1），而不是编辑区域
            parentPanel.Controls.Add(_jumpButton);
            // Keeps the button above sibling controls that may overlap its spot in the panel.
            _jumpButton.BringToFront();
        }
        
        // ========================================
        // 跳转按钮点击事件
        // ========================================
        private void JumpButton_Click(object sender, EventArgs e)
        {
            // Uses the row last shown in the edit area, not the grid's current row.
            if (_currentDataRow == null)
                return;
                
            try
            {
                // 获取anicount字段值
                var anicountStr = GetFieldValue(_currentDataRow, "anicount");
                // A missing or null anicount reads as "0", which parses, so the warning appears
                // only for empty or non-numeric text. An anicount of 7 targets "[@StdModeFunc7]".
                if (string.IsNullOrEmpty(anicountStr) || !int.TryParse(anicountStr, out int anicount))
                {
                    MessageBox.Show("无法获取有效的触发序号", "跳转失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                // 获取主UI路径
                string basePath = GetMainUIPath();
                // The base path is the text of a text box on the main form; empty means no form,
                // no such box, or no text.
                if (string.IsNullOrEmpty(basePath))
                {
                    MessageBox.Show("无法获取主UI路径", "跳转失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                // 拼接QFunction文件路径
                var qPath = System.IO.Path.Combine(basePath, "Mir200", "Envir", "Market_Def", "QFunction-0.txt");
                
                
                // Checked before any opening attempt, so a missing file never launches an editor.
                if (!System.IO.File.Exists(qPath))
                {
                    MessageBox.Show($"文件不存在：{qPath}", "跳转失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                // 打开文件并定位到目标位置
                OpenFileAndLocate(qPath, $"[@StdModeFunc{anicount}]");
            }
            catch (Exception ex)
            {
                // Catches errors not already handled in OpenFileAndLocate and reports them in a
                // dialog.
                MessageBox.Show($"跳转过程中发生错误：{ex.Message}", "跳转失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // ========================================
        // 获取主UI路径
        // ========================================
        private string GetMainUIPath()
        {
            try
            {
                // 查找Form1实例并获取basePath
                var mainForm = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                if (mainForm != null)
                {
                    // Controls.Find with true searches nested containers, so the text box may sit
                    // inside any panel of the form.
                    var textBox = mainForm.Controls.Find("textBox1", true).FirstOrDefault() as TextBox;
                    // A found control that is not a TextBox also yields an empty string.
                    return textBox?.Text ?? "";
                }
                return "";
            }
            catch
            {
                return "";
            }
        }
        
        // ========================================
        // 打开文件并定位到指定内容
        // ========================================
        private void OpenFileAndLocate(string filePath, string searchText)
        {
            // Tries each way in order and stops at the first that reports success. The first
            // returns true once Notepad starts, and the second returns false only when it throws,
            // so the third and fourth are reached only after exceptions.
            try
            {
                // 方案1：使用Win32 API直接控制记事本选中文本（最快）
                if (TryOpenWithWin32Selection(filePath, searchText))
                {
                    return; // 成功！直接返回
                }
                
                // 方案2：临时文件+标记法（备用方案）
                if (TryOpenWithEnhancedTempFile(filePath, searchText))
                {
                    return; // 成功打开
                }
                
                // 方案3：使用默认编辑器（如InkWise）
                if (TryOpenWithDefaultEditor(filePath, searchText))
                {
                    return; // 成功打开
                }
                
                // 方案4：都失败了才使用编程内置查看器
                if (TryReadFileWithEncodingDetection(filePath, out string fileContent, out Encoding usedEncoding))
                {
                    // 查找目标文本的位置
                    int searchIndex = fileContent.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                    
                    // 显示带高亮和自动定位的查看器
                    ShowTextViewerWithSelection(filePath, fileContent, searchText, searchIndex);
                }
                else
                {
                    // Reached when every candidate encoding fails or the file cannot be read.
                    MessageBox.Show("无法读取文件，可能存在编码问题", "读取失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开文件失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // ========================================
        // 方案1：使用Win32 API控制记事本选中文本（推荐）
        // ========================================
        private bool TryOpenWithWin32Selection(string filePath, string searchText)
        {
            try
            {
                // 先读取文件确定编码和目标位置
                if (TryReadFileWithEncodingDetection(filePath, out string fileContent, out Encoding encoding))
                {
                    // The match ignores case; its index is a character offset in the decoded text,
                    // which is what EM_SETSEL later receives.
                    int searchIndex = fileContent.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                    
                    if (searchIndex < 0)
                    {
                        // Returning false hands over to the temp-file way, which opens the
                        // original file without markers.
                        return false; // 未找到搜索文本，使用其他方案
                    }
                    
                    // 启动记事本
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "notepad.exe",
                        Arguments = $"\"{filePath}\"",
                        UseShellExecute = true
                    };
                    
                    // With UseShellExecute, Process.Start can return null when no new process is
                    // created; that counts as failure.
                    var process = System.Diagnostics.Process.Start(psi);
                    
                    if (process == null)
                    {
                        return false;
                    }
                    
                    // 等待记事本窗口出现并加载完成（延长等待时间，确保文件完全加载）
                    System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ =>
                    {
                        // Runs on a thread-pool thread after 1.5 seconds and is not awaited, so
                        // this method has already returned true, and later failures only reach the
                        // console.
                        try
                        {
                            ControlNotepadSelection(searchText, searchIndex);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine($"Win32控制记事本失败: {ex.Message}");
                        }
                    });
                    
                    // Success here means only that Notepad was started; the selection may still
                    // not happen.
                    return true;
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }
        
        // ========================================
        // 控制记事本选中文本（Win32 API核心实现）
        // ========================================
        private void ControlNotepadSelection(string searchText, int searchIndex)
        {
            // 查找记事本窗口（支持新版UWP记事本和经典记事本）
            IntPtr notepadHwnd = FindWindow("Notepad", null);
            
            // 如果没找到Notepad类名，尝试UWP应用窗口
            if (notepadHwnd == IntPtr.Zero)
            {
                // Falls back to the first top-level window of class ApplicationFrameWindow.
                // Windows are matched by class only, not by the process started earlier.
                notepadHwnd = FindWindow("ApplicationFrameWindow", null);
            }
            
            if (notepadHwnd == IntPtr.Zero)
            {
                // No matching window means nothing is selected, and no message is shown.
                return;
            }
            
            // 查找编辑控件
            IntPtr editControl = FindWindowEx(notepadHwnd, IntPtr.Zero, "Edit", null);
            
            // 如果没找到Edit控件，尝试其他控件类型
            if (editControl == IntPtr.Zero)
            {
                // A second try with class RichEditD2DPT when the found window has no Edit child.
                editControl = FindWindowEx(notepadHwnd, IntPtr.Zero, "RichEditD2DPT", null);
            }
            
            if (editControl == IntPtr.Zero)
            {
                // Without a text control, the window stays open with no selection.
                return;
            }
            
            // 激活记事本窗口
            SetForegroundWindow(notepadHwnd);
            
            // 计算选择范围（搜索目标文本的开始和结束位置）
            IntPtr start = new IntPtr(searchIndex);
            // The end offset is exclusive: "[@StdModeFunc7]" found at index 120 selects 120 up to
            // 135.
            IntPtr end = new IntPtr(searchIndex + searchText.Length);
            
            // 使用EM_SETSEL消息设置选中范围
            SendMessage(editControl, EM_SETSEL, start, end);
            
            // 滚动到选中位置（确保用户能看到）
            SendMessage(editControl, EM_SCROLLCARET, IntPtr.Zero, IntPtr.Zero);
        }
        
        // ========================================
        // 方案2：临时文件+标记法（备用方案）
        // ========================================
        private bool TryOpenWithEnhancedTempFile(string filePath, string searchText)
        {
            try
            {
                // 读取原文件
                if (!TryReadFileWithEncodingDetection(filePath, out string fileContent, out Encoding encoding))
                {
                    // 如果读取失败，直接打开原文件
                    System.Diagnostics.Process.Start("notepad.exe", $"\"{filePath}\"");
                    // If the file cannot be decoded, it is still opened unchanged in Notepad and
                    // success is reported, so the later ways are not tried.
                    return true;
                }
                
                // 查找目标文本
                int searchIndex = fileContent.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                
                if (searchIndex < 0)
                {
                    // 没找到目标文本，直接打开原文件
                    System.Diagnostics.Process.Start("notepad.exe", $"\"{filePath}\"");
                    // The same happens when the label is not in the file: the original opens and
                    // the method reports success.
                    return true;
                }
                
                // 创建临时文件
                var tempDir = System.IO.Path.GetTempPath();
                // The name carries a timestamp to the second, so two jumps within one second write
                // to the same temp file.
                var tempFileName = $"QFunction_Jump_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                var tempFilePath = System.IO.Path.Combine(tempDir, tempFileName);
                
                // 在文件内容中插入醒目的标记
                var marker = new string('=', 50);
                var headerMarker = $"\n{marker}\n>>> 目标函数位置 <<<\n{marker}\n";
                // The footer is inserted first, at the end of the match, so inserting the header
                // at searchIndex afterwards does not move it. In the other order the footer would
                // land inside the shifted text.
                var footerMarker = $"\n{marker}\n^^^ 目标函数位置 ^^^\n{marker}\n";
                
                // 在目标文本前后插入标记
                var modifiedContent = fileContent.Insert(searchIndex + searchText.Length, footerMarker)
                                                 .Insert(searchIndex, headerMarker);
                
                // 写入临时文件
                System.IO.File.WriteAllText(tempFilePath, modifiedContent, encoding);
                
                // 使用记事本打开临时文件（更简单直接）
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = $"\"{tempFilePath}\"",
                    UseShellExecute = true
                };
                
                // The copy is written in the encoding that decoded the original, and Notepad opens
                // the copy, so edits made there do not reach the real file.
                System.Diagnostics.Process.Start(psi);
                
                // 5分钟后自动删除临时文件
                System.Threading.Tasks.Task.Delay(300000).ContinueWith(_ =>
                {
                    // Deletion runs on a thread-pool thread after 300000 ms, five minutes; errors
                    // such as the file still being locked are ignored.
                    try { if (System.IO.File.Exists(tempFilePath)) System.IO.File.Delete(tempFilePath); }
                    catch { }
                });
                
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        // ========================================
        // 方案3：使用默认编辑器打开（如InkWise）
        // ========================================
        private bool TryOpenWithDefaultEditor(string filePath, string searchText)
        {
            try
            {
                // 使用系统默认关联的程序打开
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true,
                    Verb = "open" // 尝试使用"打开"动作
                };
                
                // The file opens in whatever program is associated with its extension. The cursor
                // cannot be placed there, so only a hint with the text to search for is shown.
                System.Diagnostics.Process.Start(psi);
                
                // 显示搜索提示
                ShowSearchHint(searchText);
                
                return true;
            }
            catch
            {
                // Returns false only when the shell cannot start the associated program.
                return false;
            }
        }
        
        // ========================================
        // 智能文件读取（自动检测编码）
        // ========================================
        private bool TryReadFileWithEncodingDetection(string filePath, out string fileContent, out Encoding usedEncoding)
        {
            fileContent = null;
            // Both outputs are set before anything can throw, so every failure return leaves them
            // null.
            usedEncoding = null;
            
            // The CodePagesEncodingProvider registration below is needed for gb2312 and gbk on
            // .NET Core and later, and it is repeated on every call.
            try
            {
                // 确保编码支持已注册
                Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                
                // 定义候选编码列表：游戏文件最常见是GB2312/GBK
                var candidateEncodings = new[] 
                { 
                    "gb2312",       // 最常见：简体中文传统编码
                    "utf-8",        // 现代UTF-8
                    "gbk",          // 扩展GB2312
                    "utf-16"        // Unicode
                };
                
                // 使用编码缓存，避免重复创建编码对象
                var encodingCache = GetEncodingCache();
                
                // 依次尝试各编码
                foreach (string encodingName in candidateEncodings)
                {
                    try
                    {
                        // The cache is first built after the provider is registered, which
                        // GetEncoding("gb2312") requires.
                        var encoding = encodingCache[encodingName];
                        // Each candidate rereads the whole file. The first whose first 1000
                        // characters pass ContainsGarbledTextFast wins, so gb2312 is chosen
                        // whenever its decoding shows no flagged character.
                        var content = File.ReadAllText(filePath, encoding);
                        
                        // 快速验证：只检查前1000个字符
                        if (!ContainsGarbledTextFast(content))
                        {
                            fileContent = content;
                            usedEncoding = encoding;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // A read or decode error moves on to the next candidate instead of ending
                        // the search.
                        continue;
                    }
                }
                
                // All candidates failing the check or throwing leaves both outputs null.
                return false;
            }
            catch
            {
                return false;
            }
        }
        
        // ========================================
        // 获取编码缓存（避免重复创建编码对象）
        // ========================================
        private System.Collections.Generic.Dictionary<string, System.Text.Encoding> GetEncodingCache()
        {
            // Built once and shared by all instances through the static field; later calls return
            // the same dictionary.
            if (_encodingCache == null)
            {
                _encodingCache = new System.Collections.Generic.Dictionary<string, System.Text.Encoding>
                {
                    { "gb2312", System.Text.Encoding.GetEncoding("gb2312") },
                    { "utf-8", System.Text.Encoding.UTF8 },
                    { "gbk", System.Text.Encoding.GetEncoding("gbk") },
                    { "utf-16", System.Text.Encoding.Unicode }
                };
            }
            return _encodingCache;
        }
        
        // ========================================
        // 快速乱码检测（只检查前1000个字符）
        // ========================================
        private bool ContainsGarbledTextFast(string text)
        {
            // Empty text counts as clean, so an empty file is accepted with the first encoding
            // tried.
            if (string.IsNullOrEmpty(text))
                return false;
            
            // 只检查前1000个字符，而不是整个文件
            int checkLength = Math.Min(text.Length, 1000);
            
            for (int i = 0; i < checkLength; i++)
            {
                char c = text[i];
                
                // 替换字符通常表示编码错误
                if (c == 0xFFFD)
                    return true;
                
                // 某些控制字符可能表示错误的编码，但排除换行符
                if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
                    return true;
            }
            
            // No replacement character and no control character except CR, LF or tab was found in
            // the checked prefix.
            return false;
        }
        

        
        // ========================================
        // 显示搜索提示
        // ========================================
        private void ShowSearchHint(string searchText)
        {
            // A non-modal, topmost hint that closes itself after 3 seconds or when OK is clicked.
            var hintForm = new Form
            {
                Text = "搜索提示",
                Size = new System.Drawing.Size(350, 120),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true
            };
            
            var label = new Label
            {
                Text = $"文件已打开，请使用 Ctrl+F 搜索：\n\n{searchText}",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Microsoft YaHei", 10F)
            };
            
            // Fixed pixel size and location, unlike the DPI-scaled jump button.
            var closeButton = new Button
            {
                Text = "确定",
                Size = new System.Drawing.Size(80, 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new System.Drawing.Point(250, 50)
            };
            closeButton.Click += (s, e) => hintForm.Close();
            
            hintForm.Controls.Add(label);
            hintForm.Controls.Add(closeButton);
            
            // 3秒后自动关闭
            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
            // The timer is stopped before closing, so Tick does not fire again on a closed form.
            timer.Tick += (s, e) => 
            {
                timer.Stop();
                hintForm.Close();
            };
            timer.Start();
            
            // Show rather than ShowDialog, so the call returns at once and the editor opened just
            // before stays usable.
            hintForm.Show();
        }
        
        // ========================================
        // 显示带选中文本的文本查看器
        // ========================================
        private void ShowTextViewerWithSelection(string filePath, string fileContent, string searchText, int searchIndex)
        {
            try
            {
                var form = new Form
                {
                    Text = $"QFunction文件查看器 - {Path.GetFileName(filePath)}",
                    Size = new System.Drawing.Size(900, 700),
                    StartPosition = FormStartPosition.CenterScreen,
                    MinimumSize = new System.Drawing.Size(600, 400)
                };
                
                // 创建标题栏显示搜索信息
                var titleBar = new ToolStrip { Dock = DockStyle.Top };
                var searchInfo = new ToolStripLabel("搜索目标：");
                var targetText = new ToolStripLabel(searchText) 
                { 
                    Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.Blue
                };
                titleBar.Items.Add(searchInfo);
                titleBar.Items.Add(targetText);
                
                // The status shows whether searchIndex is non-negative; OpenFileAndLocate passes
                // -1 when the label is not in the text.
                if (searchIndex >= 0)
                {
                    var status = new ToolStripLabel(" ✓ 已找到并选中") 
                    { 
                        ForeColor = System.Drawing.Color.Green 
                    };
                    titleBar.Items.Add(status);
                }
                else
                {
                    var status = new ToolStripLabel(" ✗ 未找到目标文本") 
                    { 
                        ForeColor = System.Drawing.Color.Red 
                    };
                    titleBar.Items.Add(status);
                }
                
                // Read-only with a fixed-width font and no word wrap, so lines keep their original
                // layout.
                var textBox = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    Font = new System.Drawing.Font("Consolas", 10F), // 使用等宽字体
                    WordWrap = false, // 禁用自动换行以保持原始格式
                    Text = fileContent,
                    BackColor = System.Drawing.Color.White
                };
                
                // 如果找到了目标文本，选中并高亮显示
                if (searchIndex >= 0)
                {
                    // Selects the match by character offset, paints it yellow and scrolls to it;
                    // nothing happens when the label was not found.
                    textBox.Select(searchIndex, searchText.Length);
                    textBox.SelectionBackColor = System.Drawing.Color.Yellow;
                    textBox.SelectionColor = System.Drawing.Color.Black;
                    textBox.ScrollToCaret(); // 滚动到选中位置
                    textBox.Focus(); // 设置焦点
                }
                
                // The text box is added before the tool strip because the control added last docks
                // first. The strip takes the top edge and the Fill box takes the rest instead of
                // lying underneath it.
                form.Controls.Add(textBox);
                form.Controls.Add(titleBar);
                form.Show();
                form.BringToFront();
            }
            catch (Exception ex)
            {
                // Errors building the viewer are reported in a dialog rather than passed back to
                // OpenFileAndLocate.
                MessageBox.Show($"显示文本查看器失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
