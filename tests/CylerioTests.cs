using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Cylerio.Support;
using NORROREX.Library;
using Xunit;

// The tests change process-wide settings: WebRequest.DefaultWebProxy, ViewState.UseCompression,
// Parallel.NumberOfParallelTasks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProofsAndAlgorithms.Tests
{
    /// <summary>
    /// One program's folder under LocalApplicationData, as Start makes it, removed afterwards.
    /// </summary>
    public class CylerioRun : IDisposable
    {
        private readonly string product = "CylerioTest-" + Guid.NewGuid().ToString("N");

        private string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product); }
        }

        public CylerioApplication NewApp()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Settings"));
            return new CylerioApplication
            {
                Product = product,
                ProductNamespace = "Cylerio.Test",
                CurrentVersion = new Version(1, 2, 0),
                AssemblyPath = typeof(CylerioRun).Assembly.Location,
                TrialTotalRuns = 3,
            };
        }

        public string StateFile
        {
            get { return Path.Combine(Folder, "Settings", "ViewState.bin"); }
        }

        /// <summary>
        /// Waits up to 20 seconds for what the background threads do.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > 20)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Thread.Sleep(200);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }

    public class CylerioTests : IDisposable
    {
        private readonly CylerioRun run = new CylerioRun();

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void SavedStateIsReadByTheNextRun()
        {
            run.NewApp().SetState("Zoom", 150);
            Assert.True(CylerioRun.Eventually(() => File.Exists(run.StateFile) && new FileInfo(run.StateFile).Length > 0));
            Thread.Sleep(200);
            Assert.Equal(150, run.NewApp().GetState("Zoom", 100));
        }

        [Fact]
        public void ViewStateRoundTripsWithAndWithoutCompression()
        {
            foreach (bool compress in new[] { true, false })
            {
                ViewState.UseCompression = compress;
                try
                {
                    ViewState state = new ViewState();
                    state.State["Name"] = "disk";
                    state.State["When"] = new DateTime(2026, 1, 2);
                    MemoryStream ms = new MemoryStream();
                    ViewState.Serialize(ms, state);
                    ViewState back = ViewState.Deserialize(new MemoryStream(ms.ToArray()));
                    Assert.Equal("disk", back.State["Name"]);
                    Assert.Equal(new DateTime(2026, 1, 2), back.State["When"]);
                }
                finally
                {
                    ViewState.UseCompression = true;
                }
            }
        }

        [Fact]
        public void ActivationRefusesBadKeysAndTrialRunsStopAtZero()
        {
            CylerioApplication app = run.NewApp();
            Assert.False(app.IsActivated);
            Assert.Equal("Please enter a serial number.", app.Activate(""));
            Assert.Equal("Incorrect key.", app.Activate("not base64!"));
            Assert.Equal("Incorrect key.", app.Activate(Convert.ToBase64String(Encoding.ASCII.GetBytes("sixteen bytes!!!"))));
            byte[] noMarker = Encryption.Encrypt("", Encryption.Encrypt("Cylerio.Test", Encoding.ASCII.GetBytes("Y*q-no-marker-here")));
            Assert.Equal("Incorrect key.", app.Activate(Convert.ToBase64String(noMarker)));
            Assert.False(app.IsActivated);

            Assert.Equal(3, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "2");
            Assert.Equal(1, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "5");
            Assert.Equal(0, app.TrialRunsRemaining);

            app.Deactivate();
            Assert.False(app.IsActivated);
            Assert.Equal("0", app.GetState("LicenseData", null));
        }
    }

    /// <summary>
    /// Answers, through WebRequest.DefaultWebProxy, the requests meant for the vendor's site.
    /// </summary>
    public class VendorSiteTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        private readonly ManualResetEvent answered = new ManualResetEvent(false);
        private string update;
        private int requests;

        public VendorSiteTests()
        {
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/");
            new Thread(Answer) { IsBackground = true }.Start();
        }

        private void Answer()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                Interlocked.Increment(ref requests);
                bool known = context.Request.RawUrl == "http://www.vendor.example/update/Cylerio.Test.xml" && update != null;
                context.Response.StatusCode = known ? 200 : 404;
                byte[] data = Encoding.UTF8.GetBytes(known ? update : "");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                answered.Set();
            }
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = savedProxy;
            listener.Close();
        }

        private static string UpdateXml(string version)
        {
            return "<?xml version=\"1.0\"?><Update><ReleaseDate>2026-11-01T00:00:00</ReleaseDate><Version>" + version +
                   "</Version><ReleaseNotes>Faster.</ReleaseNotes><URL>http://www.vendor.example/download</URL></Update>";
        }

        [Fact]
        public void ANewerVersionRecordsItsReleaseDateAndAnOlderNothing()
        {
            using (CylerioRun run = new CylerioRun())
            {
                update = UpdateXml("1.3.0");
                CylerioApplication app = run.NewApp();
                // The check's own default, set first, so that reading it here adds nothing.
                app.SetState("UpdateIgnoreDate", DateTime.MinValue);
                app.CheckUpdates(false);
                Assert.True(CylerioRun.Eventually(() => (DateTime)app.GetState("UpdateIgnoreDate", DateTime.MinValue) != DateTime.MinValue));
                Assert.Equal(new DateTime(2026, 11, 1), app.GetState("UpdateIgnoreDate", DateTime.MinValue));
            }
            using (CylerioRun run = new CylerioRun())
            {
                update = UpdateXml("1.2.0");
                answered.Reset();
                CylerioApplication app = run.NewApp();
                app.SetState("UpdateIgnoreDate", DateTime.MinValue);
                app.CheckUpdates(false);
                Assert.True(answered.WaitOne(20000));
                Thread.Sleep(1000);
                Assert.Equal(DateTime.MinValue, app.GetState("UpdateIgnoreDate", DateTime.MinValue));
            }
        }

        [Fact]
        public void CheckActivationOfACopyThatIsNotActivatedCallsNoServer()
        {
            using (CylerioRun run = new CylerioRun())
            {
                CylerioApplication app = run.NewApp();
                app.CheckActivation();
                Thread.Sleep(500);
                Assert.Equal(0, requests);
                Assert.False(app.IsActivated);
            }
        }
    }
}
