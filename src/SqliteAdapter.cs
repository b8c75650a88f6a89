/*
 * Wraps one SQLite connection behind IDatabaseAdapter: it opens a file, lists tables and columns,
 * loads whole tables into DataTables that carry each row's rowid, and builds insert, update and
 * delete statements from column-name dictionaries. GetTableData first tries a typed
 * DataTable.Load. If that throws, it scans the rows for non-numeric text in numeric-typed columns,
 * shows a WinForms warning with an optional report file, and reloads every value as text. All
 * operations share the single _connection field, so a constructor with a connection string or
 * OpenDatabase must succeed first. Multi-statement operations run inside a transaction that is
 * rolled back and rethrown on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AldaLia
{
    public class SqliteAdapter : IDatabaseAdapter, IDisposable
    {
        /// <summary>
        /// Null until the string constructor or OpenDatabase creates it; each public data method
        /// checks it and throws InvalidOperationException while it is null.
        /// </summary>
        private SqliteConnection? _connection;
        private string _connectionString = string.Empty;
        /// <summary>
        /// Holds the Data Source portion of the connection string; it stays empty when the string
        /// has no "Data Source=" key.
        /// </summary>
        private string _filePath = string.Empty;

        public string DatabaseType => "SQLite";

        public SqliteAdapter() { }

        /// <summary>
        /// Opens immediately, so a constructed instance is ready for queries without calling
        /// OpenDatabase.
        /// </summary>
        public SqliteAdapter(string connectionString)
        {
            _connectionString = connectionString;

            // 从连接字符串中提取文件路径
            if (connectionString.Contains("Data Source="))
            {
                // The key match is case-sensitive. For "Data Source=game.db;Mode=ReadOnly", start
                // lands just past the 12-character key, end stops at the ';' and _filePath becomes
                // "game.db". Without a ';', end falls back to the string length and the path runs
                // to the end.
                var start = connectionString.IndexOf("Data Source=") + "Data Source=".Length;
                var end = connectionString.IndexOf(";", start);
                if (end == -1) end = connectionString.Length;
                _filePath = connectionString.Substring(start, end - start);
            }

            try
            {
                // Any failure to create or open the connection is rethrown as
                // InvalidOperationException, keeping the original exception as InnerException.
                _connection = new SqliteConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"无法打开SQLite数据库: {ex.Message}", ex);
            }
        }

        // 打开数据库（通过文件路径）
        public void OpenDatabase(string filePath)
        {
            try
            {
                _filePath = filePath;
                _connectionString = $"Data Source={filePath}";

                // The previous connection is disposed before it is replaced, so switching files
                // leaves only one connection held. Path and connection string are updated first,
                // so after a failed open they describe the file that failed.
                _connection?.Dispose();
                _connection = new SqliteConnection(_connectionString);
                _connection.Open();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"无法打开SQLite数据库: {ex.Message}", ex);
            }
        }

        public List<string> GetTableNames()
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            var tables = new List<string>();
            // Reads table names from the schema catalog, excluding SQLite's internal tables. Views
            // are not listed because only type 'table' is selected.
            string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";

            using var command = new SqliteCommand(sql, _connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }

            return tables;
        }

        /// <summary>
        /// Returns every row of the table in one DataTable. The typed load is tried first and the
        /// text fallback second, then rowid key and uniqueness constraints are relaxed so the grid
        /// can hold rows in any order.
        /// </summary>
        public DataTable GetTableData(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // 对于StdItems表，添加按Idx排序
            string orderByClause = GetOrderByClause(tableName);

            // Prepending rowid gives each loaded row SQLite's own row identifier alongside all
            // declared columns. For StdItems with an Idx column the text is "SELECT rowid, * FROM
            // [StdItems] ORDER BY [Idx] ASC"; other tables get no ORDER BY.
            string sql = $"SELECT rowid, * FROM [{tableName}]{orderByClause}";

            // 采用标准DataTable方式，一次性载入所有数据并确保"原始值"准确（无类型兼容处理）
            var dataTable = new DataTable(tableName);

            using (var command = new SqliteCommand(sql, _connection))
            using (var reader = command.ExecuteReader())
            {
                // Any exception from Load, not only a type mismatch, switches to the text fallback
                // in the catch block.
                try
                {
                    // 标准DataTable加载
                    dataTable.Load(reader);
                }
                catch (Exception)
                {
                    // 收集详细错误信息并显示兼容性警告
                    var errorInfo = CollectErrorDataInfo(tableName, sql);
                    // This blocks on a modal dialog before the reload. It returns at once when
                    // CollectErrorDataInfo found no mismatches, so a load failure with some other
                    // cause falls back to text without any message.
                    ShowCompatibilityModeWarning(tableName, errorInfo);

                    // 清除可能已加载的部分数据，创建新的DataTable并清空所有数据
                    dataTable = new DataTable(tableName);

                    // 重新执行查询，加载真实数据（全部按字符串处理以避免类型转换错误）
                    using (var retryCommand = new SqliteCommand(sql, _connection))
                    using (var retryReader = retryCommand.ExecuteReader())
                    {
                        // The schema supplies column names in result order, so row[i] below lines
                        // up with reader field i; every column is typed object so any value fits.
                        var schemaTable = retryReader.GetSchemaTable();
                        var columnNames = new List<string>();

                        // 先构建列（设置为 object 类型以接纳原样数据）
                        if (schemaTable != null)
                        {
                            foreach (DataRow schemaRow in schemaTable.Rows)
                            {
                                var columnName = schemaRow["ColumnName"].ToString()!;
                                columnNames.Add(columnName);
                                var column = new DataColumn(columnName, typeof(object));
                                dataTable.Columns.Add(column);
                            }
                        }

                        // 读取数据并保持与数据库相同的值
                        while (retryReader.Read())
                        {
                            var row = dataTable.NewRow();
                            for (int i = 0; i < retryReader.FieldCount; i++)
                            {
                                // Empty strings stay "", null and DBNull stay DBNull, and every
                                // other value is stored as its ToString() text. For example, an
                                // integer 5 becomes "5", so later code sees strings in every
                                // non-null cell of a fallback table.
                                var value = retryReader.GetValue(i);
                                // 处理不同类型的数据
                                if (value is string && value.ToString() == "" && value != DBNull.Value)
                                {
                                    row[i] = "";
                                }
                                else if (value == null || value == DBNull.Value)
                                {
                                    row[i] = DBNull.Value;
                                }
                                else
                                {
                                    // 保留原始值（作为对象），不做类型验证，避免不必要的异常
                                    row[i] = value.ToString();
                                }
                            }
                            dataTable.Rows.Add(row);
                        }
                        // Marks all rows Unchanged so their Original version equals the loaded
                        // value, which GetRowIdByAllFields reads when it locates a row in the
                        // database.
                        dataTable.AcceptChanges();
                    }
                }

                // 确保表加载后检查Monster表AC列警告
                if (tableName.Equals("Monster", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a table named Monster, in any letter case, gets the AC column pass.
                    CheckMonsterACColumn(dataTable);
                }

                // 数据库设置为主键后，会把仅很有可能有序的查询结果默认设置为主键，
                // 但实际上查询时并没有按此需求进行排序，
                // 如果保持主键设置则容易出错，故添加完成数据表后还原为无主键设置
                if (dataTable.Columns.Contains("rowid"))
                {
                    var rowidColumn = dataTable.Columns["rowid"];
                    if (rowidColumn != null)
                    {
                        // 如果rowid被设置为主键，先移除它（主键列的Unique不能改为false）
                        if (dataTable.PrimaryKey != null && dataTable.PrimaryKey.Length > 0)
                        {
                            // 只保留非rowid的主键列（如果有）
                            DataColumn[] validPrimaryKeys = dataTable.PrimaryKey
                                .Where(col => col.ColumnName != "rowid")
                                .ToArray();
                            // The key is only reassigned when rowid was part of it. If the loaded
                            // key is {rowid}, the filtered array is empty and PrimaryKey becomes
                            // null; a key of {rowid, Name} would shrink to {Name}. Either way
                            // Unique can then be cleared.
                            if (validPrimaryKeys.Length != dataTable.PrimaryKey.Length)
                            {
                                dataTable.PrimaryKey = validPrimaryKeys.Length > 0 ? validPrimaryKeys : null;
                            }
                        }
                        rowidColumn.Unique = false;
                    }
                }

                return dataTable;
            }
        }

        // 检查Monster表AC列的数据类型问题
        private void CheckMonsterACColumn(DataTable dataTable)
        {
            // Any exception raised while reading the AC cells is swallowed, so this pass can never
            // stop a table from loading.
            try
            {
                // 检查是否有AC列
                if (!dataTable.Columns.Contains("AC"))
                    return;

                // 检查数据中是否有非数字值但列被当作整数类型
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    var value = dataTable.Rows[i]["AC"];
                    if (value != null && value != DBNull.Value)
                    {
                        // Null, DBNull and blank values are skipped, and the rest are trimmed
                        // before the numeric test, so " 12 " counts as numeric.
                        string strValue = value.ToString()!.Trim();
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            // 尝试判断是否有问题，仅检查是否能作为数字解析
                            bool isNumeric = IsNumeric(strValue);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略检查过程中可能的异常
            }
        }

        // 辅助方法：判断字符串是否可以转换为数字
        private bool IsNumeric(string value)
        {
            // Whitespace-only input is rejected before parsing. double.TryParse uses the current
            // culture, so "12", "-3.5" and "1e3" pass while "12abc" fails; integer columns
            // therefore accept "12.5" as numeric too.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return double.TryParse(value, out _);
        }

        // 收集错误数据信息
        private List<ErrorDataInfo> CollectErrorDataInfo(string tableName, string sql)
        {
            // Re-runs the exact query from GetTableData, including its ORDER BY, so RowIndex
            // values match row positions in the grid. If any step throws, the errors gathered so
            // far are returned, possibly none.
            var errorList = new List<ErrorDataInfo>();

            try
            {
                using var command = new SqliteCommand(sql, _connection);
                using var reader = command.ExecuteReader();
                var schemaTable = reader.GetSchemaTable();
                var columnNames = new List<string>();

                // 先获取列信息
                if (schemaTable != null)
                {
                    var columnTypes = new List<Type>();
                    foreach (DataRow schemaRow in schemaTable.Rows)
                    {
                        columnNames.Add(schemaRow["ColumnName"].ToString()!);
                        // The expected type is the .NET type the reader reports for each column,
                        // and it is later checked by IsNumericType.
                        columnTypes.Add((Type)schemaRow["DataType"]);
                    }

                    int rowIndex = 0;
                    while (reader.Read())
                    {
                        // Row numbers start at 1 and count rows in query order, so for StdItems
                        // they follow the Idx order.
                        rowIndex++;
                        // 尝试获取名称字段（叫name的列）
                        string nameValue = "";
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Takes the first column named "name" in any case, giving each
                            // reported error a readable record label; it stays "" when the table
                            // has no such column.
                            if (columnNames[i].Equals("name", StringComparison.OrdinalIgnoreCase))
                            {
                                nameValue = reader.GetValue(i)?.ToString() ?? "";
                                break;
                            }
                        }

                        // 检测每个列的数据类型
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var value = reader.GetValue(i);
                            var colName = columnNames[i];
                            var expectedType = columnTypes[i];

                            // 如果期望是数字类型但实际是字符串，则是错误数据
                            if (IsNumericType(expectedType) && value != null && value != DBNull.Value)
                            {
                                string strValue = value.ToString()!.Trim();
                                if (!string.IsNullOrEmpty(strValue) && !IsNumeric(strValue))
                                {
                                    // The cap is checked after each whole row, so the list can
                                    // pass 100. With 99 errors, a row with three bad columns ends
                                    // the scan at 102.
                                    errorList.Add(new ErrorDataInfo
                                    {
                                        RowIndex = rowIndex,
                                        ColumnName = colName,
                                        NameValue = nameValue,
                                        ErrorValue = strValue,
                                        ExpectedType = expectedType.Name
                                    });
                                }
                            }
                        }

                        // 限制最多显示100个错误，避免信息过多
                        if (errorList.Count >= 100)
                            break;
                    }
                }
            }
            catch (Exception)
            { }

            return errorList;
        }

        // 辅助方法：判断类型是否为数字类型
        private bool IsNumericType(Type type)
        {
            // Compares exact types against eleven primitive numeric types; nullable forms such as
            // int? do not match and count as non-numeric.
            return type == typeof(int) ||
                   type == typeof(long) ||
                   type == typeof(double) ||
                   type == typeof(float) ||
                   type == typeof(decimal) ||
                   type == typeof(short) ||
                   type == typeof(byte) ||
                   type == typeof(sbyte) ||
                   type == typeof(uint) ||
                   type == typeof(ulong) ||
                   type == typeof(ushort);
        }

        // 显示兼容模式警告
        private void ShowCompatibilityModeWarning(string tableName, List<ErrorDataInfo> errorList)
        {
            // An empty list means nothing is shown.
            if (errorList.Count == 0) return;

            string warningMessage =
                $"⚠️ 数据类型兼容性警告 ⚠️\n\n" +
                $"表 [{tableName}] 中发现 {errorList.Count} 个数据类型错误，已启用兼容模式。\n\n" +
                $"问题数据预览（前5个）：\n";

            // 显示前5个错误作为预览
            for (int i = 0; i < Math.Min(5, errorList.Count); i++)
            {
                var error = errorList[i];
                warningMessage += $"• 行{error.RowIndex} [{error.ColumnName}列]: '{error.ErrorValue}' (记录: {error.NameValue})\n";
            }
            // With 12 errors, the first five are listed one per line, followed by a line noting
            // the remaining 7.
            if (errorList.Count > 5)
            {
                warningMessage += $"... 还有 {errorList.Count - 5} 个错误\n";
            }

            warningMessage +=
                $"\n📋 建议处理方式：" +
                $"\n1. 在表格中找到这些记录" +
                $"\n2. 将错误值修改为正确的数字" +
                $"\n3. 保存数据库" +
                $"\n4. 重新打开数据库恢复正常模式" +
                $"\n\n⚠️ 注意：兼容模式下所有数据都按文本处理，可能影响排序和计算功能。";

            // The Yes/No dialog is modal and blocks the calling thread until it is dismissed; only
            // Yes opens the detailed report.
            var result = MessageBox.Show(
                warningMessage + "\n\n是否查看详细错误报告？",
                "数据类型兼容性警告",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            if (result == DialogResult.Yes)
            {
                ShowDetailedErrorReport(tableName, errorList);
            }
        }

        // 显示详细错误报告
        private void ShowDetailedErrorReport(string tableName, List<ErrorDataInfo> errorList)
        {
            // 生成详细报告
            string report = $"数据类型错误详细报告 - 表 [{tableName}]\n";
            // Lists every collected error, not only the five previewed, as tab-separated lines
            // under a header row.
            report += $"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n";
            report += $"错误总数: {errorList.Count}\n\n";
            report += $"行号\t列名\t错误值\t记录标识(name)\t期望类型\n";
            report += new string('-', 80) + "\n";

            foreach (var error in errorList)
            {
                report += $"{error.RowIndex}\t{error.ColumnName}\t{error.ErrorValue}\t{error.NameValue}\t{error.ExpectedType}\n";
            }

            // 保存到临时文件
            string tempFile = Path.GetTempFileName() + ".txt";
            // The appended ".txt" gives the file an extension the shell can associate with a text
            // viewer; the report is written as UTF-8.
            File.WriteAllText(tempFile, report, Encoding.UTF8);

            // 打开文件
            try
            {
                // UseShellExecute is needed to open a document through its associated program
                // instead of running it as an executable. A failure here is shown in a message box
                // and not rethrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempFile,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开报告文件: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 获取表数据的ORDER BY子句
        private string GetOrderByClause(string tableName)
        {
            try
            {
                // 只对StdItems表添加按Idx排序
                if (!tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
                {
                    return ""; // 其他表不添加排序
                }

                // 获取表结构信息
                using var command = _connection!.CreateCommand();
                command.CommandText = $"PRAGMA table_info([{tableName}])";
                using var reader = command.ExecuteReader();

                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (reader.Read())
                {
                    string columnName = reader.GetString(1); // 列名在第二列
                    columns.Add(columnName);
                }

                // 检查是否有Idx列，如果有则按Idx排序
                if (columns.Contains("Idx"))
                {
                    return " ORDER BY [Idx] ASC";
                }
                else
                {
                    return ""; // StdItems表没有Idx列时不排序
                }
            }
            catch (Exception ex)
            {
                // 记录错误信息，帮助调试
                Console.WriteLine($"[错误] 获取排序字段失败: {ex.Message}");
            }

            // Any failure is logged to the console and yields "", so the table still loads, just
            // unsorted.
            return ""; // 如果获取失败，返回空字符串
        }

        public List<ColumnInfo> GetTableColumns(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            var columns = new List<ColumnInfo>();
            string sql = $"PRAGMA table_info([{tableName}])";

            using var command = new SqliteCommand(sql, _connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string sqliteType = reader.GetString(reader.GetOrdinal("type"));
                var columnInfo = new ColumnInfo
                {
                    Name = reader.GetString(reader.GetOrdinal("name")),
                    DataType = GetNetTypeFromSqliteType(sqliteType),
                    OriginalTypeName = sqliteType,
                    MaxLength = ParseLengthFromType(sqliteType),
                    AllowNull = reader.GetInt32(reader.GetOrdinal("notnull")) == 0, // 'notnull' = 1 means NOT NULL, 0 means allows NULL
                    IsPrimaryKey = reader.GetInt32(reader.GetOrdinal("pk")) > 0
                };
                columns.Add(columnInfo);
            }

            return columns;
        }

        public void InsertRecord(string tableName, Dictionary<string, object> values)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // Each key serves as both the bracketed column name and the parameter name.
            // {"Name":"Sword","Idx":3} becomes INSERT INTO [T] ([Name], [Idx]) VALUES (@Name,
            // @Idx). An empty dictionary yields an empty column list, which SQLite rejects.
            string columns = string.Join(", ", values.Keys.Select(k => $"[{k}]"));
            string parameters = string.Join(", ", values.Keys.Select(k => $"@{k}"));

            string sql = $"INSERT INTO [{tableName}] ({columns}) VALUES ({parameters})";
            using var command = new SqliteCommand(sql, _connection);

            foreach (var kvp in values)
            {
                // Null values are bound as DBNull so they are stored as SQL NULL.
                command.Parameters.AddWithValue($"@{kvp.Key}", kvp.Value ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts all records inside one transaction using one command. Columns and parameters
        /// come from the first record only, so every later record's keys must be a subset of the
        /// first record's keys. A null or empty list returns without opening a transaction.
        /// </summary>
        public void InsertRecords(string tableName, List<Dictionary<string, object>> records)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            if (records == null || records.Count == 0)
                return;

            // 使用事务优化批量插入
            using var transaction = _connection.BeginTransaction();
            try
            {
                // 获取第一条记录的列名作为模板
                var firstRecord = records[0];
                string columns = string.Join(", ", firstRecord.Keys.Select(k => $"[{k}]"));
                string parameters = string.Join(", ", firstRecord.Keys.Select(k => $"@{k}"));
                string sql = $"INSERT INTO [{tableName}] ({columns}) VALUES ({parameters})";

                using var command = new SqliteCommand(sql, _connection, transaction);

                // 预先创建参数，提高性能
                foreach (var key in firstRecord.Keys)
                {
                    command.Parameters.Add(new SqliteParameter($"@{key}", SqliteType.Text));
                }

                // 批量执行插入
                foreach (var record in records)
                {
                    // 本条记录没有的字段写入 NULL，不沿用上一条记录的值
                    foreach (SqliteParameter parameter in command.Parameters)
                    {
                        // For example, record 1 {A=1, B=2} followed by record 2 {A=5} inserts B as
                        // NULL for record 2.
                        parameter.Value = DBNull.Value;
                    }
                    foreach (var kvp in record)
                    {
                        command.Parameters[$"@{kvp.Key}"].Value = kvp.Value ?? DBNull.Value;
                    }
                    command.ExecuteNonQuery();
                }

                // Commits only after every row succeeds; any failure rolls back the whole batch,
                // including rows inserted earlier in this call, and rethrows.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void UpdateRecord(string tableName, Dictionary<string, object> values, Dictionary<string, object> whereConditions)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // The set_ and where_ prefixes keep the parameters apart when the same column appears
            // in both. Changing Idx where Idx is 3 gives SET [Idx] = @set_Idx WHERE [Idx] =
            // @where_Idx. An empty condition dictionary leaves the WHERE clause blank, which
            // SQLite rejects.
            string setClause = string.Join(", ", values.Keys.Select(k => $"[{k}] = @set_{k}"));
            string whereClause = string.Join(" AND ", whereConditions.Keys.Select(k => $"[{k}] = @where_{k}"));

            string sql = $"UPDATE [{tableName}] SET {setClause} WHERE {whereClause}";
            using var command = new SqliteCommand(sql, _connection);

            foreach (var kvp in values)
            {
                command.Parameters.AddWithValue($"@set_{kvp.Key}", kvp.Value ?? DBNull.Value);
            }

            foreach (var kvp in whereConditions)
            {
                // A null condition binds NULL, and "= NULL" is never true in SQL, so such a
                // condition matches no row.
                command.Parameters.AddWithValue($"@where_{kvp.Key}", kvp.Value ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        public void DeleteRecord(string tableName, Dictionary<string, object> whereConditions)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // Every row matching all conditions is deleted, not just one. As in UpdateRecord, an
            // empty dictionary produces a WHERE clause SQLite rejects.
            string whereClause = string.Join(" AND ", whereConditions.Keys.Select(k => $"[{k}] = @{k}"));

            string sql = $"DELETE FROM [{tableName}] WHERE {whereClause}";
            using var command = new SqliteCommand(sql, _connection);

            foreach (var kvp in whereConditions)
            {
                command.Parameters.AddWithValue($"@{kvp.Key}", kvp.Value ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Finds a database row by comparing every non-rowid column with the grid row's pre-edit
        /// values. It returns the first matching ROWID, or null when there is nothing to compare,
        /// no row matches, or any step throws.
        /// </summary>
        public long? GetRowIdByAllFields(string tableName, DataRow row)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            try
            {
                // 构建 WHERE 条件，匹配所有字段（使用原始值）
                // 注意：SQLite BLOB 数据需要特殊处理
                var whereClauses = new List<string>();
                var parameters = new List<SqliteParameter>();
                int paramIndex = 0;

                foreach (DataColumn col in row.Table.Columns)
                {
                    // the grid's rowid column is the one being looked for, not a field to match
                    if (col.ColumnName.Equals("rowid", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // 获取原始值（修改前的值）
                    object? originalValue;
                    try
                    {
                        // Rows loaded by GetTableData have an Original version equal to the loaded
                        // value. Newly added rows have none, so the read throws and the current
                        // value is used instead.
                        originalValue = row[col.ColumnName, DataRowVersion.Original];
                    }
                    catch
                    {
                        // 如果没有原始版本，使用当前值
                        originalValue = row[col.ColumnName];
                    }

                    // 使用参数化查询避免 BLOB 和特殊字符问题
                    string paramName = $"@p{paramIndex}";

                    // 处理 NULL 和空值
                    if (originalValue == null || originalValue == DBNull.Value || string.IsNullOrEmpty(originalValue.ToString()))
                    {
                        // Null and empty values match either NULL or '' in the database. Placing
                        // this in parentheses keeps the OR from mixing with the surrounding ANDs.
                        whereClauses.Add($"([{col.ColumnName}] IS NULL OR [{col.ColumnName}] = '')");
                    }
                    else
                    {
                        whereClauses.Add($"[{col.ColumnName}] = {paramName}");
                        parameters.Add(new SqliteParameter(paramName, originalValue));
                    }

                    // The index advances for every column, including NULL branches that bind no
                    // parameter. For a row {rowid=7, Name="", Idx="3"}, the clause is "([Name] IS
                    // NULL OR [Name] = '') AND [Idx] = @p1", and @p0 is never used.
                    paramIndex++;
                }

                if (whereClauses.Count == 0)
                    return null;

                string whereClause = string.Join(" AND ", whereClauses);
                // LIMIT 1 means that when several rows hold identical values, only one of their
                // ROWIDs is returned.
                string sql = $"SELECT ROWID FROM [{tableName}] WHERE {whereClause} LIMIT 1";

                using var command = new SqliteCommand(sql, _connection);

                // 添加参数
                foreach (var param in parameters)
                {
                    command.Parameters.Add(param);
                }

                var result = command.ExecuteScalar();
                return result != null && result != DBNull.Value ? Convert.ToInt64(result) : null;
            }
            catch (Exception)
            {
                // 查询ROWID失败时返回null
                return null;
            }
        }

        /// <summary>
        /// Removes all rows in one statement; the table and its schema remain.
        /// </summary>
        public void ClearTable(string tableName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            string sql = $"DELETE FROM [{tableName}]";
            using var command = new SqliteCommand(sql, _connection);
            command.ExecuteNonQuery();
        }

        public bool TestConnection()
        {
            try
            {
                // Reports only whether the connection object exists and is open; no query is sent
                // to the file.
                return _connection != null && _connection.State == ConnectionState.Open;
            }
            catch
            {
                return false;
            }
        }

        private Type GetNetTypeFromSqliteType(string sqliteType)
        {
            return GetMappedType(sqliteType);
        }

        /// <summary>
        /// The declared type is upper-cased and trimmed, then matched exactly; anything else goes
        /// to HandleComplexType. For example, "float" maps to float, while "FLOAT(8)" misses the
        /// exact match and becomes double.
        /// </summary>
        private Type GetMappedType(string sqliteType)
        {
            if (string.IsNullOrEmpty(sqliteType))
                return typeof(string);

            string upperType = sqliteType.ToUpper().Trim();

            // SQLite 特定类型映射
            Type mappedType = upperType switch
            {
                "INTEGER" => typeof(int),
                "INT" => typeof(int),
                "TINYINT" => typeof(byte),
                "SMALLINT" => typeof(short),
                "MEDIUMINT" => typeof(int),
                "BIGINT" => typeof(long),
                "REAL" => typeof(double),
                "DOUBLE" => typeof(double),
                "FLOAT" => typeof(float),
                "DECIMAL" => typeof(decimal),
                "NUMERIC" => typeof(decimal),
                "TEXT" => typeof(string),
                "VARCHAR" => typeof(string),
                "CHAR" => typeof(string),
                "CLOB" => typeof(string),
                "BLOB" => typeof(byte[]),
                "DATETIME" => typeof(DateTime),
                "DATE" => typeof(DateTime),
                "TIMESTAMP" => typeof(DateTime),
                "BOOLEAN" => typeof(bool),
                "BOOL" => typeof(bool),
                _ => HandleComplexType(upperType)
            };

            return mappedType;
        }

        /// <summary>
        /// Substring checks run in order and the first hit wins. "NVARCHAR(100)" gives string,
        /// "DECIMAL(10,2)" gives decimal, "BIGINT UNSIGNED" gives int through the INT test, and a
        /// type matching none of them, such as "DOUBLE PRECISION", gives string.
        /// </summary>
        private Type HandleComplexType(string upperType)
        {
            // 处理带长度或精度的类型，如VARCHAR(255)、DECIMAL(10,2)等
            if (upperType.Contains("VARCHAR") || upperType.Contains("CHAR"))
                return typeof(string);
            if (upperType.Contains("DECIMAL") || upperType.Contains("NUMERIC"))
                return typeof(decimal);
            if (upperType.Contains("FLOAT") || upperType.Contains("REAL"))
                return typeof(double);
            if (upperType.Contains("INT"))
                return typeof(int);

            return typeof(string);
        }

        private int ParseLengthFromType(string sqliteType)
        {
            if (string.IsNullOrEmpty(sqliteType))
                return -1; // 返回-1表示无长度限制

            // 检查是否有长度限制
            var match = System.Text.RegularExpressions.Regex.Match(sqliteType, @"\((\d+)");
            // Takes the first number after an opening parenthesis: "VARCHAR(255)" gives 255 and
            // "DECIMAL(10,2)" gives 10. A number too large for int fails TryParse and falls
            // through to the name switch, which returns -1.
            if (match.Success && int.TryParse(match.Groups[1].Value, out int length))
            {
                return length;
            }

            // SQLite支持的大部分类型没有固定的最大长度限制，返回-1
            string upperType = sqliteType.ToUpper().Trim();
            // Without a parenthesized length, a few exact names map to fixed sizes and TEXT to
            // 255; every other type returns -1.
            int result = upperType switch
            {
                "TEXT" => 255, // 为了兼容，设置一个默认值
                "INTEGER" => 4,
                "INT" => 4,
                "SMALLINT" => 2,
                "TINYINT" => 1,
                "BIGINT" => 8,
                "REAL" => 8,
                "FLOAT" => 4,
                "DOUBLE" => 8,
                "BLOB" => -1,
                _ => -1
            };

            return result;
        }

        // 批量更新指定列的值（用于更新Idx等字段）- 使用事务优化和参数化SQL
        public int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName, List<(object pkValue, int newIdx)> updates)
        {
            // Runs one prepared UPDATE per (key, new index) pair inside a single transaction,
            // reusing the two parameters. The return value sums the rows each UPDATE affected, so
            // a key matching no row adds 0 and a key matching several rows adds more than 1. A
            // null or empty list returns 0 without opening a transaction.
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            if (updates == null || updates.Count == 0)
                return 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Console.WriteLine($"[SqliteAdapter.BatchUpdateIndexes] 开始批量更新 {updates.Count} 条记录");

            int updatedCount = 0;

            using var transaction = _connection.BeginTransaction();
            try
            {
                using (var command = new SqliteCommand(
                    $"UPDATE [{tableName}] SET [{idxColumnName}] = @newIdx WHERE [{pkColumnName}] = @pkValue", 
                    _connection, transaction))
                {
                    var newIdxParam = command.Parameters.Add("@newIdx", SqliteType.Integer);
                    var pkValueParam = command.Parameters.Add("@pkValue", SqliteType.Integer);

                    foreach (var (pkValue, newIdx) in updates)
                    {
                        newIdxParam.Value = newIdx;
                        pkValueParam.Value = pkValue;
                        updatedCount += command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    
                    sw.Stop();
                    Console.WriteLine($"[SqliteAdapter.BatchUpdateIndexes] 批量更新完成，耗时: {sw.ElapsedMilliseconds}ms，更新: {updatedCount} 条");
                }
            }
            catch (Exception ex)
            {
                // Any failure rolls back every update made in this call before the exception is
                // rethrown; timing and errors are written to the console.
                transaction.Rollback();
                Console.WriteLine($"[SqliteAdapter.BatchUpdateIndexes] 批量更新失败: {ex.Message}");
                throw;
            }

            return updatedCount;
        }

        public void AddColumn(string tableName, string columnName, string columnType)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // columnType is inserted verbatim, so it can carry constraints such as "INTEGER
            // DEFAULT 0". Existing rows get that default, or NULL when there is none.
            string sql = $"ALTER TABLE [{tableName}] ADD COLUMN [{columnName}] {columnType}";
            using var command = new SqliteCommand(sql, _connection);
            command.ExecuteNonQuery();
        }

        public void DropColumn(string tableName, string columnName)
        {
            if (_connection == null)
                throw new InvalidOperationException("数据库未打开");

            // SQLite 在较新版本中支持 DROP COLUMN，但为了兼容性，采用重建表的方法
            try
            {
                // 尝试直接删除列（SQLite 版本 3.35.0+）
                string sql = $"ALTER TABLE [{tableName}] DROP COLUMN [{columnName}]";
                // Any exception from the native DROP COLUMN sends control to the rebuild, whatever
                // its cause.
                using var command = new SqliteCommand(sql, _connection);
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // 如果不支持 DROP COLUMN，则使用 RebuildTableWithoutColumn 方法重建表
                RebuildTableWithoutColumn(tableName, columnName);
            }
        }

        /// <summary>
        /// Replaces the table with a copy that omits one column, all in one transaction. CREATE
        /// TABLE AS SELECT copies only column names and data, so constraints, keys, defaults and
        /// indexes of the original are not carried over. Rows get fresh rowids in the copy, so
        /// rowids held by a loaded DataTable may no longer match; reload the table afterwards.
        /// </summary>
        private void RebuildTableWithoutColumn(string tableName, string columnName)
        {
            // 获取表结构信息（在事务开始前读取：此命令不带事务）
            var columns = GetTableColumns(tableName);

            // 开始事务
            using var transaction = _connection!.BeginTransaction();

            try
            {
                // 过滤掉要删除的列
                var newColumns = columns.Where(c => !c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)).ToList();

                // Dropping the only remaining column would leave an empty select list, so it
                // throws inside the try; the rollback then leaves the original table untouched.
                if (newColumns.Count == 0)
                {
                    throw new InvalidOperationException("无法删除所有列");
                }

                // 构建新表的列定义
                string newColumnDefinitions = string.Join(", ",
                    newColumns.Select(c => $"[{c.Name}]"));

                // 创建临时表
                string tempTableName = $"{tableName}_temp_{DateTime.Now.Ticks}";
                // The tick-count suffix makes a clash with an existing table name unlikely. The
                // copy is made before the original is dropped, so a failure at any of the three
                // steps rolls back to the original table.
                string createTempTableSQL = $"CREATE TABLE [{tempTableName}] AS SELECT {newColumnDefinitions} FROM [{tableName}]";

                using (var command = new SqliteCommand(createTempTableSQL, _connection, transaction))
                {
                    command.ExecuteNonQuery();
                }

                // 删除原表
                string dropOriginalTableSQL = $"DROP TABLE [{tableName}]";
                using (var command = new SqliteCommand(dropOriginalTableSQL, _connection, transaction))
                {
                    command.ExecuteNonQuery();
                }

                // 重命名临时表为原始表名
                string renameTableSQL = $"ALTER TABLE [{tempTableName}] RENAME TO [{tableName}]";
                using (var command = new SqliteCommand(renameTableSQL, _connection, transaction))
                {
                    command.ExecuteNonQuery();
                }

                // 提交事务
                transaction.Commit();
            }
            catch
            {
                // 回滚事务
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Does nothing when no connection was ever created.
        /// </summary>
        public void Dispose()
        {
            _connection?.Close();
            _connection?.Dispose();
        }
    }
}
