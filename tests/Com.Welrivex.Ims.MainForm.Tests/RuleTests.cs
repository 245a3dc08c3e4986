/*
 * Checks the rules of the task table, the schedule view, the IMS client and settings, the submit
 * flow and startup by driving the main form and the repository. Each test body runs inside
 * Driver.Run, which hands it a driver d. The tests use d to seed tasks, start the form, click
 * handlers by name, tick timers and read private fields, the log, the dialog texts and the
 * counters on d.Stub. Assertions compare exact message texts and table contents, so a wording
 * change in the form breaks them. Only the ScheduleRecord test builds its object directly, without
 * the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Com.Welrivex.Ims.model;
using Xunit;

namespace Com.Welrivex.Ims.MainForm.Tests
{
    // 生产任务表的规则：键去重、已回传不可改、按回传后的天数清理。
    public class TaskRepoRules
    {
        /// <summary>
        /// Adding the same plan line twice returns two different ids, yet the table keeps only the
        /// first row. The key set holds one key, which joins "PO2026121401" and the plan line with
        /// a slash. A duplicate is dropped by key, and its returned id matches no stored row.
        /// </summary>
        [Fact]
        public void AddRange_SkipsKeysAlreadyInTable()
        {
            Driver.Run(d =>
            {
                var first = d.AddTask("PL202612140101");
                var again = d.AddTask("PL202612140101");
                Assert.NotEqual(first.Id, again.Id);
                Assert.Equal(new[] { first.Id }, new ImsTaskRepo().GetAll().Select(task => task.Id));
                Assert.Equal(new HashSet<string> { "PO2026121401/PL202612140101" }, new ImsTaskRepo().GetKeys());
            });
        }

        /// <summary>
        /// UpdateCompletedQty returns true only for an existing task that is not yet submitted. The
        /// third AddTask argument 1 marks the submitted task, and that task returns false. The
        /// unknown id -1 also returns false. The submitted task's completed quantity stays at 15.
        /// </summary>
        [Fact]
        public void UpdateCompletedQty_RefusesSubmittedOrMissingTask()
        {
            Driver.Run(d =>
            {
                var open = d.AddTask("PL202612140101");
                var submitted = d.AddTask("PL202612140102", 15, 1);
                var repo = new ImsTaskRepo();
                Assert.True(repo.UpdateCompletedQty(open.Id, 7));
                Assert.False(repo.UpdateCompletedQty(submitted.Id, 7));
                Assert.False(repo.UpdateCompletedQty(-1, 7));
                Assert.Equal(15, Driver.TaskOf("PL202612140102").CompletedQty);
            });
        }

        /// <summary>
        /// Two tasks are submitted and one is open. With a 7-day cutoff, only ...01 is both
        /// submitted and 8 days old, so exactly one row goes. ...02 is submitted but only 6 days
        /// old. ...03 is 8 days old but still open.
        /// </summary>
        [Fact]
        public void DeleteSubmittedBefore_DeletesOnlySubmittedTasksOlderThanDays()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 10, 1);
                d.AddTask("PL202612140102", 15, 1);
                d.AddTask("PL202612140103");
                // The order matters: the <> update backdates ...01 and ...03 first, and only then
                // does ...02 get its own newer time.
                Driver.Exec("update imstask set UpdateTime = @p0 where PlanLineId <> @p1", DateTime.Now.AddDays(-8), "PL202612140102");
                Driver.Exec("update imstask set UpdateTime = @p0 where PlanLineId = @p1", DateTime.Now.AddDays(-6), "PL202612140102");
                Assert.Equal(1, new ImsTaskRepo().DeleteSubmittedBefore(7));
                Assert.Equal(new[] { "PL202612140102", "PL202612140103" }, new ImsTaskRepo().GetAll().Select(task => task.PlanLineId));
            });
        }
    }

    // 排产明细的规则：缺失字段、同步失败、快照过期、缺字段确认。
    public class ScheduleRules
    {
        /// <summary>
        /// Missing fields are reported by display name in a fixed order. In the first record,
        /// Width2 stands in for width and NoGlassMagnesium excuses the bottom glass-magnesium, so
        /// six names remain. The second record fills those six, and 0 and false count as present.
        /// It still has no width, and with NoGlassMagnesium false, TopGlassMagnesium alone does not
        /// cover the bottom one.
        /// </summary>
        [Fact]
        public void MissingProductionFields_NamesNullFieldsWithWidthAndGlassMagnesiumRules()
        {
            var record = new ScheduleRecord { Width2 = 1150, NoGlassMagnesium = true };
            Assert.Equal(new[] { "长度", "厚度", "居中补强支数", "边框补强支数", "是否有公槽", "岩棉容重" }, record.MissingProductionFields);
            record = new ScheduleRecord { Length = 3000, Thickness = 50, CenterReinforcementQty = 0, BorderReinforcementQty = 2, HasMaleGroove = false, RockWoolDensity = 100, TopGlassMagnesium = "5mm" };
            Assert.Equal(new[] { "宽度", "底玻镁" }, record.MissingProductionFields);
        }

        /// <summary>
        /// A good sync loads 8 rows; then the secret is made wrong and ResetClient is invoked
        /// before syncing again. The failed sync must keep all 8 grid rows and report on the
        /// snapshot label that old data was kept. It must also log the raw failure answer,
        /// including its AUTH_FAILED code.
        /// </summary>
        [Fact]
        public void SyncFailure_KeepsLoadedRowsAndLogsRawAnswer()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                d.Field<AppSettings>("_settings").AppSecret = "wrong";
                d.Invoke("ResetClient");
                d.Click("btnSyncSchedule_Click");
                Assert.Equal("同步失败：获取授权码失败：应用 ID 或应用密钥错误（已保留上次加载的数据）", d.Field<Label>("_lblSnapshot").Text);
                Assert.Contains("── 失败响应原文 ──", d.Log);
                Assert.Contains("\"code\":\"AUTH_FAILED\"", d.Log);
                Assert.Equal(8, d.Grid("_gridSchedule").Rows.Count);
            });
        }

        /// <summary>
        /// SnapshotSeconds 0 makes the stub's snapshot expire at once, so paging forward is
        /// answered with SNAPSHOT_EXPIRED. The form must show the expiry dialog, log the code and
        /// sync again from page one under a new snapshot id, ending with all 8 records.
        /// </summary>
        [Fact]
        public void ExpiredSnapshot_ResyncsFromFirstPage()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Sync();
                var first = d.Field<string>("_snapshotId");
                d.Stub.SnapshotSeconds = 0;
                d.Click("btnNextSchedulePage_Click");
                // Until waits for the new snapshot id, and Idle lets the rest of the resync finish
                // before anything is asserted.
                d.Until(() => d.Field<string>("_snapshotId") != first);
                d.Idle();
                Assert.Contains("快照过期：IMS 快照已过期（超过有效期），需要重新从第 1 页同步。", d.Dialogs);
                Assert.Contains("SNAPSHOT_EXPIRED", d.Log);
                Assert.Equal(8, d.Field<List<ScheduleRecord>>("_scheduleAll").Count);
            });
        }

        /// <summary>
        /// With ConfirmMissingFields on, checking row 2 raises a confirm dialog that counts one
        /// record with missing fields. Answer returns No for every caption, so no task may be
        /// written.
        /// </summary>
        [Fact]
        public void AddTasks_AsksFirstWhenConfirmMissingFieldsIsOn()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Field<AppSettings>("_settings").ConfirmMissingFields = true;
                d.Sync();
                d.Check(2);
                d.Answer = caption => DialogResult.No;
                d.Click("btnAddTasks_Click");
                Assert.Contains(d.Dialogs, text => text.StartsWith("生产必需字段缺失：以下 1 条明细存在生产必需字段缺失"));
                Assert.Empty(new ImsTaskRepo().GetAll());
            });
        }
    }

    // IMS 客户端与配置的规则：授权码提前刷新、配置校验。
    public class ImsClientRules
    {
        /// <summary>
        /// The first client makes two queries on one token, so one token is issued. Then
        /// TokenSeconds is set equal to TokenRefreshAheadSeconds, which puts every new token inside
        /// the refresh window as soon as it is issued. The second client therefore fetches a token
        /// for each of its two queries: 1 + 2 = 3.
        /// </summary>
        [Fact]
        public void Token_IsFetchedAgainOnlyWithinRefreshAheadOfExpiry()
        {
            Driver.Run(d =>
            {
                var options = AppSettings.Load().ToOptions();
                using (var client = new ImsProductionClient(options))
                {
                    Assert.True(client.QuerySchedulePage(1, null, 8).Success);
                    Assert.True(client.QuerySchedulePage(1, null, 8).Success);
                }
                Assert.Equal(1, d.Stub.TokensIssued);
                d.Stub.TokenSeconds = options.TokenRefreshAheadSeconds;
                using (var client = new ImsProductionClient(options))
                {
                    client.QuerySchedulePage(1, null, 8);
                    client.QuerySchedulePage(1, null, 8);
                }
                Assert.Equal(3, d.Stub.TokensIssued);
            });
        }

        /// <summary>
        /// Two bad configurations are tried in turn: a non-http token address, then an empty
        /// secret. Each click must log a settings message that names the fault, and neither may
        /// reach the stub or open a dialog.
        /// </summary>
        [Fact]
        public void IncompleteSettings_AreReportedBeforeAnyCall()
        {
            Driver.Run(d =>
            {
                d.Start();
                d.Field<TextBox>("_txtTokenUrl").Text = "ftp://127.0.0.1/token";
                d.Click("btnTestToken_Click");
                d.Field<TextBox>("_txtTokenUrl").Text = "http://127.0.0.1:5391/api/token";
                d.Field<TextBox>("_txtAppSecret").Text = string.Empty;
                d.Click("btnTestToken_Click");
                Assert.Contains("IMS 配置不完整：ImsTokenUrl 不是有效的 http/https 地址：ftp://127.0.0.1/token，请到「配置」页填写并保存。", d.Log);
                Assert.Contains("IMS 配置不完整：应用密钥 (ImsAppSecret) 未填写", d.Log);
                Assert.Equal(0, d.Stub.TokensIssued);
                Assert.Empty(d.Dialogs);
            });
        }
    }

    // 回传的规则：条目失败算失败、自动回传 3 次失败暂停、受阻任务只记一次、按钮的拒绝。
    public class SubmitRules
    {
        /// <summary>
        /// The stub line's detailVersion is set to "2", so the answer as a whole succeeds while its
        /// single item fails with VERSION_MISMATCH. That item failure must count as a failure. The
        /// second dialog reports it, and the task stays unsubmitted with SubmitFailState 1 and a
        /// fail time recorded.
        /// </summary>
        [Fact]
        public void ManualSubmit_FailedItemInSuccessfulAnswerCountsAsFailure()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 10);
                d.Line("PL202612140101")["detailVersion"] = "2";
                d.Start();
                d.SelectPlan("PL202612140101");
                d.Click("btnPlanSubmit_Click");
                d.Until(() => d.Dialogs.Count == 2);
                Assert.Equal("回传失败：回传失败：已处理 1 条，失败 1 条；[VERSION_MISMATCH] 明细版本已变更，当前版本 2", d.Dialogs[1]);
                var task = Driver.TaskOf("PL202612140101");
                Assert.Equal(0, task.SubmitState);
                Assert.Equal(1, task.SubmitFailState);
                Assert.NotEqual(string.Empty, task.SubmitFailTime);
            });
        }

        /// <summary>
        /// A remainingQty of 5 against a completed quantity of 10 makes every automatic submit
        /// fail. Four ticks log only three attempts, because after the third failure the task is
        /// paused, flagged with SubmitFailState 1, and a pause message is logged.
        /// </summary>
        [Fact]
        public void AutoSubmit_PausesTaskAfterThreeFailures()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 10);
                d.Line("PL202612140101")["remainingQty"] = 5;
                d.Start();
                for (int i = 0; i < 4; i++)
                {
                    d.Tick("OnPollTimer");
                }
                Assert.Equal(3, d.Log.Split('\n').Count(line => line.Contains("自动回传 IMS：PO2026121401 / PL202612140101，数量 10 → 失败")));
                Assert.Contains("任务 PL202612140101 连续回传失败 3 次，已暂停自动回传，请人工处理后手动提交。", d.Log);
                Assert.Equal(1, Driver.TaskOf("PL202612140101").SubmitFailState);
            });
        }

        /// <summary>
        /// There are two ticks with AutoSubmit off, then two with it on but AppId empty. Each
        /// blocking reason for each task is logged only once across the repeated ticks. A new
        /// reason, such as incomplete settings after auto submit was off, is still logged. Task
        /// ...02 is never submitted.
        /// </summary>
        [Fact]
        public void Poll_LogsBlockedTasksOnlyOnce()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 12);
                d.AddTask("PL202612140102", 15);
                d.Start();
                var settings = d.Field<AppSettings>("_settings");
                settings.AutoSubmit = false;
                d.Tick("OnPollTimer");
                d.Tick("OnPollTimer");
                settings.AutoSubmit = true;
                settings.AppId = string.Empty;
                d.Tick("OnPollTimer");
                d.Tick("OnPollTimer");
                var log = d.Log.Split('\n');
                Assert.Single(log, line => line.Contains("完成数量超过计划数量，请人工核对后再提交：PO2026121401 / PL202612140101，已完成 12，计划 10"));
                Assert.Single(log, line => line.Contains("自动回传已关闭，请手动提交：PO2026121401 / PL202612140102"));
                Assert.Single(log, line => line.Contains("IMS 配置不完整，暂时无法回传：PO2026121401 / PL202612140102"));
                Assert.Equal(0, Driver.TaskOf("PL202612140102").SubmitState);
            });
        }

        /// <summary>
        /// Each plan button must refuse tasks it cannot handle: no selection, a submitted task, no
        /// completed quantity, or a plan quantity of 0. All three tasks must remain, and no token
        /// may be requested.
        /// </summary>
        [Fact]
        public void PlanButtons_RefuseTasksTheyCannotHandle()
        {
            Driver.Run(d =>
            {
                d.AddTask("PL202612140101", 10, 1);
                d.AddTask("PL202612140102");
                d.AddTask("PL202612140103", 5);
                Driver.Exec("update imstask set PlanQty = 0 where PlanLineId = @p0", "PL202612140103");
                d.Start();
                d.Click("btnPlanSubmit_Click");
                d.Field<ComboBox>("_cmbPlanSubmitState").SelectedIndex = 0;
                d.SelectPlan("PL202612140101");
                d.Click("btnPlanSubmit_Click");
                d.Click("btnPlanEdit_Click");
                d.Click("btnPlanDelete_Click");
                d.SelectPlan("PL202612140102");
                d.Click("btnPlanSubmit_Click");
                d.SelectPlan("PL202612140103");
                d.Click("btnPlanSubmit_Click");
                d.Click("btnPlanDelete_Click");
                // Only the prefix before the full-width colon is compared. A dialog text without
                // that colon would make Substring throw.
                Assert.Equal(new[] { "未选择任务", "已回传", "已回传", "不能删除", "无可回传数量", "计划数量无效", "不能删除" }, d.Dialogs.Select(text => text.Substring(0, text.IndexOf('：'))));
                Assert.Equal(3, new ImsTaskRepo().GetAll().Count);
                Assert.Equal(0, d.Stub.TokensIssued);
            });
        }
    }

    // 启动时数据库不可用：弹错误框，程序照常打开。
    public class StartRules
    {
        /// <summary>
        /// Setting SysRunModel to "Down" before start makes the database connection fail. Startup
        /// must show the error box and log the mode name, yet the form still opens and is visible.
        /// </summary>
        [Fact]
        public void Start_ShowsErrorBoxWhenDatabaseIsDown()
        {
            Driver.Run(d =>
            {
                Driver.SetConfig("SysRunModel", "Down");
                d.Start();
                Assert.Contains(d.Dialogs, text => text.StartsWith("数据库连接失败：数据库连接失败："));
                Assert.Contains("数据库连接失败（Down）", d.Log);
                Assert.True(d.Form.Visible);
            });
        }
    }
}
