/*
 * Drives jieshou end to end on Linux: each test gets a fresh temporary folder whose xuening.mdb is
 * built from xuening.sql through SQLite, a socat pair of ptys, and a Form1 running on its own STA
 * thread. Frames go in by running the analyzer bash script against the folder's analyzer link, and
 * results are checked by querying the same database file with SQLite while the form writes to it.
 * xUnit makes a new instance for each test, so the constructor and Dispose give every test the
 * same two patient rows and a form that has just started.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;

namespace jieshou.Tests
{
    /// <summary>
    /// Runs Form1 as Program does, from a working folder holding a xuening.mdb made from the
    /// schema, with a socat pty as the port that xitongcanshu names and stubs/analyzer at its
    /// other end.
    /// </summary>
    public class JobTests : IDisposable
    {
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        private static readonly string Yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process line;
        private readonly Thread ui;
        private Form1 form;

        public JobTests()
        {
            Directory.CreateDirectory(folder);
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xuening.sql")));
            // Sample 7 gets two rows, today's and yesterday's, so the tests can check which one
            // the program marks.
            Sql("insert into huanzheluru values (?, ?, ?), (?, ?, ?)", "7", "", Today, "7", "", Yesterday);
            // socat links two raw ptys, so whatever is written to the folder's analyzer link
            // arrives at /dev/ttyS9, the port the program reads.
            line = Process.Start("socat", "pty,raw,echo=0,link=/dev/ttyS9 pty,raw,echo=0,link=" + Analyzer);
            // The links appear only after socat has started, and writing to them before that would
            // fail.
            WaitFor(() => File.Exists("/dev/ttyS9") && File.Exists(Analyzer));
            // This is set before Form1 is made, so the form runs from the folder that holds this
            // test's xuening.mdb.
            Environment.CurrentDirectory = folder;
            ui = new Thread(() => { form = new Form1(); Application.Run(form); });
            // Application.Run blocks the new thread until the form closes, and the apartment state
            // must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // This returns once the form exists and button1 is disabled, and the tests treat that
            // as Form1 having finished starting, with its port open.
            WaitFor(() => form != null && !((Button)Member(form, "button1")).Enabled);
        }

        private string Analyzer
        {
            get { return Path.Combine(folder, "analyzer"); }
        }

        public void Dispose()
        {
            // Close must run on the UI thread; once it has run, Application.Run returns and Join
            // can finish.
            form.Invoke((Action)form.Close);
            ui.Join();
            line.Kill();
            line.WaitForExit();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartOpensThePortFromXitongcanshuAndHidesToTheTray()
        {
            object port = Member(form, "m_SerialPort");
            Assert.Equal("/dev/ttyS9", Member(port, "PortName"));
            Assert.Equal(true, Member(port, "IsOpen"));
            Assert.Equal(9600, Member(port, "BaudRate"));
            Assert.Equal(8, Member(port, "DataBits"));
            Assert.False(form.Visible);
            Assert.False(form.ShowInTaskbar);
        }

        [Fact]
        public void ReceiveAnApttFrameInsertsTodaysRowAndMarksThePatient()
        {
            Send("7", "APTT", "35.2");
            WaitFor(() => Sql("select * from jieguobiao").Rows.Count == 1);
            DataRow row = Sql("select * from jieguobiao").Rows[0];
            Assert.Equal(new object[] { "7", "APTT", "35.2" }, new[] { row["jianyanhao"], row["xiangmu"], row["jieguo"] });
            Assert.Equal(DateTime.Today, ((DateTime)row["shijian"]).Date);
            // Only one of the two sample 7 rows gets marked, and the next line checks that it is
            // today's.
            WaitFor(() => Sql("select * from huanzheluru where shifouchujieguo=?", "已出结果").Rows.Count == 1);
            Assert.Equal(DateTime.Today, ((DateTime)Sql("select * from huanzheluru where shifouchujieguo=?", "已出结果").Rows[0]["shijian"]).Date);
            // Every connection that the start and the save opened is closed again.
            WaitFor(() => !Output("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd").Contains("xuening.mdb"));
        }

        [Fact]
        public void ReceiveTheSameSampleAgainUpdatesTodaysRowOnly()
        {
            // This is yesterday's result for the same sample and item, and the second frame must
            // leave it alone.
            Sql("insert into jieguobiao values (?, ?, ?, ?)", "7", "APTT", "30.0", Yesterday);
            Send("7", "APTT", "35.2");
            WaitFor(() => Sql("select * from jieguobiao").Rows.Count == 2);
            Send("7", "APTT", "36.1");
            WaitFor(() => Sql("select * from jieguobiao where jieguo=?", "36.1").Rows.Count == 1);
            // There are still two rows, so 36.1 replaced today's 35.2 rather than adding a third
            // row.
            Assert.Equal(2, Sql("select * from jieguobiao").Rows.Count);
            Assert.Equal(1, Sql("select * from jieguobiao where jieguo=?", "30.0").Rows.Count);
        }

        [Fact]
        public void ReceiveAPtFrameSavesBothItems()
        {
            Send("7", "PT", "12.5", "INR", "1.02");
            WaitFor(() => Sql("select * from jieguobiao").Rows.Count == 2);
            Assert.Equal("12.5", Sql("select jieguo from jieguobiao where xiangmu=?", "PT").Rows[0][0]);
            Assert.Equal("1.02", Sql("select jieguo from jieguobiao where xiangmu=?", "INR").Rows[0][0]);
        }

        [Fact]
        public void ReceiveAFrameTheParserCannotReadSavesNothing()
        {
            string frame = Path.Combine(folder, "frame");
            // Writes a whole frame for sample 8 into a plain file, not to the port.
            Run(frame, "8", "APTT", "35.2");
            using (FileStream port = new FileStream(Analyzer, FileMode.Open, FileAccess.Write))
            {
                // Only the first 102 bytes of that frame reach the program.
                port.Write(File.ReadAllBytes(frame), 0, 102);
            }
            // The program reads what has arrived 1.5 s after a frame starts, so frames come further apart.
            Thread.Sleep(2000);
            Send("7", "XYZ", "35.2");
            Thread.Sleep(2000);
            // Sample 9 is valid, so its row shows that the earlier frames were read and dropped,
            // not merely still pending.
            Send("9", "APTT", "35.2");
            WaitFor(() => Sql("select * from jieguobiao").Rows.Count > 0);
            Assert.Equal("9", Sql("select jianyanhao from jieguobiao").Rows[0][0]);
            Assert.Equal(1, Sql("select * from jieguobiao").Rows.Count);
            // Only sample 7 has a huanzheluru row, so a mark here could only have come from the
            // XYZ frame.
            Assert.Equal(0, Sql("select * from huanzheluru where shifouchujieguo=?", "已出结果").Rows.Count);
        }

        [Fact]
        public void StartSaysSoWhenThePortCannotBeOpened()
        {
            // Points the program at /dev/ttyS8, which socat did not create.
            Sql("update xitongcanshu set yi=?", "/dev/ttyS8");
            // A second jieshou.exe runs under mono, so its start reads the changed setting; the
            // fixture's Form1 has already read the old one.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jieshou.exe") + "\"") { WorkingDirectory = folder, UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                try
                {
                    // The message box's button is the only window named OK.
                    WaitFor(() => Output("xwininfo", "-root -tree").Contains("\"OK\""));
                }
                finally
                {
                    // The process is killed whether or not the box appeared, because nothing here
                    // closes it.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void DBlinkThrowsWhenXueningMdbCannotBeOpened()
        {
            File.Move(Path.Combine(folder, "xuening.mdb"), Path.Combine(folder, "moved"));
            Type dblink = typeof(Form1).Assembly.GetType("jieshou.DBlink");
            foreach (string call in new[] { "Select", "Execute" })
            {
                // The call goes through reflection on a pool thread, so a failure comes out of
                // Wait as an AggregateException.
                Task run = Task.Run(() => dblink.GetMethod(call, new[] { typeof(string) }).Invoke(null, new object[] { "delete from jieguobiao" }));
                // If the call neither fails nor returns within 20 s, Wait returns false without
                // throwing and the assertion fails.
                Assert.Throws<AggregateException>(() => run.Wait(TimeSpan.FromSeconds(20)));
            }
        }

        [Fact]
        public void TrayDoubleClickShowsTheWindowAgain()
        {
            NotifyIcon icon = (NotifyIcon)Member(form, "notifyIcon1");
            // OnMouseDoubleClick is protected, so reflection is used to raise the event as a real
            // double-click would.
            MethodInfo doubleClick = typeof(NotifyIcon).GetMethod("OnMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);
            // Invoke runs the call on the UI thread and waits for it, so the checks below see its
            // effect.
            form.Invoke((Action)(() => doubleClick.Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) })));
            Assert.True(form.Visible);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
        }

        private void Send(params string[] frame)
        {
            Run(Analyzer, frame);
        }

        private static void Run(string line, params string[] frame)
        {
            string analyzer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "analyzer");
            // The frame's parts are passed unquoted, so each one must be a single word.
            Process.Start("bash", "\"" + analyzer + "\" \"" + line + "\" " + string.Join(" ", frame)).WaitForExit();
        }

        private static string Output(string command, string arguments)
        {
            Process run = Process.Start(new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            // All output is read before WaitForExit so that a full pipe cannot stall the child.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return output;
        }

        private static object Member(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            // Private fields are tried first; if none matches, a public property such as the
            // port's PortName is read.
            return field != null ? field.GetValue(target) : target.GetType().GetProperty(name).GetValue(target);
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked first, so one that already holds returns at once;
                // otherwise it is retried every 100 ms for up to 20 s.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(100);
            }
        }

        private DataTable Sql(string sql, params object[] values)
        {
            // Each call opens a fresh connection and closes it on return, so the test holds no
            // handle on the file between statements.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "xuening.mdb")))
            {
                connection.Open();
                DataTable table = new DataTable();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        // The parameters are unnamed, so their values bind to the ? placeholders
                        // in order.
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    }
                    // Fill also runs the schema and the inserts, which return no rows and leave
                    // the table empty.
                    new SqliteDataAdapter(command).Fill(table);
                    return table;
                }
            }
        }
    }
}
