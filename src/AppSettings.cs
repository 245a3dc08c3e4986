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
            get { return Read(Open().AppSettings.Settings, "SysRunModel"); }
        }

        // 连接串名后缀：ConnectString<名> / DataBaseType<名>。
        public static string ConnectionName
        {
            get { return SysRunModel; }
        }

        // 每次都从文件读取（Mono 的 RefreshSection 不会重读文件），放弃界面上未保存的修改。
        public static AppSettings Load()
        {
            var settings = Open().AppSettings.Settings;
            return new AppSettings
            {
                SysUpdateUrl = Read(settings, "SysUpdateUrl"),
                TokenUrl = Read(settings, "ImsTokenUrl"),
                AppId = Read(settings, "ImsAppId"),
                AppSecret = Read(settings, "ImsAppSecret"),
                ScheduleUrl = Read(settings, "ImsScheduleUrl"),
                CompleteUrl = Read(settings, "ImsCompleteUrl"),
                RequestTimeoutMs = ReadInt(settings, "ImsRequestTimeoutMs", 30000),
                TokenRefreshAheadSeconds = ReadInt(settings, "ImsTokenRefreshAheadSeconds", 300),
                PageSize = ReadInt(settings, "ImsPageSize", 50),
                PollSeconds = ReadInt(settings, "ImsPollSeconds", 30),
                TaskRetentionDays = ReadInt(settings, "ImsTaskRetentionDays", 30),
                TaskCleanupHours = ReadInt(settings, "ImsTaskCleanupHours", 24),
                AutoSubmit = Read(settings, "ImsAutoSubmit").ToLowerInvariant() != "false",
                ConfirmMissingFields = Read(settings, "ImsConfirmMissingFields").ToLowerInvariant() == "true"
            };
        }

        public void Save()
        {
            var config = Open();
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

        // 程序自己的 .config 文件。
        private static Configuration Open()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        private static string Read(KeyValueConfigurationCollection settings, string key)
        {
            var item = settings[key];
            return item == null ? string.Empty : item.Value.Trim();
        }

        private static int ReadInt(KeyValueConfigurationCollection settings, string key, int defaultValue)
        {
            int value;
            return int.TryParse(Read(settings, key), out value) ? value : defaultValue;
        }
    }
}
