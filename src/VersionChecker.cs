/*
 * Fetches a JSON version description over HTTP and compares its version number with the running
 * assembly's Major.Minor.Build, reporting the result as an UpdateInfo. Failures are folded into
 * UpdateInfo.Error with HasUpdate false instead of being thrown. ShowUpdateDialog turns a positive
 * result into a Yes/No prompt and, on Yes, passes an absolute http or https link to the shell.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Reflection;
using System.Diagnostics;

namespace AldaLia
{
    /// <summary>
    /// 版本检查器 - 从远程获取最新版本信息并检查更新
    /// </summary>
    public class VersionChecker
    {
        // 版本检查URL配置
        private const string VERSION_URL = "https://updates.example/version.json";
        /// <summary>
        /// Shared for the whole process. Its Timeout cannot be changed once the first request has
        /// been sent, so CheckForUpdateAsync sets it only when it differs.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// 环境变量 ALDALIA_VERSION_URL 设置时用它（如本机的版本服务替身），否则用 VERSION_URL
        /// </summary>
        private static string VersionUrl
        {
            get
            {
                string? url = Environment.GetEnvironmentVariable("ALDALIA_VERSION_URL");
                // An empty variable counts as unset.
                return string.IsNullOrEmpty(url) ? VERSION_URL : url!;
            }
        }

        /// <summary>
        /// 获取当前应用程序版本
        /// </summary>
        public static string GetCurrentVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// 从远程获取版本信息
        /// </summary>
        public static async Task<UpdateInfo> CheckForUpdateAsync()
        {
            try
            {
                // 设置HTTP客户端超时
                if (_httpClient.Timeout != TimeSpan.FromSeconds(10))
                    _httpClient.Timeout = TimeSpan.FromSeconds(10);
                // The headers are cleared and added again on every call, so repeated checks do not
                // pile up duplicate User-Agent values.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "PM-App-VersionChecker/1.0");

                // 发送HTTP请求
                string jsonContent = await _httpClient.GetStringAsync(VersionUrl);

                // 解析版本信息
                var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(jsonContent);
                // A JSON literal null in the response deserializes to null and is reported as a
                // parse failure.
                if (versionInfo == null)
                {
                    return new UpdateInfo
                    {
                        HasUpdate = false,
                        Error = "解析版本信息失败"
                    };
                }

                // 获取当前版本
                var currentVersionString = GetCurrentVersion();
                var currentVersion = new Version(currentVersionString);
                var latestVersion = new Version(versionInfo.Version);

                // 判断是否需要更新
                bool hasUpdate = latestVersion > currentVersion;

                return new UpdateInfo
                {
                    HasUpdate = hasUpdate,
                    CurrentVersion = currentVersion.ToString(),
                    LatestVersion = latestVersion.ToString(),
                    DownloadUrl = versionInfo.DownloadUrl,
                    UpdateNotes = versionInfo.UpdateNotes ?? new string[0],
                    ForceUpdate = versionInfo.ForceUpdate,
                    ReleaseDate = versionInfo.ReleaseDate,
                    MinVersion = versionInfo.MinVersion
                };
            }
            catch (HttpRequestException ex)
            {
                return new UpdateInfo
                {
                    HasUpdate = false,
                    Error = "网络请求失败: " + ex.Message
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals its ten-second timeout as TaskCanceledException.
                return new UpdateInfo
                {
                    HasUpdate = false,
                    Error = "请求超时"
                };
            }
            catch (JsonException ex)
            {
                // Newtonsoft's JsonException, the base of its reader and serialization errors.
                return new UpdateInfo
                {
                    HasUpdate = false,
                    Error = "数据解析失败: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new UpdateInfo
                {
                    HasUpdate = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// 显示更新对话框
        /// </summary>
        public static void ShowUpdateDialog(UpdateInfo updateInfo)
        {
            // Nothing is shown for errors either, since every failure result has HasUpdate false.
            if (!updateInfo.HasUpdate)
                return;

            try
            {
                // Notes are joined with "\n• " and the message adds the first bullet, so ["a",
                // "b"] shows as "• a" and "• b" on separate lines.
                string notesText = updateInfo.UpdateNotes != null && updateInfo.UpdateNotes.Length > 0
                    ? string.Join("\n• ", updateInfo.UpdateNotes)
                    : "无更新说明";

                string title = updateInfo.ForceUpdate
                    ? "发现重要更新（建议立即更新）"
                    : "发现新版本";

                string message =
                    $"发现新版本！\n\n" +
                    $"当前版本：{updateInfo.CurrentVersion}\n" +
                    $"最新版本：{updateInfo.LatestVersion}\n" +
                    $"发布日期：{updateInfo.ReleaseDate}\n\n" +
                    $"更新内容：\n• {notesText}\n\n" +
                    $"是否立即下载更新？";

                MessageBoxIcon icon = updateInfo.ForceUpdate
                    ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Information;

                // Blocks until the user answers; ForceUpdate changes only the title and icon, not
                // the choices offered.
                var result = MessageBox.Show(message, title, MessageBoxButtons.YesNo, icon);

                if (result == DialogResult.Yes)
                {
                    OpenDownloadUrl(updateInfo.DownloadUrl);
                }
            }
            catch { }
        }

        /// <summary>
        /// 打开下载链接
        /// </summary>
        private static void OpenDownloadUrl(string url)
        {
            try
            {
                // Only absolute http or https URLs are opened; anything else, a null DownloadUrl
                // included, shows an error box instead.
                if (string.IsNullOrEmpty(url)
                    || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show("下载链接无效", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // With UseShellExecute the operating system opens the URL in the default browser
                // instead of treating it as a program to run.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开下载链接失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 静默检查更新（后台运行）
        /// </summary>
        public static async Task<bool> CheckUpdateSilentAsync()
        {
            var result = await CheckForUpdateAsync();
            // Errors and no-update results both come back as false, so callers cannot tell them
            // apart.
            return result.HasUpdate;
        }
    }

    /// <summary>
    /// 远程版本信息结构
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// By default Newtonsoft matches JSON property names to these properties
        /// case-insensitively, so "version" fills Version.
        /// </summary>
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>
        /// Null when absent from the JSON; CheckForUpdateAsync replaces it with an empty array.
        /// </summary>
        public string[] UpdateNotes { get; set; }
        public bool ForceUpdate { get; set; }
        public string MinVersion { get; set; }
    }

    /// <summary>
    /// 更新信息
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string[] UpdateNotes { get; set; }
        public bool ForceUpdate { get; set; }
        public string ReleaseDate { get; set; }
        public string MinVersion { get; set; }
        /// <summary>
        /// Set only on failure paths, where the other fields keep their defaults.
        /// </summary>
        public string Error { get; set; }
    }
}
