/*
 * Tests start-up by running CaldeRel.exe under mono as a separate process, with the app code,
 * host, account and database as arguments. The results are seen through the dated log, the
 * exception log under HIDELOGS, and the options table. The status board form is tested in-process,
 * with its private handlers called through TestDb and its controls read the same way. Each log's
 * length is taken before a run, so only text written by that run is searched. ClickAndCloseMessage
 * closes the modal message box a handler shows, so the call can return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    /// <summary>Start-up and the update check through the program itself, and the status board with its buttons.</summary>
    public class StartupTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The path is fixed when the class loads, with that day's date in the file name.
        /// </summary>
        static readonly string Log = Path.Combine(Dir, "HIDELOGS", "CaldeRel" + DateTime.Now.ToString("_yyyyMMdd") + ".log");
        static readonly string ExLog = Path.Combine(Dir, "HIDELOGS", "CaldeRel_Exception.log");

        static Process Start(string args)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(Dir, "CaldeRel.exe") + " " + args) { UseShellExecute = false };
            return Process.Start(psi);
        }

        static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        [Fact]
        public void Startup_StartsTheWorker_AndASecondInstanceEnds()
        {
            TestDb.Open(53, "st", "st_v3");
            GVar.Db.CloseDB();
            // Only log text after this length is searched, so lines from earlier runs cannot
            // satisfy the checks.
            int logLength = Read(Log).Length;
            using (Process first = Start("53 127.0.0.1 st st_v3"))
            {
                try
                {
                    // No other session of the account while it starts: it would take it for another user.
                    for (int i = 0; i < 60 && !Read(Log).Substring(logLength).Contains("실시간 원가계산 시작"); i++)
                        Thread.Sleep(500);
                    Assert.False(first.HasExited);
                    // The worker's first cycle creates the forced-close option.
                    Thread.Sleep(3000);
                    // Takes one extra second after the wait so that the first cycle has finished.
                    Assert.Equal("1", TestDb.Scalar("SELECT COUNT(*) FROM options WHERE optname = '실시간점검강제종료'"));

                    // A second start with the same arguments must end within 20 seconds while the
                    // first keeps running; the log then gives the reason.
                    using (Process second = Start("53 127.0.0.1 st st_v3"))
                        Assert.True(second.WaitForExit(20000));
                    Assert.Contains("[이미 다른사용자가 사용하기 때문에 프로그램 종료]", Read(Log).Substring(logLength));
                    Assert.False(first.HasExited);
                }
                finally
                {
                    // Killing the process in finally stops the worker from outliving the test when
                    // an assertion fails.
                    first.Kill();
                }
            }
        }

        [Fact]
        public void Startup_EndsOnUnknownCode_MissingArguments_NoDatabase_NoRepairlist()
        {
            // These cases are an unknown app code (99) and a call with only three arguments; each
            // process must exit within 10 seconds.
            foreach (string args in new[] { "99 127.0.0.1 st st_v3", "53 127.0.0.1 st" })
            {
                using (Process p = Start(args))
                    Assert.True(p.WaitForExit(10000), args);
            }

            int exLength = Read(ExLog).Length;
            // The test never creates st_none, so the connection fails and the exception log
            // records it.
            using (Process p = Start("53 127.0.0.1 st st_none"))
                Assert.True(p.WaitForExit(20000));
            Assert.Contains("[DB연결실패]", Read(ExLog).Substring(exLength));

            TestDb.Open(53, "st", "st_v3");
            // With repairlist dropped, the program exits without creating any option row, unlike
            // the normal start above.
            TestDb.Exec("DROP TABLE repairlist");
            using (Process p = Start("53 127.0.0.1 st st_v3"))
                Assert.True(p.WaitForExit(20000));
            Assert.Equal("0", TestDb.Scalar("SELECT COUNT(*) FROM options"));
        }

        [Fact]
        public void StatusBoard_ShowsAndHides_AndListsTheWorkersMessages()
        {
            MainFrom form = TestDb.Form();
            TestDb.Call(form, "Tsm_View_Click", form, EventArgs.Empty);
            Assert.True(form.Visible);

            form.OutPutMsg("재고 점검");
            var list = (ListView)TestDb.Field(form, "listView1");
            // Each message gets a yyyy-MM-dd HH:mm:ss prefix and is added as the last item.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 재고 점검$", list.Items[list.Items.Count - 1].Text);
            form.OutPutMsg_List("원가 계산");
            Assert.Contains("원가 계산", ((Label)TestDb.Field(form, "labTitle")).Text);

            TestDb.Call(form, "btn_Close_Click", form, EventArgs.Empty);
            Assert.False(form.Visible);
            // A double-click on the tray icon shows the hidden board again.
            TestDb.Call(form, "notifyIcon_MouseDoubleClick", form, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            Assert.True(form.Visible);
            TestDb.Call(form, "btn_Close_Click", form, EventArgs.Empty);
        }

        /// <summary>Clicks a button and closes the message box it shows; returns the box's text.</summary>
        static string ClickAndCloseMessage(MainFrom form, string handler)
        {
            string text = null;
            // A Windows Forms timer ticks on the UI thread's message loop, which the modal box
            // keeps running, so it fires while the handler is still blocked.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The first open form other than the board is taken to be the message box.
                foreach (Form f in Application.OpenForms)
                {
                    if (f != form)
                    {
                        // Mono's message box draws its text itself.
                        text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f) as string;
                        f.Close();
                        return;
                    }
                }
            };
            timer.Start();
            TestDb.Call(form, handler, form, EventArgs.Empty);
            // The timer is disposed once the handler returns, so no later tick closes another
            // form.
            timer.Dispose();
            return text;
        }

        [Fact]
        public void Buttons_WaitingCount_RunWaitingNow_Recalculate()
        {
            TestDb.Open(53, "st", "st_v3");
            MainFrom form = TestDb.Form();
            TestDb.Exec("INSERT INTO repairlist (key_code, repair_type, repair_state, cale_date, data_created) VALUES"
                + " ('101', 4, 0, '2026-01-05', NOW()), ('102', 4, 1, '2026-01-05', NOW()), ('103', 4, 2, '2026-01-05', NOW()), ('104', 1, 0, NULL, NOW())");

            // Db3 is opened by whichever button comes first.
            TestDb.Exec("INSERT INTO options (optname, optvalue) VALUES ('실시간점검1회성', '1'), ('실시간이익계산1회성', '1')");
            TestDb.Exec("INSERT INTO calcmonthlist_temp (basem) VALUES ('2026-01')");
            TestDb.Exec("INSERT INTO calclist_temp (pcode, ocode, basem) VALUES ('101', 1, '2026-01')");
            TestDb.Call(form, "MainFrom_MouseDown", form, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            Assert.Contains("처리하였습니다.", ClickAndCloseMessage(form, "btn_ReCalc_Click"));
            // Recalculate sets every option to 0 and empties both temp tables.
            Assert.Equal("0", TestDb.Scalar("SELECT COUNT(*) FROM options WHERE optvalue <> '0'"));
            Assert.Equal("0", TestDb.Scalar("SELECT (SELECT COUNT(*) FROM calcmonthlist_temp) + (SELECT COUNT(*) FROM calclist_temp)"));

            TestDb.Call(form, "btn_ViewWait_Click", form, EventArgs.Empty);
            // Of the four queued requests, the board counts two as waiting.
            Assert.Equal("실시간 원가계산 대기 건수 : 2건", ((Label)TestDb.Field(form, "labwaitcnt")).Text);

            Assert.Contains("처리하였습니다.", ClickAndCloseMessage(form, "btn_Calc_Click"));
            // Running the waiting requests now marks one request with the data_created value
            // 1000-01-01 01:01:01.
            Assert.Equal("1", TestDb.Scalar("SELECT COUNT(*) FROM repairlist WHERE data_created = '1000-01-01 01:01:01'"));
        }

        [Fact]
        public void UpdateCheck_WithoutServer_GoesOn_AndShowsTheVersion()
        {
            MainFrom form = TestDb.Form();
            // With no update server to reach, the check returns, and the label shows the assembly
            // version.
            TestDb.Call(form, "CheckAndUpdate");
            Assert.Equal("Ver." + typeof(MainFrom).Assembly.GetName().Version, ((Label)TestDb.Field(form, "lab_ver")).Text);
        }
    }
}
