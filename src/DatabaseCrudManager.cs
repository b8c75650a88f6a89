/*
 * Static helpers that let a WinForms grid add, delete and save rows of its bound DataTable and
 * push those changes to the database through one shared IDatabaseAdapter. Grid actions such as
 * AddNewRecord and DeleteSelectedRecord work on the DataTable's rows and row states. SaveChanges,
 * and DeleteSelectedRecord right after it deletes, send the pending rows through SaveToDatabase.
 * For XLS adapters, SaveToDatabase hands the whole table over by reflection; for other adapters,
 * SaveWithAdapter turns each changed row into an adapter insert, update or delete. The adapter and
 * CurrentDatabasePath are static state shared by every caller, so SetCurrentAdapter must run
 * before any save. Rows without a usable key value are matched by a ROWID looked up before
 * deletion, or else by their non-empty original values.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace AldaLia
{
    /// <summary>
    /// All members are static, so one adapter, one SQLite connection and one database path serve
    /// every grid in the process. Several members show message boxes and change DataGridView state,
    /// which WinForms requires to happen on the thread that created the grid.
    /// </summary>
    public static class DatabaseCrudManager
    {
        // 当前数据库路径
        public static string CurrentDatabasePath { get; set; } = string.Empty;

        // 当前数据库适配器实例
        private static IDatabaseAdapter? _currentAdapter = null;

        /// <summary>
        /// 设置当前数据库适配器
        /// </summary>
        public static void SetCurrentAdapter(IDatabaseAdapter adapter)
        {
            // 释放旧的适配器
            if (_currentAdapter != null && _currentAdapter != adapter)
            {
                // The replaced adapter is not disposed when the same instance is passed again, so
                // re-setting the current adapter never disposes the one being kept. Any exception
                // from Dispose is swallowed, so the new adapter is still installed.
                try
                {
                    _currentAdapter.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // From here on every save, insert, update and delete in this class goes through this
            // instance. A different previous adapter has just been disposed and should not be used
            // by callers that still hold it.
            _currentAdapter = adapter;
        }

        /// <summary>
        /// 获取当前数据库适配器
        /// </summary>
        public static IDatabaseAdapter? GetCurrentAdapter()
        {
            // Returns null until SetCurrentAdapter has been called. The instance stays owned by
            // this class, which disposes it when a different adapter replaces it.
            return _currentAdapter;
        }

        // 持久化的SQLite连接（静态，整个应用程序生命周期保持）
        private static SqliteConnection? _sqliteConnection = null;


        // 数据适配器注册表（已废弃，保留用于兼容）
        [Obsolete]
        private static readonly Dictionary<string, object> _dataAdapters = new Dictionary<string, object>();

        // 数据表缓存
        private static readonly Dictionary<DataGridView, DataTable> _dataTableCache = new Dictionary<DataGridView, DataTable>();

        // 已废弃的方法，保留用于兼容性


        [Obsolete("此方法已废弃，请使用适配器模式")]
        public static void RegisterDataAdapter(string tableName, object adapter)
        {
            // 已废弃，不再使用
        }

        [Obsolete("此方法已废弃")]
        public static void ClearDataAdapters()
        {
            // 已废弃，不再使用
        }

        /// <summary>
        /// 初始化持久化的SQLite连接（数据库加载后调用）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        public static void InitializePersistentConnection(string databasePath)
        {
            // Every failure here is swallowed. If the constructor throws, the field still refers
            // to the old, disposed connection. If Open throws, the field refers to a new
            // connection that is not open, so users of GetPersistentConnection should check its
            // State.
            try
            {
                // 关闭已有连接
                _sqliteConnection?.Close();
                // Closing and disposing release the old connection before the field is
                // overwritten. On the first call the field is null, and the null-conditional calls
                // do nothing.
                _sqliteConnection?.Dispose();

                // 创建新的持久化连接
                _sqliteConnection = new SqliteConnection($"Data Source={databasePath};");
                // The path goes into the connection string exactly as given. The opened connection
                // stays open after this method returns and is kept until the next call replaces
                // it.
                _sqliteConnection.Open();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取持久化的SQLite连接
        /// </summary>
        public static SqliteConnection? GetPersistentConnection()
        {
            // Returns the shared connection without checking its state, and it is null before the
            // first InitializePersistentConnection call. Callers must not dispose it, because this
            // class keeps handing out the same instance.
            return _sqliteConnection;
        }

        // 显示已注册的适配器（调试用）
        public static void ShowRegisteredAdapters()
        {
            foreach (var adapter in _dataAdapters.Keys)
            {
            }
        }

        /// <summary>
        /// 添加新记录 (Insert操作)
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <param name="tableName">表名</param>
        public static void AddNewRecord(DataGridView dataGridView, string tableName)
        {
            // Everything below is wrapped, so any exception ends in one error box instead of
            // reaching the caller's event handler.
            try
            {
                // A null grid, or a grid without a data source, stops here with an information
                // box. A data source that is neither a DataTable nor a BindingSource passes this
                // check but matches neither branch below, so nothing is added.
                if (dataGridView?.DataSource == null)
                {
                    MessageBox.Show("没有可用的数据表", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 使用数据表的DataRow直接操作，避免直接操作DataGridView

                // 获取数据表
                DataTable? dataTable = dataGridView.DataSource as DataTable;
                // Working on the DataTable rather than on the grid keeps the new row in Added
                // state. A later SaveChanges therefore turns it into an insert through
                // InsertRowWithAdapter.
                if (dataTable != null)
                {
                    // 确定插入位置（当前选中行的位置）
                    int insertIndex = 0;
                    // insertIndex is the position in the DataTable. newRowIndex only decides
                    // whether the deferred focus step is scheduled, and it is recomputed from the
                    // bound row inside the timer. With no selected row and no current row both
                    // stay 0, so the row goes to the top of the table.
                    int newRowIndex = 0;

                    // Example: a grid bound to 5 rows plus the new-row placeholder has Rows.Count
                    // 6. Selecting grid row 5, the placeholder, appends at DataTable index 5.
                    // Selecting grid row 2 inserts at DataTable index 2 and pushes the old row 2
                    // down. When several rows are selected, only the first entry of SelectedRows
                    // is used.
                    if (dataGridView.SelectedRows.Count > 0)
                    {
                        int selectedIndex = dataGridView.SelectedRows[0].Index;

                        // 如果选中的是最后一行（导航行/空行），应该追加到数据末尾
                        if (selectedIndex == dataGridView.Rows.Count - 1)
                        {
                            // 最后一行是导航行，直接追加到数据表末尾
                            insertIndex = dataTable.Rows.Count;
                            newRowIndex = insertIndex;
                        }
                        else
                        {
                            // 正常选中的数据行，插入到该行位置
                            insertIndex = Math.Max(0, selectedIndex);
                            newRowIndex = insertIndex;
                        }
                    }
                    else if (dataGridView.CurrentRow != null)
                    {
                        // CurrentRow is used only when no whole row is selected, for example after
                        // a single cell click. The same last-row test and position rule apply.
                        int currentIndex = dataGridView.CurrentRow.Index;

                        // 如果当前行是最后一行（导航行），应该追加到数据末尾
                        if (currentIndex == dataGridView.Rows.Count - 1)
                        {
                            insertIndex = dataTable.Rows.Count;
                            newRowIndex = insertIndex;
                        }
                        else
                        {
                            insertIndex = Math.Max(0, currentIndex);
                            newRowIndex = insertIndex;
                        }
                    }

                    // 在DataTable上创建新行
                    System.Data.DataRow newDataRow = dataTable.NewRow();

                    // 根据表名设置默认值，避免使用""而是使用合适的默认值
                    // 自增列和特殊列（如Identity）不能插入值
                    var autoIncrementColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "rowid", "M_ID", "AutoNumber", "Identity" };

                    // NewRow has already filled any column that defines a DataColumn.DefaultValue,
                    // so only columns still holding DBNull get a value here. Auto-increment names
                    // are matched ignoring case and are left DBNull.
                    foreach (System.Data.DataColumn column in dataTable.Columns)
                    {
                        // 只处理DBNull（未赋值的列），不赋值给自增列
                        if (newDataRow[column] == DBNull.Value && !autoIncrementColumns.Contains(column.ColumnName))
                        {
                            // The switch compares Type.Name, so only String, Int16, Int32, Int64,
                            // Boolean and DateTime columns get a default. Decimal, Double, byte[]
                            // and other column types keep DBNull.
                            switch (column.DataType.Name)
                            {
                                case nameof(String):
                                    // 名称字段使用简洁的"新增数据"文本
                                    if (column.ColumnName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                                    {
                                        newDataRow[column] = "新增数据";
                                    }
                                    else
                                    {
                                        newDataRow[column] = "";
                                    }
                                    break;
                                case nameof(Int32):
                                case nameof(Int16):
                                case nameof(Int64):
                                    // 对于Idx字段，优先寻找空缺的序号
                                    if (column.ColumnName.Equals("Idx", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Idx gets the lowest free non-negative number from
                                        // FindNextAvailableIdx, computed before the new row joins
                                        // the table. For example, existing Idx values 0, 1 and 3
                                        // give 2.
                                        try
                                        {
                                            int nextAvailableIdx = FindNextAvailableIdx(dataTable);
                                            newDataRow[column] = nextAvailableIdx;
                                        }
                                        catch (Exception)
                                        {
                                            newDataRow[column] = 0; // 默认值
                                        }
                                    }
                                    else
                                    {
                                        newDataRow[column] = 0;
                                    }
                                    break;
                                case nameof(Boolean):
                                    newDataRow[column] = false;
                                    break;
                                case nameof(DateTime):
                                    newDataRow[column] = DateTime.Now;
                                    break;
                                default:
                                    // 对于其他类型，保持为DBNull，让数据库使用默认值
                                    break;
                            }
                        }
                    }

                    // 添加新行到DataTable
                    dataTable.Rows.InsertAt(newDataRow, insertIndex);

                    // 让DataGridView刷新以显示新行（使用延迟机制）
                    if (newRowIndex >= 0 && newRowIndex < dataGridView.Rows.Count)
                    {
                        // 使用Timer延迟执行焦点设置
                        var delayTimer = new System.Windows.Forms.Timer();
                        // The 50 ms delay lets the grid finish reacting to the inserted row before
                        // focus and styling are applied. A System.Windows.Forms.Timer ticks on the
                        // UI thread, so the handler may touch the grid directly.
                        delayTimer.Interval = 50; // 50ms延迟
                        delayTimer.Tick += (sender, e) =>
                        {
                            // Stopping and disposing the timer first makes the handler run only
                            // once, even if a later step throws.
                            delayTimer.Stop();
                            delayTimer.Dispose();

                            try
                            {
                                // The grid row bound to the new record: a sorted or bound view may
                                // show it elsewhere than insertIndex.
                                newRowIndex = dataGridView.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.DataBoundItem as DataRowView)?.Row == newDataRow)?.Index ?? -1;
                                // The bound-row search gives -1 when no grid row shows the new
                                // DataRow, for example because a filter hides it. In that case
                                // nothing is focused or highlighted.
                                if (newRowIndex >= 0 && newRowIndex < dataGridView.Rows.Count)
                                {
                                    // 找到第一个可见列
                                    int firstVisibleColumnIndex = -1;
                                    // The first visible column becomes the target of CurrentCell,
                                    // because a hidden cell cannot be made current. With no
                                    // visible column, the focus and highlight steps are skipped.
                                    for (int col = 0; col < dataGridView.Columns.Count; col++)
                                    {
                                        if (dataGridView.Columns[col].Visible)
                                        {
                                            firstVisibleColumnIndex = col;
                                            break;
                                        }
                                    }

                                    if (firstVisibleColumnIndex >= 0)
                                    {
                                        // 先清除之前可能有的高亮
                                        foreach (DataGridViewRow row in dataGridView.Rows)
                                        {
                                            // The placeholder row is skipped. Every other row
                                            // loses any earlier highlight, so only the most
                                            // recently added row stays highlighted.
                                            if (!row.IsNewRow)
                                            {
                                                row.DefaultCellStyle.BackColor = Color.Empty;
                                                row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                                            }
                                        }

                                        // 设置 CurrentCell 以确保编辑功能正常工作
                                        // CurrentCell 独立于 SelectedRows，可以在同一行形成蓝色选中高亮
                                        dataGridView.CurrentCell = dataGridView[firstVisibleColumnIndex, newRowIndex];

                                        // 明确设置新增行的高亮样式，确保显示浅蓝色
                                        Color addedRowColor = Color.FromArgb(226, 244, 255);  // 更淡的浅蓝色 #E2F4FF
                                        Color selectedRowColor = Color.FromArgb(184, 218, 255);  // 选中时的蓝色

                                        // BackColor marks the row while it is unselected and
                                        // SelectionBackColor while it is selected, so the added
                                        // row stands out in both states.
                                        dataGridView.Rows[newRowIndex].DefaultCellStyle.BackColor = addedRowColor;
                                        dataGridView.Rows[newRowIndex].DefaultCellStyle.SelectionBackColor = selectedRowColor;

                                        // 开始编辑新行，让用户可以直接编辑名称字段
                                        try
                                        {
                                            // BeginEdit(true) opens the current cell for editing
                                            // with its text selected, so typing replaces the
                                            // default value at once.
                                            dataGridView.BeginEdit(true);
                                        }
                                        catch (Exception)
                                        {
                                            // 编辑失败不影响添加操作，只是用户需要手动点击编辑
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures in the deferred step are only written to the console,
                                // because the row is already in the table and the tick handler has
                                // no caller to report to.
                                Console.WriteLine($"[ERROR] 设置CurrentCell失败: {ex.Message}");
                            }
                        };
                        // Start returns at once, so AddNewRecord finishes before the new row is
                        // focused.
                        delayTimer.Start();
                    }
                }
                else
                {
                    // 备用方案：BindingSource
                    BindingSource? bindingSource = dataGridView.DataSource as BindingSource;
                    // This branch is taken only when the data source is not itself a DataTable.
                    // AddNew creates the item through the list behind the BindingSource and makes
                    // it the current item.
                    if (bindingSource != null)
                    {
                        // 使用BindingSource添加新记录
                        bindingSource.AddNew();

                        // 延迟选中新添加的行（BindingSource使用AddNew后由系统处理）
                        if (dataGridView.CurrentRow != null)
                        {
                            // The index is read right after AddNew, while the new item is current,
                            // and is captured for the deferred step. Unlike the DataTable branch,
                            // it is not looked up again when the timer ticks.
                            int newRowIndex = dataGridView.CurrentRow.Index;
                            var delayTimer = new System.Windows.Forms.Timer();
                            delayTimer.Interval = 50; // 50ms延迟
                            delayTimer.Tick += (sender, e) =>
                            {
                                delayTimer.Stop();
                                delayTimer.Dispose();

                                // UI操作中，只有CurrentCell是必须的
                                int firstVisibleColumnIndex = -1;
                                for (int col = 0; col < dataGridView.Columns.Count; col++)
                                {
                                    if (dataGridView.Columns[col].Visible)
                                    {
                                        firstVisibleColumnIndex = col;
                                        break;
                                    }
                                }

                                if (firstVisibleColumnIndex >= 0)
                                {
                                    // Any failure while setting CurrentCell is ignored, for
                                    // example when the captured index no longer exists.
                                    try
                                    {
                                        // 设置 CurrentCell
                                        dataGridView.CurrentCell = dataGridView[firstVisibleColumnIndex, newRowIndex];
                                    }
                                    catch
                                    {
                                        // 忽略异常
                                    }
                                }

                            };
                            delayTimer.Start();
                        }

                        // Only this branch confirms the addition with a message. The new item is
                        // not written to the database until the user saves.
                        MessageBox.Show($"已添加新的{GetTableDisplayName(tableName)}记录\n注意：需要点击保存按钮才能写入数据库", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"添加记录失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 删除选中记录 (Delete操作) - 立即从数据库中删除
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <param name="tableName">表名</param>
        public static void DeleteSelectedRecord(DataGridView dataGridView, string tableName)
        {
            // The whole deletion, including the database write at the end, reports any exception
            // through a single error box.
            try
            {
                // 检查是否有选中行或选中单元格
                int selectedCount = 0;

                // Whole-row selection wins. Otherwise the selected cells are reduced to distinct
                // row numbers, so cells in rows 2, 2 and 5 count as 2 records.
                if (dataGridView.SelectedRows?.Count > 0)
                {
                    selectedCount = dataGridView.SelectedRows.Count;
                }
                else if (dataGridView.SelectedCells?.Count > 0)
                {
                    // 计算选中单元格覆盖的唯一行数
                    selectedCount = dataGridView.SelectedCells.Cast<DataGridViewCell>()
                        .Select(cell => cell.RowIndex)
                        .Distinct()
                        .Count();
                }

                if (selectedCount == 0)
                {
                    MessageBox.Show("请先选择要删除的记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 确认删除
                var result = MessageBox.Show(
                    $"确定要删除选中的 {selectedCount} 条{GetTableDisplayName(tableName)}记录吗？\n\n删除后将立即从数据库中移除！",
                    "确认删除",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );

                // Only an explicit Yes continues. Choosing No or closing the box leaves the table
                // untouched.
                if (result == DialogResult.Yes)
                {
                    int deletedCount = 0;

                    // 获取数据表（用于后续索引计算）
                    var dataTable = dataGridView.DataSource as DataTable;
                    if (dataTable == null && dataGridView.DataSource is BindingSource bindingSource)
                    {
                        dataTable = bindingSource.DataSource as DataTable;
                    }

                    // 收集要删除的行索引
                    List<int> rowIndicesToDelete = new List<int>();

                    // 优先使用SelectedRows，否则使用SelectedCells计算行索引
                    if (dataGridView.SelectedRows?.Count > 0)
                    {
                        // The same selection rule used for the count builds the list of grid row
                        // indexes to delete.
                        rowIndicesToDelete.AddRange(dataGridView.SelectedRows.Cast<DataGridViewRow>()
                            .Select(r => r.Index));
                    }
                    else if (dataGridView.SelectedCells?.Count > 0)
                    {
                        // 获取所有选中单元格所属的唯一行索引
                        rowIndicesToDelete.AddRange(dataGridView.SelectedCells.Cast<DataGridViewCell>()
                            .Select(cell => cell.RowIndex)
                            .Distinct());
                    }

                    // 按索引降序排序，确保从尾部往前删除，避免索引错误
                    foreach (var rowIndex in rowIndicesToDelete.OrderByDescending(x => x))
                    {
                        // Indexes are visited from highest to lowest because deleting a row can
                        // shift the rows after it. For example, deleting rows 2 and 5 in ascending
                        // order would turn the old row 5 into row 4 after the first deletion.
                        DataGridViewRow row = dataGridView.Rows[rowIndex];
                        // 跳过新行占位符
                        if (!row.IsNewRow)
                        {
                            // 获取DataRowView（如果有DataSource支持）
                            if (row.DataBoundItem is DataRowView dataRowView)
                            {
                                // 获取行的主键值
                                string primaryKey = GetPrimaryKeyColumn(dataRowView.Row.Table);
                                // GetPrimaryKeyColumn picks the key by adapter type, for example
                                // rowid for SQLite. A row added through AddNewRecord leaves that
                                // column DBNull, which is what the empty-key test below detects.
                                object? originalKeyValue = dataRowView.Row[primaryKey];

                                // 检查是否为新添加的行（主键为空或未设置）
                                bool isNewRow = originalKeyValue == null ||
                                               originalKeyValue == DBNull.Value ||
                                               string.IsNullOrEmpty(originalKeyValue.ToString());

                                // An empty key covers two cases. A row still in Added state never
                                // reached the database and is simply removed. Any other row with
                                // an empty key was added and saved earlier, but its key column was
                                // never filled in locally.
                                if (isNewRow)
                                {
                                    // 新添加的行尚未保存到数据库，直接从DataTable中移除
                                    if (dataRowView.Row.RowState == System.Data.DataRowState.Added)
                                    {
                                        // RowState为Added表示该行不存在于原数据库中
                                        dataRowView.Row.Table.Rows.Remove(dataRowView.Row);
                                    }
                                    else
                                    {
                                        // 已保存的行，需要标记为Deleted并在保存时删除数据库中的记录
                                        // 使用适配器执行删除操作
                                        if (_currentAdapter is SqliteAdapter sqliteAdapter)
                                        {
                                            // The ROWID lookup runs before the Delete call below,
                                            // while the row can still be read in its current
                                            // version. GetRowIdByAllFields exists only on
                                            // SqliteAdapter, so for other adapters
                                            // DeleteRowWithAdapter later matches the record on its
                                            // non-empty original fields. Lookup failures are
                                            // ignored.
                                            try
                                            {
                                                string actualTableName = dataRowView.Row.Table.TableName;
                                                // 获取行的ROWID
                                                long? rowId = sqliteAdapter.GetRowIdByAllFields(actualTableName, dataRowView.Row);
                                                if (rowId.HasValue)
                                                {
                                                    // 将ROWID存储到行的扩展属性中
                                                    // The key is the row's original values, and a later
                                                    // lookup replaces an earlier one. DeleteRowWithAdapter
                                                    // reads the key of the row it deletes.
                                                    dataRowView.Row.Table.ExtendedProperties[RowIdKey(dataRowView.Row)] = rowId.Value;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        // Delete on a row that is not Added marks it Deleted and
                                        // keeps it in the table until it is accepted, so the save
                                        // below can still read its original values.
                                        dataRowView.Row.Delete();
                                    }
                                }
                                else
                                {
                                    // 标记为已删除
                                    dataRowView.Row.Delete();
                                }
                            }
                            else
                            {
                                // 如果没有绑定数据，直接从DataGridView中移除该行
                                dataGridView.Rows.Remove(row);
                            }

                            // deletedCount counts every handled row, whether it was removed
                            // outright, marked Deleted or taken out of an unbound grid.
                            deletedCount++;
                        }
                    }

                    // 立即保存更改到数据库
                    if (deletedCount > 0)
                    {
                        // The save runs on the whole table, so any other pending inserts or edits
                        // in it are written together with these deletions.
                        SaveChangesToDatabase(dataGridView, tableName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除记录失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 保存所有更改到数据库 (Update操作)
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <param name="tableName">表名</param>
        public static void SaveChanges(DataGridView dataGridView, string tableName)
        {
            try
            {
                // 检查数据库路径是否已设置
                if (string.IsNullOrEmpty(CurrentDatabasePath))
                {
                    // CurrentDatabasePath must be set before saving. It is also the path
                    // SaveToDatabase reopens when the adapter's connection test fails.
                    MessageBox.Show("数据库路径未设置，无法保存数据", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // A grid without a data source stops here. Right after this check, EndEdit commits
                // any cell still in edit mode into its bound row, so the last typed value counts
                // as a change.
                if (dataGridView?.DataSource == null)
                {
                    MessageBox.Show("没有可用的数据表", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 结束单元格编辑状态，确保所有编辑都已保存
                dataGridView.EndEdit();

                // 获取真实的 DataTable（统一使用 GetDataTable 辅助方法）
                DataTable? dataTable = GetDataTable(dataGridView);

                if (dataTable == null)
                {
                    MessageBox.Show("无法获取数据表进行保存", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }


                // 检查是否有改动
                if (!HasDataTableChanges(dataTable))
                {
                    // When no row is Added, Modified or Deleted, the save ends here without
                    // contacting the database.
                    MessageBox.Show("没有需要保存的更改", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 统一保存为数据库
                if (SaveToDatabase(dataTable, GetRealTableName(tableName)))
                {
                    // 保存成功后接受所有更改
                    dataTable.AcceptChanges();

                    // 记录保存操作以备份自动保存计数
                    RecordSaveOperationForBackup();

                    // AcceptChanges, just before this message, makes every remaining row Unchanged
                    // and drops Deleted rows from the table, so the same edits are not sent twice.
                    // It runs only after SaveToDatabase reports success.
                    MessageBox.Show($"{GetTableDisplayName(tableName)}数据已成功保存到数据库", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // On failure the row states are left as they are. In the row-by-row path, rows
                    // the adapter did save have already been accepted one by one in
                    // SaveWithAdapter, so saving again retries only what is still pending.
                    MessageBox.Show($"保存{GetTableDisplayName(tableName)}数据到数据库失败", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 检查DataTable是否有改动（静默版本）
        /// </summary>
        /// <param name="dataTable">DataTable</param>
        /// <returns>是否有改动</returns>
        private static bool HasDataTableChanges(DataTable dataTable)
        {
            // Any exception counts as no changes, which makes SaveChanges report that there is
            // nothing to save.
            try
            {
                // 检查是否有修改的行
                var changedRows = dataTable.GetChanges();
                // GetChanges returns null when no row is Added, Modified or Deleted. Otherwise it
                // returns a copy that holds only those rows.
                if (changedRows != null && changedRows.Rows.Count > 0)
                {
                    return true;
                }

                // 另外也检查标记为Modified/Added/Deleted的行
                int modifiedCount = 0;
                int addedCount = 0;
                int deletedCount = 0;

                // The state count repeats the same test on the table's own rows. Detached rows are
                // never in Rows, so neither check counts them.
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    switch (row.RowState)
                    {
                        case System.Data.DataRowState.Modified:
                            modifiedCount++;
                            break;
                        case System.Data.DataRowState.Added:
                            addedCount++;
                            break;
                        case System.Data.DataRowState.Deleted:
                            deletedCount++;
                            break;
                    }
                }

                bool hasChanges = (modifiedCount > 0 || addedCount > 0 || deletedCount > 0);

                return hasChanges;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 统一的保存方法（根据初始化时的决策）
        /// </summary>
        /// <param name="dataTable">数据表</param>
        /// <param name="tableName">表名</param>
        /// <returns>保存结果</returns>
        private static bool SaveToDatabase(DataTable dataTable, string tableName)
        {
            // Returns true or false instead of throwing. Every exception, including one rethrown
            // by SaveWithAdapter, becomes false, with its message written to the console.
            try
            {
                // 检查是否有数据库适配器
                if (_currentAdapter != null)
                {
                    // 对于XLS文件，使用SaveFromDataTable方法
                    if (_currentAdapter.DatabaseType == "XLS")
                    {
                        try
                        {
                            // XLS adapters save the whole DataTable at once. The method is found
                            // by name at run time as a public instance method and invoked with the
                            // table name and the table. An adapter without SaveFromDataTable makes
                            // the save return false.
                            var xlsAdapterType = _currentAdapter.GetType();
                            var saveMethod = xlsAdapterType.GetMethod("SaveFromDataTable", BindingFlags.Public | BindingFlags.Instance);

                            if (saveMethod != null)
                            {
                                // Invoke wraps an exception thrown inside the adapter in a
                                // TargetInvocationException, which is why the handler below also
                                // prints the inner exception's message.
                                saveMethod.Invoke(_currentAdapter, new object[] { tableName, dataTable });
                                // Success here leaves row states unchanged. Accepting them is left
                                // to the caller, as SaveChanges does.
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] XLS保存失败: {ex.Message}");
                            Console.WriteLine($"[ERROR] 内部异常: {ex.InnerException?.Message}");
                            Console.WriteLine($"[ERROR] 堆栈: {ex.StackTrace}");
                            return false;
                        }
                    }

                    // 测试连接有效性
                    if (!_currentAdapter.TestConnection())
                    {
                        // When TestConnection reports a broken connection, the adapter is reopened
                        // once on CurrentDatabasePath. If that throws, nothing is written and
                        // false is returned.
                        try
                        {
                            _currentAdapter.OpenDatabase(CurrentDatabasePath);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] 数据库重连失败: {ex.Message}");
                            return false;
                        }
                    }

                    // 使用新的适配器方法
                    SaveWithAdapter(dataTable, tableName);
                    // Reaching this point means SaveWithAdapter returned without throwing, so
                    // every changed row was sent and accepted.
                    return true;
                }
                else
                {
                    Console.WriteLine($"[ERROR] 没有可用的数据库适配器");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 保存失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 将显示表名转换为真实表名（StdItems/Monster）
        /// </summary>
        private static string GetRealTableName(string displayName)
        {
            // For example, 怪物数据库 becomes Monster, while StdItems or any other name is returned
            // unchanged, so real table names can be passed directly. The match is exact and
            // case-sensitive, unlike GetTableDisplayName.
            return displayName switch
            {
                "物品数据库" => "StdItems",
                "怪物数据库" => "Monster",
                "技能数据库" => "Magic",
                _ => displayName
            };
        }

        /// <summary>
        /// 获取DataTable
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <returns>数据表</returns>
        private static DataTable? GetDataTable(DataGridView dataGridView)
        {
            if (dataGridView?.DataSource == null)
            {
                return null;
            }

            // 优先直接获取DataTable
            DataTable? dataTable = dataGridView.DataSource as DataTable;

            if (dataTable != null)
            {
                return dataTable;
            }

            // 处理BindingSource情况
            BindingSource? bindingSource = dataGridView.DataSource as BindingSource;
            if (bindingSource != null)
            {
                // 关键：确保BindingSource将更改同步到底层DataTable
                bindingSource.EndEdit();
                // EndEdit on the BindingSource commits an item still pending from AddNew into the
                // DataTable, so that item counts as Added. A BindingSource over anything other
                // than a DataTable yields null.
                return bindingSource.DataSource as DataTable;
            }

            return null;
        }

        /// <summary>
        /// 根据表名为新行设置默认值
        /// </summary>
        private static void SetDefaultValues(System.Data.DataRow newRow, string tableName)
        {
            // Any exception is swallowed, for example a value rejected by a column's type, and
            // values set before it stay in place.
            try
            {
                // 根据表名设置不同的默认值
                var dataTable = newRow.Table;

                // ToLower lets the English table names match in any case and leaves the Chinese
                // display names unchanged. Unknown names use SetGeneralDefaultValues.
                switch (tableName.ToLower())
                {
                    case "stditems":
                    case "物品数据库":
                        SetItemsDefaultValues(newRow, dataTable);
                        break;
                    case "monster":
                    case "怪物数据库":
                        SetMonsterDefaultValues(newRow, dataTable);
                        break;
                    case "magic":
                    case "技能数据库":
                        SetMagicDefaultValues(newRow, dataTable);
                        break;
                    default:
                        // 通用默认值设置
                        SetGeneralDefaultValues(newRow, dataTable);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设置物品数据库的默认值
        /// </summary>
        private static void SetItemsDefaultValues(DataRow newRow, DataTable dataTable)
        {
            // 设置关键字段的默认值
            if (dataTable.Columns.Contains("Name"))
                newRow["Name"] = "新物品";

            // Every assignment here is guarded by Columns.Contains, so a table that lacks some of
            // these columns still gets the rest. The values overwrite whatever the row already
            // held.
            if (dataTable.Columns.Contains("StdMode"))
                newRow["StdMode"] = 5; // 默认为药品类型

            if (dataTable.Columns.Contains("Shape"))
                newRow["Shape"] = 0;

            if (dataTable.Columns.Contains("Weight"))
                newRow["Weight"] = 1;

            if (dataTable.Columns.Contains("AniCount"))
                newRow["AniCount"] = 0;

            if (dataTable.Columns.Contains("Source"))
                newRow["Source"] = 0;

            if (dataTable.Columns.Contains("Reserved"))
                newRow["Reserved"] = 0;
        }

        /// <summary>
        /// 设置怪物数据库的默认值
        /// </summary>
        private static void SetMonsterDefaultValues(DataRow newRow, DataTable dataTable)
        {
            // 设置关键字段的默认值
            if (dataTable.Columns.Contains("Name"))
                newRow["Name"] = "新怪物";

            // As for items, only columns that exist are written. Lvl starts at 1 and the other
            // numeric fields start at 0.
            if (dataTable.Columns.Contains("Race"))
                newRow["Race"] = 0;

            if (dataTable.Columns.Contains("RaceImg"))
                newRow["RaceImg"] = 0;

            if (dataTable.Columns.Contains("Appr"))
                newRow["Appr"] = 0;

            if (dataTable.Columns.Contains("Lvl"))
                newRow["Lvl"] = 1;

            if (dataTable.Columns.Contains("Undead"))
                newRow["Undead"] = 0;

            if (dataTable.Columns.Contains("CoolEye"))
                newRow["CoolEye"] = 0;
        }

        /// <summary>
        /// 设置技能数据库的默认值
        /// </summary>
        private static void SetMagicDefaultValues(DataRow newRow, DataTable dataTable)
        {
            // 设置关键字段的默认值
            if (dataTable.Columns.Contains("MagicName"))
                newRow["MagicName"] = "新增数据";

            // Only the listed columns are set. Every other column keeps the DBNull or DefaultValue
            // it received from NewRow.
            if (dataTable.Columns.Contains("EffectType"))
                newRow["EffectType"] = 0;

            if (dataTable.Columns.Contains("Effect"))
                newRow["Effect"] = 0;

            if (dataTable.Columns.Contains("Spell"))
                newRow["Spell"] = 0;

            if (dataTable.Columns.Contains("Power"))
                newRow["Power"] = 0;

            if (dataTable.Columns.Contains("MaxPower"))
                newRow["MaxPower"] = 0;

            if (dataTable.Columns.Contains("DefSpell"))
                newRow["DefSpell"] = 0;
        }

        /// <summary>
        /// 设置通用数据库的默认值
        /// </summary>
        private static void SetGeneralDefaultValues(DataRow newRow, DataTable dataTable)
        {
            // 为每个字段设置适当的默认值
            foreach (System.Data.DataColumn column in dataTable.Columns)
            {
                // Only columns still holding DBNull are filled, and every string column, not just
                // a name column, gets 新增数据. Unlike AddNewRecord, no column name is excluded here,
                // so integer key columns also become 0.
                if (newRow[column] == DBNull.Value)
                {
                    switch (column.DataType.Name)
                    {
                        case nameof(String):
                            newRow[column] = "新增数据";
                            break;
                        case nameof(Int32):
                        case nameof(Int16):
                        case nameof(Int64):
                            newRow[column] = 0;
                            break;
                        case nameof(Boolean):
                            newRow[column] = false;
                            break;
                        case nameof(DateTime):
                            newRow[column] = DateTime.Now;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 将DataGridView中的数据保存到数据库
        /// </summary>
        /// <param name="dataGridView">数据网格视图</param>
        /// <param name="tableName">表名</param>
        public static void SaveChangesToDatabase(DataGridView dataGridView, string tableName)
        {
            // Unlike SaveChanges, this variant shows no message for an empty grid, an unreadable
            // table or an unset adapter. It also does not check CurrentDatabasePath or whether
            // anything changed before saving.
            try
            {
                if (dataGridView?.DataSource == null)
                {
                    return;
                }

                DataTable? dataTable = GetDataTable(dataGridView);

                if (dataTable == null)
                {
                    return;
                }

                try
                {
                    // The display name is mapped to the real table name for the save, and the name
                    // as passed in is still used for the message text.
                    string actualTableName = GetRealTableName(tableName);

                    // 检查适配器是否可用
                    if (_currentAdapter != null)
                    {
                        // A failure is shown to the user; its details go to the console.
                        if (!SaveToDatabase(dataTable, actualTableName))
                        {
                            // After this message the save is still recorded for the backup
                            // counter, because the recording call follows the if whatever the
                            // result was.
                            MessageBox.Show($"保存{GetTableDisplayName(tableName)}数据到数据库失败", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        // 记录保存操作以备份自动保存计数
                        RecordSaveOperationForBackup();
                    }
                }
                finally
                {
                    dataGridView.ResumeLayout();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so DeleteSelectedRecord, which calls this method,
                // gets no error from it.
                Console.WriteLine($"[错误] 保存失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 使用数据库适配器保存数据
        /// </summary>
        private static void SaveWithAdapter(DataTable dataTable, string tableName)
        {
            try
            {
                if (_currentAdapter == null)
                {
                    return;
                }

                // 获取所有更改的行（表自己的行，成功保存的行可以逐行接受）
                var changedRows = dataTable.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Unchanged).ToList();
                // The list is copied with ToList because accepting a Deleted row removes it from
                // Rows, which would break enumeration of the live collection. Deleted rows stay in
                // Rows until then, so they are included. With no changed rows, the adapter is
                // never called.
                if (changedRows.Count == 0)
                {
                    return;
                }

                // 处理每一行更改：成功的行立即接受，失败的行保持待保存，最后报告失败
                Exception? failure = null;
                // Example: three changed rows, and the adapter call for the second throws. Rows
                // one and three are written and accepted, and the second keeps its Added, Modified
                // or Deleted state for a later retry. The second row's exception is then thrown
                // after the loop, so SaveToDatabase returns false.
                foreach (System.Data.DataRow row in changedRows)
                {
                    try
                    {
                        switch (row.RowState)
                        {
                            case DataRowState.Added:
                                InsertRowWithAdapter(row, tableName);
                                break;
                            case DataRowState.Modified:
                                UpdateRowWithAdapter(row, tableName);
                                break;
                            case DataRowState.Deleted:
                                DeleteRowWithAdapter(row, tableName);
                                break;
                        }
                        // Accepting right after each successful call makes the row Unchanged, or
                        // removes it if it was Deleted, so a retry after a partial failure does
                        // not send it again.
                        row.AcceptChanges();
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept, and the loop still tries every remaining
                        // row before it is thrown.
                        failure ??= ex;
                    }
                }
                if (failure != null)
                {
                    throw failure;
                }

                // 接受所有更改
                dataTable.AcceptChanges();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 使用适配器插入行
        /// </summary>
        private static void InsertRowWithAdapter(System.Data.DataRow row, string tableName)
        {
            // Builds a column-to-value map from the row's current values and hands it to the
            // adapter's InsertRecord. The console lines trace each step.
            Console.WriteLine($"[InsertRowWithAdapter] ===== 开始插入行 =====");
            Console.WriteLine($"[InsertRowWithAdapter] 表名: {tableName}");
            Console.WriteLine($"[InsertRowWithAdapter] 数据库类型: {_currentAdapter?.DatabaseType}");
            Console.WriteLine($"[InsertRowWithAdapter] 表列数: {row.Table.Columns.Count}");

            // Which key columns are left out depends on the adapter type. Example: for SQLite and
            // columns rowid, Idx and Name, the map holds only Idx and Name. For MDB, M_ID is
            // dropped as well, and other adapter types drop only AutoNumber and Identity.
            Dictionary<string, object> values = new Dictionary<string, object>();

            // 需要排除的只读字段列表
            HashSet<string> readOnlyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "AutoNumber",  // 通用自动编号
                "Identity",    // 通用标识
            };

            // 根据数据库类型添加特定的只读字段
            if (_currentAdapter?.DatabaseType == "SQLite")
            {
                readOnlyColumns.Add("rowid");
            }
            else if (_currentAdapter?.DatabaseType == "MDB")
            {
                readOnlyColumns.Add("M_ID");  // MDB自动编号主键
                readOnlyColumns.Add("rowid"); // MDB不支持rowid，但为了兼容性添加
            }

            Console.WriteLine($"[InsertRowWithAdapter] 只读字段列表: {string.Join(", ", readOnlyColumns)}");

            // The set ignores case, so a column named ROWID or m_id is skipped as well.
            foreach (System.Data.DataColumn column in row.Table.Columns)
            {
                // 跳过只读/自增字段，不包含在INSERT语句中
                if (readOnlyColumns.Contains(column.ColumnName))
                {
                    Console.WriteLine($"[InsertRowWithAdapter] 跳过只读字段: {column.ColumnName}");
                    continue;
                }

                // 正常处理其他字段
                object? value = row[column] == DBNull.Value ? null : row[column];
                // DBNull becomes a plain null, so the adapter receives null for empty cells.
                values[column.ColumnName] = value;
                Console.WriteLine($"[InsertRowWithAdapter] 添加字段: {column.ColumnName} = '{value}'");
            }

            Console.WriteLine($"[InsertRowWithAdapter] 共准备插入 {values.Count} 个字段");

            // Nothing is inserted when no adapter is set. This method does not write any
            // database-assigned key back into the row, so a DBNull rowid stays DBNull.
            _currentAdapter?.InsertRecord(tableName, values);

            Console.WriteLine($"[InsertRowWithAdapter] ===== 插入行完成 =====");
        }


        /// <summary>
        /// 使用适配器更新行
        /// </summary>
        private static void UpdateRowWithAdapter(System.Data.DataRow row, string tableName)
        {
            // Sends only the columns whose current value differs from their original value. The
            // record is matched by the row's original key, or by a ROWID or the original field
            // values when the key is empty.
            Console.WriteLine($"[UpdateRowWithAdapter] ===== 开始更新行 =====");
            Console.WriteLine($"[UpdateRowWithAdapter] 表名: {tableName}");
            Console.WriteLine($"[UpdateRowWithAdapter] 数据库类型: {_currentAdapter?.DatabaseType}");

            Dictionary<string, object> values = new Dictionary<string, object>();
            Dictionary<string, object> whereConditions = new Dictionary<string, object>();

            // 获取主键 - 使用Original版本（数据加载时的值）来构建WHERE条件
            // 这样确保WHERE条件能正确匹配数据库中的记录，即使用户修改了主键值
            string primaryKeyColumn = GetPrimaryKeyColumn(row.Table);
            Console.WriteLine($"[UpdateRowWithAdapter] 主键列: {primaryKeyColumn}");

            // 获取主键值 - 优先使用Original版本（原始值）
            try
            {
                // The Original version holds the value loaded from the database, so a key edited
                // in the grid still finds the stored record. Reading Original throws for a row
                // that has no original version, which switches to Current.
                object originalKeyValue = row[primaryKeyColumn, DataRowVersion.Original];
                Console.WriteLine($"[UpdateRowWithAdapter] 主键值(Original): '{originalKeyValue}'");
                whereConditions[primaryKeyColumn] = originalKeyValue;
            }
            catch (Exception ex)
            {
                // 如果Original版本不可用（如新增行），尝试使用Current
                Console.WriteLine($"[UpdateRowWithAdapter] 警告：无法获取Original版本的主键值: {ex.Message}");
                object currentKeyValue = row[primaryKeyColumn, DataRowVersion.Current];
                Console.WriteLine($"[UpdateRowWithAdapter] 使用Current版本的主键值: '{currentKeyValue}'");
                whereConditions[primaryKeyColumn] = currentKeyValue;
            }

            // A row added and saved in this session has no key yet; it is found as DeleteRowWithAdapter finds it
            object keyValue = whereConditions[primaryKeyColumn];
            // An empty key, such as the DBNull rowid of a row added and saved in this session,
            // replaces the key condition with a ROWID from SqliteAdapter. For other adapters, or
            // when no ROWID is found, every non-empty original field is used instead.
            if (keyValue == null || keyValue == DBNull.Value || string.IsNullOrEmpty(keyValue.ToString()))
            {
                whereConditions.Clear();
                long? rowId = (_currentAdapter as SqliteAdapter)?.GetRowIdByAllFields(tableName, row);
                if (rowId.HasValue)
                {
                    whereConditions["ROWID"] = rowId.Value;
                }
                else
                {
                    AddNonEmptyOriginalFields(row, whereConditions);
                }
            }

            // 定义在UPDATE时应该跳过的只读字段（主键和ROWID）；不是主键的ID列照常更新
            HashSet<string> readOnlyColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "M_ID", "AutoNumber", "Identity", "rowid"
            };

            // The key column itself is never written, so an edited key is used only through its
            // Original value above. The listed system columns are skipped as well, whatever the
            // adapter type.
            Console.WriteLine($"[UpdateRowWithAdapter] 只读字段列表: {string.Join(", ", readOnlyColumns)}");

            // 更新字段 - 检查实际变化的值
            int changeCount = 0;
            foreach (System.Data.DataColumn column in row.Table.Columns)
            {
                // 跳过主键和只读系统列，避免重复和数据库约束错误
                if (column.ColumnName.Equals(primaryKeyColumn, StringComparison.OrdinalIgnoreCase) ||
                    readOnlyColumns.Contains(column.ColumnName))
                {
                    Console.WriteLine($"[UpdateRowWithAdapter] 跳过字段: {column.ColumnName} (主键或只读)");
                    continue;
                }

                try
                {
                    // object.Equals compares the boxed values, so 5 and 5 are equal and DBNull
                    // equals DBNull. If either version cannot be read, the catch below logs it and
                    // leaves the column out.
                    var currentValue = row[column, DataRowVersion.Current];
                    var originalValue = row[column, DataRowVersion.Original];

                    // 只有当值真正发生变化时才添加到UPDATE
                    if (!object.Equals(currentValue, originalValue))
                    {
                        object? value = (currentValue == DBNull.Value) ? null : currentValue;
                        values[column.ColumnName] = value;
                        changeCount++;
                        Console.WriteLine($"[UpdateRowWithAdapter] 字段变更: {column.ColumnName}");
                        Console.WriteLine($"  Original: '{originalValue}' -> Current: '{currentValue}'");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[UpdateRowWithAdapter] 警告：处理字段 {column.ColumnName} 时出错: {ex.Message}");
                    continue;
                }
            }

            Console.WriteLine($"[UpdateRowWithAdapter] 共检测到 {changeCount} 个字段变更");

            // With no changed column, for example a cell edited and then set back to its old
            // value, no update is sent even though the row was Modified, and SaveWithAdapter still
            // accepts the row.
            if (values.Count > 0)
            {
                Console.WriteLine($"[UpdateRowWithAdapter] 准备更新，WHERE条件: {string.Join(", ", whereConditions.Select(kv => $"{kv.Key}={kv.Value}"))}");
                Console.WriteLine($"[UpdateRowWithAdapter] 更新字段: {string.Join(", ", values.Keys)}");
                _currentAdapter?.UpdateRecord(tableName, values, whereConditions);
                Console.WriteLine($"[UpdateRowWithAdapter] 更新记录调用完成");
            }
            else
            {
                Console.WriteLine($"[UpdateRowWithAdapter] 没有字段变更，跳过更新");
            }

            Console.WriteLine($"[UpdateRowWithAdapter] ===== 更新行完成 =====");
        }

        /// <summary>
        /// 使用适配器删除行
        /// </summary>
        private static void DeleteRowWithAdapter(System.Data.DataRow row, string tableName)
        {
            // A Deleted row can only be read in its Original version, so every value used below to
            // match the record comes from the state the row had when it was last accepted.
            Dictionary<string, object> whereConditions = new Dictionary<string, object>();

            // 获取主键
            string primaryKeyColumn = GetPrimaryKeyColumn(row.Table);
            // The key column comes from GetPrimaryKeyColumn, so the same adapter-type rule decides
            // the key here as in DeleteSelectedRecord.
            object originalKeyValue = row[primaryKeyColumn, DataRowVersion.Original];

            Console.WriteLine($"[DeleteRowWithAdapter] 表名: {tableName}");
            Console.WriteLine($"[DeleteRowWithAdapter] 主键列: {primaryKeyColumn}");
            Console.WriteLine($"[DeleteRowWithAdapter] 主键值: '{originalKeyValue}'");

            // 检查主键值是否为空或无效
            if (originalKeyValue == null || originalKeyValue == DBNull.Value || string.IsNullOrEmpty(originalKeyValue.ToString()))
            {
                Console.WriteLine($"[DeleteRowWithAdapter] 主键值为空，尝试使用预查询的ROWID");

                // 尝试从行中查找预查询的ROWID
                bool foundPreQueriedRowId = false;
                // The entry stored under this row's own key is used and then removed, so each
                // stored ROWID is single-use.
                string key = RowIdKey(row);
                // DeleteSelectedRecord stored the ROWID under the same RowIdKey, which is built
                // from original values only, so the key still matches now that the row is Deleted.
                object? storedRowId = row.Table.ExtendedProperties[key];
                if (storedRowId != null)
                {
                    whereConditions["ROWID"] = storedRowId;
                    Console.WriteLine($"[DeleteRowWithAdapter] 使用预查询的ROWID: {storedRowId}");
                    // 清理扩展属性避免影响后续操作
                    row.Table.ExtendedProperties.Remove(key);
                    foundPreQueriedRowId = true;
                }

                if (!foundPreQueriedRowId)
                {
                    // 使用所有已设置的字段作为查询条件
                    Console.WriteLine($"[DeleteRowWithAdapter] 未找到预查询的ROWID，使用所有非空字段");
                    // Without a stored ROWID, the record is matched on every non-empty original
                    // value, for example Idx 7 and Name abc.
                    AddNonEmptyOriginalFields(row, whereConditions);
                }

                // 如果仍然没有删除条件，则不进行删除操作
                if (whereConditions.Count == 0)
                {
                    // Returning without throwing lets SaveWithAdapter accept the row, so it leaves
                    // the DataTable even though no delete was sent.
                    Console.WriteLine($"[DeleteRowWithAdapter] 错误：无法构建WHERE条件，跳过删除");
                    return;
                }
            }
            else
            {
                // With a usable key, the record is matched on that column alone, using its
                // original value.
                whereConditions[primaryKeyColumn] = originalKeyValue;
            }

            Console.WriteLine($"[DeleteRowWithAdapter] 最终WHERE条件: {string.Join(", ", whereConditions.Select(kv => $"{kv.Key}={kv.Value}"))}");

            _currentAdapter?.DeleteRecord(tableName, whereConditions);

            Console.WriteLine($"[DeleteRowWithAdapter] 删除操作已调用适配器");
        }

        /// <summary>
        /// 预查询ROWID在扩展属性中的键：行的所有原始值
        /// </summary>
        private static string RowIdKey(System.Data.DataRow row)
        {
            // Example: original values DBNull, 7 and abc give ROWID_ followed by empty text, 7 and
            // abc joined by the separator character, since DBNull and null both turn into empty
            // text. The row must have an Original version, so calling this for a row still in
            // Added state throws.
            return "ROWID_" + string.Join("\u0001", row.Table.Columns.Cast<DataColumn>().Select(c => row[c, DataRowVersion.Original]));
        }

        /// <summary>
        /// 以行的所有非空原始值作为WHERE条件（行没有主键值时使用）
        /// </summary>
        private static void AddNonEmptyOriginalFields(System.Data.DataRow row, Dictionary<string, object> whereConditions)
        {
            // Example: original values rowid DBNull, Idx 7, Name empty and Lvl 0 add Idx 7 and Lvl
            // 0. The 0 is kept because only null, DBNull and empty text are skipped. A column
            // whose original value cannot be read is logged and left out.
            foreach (DataColumn column in row.Table.Columns)
            {
                try
                {
                    object originalValue = row[column.ColumnName, DataRowVersion.Original];
                    if (originalValue != null && originalValue != DBNull.Value && !string.IsNullOrEmpty(originalValue.ToString()))
                    {
                        whereConditions[column.ColumnName] = originalValue;
                        Console.WriteLine($"[AddNonEmptyOriginalFields] 添加WHERE条件: {column.ColumnName} = '{originalValue}'");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AddNonEmptyOriginalFields] 获取列 {column.ColumnName} 值失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 获取主键列名
        /// </summary>
        private static string GetPrimaryKeyColumn(System.Data.DataTable table)
        {
            // Resolves the key column in a fixed order: first a rule for the adapter type, then
            // the DataTable's own PrimaryKey, then a list of common names, and finally the first
            // column. With no adapter set, the type is UNKNOWN and the type rules are skipped.
            Console.WriteLine($"[GetPrimaryKeyColumn] 开始获取主键列，表名: {table.TableName}");

            Console.WriteLine($"[GetPrimaryKeyColumn] 当前适配器类型: {_currentAdapter?.DatabaseType}");
            Console.WriteLine($"[GetPrimaryKeyColumn] DataTable.PrimaryKey数量: {table.PrimaryKey.Length}");

            // 优先使用特定数据库类型定义的主键
            string? dbType = _currentAdapter?.DatabaseType ?? "UNKNOWN";
            Console.WriteLine($"[GetPrimaryKeyColumn] 数据库类型: {dbType}");

            // SQLite数据库：必须使用rowid作为主键
            if (dbType == "SQLite")
            {
                Console.WriteLine($"[GetPrimaryKeyColumn] SQLite数据库，使用rowid作为主键");
                // For SQLite, rowid is used when the table has it, then Idx. A table with neither
                // falls through to the general rules below.
                if (table.Columns.Contains("rowid"))
                {
                    Console.WriteLine($"[GetPrimaryKeyColumn] 找到rowid列");
                    return "rowid";
                }
                else
                {
                    Console.WriteLine($"[GetPrimaryKeyColumn] 警告：SQLite表中没有rowid列，将使用备选方案");
                    // 如果没有rowid列，使用其他字段（这种情况不应该发生）
                    if (table.Columns.Contains("Idx"))
                    {
                        Console.WriteLine($"[GetPrimaryKeyColumn] 使用Idx列作为备选主键");
                        return "Idx";
                    }
                }
            }
            else if (dbType == "MDB" || dbType == "XLS")
            {
                // MDB and XLS tables prefer M_ID, then Idx, and otherwise also fall through to the
                // general rules.
                Console.WriteLine($"[GetPrimaryKeyColumn] MDB/XLS数据库，优先查找M_ID");
                // MDB数据库：优先使用M_ID，如果没有则使用Idx
                if (table.Columns.Contains("M_ID"))
                {
                    Console.WriteLine($"[GetPrimaryKeyColumn] 找到M_ID列");
                    return "M_ID";
                }
                else if (table.Columns.Contains("Idx"))
                {
                    Console.WriteLine($"[GetPrimaryKeyColumn] 找到Idx列");
                    return "Idx";
                }
            }

            // 如果表定义了主键，使用定义的主键
            if (table.PrimaryKey.Length > 0)
            {
                // Only the first column of a composite primary key is used.
                string keyColumn = table.PrimaryKey[0].ColumnName;
                Console.WriteLine($"[GetPrimaryKeyColumn] 使用DataTable定义的主键: {keyColumn}");
                return keyColumn;
            }

            // 对于常见的主键列名，优先查找（保证数据库定义中的大小写）
            string[] commonKeys = new[] { "ID", "Id", "id", "Idx", "idx", "Index", "index" };

            // Candidates are tried in the listed order, and the first one found is returned. If
            // none exists, the first column is used, and a table without columns throws at that
            // step.
            foreach (string candidate in commonKeys)
            {
                if (table.Columns.Contains(candidate))
                {
                    Console.WriteLine($"[GetPrimaryKeyColumn] 找到常见主键列: {candidate}");
                    return candidate;
                }
            }

            // 最后使用第一列
            string firstColumn = table.Columns[0].ColumnName;
            Console.WriteLine($"[GetPrimaryKeyColumn] 使用默认第一列: {firstColumn}");
            return firstColumn;
        }

        /// <summary>
        /// 计算下一个应该使用的索引
        /// </summary>
        /// <param name="dataTable">数据表</param>
        /// <returns>下一个可用的索引</returns>
        public static int FindNextAvailableIdx(DataTable dataTable)
        {
            // Returns the smallest non-negative integer that no row uses as Idx. Example: Idx 3, 0
            // and 1 sort to 0, 1, 3, the scan moves from 0 to 1 to 2, meets 3 above 2 and returns
            // 2. Duplicates such as 0, 0, 1 are passed over and give 2, and an empty table gives
            // 0.
            try
            {
                // 收集所有已存在的非负Idx值
                List<int> existingIndices = new List<int>();

                // Reading Idx throws when the table has no column of that name. Any exception
                // makes the method return the current tick count modulo 10000 instead, a value
                // from 0 to 9999.
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    // Values are parsed from their text, so an Idx stored as text such as 12 also
                    // counts. DBNull, non-numeric and negative values are ignored.
                    if (row["Idx"] != DBNull.Value && int.TryParse(row["Idx"].ToString(), out int idx) && idx >= 0)
                    {
                        existingIndices.Add(idx);
                    }
                }

                // 排序并找到空缺的序号
                existingIndices.Sort();

                // 检查从0开始是否有空缺
                int nextAvailableIdx = 0;
                foreach (int idx in existingIndices)
                {
                    if (idx == nextAvailableIdx)
                    {
                        nextAvailableIdx++;
                    }
                    else if (idx > nextAvailableIdx)
                    {
                        // 找到空缺，不需要继续检查
                        break;
                    }
                }

                // With no gap, for example 0, 1, 2, the result is one past the largest value, here
                // 3.
                return nextAvailableIdx;
            }
            catch (Exception)
            {
                // 出错时返回一个基于时间的数，避免主键冲突
                return (int)(DateTime.Now.Ticks % 10000);
            }
        }

        /// <summary>
        /// 获取表的显示名称
        /// </summary>
        private static string GetTableDisplayName(string tableName)
        {
            // Lower-casing first lets English names match in any case, so MONSTER and Monster both
            // give 怪物. Any unknown name gives the generic 数据.
            return tableName.ToLower() switch
            {
                "stditems" => "物品",
                "monster" => "怪物",
                "magic" => "技能",
                "物品数据库" => "物品",
                "怪物数据库" => "怪物",
                "技能数据库" => "技能",
                _ => "数据"
            };
        }

        /// <summary>
        /// 记录保存操作以备份自动保存计数
        /// </summary>
        private static void RecordSaveOperationForBackup()
        {
            // Looks up the open form named Form1 in Application.OpenForms and calls its non-public
            // instance method RecordSaveOperation by reflection. When that form is not open, or
            // the method cannot be found, nothing happens. An exception thrown by the method is
            // logged, not passed on.
            try
            {
                // 尝试获取Form1的实例并记录保存操作
                var form1Instance = Application.OpenForms["Form1"] as Form1;
                if (form1Instance != null)
                {
                    // 使用反射调用私有方法RecordSaveOperation
                    var recordMethod = form1Instance.GetType().GetMethod("RecordSaveOperation",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (recordMethod != null)
                    {
                        recordMethod.Invoke(form1Instance, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[操作次数备份] 记录保存操作失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 添加自定义怪物数据 - 参考批量生成器的创建方式
        /// </summary>
        /// <param name="dataGridView">怪物数据库的DataGridView引用</param>
        public static void InsertCustomMonster(DataGridView dataGridView)
        {
            // Appends one prefilled monster row to the bound DataTable, then selects and
            // highlights it. The row stays in Added state and reaches the database only through a
            // later save.
            try
            {
                // 检查是否有怪物数据库
                if (dataGridView.DataSource == null)
                {
                    // A grid without a data source returns silently. A data source that is neither
                    // a DataTable nor a BindingSource over one also ends without any message.
                    return;
                }

                // 参考批量生成器中的属性设置，创建一个自定义怪物条目
                var customMonster = new Dictionary<string, object>
                {
                    // 基础信息
                    { "Name", "自定义怪物添加" },
                    { "Race", 156 },           // 参考批量生成器的写法
                    { "RaceImg", 156 },        // 种族图标
                    { "Appr", 1303 },          // 外形ID
                    { "Lvl", 30 },             // 等级
                    { "Undead", 0 },           // 是否为不死
                    { "CoolEye", 100 },        // 智意/迷魂效果抵抗

                    // 战斗属性
                    { "Exp", 200 },            // 经验值
                    { "HP", 200 },             // 体力
                    { "MP", 0 },               // 魔法值
                    { "AC", 20 },              // 防御力
                    { "MAC", 0 },              // 魔防
                    { "DC", 15 },              // 攻击力(最小)
                    { "DCMAX", 1 },            // 攻击力(最大)
                    { "MC", 0 },               // 魔法抵抗
                    { "SC", 0 },               // 精神抵抗
                    { "SPEED", 10 },           // 移动速度
                    { "HIT", 13 },             // 命中率

                    // 行为参数
                    { "WALK_SPD", 1400 },      // 行走速度
                    { "WalkStep", 1 },         // 步数
                    { "WalkWait", 0 },         // 等待时间
                    { "ATTACK_SPD", 3000 },     // 攻击速度
                    { "AttackState", 0 },      // 攻击状态
                    { "AttackSource", 0 }      // 攻击来源
                };

                // 尝试使用数据表直接插入（更灵活）
                DataTable? dataTable = null;

                // 方法1：如果数据源是DataTable
                if (dataGridView.DataSource is DataTable dt)
                {
                    dataTable = dt;
                }
                // 方法2：如果数据源是BindingSource
                else if (dataGridView.DataSource is BindingSource bs)
                {
                    if (bs.DataSource is DataTable dataTableInner)
                    {
                        dataTable = dataTableInner;
                    }
                }

                if (dataTable != null)
                {
                    Console.WriteLine($"[自定义数据] 找到DataTable，列数: {dataTable.Columns.Count}");

                    // 创建新行
                    var newRow = dataTable.NewRow();

                    // 设置所有属性值
                    foreach (var prop in customMonster)
                    {
                            // 尝试直接匹配列名（可能需要大小写不敏感）
                            string columnName = prop.Key;
                            // Template keys are matched to columns ignoring case, and keys with no
                            // matching column are dropped, so the template fits tables that lack
                            // some of these fields. Columns the template does not name keep what
                            // NewRow gave them.
                            var column = dataTable.Columns.Cast<DataColumn>()
                                .FirstOrDefault(c => c.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                            // The value is written under the column's own spelling, so the key HP
                            // fills a column named Hp.
                            if (column != null)
                            {
                                newRow[column.ColumnName] = prop.Value;
                            }
                    }

                    // 添加到表中
                    dataTable.Rows.Add(newRow);

                    // 计算新行的索引（最后一行）
                    int newRowIndex = dataTable.Rows.Count - 1;

                    // 首先直接滚动到最后位置（最可靠的方法）
                    dataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, newRowIndex - 5);

                    // 清除之前的所有高亮样式
                    foreach (DataGridViewRow row in dataGridView.Rows)
                    {
                        // Old highlights on every data row are reset, so only the new row keeps
                        // one.
                        if (!row.IsNewRow)
                        {
                            row.DefaultCellStyle.BackColor = Color.Empty;
                            row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                        }
                    }

                    // 清除当前选择，然后选择新行
                    dataGridView.ClearSelection();
                    // The table index of the appended row is used as the grid row index. This
                    // matches only while the grid shows the table's rows in stored order, with no
                    // sort, filter or Deleted rows in between. Example: with 120 rows the index is
                    // 119, and the scroll step just above puts grid row 114 at the top, so the new
                    // row shows with five rows above it.
                    dataGridView.Rows[newRowIndex].Selected = true;

                    // 找到第一个可见列，并设置当前单元格为该列的新行
                    if (dataGridView.Columns.Count > 0)
                    {
                        // 找到第一个可见列
                        int firstVisibleColumnIndex = 0;
                        // If no column is visible, the index stays 0. AddNewRecord instead skips
                        // focusing in that case.
                        for (int colIndex = 0; colIndex < dataGridView.Columns.Count; colIndex++)
                        {
                            if (dataGridView.Columns[colIndex].Visible)
                            {
                                firstVisibleColumnIndex = colIndex;
                                break;
                            }
                        }
                        dataGridView.CurrentCell = dataGridView[firstVisibleColumnIndex, newRowIndex];
                    }

                    // 设置新行高亮
                    Color firstLevelColor = Color.FromArgb(226, 244, 255);
                    Color secondLevelColor = Color.FromArgb(184, 218, 255);

                    dataGridView.Rows[newRowIndex].DefaultCellStyle.BackColor = firstLevelColor;
                    dataGridView.Rows[newRowIndex].DefaultCellStyle.SelectionBackColor = secondLevelColor;

                    MessageBox.Show("已成功插入自定义怪物数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"插入自定义怪物失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 添加自定义技能数据 - 参考怪物创建方式
        /// </summary>
        /// <param name="dataGridView">技能数据库的DataGridView引用</param>
        public static void InsertCustomSkill(DataGridView dataGridView)
        {
            // Follows the same flow as InsertCustomMonster with a skill template: append, select
            // and highlight the row, then leave it in Added state until the next save.
            try
            {
                // 检查是否有技能数据库
                if (dataGridView.DataSource == null)
                {
                    return;
                }

                // 创建一个自定义技能条目模板
                var customSkill = new Dictionary<string, object>
                {
                    // 基础信息
                    { "MagID", 1001 },           // 技能编号
                    { "MagName", "自定义技能" }, // 技能名称
                    { "EffectType", 4 },         // 效果类型
                    { "Effect", 0 },             // 效果：0，没有魔法效果
                    { "Spell", 1 },              // 消耗魔:1
                    { "Power", 0 },              // 攻击力：0
                    { "MaxPower", 0 },           // 最大攻击力：0

                    // 防护技能参数
                    { "DefSpell", 0 },           // 防护技能:0
                    { "DefPower", 0 },           // 防护值：0
                    { "DefMaxPower", 0 },        // 最多防护值：0

                    // 武功要求
                    { "Job", 7 },                // 需要职业
                    { "NeedL1", 0 },             // 需要修炼1级：0
                    { "L1Train", 0 },            // 修炼1级：0
                    { "NeedL2", 0 },             // 需要修炼2级：0
                    { "L2Train", 0 },            // 修炼2级：0
                    { "NeedL3", 0 },             // 需要修炼3级：0
                    { "L3Train", 0 },            // 修炼3级：0

                    // 技能执行参数
                    { "Delay", 0 },              // 技能延迟: ms
                    { "Interval", 0 },           // 技能间隔: ms
                    { "AttackRange", 0 },        // 施法距离: 1~~8
                    { "SkillDamage", 0 },      // 技能伤害值
                    { "IsCombat", 0 },           // 是否属于HIT类型技能
                    { "CanMove", 0 },            // 是否根据鼠标的移动方向用技能

                    // 修练信息
                    { "NeedLv", 500 },           // 需要级别
                    { "Train", 50 },             // 训练度
                    { "TrainLv", 255 }           // 训练级别
                };

                // 尝试使用数据表直接插入（更灵活）
                DataTable? dataTable = null;

                // 方法1：如果数据源是DataTable
                if (dataGridView.DataSource is DataTable dt)
                {
                    dataTable = dt;
                }
                // 方法2：如果数据源是BindingSource
                else if (dataGridView.DataSource is BindingSource bs)
                {
                    if (bs.DataSource is DataTable dataTableInner)
                    {
                        dataTable = dataTableInner;
                    }
                }

                if (dataTable != null)
                {

                    // 创建新行
                    var newRow = dataTable.NewRow();

                    // 设置所有属性值
                    foreach (var prop in customSkill)
                    {
                        // 尝试直接匹配列名（可能需要大小写不敏感）
                        string columnName = prop.Key;
                        // Keys such as MagID and MagName are matched ignoring case. A skill table
                        // whose columns use other names, such as the MagicName that
                        // SetMagicDefaultValues writes, gets no value for that key.
                        var column = dataTable.Columns.Cast<DataColumn>()
                            .FirstOrDefault(c => c.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                        if (column != null)
                        {
                            newRow[column.ColumnName] = prop.Value;
                        }
                    }

                    // 添加到表中
                    dataTable.Rows.Add(newRow);

                    // 计算新行的索引（最后一行）
                    int newRowIndex = dataTable.Rows.Count - 1;

                    // 首先直接滚动到最后位置（最可靠的方法）
                    dataGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, newRowIndex - 5);

                    // 清除之前的所有高亮样式
                    foreach (DataGridViewRow row in dataGridView.Rows)
                    {
                        if (!row.IsNewRow)
                        {
                            row.DefaultCellStyle.BackColor = Color.Empty;
                            row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                        }
                    }

                    // 清除当前选择，然后选择新行
                    dataGridView.ClearSelection();
                    // As with monsters, the table index is used as the grid row index, and the
                    // first displayed row is set five rows above it when there is room.
                    dataGridView.Rows[newRowIndex].Selected = true;

                    // 找到第一个可见列，并设置当前单元格为该列的新行
                    if (dataGridView.Columns.Count > 0)
                    {
                        // 找到第一个可见列
                        int firstVisibleColumnIndex = 0;
                        for (int colIndex = 0; colIndex < dataGridView.Columns.Count; colIndex++)
                        {
                            if (dataGridView.Columns[colIndex].Visible)
                            {
                                firstVisibleColumnIndex = colIndex;
                                break;
                            }
                        }
                        dataGridView.CurrentCell = dataGridView[firstVisibleColumnIndex, newRowIndex];
                    }

                    // 设置新行高亮
                    Color firstLevelColor = Color.FromArgb(226, 244, 255);
                    Color secondLevelColor = Color.FromArgb(184, 218, 255);

                    dataGridView.Rows[newRowIndex].DefaultCellStyle.BackColor = firstLevelColor;
                    dataGridView.Rows[newRowIndex].DefaultCellStyle.SelectionBackColor = secondLevelColor;

                    MessageBox.Show("已成功插入自定义技能数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"插入自定义技能失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
