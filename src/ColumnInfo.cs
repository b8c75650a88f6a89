/*
 * Describes one table column: its name, CLR type, source type name, nullability, length limit and
 * key flag, with defaults describing a nullable string.
 */
using System;

namespace AldaLia
{
    public class ColumnInfo
    {
        public string Name { get; set; } = string.Empty;
        public Type DataType { get; set; } = typeof(string);
        public string OriginalTypeName { get; set; } = string.Empty;
        public bool AllowNull { get; set; } = true;
        public int MaxLength { get; set; } = -1;
        public bool IsPrimaryKey { get; set; } = false;
    }
}
