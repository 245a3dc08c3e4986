// 替身（stand-in）：外部包 Autoupdater.NET.Official，包源里没有，只实现本程序调用的成员。
// 更新说明为 XML：<item><version>版本号</version><url>安装包地址</url></item>。
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public enum RemindLaterFormat
    {
        Minutes,
        Hours,
        Days
    }

    public static class AutoUpdater
    {
        public static bool LetUserSelectRemindLater { get; set; }
        public static RemindLaterFormat RemindLaterTimeSpan { get; set; }
        public static int RemindLaterAt { get; set; }
        public static bool ReportErrors { get; set; }

        // 在后台读取更新说明，结果回到调用线程（界面线程）上提示。
        public static void Start(string appCast)
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() =>
            {
                try
                {
                    var item = XDocument.Load(appCast).Root;
                    var version = new Version((string)item.Element("version"));
                    var url = (string)item.Element("url");
                    context.Post(state => Offer(appCast, version, url), null);
                }
                catch (Exception e)
                {
                    context.Post(state => ReportError("检查更新失败：" + e.Message), null);
                }
            });
        }

        /// <summary>
        /// The offer is a plain MessageBox in this stub, unlike Autoupdater.NET, which opens its
        /// own update window.
        /// </summary>
        private static void Offer(string appCast, Version version, string url)
        {
            var current = Assembly.GetEntryAssembly().GetName().Version;
            if (version <= current)
            {
                if (ReportErrors)
                {
                    MessageBox.Show("当前已是最新版本 " + current + "。", "升级更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }
            var text = "发现新版本 " + version + "（当前 " + current + "），是否现在下载并安装？";
            if (LetUserSelectRemindLater)
            {
                text += Environment.NewLine + "选「否」将在 " + RemindLaterAt + " " + new[] { "分钟", "小时", "天" }[(int)RemindLaterTimeSpan] + "后再次提醒。";
            }
            var answer = MessageBox.Show(text, "升级更新", LetUserSelectRemindLater ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                Download(url);
            }
            else if (answer == DialogResult.No && LetUserSelectRemindLater)
            {
                RemindLater(appCast);
            }
        }

        private static void RemindLater(string appCast)
        {
            var unit = new[] { 60000L, 3600000L, 86400000L }[(int)RemindLaterTimeSpan];
            var timer = new System.Windows.Forms.Timer { Interval = (int)Math.Min(int.MaxValue, Math.Max(1, RemindLaterAt) * unit) };
            timer.Tick += (sender, e) =>
            {
                timer.Dispose();
                Start(appCast);
            };
            timer.Start();
        }

        private static void Download(string url)
        {
            try
            {
                var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, file);
                }
                // This stub only starts the downloaded file and keeps the program running, unlike
                // Autoupdater.NET, which shows a download window and exits the application once
                // the installer starts.
                Process.Start(file);
            }
            catch (Exception e)
            {
                ReportError("下载或启动更新失败：" + e.Message);
            }
        }

        private static void ReportError(string message)
        {
            if (ReportErrors)
            {
                MessageBox.Show(message, "升级更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
