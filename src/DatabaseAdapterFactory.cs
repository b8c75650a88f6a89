/*
 * Chooses and constructs a database adapter for a file, and answers related questions about format
 * support and driver availability. CreateAdapter first tries the optional dbType label and falls
 * back to the lowercased file extension when the label is missing or unrecognized. The XLS route
 * makes sure the NPOI plugin is installed and loaded before the adapter is created in a separate
 * method. IsSupportedDatabase repeats CreateAdapter's rules without building anything. The two
 * status methods report driver availability as small result objects instead of throwing.
 */
using System;
using System.IO;
using AldaLia.PluginManagers;

namespace AldaLia
{
    /// <summary>
    /// 数据库适配器工厂类
    /// </summary>
    public static class DatabaseAdapterFactory
    {
        /// <summary>
        /// 根据文件路径创建相应的数据库适配器
        /// </summary>
        /// <param name="filePath">数据库文件路径</param>
        /// <param name="dbType">数据库类型（可选，优先于文件扩展名判断）</param>
        /// <returns>数据库适配器实例</returns>
        public static IDatabaseAdapter CreateAdapter(string filePath, string? dbType = null)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("文件路径不能为空", nameof(filePath));

            // 如果提供了 dbType，优先使用它
            if (!string.IsNullOrEmpty(dbType))
            {
                // The label is compared in uppercase, and the order of checks decides ties. For
                // example, "MDB.DB" matches MDB before the ".DB" rule, and "GEEM.DB" gives a
                // SQLite adapter. A label matching none of the branches falls through to the
                // extension.
                string upperDbType = dbType.ToUpper();
                if (upperDbType == "XLS" || upperDbType == "XLS数据库")
                {
                    return CreateXlsAdapter();
                }
                else if (upperDbType.Contains("MDB") || upperDbType == "HERODB.MDB")
                {
                    return new MdbAdapter();
                }
                else if (upperDbType.Contains("APEX") || upperDbType.Contains("GEEM") || upperDbType.Contains(".DB"))
                {
                    // Apex 和 Geem 数据库都是 SQLite 格式
                    return new SqliteAdapter();
                }
            }

            // 根据文件扩展名判断
            string extension = Path.GetExtension(filePath).ToLower();

            // The extension was lowercased, so "Game.DB" maps to ".db" and gets a SQLite adapter.
            // A file without an extension reaches the throwing arm.
            return extension switch
            {
                ".mdb" or ".accdb" => new MdbAdapter(),
                ".sqlite" or ".db" => new SqliteAdapter(),
                ".xls" or ".xlsx" => CreateXlsAdapter(),
                _ => throw new NotSupportedException($"不支持的数据库格式: {extension}")
            };
        }

        /// <summary>
        /// 创建XLS数据库适配器
        /// </summary>
        private static IDatabaseAdapter CreateXlsAdapter()
        {
            // 检查NPOI是否已安装
            if (!NpoiPluginManager.IsInstalled())
            {
                // 提示安装插件并同步等待结果
                // 实际的插件检查应该在调用者处进行，这里只是兜底
                var checkTask = NpoiPluginManager.PromptInstallAsync();
                // Wait blocks the calling thread until the install prompt finishes. A fault inside
                // the task surfaces from Wait as an AggregateException.
                checkTask.Wait();
                if (!checkTask.Result)
                {
                    throw new System.InvalidOperationException("NPOI插件下载失败或用户取消，无法打开XLS文件");
                }
            }

            // 确保NPOI插件已加载
            if (!NpoiPluginManager.LoadPlugin())
            {
                throw new System.InvalidOperationException("NPOI插件加载失败，无法打开XLS文件");
            }

            return NewXlsAdapter();
        }

        /// <summary>
        /// XlsAdapter 的字段是 NPOI 类型：在单独的方法中创建，编译上面的插件检查时不必先载入 NPOI
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IDatabaseAdapter NewXlsAdapter()
        {
            return new XlsAdapter();
        }

