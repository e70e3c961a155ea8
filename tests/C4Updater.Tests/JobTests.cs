/*
 * Drives each job end to end with the WindowTest helpers. Plug and Unplug add and remove a port
 * with a firmware version, and Version reads that version back. Serve sets the update list, and
 * answers maps a box caption to what is done with that box. said holds each message shown as its
 * caption, a colon and its text. Tests wait on said, the labels or the menus instead of fixed
 * delays.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using messages = C4updater.Properties.messages;

namespace C4Updater.Tests
{
    /* One test for each job the program does, through the main window with the stand-ins */
    public class JobTests : WindowTest
    {
        public JobTests(StandIns standIns) : base(standIns) { }

        static readonly string offer = messages.DeviceConnect + ": " + messages.DeviceFound + " " + messages.NewUpdateSingle;

        /* a device at v1.2.0.5 plugged in, the offer on connect answered Yes, until the update's result */
        void UpdateOnConnect()
        {
            Plug("ttyUSB90", "v1.2.0.5");
            // The answer is registered before Start, so the offer raised during startup gets Yes.
            // The wait ends on any UpdateResults message, success or failure.
            Answer(messages.DeviceConnect, "Yes");
            Start();
            Wait(() => said.Any(s => s.StartsWith(messages.UpdateResults)));
        }

        [Fact]
        public void StartShowsTheVersionsAndTheNoticeOfANewerProgramOnce()
        {
            string link = null;
            // Records the text of the link under the notice and clicks OK. The test waits for link
            // to become non-null.
            answers[messages.AvailableSoftware] = box => { link = box.Controls.OfType<LinkLabel>().Single().Text; Click(box, "OK"); };
            Serve(File.ReadAllText(Path.Combine(StandIns.stubs, "update", "latest-v2")));
            Start();
            Wait(() => link != null);
            Assert.Equal(messages.DeviceSwVersion + ": --", Label("deviceVersionLabel"));
            Assert.Equal(messages.AvailableVersion + ": 1.2.1.0", Label("updateVersionLabel"));
            Assert.Equal("https://updates.example/downloads/ceecoachplus/C4UpdaterSetup.exe", link);
            // said holds exactly this one entry, so the newer-program notice is shown once and no
            // device message appears.
            Assert.Equal(new[] { messages.AvailableSoftware + ": " + messages.NewGUIAvailable }, said);
        }

        [Fact]
        public void DeviceIsFoundAndGoesWithItsBoxesWhenUnplugged()
        {
            Plug("ttyUSB90", "v1.2.0.5");
            string labelWhileOffered = null, itemsWhileOffered = null;
            // Runs while the connect offer is open. It records the label and the Devices menu,
            // then unplugs without answering, so the box must close without an answer for the wait
            // below to end.
            answers[messages.DeviceConnect] = box =>
            {
                labelWhileOffered = Label("deviceVersionLabel");
                itemsWhileOffered = string.Join(",", MenuItem("devicesToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                Unplug("ttyUSB90");
            };
            Start();
            Wait(() => said.Contains(offer) && MenuItem("devicesToolStripMenuItem").DropDownItems.Count == 0
                       && !Application.OpenForms.OfType<Form>().Any(f => f.Modal));
            Assert.Equal(messages.DeviceSwVersion + ": 1.2.0.5", labelWhileOffered);
            // The menu item carries the full device path, not the bare port name.
            Assert.Equal("/dev/ttyUSB90", itemsWhileOffered);
            Assert.Equal(messages.DeviceSwVersion + ": --", Label("deviceVersionLabel"));
        }

        [Fact]
        public void UpdateOfferedOnConnectUpdatesTheDevice()
        {
            int progress = 0, progressMax = -1;
            answers[messages.UpdateResults] = box =>
            {
                // Read when the results box appears, so the bar must already be full at that
                // moment.
                var bar = (ProgressBar)form.Controls["progressBar"];
                progress = bar.Value;
                progressMax = bar.Maximum;
                Click(box, "OK");
            };
            UpdateOnConnect();
            // said holds the offer and then the success message, in that order, and nothing else.
            Assert.Equal(new[] { offer, success }, said);
            Assert.Equal("v1.2.1.0", Version("ttyUSB90"));
            Wait(() => Label("deviceVersionLabel") == messages.DeviceSwVersion + ": 1.2.1.0");
            // For this update the maximum is PROGRESSBAR_STEPS_DURING_UPDDATE_WITHOUT_PROMPTS plus
            // 4, and the value reached must equal it.
            Assert.Equal(Updater.PROGRESSBAR_STEPS_DURING_UPDDATE_WITHOUT_PROMPTS + 4, progressMax);
            Assert.Equal(progressMax, progress);
        }

        [Fact]
        public void SearchForUpdatesReadsTheListAgainAndOffersTheUpdate()
        {
            Plug("ttyUSB90", "v1.2.1.0");
            Start();
            Wait(() => said.Contains(noUpdates));
            // Replaces the list only after startup found no update, so the newer entry can only
            // come from the search reading the list again.
            Serve("fw v1.2.2.0 https://updates.example/downloads/ceecoachplus/update.zip\n");
            Answer(messages.SearchForUpdate, "Yes");
            Do(() => MenuItem("searchForUpdatesToolStripMenuItem").PerformClick());
            Wait(() => said.Contains(success));
            Assert.Contains(messages.SearchForUpdate + ": " + messages.NewUpdateSingle, said);
            Assert.Equal(messages.AvailableVersion + ": 1.2.2.0", Label("updateVersionLabel"));
        }

        [Fact]
        public void DeviceIsUpdatedFromItsMenuItem()
        {
            Plug("ttyUSB90", "v1.2.2.0");
            Start();
            Wait(() => said.Contains(noUpdates));
            Do(() => MenuItem("devicesToolStripMenuItem").DropDownItems[0].PerformClick());
            Wait(() => said.Contains(success));
            Assert.Equal("v1.2.1.0", Version("ttyUSB90"));
        }

        [Fact]
        public void LocalUpdateTakesAPackageAndRefusesAnyOtherFile()
        {
            Plug("ttyUSB90", "v1.2.0.5");
            Start();
            Wait(() => said.Contains(offer));
            // A non-zip file is refused as InvalidUpdate. The LocalUpdate answer is registered
            // only afterwards, for the zip.
            Do(() => form.updater.updateLocal(Path.Combine(standIns.served, "latest-v2")));
            Wait(() => said.Contains(messages.UpdateResults + ": " + messages.InvalidUpdate));
            Answer(messages.LocalUpdate, "Yes");
            Do(() => form.updater.updateLocal(Path.Combine(standIns.served, "update.zip")));
            Wait(() => said.Contains(success));
            Assert.Contains(messages.LocalUpdate + ": " + messages.DoLocalUpdate, said);
            Assert.Equal("v1.2.1.0", Version("ttyUSB90"));
        }

        [Fact]
        public void DevelopmentModeUpdatesAllAndCountsFailuresOtherwiseSeveralAreRefused()
        {
            Plug("ttyUSB90", "v1.2.0.5");
            Plug("ttyUSB91", "v1.2.0.5");
            Start();
            Wait(() => said.Contains(messages.DeviceConnect + ": " + messages.MultipleDevices));
            Assert.Equal(messages.DeviceSwVersion + ": " + messages.Multiple, Label("deviceVersionLabel"));
            // Without --dev, two devices are only reported as MultipleDevices. Close ends this run
            // before the second start.
            Close();

            // Replacing ttyUSB91's fs folder with an empty file of the same name makes that
            // device's update fail, which gives the count of 1 of 2.
            var brokenFs = Path.Combine(standIns.devices, "ttyUSB91", "fs");
            Directory.Delete(brokenFs, true);
            File.WriteAllText(brokenFs, "");
            Answer(messages.DeviceConnect, "Yes");
            Start("--dev");
            Wait(() => said.Any(s => s.StartsWith(messages.UpdateResults)));
            Assert.Contains(messages.DeviceConnect + ": " + messages.DeviceFound + " " + messages.NewUpdateAll, said);
            Assert.Contains(messages.UpdateResults + ": " + messages.FailedUpdate + " (1 of 2 failed)", said);
            Assert.Equal("v1.2.1.0", Version("ttyUSB90"));
            Assert.Equal("v1.2.0.5", Version("ttyUSB91"));
        }

        [Fact]
        public void LogShowsAndIsKeptInTheLogFile()
        {
            // Cleared first, so the single file left after exit can only be this run's log.
            var logFolder = Path.Combine(standIns.temp, "data", "CEECOACHPLUS", "log");
            if (Directory.Exists(logFolder))
                Directory.Delete(logFolder, true);
            Plug("ttyUSB90", "v1.2.0.5");
            Start();
            Wait(() => said.Contains(offer));
            // Read before exit, then compared with the whole log file once the form is disposed.
            var shown = Label("logTextBox");
            Do(() => MenuItem("exitToolStripMenuItem").PerformClick());
            Wait(() => form.IsDisposed);
            Assert.Contains("/dev/ttyUSB90 got version", shown);
            Assert.Equal(shown, File.ReadAllText(Directory.GetFiles(logFolder).Single()));
        }

        [Fact]
        public void ExitEndsTheToolAndRemovesTheUpdateFiles()
        {
            UpdateOnConnect();
            var updater = form.updater;
            var files = new[] { updater.zipFile, updater.updateFolderPath };
            Assert.True(File.Exists(files[0]) && Directory.Exists(files[1]));
            Do(() => MenuItem("exitToolStripMenuItem").PerformClick());
            Wait(() => form.IsDisposed);
            Assert.False(File.Exists(files[0]) || Directory.Exists(files[1]));
            // Polled rather than asserted, because processList may still hold entries right after
            // the form is disposed.
            Wait(() => updater.processList.Count == 0);
        }
    }
}
