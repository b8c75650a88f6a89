namespace AldaLia
{
    /// <summary>
    /// 错误数据信息类
    /// </summary>
    public class ErrorDataInfo
    {
        /// <summary>
        /// 行索引
        /// </summary>
        public int RowIndex { get; set; }
        
        /// <summary>
        /// 列名
        /// </summary>
        public string ColumnName { get; set; } = string.Empty;
        
        /// <summary>
        /// 记录名称
        /// </summary>
        public string NameValue { get; set; } = string.Empty;
        
        /// <summary>
        /// 错误值
        /// </summary>
        public string ErrorValue { get; set; } = string.Empty;
        
        /// <summary>
        /// 期望类型
        /// </summary>
        public string ExpectedType { get; set; } = string.Empty;
        
        /// <summary>
        /// 格式化显示
        /// </summary>
        public override string ToString()
        {
            // RowIndex is printed exactly as it was set; this type does not decide whether it
            // counts from 0 or 1.
            return $"行{RowIndex} [{ColumnName}]: '{ErrorValue}' (记录: {NameValue}, 期望类型: {ExpectedType})";
        }
    }
}
