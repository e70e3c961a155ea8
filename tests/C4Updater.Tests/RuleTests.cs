/*
 * Tests HttpClientDownloadWithProgress against a local HttpListener that answers one request, and
 * tests FlexibleMessageBox's Show(null). Through MainForm it checks which list entries win, which
 * devices and packages receive the prompt files, and how download, package and device failures are
 * reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using messages = C4updater.Properties.messages;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C4Updater.Tests
{
    [Collection("stand-ins")]
    public class DownloadTests
    {
        /* serves one request on 127.0.0.1 with the given status and body */
        static string Serve(HttpStatusCode status, byte[] body)
        {
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + StandIns.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Sets a Content-Length equal to the body length so that percentages can be computed.
            // Any path under the prefix matches, so the returned update.zip path is answered.
            listener.BeginGetContext(ar =>
            {
                var context = listener.EndGetContext(ar);
                context.Response.StatusCode = (int)status;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                listener.Stop();
            }, null);
            return url + "update.zip";
        }

        [Fact]
        public async Task DownloadWritesTheWholeFileThenTellsItsEnd()
        {
            // 100000 bytes cycling through 0..255, enough for several 8192-byte reads and many
            // percent steps.
            var body = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
            var file = Path.GetTempFileName();
            byte[] whenCompleted = null;
            int lastPercent = -1, completions = 0;
            using (var client = new HttpClientDownloadWithProgress(Serve(HttpStatusCode.OK, body), file))
            {
                client.DownloadProgressChanged += percent => lastPercent = percent;
                client.DownloadFileCompleted += (success, status, isSuccess) =>
                {
                    completions++;
                    Assert.True(success && isSuccess && status == HttpStatusCode.OK);
                    // The file is read and deleted inside the handler, so it must already hold
                    // every byte when the completion event fires.
                    whenCompleted = File.ReadAllBytes(file);
                    File.Delete(file);
                };
                Assert.True(await client.StartDownload());
            }
            Assert.Equal(1, completions);
            // Content-Length is known, so the last percent raised is 100000*100/100000 = 100.
            Assert.Equal(100, lastPercent);
            Assert.Equal(body, whenCompleted);
        }

        [Fact]
        public async Task DownloadFailsOnNotFound()
        {
            var file = Path.GetTempFileName();
            bool? completedWith = null;
            HttpStatusCode statusCode = 0;
            using (var client = new HttpClientDownloadWithProgress(Serve(HttpStatusCode.NotFound, new byte[0]), file))
            {
                // completedWith ends false only if both the success flag and the success-status
                // flag are false.
                client.DownloadFileCompleted += (success, status, isSuccess) => { completedWith = success || isSuccess; statusCode = status; };
                Assert.False(await client.StartDownload());
            }
            // On a non-success status the download never creates the file, so the empty file made
            // by GetTempFileName is removed here.
            File.Delete(file);
            Assert.False(completedWith);
            Assert.Equal(HttpStatusCode.NotFound, statusCode);
        }
    }

    public class MessageBoxTests : WindowTest
    {
        public MessageBoxTests(StandIns standIns) : base(standIns) { }

        [Fact]
        public void ShowNullClosesOnlyTheBoxesAboutADevice()
        {
            // Both handlers do nothing, so both boxes stay open until the code closes them.
            answers["Notice"] = answers["Device"] = box => { };
            DialogResult notice = DialogResult.None, deviceBox = DialogResult.None;
            string openAfterShowNull = null;
            // The posts run in order. The notice's modal loop runs the second post, which opens
            // the device box, and the device box's loop runs Show(null).
            standIns.ui.Post(_ => notice = FlexibleMessageBox.Show("notice", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information, "http://127.0.0.1/", false), null);
            standIns.ui.Post(_ =>
            {
                deviceBox = FlexibleMessageBox.Show("device", "Device", MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true);
                // Reached after Show(null) has closed the device box, so the only visible modal
                // form should be the notice.
                var open = Application.OpenForms.OfType<Form>().Single(f => f.Modal && f.Visible);
                openAfterShowNull = open.Text;
                Click(open, "OK");
            }, null);
            standIns.ui.Post(_ => FlexibleMessageBox.Show((string)null), null);
            Wait(() => notice != DialogResult.None);
            Assert.Equal("Notice", openAfterShowNull);
            // The device box, closed by Show(null), returns something other than Yes.
            Assert.NotEqual(DialogResult.Yes, deviceBox);
            Assert.Equal(DialogResult.OK, notice);
        }
    }

    public class UpdateRuleTests : WindowTest
    {
        public UpdateRuleTests(StandIns standIns) : base(standIns) { }


        [Fact]
        public void NewestFirmwareAndProgramOfTheListWin()
        {
            // The list mixes untagged, fw, beta and win entries. The test expects the highest fw
            // entry to set the update, and neither the untagged nor the beta entries.
            Serve("v1.2.0.9 http://updates.example/d/a.zip\n" +
                  "fw v1.3.0 http://updates.example/d/b.zip\n" +
                  "fw v1.2.9.9 http://updates.example/d/c.zip\n" +
                  "beta v9.0.0.0 http://updates.example/d/d.zip\n" +
                  "win v2.1.0.0 http://updates.example/d/e.exe\n" +
                  "win v2.0.5 http://updates.example/d/f.exe\n");
            string link = null;
            answers[messages.AvailableSoftware] = box => { link = box.Controls.OfType<LinkLabel>().Single().Text; Click(box, "OK"); };
            Start();
            Wait(() => link != null);
            // The three-part version v1.3.0 is shown with a fourth part of 0.
            Assert.Equal(messages.AvailableVersion + ": 1.3.0.0", Label("updateVersionLabel"));
            Assert.Equal("http://updates.example/d/b.zip", form.updater.newestUpdate.path);
            // The program notice links the highest win entry.
            Assert.Equal("http://updates.example/d/e.exe", link);
        }

        [Fact]
        public void OldDevicesAndOldPackagesGetThePromptsPushed()
        {
            var old = Plug("ttyUSB90", "v1.2.0.5");
            Answer(messages.DeviceConnect, "Yes");
            Start();
            Wait(() => said.Contains(success));
            Assert.True(File.Exists(Path.Combine(old, "fs", "en", "hello.raw")));
            Assert.Equal("SN-ttyUSB90", File.ReadAllText(Path.Combine(old, "fs", "priv", "nv", "serial_no")));

            // Removed so the next device's connect offer is left unanswered.
            answers.Remove(messages.DeviceConnect);
            Unplug("ttyUSB90");
            var recent = Plug("ttyUSB91", "v1.2.2.0");
            Wait(() => said.Contains(noUpdates));
            Answer(messages.LocalUpdate, "Yes");
            Do(() => form.updater.updateLocal(standIns.Package("v1.2.2.0", updateBin => File.WriteAllText(Path.Combine(updateBin, "pkgid.txt"), "01020200\n"))));
            // said keeps every message, so successes are counted cumulatively: 2 here, 3 after the
            // next package.
            Wait(() => said.Count(s => s == success) == 2);
            Assert.False(Directory.Exists(Path.Combine(recent, "fs", "en")));
            Assert.Equal("SN-ttyUSB91", File.ReadAllText(Path.Combine(recent, "fs", "priv", "nv", "serial_no")));

            Do(() => form.updater.updateLocal(standIns.Package("v1.2.0.6", updateBin => File.WriteAllText(Path.Combine(updateBin, "pkgid.txt"), "01020006\n"))));
            Wait(() => said.Count(s => s == success) == 3);
            Assert.True(File.Exists(Path.Combine(recent, "fs", "de", "hallo.cau")));
            Assert.Equal("v1.2.0.6", Version("ttyUSB91"));
        }

        [Fact]
        public void FailuresOfTheDownloadThePackageAndTheDeviceAreReported()
        {
            Plug("ttyUSB90", "v1.2.0.5");
            Serve("fw v1.2.1.0 https://updates.example/d/missing.zip\n");
            Answer(messages.DeviceConnect, "Yes");
            Start();
            Wait(() => said.Contains(messages.UpdateResults + ": " + messages.DownloadError));

            // Builds a package named firmware with its update-bin folder moved away, and the list
            // below points the search at it.
            standIns.Package("firmware", updateBin => Directory.Move(updateBin, updateBin + "_moved"));
            Serve("fw v1.2.1.0 https://updates.example/d/firmware.zip\n");
            Answer(messages.SearchForUpdate, "Yes");
            Do(() => MenuItem("searchForUpdatesToolStripMenuItem").PerformClick());
            // Also waits for updateInProgress to clear, so the local update below starts only
            // after this job has ended.
            Wait(() => said.Contains(messages.UpdateResults + ": " + messages.InvalidUpdate) && !form.updater.updateInProgress);

            Answer(messages.LocalUpdate, "Yes");
            // A package without c4_swupdate.xml is reported as FailedUpdate rather than
            // InvalidUpdate.
            Do(() => form.updater.updateLocal(standIns.Package("no_swupdate", updateBin => File.Delete(Path.Combine(updateBin, "c4_swupdate.xml")))));
            Wait(() => said.Contains(messages.UpdateResults + ": " + messages.FailedUpdate));
            // None of the three failures changed the device's firmware.
            Assert.Equal("v1.2.0.5", Version("ttyUSB90"));
        }
    }
}
