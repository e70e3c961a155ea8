using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Xunit;
using messages = C4updater.Properties.messages;

namespace C4Updater.Tests
{
    /* Once for all tests: $C4_DEVICES, stubs/ first on PATH, the log folder, the update server
       stand-in serving the folder `served` through https_proxy with its certificate trusted, and the
       thread of the windows, which runs a message loop as the program's main thread does (Mono's
       WinForms wants one such thread) */
    public class StandIns : IDisposable
    {
        /// <summary>
        /// The path goes five folders up from the build output to the stubs folder, so it depends
        /// on that layout.
        /// </summary>
        public static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// The folder is unique per run and is deleted in Dispose.
        /// </summary>
        public readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "c4tests_" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string devices, served;
        readonly Process server;
        public readonly Thread uiThread;
        public SynchronizationContext ui;

        public StandIns()
        {
            devices = Directory.CreateDirectory(Path.Combine(temp, "devices")).FullName;
            served = Directory.CreateDirectory(Path.Combine(temp, "served")).FullName;
            // This creates served/update.zip, which the default list of WindowTest names.
            Package("update");
            int port = FreePort();
            server = Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, "update_server.py") + " " + served + " " + port) { UseShellExecute = false });
            // These are process-wide, so every test and child process sees them.
            Environment.SetEnvironmentVariable("C4_DEVICES", devices);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
            var started = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                // ui is set before started is signalled, so it is non-null once the constructor
                // goes on.
                SynchronizationContext.SetSynchronizationContext(ui = new WindowsFormsSynchronizationContext());
                started.Set();
                // An ApplicationContext without a form keeps the loop running until ExitThread in
                // Dispose.
                Application.Run(new ApplicationContext());
            });
            // SetApartmentState must come before Start.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            started.WaitOne();
            // This polls for up to 10 seconds until the server accepts a connection.
            for (var end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Assert.True(DateTime.Now < end, "the update server does not start"); }
            // The server's certificate goes into the user's store, so https through the proxy is
            // accepted.
            Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user " + Path.Combine(stubs, "tls", "server.crt")) { UseShellExecute = false }).WaitForExit();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /* the sample package, changed in its copy of update_bin, zipped into served/NAME.zip */
        public string Package(string name, Action<string> change = null)
        {
            var updateBin = Path.Combine(temp, name, "update_bin");
            FileSystem.CopyDirectory(Path.Combine(stubs, "update", "update_bin"), updateBin);
            change?.Invoke(updateBin);
            var zip = Path.Combine(served, name + ".zip");
            // The zip is made from the folder NAME, so update_bin sits at the zip's root.
            ZipFile.CreateFromDirectory(Path.Combine(temp, name), zip);
            return zip;
        }

        public void Dispose()
        {
            // The loop is ended on its own thread; Join waits at most 15 seconds.
            ui.Post(_ => Application.ExitThread(), null);
            uiThread.Join(15000);
            server.Kill();
            Directory.Delete(temp, true);
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /* A test through the main window on the windows' thread: the test plugs simulated devices in,
       waits by asking the window, and answers the message box on top each time it asks, keeping what
       each box said ("caption: text") */
    [Collection("stand-ins")]
    public abstract class WindowTest : IDisposable
    {
        protected static readonly string success = messages.UpdateResults + ": " + messages.SuccessfulUpdate;
        protected static readonly string noUpdates = messages.DeviceConnect + ": " + messages.DeviceFound + " " + messages.NoUpdatesAvailable;
        protected readonly StandIns standIns;
        internal MainForm form;
        protected readonly List<string> said = new List<string>();
        protected readonly Dictionary<string, Action<Form>> answers = new Dictionary<string, Action<Form>>();
        readonly HashSet<Form> answered = new HashSet<Form>();
        readonly List<string> plugged = new List<string>();
        Exception stepError;

        protected WindowTest(StandIns standIns)
        {
            this.standIns = standIns;
            // Every test starts with this one-line list; tests that need another call Serve.
            Serve("fw v1.2.1.0 https://updates.example/downloads/ceecoachplus/update.zip\n");
        }

        protected void Serve(string list)
        {
            File.WriteAllText(Path.Combine(standIns.served, "latest-v2"), list);
        }

        protected void Start(params string[] args)
        {
            Ui(() =>
            {
                form = new MainForm(args);
                form.Show();
                return form;
            });
        }

        /* f on the windows' thread, as a step of the user's */
        protected T Ui<T>(Func<T> f)
        {
            // On the windows' thread f runs directly, since posting there and waiting would
            // deadlock.
            if (Thread.CurrentThread == standIns.uiThread)
                return f();
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEvent(false);
            standIns.ui.Post(_ =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                done.Set();
            }, null);
            // Exceptions from the windows' thread are thrown again here.
            Assert.True(done.WaitOne(15000), "the window does not answer");
            if (error != null)
                throw error;
            return result;
        }

        /* a step of the user's, such as a click, once no box is open: posted to the windows' thread, as
           the box it may open waits for an answer; what it throws is thrown by the next Wait */
        protected void Do(Action step)
        {
            // A step posted while a box is open would run inside that box's nested loop, so this
            // waits for none.
            Wait(() => !Application.OpenForms.OfType<Form>().Any(f => f.Modal));
            standIns.ui.Post(_ =>
            {
                try { step(); }
                catch (Exception e) { stepError = e; }
            }, null);
        }

        protected string Plug(string port, string version)
        {
            var device = Directory.CreateDirectory(Path.Combine(standIns.devices, port, "fs", "priv")).Parent.Parent.FullName;
            File.WriteAllText(Path.Combine(device, "version"), version + "\n");
            File.WriteAllText(Path.Combine(device, "fs", "priv", "serial_no"), "SN-" + port);
            // The file under /dev is what the port timer sees; deleting it unplugs the device.
            File.WriteAllText("/dev/" + port, "");
            // Every port is kept, so Dispose cleans up each one, unplugged or not.
            plugged.Add(port);
            return device;
        }

        protected void Unplug(string port)
        {
            File.Delete("/dev/" + port);
        }

        protected string Version(string port)
        {
            return File.ReadAllText(Path.Combine(standIns.devices, port, "version")).Trim();
        }

        protected string Label(string name)
        {
            return Ui(() => form.Controls[name].Text);
        }

        protected ToolStripMenuItem MenuItem(string name)
        {
            return (ToolStripMenuItem)form.MainMenuStrip.Items[name];
        }

        protected void Answer(string caption, string button)
        {
            answers[caption] = box => Click(box, button);
        }

        protected static void Click(Form box, string button)
        {
            // The button is found by its text, which FlexibleMessageBox takes from the
            // DialogResult name, such as "Yes".
            box.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        /* asks the window until done holds, for 15 seconds at most, answering its boxes meanwhile */
        protected void Wait(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(15);
            // answerBox and done run together on the windows' thread each round, so boxes get
            // answered between checks.
            while (!Ui(() => { answerBox(); return done(); }))
            {
                // A step's exception surfaces here, on the test's thread.
                if (stepError != null)
                    throw stepError;
                Assert.True(DateTime.Now < deadline, "timed out; the boxes said: " + string.Join(" | ", said));
                Thread.Sleep(20);
            }
        }

        /* the box on top, as a user sees it, when new: kept in said and answered as answers say for its
           caption, else OK or No */
        void answerBox()
        {
            // The last modal form is the newest, which is the one on top when boxes nest.
            var box = Application.OpenForms.OfType<Form>().LastOrDefault(f => f.Modal && f.Visible);
            // A box seen before fails the Add, so each box is recorded and answered once.
            if ((box != null) && answered.Add(box))
            {
                said.Add(box.Text + ": " + box.Controls.OfType<TextBox>().Single().Text);
                Action<Form> answer;
                // Without an answer, a single button gets OK and two get No, which declines offers
                // the test did not set up.
                if (answers.TryGetValue(box.Text, out answer))
                    answer(box);
                else
                    Click(box, box.Controls.OfType<FlowLayoutPanel>().Single().Controls.Count == 1 ? "OK" : "No");
            }
        }

        protected void Close()
        {
            standIns.ui.Post(_ =>
            {
                // Open boxes close newest first, then the window.
                foreach (var box in Application.OpenForms.OfType<Form>().Where(f => f.Modal).Reverse().ToList())
                    box.Close();
                form.Close();
            }, null);
            Wait(() => form.IsDisposed);
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
                Close();
            // Every plugged device is removed, so the next test starts without any.
            foreach (var port in plugged)
            {
                Unplug(port);
                Directory.Delete(Path.Combine(standIns.devices, port), true);
            }
        }
    }
}
