using System.Collections.Generic;

namespace AldaLia
{
    /// <summary>
    /// 导入设置类
    /// </summary>
    public class ImportSettings
    {
        /// <summary>
        /// 导入格式
        /// </summary>
        public string Format { get; set; } = "txt";
        
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; } = "";
        
        /// <summary>
        /// 编码格式
        /// </summary>
        public string Encoding { get; set; } = "utf-8";
        
        /// <summary>
        /// 分隔符
        /// </summary>
        public char Delimiter { get; set; } = ',';
        
        /// <summary>
        /// 目标表
        /// </summary>
        public string TargetTable { get; set; } = "";
        
        /// <summary>
        /// 冲突处理方式
        /// </summary>
        public string ConflictHandling { get; set; } = "error";
        
        /// <summary>
        /// 数据内容（XML 格式时使用）
        /// </summary>
        public string DataContent { get; set; } = "";
        
        /// <summary>
        /// 覆盖前先清空表数据
        /// </summary>
        public bool ClearTable { get; set; } = false;
    }

    /// <summary>
    /// 导出设置类
    /// </summary>
    public class ExportSettings
    {
        /// <summary>
        /// 导出格式
        /// </summary>
        public string Format { get; set; } = "txt";
        
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; } = "";
        
        /// <summary>
        /// 编码格式
        /// </summary>
        public string Encoding { get; set; } = "utf-8";
        
        /// <summary>
        /// 分隔符
        /// </summary>
        public char Delimiter { get; set; } = ',';
        
        /// <summary>
        /// 目标表
        /// </summary>
        public string TargetTable { get; set; } = "";
        
        /// <summary>
        /// 导出模式
        /// </summary>
        public string ExportMode { get; set; } = "all";
        
        /// <summary>
        /// 名称字段
        /// </summary>
        public string NameField { get; set; } = "Name";
        
        /// <summary>
        /// 是否包含表头
        /// </summary>
        public bool IncludeHeader { get; set; } = true;
        
        /// <summary>
        /// 导出完成后关闭窗口
        /// </summary>
        public bool CloseAfterExport { get; set; } = false;
        
        /// <summary>
        /// 导出完成后打开目录
        /// </summary>
        public bool OpenDirectoryAfterExport { get; set; } = false;
        
        /// <summary>
        /// 是否导出所有表
        /// </summary>
        public bool ExportAllTables { get; set; } = false;
    }

    /// <summary>
    /// 导入数据解析结果
    /// </summary>
    public class ImportDataParseResult
    {
        /// <summary>
        /// 是否有表头
        /// </summary>
        public bool HasHeader { get; set; }
        
        /// <summary>
        /// 表头字段列表
        /// </summary>
        public List<string> Headers { get; set; } = new List<string>();
        
        /// <summary>
        /// 数据行列表
        /// </summary>
        public List<string[]> DataRows { get; set; } = new List<string[]>();
        
        /// <summary>
        /// 检测到的分隔符
        /// </summary>
        public char DetectedDelimiter { get; set; } = ',';
    }
}