        /// <summary>
        /// 检查文件是否为支持的数据库格式
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="dbType">数据库类型（可选）</param>
        /// <returns>True if supported</returns>
        public static bool IsSupportedDatabase(string filePath, string? dbType = null)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            // A dbType that CreateAdapter recognizes opens the file whatever its extension.
            // Otherwise this extension list has to match the switch in CreateAdapter.
            string upperDbType = dbType?.ToUpper() ?? string.Empty;
            if (upperDbType == "XLS" || upperDbType == "XLS数据库" || upperDbType.Contains("MDB") ||
                upperDbType.Contains("APEX") || upperDbType.Contains("GEEM") || upperDbType.Contains(".DB"))
                return true;
            string extension = Path.GetExtension(filePath).ToLower();
            return extension == ".mdb" || extension == ".accdb" ||
                   extension == ".sqlite" || extension == ".db" ||
                   extension == ".xls" || extension == ".xlsx";
        }

        /// <summary>
        /// 获取数据库类型名称
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="dbType">数据库类型（可选）</param>
        /// <returns>数据库类型名称</returns>
        public static string DetectDatabaseType(string filePath, string? dbType = null)
        {
            if (string.IsNullOrEmpty(filePath))
                return "Unknown";

            // A non-empty label is returned verbatim, even one that CreateAdapter would not
            // recognize.
            if (!string.IsNullOrEmpty(dbType))
                return dbType;

            string extension = Path.GetExtension(filePath).ToLower();
            return extension switch
            {
                ".mdb" or ".accdb" => "MDB",
                ".sqlite" or ".db" => "SQLite",
                ".xls" or ".xlsx" => "XLS",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// 检查MDB驱动程序是否可用
        /// </summary>
        /// <returns>包含驱动状态和诊断信息的结果</returns>
        public static MdbDriverStatus CheckMdbDriverStatus()
        {
            try
            {
                // 尝试创建一个临时的MDB适配器来测试驱动
                using var testAdapter = new MdbAdapter();
                return new MdbDriverStatus
                {
                    IsAvailable = true,
                    Message = "MDB驱动可用"
                };
            }
            catch (NotSupportedException ex)
            {
                return new MdbDriverStatus
                {
                    IsAvailable = false,
                    Message = ex.Message,
                    InstallationGuide = GetMdbInstallationGuide()
                };
            }
            catch (Exception ex)
            {
                return new MdbDriverStatus
                {
                    IsAvailable = false,
                    Message = $"MDB驱动检测失败: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 获取MDB驱动安装指南
        /// </summary>
        private static string GetMdbInstallationGuide()
        {
            return @"要支持MDB数据库，请安装以下组件之一：

1. Microsoft Access Database Engine 2016 Redistributable
   下载地址：https://www.microsoft.com/download/details.aspx?id=54920

2. Microsoft Office Access（完整版）

安装完成后重启应用程序即可使用MDB数据库功能。";
        }

        /// <summary>
        /// 检查NPOI依赖是否可用
        /// </summary>
        /// <returns>True if NPOI is available</returns>
        public static bool IsNpoiAvailable()
        {
            // 检查插件是否已安装
            return NpoiPluginManager.IsInstalled();
        }

        /// <summary>
        /// 检查XLS驱动程序是否可用
        /// </summary>
        /// <returns>包含驱动状态和诊断信息的结果</returns>
        public static XlsDriverStatus CheckXlsDriverStatus()
        {
            try
            {
                // 检查NPOI插件是否已安装
                if (NpoiPluginManager.IsInstalled())
                {
                    return new XlsDriverStatus
                    {
                        IsAvailable = true,
                        Message = "NPOI插件已安装（约16MB），支持XLS/XLSX数据库"
                    };
                }

                return new XlsDriverStatus
                {
                    IsAvailable = false,
                    Message = "NPOI插件未安装，需要手动复制到Plugins目录"
                };
            }
            catch (Exception ex)
            {
                return new XlsDriverStatus
                {
                    IsAvailable = false,
                    Message = $"XLS驱动检测失败: {ex.Message}"
                };
            }
        }

    }

    /// <summary>
    /// XLS驱动状态信息
    /// </summary>
    public class XlsDriverStatus
    {
        public bool IsAvailable { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// MDB驱动状态信息
    /// </summary>
    public class MdbDriverStatus
    {
        public bool IsAvailable { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// This is filled only when the MDB check ends in NotSupportedException, and it stays empty
        /// in every other case.
        /// </summary>
        public string InstallationGuide { get; set; } = string.Empty;
    }
}
