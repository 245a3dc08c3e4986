/*
 * Runs a Windows Forms desk for production tasks. It pages schedule detail records out of IMS into
 * memory, lets the operator filter and tick them, and writes the ticked ones as task rows through
 * ImsTaskRepo. It then watches those rows for the completed quantity another production system
 * writes, and reports finished work back to IMS. Two thread-pool timers drive the unattended part:
 * the poll tick checks task rows and auto-submits those whose completed quantity equals the plan,
 * and the cleanup tick calls the repository's retention delete. User actions and the poll tick
 * share one busy flag, so at most one of them runs at a time. Work leaves the UI thread through
 * RunBusy and returns through Ui, and the IMS client is built lazily from AppSettings and dropped
 * whenever settings change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutoUpdaterDotNET;
using Com.Welrivex.Ims;
using Com.Welrivex.Ims.model;
using Com.Saas.commonUtil;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// 生产任务管理系统：拉取 IMS 排产明细并生成生产任务，
    /// 由生产系统领取任务、回写完成数量，再向 IMS 回传生产结果。
    /// </summary>
    public class MainForm : Form
    {
        // ---- 运行时状态 ----------------------------------------------------
        private AppSettings _settings;                      // 可运行期替换
        /// <summary>
        /// The single repository for imstask rows: every task read or write in this form goes
        /// through it. It is called from RunBusy worker threads and from both timer callbacks.
        /// </summary>
        private readonly ImsTaskRepo _taskRepo = new ImsTaskRepo();
        private ImsProductionClient _client;                // 创建 IMS 枢纽客户端
        private readonly object _clientLock = new object(); // 保护 _client
        private System.Threading.Timer _pollTimer;          // 定时判定完工 + 自动回传（不从 IMS 拉取排产）
        private int _busyFlag;                              // 0=空闲 1=忙（CAS 锁界面操作）
        private string _lastClientError;                    // 去重 IMS 配置不全的提示

        // ---- 配置页控件 ----------------------------------------------------
        private TextBox _txtSysUpdateUrl;
        private TextBox _txtTokenUrl;
        private TextBox _txtAppId;
        private TextBox _txtAppSecret;
        private TextBox _txtScheduleUrl;
        private TextBox _txtCompleteUrl;
        private NumericUpDown _numTimeout;
        private NumericUpDown _numRefreshAhead;
        private NumericUpDown _numPageSize;
        private NumericUpDown _numPollSeconds;
        private NumericUpDown _numRetentionDays;
        private NumericUpDown _numCleanupHours;
        private CheckBox _chkAutoSubmit;
        private CheckBox _chkConfirmMissingFields;
        private Label _lblRunMode;
        private Label _lblDbInfo;
        private System.Threading.Timer _cleanupTimer;       // 过期任务清理定时器
        private int _cleanupFlag;                           // 0=空闲 1=清理中

        // ---- 主窗体布局控件 ------------------------------------------------
        private IContainer components;
        private SplitContainer splitMain;
        private TabControl tabs;
        private TabPage tabSchedule;
        private TabPage tabPlan;
        private TabPage tabConfig;
        private GroupBox grpLog;
        private TableLayoutPanel logLayout;
        private Panel panelLogBar;
        private Button btnClearLog;
        private TextBox txtLog;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;
        private ToolStripStatusLabel lblTimer;

        /// <summary>
        /// Order matters here. InitializeComponent creates the empty tab pages and the log box that
        /// the Build methods and Log write into. Settings are loaded before BuildConfigTab because
        /// that method ends by copying them into the controls. The tab-change handler is attached
        /// only after every page is filled, so a refresh it starts always finds the plan grid
        /// built.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            BuildScheduleTab();
            BuildPlanTab();
            BuildConfigTab();
            tabs.SelectedIndexChanged += tabs_SelectedIndexChanged;
            Log("生产任务管理系统已启动");
            Log("运行模式：" + AppSettings.SysRunModel + "，数据库连接：" + AppSettings.ConnectionName);
        }

        /// <summary>
        /// CheckDatabase runs synchronously on the UI thread and only reports a failure, so
        /// start-up continues even without a database. The plan list is then read in the
        /// background. The poll timer's first tick comes one full period later, and the cleanup
        /// timer's first tick about one second later.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            CheckDatabase();
            RefreshPlanAsync();
            StartPollTimer();
            StartCleanupTimer();
            // The title shows the entry assembly version, replacing the designer title set in
            // InitializeComponent.
            var assembly = Assembly.GetEntryAssembly();
            Text = string.Format("协多利净化板生产管理系统V{0}", assembly.GetName().Version);
            // The culture change applies to the UI thread only. Code that runs in RunBusy tasks or
            // timer callbacks, such as NormalizeTime inside SubmitTask, keeps the culture of the
            // pool thread it runs on.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh");
            // AutoUpdater.NET settings used later by btnUpdate_Click: the user may postpone an
            // offered update, the reminder unit is minutes with a value of 1, and update errors
            // are reported to the user.
            AutoUpdater.LetUserSelectRemindLater = true;
            AutoUpdater.RemindLaterTimeSpan = RemindLaterFormat.Minutes;
            AutoUpdater.RemindLaterAt = 1;
            AutoUpdater.ReportErrors = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Timers are stopped before the client is dropped so no new tick can start and rebuild
            // it. Disposing a System.Threading.Timer does not wait for a callback that is already
            // running, so a tick in progress may still finish on its own thread.
            StopPollTimer();
            StopCleanupTimer();
            // The client is disposed under the same lock EnsureClient uses, so a concurrent
            // EnsureClient either gets the old client before this runs or sees null after it.
            lock (_clientLock)
            {
                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }
            }
            base.OnFormClosing(e);
        }

        // =========================================================================
        // 定时判定
        // =========================================================================

        private void StartPollTimer()
        {
            // Restarting replaces any existing timer, which is how saved or reloaded poll periods
            // take effect. The period is clamped to at least 5 seconds: PollSeconds 3 gives 5000
            // ms as both the first delay and the interval. The first check therefore runs one
            // period after start, not immediately.
            StopPollTimer();
            var seconds = Math.Max(5, _settings.PollSeconds);
            _pollTimer = new System.Threading.Timer(OnPollTimer, null, seconds * 1000, seconds * 1000);
            UpdateTimerStatus();
        }

        private void UpdateTimerStatus()
        {
            // Uses the same lower bounds as StartPollTimer and StartCleanupTimer so the status
            // text matches the periods actually in force. AutoSubmit is read when the label is
            // written, not when the timer was made.
            var seconds = Math.Max(5, _settings.PollSeconds);
            var hours = Math.Max(1, _settings.TaskCleanupHours);
            var days = Math.Max(1, _settings.TaskRetentionDays);
            Ui(() =>
            {
                lblTimer.Text = "定时判定：每 " + seconds + " 秒"
                    + (_settings.AutoSubmit ? "，自动回传已开启" : "，自动回传已关闭")
                    + "；任务清理：每 " + hours + " 小时，保留 " + days + " 天";
            });
        }

        private void StopPollTimer()
        {
            // Does nothing when no timer exists; afterwards _pollTimer stays null until the next
            // StartPollTimer.
            if (_pollTimer != null)
            {
                _pollTimer.Dispose();
                _pollTimer = null;
            }
        }

        private void OnPollTimer(object state)
        {
            // Runs on a thread-pool thread. If a user operation or a previous tick still holds the
            // busy flag, this tick is dropped rather than queued, so slow passes never stack up.
            // The next attempt comes one period later.
            if (!TryEnterBusy())
            {
                return;
            }
            try
            {
                AutoSyncProduction();
            }
            catch (Exception e)
            {
                // Exceptions are caught here because an unhandled exception on a timer thread
                // would end the process; one failing pass only produces a log line.
                Log("定时判定异常：" + e.Message);
            }
            finally
            {
                ExitBusy();
            }
        }

        // =========================================================================
        // 线程 / 日志 / 忙状态
        // =========================================================================

        private void Ui(Action action)
        {
            // Marshals UI work from any thread. Once the form is disposed the action is silently
            // dropped. From a worker thread it is posted with BeginInvoke and runs later in
            // posting order; on the UI thread it runs at once, before Ui returns.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke throws InvalidOperationException when the window handle does not
                // exist, as during shutdown. The action is then discarded instead of failing the
                // worker thread.
                try
                {
                    BeginInvoke(action);
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                action();
            }
        }

        private void Log(string message)
        {
            // Each Log line gets a local HH:mm:ss.fff timestamp. Because the line goes through Ui,
            // a line from a worker thread appears only when the UI thread handles the posted
            // message. Lines posted from one thread keep their order, and lines logged after the
            // box is disposed are dropped.
            Ui(() =>
            {
                if (txtLog == null || txtLog.IsDisposed)
                {
                    return;
                }
                txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine);
            });
        }

        private void LogBlock(string title, string content)
        {
            // Writes a titled block, used for raw IMS responses, with a blank line before the
            // title. A null content prints as an empty line.
            Ui(() =>
            {
                if (txtLog == null || txtLog.IsDisposed)
                {
                    return;
                }
                txtLog.AppendText(Environment.NewLine + "── " + title + " ──" + Environment.NewLine);
                txtLog.AppendText((content ?? string.Empty) + Environment.NewLine);
            });
        }

        private void SetStatus(string text)
        {
            Ui(() => lblStatus.Text = text);
        }

        private bool TryEnterBusy()
        {
            // Atomically changes the flag from 0 to 1 and succeeds only for the caller that saw 0.
            // This lets at most one of RunBusy and the poll tick hold it at a time. The cleanup
            // timer does not take it.
            return Interlocked.CompareExchange(ref _busyFlag, 1, 0) == 0;
        }

        private void ExitBusy()
        {
            // Unconditional reset to 0. Callers must pair it with a successful TryEnterBusy,
            // otherwise it would release another operation's hold.
            Interlocked.Exchange(ref _busyFlag, 0);
        }

        // 后台执行 work；同一时刻只允许一个操作，结束后在 UI 线程执行 onCompleted。
        private void RunBusy(string busyText, Action work, Action onCompleted = null)
        {
            // A second request while busy is only logged, never queued. Tabs are disabled for the
            // duration, and exceptions from work are logged rather than rethrown. The flag is
            // released before the completion block is posted, so onCompleted may itself start
            // another RunBusy, as FetchNextSchedulePage does when it resyncs. Anything work posted
            // through Ui runs before that block.
            if (!TryEnterBusy())
            {
                Log("上一个操作还在进行中，请稍后再试。");
                return;
            }
            SetStatus(busyText);
            Ui(() => tabs.Enabled = false);
            Task.Run(() =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // Only the message reaches the log; the stack trace is not kept.
                    Log("操作异常：" + e.Message);
                }
                finally
                {
                    ExitBusy();
                    Ui(() =>
                    {
                        tabs.Enabled = true;
                        SetStatus("就绪");
                        if (onCompleted != null)
                        {
                            onCompleted();
                        }
                    });
                }
            });
        }

        // silent=true 时同样的配置错误只提示一次。
        private ImsProductionClient EnsureClient(bool silent)
        {
            // Returns the cached client or builds one from the current settings. With silent true,
            // the same validation message is logged once: two poll ticks that fail validation with
            // the same text log one line. A different message, or any call with silent false, logs
            // again. A successful build clears the remembered message, and a null return tells
            // callers to skip their IMS work.
            lock (_clientLock)
            {
                if (_client != null)
                {
                    return _client;
                }
                // ToOptions reads _settings as it is now, which includes values btnTestToken_Click
                // copied from the form without saving them.
                var options = _settings.ToOptions();
                var error = options.Validate();
                if (error != null)
                {
                    var message = "IMS 配置不完整：" + error;
                    // Example: a poll tick logs the message and remembers it; the next silent tick
                    // with the same text stays quiet. A manual sync with silent false prints it
                    // again.
                    if (!silent || message != _lastClientError)
                    {
                        _lastClientError = message;
                        Log(message + "，请到「配置」页填写并保存。");
                    }
                    return null;
                }
                try
                {
                    // The new client stays cached until ResetClient or form closing. Later
                    // settings changes reach IMS calls only after one of those drops it.
                    _client = new ImsProductionClient(options);
                    _lastClientError = null;
                    return _client;
                }
                catch (Exception e)
                {
                    // A construction failure is logged every time and nothing is cached, so the
                    // next call tries again.
                    Log("创建 IMS 客户端失败：" + e.Message);
                    return null;
                }
            }
        }

        private void ResetClient()
        {
            // Dropping the client forces the next EnsureClient to build a fresh one from current
            // settings. Save, reload and token test call this after changing _settings.
            lock (_clientLock)
            {
                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }
            }
        }

        private static string NormalizeTime(string value)
        {
            // Rewrites any text DateTime.TryParse accepts under the current thread culture into
            // the fixed yyyy-MM-dd HH:mm:ss form sent to IMS. Null, empty or unparseable text
            // yields null, and SubmitTask then falls back to NowText.
            DateTime time;
            if (DateTime.TryParse(value, out time))
            {
                return time.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return null;
        }

        private static string NowText()
        {
            // Local time, in the same fixed format NormalizeTime produces; used for submit and
            // failure timestamps.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // 授权码等敏感值只显示长度，不把内容写进日志。
        private static string Preview(string value)
        {
            // Returns a placeholder for null or empty input, otherwise a mask with the character
            // count only. For a 40-character token the log shows the length 40 and no content.
            if (string.IsNullOrEmpty(value))
            {
                return "<空>";
            }
            return "***(共 " + value.Length + " 字符)";
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            txtLog.Clear();
        }

        private void CheckDatabase()
        {
            // Runs a trivial select 1 round trip to prove the configured connection works. A
            // failure is logged and shown in a modal box but not rethrown, so the form still opens
            // and later repository calls report their own errors.
            try
            {
                SqlDb.Create().ExecuteScalar<int>("select 1", Array.Empty<IDataParameter>());
                Log("数据库连接正常（" + AppSettings.ConnectionName + "）");
                Log("接口调用会在需要时自动获取授权码（先认证、再取数/回传），无需手工操作。");
            }
            catch (Exception e)
            {
                Log("数据库连接失败（" + AppSettings.ConnectionName + "）：" + e.Message);
                MessageBox.Show(this, "数据库连接失败：" + e.Message + Environment.NewLine + Environment.NewLine
                    + "请检查 App.config 的 connectionStrings 与 SysRunModel 配置。",
                    "数据库连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // =========================================================================
        // 配置页
        // =========================================================================

        private void BuildConfigTab()
        {
            // Builds a two-column grid of caption and editor from top to bottom with a running row
            // index: a button bar, a system section, the IMS section, then two read-only
            // information labels. Each Add*Row helper places its controls at the current row, adds
            // an auto-size row style and advances the index through its ref parameter.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(16)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var row = 0;

            AddAutoRow(layout);
            var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(3, 3, 3, 12), Height = 40 };
            // Editing a field alone changes nothing. Values leave the form only when Save or Test
            // reads it through ReadUiToSettings; Reload overwrites them.
            var btnSave = new Button { Text = "保存并应用", Size = new Size(130, 30), Margin = new Padding(3, 3, 12, 3) };
            btnSave.Click += btnSaveConfig_Click;
            buttonBar.Controls.Add(btnSave);
            var btnReload = new Button { Text = "放弃修改并重读", Size = new Size(140, 30), Margin = new Padding(3, 3, 12, 3) };
            btnReload.Click += btnReloadConfig_Click;
            buttonBar.Controls.Add(btnReload);
            var btnTestToken = new Button { Text = "测试认证授权", Size = new Size(140, 30), Margin = new Padding(3, 3, 3, 3) };
            btnTestToken.Click += btnTestToken_Click;
            buttonBar.Controls.Add(btnTestToken);
            var btnUpdate = new Button { Text = "升级更新", Size = new Size(140, 30), Margin = new Padding(3, 3, 3, 3) };
            btnUpdate.Click += btnUpdate_Click;
            buttonBar.Controls.Add(btnUpdate);
            layout.Controls.Add(buttonBar, 0, row);
            layout.SetColumnSpan(buttonBar, 2);
            row++;

            AddAutoRow(layout);
            layout.Controls.Add(new Label
            {
                Text = "系统设置",
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                Margin = new Padding(3, 3, 3, 5)
            }, 0, row);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, row), 2);
            row++;
            _txtSysUpdateUrl = AddConfigRow(layout, ref row, "远程更新服务地址 (SysUpdateUrl)");
            row++;

            AddAutoRow(layout);
            layout.Controls.Add(new Label
            {
                Text = "IMS 接口配置",
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                Margin = new Padding(3, 10, 3, 5)
            }, 0, row);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, row), 2);
            row++;
            _txtTokenUrl = AddConfigRow(layout, ref row, "获取认证授权地址 (ImsTokenUrl)");
            _txtAppId = AddConfigRow(layout, ref row, "应用 ID (ImsAppId)");
            _txtAppSecret = AddConfigRow(layout, ref row, "应用密钥 (ImsAppSecret)");
            _txtScheduleUrl = AddConfigRow(layout, ref row, "获取排产明细地址 (ImsScheduleUrl)");
            _txtCompleteUrl = AddConfigRow(layout, ref row, "生产完成地址 (ImsCompleteUrl)");
            // Each number row fixes its own range and step, for example timeout 1000 to 600000 ms
            // in steps of 1000 and page size 1 to 1000. LoadSettingsToUi clamps stored values into
            // these ranges before showing them.
            _numTimeout = AddNumberRow(layout, ref row, "请求超时(毫秒) (ImsRequestTimeoutMs)", 1000, 600000, 1000);
            _numRefreshAhead = AddNumberRow(layout, ref row, "授权码提前刷新(秒) (ImsTokenRefreshAheadSeconds)", 0, 86400, 30);
            _numPageSize = AddNumberRow(layout, ref row, "排产每页条数 (ImsPageSize)", 1, 1000, 10);
            // The poll minimum of 5 seconds matches the Math.Max(5, …) floor in StartPollTimer.
            // The 1 to 168 hour cleanup range keeps the cleanup period well under the int.MaxValue
            // millisecond cap applied in StartCleanupTimer.
            _numPollSeconds = AddNumberRow(layout, ref row, "定时判定周期(秒) (ImsPollSeconds)", 5, 3600, 5);
            _numRetentionDays = AddNumberRow(layout, ref row, "任务保留天数 (ImsTaskRetentionDays)", 1, 3650, 1);
            _numCleanupHours = AddNumberRow(layout, ref row, "任务清理周期(小时) (ImsTaskCleanupHours)", 1, 168, 1);
            _chkAutoSubmit = AddCheckRow(layout, ref row, "生产系统完工且数量一致时自动回传 IMS (ImsAutoSubmit)");
            _chkConfirmMissingFields = AddCheckRow(layout, ref row, "生产必需字段缺失时提示人工确认（默认关闭，直接加入） (ImsConfirmMissingFields)");
            _lblRunMode = new Label { AutoSize = true, Margin = new Padding(3, 12, 3, 3), ForeColor = Color.DimGray };
            _lblDbInfo = new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 3), ForeColor = Color.DimGray };
            // The run-mode and connection labels span both columns and get their text in
            // LoadSettingsToUi.
            foreach (var label in new[] { _lblRunMode, _lblDbInfo })
            {
                layout.Controls.Add(label, 0, row);
                layout.SetColumnSpan(label, 2);
                AddAutoRow(layout);
                row++;
            }

            tabConfig.Controls.Add(layout);
            // Must come after every editor field is assigned, since it writes into each of them.
            LoadSettingsToUi();
        }

        private static void AddAutoRow(TableLayoutPanel layout)
        {
            // Auto-size rows let each line take the height of its tallest control.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        private TextBox AddConfigRow(TableLayoutPanel layout, ref int row, string label)
        {
            // Caption in column 0 and a wide stretching text box in column 1. The box is returned
            // so the caller can keep it in a field.
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            var textBox = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(3, 5, 3, 3), Width = 760 };
            layout.Controls.Add(textBox, 1, row);
            AddAutoRow(layout);
            row++;
            return textBox;
        }

        private NumericUpDown AddNumberRow(TableLayoutPanel layout, ref int row, string label, int min, int max, int increment)
        {
            // Creates the spinner with the given minimum, maximum and step. Its value sits at the
            // minimum until LoadSettingsToUi sets it.
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) }, 0, row);
            var number = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = increment,
                Width = 140,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 5, 3, 3)
            };
            layout.Controls.Add(number, 1, row);
            AddAutoRow(layout);
            row++;
            return number;
        }

        private CheckBox AddCheckRow(TableLayoutPanel layout, ref int row, string label)
        {
            // The check box spans both columns, so its long label needs no separate caption.
            var check = new CheckBox { Text = label, AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
            layout.Controls.Add(check, 0, row);
            layout.SetColumnSpan(check, 2);
            AddAutoRow(layout);
            row++;
            return check;
        }

        private void LoadSettingsToUi()
        {
            // Copies _settings into the editors and fills the two information labels. It is the
            // counterpart of ReadUiToSettings and runs on build and on reload.
            _txtSysUpdateUrl.Text = _settings.SysUpdateUrl;
            _txtTokenUrl.Text = _settings.TokenUrl;
            _txtAppId.Text = _settings.AppId;
            _txtAppSecret.Text = _settings.AppSecret;
            _txtScheduleUrl.Text = _settings.ScheduleUrl;
            _txtCompleteUrl.Text = _settings.CompleteUrl;
            // Numbers go through Clamp because assigning NumericUpDown.Value outside
            // Minimum..Maximum throws ArgumentOutOfRangeException. An out-of-range stored value is
            // shown clamped and is written back clamped on the next save.
            _numTimeout.Value = Clamp(_settings.RequestTimeoutMs, _numTimeout);
            _numRefreshAhead.Value = Clamp(_settings.TokenRefreshAheadSeconds, _numRefreshAhead);
            _numPageSize.Value = Clamp(_settings.PageSize, _numPageSize);
            _numPollSeconds.Value = Clamp(_settings.PollSeconds, _numPollSeconds);
            _numRetentionDays.Value = Clamp(_settings.TaskRetentionDays, _numRetentionDays);
            _numCleanupHours.Value = Clamp(_settings.TaskCleanupHours, _numCleanupHours);
            _chkAutoSubmit.Checked = _settings.AutoSubmit;
            _chkConfirmMissingFields.Checked = _settings.ConfirmMissingFields;
            _lblRunMode.Text = "运行模式：" + AppSettings.SysRunModel + "，数据库连接标识：" + AppSettings.ConnectionName;
            // Only reports whether the connection-string entries named after ConnectionName exist
            // in App.config; their values are never put on screen.
            var connections = ConfigurationManager.ConnectionStrings;
            _lblDbInfo.Text = "数据库连接串：ConnectString" + AppSettings.ConnectionName + " = "
                + (connections["ConnectString" + AppSettings.ConnectionName] == null ? "未配置" : "已配置")
                + "；DataBaseType" + AppSettings.ConnectionName + " = "
                + (connections["DataBaseType" + AppSettings.ConnectionName] == null ? "未配置" : "已配置")
                + "（连接串为加密串，界面不显示内容）";
        }

        private static decimal Clamp(int value, NumericUpDown num)
        {
            // Pins an int into the spinner's range. A stored timeout of 0 with Minimum 1000
            // becomes 1000, a page size of 5000 with Maximum 1000 becomes 1000, and an in-range
            // value passes through unchanged.
            if (value < num.Minimum)
            {
                return num.Minimum;
            }
            if (value > num.Maximum)
            {
                return num.Maximum;
            }
            return value;
        }

        private void ReadUiToSettings()
        {
            // Copies the editors into the live _settings object without saving. Text fields are
            // trimmed and spinner decimals are cast to int. After Save or Test calls this, the new
            // values are what ToOptions, the timers and paging read.
            _settings.SysUpdateUrl = _txtSysUpdateUrl.Text.Trim();
            _settings.TokenUrl = _txtTokenUrl.Text.Trim();
            _settings.AppId = _txtAppId.Text.Trim();
            _settings.AppSecret = _txtAppSecret.Text.Trim();
            _settings.ScheduleUrl = _txtScheduleUrl.Text.Trim();
            _settings.CompleteUrl = _txtCompleteUrl.Text.Trim();
            _settings.RequestTimeoutMs = (int)_numTimeout.Value;
            _settings.TokenRefreshAheadSeconds = (int)_numRefreshAhead.Value;
            _settings.PageSize = (int)_numPageSize.Value;
            _settings.PollSeconds = (int)_numPollSeconds.Value;
            _settings.TaskRetentionDays = (int)_numRetentionDays.Value;
            _settings.TaskCleanupHours = (int)_numCleanupHours.Value;
            _settings.AutoSubmit = _chkAutoSubmit.Checked;
            _settings.ConfirmMissingFields = _chkConfirmMissingFields.Checked;
        }

        private void btnSaveConfig_Click(object sender, EventArgs e)
        {
            // Settings are copied before Save. If writing App.config fails, the method returns
            // with the new values already live in memory, while the cached client and the timer
            // periods stay as they were.
            ReadUiToSettings();
            try
            {
                _settings.Save();
            }
            catch (Exception ex)
            {
                // The failure box is the only report; nothing is logged on this path.
                MessageBox.Show(this, "写回 App.config 失败：" + ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // After a successful save, the client is dropped so the next IMS call uses the new
            // addresses and credentials. Both timers restart so new periods take effect, and
            // restarting the cleanup timer also schedules a cleanup about a second later.
            ResetClient();
            StartPollTimer();
            StartCleanupTimer();
            // The schedule page is re-rendered only when records are loaded, because PageSize may
            // have changed how the loaded view splits into pages.
            if (_scheduleAll.Count > 0)
            {
                RenderSchedulePage();
            }
            Log("配置已写回 App.config：");
            Log("  ImsTokenUrl                 = " + _settings.TokenUrl);
            // AppId is printed in full, while AppSecret is reduced to its length, the same rule
            // Preview applies to tokens.
            Log("  ImsAppId                    = " + (_settings.AppId.Length == 0 ? "<空>" : _settings.AppId));
            Log("  ImsAppSecret                = " + (_settings.AppSecret.Length == 0 ? "<空>" : "***(长度 " + _settings.AppSecret.Length + ")"));
            Log("  ImsScheduleUrl              = " + _settings.ScheduleUrl);
            Log("  ImsCompleteUrl              = " + _settings.CompleteUrl);
            Log("  ImsRequestTimeoutMs         = " + _settings.RequestTimeoutMs);
            Log("  ImsTokenRefreshAheadSeconds = " + _settings.TokenRefreshAheadSeconds);
            Log("  ImsPageSize                 = " + _settings.PageSize);
            Log("  ImsPollSeconds              = " + _settings.PollSeconds);
            Log("  ImsAutoSubmit               = " + _settings.AutoSubmit);
            Log("  ImsConfirmMissingFields     = " + _settings.ConfirmMissingFields);
            Log("  ImsTaskRetentionDays        = " + _settings.TaskRetentionDays);
            Log("  ImsTaskCleanupHours         = " + _settings.TaskCleanupHours);
            // Saving does not require a complete configuration. The validation text is only a
            // warning, and EnsureClient keeps refusing to build a client until it passes.
            var warning = _settings.ToOptions().Validate();
            if (warning != null)
            {
                Log("注意：配置仍不完整 —— " + warning);
            }
            SetStatus("配置已保存");
        }

        private void btnReloadConfig_Click(object sender, EventArgs e)
        {
            // Discards unsaved edits by replacing the settings object with a fresh load. It then
            // applies the new object the way a save does: reset the client, restart the timers,
            // and re-render if records are loaded.
            _settings = AppSettings.Load();
            LoadSettingsToUi();
            ResetClient();
            StartPollTimer();
            StartCleanupTimer();
            Log("已从 App.config 重新读取配置");
            if (_scheduleAll.Count > 0)
            {
                RenderSchedulePage();
            }
        }

        // 用界面上尚未保存的配置测试一次认证授权。
        private void btnTestToken_Click(object sender, EventArgs e)
        {
            // Reads unsaved form values into _settings and forces a new client from them. The
            // values stay in _settings afterwards, so later IMS calls use them until a reload,
            // even though App.config is unchanged. A null client means validation or construction
            // failed, and EnsureClient has already logged why.
            ReadUiToSettings();
            ResetClient();
            var client = EnsureClient(false);
            if (client == null)
            {
                return;
            }
            // The token request runs on a worker thread with the client captured here. The outcome
            // is shown through Ui, and the token itself reaches the log only through Preview.
            RunBusy("正在获取授权码……", () =>
            {
                var result = client.GetToken();
                Ui(() =>
                {
                    if (result.Success)
                    {
                        // The success message box is modal and shown from the posted UI action, so
                        // the busy flag is already released while it is open.
                        Log("认证成功：" + result.Message + "，授权码 " + Preview(result.Data));
                        MessageBox.Show(this, "认证成功：" + result.Message, "测试认证授权", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    Log("认证失败：" + result);
                    MessageBox.Show(this, "认证失败：" + result.Message, "测试认证授权", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            });
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // Hands the configured update URL to AutoUpdater.NET. Exceptions thrown while
                // starting are logged and shown instead of escaping the click handler.
                AutoUpdater.Start(_settings.SysUpdateUrl);
            }
            catch (Exception ex)
            {
                Log("升级系统操作异常，" + ex.Message);
                MessageBox.Show(this, "升级系统操作异常，" + ex.Message, "升级系统", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // =========================================================================
        // 过期任务清理
        // =========================================================================

        private void StartCleanupTimer()
        {
            // The period is computed in long milliseconds and capped at int.MaxValue because the
            // timer overload used takes int. For example, 24 hours gives 86,400,000 ms, and the
            // cap only applies above about 596 hours, which the configuration spinner cannot
            // reach. A zero or negative stored value becomes 1 hour.
            StopCleanupTimer();
            long period = Math.Max(1, _settings.TaskCleanupHours) * 60L * 60L * 1000L;
            if (period > int.MaxValue)
            {
                period = int.MaxValue;
            }
            // The one-second first delay runs a cleanup soon after start and after every save or
            // reload, then repeats at the period.
            _cleanupTimer = new System.Threading.Timer(OnCleanupTimer, null, 1000, (int)period);
            UpdateTimerStatus();
        }

        private void StopCleanupTimer()
        {
            if (_cleanupTimer != null)
            {
                _cleanupTimer.Dispose();
                _cleanupTimer = null;
            }
        }

        private void OnCleanupTimer(object state)
        {
            // Uses a separate flag from _busyFlag, so cleanup neither waits for nor blocks user
            // operations, but two cleanup ticks cannot overlap. A tick that finds a cleanup still
            // running is dropped.
            if (Interlocked.CompareExchange(ref _cleanupFlag, 1, 0) != 0)
            {
                return;
            }
            try
            {
                // Retention is clamped to at least 1 day. The count the repository returns decides
                // both the log wording and whether the plan list is reloaded.
                var deleted = _taskRepo.DeleteSubmittedBefore(Math.Max(1, _settings.TaskRetentionDays));
                var days = Math.Max(1, _settings.TaskRetentionDays);
                if (deleted > 0)
                {
                    Log("已清理 imstask 中超过 " + days + " 天且已回传的任务 " + deleted + " 条");
                }
                else
                {
                    Log("任务清理：没有超过 " + days + " 天的已回传任务");
                }
                // The plan list is reloaded only if rows were removed and no busy operation holds
                // the flag at this moment. Otherwise the next poll tick notices the changed
                // signature and redraws. LoadPlanData reads on this timer thread and posts the
                // redraw.
                if (deleted > 0 && Volatile.Read(ref _busyFlag) == 0)
                {
                    LoadPlanData();
                }
            }
            catch (Exception e)
            {
                Log("清理 imstask 过期任务失败：" + e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _cleanupFlag, 0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed shell: a horizontal splitter with the tab control above and the log
        /// group below, plus a status strip with a stretching status label and the timer label. The
        /// three tab pages are created empty here; BuildScheduleTab, BuildPlanTab and
        /// BuildConfigTab fill them from the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.splitMain = new SplitContainer();
            this.tabs = new TabControl();
            this.tabSchedule = new TabPage();
            this.tabPlan = new TabPage();
            this.tabConfig = new TabPage();
            this.grpLog = new GroupBox();
            this.logLayout = new TableLayoutPanel();
            this.panelLogBar = new Panel();
            this.btnClearLog = new Button();
            this.txtLog = new TextBox();
            this.statusStrip = new StatusStrip();
            this.lblStatus = new ToolStripStatusLabel();
            this.lblTimer = new ToolStripStatusLabel();
            ((ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.tabs.SuspendLayout();
            this.grpLog.SuspendLayout();
            this.logLayout.SuspendLayout();
            this.panelLogBar.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // splitMain
            //
            this.splitMain.Dock = DockStyle.Fill;
            this.splitMain.Location = new Point(0, 0);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = Orientation.Horizontal;
            this.splitMain.Panel1.Controls.Add(this.tabs);
            this.splitMain.Panel1MinSize = 360;
            this.splitMain.Panel2.Controls.Add(this.grpLog);
            this.splitMain.Panel2MinSize = 120;
            this.splitMain.Size = new Size(1484, 838);
            this.splitMain.SplitterDistance = 620;
            this.splitMain.SplitterWidth = 6;
            this.splitMain.TabIndex = 0;
            //
            // tabs
            //
            this.tabs.Controls.Add(this.tabSchedule);
            this.tabs.Controls.Add(this.tabPlan);
            this.tabs.Controls.Add(this.tabConfig);
            this.tabs.Dock = DockStyle.Fill;
            this.tabs.Location = new Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.Padding = new Point(12, 6);
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new Size(1484, 620);
            this.tabs.TabIndex = 0;
            //
            // tabSchedule
            //
            this.tabSchedule.Location = new Point(4, 28);
            this.tabSchedule.Name = "tabSchedule";
            this.tabSchedule.Padding = new Padding(3);
            this.tabSchedule.Size = new Size(1476, 588);
            this.tabSchedule.TabIndex = 0;
            this.tabSchedule.Text = "排产明细";
            this.tabSchedule.UseVisualStyleBackColor = true;
            //
            // tabPlan
            //
            this.tabPlan.Location = new Point(4, 28);
            this.tabPlan.Name = "tabPlan";
            this.tabPlan.Padding = new Padding(3);
            this.tabPlan.Size = new Size(1476, 588);
            this.tabPlan.TabIndex = 1;
            this.tabPlan.Text = "生产计划";
            this.tabPlan.UseVisualStyleBackColor = true;
            //
            // tabConfig
            //
            this.tabConfig.Location = new Point(4, 28);
            this.tabConfig.Name = "tabConfig";
            this.tabConfig.Padding = new Padding(3);
            this.tabConfig.Size = new Size(1476, 588);
            this.tabConfig.TabIndex = 2;
            this.tabConfig.Text = "配置";
            this.tabConfig.UseVisualStyleBackColor = true;
            //
            // grpLog
            //
            this.grpLog.Controls.Add(this.logLayout);
            this.grpLog.Dock = DockStyle.Fill;
            this.grpLog.Location = new Point(0, 0);
            this.grpLog.Name = "grpLog";
            this.grpLog.Size = new Size(1484, 212);
            this.grpLog.TabIndex = 0;
            this.grpLog.TabStop = false;
            this.grpLog.Text = "运行日志";
            //
            // logLayout
            //
            this.logLayout.ColumnCount = 1;
            this.logLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.logLayout.Controls.Add(this.panelLogBar, 0, 0);
            this.logLayout.Controls.Add(this.txtLog, 0, 1);
            this.logLayout.Dock = DockStyle.Fill;
            this.logLayout.Location = new Point(3, 17);
            this.logLayout.Name = "logLayout";
            this.logLayout.RowCount = 2;
            this.logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            this.logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.logLayout.Size = new Size(1478, 192);
            this.logLayout.TabIndex = 0;
            //
            // panelLogBar
            //
            this.panelLogBar.Controls.Add(this.btnClearLog);
            this.panelLogBar.Dock = DockStyle.Fill;
            this.panelLogBar.Location = new Point(0, 0);
            this.panelLogBar.Margin = new Padding(0);
            this.panelLogBar.Name = "panelLogBar";
            this.panelLogBar.Size = new Size(1478, 34);
            this.panelLogBar.TabIndex = 0;
            //
            // btnClearLog
            //
            this.btnClearLog.Location = new Point(0, 3);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new Size(96, 28);
            this.btnClearLog.TabIndex = 0;
            this.btnClearLog.Text = "清空日志";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new EventHandler(this.btnClearLog_Click);
            //
            // txtLog
            //
            this.txtLog.BackColor = SystemColors.Window;
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.txtLog.Location = new Point(0, 37);
            this.txtLog.Margin = new Padding(0, 3, 0, 0);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Both;
            this.txtLog.Size = new Size(1478, 155);
            this.txtLog.TabIndex = 1;
            this.txtLog.WordWrap = false;
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new ToolStripItem[] { this.lblStatus, this.lblTimer });
            this.statusStrip.Location = new Point(0, 838);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new Size(1484, 22);
            this.statusStrip.TabIndex = 1;
            //
            // lblStatus
            //
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(1365, 17);
            this.lblStatus.Spring = true;
            this.lblStatus.Text = "就绪";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblTimer
            //
            this.lblTimer.Name = "lblTimer";
            this.lblTimer.Size = new Size(104, 17);
            this.lblTimer.Text = "定时判定：未启动";
            //
            // MainForm
            //
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1484, 860);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.statusStrip);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new Size(1500, 700);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "协多利生产任务管理系统";
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.tabs.ResumeLayout(false);
            this.grpLog.ResumeLayout(false);
            this.logLayout.ResumeLayout(false);
            this.logLayout.PerformLayout();
            this.panelLogBar.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // ---- 生产计划页：用户真正看到的是"生产任务"（来源是排产明细）。
        // 行 Tag 直接保存 ImsTaskEntity。
        private DataGridView _gridPlan;
        private Button _btnPlanRefresh;
        private Button _btnPlanSubmit;
        private Button _btnPlanEdit;
        private Button _btnPlanDelete;
        /// <summary>
        /// Item order in this combo must match PlanFilterAll, PlanFilterNone and PlanFilterDone,
        /// since the selected index is used directly as the filter code.
        /// </summary>
        private ComboBox _cmbPlanSubmitState;
        private Label _lblPlanInfo;
        /// <summary>
        /// Cells are addressed through each column's Index, so rows are filled correctly whatever
        /// order the columns are added in.
        /// </summary>
        private DataGridViewTextBoxColumn _pcolDate;
        private DataGridViewTextBoxColumn _pcolOrder;
        private DataGridViewTextBoxColumn _pcolLine;
        private DataGridViewTextBoxColumn _pcolItem;
        private DataGridViewTextBoxColumn _pcolSpec;
        private DataGridViewTextBoxColumn _pcolPlanQty;
        private DataGridViewTextBoxColumn _pcolCompletedQty;
        private DataGridViewTextBoxColumn _pcolCenterReinforce;
        private DataGridViewTextBoxColumn _pcolBorderReinforce;
        private DataGridViewTextBoxColumn _pcolDensity;
        private DataGridViewTextBoxColumn _pcolPipe;
        private DataGridViewTextBoxColumn _pcolGroove;
        private DataGridViewTextBoxColumn _pcolBottomMg;
        private DataGridViewTextBoxColumn _pcolTopMg;
        private DataGridViewTextBoxColumn _pcolRequirement;
        private DataGridViewTextBoxColumn _pcolSubmitState;
        private DataGridViewTextBoxColumn _pcolSubmitTime;
        private DataGridViewTextBoxColumn _pcolResult;
        private DataGridViewTextBoxColumn _pcolFailTime;

        // 回传状态筛选下拉的选项下标。
        private const int PlanFilterAll = 0;
        private const int PlanFilterNone = 1;
        private const int PlanFilterDone = 2;
        private const int MaxAutoSubmitAttempts = 3;        // 自动回传连续失败上限

        private string _planSignature;                      // 上次渲染的任务签名
        /// <summary>
        /// The full, unfiltered task list from the last load. ApplyPlanData replaces the list as a
        /// whole, and the filter combo re-renders from it without a database read.
        /// </summary>
        private List<ImsTaskEntity> _planTasks = new List<ImsTaskEntity>();
        /// <summary>
        /// Per-task count of consecutive failed automatic submits. Once it reaches
        /// MaxAutoSubmitAttempts, the poll loop skips the task until a successful auto submit, a
        /// manual submit or a manual quantity edit removes the entry.
        /// </summary>
        private readonly Dictionary<long, int> _submitFailedCounts = new Dictionary<long, int>();
        /// <summary>
        /// Last completed quantity seen per task, so the poll loop logs a quantity change once
        /// instead of on every tick.
        /// </summary>
        private readonly Dictionary<long, int> _lastCompletedQty = new Dictionary<long, int>();
        /// <summary>
        /// This set and the two below record task ids that have already logged one particular skip
        /// reason: auto submit off, IMS configuration incomplete, and quantity over plan. Each
        /// reason is logged once per task until the same clearing points as the failure counter
        /// remove the id.
        /// </summary>
        private readonly HashSet<long> _autoOffLogged = new HashSet<long>();
        private readonly HashSet<long> _configMissingLogged = new HashSet<long>();
        private readonly HashSet<long> _overQtyLogged = new HashSet<long>();

        private void BuildPlanTab()
        {
            // Three rows: a fixed toolbar with actions, filter combo and hint text; the task grid;
            // and a status line that RenderPlanGrid fills with counts.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            _btnPlanRefresh = new Button { Text = "刷新", Size = new Size(90, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnPlanRefresh.Click += btnPlanRefresh_Click;
            bar.Controls.Add(_btnPlanRefresh);
            _btnPlanSubmit = new Button { Text = "立即提交 IMS", Size = new Size(130, 28), Margin = new Padding(12, 6, 3, 3) };
            _btnPlanSubmit.Click += btnPlanSubmit_Click;
            bar.Controls.Add(_btnPlanSubmit);
            _btnPlanEdit = new Button { Text = "编辑完成数", Size = new Size(110, 28), Margin = new Padding(12, 6, 3, 3) };
            _btnPlanEdit.Click += btnPlanEdit_Click;
            bar.Controls.Add(_btnPlanEdit);
            _btnPlanDelete = new Button { Text = "删除任务", Size = new Size(110, 28), Margin = new Padding(12, 6, 3, 3) };
            _btnPlanDelete.Click += btnPlanDelete_Click;
            bar.Controls.Add(_btnPlanDelete);
            bar.Controls.Add(new Label
            {
                Text = "回传状态：",
                AutoSize = true,
                Margin = new Padding(18, 13, 3, 3)
            });
            _cmbPlanSubmitState = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 110,
                Margin = new Padding(3, 7, 3, 3)
            };
            _cmbPlanSubmitState.Items.AddRange(new object[] { "全部", "未回传", "已回传" });
            // Defaults to unsubmitted tasks. The selection is set before the handler is attached
            // and before the grid exists, so no render happens yet.
            _cmbPlanSubmitState.SelectedIndex = PlanFilterNone;
            _cmbPlanSubmitState.SelectedIndexChanged += cmbPlanSubmitState_SelectedIndexChanged;
            bar.Controls.Add(_cmbPlanSubmitState);
            bar.Controls.Add(new Label
            {
                Text = "任务由生产系统主动拉取；生产系统完成后会把完成数量写入本表，达到计划数量时自动回传 IMS；未达到时也可手动按实际完成数量回传。",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(18, 13, 3, 3)
            });
            layout.Controls.Add(bar, 0, 0);

            // Fully read-only with single full-row selection; the completed quantity is changed
            // only through PlanCompletedQtyDialog, and each row's Tag holds its task entity.
            _gridPlan = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window
            };
            _pcolDate = MakeTextColumn("pcolDate", "排产日期", 88, true);
            _pcolOrder = MakeTextColumn("pcolOrder", "生产单", 112, true);
            _pcolLine = MakeTextColumn("pcolLine", "料单明细", 100, true);
            _pcolItem = MakeTextColumn("pcolItem", "物料名称", 110, true);
            _pcolSpec = MakeTextColumn("pcolSpec", "规格(长×宽×厚)", 125, true);
            _pcolPlanQty = MakeTextColumn("pcolPlanQty", "计划数量", 70, true);
            _pcolCompletedQty = MakeTextColumn("pcolCompletedQty", "已完成", 60, true);
            _pcolCenterReinforce = MakeTextColumn("pcolCenterReinforce", "补强数量", 70, true);
            _pcolBorderReinforce = MakeTextColumn("pcolBorderReinforce", "边框补强", 70, true);
            _pcolDensity = MakeTextColumn("pcolDensity", "容重比", 65, true);
            _pcolPipe = MakeTextColumn("pcolPipe", "穿管数量", 70, true);
            _pcolGroove = MakeTextColumn("pcolGroove", "公槽", 50, true);
            _pcolBottomMg = MakeTextColumn("pcolBottomMg", "底玻镁", 88, true);
            _pcolTopMg = MakeTextColumn("pcolTopMg", "面玻镁", 88, true);
            _pcolRequirement = MakeTextColumn("pcolRequirement", "项目要求", 150, true);
            _pcolSubmitState = MakeTextColumn("pcolSubmitState", "回传状态", 70, true);
            _pcolSubmitTime = MakeTextColumn("pcolSubmitTime", "回传时间", 120, true);
            _pcolResult = MakeTextColumn("pcolResult", "回传结果", 260, true);
            // The result column takes the remaining width, with a floor so long IMS messages stay
            // readable.
            _pcolResult.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _pcolResult.MinimumWidth = 180;
            _pcolFailTime = MakeTextColumn("pcolFailTime", "失败时间", 120, true);
            _gridPlan.Columns.AddRange(new DataGridViewColumn[]
            {
                _pcolDate, _pcolOrder, _pcolLine, _pcolItem, _pcolSpec, _pcolPlanQty,
                _pcolCompletedQty, _pcolCenterReinforce, _pcolBorderReinforce, _pcolDensity, _pcolPipe,
                _pcolGroove, _pcolBottomMg, _pcolTopMg, _pcolRequirement, _pcolSubmitState,
                _pcolSubmitTime, _pcolResult, _pcolFailTime
            });
            layout.Controls.Add(_gridPlan, 0, 1);

            _lblPlanInfo = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(3, 0, 3, 0), Text = "尚未读取生产任务"
            };
            layout.Controls.Add(_lblPlanInfo, 0, 2);
            tabPlan.Controls.Add(layout);
        }

        private void LoadPlanData()
        {
            // Reads on the calling thread, which in every use here is a RunBusy worker or a timer
            // thread, then posts the redraw. An exception from GetAll propagates to the caller's
            // handler.
            var tasks = _taskRepo.GetAll();
            Ui(() => ApplyPlanData(tasks));
        }

        // 把后台读到的 tasks 装进 UI 缓存并重绘；必须在 UI 线程调用。
        private void ApplyPlanData(List<ImsTaskEntity> tasks)
        {
            // Storing the signature here is what lets AutoSyncProduction skip redraws: the next
            // tick compares a fresh signature against this one.
            _planTasks = tasks;
            _planSignature = BuildPlanSignature(tasks);
            RenderPlanGrid();
        }

        // 签名只覆盖这一页用户肉眼能看到的字段（完成数/回传状态/时间/结果 + 任务本身）；
        // 任何一处变化都会让等价比较失败、触发一次重绘。
        private static string BuildPlanSignature(List<ImsTaskEntity> tasks)
        {
            // Builds one segment per task in list order: Id, SubmitState, SubmitFailState,
            // CompletedQty, SubmitTime, SubmitMessage and SubmitFailTime, joined by '|' and ended
            // by ';'. A task 7 with nothing submitted, 12 done and empty texts gives 7|0|0|12|||;.
            // Adding, removing or reordering tasks changes the signature; fields outside this set,
            // such as PlanQty, do not.
            var sb = new StringBuilder();
            foreach (var t in tasks)
            {
                sb.Append(t.Id).Append('|')
                    .Append(t.SubmitState).Append('|')
                    .Append(t.SubmitFailState).Append('|')
                    .Append(t.CompletedQty).Append('|')
                    .Append(t.SubmitTime).Append('|')
                    .Append(t.SubmitMessage).Append('|')
                    .Append(t.SubmitFailTime).Append(';');
            }
            return sb.ToString();
        }

        // 异步刷新：busy 期间由 RunBusy 拦截再点。
        private void RefreshPlanAsync()
        {
            // Entry point for reading the plan list in the background; if another operation is
            // running, RunBusy logs and drops the request.
            RunBusy("正在读取本机生产任务……", LoadPlanData);
        }

        private void tabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only switching to the plan tab triggers a read.
            if (tabs.SelectedTab != tabPlan)
            {
                return;
            }
            // Checked first so that switching tabs during a busy operation quietly skips the
            // refresh instead of logging RunBusy's busy message.
            if (Thread.VolatileRead(ref _busyFlag) != 0)
            {
                return;
            }
            RefreshPlanAsync();
        }

        private void btnPlanRefresh_Click(object sender, EventArgs e)
        {
            // Runs a full sync pass first, which may submit finished tasks, and then reloads so
            // the grid shows the states that pass wrote.
            RunBusy("正在刷新生产计划并判定完成数量……", () =>
            {
                AutoSyncProduction();
                LoadPlanData();
            });
        }

        private void cmbPlanSubmitState_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo can change before BuildPlanTab has created the grid. Filtering works on
            // the cached list, so no database read happens.
            if (_gridPlan == null)
            {
                return;
            }
            RenderPlanGrid();
        }

        private int CurrentPlanFilter()
        {
            // Falls back to the unsubmitted filter when the combo does not exist yet, matching its
            // default selection.
            return _cmbPlanSubmitState != null ? _cmbPlanSubmitState.SelectedIndex : PlanFilterNone;
        }

        private bool MatchesPlanFilter(ImsTaskEntity task, int filter)
        {
            // Failed submissions count as unsubmitted, because only SubmitState is tested here.
            switch (filter)
            {
                case PlanFilterNone: return task.SubmitState == 0;
                case PlanFilterDone: return task.SubmitState == 1;
                default: return true;
            }
        }

        // 按筛选条件从已读取的全部任务里挑出要显示的任务。
        private List<ImsTaskEntity> FilteredPlanTasks(int filter)
        {
            // For the all filter the cached list itself is returned, not a copy; callers only read
            // it.
            if (filter == PlanFilterAll)
            {
                return _planTasks;
            }
            var matched = new List<ImsTaskEntity>();
            foreach (var task in _planTasks)
            {
                if (MatchesPlanFilter(task, filter))
                {
                    matched.Add(task);
                }
            }
            return matched;
        }

        private static string PlanFilterName(int filter)
        {
            switch (filter)
            {
                case PlanFilterNone: return "未回传";
                case PlanFilterDone: return "已回传";
                default: return "全部";
            }
        }

        private void RenderPlanGrid()
        {
            // Rebuilds every row from the cached list. The current task id and the first visible
            // row index are captured before Rows.Clear, so a poll-driven redraw does not move the
            // operator's selection or scroll position.
            var filter = CurrentPlanFilter();
            var visible = FilteredPlanTasks(filter);
            var selectedTask = _gridPlan.Rows.Count > 0 ? SelectedPlanTask() : null;
            var selectedId = selectedTask != null ? selectedTask.Id : 0L;
            var topRowIndex = _gridPlan.Rows.Count > 0 ? _gridPlan.FirstDisplayedScrollingRowIndex : -1;
            _gridPlan.Rows.Clear();
            foreach (var task in visible)
            {
                int index = _gridPlan.Rows.Add();
                var row = _gridPlan.Rows[index];
                row.Tag = task;
                row.Cells[_pcolDate.Index].Value = task.ScheduleDate;                                                   // 排产日期
                // Shows the order code when present, otherwise the order id.
                row.Cells[_pcolOrder.Index].Value = string.IsNullOrEmpty(task.ProductionOrderCode) ? task.ProductionOrderId : task.ProductionOrderCode; // 生产单
                row.Cells[_pcolLine.Index].Value = task.PlanLineId;                                                     // 料单明细
                row.Cells[_pcolItem.Index].Value = task.ItemName;                                                       // 物料名称
                // Width1 wins when it is positive, otherwise Width2 is used. ToEntity stores 0 for
                // a missing width, so a task with Width1 0 and Width2 1180 shows 1180 as its
                // width.
                row.Cells[_pcolSpec.Index].Value = SpecText(task.Length, task.Width1 > 0 ? task.Width1 : task.Width2, task.Thickness); // 规格
                row.Cells[_pcolPlanQty.Index].Value = task.PlanQty;                                                     // 计划数量
                row.Cells[_pcolCompletedQty.Index].Value = task.CompletedQty;                                           // 已完成
                // ToEntity stores -1 when IMS gave no value, so any negative number is shown as
                // unknown instead of a misleading 0.
                row.Cells[_pcolCenterReinforce.Index].Value = task.CenterReinforcementQty >= 0 ? task.CenterReinforcementQty.ToString() : "未知" ; // 补强数量
                row.Cells[_pcolBorderReinforce.Index].Value = task.BorderReinforcementQty >= 0 ? task.BorderReinforcementQty.ToString() : "未知"; // 边框补强
                row.Cells[_pcolDensity.Index].Value = task.RockWoolDensity >= 0 ? task.RockWoolDensity.ToString("0.####") : "未知"; // 容重比
                // PipeCount has no unknown marker; ToEntity turns a missing pipe count into 0.
                row.Cells[_pcolPipe.Index].Value = task.PipeCount.ToString();                                           // 穿管数量
                row.Cells[_pcolGroove.Index].Value = PlanFlagText(task.HasMaleGroove, "有", "无");                      // 公槽
                row.Cells[_pcolBottomMg.Index].Value = PlanMagnesiumText(task.BottomGlassMagnesium);                    // 底玻镁
                row.Cells[_pcolTopMg.Index].Value = PlanMagnesiumText(task.TopGlassMagnesium);                          // 面玻镁
                row.Cells[_pcolRequirement.Index].Value = task.ProjectRequirement;                                      // 项目要求
                // Row colour priority: submitted rows are green whatever their failure flag.
                // Unsubmitted rows with a failure flag are pink, and unsubmitted rows whose
                // completed quantity has reached a positive plan are yellow. Other rows keep the
                // default colour.
                var hasError = task.SubmitFailState == 1;
                if (task.SubmitState == 1)
                {
                    row.Cells[_pcolSubmitState.Index].Value = "已回传";                                                // 回传状态
                    row.DefaultCellStyle.BackColor = Color.Honeydew;
                }
                else
                {
                    row.Cells[_pcolSubmitState.Index].Value = "未回传";
                    if (hasError)
                    {
                        row.DefaultCellStyle.BackColor = Color.MistyRose;
                    }
                    else if (task.PlanQty > 0 && task.CompletedQty >= task.PlanQty)
                    {
                        row.DefaultCellStyle.BackColor = Color.LightYellow;
                    }
                }
                row.Cells[_pcolSubmitTime.Index].Value = task.SubmitTime;                                                // 回传时间
                row.Cells[_pcolResult.Index].Value = task.SubmitMessage;                                                 // 回传结果
                row.Cells[_pcolFailTime.Index].Value = task.SubmitFailTime;                                              // 失败时间
            }

            // Each visible task lands in exactly one bucket, tested in order: submitted, failed,
            // not started (completed 0 or less), waiting to submit (positive plan and completed at
            // least plan), otherwise in progress. An unsubmitted task with plan 10 and completed
            // 12 counts as waiting, although the auto-submit loop skips it for exceeding the plan.
            int todoCount = 0, workingCount = 0, waitingSubmitCount = 0, submittedCount = 0, failedCount = 0;
            foreach (var task in visible)
            {
                if (task.SubmitState == 1)
                {
                    submittedCount++;
                }
                else if (task.SubmitFailState == 1)
                {
                    failedCount++;
                }
                else if (task.CompletedQty <= 0)
                {
                    todoCount++;
                }
                else if (task.PlanQty > 0 && task.CompletedQty >= task.PlanQty)
                {
                    waitingSubmitCount++;
                }
                else
                {
                    workingCount++;
                }
            }
            var info = string.Format("共 {0} 条任务：未开工 {1} 条，生产中 {2} 条，待回传 {3} 条，已回传 {4} 条，提交失败 {5} 条", visible.Count, todoCount, workingCount, waitingSubmitCount, submittedCount, failedCount);
            // With a filter active, the summary counts only the visible tasks and appends the size
            // of the whole cached list for comparison.
            if (filter != PlanFilterAll)
            {
                info = "筛选「" + PlanFilterName(filter) + "」：" + info + "（全部任务 " + _planTasks.Count + " 条）";
            }
            _lblPlanInfo.Text = info;

            // 渲染后恢复重绘前的当前行与垂直滚动条位置（任务键是本地 id）。
            if (selectedId != 0)
            {
                // Reselection is by task id, so it survives changes in row order. If the task is
                // no longer visible, the grid keeps the current row it got while being refilled.
                foreach (DataGridViewRow row in _gridPlan.Rows)
                {
                    if (row.Tag is ImsTaskEntity task && task.Id == selectedId)
                    {
                        _gridPlan.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
            // The saved top row is applied only if it still exists. After a filter change shrinks
            // the list below that index, the grid keeps its default scroll position.
            if (topRowIndex >= 0 && topRowIndex < _gridPlan.Rows.Count)
            {
                _gridPlan.FirstDisplayedScrollingRowIndex = topRowIndex;
            }
        }

        private static string SpecText(double length, double width, double thickness)
        {
            // Each dimension uses up to two decimals with trailing zeros dropped: 2980.5, 1150 and
            // 50 render as 2980.5×1150×50.
            return length.ToString("0.##") + "×" + width.ToString("0.##") + "×" + thickness.ToString("0.##");
        }

        // -1 未知、1 是、0 否。
        private static string PlanFlagText(int value, string yes, string no)
        {
            // Decodes the int flag ToFlag stores: a negative value means unknown, 1 shows the yes
            // text, and any other value shows the no text.
            if (value < 0)
            {
                return "未知";
            }
            return value == 1 ? yes : no;
        }

        private static string PlanMagnesiumText(string text)
        {
            // Empty text, which ToEntity stores for a missing value, shows as unknown.
            return string.IsNullOrEmpty(text) ? "未知" : text;
        }

        private ImsTaskEntity SelectedPlanTask()
        {
            // Returns null when nothing is current or the row carries no task; callers show a
            // prompt in that case.
            if (_gridPlan == null || _gridPlan.CurrentRow == null)
            {
                return null;
            }
            return _gridPlan.CurrentRow.Tag as ImsTaskEntity;
        }

        // 定时/刷新判定：读取生产系统写入的完成数量，达到计划数量后自动向 IMS 回传。
        // 计划表本身不变时跳过重绘；自动回传失败会累计 3 次后停摆，需要人工处理。
        private void AutoSyncProduction()
        {
            List<ImsTaskEntity> tasks;
            try
            {
                // Runs on a poll timer thread or inside a RunBusy task, always with the busy flag
                // held. That is what keeps the per-task dictionaries and sets from being touched
                // by two operations at once. A read failure ends the pass after logging, with no
                // submits.
                tasks = _taskRepo.GetAll();
            }
            catch (Exception e)
            {
                Log("读取生产计划失败：" + e.Message);
                return;
            }
            // The redraw is posted only when the visible state differs from the last render, so an
            // idle tick does not rebuild the grid.
            var signature = BuildPlanSignature(tasks);
            if (signature != _planSignature)
            {
                Ui(() => ApplyPlanData(tasks));
            }

            var needReload = false;
            foreach (var task in tasks)
            {
                // Submitted tasks and tasks without a positive plan never take part in automatic
                // submission.
                if (task.SubmitState == 1 || task.PlanQty <= 0)
                {
                    continue;
                }
                int last;
                // A task seen for the first time, or whose completed quantity differs from the
                // last tick, is recorded. The change is logged only when the new quantity is
                // positive, so a fresh task at 0 stays quiet.
                if (!_lastCompletedQty.TryGetValue(task.Id, out last) || last != task.CompletedQty)
                {
                    _lastCompletedQty[task.Id] = task.CompletedQty;
                    if (task.CompletedQty > 0)
                    {
                        // The completion time is appended only when the production system wrote
                        // one.
                        Log("生产系统完成数量更新：" + task.ProductionOrderId + " / " + task.PlanLineId + "，" + task.CompletedQty + " / " + task.PlanQty
                            + (string.IsNullOrEmpty(task.CompletedTime) ? string.Empty : "，完成时间 " + task.CompletedTime));
                    }
                }
                // From here on, only tasks whose completed quantity has reached the plan continue.
                // With plan 100, completed 0 or 99 stops here, 100 goes on toward a submit, and
                // 101 is caught by the next check.
                if (task.CompletedQty <= 0 || task.CompletedQty < task.PlanQty)
                {
                    continue;
                }
                // Over-plan tasks are never auto-submitted. The warning is logged once per task,
                // and the operator decides, for example with a manual submit capped at plan or an
                // edit.
                if (task.CompletedQty > task.PlanQty)
                {
                    if (_overQtyLogged.Add(task.Id))
                    {
                        Log("完成数量超过计划数量，请人工核对后再提交：" + task.ProductionOrderId + " / " + task.PlanLineId
                            + "，已完成 " + task.CompletedQty + "，计划 " + task.PlanQty);
                    }
                    continue;
                }
                // 达到计划数量：自动回传 IMS（受 ImsAutoSubmit 开关控制）。
                if (!_settings.AutoSubmit)
                {
                    if (_autoOffLogged.Add(task.Id))
                    {
                        Log("完成数量已达到计划数量，但自动回传已关闭，请手动提交：" + task.ProductionOrderId + " / " + task.PlanLineId);
                    }
                    continue;
                }
                // With auto submit off, a task that has reached its plan is only logged once.
                // Otherwise the client is fetched in silent mode, so a missing configuration
                // produces one validation message overall plus one line per affected task, not one
                // per tick.
                if (EnsureClient(true) == null)
                {
                    if (_configMissingLogged.Add(task.Id))
                    {
                        Log("完成数量已达到计划数量，但 IMS 配置不完整，暂时无法回传：" + task.ProductionOrderId + " / " + task.PlanLineId);
                    }
                    continue;
                }
                // A missing entry means no failure yet. A task already at MaxAutoSubmitAttempts is
                // skipped without a log, because the pause was announced when the limit was hit.
                int fails;
                if (!_submitFailedCounts.TryGetValue(task.Id, out fails))
                {
                    fails = 0;
                }
                if (fails >= MaxAutoSubmitAttempts)
                {
                    continue;
                }
                // Automatic submits always report exactly the plan quantity, which equals the
                // completed quantity at this point. A failure raises the count by one, so the
                // third consecutive failure logs the pause message.
                if (SubmitTask(task, false, task.PlanQty))
                {
                    // 回传成功：清掉本地计数与提示记录。
                    _submitFailedCounts.Remove(task.Id);
                    _autoOffLogged.Remove(task.Id);
                    _configMissingLogged.Remove(task.Id);
                    _overQtyLogged.Remove(task.Id);
                    needReload = true;   // 结束后重读 + 重绘
                }
                else
                {
                    _submitFailedCounts[task.Id] = fails + 1;
                    needReload = true;
                    if (fails + 1 >= MaxAutoSubmitAttempts)
                    {
                        // This message appears once, when the count first reaches the limit; later
                        // ticks skip the task at the earlier check.
                        Log("任务 " + task.PlanLineId + " 连续回传失败 " + (fails + 1) + " 次，已暂停自动回传，请人工处理后手动提交。");
                    }
                }
            }
            // Reloads once after the loop if any submit was attempted, so the grid shows the
            // states SubmitTask wrote.
            if (needReload)
            {
                LoadPlanData();
            }
        }

        // 把本任务的完成数量按 reportQty 回传 IMS 并把结果落到本地 imstask。
        // manual=true 时配置不全的提示不去重；结果一律写日志。
        private bool SubmitTask(ImsTaskEntity task, bool manual, int reportQty)
        {
            // Shared by automatic and manual submission. It sends one completion item, writes the
            // outcome to the task row through UpdateSubmit, and mirrors the same values on the
            // passed entity so callers see the outcome without rereading. Returns true only for a
            // confirmed success; a missing client returns false without touching the row.
            var client = EnsureClient(!manual);
            if (client == null)
            {
                return false;
            }
            // The completion time is the production system's CompletedTime normalised, or the
            // current local time when that is empty or unparseable.
            var when = NormalizeTime(task.CompletedTime);
            if (string.IsNullOrEmpty(when))
            {
                when = NowText();
            }
            // The remark marks a partial report: reporting 42 of a 50 plan gives a remark naming
            // 42 and 50, while a full report carries the short remark.
            var remark = reportQty < task.PlanQty
                ? "生产系统完工回传，实际完成 " + reportQty + " / 计划 " + task.PlanQty + " 片"
                : "生产系统完工回传";
            // DetailVersion is copied from the task as stored when it was created. CompletedQty is
            // the reported quantity, not the task's own CompletedQty.
            var item = new CompleteItem();
            item.ProductionOrderId = task.ProductionOrderId;
            item.PlanLineId = task.PlanLineId;
            item.DetailVersion = task.DetailVersion;
            item.CompletedQty = reportQty;
            item.CompletedTime = when;
            item.Remark = remark;
            ImsResult<CompleteResult> result;
            try
            {
                result = client.SubmitComplete(item);
            }
            catch (Exception e)
            {
                // A thrown call, such as a network error, is recorded as a failure: submit state
                // 0, failure flag 1, no success time, the exception text as message, and the
                // current time as failure time. These go first to the database and then to the
                // entity.
                var reason = "回传异常：" + e.Message;
                var nowFail = NowText();
                _taskRepo.UpdateSubmit(task.Id, 0, 1, string.Empty, reason, nowFail);
                task.SubmitState = 0;
                task.SubmitFailState = 1;
                task.SubmitTime = string.Empty;
                task.SubmitFailTime = nowFail;
                task.SubmitMessage = reason;
                Log(reason + "（" + task.ProductionOrderId + " / " + task.PlanLineId + "）");
                return false;
            }
            // Success needs all three conditions: the envelope says success, a result object
            // exists, and it reports zero failed items. A successful envelope with one failed item
            // counts as a failure.
            var ok = result.Success && result.Data != null && result.Data.FailedCount == 0;
            string message;
            if (ok)
            {
                message = "回传成功：" + result.Message + "（本次回传 " + reportQty + " 片）";
            }
            else
            {
                // The failure text collects the envelope message, its error code in brackets when
                // present, and the code and message of each failed item. A response with two
                // rejected items yields two appended segments.
                var detail = new StringBuilder("回传失败：").Append(result.Message);
                if (!string.IsNullOrEmpty(result.ErrorCode))
                {
                    detail.Append("（").Append(result.ErrorCode).Append("）");
                }
                if (result.Data != null)
                {
                    foreach (var itemResult in result.Data.ItemsOrEmpty)
                    {
                        if (!itemResult.IsSuccess)
                        {
                            detail.Append("；[").Append(itemResult.ErrorCode).Append("] ").Append(itemResult.Message);
                        }
                    }
                }
                message = detail.ToString();
            }
            // The success and failure flags are always opposite, and exactly one of the two
            // timestamps is filled. A later success therefore clears an earlier failure time and
            // message.
            var stateSuccess = ok ? 1 : 0;
            var stateFailure = ok ? 0 : 1;
            var successTime = ok ? NowText() : string.Empty;
            var failureTime = ok ? string.Empty : NowText();
            // The database write comes first. If UpdateSubmit throws, the entity keeps its old
            // values and the exception propagates to the caller's handler.
            _taskRepo.UpdateSubmit(task.Id, stateSuccess, stateFailure, successTime, message, failureTime);
            task.SubmitState = stateSuccess;
            task.SubmitFailState = stateFailure;
            task.SubmitTime = successTime;
            task.SubmitMessage = message;
            task.SubmitFailTime = failureTime;
            Log((manual ? "手动" : "自动")
                + "回传 IMS：" + task.ProductionOrderId + " / " + task.PlanLineId
                + "，数量 " + reportQty + " → " + (ok ? "成功" : "失败") + "：" + message);
            return ok;
        }

        // 手动回传：按实际完成数量（不超过计划数量）回传选中的任务。
        private void btnPlanSubmit_Click(object sender, EventArgs e)
        {
            // Manual submit of the current row. The guards refuse submitted tasks, a plan of zero
            // or less, and nothing completed, each with an explanatory box. Values come from the
            // last loaded list, so a quantity written by the production system since then is seen
            // only after Refresh.
            var task = SelectedPlanTask();
            if (task == null)
            {
                MessageBox.Show(this, "请先在列表中选择一条生产任务。", "未选择任务", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (task.SubmitState == 1)
            {
                MessageBox.Show(this, "该任务已经回传成功，不能重复回传。", "已回传", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (task.PlanQty <= 0)
            {
                MessageBox.Show(this, "计划数量无效（为 0），无法回传。", "计划数量无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (task.CompletedQty <= 0)
            {
                MessageBox.Show(this, "完成数量为 0，没有可回传的生产数量。" + Environment.NewLine + "请先点「刷新」读取生产系统最新写入的完成数量。", "无可回传数量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var isPartial = task.CompletedQty < task.PlanQty;
            var isOver = task.CompletedQty > task.PlanQty;
            // The report is capped at the plan: plan 50 with 42 done reports 42, and the prompt
            // says 8 will not be reported. With 55 done it reports 50, and with 50 done it reports
            // 50.
            int reportQty = Math.Min(task.CompletedQty, task.PlanQty);
            var prompt = new StringBuilder();
            prompt.AppendLine("即将向上游 IMS 回传生产完成数量：");
            prompt.AppendLine();
            prompt.AppendLine("  生产单：" + (string.IsNullOrEmpty(task.ProductionOrderCode) ? task.ProductionOrderId : task.ProductionOrderCode));
            prompt.AppendLine("  料单明细：" + task.PlanLineId);
            prompt.AppendLine("  指令版本：" + task.DetailVersion);
            prompt.AppendLine("  计划数量：" + task.PlanQty + " 片");
            prompt.AppendLine("  已完成数量：" + task.CompletedQty + " 片");
            prompt.AppendLine("  本次回传数量：" + reportQty + " 片");
            prompt.AppendLine("  完成时间：" + (task.CompletedTime ?? string.Empty));
            if (isPartial)
            {
                prompt.AppendLine();
                prompt.AppendLine("注意：完成数量小于计划数量，本次按实际完成数量 " + reportQty + " 片回传，剩余 " + (task.PlanQty - reportQty) + " 片不再回传。");
            }
            else if (isOver)
            {
                prompt.AppendLine();
                prompt.AppendLine("注意：完成数量超过计划数量，超出部分不会向上游回传。");
            }
            prompt.AppendLine();
            prompt.Append("是否继续？");
            // Nothing is sent unless the user answers Yes; the dialog title marks a partial
            // report.
            if (MessageBox.Show(this, prompt.ToString(), isPartial ? "部分完成回传" : "回传 IMS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            RunBusy("正在回传 IMS……", () =>
            {
                // Clearing the per-task records means a failed manual attempt restarts the
                // automatic cycle with a fresh failure count and fresh one-time log lines.
                _submitFailedCounts.Remove(task.Id);
                _autoOffLogged.Remove(task.Id);
                _configMissingLogged.Remove(task.Id);
                _overQtyLogged.Remove(task.Id);
                // SubmitTask gets manual true, so a configuration problem is logged even if it was
                // logged before. The list is reloaded from the database either way, and failure
                // text is taken from the updated entity.
                bool ok = SubmitTask(task, true, reportQty);
                LoadPlanData();
                Ui(() =>
                {
                    if (!ok)
                    {
                        MessageBox.Show(this, task.SubmitMessage, "回传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            });
        }

        // 向 CompletedQty 写入一个由操作员指定的数（不与计划挂钩）。
        private void btnPlanEdit_Click(object sender, EventArgs e)
        {
            // Edits the completed quantity by hand on the current unsubmitted task. The dialog
            // keeps the value non-negative and asks again above plan.
            var task = SelectedPlanTask();
            if (task == null)
            {
                MessageBox.Show(this, "请先在列表中选择一条生产任务。", "未选择任务", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (task.SubmitState == 1)
            {
                MessageBox.Show(this, "该任务已经回传成功，完成数量不能再修改。", "已回传", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int newQty;
            using (var dialog = new PlanCompletedQtyDialog(task))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                newQty = dialog.CompletedQty;
            }
            // Compares with the value loaded at the last refresh; an unchanged value writes
            // nothing.
            if (newQty == task.CompletedQty)
            {
                SetStatus("完成数量未变化");
                return;
            }
            RunBusy("正在保存完成数量……", () =>
            {
                // A false return from the repository is reported as a save failure and ends the
                // work without touching the per-task records.
                if (!_taskRepo.UpdateCompletedQty(task.Id, newQty))
                {
                    Ui(() => MessageBox.Show(this, "保存失败：任务可能已经被回传，请刷新后重试。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    return;
                }
                // After a stored change, the per-task records are cleared so the next poll tick
                // judges the new quantity from scratch. That includes a new chance to auto-submit
                // if it now equals the plan.
                _submitFailedCounts.Remove(task.Id);
                _autoOffLogged.Remove(task.Id);
                _configMissingLogged.Remove(task.Id);
                _overQtyLogged.Remove(task.Id);
                Log("已手工修改完成数量：" + task.ProductionOrderId + " / " + task.PlanLineId + "，" + task.CompletedQty + " → " + newQty + "（计划 " + task.PlanQty + "）");
                LoadPlanData();
            });
        }

        // 删除生产任务：只允许尚未回传且尚未被生产系统开工的任务。
        // 删除后生产系统下一次拉取就再也看不到这条任务。
        private void btnPlanDelete_Click(object sender, EventArgs e)
        {
            // Deletion is allowed only for tasks that are unsubmitted and show no completed
            // quantity in the last loaded list, and only after confirmation.
            var task = SelectedPlanTask();
            if (task == null)
            {
                MessageBox.Show(this, "请先在列表中选择一条生产任务。", "未选择任务", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (task.SubmitState == 1)
            {
                MessageBox.Show(this, "已回传成功的任务不能删除。", "不能删除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (task.CompletedQty > 0)
            {
                MessageBox.Show(this, "生产系统已经开始生产并回写了完成数量（" + task.CompletedQty + " / " + task.PlanQty + "），不能删除。", "不能删除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show(this,
                    "确定删除任务 " + (string.IsNullOrEmpty(task.ProductionOrderCode) ? task.ProductionOrderId : task.ProductionOrderCode) + " / " + task.PlanLineId + " 吗？" + Environment.NewLine
                    + "生产系统会主动拉取任务，删除后生产系统将不再看到该任务。",
                    "删除任务", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            RunBusy("正在删除生产任务……", () =>
            {
                // A false return is treated as failure and nothing is reloaded; after success the
                // list is reread so the row disappears.
                if (!_taskRepo.Delete(task.Id))
                {
                    Ui(() => MessageBox.Show(this, "删除失败，请检查数据库连接与日志。", "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    return;
                }
                Ui(() => Log("已删除生产任务：" + task.ProductionOrderId + " / " + task.PlanLineId));
                LoadPlanData();
            });
        }

        #region 界面布局

        // =========================================================================
        // 界面构建（UI）
        // =========================================================================

        // "排产明细"页：所有控件都由代码构建。
        // 顶部控制区（同步 / 日期筛选 / 选择 / 加入任务）固定不动，方便反复操作；
        // 每页可见行数由 PageSize 决定。
        private void BuildScheduleTab()
        {
            // The container's four rows hold the toolbar, the snapshot line, the record grid and
            // the pager; only the grid row stretches.
            var container = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(8)
            };
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));   // 快照/筛选/选择按钮区
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));   // 识别信息区
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 只展示本页数据
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));   // 翻页

            // ---- 快照 / 筛选（日期 + 客户 + 项目）/ 选择 / 加入任务 ----
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false, Margin = new Padding(0) };
            // The toolbar holds two lines: date range, filter buttons and the customer and project
            // combos, then a forced break, then sync, the tick count, and the add and select
            // buttons.
            bar.Controls.Add(MakeLabel("排产日期：", 8));
            _dtpFrom = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Margin = new Padding(3, 8, 3, 3) };
            bar.Controls.Add(_dtpFrom);
            bar.Controls.Add(MakeLabel("至", 8));
            _dtpTo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Margin = new Padding(3, 8, 12, 3) };
            bar.Controls.Add(_dtpTo);
            _btnFilter = new Button { Text = "筛选", Size = new Size(76, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnFilter.Click += btnFilterSchedule_Click;
            bar.Controls.Add(_btnFilter);
            _btnResetFilter = new Button { Text = "重置筛选", Size = new Size(90, 28), Margin = new Padding(3, 6, 16, 3) };
            _btnResetFilter.Click += btnResetScheduleFilter_Click;
            bar.Controls.Add(_btnResetFilter);
            bar.Controls.Add(MakeLabel("客户：", 8));
            _cmbCustomerFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150,
                Margin = new Padding(3, 9, 3, 3)
            };
            // Each combo starts with only the all item; RefreshScheduleFilterItems fills it from
            // loaded records after each sync or appended page.
            _cmbCustomerFilter.Items.Add(ScheduleFilterAllText);
            _cmbCustomerFilter.SelectedIndex = 0;
            _cmbCustomerFilter.SelectedIndexChanged += cmbScheduleFilter_SelectedIndexChanged;
            bar.Controls.Add(_cmbCustomerFilter);
            bar.Controls.Add(MakeLabel("项目：", 8));
            _cmbProjectFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 150,
                Margin = new Padding(3, 9, 12, 3)
            };
            _cmbProjectFilter.Items.Add(ScheduleFilterAllText);
            _cmbProjectFilter.SelectedIndex = 0;
            _cmbProjectFilter.SelectedIndexChanged += cmbScheduleFilter_SelectedIndexChanged;
            bar.Controls.Add(_cmbProjectFilter);
            // Forces the sync button onto the second toolbar line.
            bar.SetFlowBreak(_cmbProjectFilter, true);
            _btnSync = new Button { Text = "同步排产明细", Size = new Size(120, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnSync.Click += btnSyncSchedule_Click;
            bar.Controls.Add(_btnSync);
            _lblSelected = new Label { Text = "已勾选：0 条", AutoSize = true, Margin = new Padding(12, 13, 12, 3) };
            bar.Controls.Add(_lblSelected);
            _btnAddTasks = new Button { Text = "加入生产任务", Size = new Size(130, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnAddTasks.Click += btnAddTasks_Click;
            bar.Controls.Add(_btnAddTasks);
            _btnSelectPage = new Button { Text = "全选本页", Size = new Size(90, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnSelectPage.Click += btnSelectPage_Click;
            bar.Controls.Add(_btnSelectPage);
            _btnClearSelect = new Button { Text = "清空选择", Size = new Size(90, 28), Margin = new Padding(3, 6, 3, 3) };
            _btnClearSelect.Click += btnClearSelect_Click;
            bar.Controls.Add(_btnClearSelect);
            container.Controls.Add(bar, 0, 0);

            // ---- 识别信息（快照编号 / 总数 / 当前页范围）----
            _lblSnapshot = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(3, 0, 3, 0),
                Text = "尚未同步。点「同步排产明细」从 IMS 读取第 1 页数据。"
            };
            container.Controls.Add(_lblSnapshot, 0, 1);

            // ---- 排产明细列表：一条明细一行，不合并单元格 ----
            _gridSchedule = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                MultiSelect = false,
                ReadOnly = false,   // 仅「选择」勾选框可编辑，其余列只读
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnEnter,
                CellBorderStyle = DataGridViewCellBorderStyle.None,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                BackgroundColor = SystemColors.Window,
                Margin = new Padding(0)
            };
            // Checkbox edits are committed at once so CellValueChanged fires on each click.
            // CurrentCellChanged and CellValueChanged ignore events raised while
            // RenderSchedulePage holds _renderingSchedule.
            _gridSchedule.CurrentCellDirtyStateChanged += gridSchedule_CurrentCellDirtyStateChanged;
            _gridSchedule.CellValueChanged += gridSchedule_CellValueChanged;
            _gridSchedule.CurrentCellChanged += gridSchedule_CurrentCellChanged;   // 键盘/点击导致当前行变化时记住当前行
            _gridSchedule.CellDoubleClick += gridSchedule_CellDoubleClick;         // 双击明细行查看全部字段
            _gridSchedule.CellPainting += gridSchedule_CellPainting;               // 同一生产单的连续行之间只留一条细线
            // The only editable column; for rows already added as tasks, RenderSchedulePage makes
            // the check cell read-only.
            _colCheck = new DataGridViewCheckBoxColumn
            {
                Name = "colCheck",
                HeaderText = "选择",
                Width = 40,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            _colDate = MakeTextColumn("colDate", "排产日期", 80, true);
            _colCustomer = MakeTextColumn("colCustomer", "客户", 110, true);
            _colProject = MakeTextColumn("colProject", "项目", 130, true);
            _colItem = MakeTextColumn("colItem", "物料名称", 70, true);
            _colSpec = MakeTextColumn("colSpec", "规格(长×宽×厚)", 115, true);
            _colQty = MakeTextColumn("colQty", "数量", 50, true);
            _colCenterReinforce = MakeTextColumn("colCenterReinforce", "补强数量", 70, true);
            _colBorderReinforce = MakeTextColumn("colBorderReinforce", "边框补强", 70, true);
            _colDensity = MakeTextColumn("colDensity", "容重比", 55, true);
            _colPipe = MakeTextColumn("colPipe", "穿管数", 55, true);
            _colGroove = MakeTextColumn("colGroove", "公槽", 40, true);
            _colBottomMg = MakeTextColumn("colBottomMg", "底玻镁", 70, true);
            _colTopMg = MakeTextColumn("colTopMg", "面玻镁", 70, true);
            _colRequirement = MakeTextColumn("colRequirement", "项目要求", 150, true);
            _colPlanDescription = MakeTextColumn("colPlanDescription", "料单说明", 150, true);
            _colAdded = MakeTextColumn("colAdded", "任务状态", 90, true);
            // Column order here is the on-screen order; the merge logic finds its four columns by
            // Index, not by position.
            _gridSchedule.Columns.AddRange(new DataGridViewColumn[]
            {
                _colCheck, _colDate, _colCustomer, _colProject, _colItem, _colSpec, _colQty,
                _colCenterReinforce, _colBorderReinforce, _colDensity, _colPipe, _colGroove, _colBottomMg, _colTopMg,
                _colRequirement, _colPlanDescription, _colAdded
            });
            container.Controls.Add(_gridSchedule, 0, 2);

            // ---- 翻页 ----
            var pager = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            // Prev only moves within the local view. Next also moves locally, and goes to IMS once
            // the end of the loaded data is reached.
            _btnPrev = new Button { Text = "上一页", Size = new Size(84, 28), Margin = new Padding(3, 4, 3, 3) };
            _btnPrev.Click += btnPrevSchedulePage_Click;
            pager.Controls.Add(_btnPrev);
            _lblPageInfo = new Label { AutoSize = true, Margin = new Padding(10, 10, 10, 3), Text = "第 0 / 0 页" };
            pager.Controls.Add(_lblPageInfo);
            _btnNext = new Button { Text = "下一页", Size = new Size(84, 28), Margin = new Padding(3, 4, 12, 3) };
            _btnNext.Click += btnNextSchedulePage_Click;
            pager.Controls.Add(_btnNext);
            pager.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 10, 3, 3),
                Text = "说明：翻到已加载数据的最后一页后，再点「下一页」会带着当前快照 ID 从 IMS 取下一页并追加到内存；双击任意明细行可查看该行全部字段。"
            });
            container.Controls.Add(pager, 0, 3);

            tabSchedule.Controls.Add(container);
        }

        // =========================================================================
        // 排产明细：同步 / 本地快照 / 筛选
        // =========================================================================

        private static Label MakeLabel(string text, int topMargin)
        {
            // Auto-sized label with a custom top margin to line it up with neighbouring inputs.
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, topMargin, 3, 3) };
        }

        private static DataGridViewTextBoxColumn MakeTextColumn(string name, string header, int width, bool readOnly)
        {
            // Columns are non-sortable so header clicks cannot reorder rows. In the schedule grid,
            // the merge blocks depend on the row order produced by ApplyFilter.
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        // 反射读取 ScheduleRecord 全部带 JsonProperty 的字段（标识取接口文档字段名）。
        private static void EnsureScheduleFields()
        {
            // Built once per process into a static list that every popup reuses; called from the
            // popup constructor on the UI thread.
            if (_scheduleFields != null)
            {
                return;
            }
            var fields = new List<ScheduleFieldMeta>();
            // GetProperties does not guarantee an order, so properties are sorted by metadata
            // token to give the popup a fixed field order. Properties without a JsonProperty
            // attribute are left out.
            foreach (var property in typeof(ScheduleRecord).GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.MetadataToken))
            {
                var attr = property.GetCustomAttributes(typeof(JsonPropertyAttribute), false).OfType<JsonPropertyAttribute>().FirstOrDefault();
                if (attr == null)
                {
                    continue;
                }
                // The identifier is the JSON name from the attribute, or the property name when
                // the attribute gives none.
                var identifier = attr.PropertyName;
                if (string.IsNullOrEmpty(identifier))
                {
                    identifier = property.Name;
                }
                string name;
                // The display name is looked up by C# property name in FieldNames; properties
                // missing from that table show their identifier instead.
                if (!FieldNames.TryGetValue(property.Name, out name))
                {
                    name = identifier;
                }
                fields.Add(new ScheduleFieldMeta(property, identifier, name));
            }
            _scheduleFields = fields;
        }

        private ScheduleRecord SelectedScheduleRecord()
        {
            // Null when the grid has no current row or the current row carries no record.
            if (_gridSchedule == null || _gridSchedule.CurrentRow == null)
            {
                return null;
            }
            return _gridSchedule.CurrentRow.Tag as ScheduleRecord;
        }

        private void gridSchedule_CurrentCellChanged(object sender, EventArgs e)
        {
            // Keeps the remembered key in step with keyboard and mouse navigation. Row changes
            // caused by a render are ignored, so clearing and refilling the grid cannot overwrite
            // the key RenderSchedulePage is about to restore.
            if (_renderingSchedule)
            {
                return;
            }
            var record = SelectedScheduleRecord();
            _selectedScheduleKey = record != null ? record.Key : null;
        }

        private void gridSchedule_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header cells report negative indexes and are ignored, as are double clicks during a
            // render.
            if (_renderingSchedule || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            if (e.ColumnIndex == _colCheck.Index || e.RowIndex >= _gridSchedule.Rows.Count)
            {
                return;    // 勾选列与越界行不弹窗
            }
            var record = _gridSchedule.Rows[e.RowIndex].Tag as ScheduleRecord;
            if (record == null)
            {
                return;
            }
            // Moves the current cell to the clicked row only when it is elsewhere, then records
            // the key so the same row is reselected after later renders.
            if (_gridSchedule.CurrentCell == null || _gridSchedule.CurrentCell.RowIndex != e.RowIndex)
            {
                _gridSchedule.CurrentCell = _gridSchedule.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
            _selectedScheduleKey = record.Key;
            using (var popup = new ScheduleFieldPopup(record))
            {
                popup.ShowDialog(this);
            }
        }

        private void RestoreScheduleSelection()
        {
            // Runs at the end of every render. With no rows, the remembered key is cleared.
            // Otherwise the row with that key becomes current, falling back to the first row when
            // the key is not on this page, and the key is then set to whichever row ended up
            // current.
            if (_gridSchedule.Rows.Count == 0)
            {
                _selectedScheduleKey = null;
                return;
            }
            int row = -1;
            if (!string.IsNullOrEmpty(_selectedScheduleKey))
            {
                foreach (DataGridViewRow candidate in _gridSchedule.Rows)
                {
                    var candidateRecord = candidate.Tag as ScheduleRecord;
                    if (candidateRecord != null && candidateRecord.Key == _selectedScheduleKey)
                    {
                        row = candidate.Index;
                        break;
                    }
                }
            }
            if (row < 0)
            {
                row = 0;
            }
            var current = _gridSchedule.Rows[row].Tag as ScheduleRecord;
            _selectedScheduleKey = current != null ? current.Key : null;
            // A read-only text cell is chosen so that, under EditOnEnter, selecting the row does
            // not open the checkbox for editing.
            _gridSchedule.CurrentCell = _gridSchedule.Rows[row].Cells[_colDate.Index];
        }

        private static string FormatFieldValue(object value)
        {
            // Renders any property value for the popup: null becomes the word null, empty text a
            // marked placeholder, and booleans yes or no. Doubles get up to four decimals in the
            // invariant culture, so 12.5 stays 12.5 and 48.0 becomes 48; everything else uses
            // invariant Convert.ToString.
            if (value == null)
            {
                return "null";
            }
            if (value is string)
            {
                var text = (string)value;
                return string.IsNullOrEmpty(text) ? "（空字符串）" : text;
            }
            if (value is bool)
            {
                return (bool)value ? "是" : "否";
            }
            if (value is double)
            {
                return ((double)value).ToString("0.####", CultureInfo.InvariantCulture);
            }
            if (value is int)
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string DisplayFieldText(string text)
        {
            // Placeholder used for empty order or line values in the popup header.
            return string.IsNullOrEmpty(text) ? "（空）" : text;
        }

        /// <summary>
        /// Keys are C# property names of ScheduleRecord, compared ordinally; values are the display
        /// names shown in the popup's name column.
        /// </summary>
        private static readonly Dictionary<string, string> FieldNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "PlanLineId", "料单明细ID" },
            { "ProductionOrderId", "生产单ID" },
            { "DetailVersion", "明细版本" },
            { "ScheduleDate", "排产日期" },
            { "WorkcenterName", "厂区" },
            { "CustomerName", "客户" },
            { "ProjectName", "项目" },
            { "PlanCode", "料单编号" },
            { "ProductionOrderCode", "生产排单编号" },
            { "ProjectRequirement", "项目要求" },
            { "PlanDescription", "料单说明" },
            { "ItemCode", "物料编码" },
            { "ItemName", "物料名称" },
            { "Thickness", "厚度(mm)" },
            { "Width1", "宽度1(mm)" },
            { "Width2", "宽度2(mm)" },
            { "Length", "长度(mm)" },
            { "SteelCoilA", "上面板材质" },
            { "MembraneA", "上面板膜" },
            { "SteelCoilB", "下面板材质" },
            { "MembraneB", "下面板膜" },
            { "ReinforcementText", "补强原文(未使用)" },
            { "CenterReinforcementQty", "居中补强支数" },
            { "BorderReinforcementQty", "边框补强支数" },
            { "HasMaleGroove", "是否有公槽" },
            { "IsRockWool", "是否岩棉(仅追溯)" },
            { "RockWoolDensity", "岩棉容重(kg/m³)" },
            { "PipeCount", "穿管数量" },
            { "BottomGlassMagnesium", "底玻镁" },
            { "TopGlassMagnesium", "面玻镁" },
            { "NoGlassMagnesium", "是否无玻镁" },
            { "RemainingQty", "剩余数量" },
            { "UpdatedAt", "更新时间" }
        };

        // 字段值弹窗：查看任意明细行的全部字段。
        private sealed class ScheduleFieldPopup : Form
        {
            /// <summary>
            /// Lists every JSON-mapped field of one record in a three-column grid of identifier,
            /// display name and formatted value. EnsureScheduleFields runs first because both the
            /// header text and the rows read the shared field list.
            /// </summary>
            public ScheduleFieldPopup(ScheduleRecord record)
            {
                EnsureScheduleFields();
                Text = "明细字段";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.Sizable;
                ShowInTaskbar = false;
                ShowIcon = false;
                MinimizeBox = false;
                MaximizeBox = false;
                Size = new Size(820, 620);
                MinimumSize = new Size(600, 360);
                DoubleBuffered = true;

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(10),
                    Margin = new Padding(0)
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));   // 头部
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 字段表格
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));   // 按钮区

                // The header prefers the order code, falls back to the order id, and states how
                // many fields follow.
                var orderLabel = string.IsNullOrEmpty(record.ProductionOrderCode) ? record.ProductionOrderId : record.ProductionOrderCode;
                layout.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "生产单 " + DisplayFieldText(orderLabel) + " / 料单明细 " + DisplayFieldText(record.PlanLineId) + "（共 " + _scheduleFields.Count + " 个字段）",
                    AutoEllipsis = true,
                    ForeColor = Color.DimGray,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0)
                }, 0, 0);

                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells,
                    BackgroundColor = SystemColors.Window,
                    BorderStyle = BorderStyle.FixedSingle,
                    MultiSelect = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    Margin = new Padding(0)
                };
                var identifierColumn = new DataGridViewTextBoxColumn { HeaderText = "字段标识", Width = 190, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
                var nameColumn = new DataGridViewTextBoxColumn { HeaderText = "字段名称", Width = 100, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
                var valueColumn = new DataGridViewTextBoxColumn { HeaderText = "值", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 120 };
                // Values wrap inside the fill column, and the grid's DisplayedCells row sizing
                // grows rows to fit long values.
                valueColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.Columns.AddRange(new DataGridViewColumn[] { identifierColumn, nameColumn, valueColumn });
                layout.Controls.Add(grid, 0, 1);

                var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
                var closeButton = new Button { Text = "关闭", Size = new Size(88, 30), DialogResult = DialogResult.Cancel, Margin = new Padding(0, 6, 0, 0) };
                // The close button also carries DialogResult.Cancel and is the CancelButton, so
                // Esc closes the popup as well.
                closeButton.Click += (s, e) => Close();
                buttonBar.Controls.Add(closeButton);
                layout.Controls.Add(buttonBar, 0, 2);
                CancelButton = closeButton;

                Controls.Add(layout);

                // Values are read from the record by reflection. A null value is shown in orange
                // so missing data stands out from empty strings.
                foreach (var field in _scheduleFields)
                {
                    var value = field.Property.GetValue(record, null);
                    var index = grid.Rows.Add(field.Identifier, field.Name, FormatFieldValue(value));
                    if (value == null)
                    {
                        grid.Rows[index].Cells[valueColumn.Index].Style.ForeColor = Color.DarkOrange;
                    }
                }
                grid.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        private sealed class ScheduleFieldMeta
        {
            /// <summary>
            /// Immutable pairing of a reflected property with its JSON identifier and display name,
            /// built by EnsureScheduleFields.
            /// </summary>
            public ScheduleFieldMeta(PropertyInfo property, string identifier, string name)
            {
                Property = property;
                Identifier = identifier;
                Name = name;
            }

            public PropertyInfo Property { get; private set; }
            public string Identifier { get; private set; }
            public string Name { get; private set; }
        }

        // 可空标志：null 显示「未知」。
        private static string FlagText(bool? value, string yes, string no)
        {
            // For nullable flags on schedule records: null is unknown, and true and false map to
            // the caller's yes and no texts.
            if (!value.HasValue)
            {
                return "未知";
            }
            return value.Value ? yes : no;
        }

        // 玻镁类型文本；空即视为 null（未知）。
        private static string MagnesiumText(string text)
        {
            // Same rule as PlanMagnesiumText, applied to the raw schedule record.
            return string.IsNullOrEmpty(text) ? "未知" : text;
        }

        // 可空数量；null 显示 nullText。
        private static string CountText(int? value, string nullText)
        {
            // Formats a nullable count; the caller chooses the text shown for a missing value.
            if (!value.HasValue)
            {
                return nullText;
            }
            return value.Value.ToString();
        }

        // 岩棉容重：IMS 接口无容重则 null；界面有数字就显示数字，否则 "未知"。
        private static string DensityText(double? value)
        {
            // Up to four decimals with trailing zeros dropped: 45.5 shows as 45.5 and 120 as 120.
            return value.HasValue ? value.Value.ToString("0.####") : "未知";
        }

        // 同一生产单连续行里合并显示的 4 列（客户/项目/项目要求/料单说明）。
        private bool IsMergedColumn(int columnIndex)
        {
            // These four columns are the ones CollapseMergedCellValues blanks and the painter
            // leaves open inside a block, so the two lists must stay the same.
            return columnIndex == _colCustomer.Index
                || columnIndex == _colProject.Index
                || columnIndex == _colRequirement.Index
                || columnIndex == _colPlanDescription.Index;
        }

        // 合并区块里的合并列只在区块末行画底线，其余行省略底线，视觉上等同于合并单元格。
        // 背景与内容由 WinForms 绘制，网格线在这里自绘。
        private void gridSchedule_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells have a negative index and keep default painting. For data cells, the
            // merge map tells whether the row sits inside a multi-row block and where that block
            // ends.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            int mergeEndRow;
            var inMerge = _mergeEndRows.TryGetValue(e.RowIndex, out mergeEndRow);

            // Border is left out of the paint parts, which is why the lines are drawn by hand
            // below; the grid's own CellBorderStyle is None.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.SelectionBackground);

            using (var pen = new Pen(_gridSchedule.GridColor))
            {
                // 总是加右竖线，避免相邻行/列视觉粘连。
                e.Graphics.DrawLine(pen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                // 首列补画左边线。
                if (e.ColumnIndex == 0)
                {
                    e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Left, e.CellBounds.Bottom - 1);
                }
                // 合并列在区块内只有末行画底线；其余情况正常画。
                if (!inMerge || !IsMergedColumn(e.ColumnIndex) || e.RowIndex == mergeEndRow)
                {
                    // Example: for a block covering rows 3 to 5, the customer cell in rows 3 and 4
                    // gets no bottom line and row 5 does, so the three cells read as one. Item
                    // cells in the same rows get all their lines.
                    e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                }
            }
            // Marks the cell as fully painted so default border drawing does not run over these
            // lines.
            e.Handled = true;
        }

        private static string SpecText(ScheduleRecord record)
        {
            // Missing dimensions show as a question mark, and width uses Width1 when present,
            // otherwise Width2. Unlike the plan-grid overload, a width that is present with value
            // 0 is shown as 0.
            var length = record.Length.HasValue ? record.Length.Value.ToString("0.##") : "?";
            var width = record.Width1.HasValue ? record.Width1.Value.ToString("0.##") : (record.Width2.HasValue ? record.Width2.Value.ToString("0.##") : "?");
            var thickness = record.Thickness.HasValue ? record.Thickness.Value.ToString("0.##") : "?";
            return length + "×" + width + "×" + thickness;
        }

        // 复选框单元格脏了就立即提交，否则 CellValueChanged 要等焦点离开才触发，
        // 用户勾选后看到的「已勾选」计数会落后一拍。
        private void gridSchedule_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Only checkbox cells are committed early; the other cells are read-only anyway.
            if (_gridSchedule.IsCurrentCellDirty && _gridSchedule.CurrentCell is DataGridViewCheckBoxCell)
            {
                _gridSchedule.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void gridSchedule_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Changes made during a render are ignored; afterwards only the check column is
            // handled. The tick is stored by record key, so it survives paging, filtering and
            // re-rendering.
            if (_renderingSchedule || e.RowIndex < 0)
            {
                return;
            }
            if (e.ColumnIndex != _colCheck.Index || e.RowIndex >= _gridSchedule.Rows.Count)
            {
                return;
            }
            var row = _gridSchedule.Rows[e.RowIndex];
            var record = row.Tag as ScheduleRecord;
            if (record == null)
            {
                return;
            }
            // A null cell value counts as unticked.
            var newValue = Convert.ToBoolean(row.Cells[_colCheck.Index].Value ?? false);
            _scheduleChecked[record.Key] = newValue;
            _lblSelected.Text = "已勾选：" + CheckedCount() + " 条";
        }

        private bool IsChecked(string key)
        {
            // Keys that were never ticked count as unticked.
            bool value;
            return _scheduleChecked.TryGetValue(key, out value) && value;
        }

        private int CheckedCount()
        {
            // Counts ticks across all loaded records, not just the current page or filter. Records
            // already added as tasks are excluded, matching what btnAddTasks_Click would write.
            return _scheduleAll.Count(r => IsChecked(r.Key) && !_addedKeys.Contains(r.Key));
        }

        private void btnSelectPage_Click(object sender, EventArgs e)
        {
            // Ticks every not-yet-added record on the current view page. With page size 10 and
            // page index 2, that is view rows 20 to 29, or fewer on the last page.
            var pageSize = Math.Max(1, _settings.PageSize);
            var start = _viewPageIndex * pageSize;
            var end = Math.Min(start + pageSize, _scheduleView.Count);
            for (int i = start; i < end; i++)
            {
                var record = _scheduleView[i];
                if (!_addedKeys.Contains(record.Key))
                {
                    _scheduleChecked[record.Key] = true;
                }
            }
            RenderSchedulePage();
        }

        private void btnClearSelect_Click(object sender, EventArgs e)
        {
            // Clears every tick, including ticks on other pages or hidden by the filter.
            _scheduleChecked.Clear();
            RenderSchedulePage();
        }

        // 把勾选的排产明细落库成「生产订单任务」：一条明细 = 一条任务 = 一条回传 IMS 的单位。
        private void btnAddTasks_Click(object sender, EventArgs e)
        {
            // The candidates are all ticked, not-yet-added records across everything loaded, not
            // just the visible page.
            var selected = _scheduleAll.Where(r => IsChecked(r.Key) && !_addedKeys.Contains(r.Key)).ToList();
            if (selected.Count == 0)
            {
                // Only a message box: nothing is written and no busy operation starts.
                MessageBox.Show(this, "请先勾选需要加入生产任务的排产明细。", "未选择明细", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 剩余数量为 null 或 0 = 不是「完成」，是「不知道」，不能靠猜填计划数量。
            var unknown = selected.Where(r => !r.RemainingQty.HasValue || r.RemainingQty.Value <= 0).ToList();
            // Records without a usable remaining quantity are dropped and listed in a warning,
            // because the remaining quantity becomes the task's plan quantity. The remaining
            // records continue.
            if (unknown.Count > 0)
            {
                selected = selected.Except(unknown).ToList();
                var unknownText = new StringBuilder();
                unknownText.AppendLine("以下明细缺少剩余数量（remainingQty 为 null 或 0），不能加入生产任务：");
                foreach (var r in unknown)
                {
                    unknownText.AppendLine("  · " + r.ProductionOrderId + " / " + r.PlanLineId + "  " + (r.ItemName ?? string.Empty));
                }
                unknownText.AppendLine();
                unknownText.AppendLine("请人工确认后，到 IMS 侧核对数据再重新同步。");
                MessageBox.Show(this, unknownText.ToString(), "剩余数量未知", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (selected.Count == 0)
            {
                return;
            }

            // 必需字段缺失（见 ScheduleRecord.MissingProductionFields）：
            // - 配置 ImsConfirmMissingFields 为 true 时弹窗，确认后继续加入；
            // - false 时只写日志并正常加入。
            var incomplete = selected.Where(r => r.MissingProductionFields.Count > 0).ToList();
            // Missing production fields never block adding; the ConfirmMissingFields setting only
            // decides between asking and logging.
            if (incomplete.Count > 0)
            {
                if (_settings.ConfirmMissingFields)
                {
                    var message = new StringBuilder();
                    message.AppendLine("以下 " + incomplete.Count + " 条明细存在生产必需字段缺失（页面中黄色行）：");
                    // The dialog lists at most 20 records and summarises the rest; the log variant
                    // below lists at most 10.
                    foreach (var r in incomplete.Take(20))
                    {
                        message.AppendLine("  · " + r.ProductionOrderId + " / " + r.PlanLineId + "：缺 " + string.Join("、", r.MissingProductionFields.ToArray()));
                    }
                    if (incomplete.Count > 20)
                    {
                        message.AppendLine("  · …… 其余 " + (incomplete.Count - 20) + " 条略");
                    }
                    message.AppendLine();
                    message.Append("按文档要求，缺失项需要人工确认。是否继续加入生产任务？");
                    if (MessageBox.Show(this, message.ToString(), "生产必需字段缺失", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                else
                {
                    // 不提示也要留下痕迹，方便事后按日志回看。
                    Log("以下 " + incomplete.Count + " 条明细存在生产必需字段缺失，已按配置「不提示」直接加入生产任务：");
                    foreach (var r in incomplete.Take(10))
                    {
                        Log("  · " + r.ProductionOrderId + " / " + r.PlanLineId + "：缺 " + string.Join("、", r.MissingProductionFields.ToArray()));
                    }
                    if (incomplete.Count > 10)
                    {
                        Log("  · …… 其余 " + (incomplete.Count - 10) + " 条略");
                    }
                }
            }

            // 同一 生产单+明细 在 IMS 里只允许一条，Key 完全相同的内存里就只留一条，避免插两条重复行。
            var entities = selected
                .GroupBy(r => r.Key, StringComparer.Ordinal)
                .Select(group => ToEntity(group.First()))
                .ToList();

            // 读取本地库键失败时，以界面已知的已加入键判定。
            var knownAdded = new HashSet<string>(_addedKeys, StringComparer.Ordinal);
            // Before the worker starts, selected records are reduced to one per Key, keeping the
            // first, and converted to entities with fresh ids. The added-key copy is made on the
            // UI thread, so the worker does not read _addedKeys while the UI may replace it.
            RunBusy("正在写入本地生产任务……", () =>
            {
                HashSet<string> before = null;
                try
                {
                    // Read on the worker so the decision reflects the database at write time, not
                    // the added set the UI loaded last.
                    before = _taskRepo.GetKeys();
                }
                catch (Exception ex)
                {
                    Ui(() => Log("读取已加入的生产任务失败：" + ex.Message));
                }
                // The same check counts the pre-existing entities and picks the fresh ones, so the
                // two groups never overlap.
                Func<ImsTaskEntity, bool> alreadyAdded = entity =>
                {
                    var key = ImsTaskRepo.Key(entity);
                    if (before != null)
                    {
                        return before.Contains(key);
                    }
                    return knownAdded.Contains(key);
                };
                var preExisting = entities.Count(alreadyAdded);
                var fresh = entities.Where(entity => !alreadyAdded(entity)).ToList();
                var added = 0;
                if (fresh.Count > 0)
                {
                    // Only fresh entities are written. The returned count is used as the inserted
                    // count only when the follow-up key read fails.
                    added = _taskRepo.AddRange(fresh);
                }
                HashSet<string> after = null;
                try
                {
                    after = _taskRepo.GetKeys();
                }
                catch (Exception ex)
                {
                    Ui(() => Log("刷新已加入任务失败：" + ex.Message));
                }
                // 新写成功的那部分 = 新查出来比旧查出来多出来的加入任务条数
                var inserted = after != null
                    ? entities.Count(entity => !alreadyAdded(entity) && after.Contains(ImsTaskRepo.Key(entity)))
                    : added;
                // Example: 5 entities, 2 already present, 3 written, but only 2 new keys appear
                // afterwards. Inserted is 2 and failed is 5 - 2 - 2 = 1; the result is floored at
                // 0.
                var failed = Math.Max(0, entities.Count - preExisting - inserted);
                Ui(() =>
                {
                    // A failed key read leaves the old added set in place.
                    if (after != null)
                    {
                        _addedKeys = after;
                    }
                    // 刚加入的不再算「待加入」，也不再预勾选，避免误以为要再加一次。
                    foreach (var entity in entities)
                    {
                        // Ticks are cleared only for entities whose key is now known as added;
                        // records that failed to write keep their tick so the user can retry.
                        var key = ImsTaskRepo.Key(entity);
                        if (_addedKeys.Contains(key))
                        {
                            _scheduleChecked[key] = false;
                        }
                    }
                    RenderSchedulePage();
                    Log("加入生产任务：勾选 " + entities.Count + " 条，新增 " + inserted + " 条，之前已加入 " + preExisting + " 条，写入失败 " + failed + " 条");
                    // The outcome box reports new rows when there are any. It reports an error
                    // when nothing new was written but some writes failed, and otherwise only a
                    // status message, because everything was already present.
                    if (inserted > 0)
                    {
                        MessageBox.Show(this, "已加入生产任务：新增 " + inserted + " 条"
                            + (preExisting > 0 ? "，另有 " + preExisting + " 条之前已经加入过" : string.Empty)
                            + "。生产系统会主动拉取这些任务。",
                            "加入生产任务", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (failed > 0)
                    {
                        MessageBox.Show(this, "写入本地生产任务失败，请检查数据库连接后重试（详见下方日志）。", "加入生产任务失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        SetStatus("所选明细之前已经加入过，已刷新为「已加入生产」");
                    }
                });
            });
        }

        // 排产明细 → 生产任务实体：一条明细一条任务；字段一律非 null。
        private static ImsTaskEntity ToEntity(ScheduleRecord record)
        {
            // Every string field becomes empty when null, and every missing number gets a fixed
            // value: dimensions 0, reinforcement counts and density -1 as the unknown marker
            // RenderPlanGrid reads, pipe count 0, and flags through ToFlag. The plan is the
            // remaining quantity, already required positive. The id from the Yitter generator is
            // the key the plan grid and poll loop use per task.
            return new ImsTaskEntity
            {
                Id = Yitter.IdGenerator.YitIdHelper.NextId(),
                ProductionOrderId = record.ProductionOrderId ?? string.Empty,
                PlanLineId = record.PlanLineId ?? string.Empty,
                DetailVersion = record.DetailVersion ?? string.Empty,
                ScheduleDate = record.ScheduleDate ?? string.Empty,
                CustomerName = record.CustomerName ?? string.Empty,
                ProjectName = record.ProjectName ?? string.Empty,
                ProjectRequirement = record.ProjectRequirement ?? string.Empty,
                PlanCode = record.PlanCode ?? string.Empty,
                ProductionOrderCode = record.ProductionOrderCode ?? string.Empty,
                ItemCode = record.ItemCode ?? string.Empty,
                ItemName = record.ItemName ?? string.Empty,
                Thickness = record.Thickness ?? 0,
                Width1 = record.Width1 ?? 0,
                Width2 = record.Width2 ?? 0,
                Length = record.Length ?? 0,
                SteelCoilA = record.SteelCoilA ?? string.Empty,
                MembraneA = record.MembraneA ?? string.Empty,
                SteelCoilB = record.SteelCoilB ?? string.Empty,
                MembraneB = record.MembraneB ?? string.Empty,
                CenterReinforcementQty = record.CenterReinforcementQty ?? -1,
                BorderReinforcementQty = record.BorderReinforcementQty ?? -1,
                RockWoolDensity = record.RockWoolDensity ?? -1d,
                PipeCount = record.PipeCount ?? 0,
                HasMaleGroove = ToFlag(record.HasMaleGroove),
                IsRockWool = ToFlag(record.IsRockWool),
                BottomGlassMagnesium = record.BottomGlassMagnesium ?? string.Empty,
                TopGlassMagnesium = record.TopGlassMagnesium ?? string.Empty,
                NoGlassMagnesium = ToFlag(record.NoGlassMagnesium),
                PlanQty = record.RemainingQty ?? 0,
                CompletedQty = 0,
                CompletedTime = string.Empty,
                SubmitState = 0,
                SubmitFailState = 0,
                SubmitTime = string.Empty,
                SubmitMessage = string.Empty,
                SubmitFailTime = string.Empty,
                CreateTime = SqlDb.Now,
                UpdateTime = SqlDb.Now
            };
        }

        private static int ToFlag(bool? value)
        {
            // Stores a nullable flag as an int: null becomes -1, true 1 and false 0; PlanFlagText
            // decodes the same scheme.
            if (!value.HasValue)
            {
                return -1;
            }
            return value.Value ? 1 : 0;
        }

        // 手动修改「已完成数量」的弹窗：只支持改数字，超过计划数量要二次确认。
        private sealed class PlanCompletedQtyDialog : Form
        {
            private readonly NumericUpDown _numQty;
            private readonly Label _lblTip;
            private readonly int _planQty;

            public PlanCompletedQtyDialog(ImsTaskEntity task)
            {
                // Builds a small fixed dialog showing order, line and plan, with a spinner for the
                // completed quantity. The plan is kept for the tip text and the over-plan
                // confirmation.
                _planQty = task.PlanQty;
                Text = "编辑完成数量";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ShowInTaskbar = false;
                ShowIcon = false;
                MinimizeBox = false;
                MaximizeBox = false;
                ClientSize = new Size(440, 236);
                DoubleBuffered = true;

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 6,
                    Padding = new Padding(16)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int i = 0; i < 4; i++)
                {
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                }
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

                layout.Controls.Add(MakeInfoLabel("生产单："), 0, 0);
                layout.Controls.Add(MakeValueLabel(string.IsNullOrEmpty(task.ProductionOrderCode) ? task.ProductionOrderId : task.ProductionOrderCode), 1, 0);
                layout.Controls.Add(MakeInfoLabel("料单明细："), 0, 1);
                layout.Controls.Add(MakeValueLabel(task.PlanLineId), 1, 1);
                layout.Controls.Add(MakeInfoLabel("计划数量："), 0, 2);
                layout.Controls.Add(MakeValueLabel(task.PlanQty.ToString() + " 片"), 1, 2);
                layout.Controls.Add(MakeInfoLabel("已完成数量："), 0, 3);
                // The starting value is clamped into the spinner's range: a negative stored
                // quantity starts at 0, and anything above 1,000,000 starts at 1,000,000. This
                // avoids the exception NumericUpDown throws for out-of-range values.
                _numQty = new NumericUpDown
                {
                    Minimum = 0,
                    Maximum = 1000000,
                    Width = 140,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, 4, 3, 3),
                    Value = task.CompletedQty < 0 ? 0 : Math.Min(task.CompletedQty, 1000000)
                };
                _numQty.ValueChanged += numQty_ValueChanged;
                layout.Controls.Add(_numQty, 1, 3);
                _lblTip = new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = Color.DimGray,
                    TextAlign = ContentAlignment.TopLeft,
                    Margin = new Padding(3, 4, 3, 3)
                };
                layout.Controls.Add(_lblTip, 0, 4);
                layout.SetColumnSpan(_lblTip, 2);

                var buttonBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
                var cancelButton = new Button { Text = "取消", Size = new Size(88, 30), DialogResult = DialogResult.Cancel, Margin = new Padding(8, 6, 0, 0) };
                // The save button has no DialogResult of its own, so the dialog stays open until
                // btnOk_Click has confirmed an over-plan value; cancel closes directly.
                var okButton = new Button { Text = "保存", Size = new Size(88, 30), Margin = new Padding(8, 6, 0, 0) };
                okButton.Click += btnOk_Click;
                buttonBar.Controls.Add(okButton);
                buttonBar.Controls.Add(cancelButton);
                layout.Controls.Add(buttonBar, 0, 5);
                layout.SetColumnSpan(buttonBar, 2);

                Controls.Add(layout);
                // Enter goes through the save path with its confirmation, and Esc cancels.
                AcceptButton = okButton;
                CancelButton = cancelButton;
                UpdateTip();
            }

            public int CompletedQty
            {
                // Read after ShowDialog returns OK; the decimal value is cast to int.
                get { return (int)_numQty.Value; }
            }

            private static Label MakeInfoLabel(string text)
            {
                return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 3, 3) };
            }

            private static Label MakeValueLabel(string text)
            {
                return new Label { Text = string.IsNullOrEmpty(text) ? "（空）" : text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 3, 3) };
            }

            private void numQty_ValueChanged(object sender, EventArgs e)
            {
                UpdateTip();
            }

            private void UpdateTip()
            {
                // Three tips for plan 100: 120 shows a red warning that automatic submission will
                // not run, 80 explains that it waits for the plan or a manual partial submit, and
                // 100 says the timer will submit.
                if (_numQty.Value > _planQty)
                {
                    _lblTip.ForeColor = Color.Firebrick;
                    _lblTip.Text = "完成数量超过计划数量（" + _planQty + "），自动回传不会执行；手动回传只上报计划数量。";
                    return;
                }
                if (_numQty.Value < _planQty)
                {
                    _lblTip.ForeColor = Color.DimGray;
                    _lblTip.Text = "未达到计划数量，达到后才会自动回传 IMS；也可在列表中手动按实际完成数量回传。";
                    return;
                }
                _lblTip.ForeColor = Color.DimGray;
                _lblTip.Text = "已达到计划数量，定时任务会自动回传 IMS。";
            }

            private void btnOk_Click(object sender, EventArgs e)
            {
                // Values above plan need a second Yes; any other value is accepted directly.
                if (_numQty.Value > _planQty)
                {
                    if (MessageBox.Show(this, "完成数量 " + _numQty.Value + " 超过计划数量 " + _planQty + "，超出部分不会自动回传。确定保存吗？", "超过计划数量", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void btnSyncSchedule_Click(object sender, EventArgs e)
        {
            SyncFirstPage();
        }

        // ---- "同步"：IMS 是全部数据的唯一来源，只拉第一页 ----
        private void SyncFirstPage()
        {
            // Starts a new snapshot from page 1. Without a client nothing happens beyond
            // EnsureClient's log. The page size is captured on the UI thread before the worker
            // runs.
            var client = EnsureClient(false);
            if (client == null)
            {
                return;
            }
            var pageSize = _settings.PageSize;
            RunBusy("正在获取第 1 页排产明细……", () =>
            {
                // Page 1 is requested with no snapshot id; the id in the response anchors every
                // later page request.
                var result = client.QuerySchedulePage(1, null, pageSize);
                // 同时读取本地库已加入的键，第 1 页里已加入的条目保持「已加入生产」标记。
                HashSet<string> keys = null;
                try
                {
                    // A failed key read is only logged; ApplyFirstPage then keeps the previous
                    // added set.
                    keys = _taskRepo.GetKeys();
                }
                catch (Exception ex)
                {
                    Ui(() => Log("读取已加入的生产任务失败：" + ex.Message));
                }
                Ui(() => ApplyFirstPage(result, keys));
            });
        }

        private void ApplyFirstPage(ImsResult<SchedulePageResult> result, HashSet<string> addedKeys)
        {
            // Applies a first-page response on the UI thread. A failure keeps everything
            // previously loaded and logs the raw response when there is one.
            if (!result.Success)
            {
                Log("排产明细同步失败：" + result);
                _lblSnapshot.Text = "同步失败：" + result.Message + "（已保留上次加载的数据）";
                // 有原始响应时整段写进日志区，便于联调排查字段。
                if (!string.IsNullOrEmpty(result.RawContent))
                {
                    LogBlock("失败响应原文", result.RawContent);
                }
                return;
            }
            var page = result.Data;
            if (page == null)
            {
                // A successful envelope without a page object is treated like a failure, and the
                // loaded data is left as it was.
                Log("排产明细同步失败：响应缺少 result 数据对象");
                _lblSnapshot.Text = "同步失败：响应缺少 result 数据对象";
                return;
            }
            // 新快照覆盖本地内存，之后翻页再追加。
            _snapshotId = page.SnapshotId;
            _snapshotTime = page.SnapshotTime;
            _snapshotExpiresAt = page.ExpiresAt;
            _snapshotBeginDate = page.BeginDate;
            _snapshotEndDate = page.EndDate;
            _imsPageNo = page.PageNo;
            // A missing next page number is stored as 0, which FetchNextSchedulePage treats as
            // unknown and replaces with the current page plus one.
            _imsNextPageNo = page.NextPageNo ?? 0;
            // Paging against IMS uses the page size the response reports, falling back to the
            // configured size when it reports none.
            _snapshotPageSize = (page.PageSize > 0) ? page.PageSize : _settings.PageSize;
            _imsHasNext = page.HasNext;
            _imsTotal = page.Total;
            // The new snapshot replaces all loaded records rather than merging with them.
            _scheduleAll.Clear();
            _scheduleAll.AddRange(page.RecordsOrEmpty);
            // 新快照：界面勾选一律归零重来。
            _scheduleChecked.Clear();
            // Ticks and the view page start over. The combos are rebuilt from the new records,
            // keeping an earlier choice only if it still appears.
            _viewPageIndex = 0;
            RefreshScheduleFilterItems();
            if (addedKeys != null)
            {
                _addedKeys = addedKeys;
            }

            // 筛选日期默认取快照日期范围。
            if (DateTime.TryParse(_snapshotBeginDate, out var begin))
            {
                // The date pickers default to the snapshot's range when it parses; an unparseable
                // bound leaves that picker unchanged.
                _dtpFrom.Value = begin;
            }
            if (DateTime.TryParse(_snapshotEndDate, out var end))
            {
                _dtpTo.Value = end;
            }
            Log("排产明细同步成功：快照 " + _snapshotId + "，日期范围 " + _snapshotBeginDate + " ~ " + _snapshotEndDate
                + "，本页 " + (page.RecordsOrEmpty.Count) + " 条，IMS 共 " + _imsTotal + " 条");
            // Filtering and rendering happen last, after all the state above is in place.
            ApplyFilter();
        }

        private void btnFilterSchedule_Click(object sender, EventArgs e)
        {
            // Requires loaded data; otherwise a message box explains that a sync comes first.
            if (_scheduleAll.Count == 0)
            {
                MessageBox.Show(this, "请先点「同步排产明细」从 IMS 获取数据。", "尚未同步", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _viewPageIndex = 0;
            ApplyFilter();
        }

        private void btnResetScheduleFilter_Click(object sender, EventArgs e)
        {
            // Resets the dates to the snapshot range and both combos to all, then filters once.
            // The flag keeps the two combo changes from each running ApplyFilter.
            if (DateTime.TryParse(_snapshotBeginDate, out var begin))
            {
                _dtpFrom.Value = begin;
            }
            if (DateTime.TryParse(_snapshotEndDate, out var end))
            {
                _dtpTo.Value = end;
            }
            _filterRebuilding = true;
            try
            {
                if (_cmbCustomerFilter != null)
                {
                    _cmbCustomerFilter.SelectedIndex = 0;
                }
                if (_cmbProjectFilter != null)
                {
                    _cmbProjectFilter.SelectedIndex = 0;
                }
            }
            finally
            {
                _filterRebuilding = false;
            }
            _viewPageIndex = 0;
            ApplyFilter();
        }

        // 客户/项目下拉变化直接重新筛选。
        private void cmbScheduleFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changing a combo refilters at once and returns to the first page. Changes made while
            // items are rebuilt, or before any data is loaded, are ignored.
            if (_filterRebuilding || _scheduleAll.Count == 0)
            {
                return;
            }
            _viewPageIndex = 0;
            ApplyFilter();
        }

        // 当前下拉选中的客户/项目过滤值；空或「全部」一律判为不过滤。
        private string CurrentScheduleCustomerFilter()
        {
            return ComboFilterValue(_cmbCustomerFilter);
        }

        private string CurrentScheduleProjectFilter()
        {
            return ComboFilterValue(_cmbProjectFilter);
        }

        private static string ComboFilterValue(ComboBox combo)
        {
            // Null means no filter: a missing combo, no selection, an empty item or the all item
            // each give null.
            if (combo == null)
            {
                return null;
            }
            var selected = combo.SelectedItem as string;
            if (string.IsNullOrEmpty(selected) || selected == ScheduleFilterAllText)
            {
                return null;
            }
            return selected;
        }

        // 按当前 _scheduleAll 重建客户/项目下拉选项，并尽量保留原选中值（客户或项目不再出现时回落到「全部」）。
        private void RefreshScheduleFilterItems()
        {
            RebuildScheduleFilterItems(_cmbCustomerFilter, r => r.CustomerName);
            RebuildScheduleFilterItems(_cmbProjectFilter, r => r.ProjectName);
        }

        private void RebuildScheduleFilterItems(ComboBox combo, Func<ScheduleRecord, string> selector)
        {
            if (combo == null)
            {
                return;
            }
            // Remembers the current choice so it can be reselected after the rebuild; a value that
            // no longer occurs falls back to index 0, the all item.
            var keep = ComboFilterValue(combo) ?? ScheduleFilterAllText;
            // Offers distinct non-empty values, compared ordinally and sorted by current culture,
            // after the all item. Records with an empty name are not offered but still match the
            // all filter.
            var distinct = _scheduleAll.Select(selector)
                .Where(value => !string.IsNullOrEmpty(value))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.CurrentCulture)
                .ToList();
            distinct.Insert(0, ScheduleFilterAllText);
            // 重建下拉不应触发 ApplyFilter（否则会高频刷新表格 + 闪烁）
            _filterRebuilding = true;
            try
            {
                combo.BeginUpdate();
                combo.Items.Clear();
                combo.Items.AddRange(distinct.ToArray());
                var index = distinct.IndexOf(keep);
                combo.SelectedIndex = index >= 0 ? index : 0;
            }
            finally
            {
                combo.EndUpdate();
                _filterRebuilding = false;
            }
        }

        private static bool IsScheduleMatch(ScheduleRecord record, DateTime from, DateTime to, string customer, string project)
        {
            DateTime day;
            // A record whose date is not exactly yyyy-MM-dd never matches, so it is hidden under
            // every filter. Both ends of the date range are inclusive.
            if (!DateTime.TryParseExact(record.ScheduleDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return false;
            }
            if (day < from || day > to)
            {
                return false;
            }
            // A null filter skips the test. Otherwise names must be equal ordinally, with a null
            // name treated as empty.
            if (customer != null && !string.Equals(record.CustomerName ?? string.Empty, customer, StringComparison.Ordinal))
            {
                return false;
            }
            if (project != null && !string.Equals(record.ProjectName ?? string.Empty, project, StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        private static string ScheduleFilterDesc(string customer, string project)
        {
            // Builds the filter part of the log line: a customer and a project both appear,
            // joined, inside the brackets, while no filters give an empty string.
            if (customer == null && project == null)
            {
                return string.Empty;
            }
            var parts = new List<string>();
            if (customer != null)
            {
                parts.Add("客户=" + customer);
            }
            if (project != null)
            {
                parts.Add("项目=" + project);
            }
            return "，筛选「" + string.Join(" 且 ", parts.ToArray()) + "」";
        }

        private void ApplyFilter()
        {
            // Rebuilds _scheduleView from _scheduleAll. A reversed date range is swapped rather
            // than rejected.
            var from = _dtpFrom.Value.Date;
            var to = _dtpTo.Value.Date;
            if (to < from)
            {
                var swap = from;
                from = to;
                to = swap;
            }
            var customer = CurrentScheduleCustomerFilter();
            var project = CurrentScheduleProjectFilter();
            var matched = new List<ScheduleRecord>();
            foreach (var record in _scheduleAll)
            {
                if (IsScheduleMatch(record, from, to, customer, project))
                {
                    matched.Add(record);
                }
            }
            // Sorted by date text, then order id, then line id, all ordinal. Because yyyy-MM-dd
            // text sorts in calendar order, rows of one order on one date become adjacent, which
            // the merge blocks rely on.
            _scheduleView = matched.OrderBy(r => r.ScheduleDate, StringComparer.Ordinal)
                .ThenBy(r => r.ProductionOrderId, StringComparer.Ordinal)
                .ThenBy(r => r.PlanLineId, StringComparer.Ordinal)
                .ToList();
            // Keeps the page index inside the new page count; an empty view leaves it at 0.
            if (_viewPageIndex >= PageCount())
            {
                _viewPageIndex = Math.Max(0, PageCount() - 1);
            }
            Log(string.Format("本地筛选：{0} ~ {1}{2}，命中 {3} 条（已加载 {4} / 共 {5} 条）",
                from.ToString("yyyy-MM-dd"),
                to.ToString("yyyy-MM-dd"),
                ScheduleFilterDesc(customer, project),
                _scheduleView.Count,
                _scheduleAll.Count,
                _imsTotal));
            RenderSchedulePage();
        }

        private int PageCount()
        {
            // Ceiling division: 23 rows at page size 10 give 3 pages, 20 rows give 2, and 0 rows
            // give 0.
            var pageSize = Math.Max(1, _settings.PageSize);
            return _scheduleView.Count == 0 ? 0 : (_scheduleView.Count + pageSize - 1) / pageSize;
        }

        // ---- 「上一页」只在本地显示内存中已加载的数据；不会触发 IMS ----
        private void btnPrevSchedulePage_Click(object sender, EventArgs e)
        {
            // Purely local; never calls IMS.
            if (_viewPageIndex > 0)
            {
                _viewPageIndex--;
                RenderSchedulePage();
            }
        }

        // ---- 「下一页」：本地还有匹配数据时只显示下一页，否则从 IMS 拉下一页 ----
        private void btnNextSchedulePage_Click(object sender, EventArgs e)
        {
            // Moves locally while another local page exists. At the last local page it asks IMS
            // for more only if the last response said more exists.
            if (_viewPageIndex + 1 < PageCount())
            {
                _viewPageIndex++;
                RenderSchedulePage();
                return;
            }
            if (!_imsHasNext)
            {
                // The box appears only when both the local view and IMS are exhausted;
                // RenderSchedulePage normally disables the button in that state.
                MessageBox.Show(this, "已经是最后一页，IMS 没有更多排产明细。", "没有更多数据", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            FetchNextSchedulePage();
        }

        // 从 IMS 拉取下一页，直到拉到符合当前筛选的数据或没有下一页为止。
        // 一次最多连续拉取 20 页，避免筛选条件过窄时一次拉取过多数据。
        private void FetchNextSchedulePage()
        {
            // Fetches further snapshot pages on a worker. Filter values, page number, snapshot id
            // and page size are captured on the UI thread first, so the loop uses one consistent
            // set even if the user changes controls meanwhile.
            var client = EnsureClient(false);
            if (client == null)
            {
                return;
            }
            var from = _dtpFrom.Value.Date;
            var to = _dtpTo.Value.Date;
            var customer = CurrentScheduleCustomerFilter();
            var project = CurrentScheduleProjectFilter();
            // Uses the next page number IMS reported, or the current page plus one when none was
            // reported.
            var pageNo = _imsNextPageNo > 0 ? _imsNextPageNo : (_imsPageNo + 1);
            var snapshotId = _snapshotId;
            var pageSize = (_snapshotPageSize > 0) ? _snapshotPageSize : _settings.PageSize;
            // Written by the worker and read by the completion callback, which runs after the busy
            // flag is released and so can start a new sync.
            var needResync = false;
            RunBusy("正在获取下一页排产明细……", () =>
            {
                var appended = new List<ScheduleRecord>();
                string errorMessage = null;
                const int maxPages = 20;
                // Keeps requesting pages until one has a record matching the captured filter, with
                // at most 20 requests per click.
                for (int attempt = 0; attempt < maxPages; attempt++)
                {
                    var result = client.QuerySchedulePage(pageNo, snapshotId, pageSize);
                    if (!result.Success)
                    {
                        errorMessage = result.Message;
                        // Only the error code SNAPSHOT_EXPIRED triggers a resync. Any other
                        // failure is shown as an error after the pages that already succeeded are
                        // appended.
                        needResync = result.ErrorCode == "SNAPSHOT_EXPIRED";
                        var failedPage = pageNo;
                        Ui(() => Log("获取第 " + failedPage + " 页失败：" + result));
                        break;
                    }
                    var page = result.Data;
                    if (page == null)
                    {
                        errorMessage = "响应缺少 result 数据对象";
                        break;
                    }
                    appended.AddRange(page.RecordsOrEmpty);
                    // Matching uses the captured filter values, so the stop decision agrees with
                    // what ApplyFilter will show as long as the controls are unchanged.
                    var matched = page.RecordsOrEmpty.Count(r => IsScheduleMatch(r, from, to, customer, project));
                    // The IMS position fields are updated after each page through a posted action
                    // holding that page's values, so they end at the last page fetched.
                    Ui(() =>
                    {
                        _imsPageNo = page.PageNo;
                        _imsNextPageNo = page.NextPageNo ?? 0;
                        _imsHasNext = page.HasNext;
                        _imsTotal = page.Total;
                        Log("已加载第 " + page.PageNo + " 页：" + page.RecordsOrEmpty.Count + " 条，其中符合筛选 " + matched + " 条，IMS 共 " + page.Total + " 条");
                    });
                    // The loop stops on a page with matches or when IMS reports no next page.
                    if (matched > 0 || !page.HasNext)
                    {
                        break;
                    }
                    if (page.NextPageNo == null)
                    {
                        break;
                    }
                    // A next page number that does not move forward also stops the loop, so a
                    // response that repeats its own page number cannot cause that page to be
                    // requested again.
                    if (page.NextPageNo.Value <= page.PageNo)
                    {
                        break;
                    }
                    pageNo = page.NextPageNo.Value;
                }
                Ui(() =>
                {
                    // All fetched records are appended at once on the UI thread, then the combos
                    // are refreshed and the view refiltered.
                    if (appended.Count > 0)
                    {
                        _scheduleAll.AddRange(appended);
                        RefreshScheduleFilterItems();
                        var before = _scheduleView.Count;
                        ApplyFilter();
                        // When the view grew, the display jumps to its last page; with no new
                        // matches the current page stays.
                        if (_scheduleView.Count > before)
                        {
                            _viewPageIndex = PageCount() - 1;
                        }
                        RenderSchedulePage();
                    }
                    // The expiry case skips this box because the completion callback handles it.
                    if (errorMessage != null && !needResync)
                    {
                        MessageBox.Show(this, "获取下一页失败：" + errorMessage, "获取失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }, () =>
            {
                // Runs on the UI thread after the busy flag has been released, which is what lets
                // SyncFirstPage start its own RunBusy.
                if (needResync)
                {
                    MessageBox.Show(this, "IMS 快照已过期（超过有效期），需要重新从第 1 页同步。", "快照过期", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SyncFirstPage();
                }
            });
        }

        // ---- 渲染本地筛选结果的当前页 ----
        private void RenderSchedulePage()
        {
            // The page index is clamped first. The grid is then cleared and refilled under
            // _renderingSchedule, merged text is collapsed and block ends are recorded, and
            // finally buttons, labels and the current row are brought up to date.
            var total = _scheduleView.Count;
            var pageSize = Math.Max(1, _settings.PageSize);
            var pageCount = total == 0 ? 0 : (total + pageSize - 1) / pageSize;
            if (pageCount == 0)
            {
                _viewPageIndex = 0;
            }
            else if (_viewPageIndex >= pageCount)
            {
                _viewPageIndex = pageCount - 1;
            }
            var from = _viewPageIndex * pageSize;
            var pageRecords = _scheduleView.Skip(from).Take(pageSize).ToList();

            // While this is set, cell events ignore the churn of clearing and adding rows.
            _renderingSchedule = true;
            _gridSchedule.Rows.Clear();
            _mergeEndRows.Clear();
            for (int i = 0; i < pageRecords.Count; i++)
            {
                var record = pageRecords[i];
                var rowIndex = _gridSchedule.Rows.Add();
                var row = _gridSchedule.Rows[rowIndex];
                row.Tag = record;
                var added = _addedKeys.Contains(record.Key);
                // Added records are never shown ticked, whatever _scheduleChecked holds.
                row.Cells[_colCheck.Index].Value = !added && IsChecked(record.Key);
                row.Cells[_colDate.Index].Value = record.ScheduleDate;                                     // 排产日期
                row.Cells[_colCustomer.Index].Value = record.CustomerName;                                  // 客户
                row.Cells[_colProject.Index].Value = record.ProjectName;                                    // 项目
                row.Cells[_colItem.Index].Value = record.ItemName;                                          // 物料名称
                row.Cells[_colSpec.Index].Value = SpecText(record);                                         // 规格
                // A missing remaining quantity shows as unknown; such records cannot be added as
                // tasks.
                row.Cells[_colQty.Index].Value = record.RemainingQty.HasValue ? record.RemainingQty.Value.ToString() : "未知"; // 数量
                row.Cells[_colCenterReinforce.Index].Value = CountText(record.CenterReinforcementQty, "未知"); // 补强数量
                row.Cells[_colBorderReinforce.Index].Value = CountText(record.BorderReinforcementQty, "未知"); // 边框补强
                row.Cells[_colDensity.Index].Value = DensityText(record.RockWoolDensity);                   // 容重比
                row.Cells[_colPipe.Index].Value = record.PipeCount.HasValue ? record.PipeCount.Value.ToString() : "0"; // 穿管数
                row.Cells[_colGroove.Index].Value = FlagText(record.HasMaleGroove, "有", "无");             // 公槽
                row.Cells[_colBottomMg.Index].Value = MagnesiumText(record.BottomGlassMagnesium);           // 底玻镁
                row.Cells[_colTopMg.Index].Value = MagnesiumText(record.TopGlassMagnesium);                 // 面玻镁
                row.Cells[_colRequirement.Index].Value = record.ProjectRequirement;                         // 项目要求
                row.Cells[_colPlanDescription.Index].Value = record.PlanDescription;                        // 料单说明
                row.Cells[_colAdded.Index].Value = added ? "已加入生产" : string.Empty;                      // 任务状态
                if (added)
                {
                    // Grey marks already-added rows, whose check cell is locked. Yellow marks rows
                    // with missing production fields, which can still be added.
                    row.Cells[_colCheck.Index].ReadOnly = true;
                    row.DefaultCellStyle.BackColor = Color.Gainsboro;
                }
                else if (record.MissingProductionFields.Count > 0)
                {
                    // 生产必需字段缺失（IMS 未提供）：界面做视觉提示。
                    row.DefaultCellStyle.BackColor = Color.LightYellow;
                }
            }
            // Mono 加行时会让首行勾选框进入编辑；取消它，免得换当前行时把编辑前的旧值写回。
            _gridSchedule.CancelEdit();
            CollapseMergedCellValues(pageRecords);
            BuildMergeBlocks(pageRecords);
            _renderingSchedule = false;

            // Next stays enabled at the last local page while IMS reports more data, because the
            // click then fetches it.
            _btnPrev.Enabled = _viewPageIndex > 0;
            _btnNext.Enabled = (_viewPageIndex + 1 < pageCount) || _imsHasNext;
            _lblPageInfo.Text = pageCount == 0
                ? "第 0 / 0 页（当前筛选无数据）"
                : string.Format("第 {0} / {1} 页，本页 {2} 条，筛选命中 {3} 条，已加载 {4} / 共 {5} 条",
                    _viewPageIndex + 1, pageCount, pageRecords.Count, _scheduleView.Count, _scheduleAll.Count, _imsTotal);
            _lblSelected.Text = "已勾选：" + CheckedCount() + " 条";
            _lblSnapshot.Text = string.IsNullOrEmpty(_snapshotId)
                ? "尚未同步。点「同步排产明细」从 IMS 读取第 1 页数据。"
                : string.Format("快照 {0}　生成 {1}　失效 {2}　日期范围 {3} ~ {4}　IMS 共 {5} 条；已加载 {6} 条",
                    _snapshotId, _snapshotTime, _snapshotExpiresAt, _snapshotBeginDate, _snapshotEndDate, _imsTotal, _scheduleAll.Count);
            // This is the last step, so the remembered row is looked up among the final rows.
            RestoreScheduleSelection();
        }

        // 同一生产单的合并区块里，合并列只在首行保留文本，其余行置空。
        private void CollapseMergedCellValues(List<ScheduleRecord> pageRecords)
        {
            // Walks the page once, closing a block when the next record belongs to another order
            // or the page ends; single-row blocks are left as they are. Orders A, A, B, A on a
            // page give blocks of rows 0 to 1, row 2 and row 3, and only the first is collapsed.
            int blockStart = 0;
            for (int i = 1; i <= pageRecords.Count; i++)
            {
                if (i == pageRecords.Count || !SameProductionOrder(pageRecords[i - 1], pageRecords[i]))
                {
                    int blockEnd = i - 1;
                    if (blockEnd > blockStart)
                    {
                        CollapseColumnText(blockStart, blockEnd, _colCustomer.Index);
                        CollapseColumnText(blockStart, blockEnd, _colProject.Index);
                        CollapseColumnText(blockStart, blockEnd, _colRequirement.Index);
                        CollapseColumnText(blockStart, blockEnd, _colPlanDescription.Index);
                    }
                    blockStart = i;
                }
            }
        }

        // 一个合并区块内，首行显示区块里第一个非空值；其余行置为空。
        private void CollapseColumnText(int blockStart, int blockEnd, int columnIndex)
        {
            // Within a block, the first row gets the first non-empty value found in that column
            // and every other row is blanked. Values empty, X, Y leave X in the first row and
            // empty text below; an all-empty block stays empty.
            var first = string.Empty;
            for (int r = blockStart; r <= blockEnd; r++)
            {
                var cellText = _gridSchedule.Rows[r].Cells[columnIndex].Value as string;
                if (!string.IsNullOrEmpty(cellText))
                {
                    first = cellText;
                    break;
                }
            }
            _gridSchedule.Rows[blockStart].Cells[columnIndex].Value = first;
            for (int r = blockStart + 1; r <= blockEnd; r++)
            {
                _gridSchedule.Rows[r].Cells[columnIndex].Value = string.Empty;
            }
        }

        // 记录每个合并区块内各行对应的区块末行号，供绘制时使用。
        private void BuildMergeBlocks(List<ScheduleRecord> pageRecords)
        {
            // Uses the same block walk as CollapseMergedCellValues. Every row of a multi-row block
            // maps to that block's last row; single rows get no entry, so the painter draws their
            // lines normally. RenderSchedulePage clears the map before this runs.
            int blockStart = 0;
            for (int i = 1; i <= pageRecords.Count; i++)
            {
                if (i == pageRecords.Count || !SameProductionOrder(pageRecords[i - 1], pageRecords[i]))
                {
                    int blockEnd = i - 1;
                    if (blockEnd > blockStart)
                    {
                        for (int r = blockStart; r <= blockEnd; r++)
                        {
                            _mergeEndRows[r] = blockEnd;
                        }
                    }
                    blockStart = i;
                }
            }
        }

        private static bool SameProductionOrder(ScheduleRecord previous, ScheduleRecord current)
        {
            // Two rows belong together only when both exist and share the same non-empty order id,
            // compared ordinally; rows with an empty order id never merge.
            return previous != null && current != null && !string.IsNullOrEmpty(previous.ProductionOrderId)
                && string.Equals(previous.ProductionOrderId, current.ProductionOrderId, StringComparison.Ordinal);
        }

        // ---- 排产明细页控件 ----
        private DateTimePicker _dtpFrom;
        private DateTimePicker _dtpTo;
        private ComboBox _cmbCustomerFilter;
        private ComboBox _cmbProjectFilter;
        private Button _btnSync;
        private Button _btnFilter;
        private Button _btnResetFilter;
        private Button _btnAddTasks;
        private Button _btnSelectPage;
        private Button _btnClearSelect;
        private Button _btnPrev;
        private Button _btnNext;
        private Label _lblSnapshot;
        private Label _lblPageInfo;
        private Label _lblSelected;
        private DataGridView _gridSchedule;
        private DataGridViewCheckBoxColumn _colCheck;
        private DataGridViewTextBoxColumn _colDate;
        private DataGridViewTextBoxColumn _colCustomer;
        private DataGridViewTextBoxColumn _colProject;
        private DataGridViewTextBoxColumn _colItem;
        private DataGridViewTextBoxColumn _colSpec;
        private DataGridViewTextBoxColumn _colCenterReinforce;
        private DataGridViewTextBoxColumn _colBorderReinforce;
        private DataGridViewTextBoxColumn _colDensity;
        private DataGridViewTextBoxColumn _colPipe;
        private DataGridViewTextBoxColumn _colGroove;
        private DataGridViewTextBoxColumn _colBottomMg;
        private DataGridViewTextBoxColumn _colTopMg;
        private DataGridViewTextBoxColumn _colRequirement;
        private DataGridViewTextBoxColumn _colPlanDescription;
        private DataGridViewTextBoxColumn _colQty;
        private DataGridViewTextBoxColumn _colAdded;

        // 合并区块：行号 → 区块末行号。
        private readonly Dictionary<int, int> _mergeEndRows = new Dictionary<int, int>();
        // 渲染期间屏蔽单元格事件。
        private bool _renderingSchedule;
        // 下拉筛选「全部」选项的文本。
        private const string ScheduleFilterAllText = "全部";
        // 重建下拉选项期间不触发筛选。
        private bool _filterRebuilding;
        // 反射得到的 ScheduleRecord 带 JsonProperty 字段的元数据，用来给「字段值弹窗」排一个稳定的顺序。
        private static List<ScheduleFieldMeta> _scheduleFields;

        /// <summary>
        /// Tick state per record key, kept apart from the grid so ticks persist across pages,
        /// filters and renders. It is cleared by the clear-selection button and by each new
        /// snapshot.
        /// </summary>
        private readonly Dictionary<string, bool> _scheduleChecked = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly List<ScheduleRecord> _scheduleAll = new List<ScheduleRecord>();        // 已加载的全部排产明细（翻页追加）
        private List<ScheduleRecord> _scheduleView = new List<ScheduleRecord>();                // 经本地筛选后，可直接展示的行
        private HashSet<string> _addedKeys = new HashSet<string>(StringComparer.Ordinal);       // 已加入「生产任务」的生产单/明细键
        private string _selectedScheduleKey;                    // 当前行键，渲染后恢复它的位置
        /// <summary>
        /// Zero-based page into _scheduleView; ApplyFilter, RenderSchedulePage and the paging
        /// buttons keep it within range.
        /// </summary>
        private int _viewPageIndex;

        // IMS 快照元数据：
        // _snapshotId 保证「同步」后取「下一页」时锚定同一快照，不会被现场数据变化打断。
        // _imsPageNo / _imsNextPageNo / _imsHasNext / _snapshotPageSize 只代表 IMS 已经拉到的位置。
        // 「上一页 / 下一页」一律操作 _scheduleView 的本地筛选结果，不会把 IMS 快照页号直接用于本地分页。
        private string _snapshotId;
        private string _snapshotTime;
        private string _snapshotExpiresAt;
        private string _snapshotBeginDate;
        private string _snapshotEndDate;
        private int _imsPageNo;
        private int _imsNextPageNo;
        private int _snapshotPageSize;
        private bool _imsHasNext;
        private int _imsTotal;
        #endregion
    }
}
