/*
 * Every test wraps its body in Driver.Run. It then seeds tasks with AddTask or raw SQL, opens the
 * form with Start and loads IMS lines with Sync. It acts through Click, Tick, Check or Invoke.
 * Assertions read labels, grid columns, the log pane and captured message boxes, plus imstask rows
 * and the stub's plan lines. Message boxes get Yes unless a test replaces Answer, and the
 * program's own dialogs go to OnDialog, which closes them by default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Com.Welrivex.Ims.MainForm.Tests
{
    // 每个功能一个测试：按 Program.cs 组装的方式驱动 MainForm，结果从用户看得到的地方读取。
    public class JobTests
    {
        /// <summary>
        /// The program starts through its entry point twice. The first launch is inspected while
        /// open: its title carries the assembly version, and its status line shows the poll,
        /// auto-report and cleanup settings from the config. The second launch runs while another
        /// thread owns the single-instance mutex, and it must return with only the warning box.
        /// </summary>
        [Fact]
        public void Start_OpensMainWindowOnceAndChecksDatabase()
        {
            Driver.Run(d =>
            {
                string title = null, tabs = null, status = null, log = null;
                d.RunProgram(form =>
                {
                    title = form.Text;
                    tabs = string.Join("/", Driver.Get<TabControl>(form, "tabs").TabPages.Cast<TabPage>().Select(page => page.Text));
                    status = Driver.Get<ToolStripStatusLabel>(form, "lblTimer").Text;
                    log = Driver.Get<TextBox>(form, "txtLog").Text;
                    form.Close();
                });
                Assert.Equal("协多利净化板生产管理系统V" + typeof(MainForm).Assembly.GetName().Version, title);
                Assert.Equal("排产明细/生产计划/配置", tabs);
                Assert.Equal("定时判定：每 3600 秒，自动回传已开启；任务清理：每 24 小时，保留 30 天", status);
                Assert.Contains("生产任务管理系统已启动", log);
                Assert.Contains("运行模式：Test，数据库连接：Test", log);
                Assert.Contains("数据库连接正常（Test）", log);

                // 已有实例持有互斥量时，再启动只提示、不开窗。
                var held = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                // held is set only once the other thread owns the mutex, so the launch below
                // always finds it taken; release afterwards lets that thread dispose the mutex
                // before Join.
                var holder = new Thread(() =>
                {
                    using (new Mutex(true, "Com.Welrivex.Ims.MainForm.exe"))
                    {
                        held.Set();
                        release.Wait();
                    }
                });
                holder.Start();
                held.Wait();
                var opened = false;
                d.RunProgram(form =>
                {
                    opened = true;
                    form.Close();
                });
                release.Set();
                holder.Join();
                // opened stays false because Main returns before any form reaches the state
                // RunProgram's timer waits for.
                Assert.False(opened);
                Assert.Contains("系统提示：生产任务管理系统已经在运行，请不要重复启动。", d.Dialogs);
            });
        }

        /// <summary>
        /// PL202612140201 is seeded as an existing task before the sync, so row 3 is expected grey
        /// and marked 已加入生产. Row 2 holds PL202612140103, the line that the field-popup and
        /// add-tasks tests show with missing fields, and it is expected light yellow. The date
        /// pickers take the span of the new snapshot.
        /// </summary>
        [Fact]
        public void Sync_ShowsFirstPageOfNewSnapshot()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140201");
                d.Start();
                d.Sync();
                Assert.StartsWith("快照 SS", d.Field<Label>("_lblSnapshot").Text);
                Assert.Equal(new DateTime(2026, 12, 14), d.Field<DateTimePicker>("_dtpFrom").Value.Date);
                Assert.Equal(new DateTime(2026, 12, 18), d.Field<DateTimePicker>("_dtpTo").Value.Date);
                // The combo items are sorted ordinally before comparing, so only which customers
                // appear is checked, not their order.
                Assert.Equal(new[] { "上海康宁食品", "全部", "华东医药集团", "苏州晶芯微电子" }, d.Field<ComboBox>("_cmbCustomerFilter").Items.Cast<string>().OrderBy(s => s, StringComparer.Ordinal));
                Assert.Equal(5, d.Field<ComboBox>("_cmbProjectFilter").Items.Count);
                Assert.Equal(new[] { "华东医药集团", "", "", "苏州晶芯微电子", "", "华东医药集团", "", "上海康宁食品" }, d.Column("_gridSchedule", "colCustomer"));
                var rows = d.Grid("_gridSchedule").Rows;
                Assert.Equal(Color.LightYellow, rows[2].DefaultCellStyle.BackColor);
                Assert.Equal(Color.Gainsboro, rows[3].DefaultCellStyle.BackColor);
                Assert.Equal("已加入生产", rows[3].Cells["colAdded"].Value);
                Assert.Contains("排产明细同步成功", d.Log);
            });
        }

        /// <summary>
        /// The loaded lines give 16 filter hits shown 8 to a page, so paging moves between page 1
        /// and page 2 of 2. Narrowing the dates to two days leaves 8 rows. The customer and project
        /// combos filter again as soon as their selection changes, without the Filter button, so
        /// only Idle follows them. Reset returns the project combo to 全部 and the 16 hits come back.
        /// </summary>
        [Fact]
        public void Filter_PagesLoadedRowsByDateCustomerAndProject()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                d.Click("btnNextSchedulePage_Click");
                Assert.StartsWith("第 2 / 2 页，本页 8 条", d.Field<Label>("_lblPageInfo").Text);
                d.Click("btnPrevSchedulePage_Click");
                Assert.StartsWith("第 1 / 2 页，本页 8 条，筛选命中 16 条", d.Field<Label>("_lblPageInfo").Text);

                d.Field<DateTimePicker>("_dtpFrom").Value = new DateTime(2026, 12, 15);
                d.Field<DateTimePicker>("_dtpTo").Value = new DateTime(2026, 12, 16);
                d.Click("btnFilterSchedule_Click");
                Assert.Equal(8, d.Grid("_gridSchedule").Rows.Count);
                d.Field<ComboBox>("_cmbCustomerFilter").SelectedItem = "苏州晶芯微电子";
                d.Idle();
                Assert.Equal(new[] { "2026-12-16", "2026-12-16", "2026-12-16" }, d.Column("_gridSchedule", "colDate"));
                d.Field<ComboBox>("_cmbCustomerFilter").SelectedItem = "全部";
                d.Field<ComboBox>("_cmbProjectFilter").SelectedItem = "质检楼洁净室";
                d.Idle();
                Assert.Equal(new[] { "2026-12-15", "2026-12-15" }, d.Column("_gridSchedule", "colDate"));

                d.Click("btnResetScheduleFilter_Click");
                Assert.Equal("全部", d.Field<ComboBox>("_cmbProjectFilter").SelectedItem);
                Assert.StartsWith("第 1 / 2 页，本页 8 条，筛选命中 16 条", d.Field<Label>("_lblPageInfo").Text);
            });
        }

        /// <summary>
        /// With the start date moved to the end of the span, nothing loaded matches and the grid is
        /// empty. Next then keeps fetching IMS pages until one yields matches: page 2 has 8 lines
        /// and none match, and page 3 has 4 lines that all match and are shown. Next ends disabled.
        /// </summary>
        [Fact]
        public void NextPage_FetchesFromImsUntilAPageMatches()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                d.Field<DateTimePicker>("_dtpFrom").Value = new DateTime(2026, 12, 18);
                d.Click("btnFilterSchedule_Click");
                Assert.Equal(0, d.Grid("_gridSchedule").Rows.Count);
                d.Click("btnNextSchedulePage_Click");
                Assert.Contains("已加载第 2 页：8 条，其中符合筛选 0 条", d.Log);
                Assert.Contains("已加载第 3 页：4 条，其中符合筛选 4 条", d.Log);
                Assert.Equal(new[] { "2026-12-18", "2026-12-18", "2026-12-18", "2026-12-18" }, d.Column("_gridSchedule", "colDate"));
                Assert.False(d.Field<Button>("_btnNext").Enabled);
            });
        }

        /// <summary>
        /// Ticks count over every loaded line, not only the rows shown. Two rows are ticked before
        /// filtering, and after Select Page ticks the filtered page the label reads 5. Row 1 is
        /// still ticked once the filter is reset, and Clear then drops every tick.
        /// </summary>
        [Fact]
        public void Tick_CountsTicksOverAllLoadedLines()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                d.Check(0);
                d.Check(1);
                Assert.Equal("已勾选：2 条", d.Field<Label>("_lblSelected").Text);
                d.Field<DateTimePicker>("_dtpFrom").Value = new DateTime(2026, 12, 15);
                d.Click("btnFilterSchedule_Click");
                d.Click("btnSelectPage_Click");
                Assert.Equal("已勾选：5 条", d.Field<Label>("_lblSelected").Text);
                d.Click("btnResetScheduleFilter_Click");
                Assert.Equal(true, d.Grid("_gridSchedule").Rows[1].Cells["colCheck"].Value);
                d.Click("btnClearSelect_Click");
                Assert.Equal("已勾选：0 条", d.Field<Label>("_lblSelected").Text);
            });
        }

        /// <summary>
        /// Four rows are ticked and PL202612140102 is seeded as already added. PL202612140202
        /// raises the unknown-remaining prompt and, though answered Yes, is not written, so 3 lines
        /// count: 1 added earlier and 2 new. PL202612140103 is written with plan quantity 20 even
        /// though the log lists its missing fields. Row 0 then shows 已加入生产 and its tick box turns
        /// read-only.
        /// </summary>
        [Fact]
        public void AddTasks_WritesTickedLinesAsTasks()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                foreach (var row in new[] { 0, 1, 2, 4 })
                {
                    d.Check(row);
                }
                d.AddTask("PL202612140102");
                d.Click("btnAddTasks_Click");
                Assert.Contains(d.Dialogs, text => text.StartsWith("剩余数量未知：") && text.Contains("PL202612140202"));
                Assert.Contains("加入生产任务：已加入生产任务：新增 2 条，另有 1 条之前已经加入过。生产系统会主动拉取这些任务。", d.Dialogs);
                Assert.Contains("PO2026121401 / PL202612140103：缺 长度、居中补强支数、是否有公槽", d.Log);
                Assert.Contains("加入生产任务：勾选 3 条，新增 2 条，之前已加入 1 条，写入失败 0 条", d.Log);
                Assert.Equal(20, Driver.TaskOf("PL202612140103").PlanQty);
                Assert.Null(Driver.TaskOf("PL202612140202"));
                var row0 = d.Grid("_gridSchedule").Rows[0];
                Assert.Equal("已加入生产", row0.Cells["colAdded"].Value);
                Assert.True(row0.Cells["colCheck"].ReadOnly);
            });
        }

        /// <summary>
        /// Double-clicking column 1 of row 2 (PL202612140103) opens a popup whose grid has one row
        /// per JSON field, 33 in all. Each row holds key, label and value, and a JSON null shows as
        /// the text null, as in the length row at index 16. OnDialog copies the rows before closing
        /// the popup; Until waits for that timer-driven handoff.
        /// </summary>
        [Fact]
        public void FieldPopup_ShowsEveryJsonFieldOfTheLine()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                List<object[]> fields = null;
                d.OnDialog = form =>
                {
                    fields = form.Controls[0].Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                        .Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray()).ToList();
                    form.Close();
                };
                d.Invoke("gridSchedule_CellDoubleClick", null, new DataGridViewCellEventArgs(1, 2));
                d.Until(() => fields != null);
                Assert.Equal(33, fields.Count);
                Assert.Equal(new object[] { "planLineId", "料单明细ID", "PL202612140103" }, fields[0]);
                Assert.Equal(new object[] { "length", "长度(mm)", "null" }, fields[16]);
            });
        }

        /// <summary>
        /// Four tasks cover the states: not started, 15 done but unreported, reported, and flagged
        /// as a failed submit. The plan tab opens on the not-reported filter, which lists 3 tasks
        /// and counts each state. Its rows are expected tinted none, light yellow and misty rose.
        /// Filter index 2 leaves only the reported task in honeydew, and index 0 shows all 4.
        /// </summary>
        [Fact]
        public void Plan_ListsTasksByReportState()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101");
                d.AddTask("PL202612140102", 15);
                d.AddTask("PL202612140201", 15, 1);
                d.AddTask("PL202612150301");
                Driver.Exec("update imstask set SubmitFailState = 1 where PlanLineId = @p0", "PL202612150301");
                d.Start();
                var tabs = d.Field<TabControl>("tabs");
                tabs.SelectedTab = tabs.TabPages[1];
                d.Idle();
                Assert.Equal(3, d.Grid("_gridPlan").Rows.Count);
                Assert.Equal("筛选「未回传」：共 3 条任务：未开工 1 条，生产中 0 条，待回传 1 条，已回传 0 条，提交失败 1 条（全部任务 4 条）", d.Field<Label>("_lblPlanInfo").Text);
                Assert.Equal(new[] { Color.Empty, Color.LightYellow, Color.MistyRose }, d.Grid("_gridPlan").Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.BackColor));
                d.Field<ComboBox>("_cmbPlanSubmitState").SelectedIndex = 2;
                Assert.Equal(new[] { "已回传" }, d.Column("_gridPlan", "pcolSubmitState"));
                Assert.Equal(Color.Honeydew, d.Grid("_gridPlan").Rows[0].DefaultCellStyle.BackColor);
                d.Field<ComboBox>("_cmbPlanSubmitState").SelectedIndex = 0;
                Assert.Equal(4, d.Grid("_gridPlan").Rows.Count);
            });
        }

        /// <summary>
        /// With 6 of the plan's 10 done, Submit reports a partial completion of 6 pieces, and the
        /// stub then holds 10 − 6 = 4 remaining. The wait on SubmitState covers a report that
        /// finishes after the click returns. Once reported, the task leaves the default
        /// not-reported list, so the grid ends empty.
        /// </summary>
        [Fact]
        public void ManualSubmit_ReportsCompletedQuantityToIms()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101");
                Driver.Exec("update imstask set CompletedQty = 6, CompletedTime = @p0", "2026-12-15 10:20:00");
                d.Start();
                d.SelectPlan("PL202612140101");
                d.Click("btnPlanSubmit_Click");
                d.Until(() => Driver.TaskOf("PL202612140101").SubmitState == 1);
                d.Idle();
                Assert.Contains(d.Dialogs, text => text.StartsWith("部分完成回传：") && text.Contains("本次回传数量：6 片"));
                Assert.Equal(4, (int)d.Line("PL202612140101")["remainingQty"]);
                Assert.NotEqual(string.Empty, Driver.TaskOf("PL202612140101").SubmitTime);
                Assert.Contains("手动回传 IMS：PO2026121401 / PL202612140101，数量 6 → 成功", d.Log);
                Assert.Equal(0, d.Grid("_gridPlan").Rows.Count);
            });
        }

        /// <summary>
        /// A completed quantity of 12 exceeds the plan of 10, so saving asks a second time; the
        /// default Yes lets it through and imstask holds 12. OnDialog queues the edit with
        /// BeginInvoke so it runs on the dialog's message loop after the timer tick has returned.
        /// It then calls the dialog's private btnOk_Click as the OK button would.
        /// </summary>
        [Fact]
        public void EditCompletedQty_SavesAfterSecondConfirmationAbovePlan()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101");
                d.Start();
                d.SelectPlan("PL202612140101");
                d.OnDialog = form => form.BeginInvoke(new Action(() =>
                {
                    Driver.Get<NumericUpDown>(form, "_numQty").Value = 12;
                    form.GetType().GetMethod("btnOk_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                }));
                d.Click("btnPlanEdit_Click");
                d.Idle();
                Assert.Contains(d.Dialogs, text => text.StartsWith("超过计划数量：完成数量 12 超过计划数量 10"));
                Assert.Equal(12, Driver.TaskOf("PL202612140101").CompletedQty);
                Assert.Contains("已手工修改完成数量：PO2026121401 / PL202612140101，0 → 12（计划 10）", d.Log);
            });
        }

        /// <summary>
        /// The confirmation naming the task is answered Yes by default, so the task leaves both
        /// imstask and the plan grid.
        /// </summary>
        [Fact]
        public void DeleteTask_RemovesUnstartedTaskAfterConfirmation()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101");
                d.Start();
                d.SelectPlan("PL202612140101");
                d.Click("btnPlanDelete_Click");
                Assert.Contains(d.Dialogs, text => text.StartsWith("删除任务：确定删除任务 SC-2026121401 / PL202612140101 吗？"));
                Assert.Null(Driver.TaskOf("PL202612140101"));
                Assert.Equal(0, d.Grid("_gridPlan").Rows.Count);
            });
        }

        /// <summary>
        /// Completion is written after Start, so the poll callback sees the change rather than the
        /// startup load. With 10 of 10 done, the callback logs the update and reports on its own,
        /// setting SubmitState to 1 and the stub's remaining quantity to 0.
        /// </summary>
        [Fact]
        public void PollTimer_SubmitsTaskCompletedToPlan()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101");
                d.Start();
                Driver.Exec("update imstask set CompletedQty = 10, CompletedTime = @p0", "2026-12-15 11:00:00");
                d.Tick("OnPollTimer");
                Assert.Contains("生产系统完成数量更新：PO2026121401 / PL202612140101，10 / 10，完成时间 2026-12-15 11:00:00", d.Log);
                Assert.Contains("自动回传 IMS：PO2026121401 / PL202612140101，数量 10 → 成功", d.Log);
                Assert.Equal(1, Driver.TaskOf("PL202612140101").SubmitState);
                Assert.Equal(0, (int)d.Line("PL202612140101")["remainingQty"]);
            });
        }

        /// <summary>
        /// Both tasks are reported, but only PL202612140101 gets an UpdateTime 31 days back, past
        /// the 30-day retention, so it alone is deleted. No timer is ticked here; the test only
        /// waits after Start for the cleanup's log line.
        /// </summary>
        [Fact]
        public void CleanupTimer_DeletesSubmittedTasksPastRetention()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 10, 1);
                d.AddTask("PL202612140102", 15, 1);
                Driver.Exec("update imstask set UpdateTime = @p0 where PlanLineId = @p1", DateTime.Now.AddDays(-31), "PL202612140101");
                d.Start();
                d.Until(() => d.Log.Contains("已清理 imstask 中超过 30 天且已回传的任务 1 条"));
                Assert.Null(Driver.TaskOf("PL202612140101"));
                Assert.NotNull(Driver.TaskOf("PL202612140102"));
            });
        }

        /// <summary>
        /// Saving writes the edited values into the test's config file, which Driver.Run restores
        /// afterwards. The log masks the secret but gives its length, 10 characters here, and names
        /// the blank app ID as missing. The status line shows the new 60-second poll, so the timers
        /// were set up again.
        /// </summary>
        [Fact]
        public void SaveSettings_WritesConfigFileAndRestartsTimers()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Field<TextBox>("_txtSysUpdateUrl").Text = "http://127.0.0.1:5391/other.xml";
                d.Field<TextBox>("_txtAppSecret").Text = "new-secret";
                d.Field<TextBox>("_txtAppId").Text = string.Empty;
                d.Field<NumericUpDown>("_numPollSeconds").Value = 60;
                d.Click("btnSaveConfig_Click");
                var file = File.ReadAllText(Driver.ConfigFile);
                Assert.Contains("key=\"SysUpdateUrl\" value=\"http://127.0.0.1:5391/other.xml\"", file);
                Assert.Contains("key=\"ImsAppSecret\" value=\"new-secret\"", file);
                Assert.Contains("key=\"ImsPollSeconds\" value=\"60\"", file);
                Assert.Contains("ImsAppSecret                = ***(长度 10)", d.Log);
                Assert.Contains("注意：配置仍不完整 —— 应用 ID (ImsAppId) 未填写", d.Log);
                Assert.StartsWith("定时判定：每 60 秒", d.Field<ToolStripStatusLabel>("lblTimer").Text);
            });
        }

        /// <summary>
        /// Page size 20 and one update URL are saved. The later unsaved edits (page size 30 and two
        /// changed URLs) are dropped by Reload, so the token URL returns to its value in the
        /// original config. The run-mode and connection labels must be filled and placed on the
        /// page.
        /// </summary>
        [Fact]
        public void ReloadSettings_ShowsSavedValuesAgain()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Field<NumericUpDown>("_numPageSize").Value = 20;
                d.Field<TextBox>("_txtSysUpdateUrl").Text = "http://127.0.0.1:5391/saved.xml";
                d.Click("btnSaveConfig_Click");
                d.Field<NumericUpDown>("_numPageSize").Value = 30;
                d.Field<TextBox>("_txtSysUpdateUrl").Text = "http://127.0.0.1:1/changed.xml";
                d.Field<TextBox>("_txtTokenUrl").Text = "http://127.0.0.1:1/changed";
                d.Click("btnReloadConfig_Click");
                Assert.Equal(20, d.Field<NumericUpDown>("_numPageSize").Value);
                Assert.Equal("http://127.0.0.1:5391/saved.xml", d.Field<TextBox>("_txtSysUpdateUrl").Text);
                Assert.Equal("http://127.0.0.1:5391/api/token", d.Field<TextBox>("_txtTokenUrl").Text);
                Assert.Contains("已从 App.config 重新读取配置", d.Log);
                Assert.Equal("运行模式：Test，数据库连接标识：Test", d.Field<Label>("_lblRunMode").Text);
                Assert.StartsWith("数据库连接串：ConnectStringTest = 已配置；DataBaseTypeTest = 已配置", d.Field<Label>("_lblDbInfo").Text);
                Assert.NotNull(d.Field<Label>("_lblRunMode").Parent);
                Assert.NotNull(d.Field<Label>("_lblDbInfo").Parent);
            });
        }

        /// <summary>
        /// The first test uses the configured secret and succeeds. The second uses a wrong secret
        /// typed into the box but never saved, and it fails, so the button reads the page's current
        /// values.
        /// </summary>
        [Fact]
        public void TestToken_UsesUnsavedValuesOfThePage()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Click("btnTestToken_Click");
                d.Field<TextBox>("_txtAppSecret").Text = "wrong";
                d.Click("btnTestToken_Click");
                Assert.Equal(new[] { "测试认证授权：认证成功：授权码有效期 7200 秒", "测试认证授权：认证失败：应用 ID 或应用密钥错误" }, d.Dialogs);
            });
        }

        /// <summary>
        /// Cancel makes the offer do nothing, so nothing is downloaded and no reminder timer
        /// starts. The check runs on a background task and shows its box later, hence the waits on
        /// the dialog count. Pointing _settings at missing.xml makes the check fail, and the
        /// AutoUpdater stub shows that error only when ReportErrors is on.
        /// </summary>
        [Fact]
        public void Update_OffersNewerVersionOrShowsError()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Answer = caption => DialogResult.Cancel;
                d.Click("btnUpdate_Click");
                d.Until(() => d.Dialogs.Count == 1);
                Assert.StartsWith("升级更新：发现新版本 1.0.1.0（当前 1.0.0.0），是否现在下载并安装？", d.Dialogs[0]);
                d.Field<AppSettings>("_settings").SysUpdateUrl = "http://127.0.0.1:5391/missing.xml";
                d.Click("btnUpdate_Click");
                d.Until(() => d.Dialogs.Count == 2);
                Assert.StartsWith("升级更新：检查更新失败：", d.Dialogs[1]);
            });
        }

        /// <summary>
        /// Startup always writes to the log, so it is non-empty before Clear empties it.
        /// </summary>
        [Fact]
        public void ClearLog_EmptiesLogPane()
        {
            Driver.Run(d =>
            {
                d.Start();
                Assert.NotEmpty(d.Log);
                d.Click("btnClearLog_Click");
                Assert.Equal(string.Empty, d.Log);
            });
        }
    }
}
