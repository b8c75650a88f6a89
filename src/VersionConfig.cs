
/*
 * Builds every version and title string from five constant parts: the major, minor and patch
 * numbers, an optional prerelease tag and a build number. StandardVersion joins the three numbers,
 * and FullVersion, WindowTitleVersion and AppFullTitle are each built on the one before.
 * UIVersion, AssemblyVersion and AssemblyTitle format the same constants on their own. Because
 * every input is a constant, each property returns the same text for the whole run, and changing a
 * constant here changes all the derived formats together; GetDebugInfo lists them side by side.
 */
namespace AldaLia
{
    /// <summary>
    /// 应用程序版本配置类 - 集中管理所有版本信息
    /// 简化后的标准化版本系统
    /// </summary>
    public static class VersionConfig
    {
        #region 核心版本信息（只需修改这里来更新整个应用程序版本）

        /// <summary>
        /// 主版本号
        /// </summary>
        public const string MajorVersion = "3";

        /// <summary>
        /// 次版本号
        /// </summary>
        public const string MinorVersion = "1";

        /// <summary>
        /// 修订版本号
        /// </summary>
        public const string PatchVersion = "6";

        /// <summary>
        /// 版本类型（Alpha、Beta、RC等，正式版留空）
        /// </summary>
        public const string VersionType = "";

        /// <summary>
        /// 构建号
        /// </summary>
        public const string BuildNumber = "0";

        #endregion

        #region 应用程序基本信息

        /// <summary>
        /// 应用程序基础名称（不包含版本号）
        /// </summary>
        public const string AppBaseName = "brabeto";

        /// <summary>
        /// 开发者姓名
        /// </summary>
        public const string Author = "张小明";

        /// <summary>
        /// 开发者联系方式
        /// </summary>
        public const string AuthorContact = "QQ: 100000001";

        /// <summary>
        /// 版权年份范围
        /// </summary>
        public const string CopyrightYears = "2025-2035";

        /// <summary>
        /// 应用程序描述
        /// </summary>
        public const string Description = "专业的游戏数据库编辑管理工具，支持SQLite、MDB和XLS数据库格式";

        /// <summary>
        /// 功能特性描述
        /// </summary>
        public const string Features = "支持SQLite、MDB和XLS数据库编辑\n提供物品、怪物、技能数据管理功能\n支持内联编辑和批量操作";

        /// <summary>
        /// 商标信息
        /// </summary>
        public const string Trademark = "drasazo";

        #endregion

        #region 计算属性 - 自动生成各种版本格式

        /// <summary>
        /// 标准三段式版本号（如：3.1.6）
        /// </summary>
        public static string StandardVersion
        {
            // With the current constants this gives "3.1.6". Every other version format starts
            // from these same three numbers.
            get => $"{MajorVersion}.{MinorVersion}.{PatchVersion}";
        }

        /// <summary>
        /// 完整版本号（包含预发布标记，如：3.1.6-beta）
        /// </summary>
        public static string FullVersion
        {
            get
            {
                // An empty tag gives the plain version. Otherwise the tag is lower-cased and its
                // spaces become dots, so a tag of "Release Candidate" gives
                // "3.1.6-release.candidate".
                if (string.IsNullOrEmpty(VersionType))
                    return StandardVersion;
                else
                    return $"{StandardVersion}-{VersionType.ToLower().Replace(" ", ".")}";
            }
        }

        /// <summary>
        /// .NET程序集版本格式（如：3.1.6.0）
        /// </summary>
        public static string AssemblyVersion
        {
            get => $"{MajorVersion}.{MinorVersion}.{PatchVersion}.{BuildNumber}";
        }

        /// <summary>
        /// UI显示版本格式（如：V3.1.6 或 V3.1.6 Beta）
        /// </summary>
        public static string UIVersion
        {
            get
            {
                // Unlike FullVersion, the tag keeps its original casing and spaces and follows a
                // space, so "Beta" gives "V3.1.6 Beta".
                if (string.IsNullOrEmpty(VersionType))
                    return $"V{StandardVersion}";
                else
                    return $"V{StandardVersion} {VersionType}";
            }
        }

