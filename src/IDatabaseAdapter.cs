using System;
using System.Collections.Generic;
using System.Data;

namespace AldaLia
{
    /// <summary>
    /// 数据库适配器接口（SQLite / MDB / XLS）
    /// </summary>
    public interface IDatabaseAdapter : IDisposable
    {
        /// <summary>"SQLite"、"MDB" 或 "XLS"</summary>
        string DatabaseType { get; }

        void OpenDatabase(string filePath);
        bool TestConnection();
        List<string> GetTableNames();
        DataTable GetTableData(string tableName);
        List<ColumnInfo> GetTableColumns(string tableName);
        void InsertRecord(string tableName, Dictionary<string, object> values);
        void InsertRecords(string tableName, List<Dictionary<string, object>> records);
        void UpdateRecord(string tableName, Dictionary<string, object> values, Dictionary<string, object> whereConditions);
        void DeleteRecord(string tableName, Dictionary<string, object> whereConditions);
        void ClearTable(string tableName);
        int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName, List<(object pkValue, int newIdx)> updates);
    }
}
