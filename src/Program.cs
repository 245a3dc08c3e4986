/*
 * Runs the WinForms application as a single instance: a named mutex, requested with initial
 * ownership, makes a second launch show an already-running message and exit. The first instance
 * sets up the ID generator, runs MainForm, shows any escaping exception, then releases the mutex.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Com.Welrivex.Ims.MainForm
{
    static class Program
    {
        private const string MutexName = "Com.Welrivex.Ims.MainForm.exe";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createNew;
            // createNew is false when another process already created this named mutex, and only
            // then is ownership not granted here.
            using (var mutex = new Mutex(true, MutexName, out createNew))
            {
                if (!createNew)
                {
                    MessageBox.Show("生产任务管理系统已经在运行，请不要重复启动。", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    // Any failure is swallowed, so the form still opens even if the generator was
                    // not configured.
                    Yitter.IdGenerator.YitIdHelper.SetIdGenerator(new Yitter.IdGenerator.IdGeneratorOptions(2) { WorkerIdBitLength = 5 });
                }
                catch (Exception)
                {
                }

                try
                {
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "系统提示");
                }
                finally
                {
                    // Runs in finally so the owning thread releases the mutex before disposal, on
                    // both normal and exceptional exit.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