        /// <summary>
        /// 窗体标题版本格式（如：v3.1.6）
        /// </summary>
        public static string WindowTitleVersion
        {
            // Built on FullVersion, so a tag appears lower-cased with dots, for example
            // "v3.1.6-beta".
            get => $"v{FullVersion}";
        }

        #endregion

        #region 程序集标题和描述生成属性

        /// <summary>
        /// 完整的应用程序标题（用于窗体显示）
        /// </summary>
        public static string AppFullTitle
        {
            get
            {
                // When a tag is set it appears twice in the title, once as typed and once lowered
                // inside the version, for example "brabeto Beta v3.1.6-beta".
                if (string.IsNullOrEmpty(VersionType))
                    return $"{AppBaseName} {WindowTitleVersion}";
                else
                    return $"{AppBaseName} {VersionType} {WindowTitleVersion}";
            }
        }

        /// <summary>
        /// 程序集标题（用于AssemblyTitle属性）
        /// </summary>
        public static string AssemblyTitle
        {
            get
            {
                // Uses a fixed base name rather than AppBaseName, so the assembly title and the
                // window title can differ. A tag is added after a space, keeping its original
                // casing.
                if (string.IsNullOrEmpty(VersionType))
                    return "dallenia";
                else
                    return $"dallenia {VersionType}";
            }
        }

        /// <summary>
        /// 完整的作者和版权信息
        /// </summary>
        public static string AuthorFull => $"{Author} {AuthorContact}";

        /// <summary>
        /// 版权声明
        /// </summary>
        public static string Copyright => $"Copyright © {CopyrightYears} {AuthorFull}. All rights reserved.";

        /// <summary>
        /// 简化版权声明（用于显示）
        /// </summary>
        public static string CopyrightShort => $"© {CopyrightYears} {AuthorFull}";

        #endregion

        #region 辅助方法

        /// <summary>
        /// 获取版本配置的所有信息（用于调试）
        /// </summary>
        public static string GetDebugInfo()
        {
            // Reads each derived property once, so the output matches exactly what the rest of the
            // program receives for the current constants.
            return $"\n=== 版本配置信息 ===\n" +
                   $"标准版本: {StandardVersion}\n" +
                   $"完整版本: {FullVersion}\n" +
                   $"程序集版本: {AssemblyVersion}\n" +
                   $"UI版本: {UIVersion}\n" +
                   $"窗体标题版本: {WindowTitleVersion}\n" +
                   $"应用程序完整标题: {AppFullTitle}\n" +
                   $"程序集标题: {AssemblyTitle}\n" +
                   $"作者: {AuthorFull}\n" +
                   $"版权: {CopyrightShort}\n" +
                   $"===================";
        }

        /// <summary>
        /// 验证版本配置是否合理
        /// </summary>
        public static bool ValidateConfiguration()
        {
            // Every value checked is a constant, so the result is fixed for a given build. With
            // the current values all four numbers parse and the three strings are non-empty, so
            // true is returned.
            try
            {
                // 检查版本号格式
                if (!int.TryParse(MajorVersion, out _) || !int.TryParse(MinorVersion, out _) || !int.TryParse(PatchVersion, out _) || !int.TryParse(BuildNumber, out _))
                {
                    // Any number part that is not a plain integer, such as "3a", fails here. The
                    // same happens if BuildNumber is left empty.
                    return false;
                }

                // 检查必要的字符串是否为空
                if (string.IsNullOrEmpty(AppBaseName) || string.IsNullOrEmpty(Author) || string.IsNullOrEmpty(AuthorContact))
                {
                    // The prerelease tag is not checked, because an empty tag is the valid release
                    // case.
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
