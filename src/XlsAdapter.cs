/*
 * Exposes three spreadsheet files, found by fixed names under one directory, as the tables
 * StdItems, Monster and Magic, and reads and edits the first sheet of each through NPOI.
 * OpenDatabase must run first: it fills _workbooks and _filePaths, keyed by table name, and every
 * other table method throws for a name that is missing there. GetTableData turns a sheet into a
 * DataTable, finding the header with FindHeaderRowIndex and unpacking the packed attribute text
 * into one int column per mapped field. SaveFromDataTable takes that DataTable back:
 * IncrementalUpdateFromDataTable rewrites only the cells whose text differs, and
 * WriteFileWithRetry then overwrites the file. The record methods (insert, update, delete, clear,
 * index renumbering and column changes) edit the in-memory sheet and write the file at once.
 * _dataChanged, _modifiedTables and _saveTimer, partly guarded by _saveLock, hold a deferred save
 * that SaveWorkbook performs when Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;

namespace AldaLia
{
    /// <summary>
    /// XLS 数据库适配器 - 处理 Excel 传奇数据文件
    /// </summary>
    public class XlsAdapter : IDatabaseAdapter, IDisposable
    {
        /// <summary>
        /// The loaded workbook for each table name. A key exists only for a file that opened, so
        /// every table method checks ContainsKey before it touches a sheet. ReloadWorkbook can swap
        /// in a fresh instance, and Dispose closes them all.
        /// </summary>
        private Dictionary<string, IWorkbook> _workbooks = new Dictionary<string, IWorkbook>();
        /// <summary>
        /// The full path each workbook was read from, filled together with _workbooks so that any
        /// table key has a path. Every write goes back to this same path and replaces the file's
        /// contents with the whole workbook.
        /// </summary>
        private Dictionary<string, string> _filePaths = new Dictionary<string, string>();
        /// <summary>
        /// Tables waiting for a deferred save. DeleteRecord and BatchUpdateIndexes remove their
        /// table after writing it, and SaveWorkbook clears the set. While the set is empty,
        /// SaveWorkbook saves every loaded workbook instead.
        /// </summary>
        private HashSet<string> _modifiedTables = new HashSet<string>(); // 记录已修改的表
        /// <summary>
        /// Folder that the mapped file names are joined to. OpenDatabase sets it, and it also
        /// appears in the error thrown when nothing opens.
        /// </summary>
        private string _baseDirectory;
        /// <summary>
        /// Dirty flag for the deferred save. OnDataChanged sets it. SaveWorkbook clears it before
        /// writing, and DeleteRecord and BatchUpdateIndexes clear it once no table is left pending.
        /// Dispose saves only while it is true.
        /// </summary>
        private bool _dataChanged;
        /// <summary>
        /// One-shot debounce timer for the deferred save. Every use goes through ?., so while the
        /// field is null those calls do nothing.
        /// </summary>
        private System.Threading.Timer _saveTimer;
        /// <summary>
        /// Taken by SaveWorkbook, DeleteRecord and BatchUpdateIndexes around their changes to
        /// _modifiedTables and _dataChanged. SaveWorkbook re-checks the flag inside the lock, so
        /// only one of two racing calls writes.
        /// </summary>
        private readonly object _saveLock = new object();

        /// <summary>
        /// Fixed identifier that callers of IDatabaseAdapter can use to tell this adapter apart
        /// from others.
        /// </summary>
        public string DatabaseType => "XLS";

        /// <summary>
        /// 属性ID映射
        /// </summary>
        private static readonly Dictionary<int, string> _attributeIdToFieldName = new Dictionary<int, string>
        {
            { 1, "HP" },
            { 2, "MP" },
            { 3, "DC" },
            { 4, "DC2" },
            { 5, "MC" },
            { 6, "MC2" },
            { 7, "SC" },
            { 8, "SC2" },
            { 9, "AC" },
            { 10, "AC2" },
            { 11, "MAC" },
            { 12, "MAC2" },
            { 13, "HIT" },
            { 14, "SPEED" },
            { 15, "X15" },
            { 16, "X16" },
            { 17, "X17" },
            { 18, "X18" },
            { 19, "X19" },
            { 20, "X20" },
            { 21, "X21" },
            { 22, "X22" },
            { 25, "X25" },
            { 26, "X26" },
            { 27, "X27" },
            { 28, "X28" },
            { 29, "X29" },
            { 30, "X30" },
            { 31, "X31" },
            { 32, "X32" },
            { 38, "X38" },
            { 39, "LUCK" }
        };

        /// <summary>
        /// 基础属性字段名
        /// </summary>
        private static readonly string[] _basicAttributeFields = new string[]
        {
            "HP", "MP", "AC", "AC2", "MAC", "MAC2", "DC", "DC2", "MC", "MC2", "SC", "SC2", "HIT", "SPEED"
        };

        /// <summary>
        /// 扩展属性字段名（从属性ID映射派生）
        /// </summary>
        private static readonly string[] _extendedAttributeFields = new string[]
        {
            "X15", "X16", "X17", "X18", "X19", "X20", "X21", "X22", "X25", "X26", "X27",
            "X28", "X29", "X30", "X31", "X32", "X38", "LUCK"
        };

        /// <summary>
        /// Loads nothing by itself. The field initializers already built these dictionaries, and
        /// the constructor only replaces them with new empty ones and clears the flag, so the
        /// adapter stays unusable until OpenDatabase succeeds.
        /// </summary>
        public XlsAdapter()
        {
            _workbooks = new Dictionary<string, IWorkbook>();
            _filePaths = new Dictionary<string, string>();
            _dataChanged = false;
        }

        /// <summary>
        /// 表名到XLS文件的映射
        /// </summary>
        private readonly Dictionary<string, string> _tableToFileMapping = new Dictionary<string, string>
        {
            { "StdItems", "cfg_item.xls" },
            { "Monster", "cfg_monster.xls" },
            { "Magic", "cfg_magic.xls" }
        };



        // 保留原有检测方法（用于导出或未知字符串列）
        private static readonly HashSet<string> _stringColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Name", "MagName", "未定义"
        };

        /// <summary>
        /// Empty names, the listed names and anything containing 未定义 are strings. Every other
        /// column, including all attribute fields, is loaded as int, unless GetTableData finds a
        /// cell in it that is not a whole number.
        /// </summary>
        private static bool IsStringColumn(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return true; // 未命名列按字符串处理

            // 明确在字符串列表中
            if (_stringColumns.Contains(columnName))
                return true;

            // 包含"未定义"关键字
            if (columnName.Contains("未定义"))
                return true;

            return false; // 其他所有列（包括属性字段如HP、X15等）都是数字列
        }
        /// <summary>
        /// Knows only two types: text for the names IsStringColumn accepts, and int for everything
        /// else. GetTableColumns uses this answer as it stands. GetTableData still turns an int
        /// column into text when one of its cells is not a whole number.
        /// </summary>
        private static Type GetColumnDataType(string columnName)
        {
            if (IsStringColumn(columnName))
            {
                return typeof(string);
            }

            return typeof(int); // 所有数值列都用 int
        }

        #region 数据库操作

        /// <summary>
        /// Accepts either a folder, which FindXlsDirectory searches for the data files, or a file,
        /// whose own folder is used. It then tries each mapped file in that folder. A missing or
        /// unreadable file is skipped without an error, and the method throws only when none
        /// opened. For example, a folder holding only cfg_magic.xls yields the single table Magic.
        /// Calling it again adds to or replaces entries already loaded and keeps the rest.
        /// </summary>
        public void OpenDatabase(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("文件路径不能为空", nameof(filePath));
            }

            // 判断是目录还是文件
            if (Directory.Exists(filePath))
            {
                // When no candidate folder holds a mapped file, this returns the given folder
                // itself. The loop below then finds nothing there unless the files sit directly in
                // it, and the final check throws.
                _baseDirectory = FindXlsDirectory(filePath);
            }
            else if (File.Exists(filePath))
            {
                // A file path matters only for its folder. The file itself need not be one of the
                // mapped names, and the fixed names are still looked up beside it.
                _baseDirectory = Path.GetDirectoryName(filePath);
            }
            else
            {
                throw new FileNotFoundException("路径不存在", filePath);
            }

            // 尝试打开映射的XLS文件
            foreach (var mapping in _tableToFileMapping)
            {
                string tableName = mapping.Key;
                string fileName = mapping.Value;
                // Each table looks only for its fixed file name, for example Monster →
                // <base>/cfg_monster.xls. Any other file in the folder is ignored.
                string fullPath = Path.Combine(_baseDirectory, fileName);

                try
                {
                    // Absence is not an error. The table simply stays out of _workbooks, and later
                    // calls for it throw "not open".
                    if (File.Exists(fullPath))
                    {
                        IWorkbook workbook = null;

                        // 尝试自动识别格式
                        string ext = Path.GetExtension(fullPath).ToLower();

                        // 先尝试按推断的格式打开
                        try
                        {
                            // FileShare.ReadWrite lets the file be read while another program
                            // holds it open for writing. The stream is closed as soon as the
                            // workbook is built, so the workbook then lives only in memory until a
                            // write replaces the file.
                            using (var fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // 判断是 .xls 还是 .xlsx
                                if (ext == ".xls")
                                {
                                    workbook = new HSSFWorkbook(fileStream);
                                }
                                else
                                {
                                    workbook = new XSSFWorkbook(fileStream, false);
                                }
                            }
                        }
                        catch (Exception firstEx)
                        {
                            // 如果按推断格式失败，尝试另一种格式
                            try
                            {
                                // The fallback reopens the file and tries the other format, so a
                                // file whose extension does not match its content still loads.
                                // When both attempts fail, the exception carries the first error
                                // as its inner exception, and the outer catch below swallows it so
                                // the next file is tried.
                                using (var fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    if (ext == ".xls")
                                    {
                                        // 扩展名是.xls但实际不是，尝试按xlsx格式
                                        workbook = new XSSFWorkbook(fileStream, false);
                                    }
                                    else
                                    {
                                        // 扩展名是.xlsx但实际不是，尝试按xls格式
                                        workbook = new HSSFWorkbook(fileStream);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // 两种格式都失败，抛出错误
                                throw new Exception($"无法打开 {fileName}，请检查文件格式是否正确", firstEx);
                            }
                        }

                        if (workbook != null)
                        {
                            // Both maps use the same table key and are written together. The
                            // record methods read _filePaths[tableName] right after checking
                            // _workbooks, and they rely on this pairing.
                            _workbooks[tableName] = workbook;
                            _filePaths[tableName] = fullPath;
                        }
                    }
                }
                catch (Exception)
                {
                    // 继续尝试下一个文件，不中断整体流程
                }
            }

            // 如果没有成功打开任何工作簿，抛出异常
            if (_workbooks.Count == 0)
            {
                // On this path _baseDirectory is already set even though nothing loaded.
                // GetTableNames and TestConnection then still report that no workbook is open.
                throw new Exception($"未能打开任何XLS文件，目录: {_baseDirectory}");
            }
        }

        /// <summary>
        /// Lists only the tables whose files opened, in the dictionary's enumeration order. It
        /// throws, and does not return an empty list, while nothing is loaded.
        /// </summary>
        public List<string> GetTableNames()
        {
            if (_workbooks == null || _workbooks.Count == 0)
            {
                throw new InvalidOperationException("工作簿未打开");
            }
            // A copy of the keys, so a caller changing the list does not affect the adapter.
            return _workbooks.Keys.ToList();
        }

        /// <summary>
        /// Builds a fresh DataTable from the first sheet on each call. Every sheet column below the
        /// detected header becomes a column, except blank headers without data and the attribute
        /// column. For Monster and StdItems the attribute text is unpacked into one int column per
        /// mapped field. Each non-null sheet row becomes one DataRow in sheet order, and at the end
        /// AcceptChanges marks them all Unchanged. SaveFromDataTable relies on both: GetChanges
        /// finds only the caller's edits, and IncrementalUpdateFromDataTable pairs loaded rows with
        /// sheet rows by order.
        /// </summary>
        public DataTable GetTableData(string tableName)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                // Only the first sheet is read. Any further sheets stay in the workbook untouched
                // and are written back unchanged with it.
                var sheet = workbook.GetSheetAt(0); // XLS通常只有一个工作表
                var dataTable = new DataTable(tableName);

                // 找到真正的表头行（跳过前面的注释行）
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                // A sheet without a row at the header index yields a table with no columns and no
                // rows, and no error.
                if (headerRow == null)
                {
                    return dataTable;
                }

                // 先读取所有列到临时列表（稍后会重新排序）
                int attributeColumnIndex = -1; // 记录attribute列的索引
                // Unlike attributeColumnIndex, which is a sheet column index, these two hold
                // DataTable column positions. They are taken from Columns.Count just before the
                // column is added, so they equal the position that column receives.
                int duraMaxColumnIndex = -1; // 记录duramax列的索引
                int expColumnIndex = -1;     // 记录exp列的索引
                List<string> tempColumns = new List<string>();
                // Maps a sheet column index to the DataTable name the header loop chose. A column
                // with no entry (blank header, no data) is skipped when the rows are read, so its
                // cells are never loaded.
                var sheetColumnNames = new Dictionary<int, string>(); // 表头循环给每个工作表列的列名（含重命名）

                // In NPOI, LastCellNum is one more than the index of the header row's last cell,
                // so this walks every header position, including blank cells in between.
                for (int col = 0; col < headerRow.LastCellNum; col++)
                {
                    var cell = headerRow.GetCell(col);
                    var columnName = cell != null ? GetCellValue(cell) : string.Empty;

                    // 修复空列名和重复列名
                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        // 检查这一列是否有数据
                        bool hasData = false;
                        // Looks at no more than nine rows below the header. A blank-header column
                        // whose first value sits further down counts as empty and is dropped. For
                        // example, with the header at row 2 only rows 3 to 11 are checked.
                        for (int r = headerRowIndex + 1; r <= sheet.LastRowNum && r < headerRowIndex + 10; r++)
                        {
                            var dataRow = sheet.GetRow(r);
                            if (dataRow != null)
                            {
                                var dataCell = dataRow.GetCell(col);
                                if (dataCell != null && !string.IsNullOrWhiteSpace(GetCellValue(dataCell)))
                                {
                                    hasData = true;
                                    break;
                                }
                            }
                        }

                        // 只有有数据的空列才重命名
                        if (!hasData) continue;

                        // The suffix is the 1-based sheet position: a blank header with data in
                        // column index 4 becomes 未定义5. IncrementalUpdateFromDataTable rebuilds the
                        // same name to find the column again.
                        columnName = $"未定义{col + 1}";
                    }

                    // 处理重复列名
                    if (dataTable.Columns.Contains(columnName))
                    {
                        // The suffix is the 0-based sheet index, so a second Name header in column
                        // 7 becomes Name_7. IncrementalUpdateFromDataTable relies on this exact
                        // form.
                        columnName = $"{columnName}_{col}";
                    }
                    sheetColumnNames[col] = columnName;

                    // 记录特殊列位置：attribute、duramax、exp
                    if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the sheet index is kept. The attribute text is read separately in
                        // the row loop and never becomes a DataTable column.
                        attributeColumnIndex = col; // 记录attribute列位置，暂不添加到DataTable
                    }
                    else
                    {
                        // 记录duramax和exp列的名称（用于后续定位）
                        if (columnName.Equals("duramax", StringComparison.OrdinalIgnoreCase))
                        {
                            // Used below to place the basic attribute fields right after duramax.
                            duraMaxColumnIndex = dataTable.Columns.Count;
                        }
                        if (columnName.Equals("exp", StringComparison.OrdinalIgnoreCase))
                        {
                            // Used when there is no duramax column; the basic attribute fields
                            // then go right after exp.
                            expColumnIndex = dataTable.Columns.Count;
                        }

                        // 正常列处理
                        tempColumns.Add(columnName);
                        // The name-based type is only the starting point. The scan below can turn
                        // int into string but never the other way round.
                        Type dataType = GetColumnDataType(columnName);
                        // A column whose cells are not all whole numbers (text, decimals, dates)
                        // is loaded as text, so a save writes its values back unchanged.
                        for (int r = headerRowIndex + 1; dataType == typeof(int) && r <= sheet.LastRowNum; r++)
                        {
                            var value = GetCellValue(sheet.GetRow(r)?.GetCell(col));
                            if (!string.IsNullOrWhiteSpace(value) && !int.TryParse(value, out _)) dataType = typeof(string);
                        }
                        dataTable.Columns.Add(columnName, dataType);
                    }
                }

                // 如果有attribute列，重新排序列：在duramax或exp右边插入基础属性字段
                if (attributeColumnIndex >= 0)
                {
                    // Only these two tables get the unpacked fields. In any other table the
                    // attribute column is still left out, and its text is read but not used.
                    if (tableName.Equals("Monster", StringComparison.OrdinalIgnoreCase) ||
                        tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
                    {
                        // 定位插入位置：优先duramax右边，其次exp右边
                        int insertPosition;
                        if (duraMaxColumnIndex >= 0)
                        {
                            // Example: duramax at DataTable position 5 puts HP, MP, AC and the
                            // rest at 6, 7, 8 and so on, in _basicAttributeFields order.
                            insertPosition = duraMaxColumnIndex + 1; // duramax右边
                        }
                        else if (expColumnIndex >= 0)
                        {
                            insertPosition = expColumnIndex + 1; // exp右边
                        }
                        else
                        {
                            // 如果两个列都不存在，追加到末尾（作为后备）
                            insertPosition = dataTable.Columns.Count;
                        }

                        // 添加基础属性字段
                        foreach (var fieldName in _basicAttributeFields)
                        {
                            // A field that is already a real sheet column (a header named HIT,
                            // say) keeps that column and its position. It does not take an insert
                            // slot, so the next field takes that slot instead.
                            if (!dataTable.Columns.Contains(fieldName))
                            {
                                var newColumn = new DataColumn(fieldName, typeof(int));
                                dataTable.Columns.Add(newColumn);
                                // The column is added at the end and then moved to the insert
                                // position, which shifts every later column one place right. The
                                // increment keeps the following fields in list order.
                                newColumn.SetOrdinal(insertPosition);
                                insertPosition++; // 递增插入位置
                            }
                        }

                        // 添加扩展属性字段（保持原有顺序追加）
                        foreach (var fieldName in _extendedAttributeFields)
                        {
                            if (!dataTable.Columns.Contains(fieldName))
                            {
                                // Extended fields go after all the sheet columns, in list order.
                                // As above, those that already exist as sheet columns are skipped.
                                dataTable.Columns.Add(fieldName, typeof(int));
                            }
                        }
                    }
                }

                // 读取数据行：从header的下一行到最后
                for (int row = headerRowIndex + 1; row <= sheet.LastRowNum; row++)
                {
                    var excelRow = sheet.GetRow(row);
                    // Null rows are skipped and produce no DataRow. IncrementalUpdateFromDataTable
                    // skips null rows in the same way when it queues attribute texts, which keeps
                    // both sides in the same order.
                    if (excelRow == null) continue;

                    // A new DataRow starts with DBNull in every column. Cells that are never set
                    // here stay DBNull, which the attribute step below turns into 0 for the
                    // unpacked fields.
                    var dataRow = dataTable.NewRow();
                    string attributeValue = string.Empty;

                    // Values are matched to DataTable columns by the names the header loop gave.
                    for (int col = 0; col < headerRow.LastCellNum; col++)
                    {
                        // The name the header loop gave this column: 未定义<n> for a blank header
                        // with data, <name>_<col> for a repeated one. A blank header without data
                        // has none, and its cells are not read.
                        if (!sheetColumnNames.TryGetValue(col, out var columnName)) continue;

                        // 特殊处理attribute列：读取字符串值用于解析
                        if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
                        {
                            var valueCell = excelRow.GetCell(col);
                            // Only the text is kept here. It is parsed after all plain columns are
                            // filled, so that parsed values overwrite any real sheet column of the
                            // same name.
                            attributeValue = valueCell != null ? GetCellValue(valueCell) : string.Empty;
                            continue; // 跳过，不添加到列（已经没有attribute列了）
                        }

                        // 处理其他正常列
                        if (dataTable.Columns.Contains(columnName))
                        {
                            var valueCell = excelRow.GetCell(col);
                            var value = valueCell != null ? GetCellValue(valueCell) : string.Empty;

                            // 对于int类型列，转换为整数（失败则默认为0）
                            if (dataTable.Columns[columnName].DataType == typeof(int))
                            {
                                // Cells arrive as text from GetCellValue, so a numeric cell
                                // holding 12 is parsed from "12". A blank cell in an int column
                                // becomes 0 and not DBNull.
                                if (int.TryParse(value, out int intValue))
                                {
                                    dataRow[columnName] = intValue;
                                }
                                else 
                                {
                                    if (string.IsNullOrWhiteSpace(value))
                                    {
                                        // 空值或空白 → 设为0（静默，不影响性能）
                                        dataRow[columnName] = 0;
                                    }
                                    else
                                    {
                                        // 非空但无法转换 → 记录警告并设为0
                                        Console.WriteLine($"[XLS警告] 表{tableName}列{columnName}值'{value}'无法转换为整数，设为0");
                                        // The row is kept with 0 here instead of failing the whole
                                        // load; the only trace is the console line.
                                        dataRow[columnName] = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Text columns take the cell text as it is, so a blank cell
                                // becomes an empty string and not DBNull.
                                dataRow[columnName] = value;
                            }
                        }
                    }

                    // 解析attribute字段并填充到属性字段列
                    if (attributeColumnIndex >= 0)
                    {
                        // Runs even when the row's attribute cell is empty, so every unpacked
                        // field ends up 0 rather than DBNull.
                        if (tableName.Equals("Monster", StringComparison.OrdinalIgnoreCase) ||
                            tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
                        {
                            // 先初始化所有属性字段为0或空
                            foreach (var fieldName in _attributeIdToFieldName.Values)
                            {
                                if (dataTable.Columns.Contains(fieldName))
                                {
                                    // Fields with no sheet column are still DBNull at this point
                                    // and become 0. A real sheet column keeps the value already
                                    // read, unless the attribute text sets the same field below.
                                    object currentValue = dataRow[fieldName];
                                    if (currentValue == null || currentValue == DBNull.Value ||
                                        currentValue is 0)
                                    {
                                        dataRow[fieldName] = 0;
                                    }
                                }
                            }

                            // 解析attribute字段并覆盖
                            if (!string.IsNullOrEmpty(attributeValue))
                            {
                                // Repeated IDs are summed, and IDs not in the map are dropped. For
                                // example, "3#1#100|3#1#50|" yields HP 150.
                                var parsedAttributes = ParseAttributeField(attributeValue);
                                foreach (var kvp in parsedAttributes)
                                {
                                    if (dataTable.Columns.Contains(kvp.Key))
                                    {
                                        // A parsed value that is not a whole number is stored as
                                        // 0, even when the field's own sheet cell held a number.
                                        if (int.TryParse(kvp.Value, out int intValue))
                                        {
                                            dataRow[kvp.Key] = intValue;
                                        }
                                        else
                                        {
                                            dataRow[kvp.Key] = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    dataTable.Rows.Add(dataRow);
                }

                // Marks every loaded row Unchanged. Without it all rows would count as Added, and
                // GetChanges in SaveFromDataTable would treat the whole table as new.
                dataTable.AcceptChanges();
                return dataTable;
            }
            catch (Exception ex)
            {
                // Any read error is wrapped with the table name, and the original exception is
                // kept as the inner exception.
                throw new InvalidOperationException($"读取表数据失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A header-only view that does not match GetTableData's columns. It keeps blank headers
        /// that have no data, does not rename duplicates, keeps the attribute column, adds no
        /// unpacked fields, and types each column by its name alone. Every entry allows null, and
        /// none is a primary key.
        /// </summary>
        public List<ColumnInfo> GetTableColumns(string tableName)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var columns = new List<ColumnInfo>();
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);

                // 找到真正的表头行
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                // A missing header row gives an empty list and no error.
                if (headerRow == null) return columns;

                for (int col = 0; col < headerRow.LastCellNum; col++)
                {
                    var cell = headerRow.GetCell(col);
                    string rawName = cell != null ? GetCellValue(cell) : string.Empty;

                    // 为 null 或空的列名生成默认名，并打标记
                    string columnName = string.IsNullOrWhiteSpace(rawName)
                        ? $"未定义{col + 1}"
                        : rawName;

                    // 根据名称决定类型
                    Type dataType = GetColumnDataType(columnName);

                    columns.Add(new ColumnInfo
                    {
                        Name = columnName,
                        DataType = dataType,
                        AllowNull = true,
                        IsPrimaryKey = false
                    });
                }


                return columns;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"获取表列信息失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Appends one row after the current last row and writes the file right away. Only header
        /// names that are keys of values get a cell, matched with the dictionary's own key
        /// comparer. Attribute field names are not folded into the attribute text here, so a key
        /// like HP is written only if the sheet has a real HP column. A sheet without a header row
        /// fails inside the try and is reported wrapped.
        /// </summary>
        public void InsertRecord(string tableName, Dictionary<string, object> values)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);


                // 使用真正的表头行
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);


                // 在最后一行末尾添加新行
                int newRowIndex = sheet.LastRowNum + 1;
                // The new row goes after the last one that exists. For example, when LastRowNum is
                // 120 the record lands in row 121, even if there are empty rows above it.
                var newRow = sheet.CreateRow(newRowIndex);


                // 填充数据
                for (int col = 0; col < headerRow.LastCellNum; col++)
                {
                    // Header text is used as it is, untrimmed, so a header with a trailing space
                    // only matches a key with the same space.
                    var columnName = GetCellValue(headerRow.GetCell(col));
                    if (values.ContainsKey(columnName))
                    {
                        var cell = newRow.CreateCell(col);
                        // SetCellValue picks the cell type from the value's text. For example,
                        // "12" becomes a number while "012" stays text.
                        SetCellValue(cell, values[columnName]);
                    }
                }


                // 保存文件
                string filePath = _filePaths[tableName];
                // Replaces the file on disk with the whole workbook, comment rows and other sheets
                // included, retrying while the file is locked.
                WriteFileWithRetry(workbook, filePath);
                
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"插入记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Does the same as InsertRecord for each record in order, but writes the file once at the
        /// end. If the write fails, the new rows are still in the in-memory sheet, and the next
        /// successful write of this workbook includes them.
        /// </summary>
        public void InsertRecords(string tableName, List<Dictionary<string, object>> records)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);

                // 使用真正的表头行
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                foreach (var record in records)
                {
                    // 在最后一行末尾添加新行
                    int newRowIndex = sheet.LastRowNum + 1;
                    // LastRowNum moves forward after each CreateRow, so consecutive records land
                    // in consecutive rows.
                    var newRow = sheet.CreateRow(newRowIndex);

                    for (int col = 0; col < headerRow.LastCellNum; col++)
                    {
                        var columnName = GetCellValue(headerRow.GetCell(col));
                        if (record.ContainsKey(columnName))
                        {
                            var cell = newRow.CreateCell(col);
                            SetCellValue(cell, record[columnName]);
                        }
                    }
                }

                // 保存文件
                string filePath = _filePaths[tableName];
                WriteFileWithRetry(workbook, filePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"批量插入记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Updates every data row that matches all the conditions, not just the first one.
        /// UpdateRowValues routes attribute field names into the packed attribute text. The file is
        /// written only when at least one row matched, and a call that matches nothing leaves the
        /// file untouched.
        /// </summary>
        public void UpdateRecord(string tableName, Dictionary<string, object> values,
                                 Dictionary<string, object> whereConditions)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);

                // 使用真正的表头行
                int headerRowIndex = FindHeaderRowIndex(sheet);
                IRow headerRow = sheet.GetRow(headerRowIndex);

                int updateCount = 0;

                // 遍历数据行（从表头下一行开始）
                for (int row = headerRowIndex + 1; row <= sheet.LastRowNum; row++)
                {
                    var dataRow = sheet.GetRow(row);
                    // Null rows cannot match and are skipped. RowMatchesConditions compares cell
                    // text, so number conditions match through their ToString form.
                    if (dataRow != null && RowMatchesConditions(dataRow, headerRow, whereConditions))
                    {
                        UpdateRowValues(dataRow, headerRow, values);
                        updateCount++;
                    }
                }

                if (updateCount > 0)
                {
                    string filePath = _filePaths[tableName];
                    WriteFileWithRetry(workbook, filePath);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"更新记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes every data row that matches all the conditions and closes each gap by shifting
        /// the rows below it up one place. It writes once, and only when something was removed.
        /// After the write it also drops this table's pending deferred save.
        /// </summary>
        public void DeleteRecord(string tableName, Dictionary<string, object> whereConditions)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);

                // 使用真正的表头行
                int headerRowIndex = FindHeaderRowIndex(sheet);
                IRow headerRow = sheet.GetRow(headerRowIndex);

                int deleteCount = 0;

                // 从后往前遍历，避免删除后索引变化（从表头下一行开始）
                for (int row = sheet.LastRowNum; row > headerRowIndex; row--)
                {
                    var dataRow = sheet.GetRow(row);
                    if (dataRow != null && RowMatchesConditions(dataRow, headerRow, whereConditions))
                    {
                        // RemoveRow only empties the slot, and ShiftRows then moves the rows below
                        // up one. For example, with rows up to 10, removing row 7 moves rows 8 to
                        // 10 into 7 to 9.
                        sheet.RemoveRow(dataRow);
                        // 移动后续行
                        if (row < sheet.LastRowNum)
                        {
                            sheet.ShiftRows(row + 1, sheet.LastRowNum, -1);
                        }
                        deleteCount++;
                    }
                }

                if (deleteCount > 0)
                {
                    string filePath = _filePaths[tableName];
                    WriteFileWithRetry(workbook, filePath);


                    // 删除成功之后，重置该表的计时器和脏数据状态
                    lock (_saveLock)
                    {
                        // The file now matches memory, so this table no longer needs the deferred
                        // save. The timer stops and the flag clears only when no other table is
                        // still pending.
                        _modifiedTables.Remove(tableName);
                        if (_modifiedTables.Count == 0)
                        {
                            _dataChanged = false;
                            _saveTimer?.Change(Timeout.Infinite, Timeout.Infinite); // 重置计时器
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"删除记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes every row below the header, while the header and any rows above it (comment
        /// rows) stay. Removed rows leave empty slots and are not shifted. The file is written even
        /// when there was nothing to remove.
        /// </summary>
        public void ClearTable(string tableName)
        {
            if (!_workbooks.ContainsKey(tableName))
            {
                throw new InvalidOperationException($"表 {tableName} 未打开");
            }

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);


                // 保留表头行
                // 从最后一行开始，向前删除到表头行+1（保留表头）
                int headerRowIndex = FindHeaderRowIndex(sheet);
                for (int row = sheet.LastRowNum; row > headerRowIndex; row--)
                {
                    var currentRow = sheet.GetRow(row);
                    if (currentRow != null)
                    {
                        sheet.RemoveRow(currentRow);
                    }
                }

                // 保存文件
                string filePath = _filePaths[tableName];
                WriteFileWithRetry(workbook, filePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"清空表失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Only checks that at least one workbook is in memory. It neither touches the files nor
        /// checks that they still exist.
        /// </summary>
        public bool TestConnection()
        {
            return _workbooks != null && _workbooks.Count > 0;
        }

        /// <summary>
        /// 批量更新所有数据行的Idx字段（XLS专用）
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="idxColumnName">Idx字段名</param>
        /// <param name="pkColumnName">主键字段名（如Name）</param>
        /// <param name="updates">更新列表：主键值 -> 新Idx值</param>
        /// <returns>受影响的行数</returns>
        public int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName, List<(object, int)> updates)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            // An empty or null list returns 0 before any sheet or file is touched.
            if (updates == null || updates.Count == 0)
                return 0;

            int updatedRows = 0;

            try
            {
                IWorkbook workbook = _workbooks[tableName];
                ISheet sheet = workbook.GetSheetAt(0);


                // 获取表头行（找到所有列索引）
                int headerRowIndex = FindHeaderRowIndex(sheet);
                IRow headerRow = sheet.GetRow(headerRowIndex);

                if (headerRow == null)
                {
                    throw new InvalidOperationException("找不到表头行");
                }


                // 查找列索引
                int pkColumnIndex = -1;
                int idxColumnIndex = -1;

                // Both names are compared ignoring case. If a header name appears twice, the later
                // column wins because the loop does not stop at the first match.
                for (int c = 0; c < headerRow.LastCellNum; c++)
                {
                    var cell = headerRow.GetCell(c);
                    if (cell != null)
                    {
                        string cellValue = cell.StringCellValue;
                        if (cellValue.Equals(pkColumnName, StringComparison.OrdinalIgnoreCase))
                        {
                            pkColumnIndex = c;
                        }
                        if (cellValue.Equals(idxColumnName, StringComparison.OrdinalIgnoreCase))
                        {
                            idxColumnIndex = c;
                        }
                    }
                }

                // Both columns must exist, or nothing changes and the method throws, naming both
                // columns.
                if (pkColumnIndex < 0 || idxColumnIndex < 0)
                {
                    throw new InvalidOperationException($"找不到列: {pkColumnName} 或 {idxColumnName}");
                }


                // 创建查询字典：pkValue -> newIdx（同一主键值出现多次时，按顺序依次分配）
                Dictionary<string, Queue<int>> updateDict = new Dictionary<string, Queue<int>>();
                // Keys are compared as ToString text, and a null key becomes the empty string. A
                // key given more than once, such as a repeated Idx used as the key, hands its new
                // indices to the matching rows in sheet order.
                foreach (var (oldKey, newIdx) in updates)
                {
                    string key = oldKey?.ToString() ?? "";
                    if (!updateDict.ContainsKey(key)) updateDict[key] = new Queue<int>();
                    updateDict[key].Enqueue(newIdx);
                }

                // 遍历每一行，找到匹配的更新
                for (int r = headerRowIndex + 1; r <= sheet.LastRowNum; r++)
                {
                    // Null rows and rows without a key cell are skipped. They keep their old Idx
                    // and take no queued value.
                    IRow dataRow = sheet.GetRow(r);
                    if (dataRow == null) continue;

                    ICell pkCell = dataRow.GetCell(pkColumnIndex);
                    if (pkCell == null) continue;

                    // 读取该行的主键值（用于匹配）
                    string rowPkValue = GetCellValueAsString(pkCell);

                    // 检查是否需要更新
                    if (updateDict.TryGetValue(rowPkValue, out var newIndexes) && newIndexes.Count > 0)
                    {
                        // Takes the next value queued for this key. For example, the key "Sword"
                        // queued with 4 and then 9 gives the first Sword row 4 and the second 9,
                        // and a third Sword row keeps its Idx. A key with no matching row is never
                        // used.
                        int newIdx = newIndexes.Dequeue();
                        // A missing Idx cell is created, and the value is always stored as a
                        // number.
                        ICell idxCell = dataRow.GetCell(idxColumnIndex) ?? dataRow.CreateCell(idxColumnIndex);
                        idxCell.SetCellValue(newIdx);
                        updatedRows++;
                    }
                }

                // 一次性保存整个文件（关键！）
                if (updatedRows > 0)
                {
                    string filePath = _filePaths[tableName];
                    WriteFileWithRetry(workbook, filePath);


                    // 清除脏数据标记
                    lock (_saveLock)
                    {
                        // Same pending-save cleanup as in DeleteRecord. When no rows matched, the
                        // file is not written and the pending state stays as it was.
                        _modifiedTables.Remove(tableName);
                        if (_modifiedTables.Count == 0)
                        {
                            _dataChanged = false;
                            _saveTimer?.Change(Timeout.Infinite, Timeout.Infinite); // 重置计时器
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Passes the exception on unchanged. The other record methods wrap theirs in
                // InvalidOperationException.
                throw;
            }

            return updatedRows;
        }

        /// <summary>
        /// 重新加载工作簿（用于文件关闭后）
        /// </summary>
        private void ReloadWorkbook(string tableName, string filePath)
        {
            // Replaces the cached workbook with a fresh read of the file just written, so later
            // calls work on what is on disk. If anything fails, the old instance stays in place
            // and no error is raised. _filePaths is not changed.
            try
            {
                string ext = Path.GetExtension(filePath).ToLower();

                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The format is chosen by extension alone, without the fallback to the other
                    // format that OpenDatabase tries.
                    IWorkbook workbook = ext == ".xls"
                        ? new HSSFWorkbook(fileStream)
                        : new XSSFWorkbook(fileStream, false);

                    _workbooks[tableName] = workbook;
                }
            }
            catch (Exception)
            {
                // 静默失败，下次读取时会再试
            }
        }

        /// <summary>
        /// 获取单元格值（作为字符串）
        /// </summary>
        private string GetCellValueAsString(ICell cell)
        {
            // Unlike GetCellValue, dates are not formatted and come back as their serial number
            // text, a blank cell gives an empty string, and a null string value gives an empty
            // string instead of null.
            if (cell == null) return "";

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    // double.ToString with the current culture drops a trailing .0, so 5.0 becomes
                    // "5". That is what lets integer keys in BatchUpdateIndexes match numeric
                    // cells.
                    return cell.NumericCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    try
                    {
                        // For a formula, this reads the cached numeric result. When that read
                        // throws, the cached string result is used instead.
                        return cell.NumericCellValue.ToString();
                    }
                    catch
                    {
                        return cell.StringCellValue ?? "";
                    }
                default:
                    return "";
            }
        }

        #endregion

        #region 结构操作

        /// <summary>
        /// Appends a header cell after the header row's last cell and puts an empty text cell in
        /// every non-null data row, so the new column starts blank. The file is written directly,
        /// without the lock retry, and then the workbook is reloaded from disk.
        /// </summary>
        public void AddColumn(string tableName, string columnName, string columnType)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            var workbook = _workbooks[tableName];
            var sheet = workbook.GetSheetAt(0);

            // 使用真正的表头行
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null)
                throw new InvalidOperationException("找不到表头行");

            // LastCellNum is one past the last header cell, so the new header sits right after it.
            // For example, headers in A to F put the new one in G.
            int newCellIndex = headerRow.LastCellNum;

            // 添加列头
            var newHeaderCell = headerRow.CreateCell(newCellIndex);
            newHeaderCell.SetCellValue(columnName);

            // 为所有数据行添加空单元格
            for (int row = headerRowIndex + 1; row <= sheet.LastRowNum; row++)
            {
                var dataRow = sheet.GetRow(row);
                if (dataRow != null)
                {
                    var cell = dataRow.CreateCell(newCellIndex);
                    // Rows shorter than the header get a cell only at this index, so the positions
                    // between their end and the new column stay missing.
                    cell.SetCellValue("");
                }
            }

            // 保存文件
            string filePath = _filePaths[tableName];
            // FileMode.Create truncates the file before the workbook is written, so the bytes on
            // disk are completely replaced.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fileStream, false);
            }

            // 重新打开工作簿以确保更改被应用
            ReloadWorkbook(tableName, filePath);
        }

        /// <summary>
        /// Finds the first header equal to the name, ignoring case. It then shifts each cell to the
        /// right of that column one place left, in the header row and every row below, and drops
        /// the last cell of each row. Rows above the header are not touched. Like AddColumn, it
        /// writes directly and then reloads.
        /// </summary>
        public void DropColumn(string tableName, string columnName)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            var workbook = _workbooks[tableName];
            var sheet = workbook.GetSheetAt(0);

            // 使用真正的表头行
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null)
                throw new InvalidOperationException("找不到表头行");

            // 查找列索引
            int columnIndex = -1;
            for (int i = 0; i < headerRow.LastCellNum; i++)
            {
                var cell = headerRow.GetCell(i);
                if (cell != null && GetCellValue(cell).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    columnIndex = i;
                    break;
                }
            }

            if (columnIndex < 0)
                throw new InvalidOperationException($"找不到列 {columnName}");

            // 从表头行开始遍历所有行，删除指定列（没有该列单元格的短行不动）
            for (int row = headerRowIndex; row <= sheet.LastRowNum; row++)
            {
                var dataRow = sheet.GetRow(row);
                // A row that ends before the dropped column has nothing to shift and is left
                // unchanged.
                if (dataRow != null && dataRow.LastCellNum > columnIndex)
                {
                    // 移动单元格
                    for (int col = columnIndex; col < dataRow.LastCellNum - 1; col++)
                    {
                        // Copies values only, and only for number, text and boolean cells. A
                        // formula or error cell becomes empty text, and cell styles stay where
                        // they were. For example, dropping column 2 of a five-cell row copies 3
                        // into 2 and 4 into 3, then removes cell 4.
                        var currentCell = dataRow.GetCell(col);
                        var nextCell = dataRow.GetCell(col + 1);

                        if (currentCell == null) currentCell = dataRow.CreateCell(col);
                        if (nextCell != null)
                        {
                            switch (nextCell.CellType)
                            {
                                case CellType.Numeric:
                                    currentCell.SetCellValue(nextCell.NumericCellValue);
                                    break;
                                case CellType.String:
                                    currentCell.SetCellValue(nextCell.StringCellValue);
                                    break;
                                case CellType.Boolean:
                                    currentCell.SetCellValue(nextCell.BooleanCellValue);
                                    break;
                                default:
                                    currentCell.SetCellValue("");
                                    break;
                            }
                        }
                        else
                        {
                            currentCell.SetCellValue("");
                        }
                    }

                    // 删除最后一个单元格
                    var lastCell = dataRow.GetCell(dataRow.LastCellNum - 1);
                    // After the shift the last position holds a copy of its left neighbour's old
                    // value. Removing it shortens the row by one.
                    if (lastCell != null) dataRow.RemoveCell(lastCell);
                }
            }

            // 保存文件
            string filePath = _filePaths[tableName];
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fileStream, false);
            }

            // 重新打开工作簿以确保更改被应用
            ReloadWorkbook(tableName, filePath);
        }

        #endregion

        #region 资源释放

        /// <summary>
        /// Before releasing anything, runs the deferred save if one is pending. Then it disposes
        /// the timer, closes every workbook and clears both maps, so any table call made afterwards
        /// throws "not open". Every error here, a failed save included, is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // 退出前最后一次保存
                if (_dataChanged)
                {
                    // SaveWorkbook writes either the tables in _modifiedTables or, when that set
                    // is empty, every loaded workbook.
                    SaveWorkbook();
                }

                _saveTimer?.Dispose();

                // Dictionary values are enumerated here before the maps are cleared, so each
                // workbook is closed exactly once.
                foreach (var workbook in _workbooks.Values)
                {
                    workbook?.Close();
                }
                _workbooks?.Clear();
                _filePaths?.Clear();
            }
            catch
            {
                // 忽略关闭时的错误
            }
        }

        #endregion

        #region 私有方法（辅助方法）

        /// <summary>
        /// 查找数据行的起始索引（自动跳过注释行和列头行）
        /// </summary>
        private int FindHeaderRowIndex(ISheet sheet)
        {
            // XLS Excel布局：跳过前面的注释行
            // 策略：扫描前几行，找到第一个非注释、列名明显的行（idx, name等）
            for (int rowIdx = 0; rowIdx <= Math.Min(5, sheet.LastRowNum); rowIdx++)
            {
                // Only the first cell of rows 0 to 5 is checked, and missing rows or cells are
                // passed over. For example, rows 0 and 1 starting with "//" and row 2 starting
                // with "Idx" give a header index of 2.
                var row = sheet.GetRow(rowIdx);
                if (row == null) continue;

                var firstCell = row.GetCell(0);
                if (firstCell == null) continue;

                // The value is trimmed, so leading spaces do not stop a comment marker or field
                // name from being recognized.
                string cellValue = GetCellValue(firstCell).Trim();

                // 跳过注释行（人类可读的中文说明）
                if (cellValue.StartsWith("//;") || cellValue.StartsWith("//"))
                    continue;

                // 跳过空行
                if (string.IsNullOrWhiteSpace(cellValue))
                    continue;

                // 找到列头行：第一个非注释、非空的行
                // 但需要确保是英文字段名
                if (cellValue.ToLower().StartsWith("idx") ||
                    cellValue.ToLower().StartsWith("id") ||
                    cellValue.ToLower().StartsWith("name") ||
                    IsEnglishFieldName(cellValue))
                {
                    // Besides the prefixes, a first cell that is mostly ASCII letters, digits and
                    // underscores counts. A row that starts with mostly non-Latin text is passed
                    // over, and the search goes on to the next row.
                    return rowIdx;
                }
            }

            // 如果没找到注释格式，默认返回第1行
            return 0;
        }

        /// <summary>
        /// 检查是否为英文字段名（启发式）
        /// </summary>
        private bool IsEnglishFieldName(string text)
        {
            // Counts ASCII letters, digits and underscores, and needs strictly more than 70% of
            // all characters. For example, "Name" scores 4/4 and passes, "max hp" scores 5/6 (83%)
            // and passes, and "AC值" scores 2/3 (67%) and fails.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // 如果超过70%是英文字母或数字，认为是字段名
            int letterCount = 0;
            foreach (char c in text)
            {
                if (char.IsLetter(c) && c < 128)
                    letterCount++;
                else if (char.IsDigit(c) || c == '_')
                    letterCount += 1;
            }

            // The count is compared against the full length, spaces and punctuation included, so
            // those characters lower the share.
            return letterCount > text.Length * 0.7;
        }

        /// <summary>
        /// The single text form used for header names, matching conditions and change detection.
        /// Date-formatted numbers become "yyyy-MM-dd HH:mm:ss". Other numbers use double.ToString
        /// with the current culture, so 12.0 reads "12" and 2.5 reads "2.5".
        /// </summary>
        private string GetCellValue(ICell cell)
        {
            if (cell == null) return string.Empty;

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        var date = cell.DateCellValue;
                        return $"{date:yyyy-MM-dd HH:mm:ss}";
                    }
                    // Because a trailing .0 is dropped, a cell holding 12 reads "12". That lets
                    // int.TryParse in GetTableData accept it, and it lets cell text equal an int's
                    // ToString in the change checks.
                    return cell.NumericCellValue.ToString();

                case CellType.String:
                    return cell.StringCellValue;

                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();

                case CellType.Formula:
                    try
                    {
                        // 尝试计算公式
                        return cell.NumericCellValue.ToString();
                    }
                    catch
                    {
                        // The cached string result is used for a formula that has no numeric
                        // result.
                        return cell.StringCellValue;
                    }

                case CellType.Blank:
                    return string.Empty;

                default:
                    // Remaining types, such as error cells, use NPOI's own text for the cell.
                    return cell.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Conversion is tried in the order number, date, boolean, then text. Because of this, "1"
        /// is stored as a number and "true" as a boolean. Parsing uses the current culture. Text
        /// is a number only when it reads back the same ("007" stays text), and a date only when
        /// the value is a DateTime.
        /// </summary>
        private void SetCellValue(ICell cell, object value)
        {
            // A null or DBNull value clears the cell to empty text. It does not remove the cell.
            if (value == null || value == DBNull.Value)
            {
                cell.SetCellValue(string.Empty);
                return;
            }

            string strValue = value.ToString();

            // 尝试解析为数字
            if (double.TryParse(strValue, out double numValue) && numValue.ToString() == strValue)
            {
                // The text must read back identically to count as a number. For example, "12"
                // becomes 12, while "12.50" (which reads back as "12.5") and "007" stay text.
                cell.SetCellValue(numValue);
                return;
            }

            // 日期值按日期保存（看起来像日期的文本仍是文本）
            if (value is DateTime dateValue)
            {
                // Checked after the number test; a DateTime's text does not parse as a double, so
                // a DateTime always reaches this branch.
                cell.SetCellValue(dateValue);
                return;
            }

            // 尝试解析为布尔值
            if (bool.TryParse(strValue, out bool boolValue))
            {
                // Only the literal words true or false, in any case, become booleans. "1" has
                // already been taken as a number above.
                cell.SetCellValue(boolValue);
                return;
            }

            // 默认作为字符串
            cell.SetCellValue(strValue);
        }

        /// <summary>
        /// All conditions must hold. Each column is found by exact, case-sensitive header text, and
        /// a condition naming a column the header lacks makes every row fail. An empty condition
        /// set matches every row, so UpdateRecord then updates all data rows and DeleteRecord
        /// deletes them all.
        /// </summary>
        private bool RowMatchesConditions(IRow row, IRow headerRow, Dictionary<string, object> conditions)
        {
            foreach (var condition in conditions)
            {
                string columnName = condition.Key;
                object expectedValue = condition.Value;

                // 找到对应列的索引
                int columnIndex = -1;
                for (int i = 0; i < headerRow.LastCellNum; i++)
                {
                    if (GetCellValue(headerRow.GetCell(i)) == columnName)
                    {
                        columnIndex = i;
                        break;
                    }
                }

                if (columnIndex < 0)
                    return false;

                // 比较值
                string actualValue = GetCellValue(row.GetCell(columnIndex));
                // Compared as text. For example, an int 5 gives "5", which equals a numeric cell
                // holding 5. A null expected value matches an empty or missing cell.
                string expectedStringValue = expectedValue?.ToString() ?? string.Empty;

                if (actualValue != expectedStringValue)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the edits in two. When the sheet has an attribute column, mapped attribute field
        /// names go into its packed text, even if the sheet also has a real column of that name.
        /// All other names, and every name when there is no attribute column, go to the cell under
        /// an exactly matching header.
        /// </summary>
        private void UpdateRowValues(IRow row, IRow headerRow, Dictionary<string, object> values)
        {
            // 查找attribute列索引（支持属性字段解析）
            int attributeColumnIndex = -1;
            for (int colIdx = 0; colIdx < headerRow.LastCellNum; colIdx++)
            {
                if (GetCellValue(headerRow.GetCell(colIdx)).Equals("attribute", StringComparison.OrdinalIgnoreCase))
                {
                    attributeColumnIndex = colIdx;
                    break;
                }
            }

            // 分离属性字段和普通字段
            var attributeFieldValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var normalFieldValues = new Dictionary<string, object>();

            foreach (var valueItem in values)
            {
                string columnName = valueItem.Key;
                object newValue = valueItem.Value;

                // 属性字段（X15, X16等）
                if (attributeColumnIndex >= 0 && _attributeIdToFieldName.Values.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                {
                    // Values become text here, with null as empty. UpdateAttributeText treats an
                    // empty value like 0, which drops the field's blocks.
                    attributeFieldValues[columnName] = newValue?.ToString() ?? string.Empty;
                }
                else
                {
                    normalFieldValues[columnName] = newValue;
                }
            }

            // 填充普通字段到XLS列
            foreach (var fieldItem in normalFieldValues)
            {
                string columnName = fieldItem.Key;
                object newValue = fieldItem.Value;

                // The header match is exact and case-sensitive, and only the first match is used.
                // A name with no matching header is dropped without an error.
                for (int colIdx = 0; colIdx < headerRow.LastCellNum; colIdx++)
                {
                    if (GetCellValue(headerRow.GetCell(colIdx)) == columnName)
                    {
                        // A missing cell is created so that the value always lands.
                        var cell = row.GetCell(colIdx) ?? row.CreateCell(colIdx);
                        SetCellValue(cell, newValue);
                        break;
                    }
                }
            }

            // 解析、合并并重写attribute字段
            if (attributeColumnIndex >= 0 && attributeFieldValues.Count > 0)
            {
                // An absent attribute cell counts as empty text, so every edited field is added as
                // a new block.
                var attributeCell = row.GetCell(attributeColumnIndex);
                string currentAttributeValue = attributeCell != null ? GetCellValue(attributeCell) : string.Empty;

                // 解析现有attribute
                var existingAttributes = ParseAttributeField(currentAttributeValue);

                // 合并新的属性字段（覆盖已有值）
                foreach (var kvPair in attributeFieldValues)
                {
                    // Merged values replace parsed ones. Attributes not in the edit keep their
                    // blocks as written.
                    existingAttributes[kvPair.Key] = kvPair.Value;
                }

                // 重新构建attribute字符串：只改写值有变化的属性块
                string newAttributeValue = UpdateAttributeText(currentAttributeValue, existingAttributes);

                // The cell is created only now, after the new text is known.
                if (attributeCell == null)
                {
                    attributeCell = row.CreateCell(attributeColumnIndex);
                }
                // The packed text never reads back as a number or boolean, so SetCellValue stores
                // it as text. An empty result stores empty text.
                SetCellValue(attributeCell, newAttributeValue);
            }
        }

        /// <summary>
        /// Marks the data dirty, records the table, and restarts the one-shot 100 ms timer on each
        /// call, so rapid edits lead to one save. Without a table name, only the flag is set, and
        /// SaveWorkbook later saves every workbook.
        /// </summary>
        private void OnDataChanged(string tableName = null)
        {
            _dataChanged = true;
            
            // 记录修改的表（如果没有指定，表示修改了所有表）
            if (!string.IsNullOrEmpty(tableName))
            {
                _modifiedTables.Add(tableName);
            }
            
            // 重置防抖计时器：100毫秒内不再修改则触发保存
            _saveTimer?.Change(100, Timeout.Infinite);
        }

        /// <summary>
        /// 从DataTable保存数据到XLS（实际执行文件写入）- 增量更新容器方案
        /// </summary>
        public void SaveFromDataTable(string tableName, DataTable dataTable)
        {
            // Returns early without writing when the DataTable is null or empty, the table is not
            // loaded, or GetChanges finds no pending rows. Otherwise it writes the DataTable into
            // the loaded workbook and saves the file. AcceptChanges runs only after a successful
            // write or when no cell differed. On failure the rows keep their state, so a later
            // call still sees them as changed.
            Console.WriteLine($"[XLS保存] SaveFromDataTable 被调用 - 表名: {tableName}");

            // Rows.Count still counts rows marked Deleted until AcceptChanges, so a table whose
            // rows were all deleted gets past this check.
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                Console.WriteLine("[XLS保存] 跳过 - DataTable为空或无数据");
                return;
            }
                
            if (!_workbooks.ContainsKey(tableName))
            {
                Console.WriteLine($"[XLS保存] 跳过 - 工作簿不存在: {tableName}");
                return;
            }

            // 检查是否有数据变更
            var changes = dataTable.GetChanges();
            // GetChanges returns null when no row is Added, Modified or Deleted, and both cases
            // end the call.
            if (changes == null || changes.Rows.Count == 0)
            {
                Console.WriteLine("[XLS保存] 跳过 - GetChanges()返回空，无数据变更");
                return;
            }

            Console.WriteLine($"[XLS保存] 检测到 {changes.Rows.Count} 行变更:");
            foreach (DataRow changedRow in changes.Rows)
            {
                Console.WriteLine($"  - 行状态: {changedRow.RowState}");
            }

            try
            {
                // 获取原始工作簿（作为容器，保持原有合并/样式/公式）
                var workbook = _workbooks[tableName];
                // The cached workbook is written back as a whole, so sheets, merged cells and
                // styles that the update does not touch stay as loaded.
                var filePath = _filePaths[tableName];

                // 增量更新：用DataTable的值刷新工作簿
                int updatedCells = IncrementalUpdateFromDataTable(workbook, tableName, dataTable);
                // The count includes removed rows, so a deletion alone still leads to a write.
                Console.WriteLine($"[XLS保存] IncrementalUpdate 返回 - 更新单元格数: {updatedCells}");

                // 只有实际修改了单元格才写文件
                if (updatedCells == 0)
                {
                    Console.WriteLine("[XLS保存] 跳过文件写入 - 无单元格实际更新");

                    // 即使没有写文件，也要重置行状态防止下次重复检测
                    dataTable.AcceptChanges();
                    Console.WriteLine("[XLS保存] 已重置行状态 (AcceptChanges)");
                    return;
                }

                // 写回文件 - 带重试机制应对文件占用问题
                Console.WriteLine($"[XLS保存] ✓ 执行文件写入 -> {filePath}");
                // If this still throws after the retries, the rethrow below skips AcceptChanges,
                // and the edits stay pending in the DataTable.
                WriteFileWithRetry(workbook, filePath);
                    
                // 数据提交后自动重置 RowState 为 Unchanged
                dataTable.AcceptChanges();
                Console.WriteLine("[XLS保存] ✓ 保存完成，已重置行状态 (AcceptChanges)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[XLS保存] ✗ 保存失败: {ex.Message}");
                // Rethrown as it is. The workbook in memory has already been changed, so the next
                // successful write includes those changes.
                throw;
            }
        }

        /// <summary>
        /// 带重试机制的文件写入方法
        /// </summary>
        private void WriteFileWithRetry(IWorkbook workbook, string filePath, int maxRetries = 3, int delayMs = 100)
        {
            // Retries only IOException, such as a file held by another program, waiting delayMs
            // between attempts. Any other exception propagates at once. With the defaults there
            // are three attempts at most, 100 ms apart. The last IOException is passed up
            // unchanged.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // FileMode.Create truncates the file on each attempt, so each attempt writes
                    // the complete workbook from the start.
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(fileStream, false);
                    }
                    return; // 成功，立即返回
                }
                catch (IOException)
                {
                    if (attempt == maxRetries - 1)
                    {
                        // 最后一次重试也失败，向上抛出异常
                        throw;
                    }
                    // 等待后重试
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// 增量更新DataTable到现有工作簿（支持新增行、修改列名等）
        /// 注意：只修改工作簿中的单元格，不写文件，返回实际更新的单元格数（含删除的行数）
        /// </summary>
        private int IncrementalUpdateFromDataTable(IWorkbook workbook, string tableName, DataTable dataTable)
        {
            // Writes the DataTable's rows that are not Deleted, in order, to the sheet rows right
            // after the header, so row i goes to header+1+i wherever it came from. Deleting a
            // middle row therefore moves every later row up by rewriting its cells. Cells are
            // compared as text and written only when they differ. The packed attribute text is
            // rebuilt per row, and sheet rows beyond the data are removed. The return value counts
            // written cells plus removed rows, and 0 means nothing needs saving.
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return 0;

            // 找到真正的表头行（跳过前面的注释行）
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return 0;

            // 读取列名 -> 列索引映射，并找到attribute列
            var columnIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int attributeColumnIndex = -1;

            for (int i = 0; i < headerRow.LastCellNum; i++)
            {
                var cell = headerRow.GetCell(i);
                // A blank header with data, or a repeated one, is the DataTable's 未定义<n> or
                // <name>_<i>, as GetTableData names it.
                string renamed = string.IsNullOrWhiteSpace(GetCellValue(cell)) ? $"未定义{i + 1}" : $"{GetCellValue(cell)}_{i}";
                if (dataTable.Columns.Contains(renamed))
                {
                    columnIndexMap[renamed] = i;
                    continue;
                }
                if (cell != null)
                {
                    string cellValue = GetCellValue(cell).Trim();
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        // Header text is trimmed and matched ignoring case. When a plain name
                        // repeats, the later column overwrites the entry, but an earlier DataTable
                        // match for the renamed form keeps its own entry.
                        columnIndexMap[cellValue] = i;
                        if (cellValue.Equals("attribute", StringComparison.OrdinalIgnoreCase))
                        {
                            attributeColumnIndex = i;
                        }
                    }
                }
            }

            // 批量写入所有单元格（不保存文件！）
            int updatedCellCount = 0;

            // 先收集所有非删除的行，然后按顺序写入（确保行序和连续性）
            var activeRows = new List<DataRow>();
            // The Attribute text of each sheet row, read as GetTableData reads the rows. The rows
            // not added since the last load or save stand in the DataTable in this order, so each
            // active row merges with its own text even when it moves; an added row has none.
            var loadedAttributes = new Queue<string>();
            // Filled only when the sheet has an attribute column. Null rows are skipped as
            // GetTableData skips them, so the n-th queued text belongs to the n-th loaded DataRow.
            for (int r = headerRowIndex + 1; attributeColumnIndex >= 0 && r <= sheet.LastRowNum; r++)
            {
                if (sheet.GetRow(r) != null) loadedAttributes.Enqueue(GetCellValue(sheet.GetRow(r).GetCell(attributeColumnIndex)));
            }
            var rowAttributes = new List<string>();
            foreach (DataRow row in dataTable.Rows)
            {
                // Deleted rows still take their text before being skipped, which keeps the queue
                // aligned. Added rows take none. For example, rows A, B (deleted) and C plus a new
                // D give A text 1, use up text 2 on B, give C text 3, and give D empty text.
                string ownAttribute = row.RowState == DataRowState.Added || loadedAttributes.Count == 0 ? string.Empty : loadedAttributes.Dequeue();
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                activeRows.Add(row);
                rowAttributes.Add(ownAttribute);
            }

            int totalActiveRows = activeRows.Count;
            // Counts every row slot below the header, null ones included. It is only used to
            // decide whether trailing rows need removing.
            int totalExcelRows = sheet.LastRowNum - headerRowIndex;
            // 按顺序处理所有活动行（确保行间连续性）
            for (int i = 0; i < totalActiveRows; i++)
            {
                // For example, with the header at row 2 the first active row is written to row 3,
                // the second to row 4, and so on.
                int dataRowIndex = headerRowIndex + 1 + i;
                IRow dataRow = sheet.GetRow(dataRowIndex);

                if (dataRow == null)
                {
                    // Missing sheet rows are created, which is how Added rows get a place at the
                    // end.
                    dataRow = sheet.CreateRow(dataRowIndex);
                }

                DataRow sourceRow = activeRows[i];

                // 处理attribute列的特殊逻辑
                if (attributeColumnIndex >= 0)
                {
                    // Holds only the unpacked fields that have no sheet column of their own.
                    // Fields with a real column are written to that cell in the loop below
                    // instead.
                    Dictionary<string, string> attrValues = new Dictionary<string, string>();

                    // 按ID顺序读取属性字段
                    foreach (var kvp in _attributeIdToFieldName)
                    {
                        string fieldName = kvp.Value;
                        // a field that is a real sheet column (cfg_monster's SPEED, HIT) is saved to its own cell
                        if (dataTable.Columns.Contains(fieldName) && !columnIndexMap.ContainsKey(fieldName))
                        {
                            // Attribute columns are int-typed, so each one that exists yields a
                            // value, often "0"; a zero value gets no block, as in UpdateAttributeText.
                            attrValues[fieldName] = sourceRow[fieldName]?.ToString() ?? "0";
                        }
                    }

                    // 只改写值有变化的属性块，其余块（包括未映射的ID）保持原样；合并的是这一行自己的原文
                    var attributeCell = dataRow.GetCell(attributeColumnIndex) ?? dataRow.CreateCell(attributeColumnIndex);
                    // Compares against the cell's current text but merges into the row's own
                    // loaded text. This matters when rows moved: the cell may still hold another
                    // row's text, and then it gets rewritten.
                    string oldAttributeValue = GetCellValue(attributeCell);
                    // For example, a row loaded with "3#1#100|" whose HP is now 150 becomes
                    // "3#1#150|". When no field changed, the row's own text comes back as it is.
                    string newAttributeValue = UpdateAttributeText(rowAttributes[i], attrValues);

                    if (oldAttributeValue != newAttributeValue)
                    {
                        attributeCell.SetCellValue(newAttributeValue);
                        updatedCellCount++;
                    }
                }

                // 处理所有其他列（包括ID字段）
                foreach (DataColumn col in dataTable.Columns)
                {
                    // 跳过已经处理过的attribute相关字段
                    if (_attributeIdToFieldName.ContainsValue(col.ColumnName) && !columnIndexMap.ContainsKey(col.ColumnName))
                        continue;

                    // DataTable columns without a sheet column are ignored. The attribute column
                    // is not a DataTable column, so its cell is only handled above.
                    if (columnIndexMap.ContainsKey(col.ColumnName))
                    {
                        int cellIndex = columnIndexMap[col.ColumnName];
                        object newValue = sourceRow[col];
                        var cell = dataRow.GetCell(cellIndex) ?? dataRow.CreateCell(cellIndex);
                        string oldCellValue = GetCellValue(cell);
                        // Old and new are compared as text. For example, an int 5 matches a
                        // numeric cell shown as "5", so nothing is written. A DBNull value against
                        // an empty cell also counts as unchanged.
                        string newCellValue = (newValue == null || newValue == DBNull.Value) ? "" : newValue.ToString();

                        if (oldCellValue != newCellValue)
                        {
                            // The cell is written from the value's own type, so an int column
                            // stays numeric and a text column stays text.
                            SetCellValueSmart(cell, newValue, col.ColumnName);
                            updatedCellCount++;
                        }
                    }
                }
            }

            // 删除超出数据源的多余行（确保Excel行数与DataTable同步）
            // 如果Excel中有更多行，删除从totalActiveRows开始的所有行
            if (totalExcelRows > totalActiveRows)
            {
                // Removes rows from the bottom up to the first slot past the data. For example,
                // with the header at 0, rows 1 to 10 and 8 active rows, rows 10 and 9 go. Null
                // slots are skipped and not counted.
                for (int row = sheet.LastRowNum; row > headerRowIndex + totalActiveRows; row--)
                {
                    var currentRow = sheet.GetRow(row);
                    if (currentRow != null)
                    {
                        sheet.RemoveRow(currentRow);
                        // Without this count, a save that only dropped trailing rows would report
                        // 0 updates and never reach the file.
                        updatedCellCount++; // 删除的行也要写入文件（例如删除最后一行时没有单元格变化）
                    }
                }
            }

            return updatedCellCount;
        }

        /// <summary>
        /// 智能设置单元格值（保持数据类型）
        /// </summary>
        private void SetCellValueSmart(ICell cell, object value, string columnName)
        {
            // Chooses the cell type from the value's runtime type, not by parsing text as
            // SetCellValue does. A string therefore stays text even when it looks numeric, and a
            // text column keeps "007" as written. Null and DBNull clear the cell to empty text.
            if (value == null || value == DBNull.Value)
            {
                cell.SetCellValue("");
                return;
            }

            // attribute列必须保持字符串格式
            if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
            {
                // The attribute column is always written as text, whatever value type arrives.
                cell.SetCellValue(value.ToString());
                return;
            }

            // 数值型：写成数值
            if (value is int intVal)
            {
                cell.SetCellValue(intVal);
            }
            else if (value is long longVal)
            {
                cell.SetCellValue(longVal);
            }
            else if (value is double doubleVal)
            {
                cell.SetCellValue(doubleVal);
            }
            else if (value is decimal decimalVal)
            {
                cell.SetCellValue((double)decimalVal);
            }
            // 布尔型
            else if (value is bool boolVal)
            {
                cell.SetCellValue(boolVal);
            }
            // 日期型
            else if (value is DateTime dateVal)
            {
                cell.SetCellValue(dateVal);
            }
            // 默认：转字符串
            else
            {
                // Any other type, strings included, is written as its ToString text.
                cell.SetCellValue(value.ToString());
            }
        }

        /// <summary>
        /// 从内存DataTable保存数据到Sheet（保留此方法向后兼容）
        /// </summary>
        private void SaveSheetDataFromDataTable(IWorkbook workbook, string tableName, DataTable dataTable)
        {
            // Rebuilds the whole sheet from the DataTable. Every row below the header is removed,
            // and then one row is written per DataTable row. The attribute text is built fresh
            // from all unpacked fields, and the other header cells take the non-attribute
            // DataTable columns in order, by position rather than by name.
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return;

            // 获取表头行
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return;
            
            // 删除表头之后的所有旧数据行
            for (int row = sheet.LastRowNum; row > headerRowIndex; row--)
            {
                var currentRow = sheet.GetRow(row);
                if (currentRow != null)
                {
                    sheet.RemoveRow(currentRow);
                }
            }

            // 读取表头列索引
            int attributeColumnIndex = -1;
            for (int col = 0; col < headerRow.LastCellNum; col++)
            {
                var cell = headerRow.GetCell(col);
                if (cell != null && GetCellValue(cell).Trim().Equals("attribute", StringComparison.OrdinalIgnoreCase))
                {
                    attributeColumnIndex = col;
                    break;
                }
            }

            // 将DataTable中的所有行写回到Sheet
            for (int dataRowIndex = 0; dataRowIndex < dataTable.Rows.Count; dataRowIndex++)
            {
                var row = sheet.CreateRow(headerRowIndex + 1 + dataRowIndex);
                var dataRow = dataTable.Rows[dataRowIndex];
                
                // 提取属性字段值用于构建attribute
                Dictionary<string, string> attrValues = new Dictionary<string, string>();
                if (attributeColumnIndex >= 0)
                {
                    foreach (var kvp in _attributeIdToFieldName)
                    {
                        string fieldName = kvp.Value;
                        if (dataTable.Columns.Contains(fieldName))
                        {
                            // Unlike UpdateAttributeText, zeros are kept here, so a field holding
                            // 0 still produces a block such as "3#2#0".
                            string attrValue = dataRow[fieldName]?.ToString() ?? "0";
                            if (!string.IsNullOrWhiteSpace(attrValue))
                            {
                                attrValues[fieldName] = attrValue;
                            }
                        }
                    }
                }

                // 写入数据到Sheet
                int dataColIdx = 0;
                // The n-th header cell that is neither the attribute column nor an attribute field
                // name takes the n-th DataTable column that is not an attribute field. Null header
                // cells are skipped, and the two orders must line up for values to land under the
                // right header.
                for (int colIdx = 0; colIdx < headerRow.LastCellNum; colIdx++)
                {
                    var headerCell = headerRow.GetCell(colIdx);
                    if (headerCell == null) continue;

                    string columnName = GetCellValue(headerCell).Trim();
                    var targetCell = row.CreateCell(colIdx);

                    // 特殊处理attribute列
                    if (colIdx == attributeColumnIndex)
                    {
                        if (attrValues.Count > 0)
                        {
                            string attributeStr = BuildAttributeFieldFromValues(attrValues);
                            targetCell.SetCellValue(attributeStr);
                        }
                        else
                        {
                            targetCell.SetCellValue("");
                        }
                    }
                    else if (!_attributeIdToFieldName.ContainsValue(columnName))
                    {
                        // 不是属性字段，正常处理
                        if (dataColIdx < dataTable.Columns.Count)
                        {
                            // 跳过属性字段（已在之前处理）
                            while (dataColIdx < dataTable.Columns.Count && 
                                   _attributeIdToFieldName.ContainsValue(dataTable.Columns[dataColIdx].ColumnName))
                            {
                                dataColIdx++;
                            }

                            if (dataColIdx < dataTable.Columns.Count)
                            {
                                DataColumn col = dataTable.Columns[dataColIdx];
                                object value = dataRow[col];

                                if (value != null && value != DBNull.Value)
                                {
                                    string strValue = value.ToString();

                                    // 尝试转换为数值
                                    if (double.TryParse(strValue, out double numValue))
                                    {
                                        // Any text that parses as a double is written as a number,
                                        // so "007" is stored as 7.
                                        targetCell.SetCellValue(numValue);
                                    }
                                    else
                                    {
                                        targetCell.SetCellValue(strValue);
                                    }
                                }
                                dataColIdx++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 保存所有修改到文件
        /// </summary>
        private void SaveWorkbook()
        {
            // Checks the flag once cheaply and again under the lock, then clears it before
            // writing. Each table to save is rebuilt from the on-screen DataTable by SaveSheetData
            // and written directly, without the lock retry. A failure for one table is swallowed
            // and does not stop the others, and the pending set is cleared afterwards either way.
            if (!_dataChanged)
            {
                return;
            }

            lock (_saveLock)
            {
                if (!_dataChanged)
                    return;

                _dataChanged = false;

                // 只保存修改过的表，或者所有表
                var tablesToSave = _modifiedTables.Count > 0 ? _modifiedTables.ToList() : _workbooks.Keys.ToList();
                // Works on a copy of the set, so the set can be cleared after the loop without
                // disturbing the enumeration.
                foreach (var tableName in tablesToSave)
                {
                    if (_workbooks.ContainsKey(tableName))
                    {
                        var workbook = _workbooks[tableName];
                        var filePath = _filePaths[tableName];

                        try
                        {
                            // 重新写入指定表
                            SaveSheetData(workbook, tableName);

                            // 保存到文件
                            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                // A failed write here is dropped by the catch below, while the
                                // flag has already been cleared, so the same edits are not retried
                                // by the next SaveWorkbook call.
                                workbook.Write(fileStream, false);
                            }
                        }
                        catch (Exception)
                        {
                            // 保存失败不影响用户体验
                        }
                    }
                }
                
                // 清空修改记录
                _modifiedTables.Clear();
            }
        }

        /// <summary>
        /// Takes the live DataTable from the UI through GetCurrentDataTable and returns without
        /// changes when it cannot be found or has no rows. Otherwise it removes every data row and
        /// writes DataTable column i into sheet column i, whatever the header there says.
        /// Numeric-looking values go in as numbers, everything else as text.
        /// </summary>
        private void SaveSheetData(IWorkbook workbook, string tableName)
        {
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return;

            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return;

            // 获取当前DataTable数据
            var dataTable = GetCurrentDataTable(tableName);
            if (dataTable == null) return;
            
            // DataTable为空时不改动XLS
            if (dataTable.Rows.Count == 0)
            {
                // An empty grid leaves the sheet as it is instead of wiping its rows.
                return;
            }

            // 清除所有旧数据行（保留表头）
            int lastRow = sheet.LastRowNum;
            for (int i = lastRow; i > headerRowIndex; i--)
            {
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    sheet.RemoveRow(row);
                }
            }

            // 将DataTable写回Sheet
            for (int rowIdx = 0; rowIdx < dataTable.Rows.Count; rowIdx++)
            {
                // Rows are recreated from scratch, so the formatting of the removed rows is not
                // carried over.
                var row = sheet.CreateRow(headerRowIndex + 1 + rowIdx);
                for (int colIdx = 0; colIdx < dataTable.Columns.Count; colIdx++)
                {
                    var cell = row.CreateCell(colIdx);
                    var value = dataTable.Rows[rowIdx][colIdx];
                    
                    if (value != null && value != DBNull.Value)
                    {
                        // 尝试转换为数字
                        string strValue = value.ToString() ?? string.Empty;
                        // Any value whose text parses as a double is stored as a number, so "007"
                        // becomes 7 here.
                        if (double.TryParse(strValue, out double numValue))
                        {
                            cell.SetCellValue(numValue);
                        }
                        else
                        {
                            cell.SetCellValue(strValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 从 UI DataGridView 获取当前编辑的数据
        /// 反射访问 Form1 中的 DataGridView 数据源
        /// </summary>
        private DataTable GetCurrentDataTable(string tableName)
        {
            // Reaches into the UI by reflection. Both type names must resolve, and an open form
            // whose type is named Form1 must exist. Each table maps to a private instance grid
            // field, and the grid's DataSource must be a DataTable, directly or through a
            // BindingSource. Any missing step, and any exception, returns null.
            try
            {
                // Only checked for existence; when this type cannot be resolved the method gives
                // up before looking at any form.
                Type dbOpManagerType = Type.GetType("AldaLia.DatabaseOperationManager");
                if (dbOpManagerType == null) return null;

                // 获取 Form1 类型
                Type form1Type = Type.GetType("AldaLia.Form1");
                if (form1Type == null) return null;

                // 获取第一个 Form1 实例
                System.Windows.Forms.Form form1 = System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>()
                    .FirstOrDefault(f => f.GetType().Name == "Form1");
                
                // Takes the first open form whose type name is Form1.
                if (form1 == null) return null;

                // 获取对应的 DataGridView
                System.Windows.Forms.DataGridView dgv = null;
                // StdItems uses dataGridView1, Monster dataGridView2 and Magic dataGridView3. Any
                // other table name leaves dgv null, and the method returns null.
                switch (tableName)
                {
                    case "StdItems":
                        var field1 = form1Type.GetField("dataGridView1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        dgv = field1?.GetValue(form1) as System.Windows.Forms.DataGridView;
                        break;
                    case "Monster":
                        var field2 = form1Type.GetField("dataGridView2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        dgv = field2?.GetValue(form1) as System.Windows.Forms.DataGridView;
                        break;
                    case "Magic":
                        var field3 = form1Type.GetField("dataGridView3", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        dgv = field3?.GetValue(form1) as System.Windows.Forms.DataGridView;
                        break;
                }

                if (dgv == null)
                {
                    return null;
                }

                // 从 DataGridView 的数据源获取 DataTable
                if (dgv.DataSource == null)
                {
                    return null;
                }

                // DataGridView 的数据源可能是 DataTable 或 BindingSource 包装的 DataTable
                DataTable result = null;
                
                // 情况1：直接是 DataTable
                result = dgv.DataSource as DataTable;
                // The grid's own DataTable is returned, not a copy, so SaveSheetData reads the
                // rows as currently edited.
                if (result != null) return result;

                // 情况2：是 BindingSource 包装的 DataTable
                var bindingSource = dgv.DataSource as System.Windows.Forms.BindingSource;
                if (bindingSource != null)
                {
                    // Only a BindingSource that wraps a DataTable directly is accepted; any other
                    // source, a DataView for instance, gives null.
                    result = bindingSource.DataSource as DataTable;
                    if (result != null) return result;
                }

                
                return null;
            }
            catch (Exception)
            {
                return null;
            }

        }

        #endregion

        #region 属性字段解析与构建辅助方法

        /// <summary>
        /// 解析attribute字段字符串为属性字典
        /// 格式：3#attributeId#value|3#attributeId#value|...
        /// </summary>
        private Dictionary<string, string> ParseAttributeField(string attributeValue)
        {
            // Splits on '|' into blocks and each block on '#'. The second part is the attribute ID
            // and the third its value; the first part is not used. A block with fewer than three
            // parts, a non-integer ID or an ID outside the map is dropped. Keys ignore case, so HP
            // and hp are the same field.
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(attributeValue))
                return attributes;

            try
            {
                // Empty pieces between separators are dropped, so a trailing '|' or a doubled '||'
                // adds no block.
                var blocks = attributeValue.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var block in blocks)
                {
                    string[] parts = block.Split('#');
                    // Parts past the third are ignored, so "3#1#100#x" still gives HP 100.
                    if (parts.Length >= 3)
                    {
                        if (int.TryParse(parts[1], out int attributeId))
                        {
                            if (_attributeIdToFieldName.ContainsKey(attributeId))
                            {
                                string fieldName = _attributeIdToFieldName[attributeId];
                                string attributeVal = parts[2];

                                // ⭐ 关键：支持多值属性合并（如HP出现3次，求和）
                                if (attributes.ContainsKey(fieldName))
                                {
                                    // 属性已存在 → 累加数值（跳过parts[0]）
                                    if (int.TryParse(attributes[fieldName], out int currentVal) &&
                                        int.TryParse(attributeVal, out int newVal))
                                    {
                                        // Repeated IDs are summed. For example, "3#1#100|3#1#50|"
                                        // gives HP "150". If either value is not a whole number,
                                        // the earlier value stays as it was.
                                        attributes[fieldName] = (currentVal + newVal).ToString();
                                    }
                                }
                                else
                                {
                                    // 属性不存在 → 设置初值
                                    attributes[fieldName] = attributeVal;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // 解析失败时返回已解析的部分
            }

            // If an exception interrupts parsing, the fields parsed up to that point are still
            // returned.
            return attributes;
        }

        /// <summary>
        /// Rewrites only the blocks of the fields whose value differs from what the text holds. A
        /// changed field's first block takes the new value with its own type prefix, its repeats
        /// go, and a zero or blank value drops it; a field the text lacks is added at the end.
        /// Every other block, unmapped IDs included, stays as written.
        /// </summary>
        private string UpdateAttributeText(string originalAttribute, Dictionary<string, string> values)
        {
            // Compares each requested field against the sum parsed from the text. A missing or
            // blank value on either side counts as "0", and values are trimmed. For example, with
            // the text "3#1#100|3#1#50|3#40#7|" and HP=150 nothing differs. With HP=200 the result
            // is "3#1#200|3#40#7|": the first HP block takes the new value, the repeat goes, and
            // the unmapped 40 block stays. Adding MP=5 appends "3#2#5|".
            var parsed = ParseAttributeField(originalAttribute);
            string ValueOf(Dictionary<string, string> fields, string field) =>
                fields.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : "0";
            // Comparison is plain text, so "0100" and "100" count as different and the block is
            // rewritten with the new value as given.
            var changed = new HashSet<string>(values.Keys.Where(f => ValueOf(values, f) != ValueOf(parsed, f)), StringComparer.OrdinalIgnoreCase);
            // When nothing differs, the text comes back exactly as it was, null turned into empty,
            // without any reformatting.
            if (changed.Count == 0)
                return originalAttribute ?? string.Empty;

            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blocks = new List<string>();
            foreach (var block in (originalAttribute ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = block.Split('#');
                // A block counts as a field only if it has three parts and a mapped integer ID.
                // Everything else, unmapped IDs included, is kept as it is.
                string field = parts.Length >= 3 && int.TryParse(parts[1], out int id) && _attributeIdToFieldName.TryGetValue(id, out var name) ? name : null;
                if (field == null || !changed.Contains(field))
                    blocks.Add(block);
                else if (written.Add(field) && ValueOf(values, field) != "0")
                    blocks.Add($"{parts[0]}#{parts[1]}#{ValueOf(values, field)}");
            }
            // Fields the text lacks are built as BuildAttributeFieldFromValues builds a new text.
            var added = changed.Where(f => !written.Contains(f) && ValueOf(values, f) != "0").ToDictionary(f => f, f => ValueOf(values, f));
            // Kept blocks are joined with '|' and end with a trailing '|', and the newly added
            // blocks follow in ID order. For example, kept "3#1#200" plus new MP=5 gives
            // "3#1#200|3#2#5|".
            return (blocks.Count > 0 ? string.Join("|", blocks) + "|" : string.Empty) + BuildAttributeFieldFromValues(added);
        }

        #endregion

        #region 辅助方法：统一属性字段构建逻辑

        /// <summary>
        /// 从属性字段值字典构建attribute字符串（避免代码重复）
        /// </summary>
        private string BuildAttributeFieldFromValues(Dictionary<string, string> attributeValues)
        {
            // Builds one block per named field in ascending attribute ID order, each as 3#ID#value
            // with a trailing '|'. Names outside the map and blank values are left out, but a zero
            // value is kept. For example, {MP: "5", HP: "10"} gives "3#1#10|3#2#5|".
            if (attributeValues == null || attributeValues.Count == 0)
                return string.Empty;

            try
            {
                // The reverse map is built on each call, and names are looked up ignoring case,
                // matching ParseAttributeField's keys.
                Dictionary<string, int> fieldNameToId = _attributeIdToFieldName.ToDictionary(
                    kvp => kvp.Value, kvp => kvp.Key, StringComparer.OrdinalIgnoreCase);

                List<string> blocks = new List<string>();

                foreach (var kvp in attributeValues
                    .Where(kvp => fieldNameToId.ContainsKey(kvp.Key))
                    .OrderBy(kvp => fieldNameToId[kvp.Key]))
                {
                    string fieldName = kvp.Key;
                    string value = kvp.Value;

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        int attrId = fieldNameToId[fieldName];
                        blocks.Add($"3#{attrId}#{value}");
                    }
                }

                // No valid entries give an empty string and not a lone '|'.
                return blocks.Count > 0 ? string.Join("|", blocks) + "|" : string.Empty;
            }
            catch (Exception)
            {
                // Any failure yields empty text, and the caller then writes an empty attribute
                // cell.
                return string.Empty;
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 智能查找XLS文件所在的目录（支持用户不同的文件夹结构）
        /// 支持: mir200/data, Envir/data, data/等多种结构
        /// </summary>
        private string FindXlsDirectory(string rootDir)
        {
            // Candidates are tried in this order. The first folder that exists and holds at least
            // one of the three mapped files wins, and the chosen folder itself comes last.
            string[] possiblePaths = new[]
            {
                // 标准Mir200结构: Mir200/Envir/data
                Path.Combine(rootDir, "Mir200", "Envir", "data"),
                
                // 小写mir200
                Path.Combine(rootDir, "mir200", "Envir", "data"),
                
                // 大写Mir200但小写Envir
                Path.Combine(rootDir, "Mir200", "envir", "data"),
                
                // 全小写
                Path.Combine(rootDir, "mir200", "envir", "data"),
                
                // 直接是Envir
                Path.Combine(rootDir, "Envir", "data"),
                
                // 直接是小写envir
                Path.Combine(rootDir, "envir", "data"),
                
                // 有时可能是Mirserver结构
                Path.Combine(rootDir, "Mirserver", "Mir200", "Envir", "data"),
                
                // 小写路径版本
                Path.Combine(rootDir, "mirserver", "Mir200", "Envir", "data"),
                
                // 直接的data目录
                Path.Combine(rootDir, "data"),
                
                // 大写Data
                Path.Combine(rootDir, "Data"),
                
                // 最后使用用户选择的目录（可能直接是data目录）
                rootDir
            };

            foreach (var path in possiblePaths)
            {
                if (Directory.Exists(path))
                {
                    // 验证是否包含XLS文件（任何一个就可以）
                    foreach (var xlsFile in _tableToFileMapping.Values)
                    {
                        // One mapped file is enough; the rest may be missing, and OpenDatabase
                        // then opens only what it finds there.
                        if (File.Exists(Path.Combine(path, xlsFile)))
                        {
                            // Returns at the first folder that qualifies, so a later candidate
                            // with more files is never looked at.
                            return path;
                        }
                    }
                }
            }

            // 如果找不到，返回原始路径（让后续的打开流程处理错误）
            return rootDir;
        }

        #endregion
    }
}
