using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldaLia.PluginManagers
{
    /// <summary>
    /// NPOI 插件管理器
    /// NPOI 及其依赖（约16MB）放在程序目录下的 Plugins 文件夹中，缺少时由用户手动复制
    /// </summary>
    public static class NpoiPluginManager
    {
        private static bool _loaded = false;

        /// <summary>插件目录：程序目录\Plugins</summary>
        public static string PluginDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

        /// <summary>
        /// 插件是否已安装（Plugins 中有 NPOI 的主程序集）
        /// </summary>
        public static bool IsInstalled()
        {
            return File.Exists(Path.Combine(PluginDirectory, "NPOI.Core.dll"));
        }

        /// <summary>
        /// 提示用户把 NPOI 复制到 Plugins 目录，返回提示之后插件是否已在
        /// </summary>
        public static Task<bool> PromptInstallAsync()
        {
            // 在调用线程上同步提示，返回已完成的任务，调用方的 Wait() 不会等待 UI 线程
            MessageBox.Show($"打开XLS数据库需要NPOI插件（约16MB），当前未找到。\n\n请将NPOI的DLL文件手动复制到以下目录后重试：\n{PluginDirectory}",
                "缺少NPOI插件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return Task.FromResult(IsInstalled());
        }

        /// <summary>
        /// 让 Plugins 中的程序集可被加载
        /// </summary>
        public static bool LoadPlugin()
        {
            if (!IsInstalled())
            {
                return false;
            }

            if (!_loaded)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;
                _loaded = true;
            }
            return true;
        }

        private static Assembly? ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            string path = Path.Combine(PluginDirectory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
