using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C4Updater.Tests
{
    public class DownloadTests
    {
        /* serves one request on 127.0.0.1 with the given status and body */
        static string Serve(HttpStatusCode status, byte[] body)
        {
            var listener = new HttpListener();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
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
                    whenCompleted = File.ReadAllBytes(file);
                    File.Delete(file);
                };
                Assert.True(await client.StartDownload());
            }
            Assert.Equal(1, completions);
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
                client.DownloadFileCompleted += (success, status, isSuccess) => { completedWith = success || isSuccess; statusCode = status; };
                Assert.False(await client.StartDownload());
            }
            File.Delete(file);
            Assert.False(completedWith);
            Assert.Equal(HttpStatusCode.NotFound, statusCode);
        }
    }

    public class MessageBoxTests
    {
        [Fact]
        public void ShowNullClosesOnlyTheBoxesAboutADevice()
        {
            var context = new WindowsFormsSynchronizationContext();
            DialogResult notice = DialogResult.None, deviceBox = DialogResult.None;
            bool noticeOpenAfterShowNull = false;
            context.Post(_ => notice = FlexibleMessageBox.Show("notice", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information, "http://127.0.0.1/", false), null);
            context.Post(_ => deviceBox = FlexibleMessageBox.Show("device", "Device", MessageBoxButtons.YesNo, MessageBoxIcon.Question, null, true), null);
            context.Post(_ => FlexibleMessageBox.Show((string)null), null);
            context.Post(_ =>
            {
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                noticeOpenAfterShowNull = open.Any(f => f.Text == "Notice") && !open.Any(f => f.Text == "Device");
                open.Single(f => f.Text == "Notice").Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }, null);
            for (var end = DateTime.Now.AddSeconds(10); notice == DialogResult.None && DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
            Assert.True(noticeOpenAfterShowNull);
            Assert.NotEqual(DialogResult.Yes, deviceBox);
            Assert.NotEqual(DialogResult.None, deviceBox);
            Assert.Equal(DialogResult.OK, notice);
        }
    }
}
