using System.Reflection;

namespace AldaLia
{
    /// <summary>
    /// 应用程序信息类 - 统一管理应用程序的所有基本信息
    /// 此类委托给VersionConfig进行版本管理，专注于应用程序基本信息的提供
    /// </summary>
    public static class AppInfo
    {
        #region 应用程序基本信息
        
        /// <summary>
        /// 应用程序名称（不包含版本号）
        /// </summary>
        public static string AppName => "dallenia";
        
        /// <summary>
        /// 应用程序标题
        /// </summary>
        public static string AppTitle => "brabeto";
        
        /// <summary>
        /// 应用程序版本号（委托给VersionConfig统一管理）
        /// </summary>
        public static string Version => VersionConfig.FullVersion;
        
        /// <summary>
        /// 应用程序程序集版本号
        /// </summary>
        public static string FullVersion => VersionConfig.AssemblyVersion;
        
        #endregion
        
        #region 开发者信息
        
        /// <summary>
        /// 开发者/作者姓名
        /// </summary>
        public static string Author => "张小明";
        
        /// <summary>
        /// 开发者联系方式
        /// </summary>
        public static string AuthorContact => "QQ: 100000001";
        
        /// <summary>
        /// 开发者完整标识（委托给VersionConfig统一管理）
        /// </summary>
        public static string AuthorFull => VersionConfig.AuthorFull;
        
        #endregion
        
        #region 版权和商标信息
        
        /// <summary>
        /// 版权年份范围
        /// </summary>
        public static string CopyrightYears => "2025-2035";
        
        /// <summary>
        /// 完整版权声明（委托给VersionConfig统一管理）
        /// </summary>
        public static string Copyright => VersionConfig.Copyright;
        
        /// <summary>
        /// 简化版权声明（用于关于对话框）
        /// </summary>
        public static string CopyrightShort => VersionConfig.CopyrightShort;
        
        /// <summary>
        /// 应用程序描述
        /// </summary>
        public static string Description => "专业的游戏数据库编辑管理工具，支持SQLite、MDB和XLS数据库格式";

        /// <summary>
        /// 功能特性描述
        /// </summary>
        public static string Features => "支持SQLite、MDB和XLS数据库编辑\n提供物品、怪物、技能数据管理功能\n支持内联编辑和批量操作";

        /// <summary>
        /// 商标信息
        /// </summary>
        public static string Trademark => "drasazo";
        
        #endregion
        
        #region 动态信息获取方法
        
        /// <summary>
        /// 获取完整的应用程序标题（用于窗体标题）- 委托给VersionConfig
        /// 格式：brabeto v3.1.6
        /// </summary>
        public static string GetWindowTitle()
        {
            // The title comes entirely from VersionConfig, so it follows VersionType and the
            // version constants rather than AppTitle here; with an empty VersionType it is
            // "brabeto v3.1.6".
            return VersionConfig.AppFullTitle;
        }
        
        /// <summary>
        /// 获取关于对话框的完整信息
        /// </summary>
        public static string GetAboutMessage()
        {
            return $"{AppTitle}\n\n" +
                   $"版本：{Version}\n" +
                   $"作者：{Author}\n" +
                   $"联系：{AuthorContact}\n\n" +
                   $"{Features}\n\n" +
                   $"{CopyrightShort}";
        }
        
        /// <summary>
        /// 从程序集获取实际版本号
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? Version;
        }

        /// <summary>
        /// 从程序集获取版权信息
        /// </summary>
        public static string GetAssemblyCopyright()
        {
            // Only the first AssemblyCopyrightAttribute is read; inherited attributes are not
            // searched because the second argument is false.
            var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes.Length > 0)
            {
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
            // Without the attribute, the text built in VersionConfig is used instead, so the two
            // sources can differ if only one of them is changed.
            return Copyright;
        }
        
        #endregion
    }
}
