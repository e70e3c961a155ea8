/*
 * Drives firmware updates for devices attached over USB by running an external diagnostic tool as
 * child processes and reporting through events that the form subscribes to. A background fetch
 * reads a whitespace-separated update list, from which the newest firmware package and the newest
 * desktop-application version are picked. The package is downloaded to a temporary zip and
 * extracted to a temporary folder, and its update_bin directory becomes the working directory for
 * every tool run. updateUSBDeviceList enlists devices by ping and version queries, performUpdate
 * decides whether to offer an update, and update runs updateDevice on one device or on all of them
 * in parallel. The flags updateInProgress and deviceEnlistInProgress and each device's
 * beingUpdated flag keep enlisting and updating from overlapping, and cleanup kills tracked
 * processes and deletes temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace C4Updater
{
    class Updater
    {
        /// <summary>
        /// Sentinel for a packed version that could not be read. Packed versions hold one part per
        /// byte, so this value compares greater than any version whose parts all fit in a byte;
        /// callers test for it explicitly before comparing.
        /// </summary>
        public const ulong INVALID_VERSION = 0xFFFFFFFF;

        /// <summary>
        /// Progress steps for one device besides the prompt files. update adds
        /// updateGetNumPrompts() to this sum (31), so with 4 prompt files one device gets a bar
        /// maximum of 35.
        /// </summary>
        public const int PROGRESSBAR_STEPS_DURING_UPDDATE_WITHOUT_PROMPTS = 11 + 10 + 10 + 0;

        /// <summary>
        /// Bar maximum for one device in the current update, set in update and printed next to
        /// progress_counter when each device finishes.
        /// </summary>
        int progressSteps;
        /// <summary>
        /// Callback for each stdout or stderr line of a child process; userData carries the
        /// C4Device the process was started for.
        /// </summary>
        delegate void COMStdOutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData);
        /// <summary>
        /// Scheduler of the synchronization context that was current when the constructor ran, used
        /// to run process output callbacks on that thread.
        /// </summary>
        TaskScheduler mainTaskScheduler;
        /// <summary>
        /// Highest desktop-application version seen in any update list. It is never reset, so it
        /// keeps the maximum across repeated searches.
        /// </summary>
        private ulong newestGUIVersion = INVALID_VERSION;
        /// <summary>
        /// Newest application version the user was already told about, so the notice in
        /// beginSearchForUpdates appears once per new version.
        /// </summary>
        private ulong GUIVersionUserIsNotifiedOf = INVALID_VERSION;
        public event Action<int> ProgressSetMax;
        public event Action<int> ProgressSetValue;
        public event Action ProgressIncValue;
        public event Action<string> print;
        public event Action updateItemsOnscreen;
        public event Action triggerUSBDeviceRecheck;
        /// <summary>
        /// Path of the extracted update_bin folder. It is null until extract succeeds and is
        /// cleared by pathCleanup; update downloads a package whenever it is null.
        /// </summary>
        public string updateBinPath;
        /// <summary>
        /// Temporary file that holds the downloaded zip, deleted by pathCleanup.
        /// </summary>
        public string zipFile;
        /// <summary>
        /// Temporary directory the package is extracted into; pathCleanup deletes it recursively.
        /// </summary>
        public string updateFolderPath;
        /// <summary>
        /// Extension appended to the diagnostic tool's base name when building the executable name.
        /// </summary>
        string exeExt;
        /// <summary>
        /// Package id read as hex from pkgid.txt by extract; updateDevice and provisionDevice
        /// compare it with fixed thresholds to pick commands.
        /// </summary>
        ulong extractedPkgid;
        /// <summary>
        /// Client for fetching the update list; the constructor gives it a 5 second timeout.
        /// </summary>
        public HttpClient hc;
        /// <summary>
        /// Background fetch of the raw update list text. It must be set before
        /// updateCheckForUpdates runs; beginSearchForUpdates assigns it first.
        /// </summary>
        public Task<string> updateSearchTask;
        public const string updateUrl = "https://updates.example/downloads/ceecoachplus/latest-v2";
        /// <summary>
        /// Newest firmware entry from the last parsed list, or null when the list held none.
        /// </summary>
        public GitlabEntry newestUpdate;
        string newestGUIUrl;
        ulong GUIVersion;
        public Regex versionRegex;
        public Regex versionRegex3;
        /// <summary>
        /// Set while update runs; updateUSBDeviceList returns at once while it is set.
        /// </summary>
        public bool updateInProgress;
        /// <summary>
        /// When set, performUpdate and updateLocal offer to update every connected device instead
        /// of requiring exactly one.
        /// </summary>
        public bool developmentMode;
        /// <summary>
        /// Guards updateUSBDeviceList against re-entry while its device checks are still being
        /// awaited.
        /// </summary>
        bool deviceEnlistInProgress;
        /// <summary>
        /// Running child processes, so cleanup can kill them. Process Exited handlers remove
        /// entries from other threads, so every access locks the list.
        /// </summary>
        public List<Process> processList;
        private StreamWriter log;
        /// <summary>
        /// Count of progress steps taken, reset at the start of each updateDevice and printed when
        /// it finishes.
        /// </summary>
        int progress_counter;
        /// <summary>
        /// Devices that passed checkUSBDevice; each name appears at most once because
        /// updateUSBDeviceList only checks names not yet in the list.
        /// </summary>
        public List<C4Device> deviceList;
        /// <summary>
        /// What started performUpdate; it picks the dialog header, whether a cached list may be
        /// reused, and whether temporary files are deleted first.
        /// </summary>
        public enum UpdateType
        {
            OnDeviceConnect,
            OnSearchForUpdate
        };
        /// <summary>
        /// Notifications raised through deviceEvent when devices join or leave the list and when an
        /// update of one starts or ends.
        /// </summary>
        public enum DeviceEvent
        {
            DeviceAdded,
            DeviceRemoved,
            DeviceUpdateStart,
            DeviceUpdateEnd
        };
        public event Action<DeviceEvent, C4Device> deviceEvent;

        /// <summary>
        /// Must be constructed on a thread with a synchronization context, such as the UI thread,
        /// because FromCurrentSynchronizationContext throws otherwise. GUIVersionString gets a "v"
        /// prefix so the version regexes match it; "1.4.0" becomes (1&lt;&lt;24)|(4&lt;&lt;16) =
        /// 17039360.
        /// </summary>
        public Updater(string extension, string GUIVersionString)
        {
            var httpClientHandler = new HttpClientHandler();

            hc = new HttpClient(httpClientHandler);
            hc.Timeout = TimeSpan.FromSeconds(5);

            processList = new List<Process>();

            versionRegex = new Regex(@"v(?<v1>\d+)\.(?<v2>\d+)\.(?<v3>\d+)\.(?<v4>\d+)", RegexOptions.IgnoreCase|RegexOptions.Compiled);
            
            versionRegex3 = new Regex(@"v(?<v1>\d+)\.(?<v2>\d+)\.(?<v3>\d+)", RegexOptions.IgnoreCase|RegexOptions.Compiled);

            mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            exeExt = extension;

            deviceList = new List<C4Device>();

            GUIVersion = extractVersionFromString("v"+GUIVersionString);

            // The log goes to a per-start file named log_yyyyMMdd_HHmmss.txt under a log folder in
            // the local application data folder.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            logPath = Path.Combine(logPath, "CEECOACHPLUS");
            logPath = Path.Combine(logPath, "log");
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);
            String fileName = "log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            log = File.AppendText(Path.Combine(logPath, fileName));
            // AutoFlush writes each line to disk at once, so the log is complete even if the
            // process ends abruptly.
            log.AutoFlush = true;
            // Every print then also goes to the log file, whatever handlers the form adds.
            print += log.Write;
        }

        /// <summary>
        /// Runs action on the captured UI scheduler and blocks the calling worker thread until it
        /// has finished, so output lines are handled in order.
        /// </summary>
        void InvokeOnMainThread(Action action)
        {
            new Task(action).RunSynchronously(mainTaskScheduler);
        }

        /// <summary>
        /// Starts the list fetch on the thread pool, waits for it to be parsed, refreshes the
        /// screen, and shows the new-application notice only when a newer version is found than
        /// both the running one and the one last announced.
        /// </summary>
        public async void beginSearchForUpdates()
        {
            updateSearchTask = Task.Run(() => updateSearch_sync());
            await updateCheckForUpdates();
            updateItemsOnscreen();
            if ((newestGUIVersion != INVALID_VERSION) && (newestGUIVersion > GUIVersion))
            {
                if ((GUIVersionUserIsNotifiedOf == INVALID_VERSION) ||
                    (newestGUIVersion > GUIVersionUserIsNotifiedOf))
                {
                    GUIVersionUserIsNotifiedOf = newestGUIVersion;
                    FlexibleMessageBox.Show(C4updater.Properties.messages.NewGUIAvailable, C4updater.Properties.messages.AvailableSoftware,
                                MessageBoxButtons.OK, MessageBoxIcon.Information, newestGUIUrl, false);
                }
            }
        }

        /// <summary>
        /// Returns the raw update list text. HTTP errors throw through EnsureSuccessStatusCode, and
        /// the 5 second client timeout applies to the request.
        /// </summary>
        async Task<string> updateGetList()
        {
            string list = null;
            if (updateUrl.Trim().StartsWith("file://"))
            {
                list = File.ReadAllText(updateUrl.Replace("file://", ""));
            }
            else
            {
                var response = await hc.GetAsync(updateUrl);
                response.EnsureSuccessStatusCode();
                list = await response.Content.ReadAsStringAsync();
            }

            return list;
        }

        /* synchronous wrapper of updateGetList() to use in Task.Run */
        string updateSearch_sync()
        {
            try
            {
                // Result blocks this thread-pool thread; failures arrive wrapped in an
                // AggregateException, so the catch prints GetBaseException to show the inner
                // message.
                return (updateGetList().Result);
            }
            catch (Exception e) { InvokeOnMainThread(() => print("ERROR while checking for updates:\n" + e.GetBaseException().Message + "\n")); }
            // null tells updateCheckForUpdates that no list is available, and it then leaves
            // newestUpdate unchanged.
            return null;
        }

        /// <summary>
        /// Parses the update list into newestUpdate and newestGUIVersion and returns true only when
        /// at least one firmware entry was found. With initiateNewSearch a new fetch starts, unless
        /// one is still running, in which case that one is awaited instead.
        /// </summary>
        async Task<bool> updateCheckForUpdates(bool initiateNewSearch = false)
        {
            bool success = false;

            try
            {
                string list;

                if (updateSearchTask.IsCompleted == false)
                    list = await updateSearchTask;
                else if (initiateNewSearch)
                    list = await (updateSearchTask = Task.Run(() => updateSearch_sync()));
                else
                    list = updateSearchTask.Result;

                if (list != null)
                {
                    // Cleared so newestUpdate reflects only the current list, unlike
                    // newestGUIVersion, which keeps its value across searches.
                    newestUpdate = null;

                    foreach (var l in list.Split(
                        new[] { Environment.NewLine },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Split(null) splits on whitespace. A two-token line is "version path";
                        // longer lines are "tag version path", where a tag starting with "fw"
                        // marks firmware and "win" marks the desktop application. A one-token line
                        // indexes past the array, and the catch below prints the error and stops
                        // parsing the rest.
                        var entry = l.Split(null);
                        var versionIndex = entry.Length == 2 ? 0 : 1;

                        var version = extractVersionFromString(entry[versionIndex]);

                        if (version != INVALID_VERSION)
                        {
                            if ((versionIndex == 0) || entry[0].StartsWith("fw"))
                            { 
                                if ((newestUpdate == null) || (newestUpdate.version < version))
                                {
                                    if (newestUpdate == null)
                                        newestUpdate = new GitlabEntry();

                                    newestUpdate.version = version;
                                    // The same token is stored as both the display name and the
                                    // download path.
                                    newestUpdate.name = entry[versionIndex+1];
                                    newestUpdate.path = entry[versionIndex+1];
                                    success = true;
                                }
                            }
                            else if ((entry.Length == 3) && entry[0].StartsWith("win"))
                            {
                                // We keep track of the latest GUI version
                                if ((newestGUIVersion == INVALID_VERSION) || (newestGUIVersion < version))
                                {
                                    newestGUIVersion = version;
                                    // The third token is kept as the link shown in the new-version
                                    // notice.
                                    newestGUIUrl = entry[versionIndex+1];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Also catches a null updateSearchTask and malformed lines; success then keeps
                // whatever value it had reached.
                print("ERROR while checking for updates:\n"+e.Message+"\n");
            }
            return success;
        }

        /// <summary>
        /// Starts a process and returns a task that completes with its exit code, or -1 if it could
        /// not be started or the exit handling threw. When stdoutHandler is given, each output line
        /// is passed to it on the UI thread along with userData.
        /// </summary>
        Task<int> RunProcessAsync(string fileName, string arg, string workingDir = null, object userData = null, COMStdOutHandler stdoutHandler = null)
        {
            var tcs = new TaskCompletionSource<int>();
            var process = new Process
            {
                StartInfo = { FileName = fileName, Arguments = arg, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true }
            };

            // Forces the C locale for the child process so its output doesn't depend on the user's
            // language settings.
            process.StartInfo.EnvironmentVariables["LANG"] = "C";
            process.StartInfo.EnvironmentVariables["LC_ALL"] = "C";

            if (workingDir != null)
                process.StartInfo.WorkingDirectory = workingDir;
            if (stdoutHandler != null)
            {
                // Exceptions thrown while handling an output line are swallowed so they don't
                // escape on the process's reader thread.
                process.OutputDataReceived += (sender, e) => { try { InvokeOnMainThread(() => stdoutHandler(sender, e, userData)); } catch (Exception) { } };
                process.ErrorDataReceived += (sender, e) => { try { InvokeOnMainThread(() => stdoutHandler(sender, e, userData)); } catch (Exception) { } };
            }

            process.Exited += (sender, args) =>
            {
                try
                {
                    var p = (Process)sender;
                    lock (processList)
                        processList.Remove(p);
                    // WaitForExit without a timeout also waits until the redirected output has
                    // been read to the end, so all output callbacks have run before the exit code
                    // is reported.
                    p.WaitForExit();
                    tcs.SetResult(p.ExitCode);
                    p.Dispose();
                }
                catch(Exception e)
                {
                    // TrySetResult is used because SetResult may already have run before an
                    // exception in Dispose.
                    tcs.TrySetResult(-1);
                }
            };

            try
            {
                process.Start();
                if (stdoutHandler != null)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                // The process is added to the tracked list only after it has started, so cleanup
                // never tries to kill a process that was never started.
                lock (processList)
                    processList.Add(process);
                // Exited is raised only once this is set; the process is already in processList by
                // then, so its handler can remove it.
                process.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                print("Error starting process " + fileName + ": " + e.Message+"\n");
                tcs.SetResult(-1);
                process.Dispose();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Runs the diagnostic tool's send_diag_cmd with cmd for the given device in the update_bin
        /// folder, printing its output lines through updateDebugStdoutHandler.
        /// </summary>
        Task<int> send_diag_async(C4Device dev, string cmd, COMStdOutHandler stdoutHandler = null)
        {
            return RunProcessAsync("c4_diag." + exeExt, "-p " + dev.name + " -c send_diag_cmd " + cmd, updateBinPath, dev, updateDebugStdoutHandler);
        }

        /// <summary>
        /// Runs a diagnostic tool command directly for the device. The working directory is
        /// updateBinPath, so relative arguments such as configs/prompts/... refer to files of the
        /// extracted package.
        /// </summary>
        Task<int> c4_diag_async(C4Device dev, string cmd, COMStdOutHandler stdoutHandler = null)
        {
            return RunProcessAsync("c4_diag." + exeExt, "-p " + dev.name + " -c " + cmd, updateBinPath, dev, stdoutHandler);
        }
        ulong extractVersionFromString(string s)
        {
            ulong version = INVALID_VERSION;
            var matches = versionRegex.Matches(s);
            if (matches.Count == 0)
            {
                matches = versionRegex3.Matches(s);
                // A string with several three-part versions is treated as unreadable, just like
                // several four-part ones in the branch below.
                if (matches.Count == 1)
                {
                    try
                    {
                        version = ((UInt64.Parse(matches[0].Groups["v1"].Value) << 24) |
                                                                                            (UInt64.Parse(matches[0].Groups["v2"].Value) << 16) |
                                                                                            (UInt64.Parse(matches[0].Groups["v3"].Value) << 8));
                    }
                    catch (Exception e) { }
                }
            }
            else if (matches.Count == 1)
            {
                try
                {
                    version = ((UInt64.Parse(matches[0].Groups["v1"].Value) << 24) |
                                (UInt64.Parse(matches[0].Groups["v2"].Value) << 16) |
                                (UInt64.Parse(matches[0].Groups["v3"].Value) << 8) |
                                UInt64.Parse(matches[0].Groups["v4"].Value));
                }
                catch (Exception e) { }
            }
            return version;
        }

        /// <summary>
        /// Prints each non-empty output line and sets the device version from any line containing
        /// "pkgid"; such a line without exactly one readable version sets it to INVALID_VERSION.
        /// </summary>
        void USBDeviceVersionStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            C4Device dev = (C4Device)userData;
            if (!String.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
                var s = stdout.Data;
                if (s.Contains("pkgid"))
                {
                    dev.version = extractVersionFromString(s);
                }
            }
            return;
        }

        /// <summary>
        /// Accepts a device only if a ping exits with 0 and a version query then also exits with 0;
        /// the version is set by USBDeviceVersionStdoutHandler while the query runs. Any failure is
        /// printed and gives null.
        /// </summary>
        async Task<C4Device> checkUSBDevice(C4Device dev)
        {
            try
            {
                int retVal;
                if ((retVal = await send_diag_async(dev, "ping")) == 0)
                {
                    print(dev.name + " connected, ping OK\n");
                    if ((retVal = await c4_diag_async(dev, "version", USBDeviceVersionStdoutHandler)) == 0)
                    {
                        print(dev.name + " got version\n");
                        return dev;
                    }
                    else
                        print("ERROR: " + dev.name + " version request failure: " + retVal + "\n");
                }
                else
                    print("ERROR: " + dev.name + " ping failure: " + retVal + "\n");
            }
            catch (Exception e) { print("ERROR: " + dev.name + " check failure: " + e.Message + "\n"); }
            return null;
        }

        private C4Device updateFindDeviceByName(string name)
        {
            // Exact, case-sensitive match of the port or device name.
            return deviceList.Find(r => (r.name.Equals(name)));
        }

        /// <summary>
        /// Brings deviceList in line with the names currently present. Devices that are gone are
        /// removed unless they are being updated, and new names are checked in parallel and added
        /// only once all checks have finished. If any device was added, an update offer follows.
        /// </summary>
        public async void updateUSBDeviceList(List<string> currentUSBDeviceList)
        {
            // Taken before the guard so the final check can tell that the list became empty during
            // this call.
            int prevDeviceListCount = deviceList.Count;

            if (updateInProgress || deviceEnlistInProgress)
                return;

            deviceEnlistInProgress=true;

            List<C4Device> missingDeviceList;
            if (currentUSBDeviceList.Count > 0)
            {
                missingDeviceList = deviceList.Where(p => !currentUSBDeviceList.Any(l => p.name.Equals(l))).ToList();
            }
            else
            {
                // With no devices present, every listed device counts as missing.
                missingDeviceList = deviceList.ToList();
            }

            foreach (C4Device c in missingDeviceList)
            {
                // A device being updated may briefly drop off the bus while it resets, so it stays
                // in the list until its update ends.
                if ((c != null) && (c.beingUpdated == false))
                {
                    deviceEvent(DeviceEvent.DeviceRemoved, c);
                    c.menu = null;
                    deviceList.Remove(c);
                    print(c.name + " has been removed\n");
                }
            }

            updateItemsOnscreen();

            List<Task<C4Device>> tasks = new List<Task<C4Device>>(); 
            foreach (String usbDev in currentUSBDeviceList)
            {
                if (updateFindDeviceByName(usbDev) == null)
                {
                    print(usbDev + " found, checking device\n");
                    tasks.Add(checkUSBDevice(new C4Device(usbDev)));
                }
            }

            // All checks are awaited before any device is added, so deviceList is only changed on
            // this thread after the awaits.
            await Task.WhenAll(tasks.ToArray());

            int deviceCount = 0;
            foreach (var t in tasks)
            {
                var result = t.Result;
                if (result != null)
                {
                    deviceCount++;
                    deviceEvent(DeviceEvent.DeviceAdded, result);
                    deviceList.Add(result);
                }
            }

            // Cleared before performUpdate, because the update dialog and update itself may lead
            // to another device recheck.
            deviceEnlistInProgress=false;
            updateItemsOnscreen();

            if (deviceCount>0)
            {
                performUpdate(UpdateType.OnDeviceConnect);
            }

            if ((deviceList.Count == 0) && (prevDeviceListCount!=0))
                FlexibleMessageBox.Show(null);
        }

        /// <summary>
        /// Refreshes the update list and, if some device's version is older than the newest
        /// firmware, asks the user whether to update. Outside development mode only a single
        /// connected device can be updated, and several devices get an explanatory message instead.
        /// </summary>
        public async void performUpdate(UpdateType type)
        {
            if (type == UpdateType.OnSearchForUpdate)
                pathCleanup();
            // A device connect reuses the list fetched earlier, while an explicit search fetches
            // it again.
            await updateCheckForUpdates((type == UpdateType.OnDeviceConnect) ? false : true);
            bool updatable = false;
            if (newestUpdate != null)
            {
                foreach (var c in deviceList)
                {
                    // A device whose version is INVALID_VERSION never counts as older, because
                    // that sentinel compares high.
                    if (newestUpdate.version > c.version)
                    {
                        updatable = true;
                        break;
                    }
                }
            }

            var hdr = (type == UpdateType.OnDeviceConnect) ? C4updater.Properties.messages.DeviceConnect : C4updater.Properties.messages.SearchForUpdate;
            var devmsg = (type == UpdateType.OnDeviceConnect) ? C4updater.Properties.messages.DeviceFound + " " : "";

            if (developmentMode)
            {
                // In development mode nothing is shown when no device is connected, and all
                // devices are offered an update together.
                if (deviceList.Count > 0)
                {
                    if (updatable)
                    {
                        if (FlexibleMessageBox.Show(devmsg + C4updater.Properties.messages.NewUpdateAll, hdr,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true) == DialogResult.Yes)
                        {
                            update(null);
                        }
                    }
                    else
                    {
                        FlexibleMessageBox.Show(devmsg + C4updater.Properties.messages.NoUpdatesAvailable, hdr, MessageBoxButtons.OK, MessageBoxIcon.Information, null, true);
                    }
                }
            }
            else
            {
                if (deviceList.Count > 1)
                {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.MultipleDevices, hdr, MessageBoxButtons.OK, MessageBoxIcon.Information, null, true);
                }
                else if (deviceList.Count == 1)
                {
                    if (updatable)
                    {
                        if (FlexibleMessageBox.Show(devmsg + C4updater.Properties.messages.NewUpdateSingle, hdr,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true) == DialogResult.Yes)
                        {
                            // Checked again because devices can be added or removed while the
                            // modal dialog is open.
                            if (deviceList.Count > 0)
                            {
                                if (deviceList.Count > 1)
                                {
                                    FlexibleMessageBox.Show(C4updater.Properties.messages.MultipleDevices, hdr, MessageBoxButtons.OK, MessageBoxIcon.Information, null, true);
                                }
                                else
                                {
                                    update(deviceList[0].name);
                                }
                            }
                        }
                    }
                    else
                    {
                        FlexibleMessageBox.Show(devmsg + C4updater.Properties.messages.NoUpdatesAvailable, hdr, MessageBoxButtons.OK, MessageBoxIcon.Information, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Prints each non-empty line of tool output.
        /// </summary>
        void updateDebugStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            if (!String.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
            }
            return;
        }

        /// <summary>
        /// Prints tool output and advances the progress bar once per line starting with "write
        /// complete", so file transfers move the bar as they go.
        /// </summary>
        void updateBatStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            if (!String.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
                if (stdout.Data.StartsWith("write complete"))
                {
                    updateProgressBar();
                }
            }
            return;
        }

        /// <summary>
        /// Advances the shared bar and the per-update counter. Parallel device updates all use the
        /// same counter, so its printed value is only meaningful for a single device.
        /// </summary>
        void updateProgressBar()
        {
            ProgressIncValue();
            progress_counter++;
        }

        /// <summary>
        /// Counts .raw and .cau files in each immediate subfolder of configs/prompts; files placed
        /// directly in prompts or deeper down are not counted. Two subfolders holding 3 .raw and 1
        /// .cau each give 8. The count sizes the progress bar.
        /// </summary>
        int updateGetNumPrompts()
        {
            var promptPath = Path.Combine(updateBinPath, "configs");
            promptPath = Path.Combine(promptPath, "prompts");
            int count = 0;

            if (Directory.Exists(promptPath))
            {
                foreach (var directory in Directory.GetDirectories(promptPath))
                {
                    foreach (var raw in Directory.GetFiles(directory, "*.raw"))
                    {
                        count++;
                    }
                    foreach (var cau in Directory.GetFiles(directory, "*.cau"))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Pushes every prompt subfolder to the device and then restores the default nv settings,
        /// returning false on the first failed push or restore. Each call takes one bar step after
        /// the pushes and two more in either restore branch.
        /// </summary>
        async Task<bool> provisionDevice(C4Device dev)
        {
            int retVal;
            // Devices whose current version is below this fixed threshold get push_dir_content,
            // all others push_dir.
            string provisionCommand = (dev.version < 16908545UL) ? "push_dir_content" : "push_dir";

            var promptPath = Path.Combine(updateBinPath, "configs/prompts");
            if (Directory.Exists(promptPath))
            {
                foreach (var directory in Directory.GetDirectories(promptPath))
                {
                    var dir = Path.GetFileName(directory);
                    // Each local folder configs/prompts/<name> is pushed to the destination
                    // <name>; its "write complete" lines move the bar.
                    if ((retVal = await c4_diag_async(dev, provisionCommand + " configs/prompts/" + dir + " " + dir, updateBatStdoutHandler)) != 0)
                    {
                        print("ERROR: Failed to push directory " + dir + ":" + retVal + "\n");
                        return false;
                    }
                }
            }
            updateProgressBar();

            // Packages with a pkgid above this threshold restore defaults with a single
            // nv_load_default; older packages use the programming-mode and nv_write sequence
            // below.
            if (extractedPkgid > 16908547UL)
            {
                if ((retVal = await send_diag_async(dev, "nv_load_default", updateDebugStdoutHandler)) != 0)
                {
                    print("ERROR: Failed to restore default nv on " + dev.name + ": " + retVal + "\n");
                    return false;
                }
                updateProgressBar();

                // A second step stands in for the one the other branch spends on set_oprt_mode, so
                // both branches advance the bar equally.
                updateProgressBar();
            }
            else
            {
                if ((retVal = await send_diag_async(dev, "set_oprt_mode 4")) != 0)
                {
                    // Failure here is only reported; the nv_write that follows decides the
                    // outcome.
                    print("INFO: Failed to enter programming mode on " + dev.name + ": " + retVal + " (does not work before 1.1.2)\n");
                }
                updateProgressBar();

                // Writes configs/default/nv_items.xml against nv_schema.xml, both found through
                // the update_bin working directory.
                if ((retVal = await c4_diag_async(dev, "nv_write nv_schema.xml " + Path.Combine("configs", "default", "nv_items.xml"), updateDebugStdoutHandler)) != 0)
                {
                    print("ERROR: Failed to restore default nv on " + dev.name + ": " + retVal + "\n");
                    return false;
                }
                updateProgressBar();
            }

            return true;
        }

        /// <summary>
        /// Updates one device and returns true only if the software update, any provisioning, and
        /// the final reset and version read all succeed. beingUpdated is set for the whole run,
        /// which keeps the device in deviceList and out of a second parallel update.
        /// </summary>
        async Task<bool> updateDevice(C4Device dev)
        {
            int retVal;
            bool success = false;

            progress_counter = 0;

            deviceEvent(DeviceEvent.DeviceUpdateStart, dev);
            dev.beingUpdated = true;

            print("Running update on " + dev.name + "...\n");
            // The result of these preparatory commands is ignored; only the progress bar moves.
            await send_diag_async(dev, "fs_rmdir /log");
            updateProgressBar();

            // Each of the three device files is read into a local file and written back under
            // /priv/nv only when the read succeeded, before the /priv copies are removed below.
            if ((await send_diag_async(dev, "fs_read /priv/serial_no serial_no")) == 0)
            {
                await send_diag_async(dev, "fs_write serial_no /priv/nv/serial_no");
            }
            updateProgressBar();
            if ((await send_diag_async(dev, "fs_read /priv/mfg_date mfg_date")) == 0)
            {
                await send_diag_async(dev, "fs_write mfg_date /priv/nv/mfg_date");
            }
            updateProgressBar();
            if ((await send_diag_async(dev, "fs_read /priv/mesh_network_db mesh_network_db")) == 0)
            {
                await send_diag_async(dev, "fs_write mesh_network_db /priv/nv/mesh_network_db");
            }
            updateProgressBar();
            
            List<string> configsToRemove = new List<string>();
            configsToRemove.Add("serial_no");
            configsToRemove.Add("mfg_date");
            configsToRemove.Add("appmodecfg");
            configsToRemove.Add("bt_cfg");
            configsToRemove.Add("device_id");
            configsToRemove.Add("nvlogcfg");
            configsToRemove.Add("logcfg");
            configsToRemove.Add("radio_cfg");
            configsToRemove.Add("uitaskcfg");
            configsToRemove.Add("opuscfg");
            configsToRemove.Add("mesh_network_db");
            configsToRemove.Add("appcfg");

            // Removal failures are ignored; each removal takes one bar step, 12 in all.
            foreach (var c in configsToRemove)
            {
                await send_diag_async(dev, "fs_rmfile /priv/" + c);
                updateProgressBar();
            }

            const string scriptWithoutPp = "swupdate";
            const string scriptWithPp = "swupdate_with_provision";

            bool doProvisioning;

            // The result is true when either the device version or the extracted package id is
            // below its fixed threshold, and the command is chosen from it on the next line.
            doProvisioning = (dev.version < 16908551UL) || (extractedPkgid < 16908800UL);

            var command = doProvisioning ? scriptWithoutPp : scriptWithPp;
            
            // c4_swupdate.xml is read from the update_bin working directory; its "write complete"
            // lines move the bar.
            if ((retVal = await c4_diag_async(dev, command + " c4_swupdate.xml", updateBatStdoutHandler)) != 0)
            {
                print("ERROR: Failed to execute software update on " + dev.name + ":" + retVal + "\n");
            }
            else
            {
                updateProgressBar();

                bool provisioned = true;
                if (doProvisioning)
                {
                    provisioned = await provisionDevice(dev);
                }
                else
                    // skipping over prompts and nv_load_default
                {
                    // Three steps match the steps provisionDevice takes outside its push output,
                    // so both paths advance the bar equally.
                    updateProgressBar(); updateProgressBar(); updateProgressBar();
                }

                if (provisioned)
                {
                    // The version handler runs again here, so dev.version shows the version
                    // reported after the reset.
                    if ((retVal = await c4_diag_async(dev, "reset_wait_version", USBDeviceVersionStdoutHandler)) != 0)
                    {
                        print("ERROR: " + dev.name + " reset_wait_version request failure: " + retVal + "\n");
                    }
                    else
                    {
                        updateProgressBar();
                        print(dev.name + " updated OK\n");
                        success = true;
                    }
                }
            }

            // Cleared on every path, success or failure, so the device can be removed or updated
            // again.
            dev.beingUpdated = false;
            deviceEvent(DeviceEvent.DeviceUpdateEnd, dev);

            print("progress counter: " + progress_counter + "(/" + progressSteps + ")\n");
            return success;
        }

        /// <summary>
        /// Updates the device named COM, or every device not already being updated when COM is
        /// null, downloading and extracting the newest package first if none is extracted. Results
        /// are reported in a dialog, and a device recheck is requested at the end.
        /// </summary>
        public async void update(string COM)
        {
            if (updateBinPath == null)
            {
                if (!await updateDownload())
                {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.DownloadError,
                        C4updater.Properties.messages.UpdateResults,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, null, true);

                    print("Unable to update device: download error\n");
                    return;
                }
                // The download can succeed while extraction in wc_DownloadCompleted fails; that
                // handler already showed a message, so this just stops.
                if (updateBinPath == null)
                    return;
            }

            C4Device selectedDevice = null;
            if (COM != null)
            {
                selectedDevice = updateFindDeviceByName(COM);
                if (selectedDevice == null)
                {
                    print(COM + " not present any more\n");
                    return;
                }
            }

            updateInProgress = true;
            updateItemsOnscreen();

            List<Task<bool>> tasks = new List<Task<bool>>();
            ProgressSetValue(0);
            // The prompt count comes from the extracted package, so it must be computed after the
            // download above.
            progressSteps = updateGetNumPrompts() + PROGRESSBAR_STEPS_DURING_UPDDATE_WITHOUT_PROMPTS;

            if (selectedDevice != null)
            {
                ProgressSetMax(progressSteps);
                tasks.Add(updateDevice(selectedDevice));
            }
            else
            {
                int progressMax = 0;
                foreach (C4Device dev in deviceList)
                {
                    if (dev.beingUpdated == false)
                    {
                        tasks.Add(updateDevice(dev));
                        // Each device adds a full set of steps; two devices with 4 prompt files
                        // give a bar maximum of (4 + 31) × 2 = 70.
                        progressMax += progressSteps;
                    }
                }
                ProgressSetMax(progressMax);
            }

            // Device updates run concurrently, each launching its own tool processes.
            await Task.WhenAll(tasks.ToArray());
            int numDevices = 0, failedDevices = 0;
            foreach (var t in tasks)
            {
                numDevices++;
                if (t.Result == false)
                    failedDevices++;
            }
            print("Update end.\n");
            updateInProgress = false;
            if (numDevices == 1)
            {
                if (tasks[0].Result == true)
                {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.SuccessfulUpdate,
                        C4updater.Properties.messages.UpdateResults,
                        MessageBoxButtons.OK, MessageBoxIcon.Information, null, true);
                    ProgressSetValue(0);
                }
                else
                {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.FailedUpdate,
                        C4updater.Properties.messages.UpdateResults,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, null, true);
                    ProgressSetValue(0);
                }
            }
            else if (failedDevices != 0)
            {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.FailedUpdate +
                                     " (" + failedDevices+" of "+numDevices+" failed)",
                        C4updater.Properties.messages.UpdateResults,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, null, true);
                    ProgressSetValue(0);
            }
            updateItemsOnscreen();
            // updateUSBDeviceList returned early while updateInProgress was set, so devices that
            // changed during the update are picked up now.
            triggerUSBDeviceRecheck();
        }
        /// <summary>
        /// Unpacks the zip into a new temporary folder, skipping entries with the listed
        /// extensions, __MACOSX entries and directory entries. It then requires exactly one
        /// update_bin folder and reads pkgid.txt from it. Returns true only when a first pkgid line
        /// was read; on an exception the temporary files are deleted.
        /// </summary>
        public bool extract(string filename)
        {
            bool extractionOK = false;
            print("Exrtracting " + filename + "\n");
            try
            {
                // The unique temporary file name is reused as a directory name, which is why the
                // file is deleted first.
                var tempFileName = Path.GetTempFileName();
                File.Delete(tempFileName);
                Directory.CreateDirectory(tempFileName);
                updateFolderPath = tempFileName;

                using (FileStream fs = new FileStream(filename, FileMode.Open))
                using (ZipArchive archive = new ZipArchive(fs))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (!entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith(".apk", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal) &&
                            (entry.Name.Length > 0))
                        {
                            // GetFullPath resolves ".." parts, so the prefix test below skips any
                            // entry that would land outside the extraction folder.
                            var destinationPath = Path.GetFullPath(Path.Combine(updateFolderPath, entry.FullName));
                            // http://snyk.io/vuln/SNYK-DOTNET-SYSTEMIOCOMPRESSION-559487
                            if (destinationPath.StartsWith(updateFolderPath, StringComparison.Ordinal))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                using (FileStream writestream = File.Create(destinationPath))
                                using (Stream readstream = entry.Open())
                                {
                                    readstream.CopyTo(writestream);
                                }
                            }
                        }
                    }
                }
                print(updateFolderPath+"\n");
                var directories = Directory.GetDirectories(updateFolderPath, "update_bin", SearchOption.AllDirectories);
                // Zero or several update_bin folders are both rejected, because the tool commands
                // rely on a single working directory.
                if (directories.Length != 1)
                {
                    print("ERROR: unknown update file structure\n");
                    pathCleanup();
                }
                else
                {
                    updateBinPath = directories[0];
                    string line;
                    using (StreamReader file = new StreamReader(Path.Combine(updateBinPath, "pkgid.txt")))
                    {
                        if ((line = file.ReadLine()) != null)
                        {
                            // The first line is read as hex; "01020304" gives 16909060. A non-hex
                            // line throws, and the catch below reports it.
                            extractedPkgid = Convert.ToUInt32(line, 16);
                            extractionOK = true;
                            print("Extraced pkgid: "+extractedPkgid+"\n");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                print("ERROR during processing update file ("+e.Message+")\n");
                pathCleanup();
            }
            return extractionOK;
        }
        /// <summary>
        /// Extracts a package chosen by the user and, once confirmed, updates all devices in
        /// development mode or otherwise the first listed one. Nothing is updated when no device is
        /// connected.
        /// </summary>
        public void updateLocal(string filename)
        {
            if (extract(filename))
            {
                if (FlexibleMessageBox.Show(C4updater.Properties.messages.DoLocalUpdate,
                                C4updater.Properties.messages.LocalUpdate,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true) == DialogResult.Yes)
                {
                    if (deviceList.Count > 0)
                    {
                        update(developmentMode ? null : deviceList[0].name);
                    }
                }
            }
            else
            {
                FlexibleMessageBox.Show(C4updater.Properties.messages.InvalidUpdate,
                    C4updater.Properties.messages.UpdateResults,
                    MessageBoxButtons.OK, MessageBoxIcon.Error, null, true);
            }
        }
        /// <summary>
        /// Deletes the extraction folder and the downloaded zip and resets their paths, so the next
        /// update downloads again.
        /// </summary>
        public void pathCleanup()
        {
            if (updateFolderPath != null)
            {
                Directory.Delete(updateFolderPath, true);
                updateFolderPath = null;
                updateBinPath = null;
            }
            if (zipFile != null)
            {
                File.Delete(zipFile);
                zipFile = null;
            }
        }

        /// <summary>
        /// Downloads the newest firmware package into a temporary file and returns whether the
        /// download finished; extraction happens in wc_DownloadCompleted. The update list is reused
        /// from the last search rather than fetched again.
        /// </summary>
        public async Task<bool> updateDownload()
        {
            pathCleanup();
            bool downloadCompleted = false;
            if (await updateCheckForUpdates())
            {
                if (newestUpdate != null)
                {
                    print("Downloading " + newestUpdate.name + "\n");
                    zipFile = Path.GetTempFileName();
                    // Download progress is reported as a percentage, so the bar maximum is set to
                    // 100.
                    ProgressSetMax(100);

                    using (var client = new HttpClientDownloadWithProgress(newestUpdate.path, zipFile))
                    {
                        client.DownloadProgressChanged += wc_DownloadProgressChanged;
                        client.DownloadFileCompleted += wc_DownloadCompleted;
                        downloadCompleted = await client.StartDownload();
                    }
                }
            }
            else
                print("Updates are not available\n");
            return downloadCompleted;
        }
        /// <summary>
        /// Mirrors download progress on the bar, from 0 to 100.
        /// </summary>
        void wc_DownloadProgressChanged(int progress)
        {
            ProgressSetValue(progress);
        }

        /// <summary>
        /// Extracts the package after a successful download, which sets updateBinPath for update,
        /// and resets the bar on every outcome.
        /// </summary>
        void wc_DownloadCompleted(bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode)
        {
            if (success)
            {
                print("Update downloaded, unpacking\n");
                if (!extract(zipFile))
                {
                    FlexibleMessageBox.Show(C4updater.Properties.messages.InvalidUpdate,
                        C4updater.Properties.messages.UpdateResults,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, null, true);
                }
            }
            else
            {
                print("No update available: "+ statusCode+"\n");
            }
            ProgressSetValue(0);
        }
        /// <summary>
        /// Kills every tracked child process, deletes temporary files and closes the log. A copy of
        /// the list is taken under the lock because Exited handlers remove entries while processes
        /// are being killed.
        /// </summary>
        public void cleanup()
        {
            List<Process> processes;
            lock (processList)
                processes = processList.ToList();
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch (Exception e) { }
            }
            try
            {
                pathCleanup();
            }
            catch (Exception e) { }
            log.Close();
        }

        public string getDeviceVersion()
        {
            String msg;
            if (deviceList.Count > 1)
            {
                msg = C4updater.Properties.messages.Multiple;
            }
            else if (deviceList.Count == 1)
            {
                var dev = deviceList[0];
                if (dev.version == INVALID_VERSION)
                {
                    msg = "N/A";
                }
                else
                {
                    msg = ((dev.version>>24)&0xff) + "." +
                        ((dev.version>>16)&0xff) + "." +
                        ((dev.version>>8)&0xff) + "." +
                        ((dev.version)&0xff);
                }
            }
            else
            {
                msg = "--";
            }
            return C4updater.Properties.messages.DeviceSwVersion + ": " + msg;
        }

        /// <summary>
        /// Shows the newest firmware's packed version in the same dotted form, or "--" when no list
        /// entry was found.
        /// </summary>
        public string getUpdateVersion()
        {
            String msg;
            if (newestUpdate != null)
            {
                msg = ((newestUpdate.version>>24)&0xff) + "." +
                    ((newestUpdate.version>>16)&0xff) + "." +
                    ((newestUpdate.version>>8)&0xff) + "." +
                    ((newestUpdate.version)&0xff);
            }
            else
            {
                msg = "--";
            }
            return C4updater.Properties.messages.AvailableVersion + ": " + msg;
        }
    }
}
