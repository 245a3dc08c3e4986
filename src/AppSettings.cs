using System.Configuration;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// 程序 .config 文件 appSettings 中的配置；Save 写回同一文件，下次 Load 读到的就是保存的值。
    /// </summary>
    public class AppSettings
    {
        public string SysUpdateUrl { get; set; }
        public string TokenUrl { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string ScheduleUrl { get; set; }
        public string CompleteUrl { get; set; }
        public int RequestTimeoutMs { get; set; }
        public int TokenRefreshAheadSeconds { get; set; }
        public int PageSize { get; set; }
        public int PollSeconds { get; set; }
        public int TaskRetentionDays { get; set; }
        public int TaskCleanupHours { get; set; }
        public bool AutoSubmit { get; set; }
        public bool ConfirmMissingFields { get; set; }

        // 运行模式，决定使用哪一组数据库连接串。
        public static string SysRunModel
        {
            get { return ConfigurationManager.AppSettings["SysRunModel"] ?? string.Empty; }
        }

        // 连接串名后缀：ConnectString<名> / DataBaseType<名>。
        public static string ConnectionName
        {
            get { return SysRunModel; }
        }

        public static AppSettings Load()
        {
            // 重读文件，放弃界面上未保存的修改。
            ConfigurationManager.RefreshSection("appSettings");
            return new AppSettings
            {
                SysUpdateUrl = Read("SysUpdateUrl"),
                TokenUrl = Read("ImsTokenUrl"),
                AppId = Read("ImsAppId"),
                AppSecret = Read("ImsAppSecret"),
                ScheduleUrl = Read("ImsScheduleUrl"),
                CompleteUrl = Read("ImsCompleteUrl"),
                RequestTimeoutMs = ReadInt("ImsRequestTimeoutMs", 30000),
                TokenRefreshAheadSeconds = ReadInt("ImsTokenRefreshAheadSeconds", 300),
                PageSize = ReadInt("ImsPageSize", 50),
                PollSeconds = ReadInt("ImsPollSeconds", 30),
                TaskRetentionDays = ReadInt("ImsTaskRetentionDays", 30),
                TaskCleanupHours = ReadInt("ImsTaskCleanupHours", 24),
                AutoSubmit = Read("ImsAutoSubmit").ToLowerInvariant() != "false",
                ConfirmMissingFields = Read("ImsConfirmMissingFields").ToLowerInvariant() == "true"
            };
        }

        public void Save()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var values = new[]
            {
                new[] { "SysUpdateUrl", SysUpdateUrl },
                new[] { "ImsTokenUrl", TokenUrl },
                new[] { "ImsAppId", AppId },
                new[] { "ImsAppSecret", AppSecret },
                new[] { "ImsScheduleUrl", ScheduleUrl },
                new[] { "ImsCompleteUrl", CompleteUrl },
                new[] { "ImsRequestTimeoutMs", RequestTimeoutMs.ToString() },
                new[] { "ImsTokenRefreshAheadSeconds", TokenRefreshAheadSeconds.ToString() },
                new[] { "ImsPageSize", PageSize.ToString() },
                new[] { "ImsPollSeconds", PollSeconds.ToString() },
                new[] { "ImsTaskRetentionDays", TaskRetentionDays.ToString() },
                new[] { "ImsTaskCleanupHours", TaskCleanupHours.ToString() },
                new[] { "ImsAutoSubmit", AutoSubmit ? "true" : "false" },
                new[] { "ImsConfirmMissingFields", ConfirmMissingFields ? "true" : "false" }
            };
            foreach (var pair in values)
            {
                config.AppSettings.Settings.Remove(pair[0]);
                config.AppSettings.Settings.Add(pair[0], pair[1] ?? string.Empty);
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public ImsClientOptions ToOptions()
        {
            return new ImsClientOptions
            {
                TokenUrl = TokenUrl,
                AppId = AppId,
                AppSecret = AppSecret,
                ScheduleUrl = ScheduleUrl,
                CompleteUrl = CompleteUrl,
                RequestTimeoutMs = RequestTimeoutMs,
                TokenRefreshAheadSeconds = TokenRefreshAheadSeconds
            };
        }

        private static string Read(string key)
        {
            return (ConfigurationManager.AppSettings[key] ?? string.Empty).Trim();
        }

        private static int ReadInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(Read(key), out value) ? value : defaultValue;
        }
    }
}
