/*
 * Exercises the Cylerio application support end to end. CylerioRun gives each test a fresh,
 * uniquely named product folder under the user's local application data, builds CylerioApplication
 * instances over it, and polls with Eventually for work that background threads finish later. The
 * state tests check three things: saved state survives into a new instance, concurrent SetState
 * calls all land, and ViewState round-trips with either compression setting. VendorSiteTests
 * installs a loopback listener as the default web proxy, with a matching certificate callback, so
 * update and activation checks reach it and not the network; Dispose restores both settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Cylerio.Support;
using NORROREX.Library;
using Xunit;

// The tests change process-wide settings: WebRequest.DefaultWebProxy,
// ServicePointManager.ServerCertificateValidationCallback, ViewState.UseCompression, Parallel.NumberOfParallelTasks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProofsAndAlgorithms.Tests
{
    /// <summary>
    /// One program's folder under LocalApplicationData, as Start makes it, removed afterwards.
    /// </summary>
    public class CylerioRun : IDisposable
    {
        /// <summary>
        /// A fresh GUID per run keeps this run's folder apart from folders left by other runs; the
        /// "N" format gives 32 hex digits with no dashes, usable as a folder name.
        /// </summary>
        private readonly string product = "CylerioTest-" + Guid.NewGuid().ToString("N");

        private string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product); }
        }

        public CylerioApplication NewApp()
        {
            // The Settings subfolder is created up front because the tests expect the saved state
            // at StateFile inside it.
            Directory.CreateDirectory(Path.Combine(Folder, "Settings"));
            // Each call builds a separate application over the same folder, so a second call acts
            // as the program's next start and reads what the first one saved.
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
            // Polls every 50 ms. A condition already true returns at once. After more than 20
            // seconds of false results it returns false instead of throwing, leaving the assert to
            // the caller.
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
            // A state write still running may add a file while the folder is removed.
            Thread.Sleep(200);
            // Deletion is retried through Eventually because an IOException, for example from a
            // file still held by a background write, only means try again; any other exception
            // propagates.
            Assert.True(Eventually(() =>
            {
                try
                {
                    // Exists covers a run whose folder was never created or is already gone.
                    if (Directory.Exists(Folder))
                        Directory.Delete(Folder, true);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }));
        }
    }

    public class CylerioTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test and disposes it afterwards, so each test
        /// gets its own folder.
        /// </summary>
        private readonly CylerioRun run = new CylerioRun();

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void SavedStateIsReadByTheNextRun()
        {
            run.NewApp().SetState("Zoom", 150);
            // The state is written later on another thread, so the test waits until the file
            // exists and is not empty; the extra 200 ms lets a write in progress finish before a
            // new instance reads it.
            Assert.True(CylerioRun.Eventually(() => File.Exists(run.StateFile) && new FileInfo(run.StateFile).Length > 0));
            Thread.Sleep(200);
            // 100 is the default returned when Zoom is missing, so getting 150 shows the value
            // came from the file.
            Assert.Equal(150, run.NewApp().GetState("Zoom", 100));
        }

        [Fact]
        public void StateSetFromSeveralThreadsWhileItIsWrittenIsAllKept()
        {
            CylerioApplication app = run.NewApp();
            // Start reads the saved state first, on the UI thread.
            Assert.False(app.IsActivated);
            // Four threads each write 1000 keys of the form "t-i"; the 4000 keys are all distinct,
            // so every one must be found afterwards.
            Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 1000; i++)
                    app.SetState(t + "-" + i, i);
            })).ToArray();
            foreach (Thread thread in threads)
                thread.Start();
            foreach (Thread thread in threads)
                Assert.True(thread.Join(60000));
            // Each n maps back to thread n / 1000 and value n % 1000; for n = 2345 the key is
            // "2-345" and the expected value is 345. The default -1 exposes any lost write.
            Assert.All(Enumerable.Range(0, 4000), n => Assert.Equal(n % 1000, app.GetState(n / 1000 + "-" + n % 1000, -1)));

            // A key added while Serialize waits for the state's lock is written with the rest.
            ViewState state = new ViewState();
            state.State["Old"] = 1;
            MemoryStream ms = new MemoryStream();
            Exception error = null;
            Thread writer;
            // Holding the state object's monitor makes Serialize, started on another thread,
            // block; New is added only after that thread is seen waiting, and the lock is then
            // released.
            lock (state)
            {
                // Any exception is captured into error, because an exception on the worker thread
                // would not be seen by the asserts on this thread.
                writer = new Thread(() => { try { ViewState.Serialize(ms, state); } catch (Exception x) { error = x; } });
                writer.Start();
                // WaitSleepJoin is taken as the sign that the writer is blocked on the lock held
                // above.
                Assert.True(CylerioRun.Eventually(() => writer.ThreadState == System.Threading.ThreadState.WaitSleepJoin));
                state.State["New"] = 2;
            }
            Assert.True(writer.Join(10000));
            Assert.Null(error);
            // Reading back from a copy of the bytes shows that the key added under the lock is in
            // the written data.
            Assert.Equal(2, ViewState.Deserialize(new MemoryStream(ms.ToArray())).State["New"]);
        }

        [Fact]
        public void ViewStateRoundTripsWithAndWithoutCompression()
        {
            foreach (bool compress in new[] { true, false })
            {
                // UseCompression is static, so each pass sets it, and the finally block resets it
                // to true for later tests.
                ViewState.UseCompression = compress;
                try
                {
                    ViewState state = new ViewState();
                    state.State["Name"] = "disk";
                    // A DateTime checks that a non-string value survives the round trip unchanged.
                    state.State["When"] = new DateTime(2026, 1, 2);
                    MemoryStream ms = new MemoryStream();
                    ViewState.Serialize(ms, state);
                    // ToArray copies the written bytes into a new stream at position 0, so
                    // Deserialize reads from the start wherever Serialize left ms.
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
            // An empty entry, a string that is not Base64, and the Base64 of 16 arbitrary bytes
            // are each refused with the exact messages the test expects.
            Assert.Equal("Please enter a serial number.", app.Activate(""));
            Assert.Equal("Incorrect key.", app.Activate("not base64!"));
            Assert.Equal("Incorrect key.", app.Activate(Convert.ToBase64String(Encoding.ASCII.GetBytes("sixteen bytes!!!"))));
            // A key built with two layers of Encrypt, the inner one keyed by the product
            // namespace, is still expected to be refused.
            byte[] noMarker = Encryption.Encrypt("", Encryption.Encrypt("Cylerio.Test", Encoding.ASCII.GetBytes("Y*q-no-marker-here")));
            Assert.Equal("Incorrect key.", app.Activate(Convert.ToBase64String(noMarker)));
            Assert.False(app.IsActivated);

            // The asserts expect the remaining runs to be TrialTotalRuns minus the stored
            // TrialRuns: 3 with none stored, 3 - 2 = 1, and with 5 stored the count stops at 0
            // rather than going negative.
            Assert.Equal(3, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "2");
            Assert.Equal(1, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "5");
            Assert.Equal(0, app.TrialRunsRemaining);

            // After Deactivate the test expects LicenseData to read as "0" and the copy to be
            // inactive.
            app.Deactivate();
            Assert.False(app.IsActivated);
            Assert.Equal("0", app.GetState("LicenseData", null));
        }
    }

    /// <summary>
    /// Answers, as WebRequest.DefaultWebProxy, the requests meant for the vendor's site: https ones
    /// through the tunnel they ask for, with a certificate of the test's own that the test trusts.
    /// </summary>
    public class VendorSiteTests : IDisposable
    {
        /// <summary>
        /// Loaded once for the class; the TLS server side and the client's validation callback both
        /// use it.
        /// </summary>
        private static readonly X509Certificate2 certificate = LoadCertificate();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The process-wide proxy and validation callback are captured at construction so Dispose
        /// can put them back.
        /// </summary>
        private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        private readonly RemoteCertificateValidationCallback savedValidation = ServicePointManager.ServerCertificateValidationCallback;
        /// <summary>
        /// Set after each connection is handled, whether or not handling succeeded, so a test can
        /// wait for the server to have answered.
        /// </summary>
        private readonly ManualResetEvent answered = new ManualResetEvent(false);
        /// <summary>
        /// The XML served for the update path; while it is null that path answers 404.
        /// </summary>
        private string update;
        /// <summary>
        /// Counts every accepted connection, tunnels included; Interlocked is used because the
        /// listener thread writes it.
        /// </summary>
        private int requests;

        public VendorSiteTests()
        {
            listener.Start();
            // Port 0 let the OS choose a free port, and the proxy URL uses whatever port was
            // assigned, so WebRequest traffic goes to the listener.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            // Only a server certificate with the same hash as the test's own is accepted, which
            // lets the tunnel's TLS handshake succeed without a trusted chain.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetCertHashString() == certificate.GetCertHashString();
            // A background thread, so the blocked AcceptTcpClient does not keep the process alive.
            new Thread(Answer) { IsBackground = true }.Start();
        }

        private static X509Certificate2 LoadCertificate()
        {
            // The embedded resource is read into one array and the certificate is built from it.
            using (Stream pfx = typeof(VendorSiteTests).Assembly.GetManifestResourceStream("vendor.example.pfx"))
            {
                byte[] data = new byte[pfx.Length];
                pfx.Read(data, 0, data.Length);
                return new X509Certificate2(data, "");
            }
        }

        /// <summary>
        /// Reads one byte at a time until the blank line that ends the request head, or until end
        /// of stream. Stopping exactly there leaves the bytes that follow, such as the TLS
        /// handshake after a CONNECT, unread. Each byte is cast to char, so only ASCII heads come
        /// through intact.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                head.Append((char)b);
            return head.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Serves one connection at a time until Stop makes AcceptTcpClient throw, which ends the
        /// loop.
        /// </summary>
        private void Answer()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                Interlocked.Increment(ref requests);
                try
                {
                    using (client)
                    {
                        Stream stream = client.GetStream();
                        string request = ReadHead(stream);
                        // A CONNECT to port 443 is the proxy's https tunnel. It is acknowledged,
                        // TLS is negotiated on the same socket with the test certificate, and the
                        // inner head is read through it with an "https " prefix, so a plain http
                        // request can never match the update path.
                        if (request.StartsWith("CONNECT www.vendor.example:443 "))
                        {
                            Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                            SslStream tls = new SslStream(stream);
                            tls.AuthenticateAsServer(certificate);
                            stream = tls;
                            request = "https " + ReadHead(stream);
                        }
                        // Only an https GET for the update file gets content, and only while
                        // update is set; anything else gets a 404 with an empty body.
                        bool known = request.StartsWith("https GET /update/Cylerio.Test.xml ") && update != null;
                        string body = known ? update : "";
                        // Content-Length counts UTF-8 bytes rather than chars, and Connection:
                        // close tells the client not to reuse the socket, which is disposed right
                        // after.
                        Write(stream, "HTTP/1.1 " + (known ? "200 OK" : "404 Not Found") + "\r\nContent-Length: " +
                                      Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                    }
                }
                catch (Exception)
                {
                }
                // Also reached after a failed exchange, so a waiting test is not held for its full
                // timeout.
                answered.Set();
            }
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = savedProxy;
            ServicePointManager.ServerCertificateValidationCallback = savedValidation;
            // Stopping the listener makes the pending AcceptTcpClient throw, which ends Answer.
            listener.Stop();
        }

        /// <summary>
        /// Builds the update document the listener serves; the tests vary only the version.
        /// </summary>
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
                // The check completes on another thread, so UpdateIgnoreDate is polled until it
                // leaves its default.
                Assert.True(CylerioRun.Eventually(() => (DateTime)app.GetState("UpdateIgnoreDate", DateTime.MinValue) != DateTime.MinValue));
                // 1.3.0 is newer than the CurrentVersion of 1.2.0, so the release date from the
                // XML is expected to be recorded.
                Assert.Equal(new DateTime(2026, 11, 1), app.GetState("UpdateIgnoreDate", DateTime.MinValue));
            }
            using (CylerioRun run = new CylerioRun())
            {
                update = UpdateXml("1.2.0");
                // answered is still set from the first run, so it is reset for the wait below to
                // see only this run's request.
                answered.Reset();
                CylerioApplication app = run.NewApp();
                app.SetState("UpdateIgnoreDate", DateTime.MinValue);
                app.CheckUpdates(false);
                Assert.True(answered.WaitOne(20000));
                // The response is processed after the listener answers, so an extra second passes
                // before checking that the equal version 1.2.0 recorded nothing.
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
                // requests counts every connection since this instance was built, and each test
                // has its own instance, so 0 means no request was made in the half second after
                // CheckActivation.
                Assert.Equal(0, requests);
                Assert.False(app.IsActivated);
            }
        }
    }
}
