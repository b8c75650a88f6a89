/*
 * Reads and edits an Access database through one OleDb connection, opened with the Jet 4.0
 * provider and held until Dispose. OpenDatabase must run first. The read, write and schema methods
 * check the shared connection and throw InvalidOperationException while it is null. Reads list the
 * non-system tables, fill one DataTable per table and describe columns, reordering them for
 * StdItems, Monster and Magic by fixed lists. Writes build bracketed SQL with positional '?'
 * placeholders bound in the same order as the column lists. The batch insert and the index
 * renumbering each run in one transaction, which rolls back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace AldaLia
{
    /// <summary>
    /// MDB数据库适配器实现
    /// 支持读取旧版数据库的MDB文件
    /// </summary>
    public class MdbAdapter : IDatabaseAdapter
    {
        /// <summary>
        /// Stays null until OpenDatabase creates a connection; every data method reuses this one
        /// connection instead of opening its own.
        /// </summary>
        private OleDbConnection? _connection;
        /// <summary>
        /// This field and the next are set before the connection is built, so they hold the last
        /// requested path even when opening fails.
        /// </summary>
        private string _connectionString = string.Empty;
        private string _filePath = string.Empty;

        /// <summary>
        /// Fixed tag that callers such as the test form print to show which adapter the factory
        /// returned.
        /// </summary>
        public string DatabaseType => "MDB";

        /// <summary>
        /// 打开MDB数据库连接（只支持Microsoft.Jet.OLEDB.4.0）
        /// </summary>
        public void OpenDatabase(string filePath)
        {
            // Any failure in this block is rethrown as InvalidOperationException, including a bad
            // path or a provider that cannot be loaded, and the original stays as InnerException.
            try
            {
                _filePath = filePath;
                _connectionString = BuildConnectionString(filePath);

                // If a second OpenDatabase is called on the same adapter, the earlier connection
                // is closed before it is replaced.
                _connection?.Dispose();
                _connection = new OleDbConnection(_connectionString);
                // The connection stays open after this call; Fill and the commands below rely on
                // it already being open.
                _connection.Open();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"无法打开MDB数据库: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取所有表名
        /// </summary>
        public List<string> GetTableNames()
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            var tableNames = new List<string>();
            // The fourth restriction is the table type, so only rows typed TABLE come back; the
            // MSys prefix check below filters those again.
            var schema = _connection.GetSchema("Tables", new string?[] { null, null, null, "TABLE" });

            foreach (DataRow row in schema.Rows)
            {
                // A DBNull name turns into an empty string here and is skipped by the
                // IsNullOrEmpty test.
                string tableName = row["TABLE_NAME"].ToString() ?? string.Empty;
                // 排除系统表
                if (!string.IsNullOrEmpty(tableName) && !tableName.StartsWith("MSys"))
                {
                    tableNames.Add(tableName);
                }
            }

            // Names come back in the order the schema rows arrive, with no sorting.
            return tableNames;
        }

        /// <summary>
        /// 获取表数据
        /// </summary>
        public DataTable GetTableData(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // 查询字段顺序
            // Only StdItems can get an ORDER BY; every other table comes back in the order the
            // driver returns rows.
            string orderBy = GetOrderByClause(tableName);
            // 构建并执行SQL

            string sql = $"SELECT * FROM [{tableName}]{orderBy}";

            using (OleDbDataAdapter adapter = new OleDbDataAdapter(sql, _connection))
            {
                // The DataTable is named after the table, so callers can read the source name from
                // TableName; Fill leaves the already open connection open.
                DataTable result = new DataTable(tableName);
                adapter.Fill(result);

                return result;
            }
        }

        /// <summary>
        /// 获取排序子句（检查是否需要按Idx排序）
        /// </summary>
        private string GetOrderByClause(string tableName)
        {
            // Any schema failure is caught below, so GetTableData still runs, just without
            // ordering.
            try
            {
                // 只对StdItems表进行Idx字段检查
                if (!tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
                {
                        return "";
                }

                // 获取字段定义
                DataTable schema = _connection!.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object?[] { null!, null!, tableName, null! })!;
                // Case-insensitive, so a column stored as "IDX" or "idx" still counts as Idx.
                HashSet<string> columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (DataRow row in schema.Rows)
                {
                    string colName = row["COLUMN_NAME"].ToString() ?? "";
                    columnNames.Add(colName);
                }

                // 如果存在Idx字段，返回按Idx排序子句
                if (columnNames.Contains("Idx"))
                {
                        // The leading space matters because the clause is appended straight after
                        // the closing bracket of the table name.
                        return " ORDER BY [Idx]";
                }
                else
                {
                        return "";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 获取排序字段失败: {ex.Message}");
                return ""; // 失败时返回无排序子句，使用原始顺序
            }
        }

        /// <summary>
        /// Writes a console line on every open; the file path is placed unchanged after Data
        /// Source.
        /// </summary>
        private string BuildConnectionString(string filePath)
        {
            // 直接使用Microsoft.Jet.OLEDB.4.0，不进行驱动检测
            Console.WriteLine("使用 Microsoft.Jet.OLEDB.4.0 驱动");
            return $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={filePath};";
        }

        /// <summary>
        /// Not called. It reports true for any failure except an argument error
        /// or a "provider not registered" message, because with a usable driver a missing test.mdb
        /// still fails to open.
        /// </summary>
        private bool IsDriverAvailable(string provider)
        {
            try
            {
                // 尝试创建连接对象并检查是否可以打开
                Console.WriteLine($"  尝试创建连接: Provider={provider}");
                using var testCon = new OleDbConnection($"Provider={provider};Data Source=test.mdb;");

                Console.WriteLine($"  连接对象创建成功，尝试打开连接...");
                testCon.Open();
                Console.WriteLine($"  连接打开成功（驱动可用）");
                return true; // 如果能成功打开，说明驱动可用
            }
            catch (ArgumentException argEx)
            {
                Console.WriteLine($"  ArgumentException: {argEx.Message}");
                return false; // 参数异常表示驱动不可用
            }
            catch (InvalidOperationException invOpEx) when (invOpEx.Message.Contains("provider") && invOpEx.Message.Contains("not registered"))
            {
                // Both substrings are matched case-sensitively, so a message worded differently,
                // for example in another language, falls through to the last catch and returns
                // true.
                Console.WriteLine($"  驱动未注册: {invOpEx.Message}");
                return false; // 驱动未注册
            }
            catch (Exception openEx)
            {
                // 如果是其他异常（如文件不存在），说明驱动是可用的
                Console.WriteLine($"  其他异常（驱动可用，文件问题）: {openEx.GetType().Name} - {openEx.Message}");
                return true;
            }
        }

        /// <summary>
        /// 获取表列信息
        /// </summary>
        public List<ColumnInfo> GetTableColumns(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            var columns = new List<ColumnInfo>();
            // The third restriction limits the rows to the given table's columns.
            var schema = _connection.GetSchema("Columns", new string?[] { null, null, tableName, null });
            // Keyed case-insensitively; a later schema row with the same name in a different case
            // replaces the earlier entry instead of throwing.
            Dictionary<string, ColumnInfo> columnMap = new (StringComparer.OrdinalIgnoreCase);
           

            foreach (DataRow row in schema.Rows)
            {
                // DATA_TYPE is the numeric OLE DB type code, read as a string such as "202" for a
                // text column; the helper switches below compare these strings.
                string dataType = row["DATA_TYPE"].ToString() ?? string.Empty;
                string originalTypeName = GetMdbTypeName(row, dataType);

                var columnInfo = new ColumnInfo
                {
                    Name = row["COLUMN_NAME"].ToString() ?? string.Empty,
                    DataType = GetNetTypeFromOleDbType(dataType),
                    OriginalTypeName = originalTypeName, // 保存原始MDB类型名
                    AllowNull = SafeConvertToBoolean(row["IS_NULLABLE"]),
                    MaxLength = SafeConvertToInt32(row["CHARACTER_MAXIMUM_LENGTH"])
                };

                // Numeric columns report DBNull for CHARACTER_MAXIMUM_LENGTH, which becomes -1.
                // Example: an INTEGER column with code "3" gets 4 here. A text column reporting 50
                // keeps 50, and a MEMO column stays at -1.
                if (columnInfo.MaxLength <= 0)
                {
                    columnInfo.MaxLength = GetDefaultLengthForMdbType(dataType);
                }

                // The indexer overwrites an entry rather than throwing, which keeps the
                // case-insensitive duplicate rule above.
                columnMap[columnInfo.Name] = columnInfo;
            }

            List<string> expectedOrder = GetExpectedColumnOrder(tableName);
            if (expectedOrder.Count > 0)
            {
                // Listed names that the table lacks are skipped. For example, a StdItems table
                // without Value30 just yields one column fewer.
                foreach (var columnName in expectedOrder)
                {
                    if (columnMap.ContainsKey(columnName))
                    {
                        columns.Add(columnMap[columnName]);
                    }
                }
                // Columns not on the list follow the listed ones in the dictionary's enumeration
                // order.
                foreach (KeyValuePair<string, ColumnInfo> entry in columnMap)
                {
                    // The comparer makes "hp" count as listed when the list has "HP", so such a
                    // column is not added twice.
                    if (!expectedOrder.Contains(entry.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        columns.Add(entry.Value);
                    }
                }
            }
            else
            {
                // Tables without a fixed order keep the columns as they were read from the schema.
                columns.AddRange(columnMap.Values);
            }
            return columns;
        }

        /// <summary>
        /// 插入记录
        /// </summary>
        public void InsertRecord(string tableName, Dictionary<string, object> values)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // 过滤掉自增字段（TableEditorForm已经负责正确移除）
            var filteredValues = new Dictionary<string, object>();
            // These names are removed from every insert, in any case such as "m_id", whether or
            // not the table's column is really an autonumber.
            var autoIncrementFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "M_ID", "AutoNumber", "Identity", "rowid" };

            foreach (var kvp in values)
            {
                // 过滤掉常见的自增字段名
                if (!autoIncrementFields.Contains(kvp.Key))
                {
                    filteredValues[kvp.Key] = kvp.Value;
                }
            }

            // Example: a dictionary holding only M_ID is empty after filtering and throws here,
            // before any SQL is built.
            if (filteredValues.Count == 0)
                throw new InvalidOperationException("没有可插入的字段");

            // Keys and, at the binding loop below, Values come from the same unmodified
            // dictionary, so each '?' lines up with its value; OleDb binds by position, not by the
            // "?" name.
            string columns = string.Join(", ", filteredValues.Keys.Select(k => $"[{k}]"));
            // Example: {Name: "Sword", Price: 100} gives INSERT INTO [StdItems] ([Name], [Price])
            // VALUES (?, ?), bound as "Sword", 100.
            string parameters = string.Join(", ", filteredValues.Keys.Select(k => "?"));

            string sql = $"INSERT INTO [{tableName}] ({columns}) VALUES ({parameters})";

            OleDbCommand cmd = new OleDbCommand(sql, _connection);
            try
            {
                foreach (var value in filteredValues.Values)
                {
                    // A parameter whose Value is null is not sent as SQL NULL, so nulls are
                    // swapped for DBNull; AddWithValue infers the OleDb type from each value's
                    // runtime type.
                    cmd.Parameters.AddWithValue("?", value ?? DBNull.Value);
                }

                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Disposes the command even when ExecuteNonQuery throws; with no transaction, a
                // successful row is stored at once.
                cmd?.Dispose();
            }
        }

        public void InsertRecords(string tableName, List<Dictionary<string, object>> records)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");
            
            // Null or empty input returns before a transaction is started.
            if (records == null || records.Count == 0)
                return;

            // One transaction covers the whole batch, so a failing row also undoes the rows
            // inserted before it.
            using var transaction = _connection.BeginTransaction();
            try
            {
                // 定义字段顺序（与TableEditorForm保持一致）
                var autoIncrementFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "M_ID", "AutoNumber", "Identity", "rowid" };
                // The column list comes from the first record only. Example: records [{Name,
                // Price}, {Name}] insert the second row with Price as NULL, and a key present only
                // in later records is never inserted.
                var columnNames = records[0].Keys.Where(k => !autoIncrementFields.Contains(k)).ToList();

                if (columnNames.Count == 0)
                    throw new InvalidOperationException("没有可插入的字段");

                string columns = string.Join(", ", columnNames.Select(k => $"[{k}]"));
                string parameters = string.Join(", ", columnNames.Select(k => "?"));
                string sql = $"INSERT INTO [{tableName}] ({columns}) VALUES ({parameters})";

                // One command is reused for every record; only its parameters are rebuilt per row.
                using var command = new OleDbCommand(sql, _connection, transaction);
                
                foreach (var record in records)
                {
                    command.Parameters.Clear();
                    
                    // 按照字段顺序添加参数
                    foreach (var columnName in columnNames)
                    {
                        object? value = record.ContainsKey(columnName) ? record[columnName] : null;
                        // Parameters are added in columnNames order to match the placeholders; a
                        // missing or null value is sent as DBNull.
                        command.Parameters.Add(new OleDbParameter { Value = value ?? DBNull.Value });
                    }
                    
                    command.ExecuteNonQuery();
                }
                
                transaction.Commit();
            }
            catch
            {
                // Rolls back the rows inserted so far, then rethrows the original exception to the
                // caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        public void UpdateRecord(string tableName, Dictionary<string, object> values, Dictionary<string, object> whereConditions)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // SET placeholders come first and WHERE placeholders after them, the same order the
            // two loops below add values. Example: values {Price: 200} and where {Idx: 5} give
            // UPDATE [StdItems] SET [Price] = ? WHERE [Idx] = ?, bound as 200, 5.
            string setClause = string.Join(", ", values.Keys.Select(k => $"[{k}] = ?"));
            string whereClause = string.Join(" AND ", whereConditions.Keys.Select(k => $"[{k}] = ?"));

            string sql = $"UPDATE [{tableName}] SET {setClause} WHERE {whereClause}";

            using (var cmd = new OleDbCommand(sql, _connection))
            {
                foreach (var value in values.Values)
                {
                    cmd.Parameters.Add(new OleDbParameter { Value = value ?? DBNull.Value });
                }
                foreach (var condition in whereConditions.Values)
                {
                    // A null condition is sent as DBNull, and "= NULL" is never true in SQL, so
                    // such a condition matches no rows.
                    cmd.Parameters.Add(new OleDbParameter { Value = condition ?? DBNull.Value });
                }

                // The affected-row count is discarded; an update that matches nothing is not
                // reported as an error.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        public void DeleteRecord(string tableName, Dictionary<string, object> whereConditions)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // Every row matching all conditions is deleted, not just the first one.
            string whereClause = string.Join(" AND ", whereConditions.Keys.Select(k => $"[{k}] = ?"));
            string sql = $"DELETE FROM [{tableName}] WHERE {whereClause}";

            using (var cmd = new OleDbCommand(sql, _connection))
            {
                foreach (var condition in whereConditions.Values)
                {
                    // As in UpdateRecord, a null condition value matches no rows, so nothing is
                    // deleted.
                    cmd.Parameters.Add(new OleDbParameter { Value = condition ?? DBNull.Value });
                }

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 清空指定表的所有记录
        /// </summary>
        public void ClearTable(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");
            string sql = $"DELETE FROM [{tableName}]";
            // Runs outside any transaction, so all rows are removed at once and cannot be rolled
            // back from here.
            using (var cmd = new OleDbCommand(sql, _connection))
            {
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// 测试连接是否有效
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                // No command is run; the result reflects only the connection's recorded state.
                return _connection != null && _connection.State == ConnectionState.Open;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取游戏数据表的预期字段顺序
        /// </summary>
        private List<string> GetExpectedColumnOrder(string tableName)
        {
            // Upper-casing makes the match ignore case, so "stditems" selects the StdItems list;
            // each call returns a new list.
            switch (tableName.ToUpper())
            {
                case "STDITEMS":
                    // M_ID and rowid close each list, so autonumber columns show after the data
                    // columns in GetTableColumns.
                    return new List<string>
                    {
                        // 18个基础字段
                        "Idx", "Name", "StdMode", "Shape", "Weight", "AniCount", "Source", "Reserved",
                        "Looks", "DuraMax", "Ac", "Mac", "Dc", "Mc", "Sc", "Need", "NeedLevel", "Price", "Stock",
                        // Plus程序需要的额外字段
                        "Color", "OverLap", "Job", "HP", "MP", "AC2", "MAC2", "DC2", "MC2", "SC2",
                        "InsuranceCurrency", "InsuranceGold",
                        // Value字段 Value1-Value30
                        "Value1", "Value2", "Value3", "Value4", "Value5", "Value6", "Value7", "Value8",
                        "Value9", "Value10", "Value11", "Value12", "Value13", "Value14", "Value15", "Value16",
                        "Value17", "Value18", "Value19", "Value20", "Value21", "Value22", "Value23", "Value24",
                        "Value25", "Value26", "Value27", "Value28", "Value29", "Value30",
                        // 额外的自动编号字段
                        "M_ID", "rowid"
                    };

                case "MONSTER":
                    return new List<string>
                    {
                        "Name", "Race", "RaceImg", "Appr", "Lvl", "Undead", "CoolEye", "Exp",
                        "HP", "MP", "AC", "MAC", "DC", "MAXDC", "MC", "SC",
                        "Speed", "Hit", "Walk", "Run", "FixedHideProb",
                        "AntiMagic", "AntiPoison", "AntiFreeze",
                        "M_ID", "rowid"
                    };

                case "MAGIC":
                    return new List<string>
                    {
                        // 1. EdMagic基础字段 (确保可编辑且正确保存)
                        "MagID", "MagName", "EffectType", "Effect", "Spell", "Power", "MaxPower",
                        "Job", "NeedL1", "L1Train", "NeedL2", "L2Train", "NeedL3", "L3Train",
                        "Delay", "Covert", "AutoTraining", "ManaConsume",
                        // 2. 最后添加自动编号字段 (Access自增字段必须在最后)
                        "M_ID", "rowid"
                    };

                // An empty list makes GetTableColumns keep the schema order.
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// 兼容方法：获取MDB类型名称
        /// 降序优先：TYPE_NAME -> OLEDB类型 -> 硬编码转换
        /// </summary>
        private string GetMdbTypeName(DataRow row, string dataType)
        {
            // 优先使用GetSchema返回的TYPE_NAME（最准确）
            if (row.Table.Columns.Contains("TYPE_NAME") && row["TYPE_NAME"] != DBNull.Value)
            {
                // The Contains check above guards schemas that have no TYPE_NAME column at all.
                string? typeName = row["TYPE_NAME"]?.ToString();
                // An empty or missing type name falls through to the code-based mapping below.
                // Example: code "203" without TYPE_NAME yields "MEMO", and an unlisted code yields
                // "TEXT".
                if (!string.IsNullOrEmpty(typeName))
                {
                    // 将中文类型名转换为英文类型名，确保兼容性
                    return ConvertToEnglishTypeName(typeName);
                }
            }
            
            // 如果TYPE_NAME不可用，使用OLEDB类型到英文类型名的映射作为fallback
            return dataType switch
            {
                "2" => "SMALLINT",      // OLEDB Short -> MDB短整型
                "3" => "INTEGER",       // OLEDB Integer -> MDB长整型
                "4" => "REAL",          // OLEDB Single -> MDB单精度型
                "5" => "DOUBLE",        // OLEDB Double -> MDB双精度型
                "6" => "CURRENCY",      // OLEDB Currency -> MDB货币
                "7" => "DATETIME",      // OLEDB Date -> MDB日期/时间
                "11" => "BOOLEAN",      // OLEDB Boolean -> MDB是/否
                "17" => "BYTE",         // OLEDB Byte -> MDB字节
                "20" => "BIGINT",       // OLEDB BigInt -> MDB大整数
                "128" => "BLOB",        // OLEDB Binary类型 -> MDB OLE对象
                "202" => "TEXT",        // OLEDB WChar -> MDB文本
                "203" => "MEMO",        // OLEDB LongVarWChar -> MDB备注型
                _ => "TEXT"             // 其他类型默认为TEXT
            };
        }

        /// <summary>
        /// 转换中文MDB类型名为英文类型名，确保兼容性
        /// </summary>
        private string ConvertToEnglishTypeName(string typeName)
        {
            // Names are matched exactly, so a name already in English, such as "INTEGER", passes
            // through unchanged.
            return typeName switch
            {
                "短整型" => "SMALLINT",
                "长整型" => "INTEGER",
                "单精度型" => "REAL",
                "双精度型" => "DOUBLE",
                "货币" => "CURRENCY",
                "日期/时间" => "DATETIME",
                "是/否" => "BOOLEAN",
                "字节" => "BYTE",
                "大整数" => "BIGINT",
                "OLE对象" => "BLOB",
                "文本" => "TEXT",
                "备注" => "MEMO",
                _ => typeName // 未知类型直接返回原始值
            };
        }

        /// <summary>
        /// 获取MDB类型的默认长度
        /// </summary>
        private int GetDefaultLengthForMdbType(string dataType)
        {
            // Used only when the schema gives no positive length; -1 means no fixed length and is
            // left as is by GetTableColumns.
            return dataType switch
            {
                "2" => 2,     // SMALLINT - Short
                "3" => 4,     // INTEGER - Integer
                "4" => 4,     // REAL - Single
                "5" => 8,     // DOUBLE - Double
                "6" => 8,     // CURRENCY - Currency
                "7" => 8,     // DATETIME - Date
                "11" => 1,    // BOOLEAN - Boolean
                "17" => 1,    // BYTE - Byte
                "20" => 8,    // BIGINT - BigInt
                "128" => -1,  // BLOB - Binary 类型，可变长度
                "202" => 255, // TEXT - WChar
                "203" => -1,  // MEMO - LongVarWChar MEMO字段为备注型，无限制
                _ => -1       // 其他类型无限制
            };
        }

        /// <summary>
        /// 将MDB OLEDB类型转换为.NET类型
        /// </summary>
        private Type GetNetTypeFromOleDbType(string oleDbType)
        {
            // Unlisted codes fall back to string, so such a column is handled as text.
            return oleDbType switch
            {
                "2" => typeof(short),
                "3" => typeof(int),
                "4" => typeof(float),
                "5" => typeof(double),
                "6" => typeof(decimal),
                "7" => typeof(DateTime),
                "11" => typeof(bool),
                "17" => typeof(byte),
                "20" => typeof(long),
                "128" => typeof(byte[]),       // Binary -> OLE对象
                "202" => typeof(string),        // WChar -> Char
                "203" => typeof(string),        // LongVarWChar -> Memo
                _ => typeof(string)
            };
        }

        /// <summary>
        /// 安全转换为布尔值
        /// </summary>
        private static bool SafeConvertToBoolean(object value)
        {
            // A missing or unconvertible IS_NULLABLE value gives false, so the column is reported
            // as not nullable. Example: the string "YES" makes Convert.ToBoolean throw, and the
            // result is false.
            try
            {
                if (value == null || value == DBNull.Value)
                    return false;
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 安全转换为整数
        /// </summary>
        private static int SafeConvertToInt32(object value)
        {
            // -1 signals "no length" to GetTableColumns, which then substitutes the per-type
            // default.
            try
            {
                if (value == null || value == DBNull.Value)
                    return -1;
                return Convert.ToInt32(value);
            }
            catch
            {
                return -1;
            }
        }


        /// <summary>
        /// 批量更新Idx字段（用于MDB数据库）
        /// </summary>
        public int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName, List<(object pkValue, int newIdx)> updates)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");
            // Null or empty input returns 0 before a transaction is started.
            if (updates == null || updates.Count == 0)
                return 0;

            int affectedRows = 0;
 
            // All renumbering in one call commits together or is rolled back together.
            using (var transaction = _connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = new OleDbCommand(
                        $"UPDATE [{tableName}] SET [{idxColumnName}] = ? WHERE [{pkColumnName}] = ?",
                        _connection, transaction))
                    {
                        // Both parameters are typed Integer, so each pkValue must convert to an
                        // integer. They are added in the order SET value then WHERE key, because
                        // OleDb binds by position and ignores the names.
                        var paramIdx = cmd.Parameters.Add("@newIdx", OleDbType.Integer);
                        var paramPk = cmd.Parameters.Add("@pkValue", OleDbType.Integer);
 
                        // Idx as its own key (a table without M_ID): the rows are read before any
                        // change, and each update takes the next row of its old Idx, found by all
                        // its stored fields, so a repeated Idx gives its rows their own numbers and
                        // no update reaches a row that an earlier one renumbered.
                        var rowsByIdx = new Dictionary<string, Queue<DataRow>>();
                        // The snapshot is taken only when the key column is the Idx column itself,
                        // compared case-insensitively; otherwise rowsByIdx stays empty and every
                        // update uses the keyed command.
                        if (pkColumnName.Equals(idxColumnName, StringComparison.OrdinalIgnoreCase))
                        {
                            var stored = new DataTable();
                            // The read runs inside the same transaction, before any update in this
                            // batch.
                            using (var select = new OleDbDataAdapter(new OleDbCommand($"SELECT * FROM [{tableName}]", _connection, transaction))) select.Fill(stored);
                            foreach (DataRow row in stored.Rows)
                            {
                                // Keys are the Idx values as text; for example, 5 becomes "5" and
                                // DBNull becomes "".
                                string key = row[idxColumnName]?.ToString() ?? "";
                                if (!rowsByIdx.ContainsKey(key)) rowsByIdx[key] = new Queue<DataRow>();
                                rowsByIdx[key].Enqueue(row);
                            }
                        }

                        foreach (var (pkValue, idx) in updates)
                        {
                            // Example: two rows share Idx 5 and updates are [(5, 10), (5, 11)].
                            // The first dequeues row A and sets it to 10, and the second dequeues
                            // row B and sets it to 11. A plain WHERE [Idx] = 5 would change both
                            // rows at once.
                            if (rowsByIdx.TryGetValue(pkValue?.ToString() ?? "", out var rows) && rows.Count > 0)
                            {
                                var row = rows.Dequeue();
                                // NULL columns are left out because "= ?" never matches NULL;
                                // byte-array columns are left out as well.
                                var fields = row.Table.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value && !(row[c] is byte[])).ToList();
                                // Example: a row with Idx 5 and Name "Sword" gives WHERE [Idx] = ?
                                // AND [Name] = ?, bound as 10, 5, "Sword". Rows identical in every
                                // compared field are all matched by one such update.
                                using var rowCmd = new OleDbCommand($"UPDATE [{tableName}] SET [{idxColumnName}] = ? WHERE " + string.Join(" AND ", fields.Select(c => $"[{c.ColumnName}] = ?")), _connection, transaction);
                                rowCmd.Parameters.Add(new OleDbParameter { Value = idx });
                                fields.ForEach(c => rowCmd.Parameters.Add(new OleDbParameter { Value = row[c] }));
                                // Adds the provider's count, which can exceed 1 when several rows
                                // match all compared fields.
                                affectedRows += rowCmd.ExecuteNonQuery();
                                continue;
                            }
                            // Used when no snapshot was taken, the key was not found, or its queue
                            // is already empty.
                            paramIdx.Value = idx;
                            paramPk.Value = pkValue;
                            
                            // Zero affected rows is not an error; the count just does not grow.
                            var affected = cmd.ExecuteNonQuery();
                            affectedRows += affected;
                        }
                    }
                    
                    // Reached only if every update succeeded; any exception rolls back the whole
                    // batch and is rethrown.
                    transaction.Commit();
                   
                }
                catch (Exception)
                {  
                    transaction.Rollback();
                    throw;
                }
            }
            
            // The sum of affected rows, which need not equal updates.Count.
            return affectedRows;
        }

        /// <summary>
        /// 添加字段到MDB表
        /// </summary>
        public void AddColumn(string tableName, string columnName, string columnType)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // MDB类型映射
            string accessType = columnType.ToUpper() switch
            {
                "TEXT" => "TEXT",
                "INTEGER" => "INTEGER",
                "REAL" => "DOUBLE",
                "NUMERIC" => "DECIMAL",
                _ => "TEXT"
            };

            string alterSql = $"ALTER TABLE [{tableName}] ADD COLUMN [{columnName}] {accessType}";

            // Runs outside any transaction, so the new column exists as soon as the command
            // succeeds.
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = alterSql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 从MDB表删除字段
        /// </summary>
        public void DropColumn(string tableName, string columnName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // Access支持DROP COLUMN
            string alterSql = $"ALTER TABLE [{tableName}] DROP COLUMN [{columnName}]";

            // The column and its data are removed immediately; no transaction wraps the change.
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = alterSql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The field is not cleared, so TestConnection afterwards returns false through the Closed
        /// state rather than the null check.
        /// </summary>
        public void Dispose()
        {
            _connection?.Close();
            _connection?.Dispose();
        }
    }
}
