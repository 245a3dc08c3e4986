/*
 * Run queues each test body onto one background STA thread that the static constructor starts, so
 * tests run strictly in turn and every WinForms object lives on that thread. Before the body, Run
 * resets the config file and imstask, starts the IMS stub, and launches the program once through
 * its entry point. Afterwards it always tears everything down and rethrows any failure on the
 * xUnit thread. A test body calls Start first, then Click, Tick, Sync or Invoke. These reach
 * MainForm's private members by reflection and wait in Until or Idle, whose message pumping lets
 * the dialog-answering timer fire.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Com.Saas.commonUtil;
using Com.Welrivex.Ims;
using Com.Welrivex.Ims.model;
using Com.Welrivex.Ims.Stub;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.Welrivex.Ims.MainForm.Tests
{
    /// <summary>
    /// 测试驱动：界面操作都在一条 STA 界面线程上进行，按钮、定时器与表格事件的处理方法按程序本身的方式调用；
    /// 消息框与对话框由界面线程上的定时器按测试给定的方式应答。每个测试有干净的 imstask、新的 IMS 替身和原样的配置文件。
    /// </summary>
    internal sealed class Driver
    {
        /// <summary>
        /// Takes in private and static members too: MainForm's handlers and fields are private, and
        /// ToEntity is static, so it is invoked with a null target.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string ConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        /// <summary>
        /// Read once when the type initializes, before any test has written the file; Run writes it
        /// back both before and after every test.
        /// </summary>
        private static readonly string OriginalConfig = File.ReadAllText(ConfigFile);
        /// <summary>
        /// Drained only by the one STA thread, and each Run adds exactly one action, so two test
        /// bodies never overlap.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        /// <summary>
        /// Read and set only on the STA thread, so only the first Run of the whole session launches
        /// the program through its entry point.
        /// </summary>
        private static bool _programStarted;
        /// <summary>
        /// Add returns false for a form seen before, so the 50 ms timer answers each dialog once
        /// even while it is still open.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();

        static Driver()
        {
            // The loop blocks while the queue is empty and never ends, because nothing calls
            // CompleteAdding; IsBackground lets the process exit regardless.
            var thread = new Thread(() =>
            {
                foreach (var action in Work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            // Must precede Start: WinForms windows and dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public ImsStubServer Stub { get; private set; }
        public MainForm Form { get; private set; }
        // 弹出过的消息框：「标题：内容」。
        public List<string> Dialogs { get; } = new List<string>();
        // 消息框按标题应答，默认「是」。
        public Func<string, DialogResult> Answer { get; set; } = caption => DialogResult.Yes;
        // 程序自己的对话框（字段弹窗、编辑完成数）交给测试处理。
        public Action<Form> OnDialog { get; set; } = form => form.Close();

        public static void Run(Action<Driver> test)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                var driver = new Driver();
                // Created on the STA thread, the timer ticks only while that thread pumps
                // messages: in Until, Idle, Application.Run or a message box's modal loop, which
                // is when a dialog may need an answer.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (sender, e) => driver.AnswerDialogs();
                try
                {
                    // Restoring before the test as well covers a file left changed by an earlier
                    // aborted run.
                    File.WriteAllText(ConfigFile, OriginalConfig);
                    Exec("delete from imstask");
                    var settings = AppSettings.Load();
                    // The stub listens on the port of the configured TokenUrl, so the program's
                    // IMS calls reach it; with the test config that is port 5391.
                    driver.Stub = new ImsStubServer(new Uri(settings.TokenUrl).Port, settings.AppId, settings.AppSecret, AppDomain.CurrentDomain.BaseDirectory);
                    driver.Stub.Start();
                    timer.Start();
                    if (!_programStarted)
                    {
                        // 程序先按 Program.Main 启动一次（随即关闭），程序集入口与版本号由此确定，之后的测试直接创建主窗体。
                        _programStarted = true;
                        driver.RunProgram(form => form.Close());
                    }
                    test(driver);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    File.WriteAllText(ConfigFile, OriginalConfig);
                    timer.Dispose();
                    if (driver.Form != null)
                    {
                        driver.Form.Close();
                        driver.Form.Dispose();
                    }
                    if (driver.Stub != null)
                    {
                        driver.Stub.Dispose();
                    }
                    done.Set();
                }
            });
            // If two minutes pass, the test fails here while the STA thread may still be running
            // the body, and later tests queue behind it.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "测试超时");
            if (failure != null)
            {
                // The original exception is kept as the inner exception, so its stack trace
                // survives the hop between threads.
                throw new Exception(failure.Message, failure);
            }
        }

        // 按 Program.Main 启动程序；主窗体启动完成后交给 onStarted，窗体关闭后返回。
        public void RunProgram(Action<MainForm> onStarted)
        {
            // The timer fires from the program's own message loop, which ExecuteAssembly runs on
            // this thread. The form counts as started once it is visible, _busyFlag is 0 and the
            // log holds 任务清理.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (form != null && form.Visible && Get<int>(form, "_busyFlag") == 0 && LogOf(form).Contains("任务清理"))
                {
                    // Stopped before onStarted runs, so a later tick cannot call onStarted a
                    // second time while it closes the form.
                    timer.Stop();
                    onStarted(form);
                }
            };
            timer.Start();
            // Blocks until Main returns; if Main exits without showing the form, as for a second
            // instance, onStarted is never called.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(MainForm).Assembly.Location);
            timer.Dispose();
        }

        // 新建并显示主窗体，等到启动时的数据库检查与生产计划读取结束。
        public void Start()
        {
            Form = new MainForm();
            Form.Show();
            Idle();
        }

        public string Log
        {
            get { return LogOf(Form); }
        }

        private static string LogOf(MainForm form)
        {
            return Get<TextBox>(form, "txtLog").Text;
        }

        public T Field<T>(string name)
        {
            return Get<T>(Form, name);
        }

        public static T Get<T>(object target, string name)
        {
            // A wrong name makes GetField return null and this line throw NullReferenceException;
            // private fields declared on a base class are not found either.
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        // 按按钮/事件的方式调用处理方法，然后等后台操作结束。
        public void Click(string handler, object e = null)
        {
            // sender is always null; grid tests pass their own event args.
            Invoke(handler, null, e ?? EventArgs.Empty);
            Idle();
        }

        public object Invoke(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, Any).Invoke(Form, args);
        }

        // 在线程池线程上触发定时器回调（与 System.Threading.Timer 一样），等它结束。
        public void Tick(string callback)
        {
            // The (object)null cast passes one null argument rather than a null params array.
            // Until keeps pumping this thread meanwhile, so a callback that marshals work onto the
            // form can finish.
            var task = Task.Run(() => Invoke(callback, (object)null));
            Until(() => task.IsCompleted);
            Idle();
        }

        public void Until(Func<bool> condition, int timeoutMs = 15000)
        {
            // Polls every 10 ms while pumping messages; past the deadline (15 s by default), the
            // exception carries the log and every dialog seen so far.
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("等待超时。日志：" + (Form != null ? Log : string.Empty) + " 弹窗：" + string.Join(" | ", Dialogs));
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // 等忙标志放开，再把排队的界面回调处理完。
        public void Idle()
        {
            Until(() => Field<int>("_busyFlag") == 0);
            // About 200 ms more of pumping lets callbacks queued by BeginInvoke or by timers run
            // before the test reads the form.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public DataGridView Grid(string name)
        {
            return Field<DataGridView>(name);
        }

        public List<string> Column(string grid, string column)
        {
            var view = Grid(grid);
            // Convert.ToString turns a null cell into an empty string, so blank cells compare
            // equal to "".
            return view.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[column].Value)).ToList();
        }

        public void Sync()
        {
            Click("btnSyncSchedule_Click");
            Until(() => Log.Contains("排产明细同步"));
            Idle();
        }

        // 在排产表里勾选一行（与用户点勾选框一样触发 CellValueChanged）。
        public void Check(int row, bool value = true)
        {
            // Setting Value from code raises CellValueChanged; the row index counts only rows now
            // shown, so it depends on the current filter and page.
            Grid("_gridSchedule").Rows[row].Cells["colCheck"].Value = value;
        }

        public JObject Line(string planLineId)
        {
            return Stub.Lines.First(line => (string)line["planLineId"] == planLineId);
        }

        // 由替身的明细按程序的 ToEntity 生成任务并写入 imstask，返回任务。
        public ImsTaskEntity AddTask(string planLineId, int completedQty = 0, int submitState = 0)
        {
            // The stub's JSON line is first converted to a ScheduleRecord, so the task is built
            // exactly as the program itself would build it.
            var task = (ImsTaskEntity)typeof(MainForm).GetMethod("ToEntity", Any).Invoke(null, new object[] { Line(planLineId).ToObject<ScheduleRecord>() });
            task.CompletedQty = completedQty;
            task.SubmitState = submitState;
            new ImsTaskRepo().AddRange(new List<ImsTaskEntity> { task });
            return task;
        }

        public static ImsTaskEntity TaskOf(string planLineId)
        {
            return new ImsTaskRepo().GetAll().FirstOrDefault(task => task.PlanLineId == planLineId);
        }

        // 在生产计划页选中一条任务（先刷新再选中）。
        public void SelectPlan(string planLineId)
        {
            Click("btnPlanRefresh_Click");
            var grid = Grid("_gridPlan");
            // Each plan row carries its task in Tag; First throws if the refreshed list, under its
            // current filter, lacks the task.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(row => ((ImsTaskEntity)row.Tag).PlanLineId == planLineId).Cells[0];
        }

        public static int Exec(string sql, params object[] values)
        {
            var db = SqlDb.Create();
            // Values bind in order as @p0, @p1 and so on. A new SqlDb is made per call, so it uses
            // whatever the config file holds at that moment.
            return db.ExecuteNonQuery(sql, values.Select((value, i) => db.Parameter("@p" + i, value)).ToArray());
        }

        // 把一项 appSettings 写进配置文件（测试结束时还原）。
        public static void SetConfig(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist, since the indexer gives null for an unknown key and this
            // line would throw.
            config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
        }

        private void AnswerDialogs()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && _answered.Add(f)).ToList())
            {
                // A form with a msgbox_text field counts as a message box and is recorded as
                // caption：text; any other modal form goes to OnDialog.
                var text = form.GetType().GetField("msgbox_text", Any);
                if (text == null)
                {
                    OnDialog(form);
                    continue;
                }
                Dialogs.Add(form.Text + "：" + text.GetValue(form));
                // Setting DialogResult on a modal form closes it, and its ShowDialog returns that
                // value.
                form.DialogResult = Answer(form.Text);
            }
        }
    }
}
