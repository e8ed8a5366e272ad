/*
 * Drives the running service end to end through the shared fixture. A client talks to the LSP
 * broker through shared memory and three named events. The database guard is tested by deleting
 * and renaming the sites database. The updater is pointed at a local Python server through the
 * default web proxy. The timer's shared memory is read before the service is stopped. The tests
 * run in declaration order, because the last one calls OnStop and the others need the workers
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Broker;
using GLProtector.Helpers;
using GoldLimiterShared.Helpers;
using SiteUpdate;
using TimeSyncService;
using Xunit;

namespace ServiceHost.Tests
{
    /// <summary>
    /// The orderer is named by type and assembly strings, so these must match DeclarationOrder's
    /// namespace and the test assembly's name.
    /// </summary>
    [TestCaseOrderer("ServiceHost.Tests.DeclarationOrder", "ServiceHost.Tests")]
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        /// <summary>
        /// xUnit builds one ServiceFixture for the whole class, so the service is started once and
        /// shared by all the tests.
        /// </summary>
        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LspClientWritesAndReadsAFileThroughTheBroker()
        {
            var client = new LspClient();
            // The file lies under the program folder, since the broker refuses paths outside it,
            // as the end of this test shows.
            string path = Path.Combine(FileHelper.ApplicationProgramDataFolder, Guid.NewGuid() + ".bin");
            byte[] data = Encoding.ASCII.GetBytes("brokered bytes");

            Assert.Equal(1, client.Open(path, FileMode.CreateNew));
            // Operation 3 takes a byte count and then the bytes; here that is the 14 bytes of
            // "brokered bytes".
            Assert.Equal(1, client.Send(3, m => { m.Write(data.Length); m.Write(data, data.Length); }));
            // Operation 4 takes a long offset and an int origin; moving to offset 0 lets the
            // following read see the bytes just written.
            Assert.Equal(1, client.Send(4, m => { m.Write(0L); m.Write((int)SeekOrigin.Begin); }));
            byte[] read = null;
            // The answer holds the status, then a count, then that many bytes; the request asks
            // for up to 100 bytes, and all 14 come back.
            Assert.Equal(1, client.Send(5, m => m.Write(100), m => read = m.ReadBytes(m.ReadInt())));
            Assert.Equal(data, read);
            // A negative size fails, and the broker goes on serving.
            Assert.Equal(0, client.Send(5, m => m.Write(-1)));
            // Operation 2 ends the stream on this key, after which the file on disk holds the
            // written bytes.
            Assert.Equal(1, client.Send(2, m => { }));
            Assert.Equal(data, File.ReadAllBytes(path));

            // A read larger than the shared memory gets what fits after the answer's status and size.
            File.WriteAllBytes(path, new byte[150000]);
            // Each Open here uses a new key, so it does not reach the stream that an earlier key
            // named.
            client.Key += 1;
            Assert.Equal(1, client.Open(path, FileMode.Open));
            Assert.Equal(1, client.Send(5, m => m.Write(200000), m => read = m.ReadBytes(m.ReadInt())));
            // 102400 bytes of shared memory, less 4 for the status and 4 for the count, leave
            // 102392 of the 150000 requested.
            Assert.Equal(102400 - 8, read.Length);
            Assert.Equal(1, client.Send(2, m => { }));
            File.Delete(path);

            // Files outside the program's folder are not opened, and reads on that key fail.
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            client.Key += 1;
            // The path is in the temp folder, so the broker answers 0 and never creates the file.
            Assert.Equal(0, client.Open(outside, FileMode.CreateNew));
            Assert.False(File.Exists(outside));
            // No stream was opened under this key, so the read fails.
            Assert.Equal(0, client.Send(5, m => m.Write(100)));
        }

        [Fact]
        public void GuardRestoresDeletedOrRenamedDatabaseFromBackup()
        {
            // Fresh GUID bytes can't match a database left by an earlier run.
            byte[] backup = Guid.NewGuid().ToByteArray();
            // The backup is written first so the guard has a source to restore from.
            File.WriteAllBytes(FileHelper.BackupSitesDatabaseLocation, backup);
            File.WriteAllBytes(FileHelper.SitesDatabaseLocation, backup);

            File.Delete(FileHelper.SitesDatabaseLocation);
            Assert.True(WaitForDatabase(backup));

            string moved = FileHelper.SitesDatabaseLocation + ".moved";
            // File.Move throws if the target exists, and File.Delete does nothing when the file is
            // missing.
            File.Delete(moved);
            File.Move(FileHelper.SitesDatabaseLocation, moved);
            Assert.True(WaitForDatabase(backup));
            File.Delete(moved);
        }

        [Fact]
        public void UpdaterInstallsServedDatabaseAndIgnoresBadVersion()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            byte[] served = Guid.NewGuid().ToByteArray();
            // The version file holds long.MaxValue as text, and the first check must install the
            // sites file served beside it.
            File.WriteAllText(Path.Combine(folder, "sites_version.txt"), long.MaxValue.ToString());
            File.WriteAllBytes(Path.Combine(folder, "sites.db"), served);

            int port = FreePort();
            string script = Path.Combine(RepoRoot(), "stubs", "update_server.py");
            // The script gets the served folder and the port; UseShellExecute is false so python3
            // is started directly.
            using (Process server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}", script, folder, port)) { UseShellExecute = false }))
            {
                try
                {
                    // Requests are sent only after the server accepts connections.
                    Assert.True(WaitUntil(() => Accepts(port)));
                    // WebRequest calls with no proxy of their own now go through the local server,
                    // whatever host they name.
                    WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);

                    // The update check is called directly instead of waiting for the updater
                    // worker.
                    SiteDatabaseUpdater.GetInstance().CheckForUpdate();
                    Assert.Equal(served, File.ReadAllBytes(FileHelper.SitesDatabaseLocation));

                    // After a version that isn't a number, the database must still hold the bytes
                    // installed before.
                    File.WriteAllText(Path.Combine(folder, "sites_version.txt"), "not a number");
                    File.WriteAllBytes(Path.Combine(folder, "sites.db"), new byte[] { 1, 2, 3 });
                    SiteDatabaseUpdater.GetInstance().CheckForUpdate();
                    Assert.Equal(served, File.ReadAllBytes(FileHelper.SitesDatabaseLocation));
                }
                finally
                {
                    // Killing the server in finally stops it outliving a failed assertion.
                    server.Kill();
                }
            }
        }

        // Declared last: it stops the service.
        [Fact]
        public void TimerPublishesUnixSecondsUntilStopped()
        {
            // CreateOrOpen attaches to the block the timer worker writes to, using the same name.
            var memory = new SharedMemoryHelper("Global\\AxiomTimerService", 1024);
            memory.Create();
            long published = 0;
            // The timer writes a long at offset 0, so polling waits until it is no longer 0.
            Assert.True(WaitUntil(() => { memory.SeekToBegin(); published = memory.ReadLong(); return published != 0; }));
            // Unix seconds come from UTC, and a 5-second margin either side allows for polling
            // delay.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.InRange(published, now - 5, now + 5);
            memory.Close();

            // OnStop is reached through the fixture's reflection call. The first sleep gives the
            // workers time to stop, and the value must then stay the same for 2 more seconds.
            fixture.Call("OnStop");
            Thread.Sleep(1500);
            decimal stopped = TimeTracker.GetInstance().GetCurrentValue();
            Thread.Sleep(2000);
            Assert.Equal(stopped, TimeTracker.GetInstance().GetCurrentValue());
        }

        private static bool WaitForDatabase(byte[] expected)
        {
            // An IOException, which includes a file that is missing or being rewritten, counts as
            // not yet restored, so polling goes on.
            return WaitUntil(() =>
            {
                try
                {
                    return File.ReadAllBytes(FileHelper.SitesDatabaseLocation).SequenceEqual(expected);
                }
                catch (IOException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, so a condition gets about 10 seconds before the
        /// wait returns false.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and released for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Accepts(int port)
        {
            try
            {
                // A refused connection throws SocketException, which means the server is not
                // listening yet.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up from the test output folder until it finds ServiceHost.csproj. If it reaches
        /// the root, GetDirectoryName returns null and Path.Combine throws ArgumentNullException.
        /// </summary>
        private static string RepoRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "ServiceHost.csproj")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        /// <summary>
        /// An LSP client, played in-process: Mono shares named events and memory maps within one process only.
        /// </summary>
        private class LspClient
        {
            /// <summary>
            /// Starting from TickCount gives keys that differ between runs.
            /// </summary>
            public int Key = Environment.TickCount;
            /// <summary>
            /// The name and the 102400-byte size must match the broker's block; that size caps
            /// every answer.
            /// </summary>
            private readonly SharedMemoryHelper memory = new SharedMemoryHelper("Global\\AxiomLSPBroker", 102400);
            /// <summary>
            /// memoryUpdated announces a request, responseUpdated announces the answer, and ack
            /// tells the broker the answer has been read.
            /// </summary>
            private EventWaitHandle memoryUpdated, responseUpdated, ack;

            public LspClient()
            {
                memory.Create();
                // The broker creates these events on its own thread, so opening is retried until
                // they exist.
                Assert.True(WaitUntil(() =>
                {
                    try
                    {
                        memoryUpdated = EventWaitHandle.OpenExisting("LSPBrokerMemoryUpdated");
                        responseUpdated = EventWaitHandle.OpenExisting("LSPBrokerResponseUpdated");
                        ack = EventWaitHandle.OpenExisting("LSPBrokerAck");
                        return true;
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        return false;
                    }
                }));
            }

            public int Open(string path, FileMode mode)
            {
                byte[] name = Encoding.Unicode.GetBytes(path);
                // The arguments are mode, access, share, an int 0, the path length in characters,
                // and then the UTF-16 bytes; a 40-character path sends 80 bytes.
                return Send(1, m => { m.Write((int)mode); m.Write((int)FileAccess.ReadWrite); m.Write((int)FileShare.None); m.Write(0); m.Write(path.Length); m.Write(name, name.Length); });
            }

            /// <summary>
            /// Writes the operation, the stream key and the arguments, and returns the answer's first int.
            /// </summary>
            public int Send(int operation, Action<SharedMemoryHelper> arguments, Action<SharedMemoryHelper> readAnswer = null)
            {
                // Each request begins at offset 0 with a 12-byte header: operation, key and
                // process id.
                memory.SeekToBegin();
                memory.Write(operation);
                memory.Write(Key);
                memory.Write(Process.GetCurrentProcess().Id);
                arguments(memory);
                memoryUpdated.Set();
                // The request fails if no answer comes within 5 seconds.
                Assert.True(responseUpdated.WaitOne(5000));
                // The answer overwrites the request from offset 0, starting with its status.
                memory.SeekToBegin();
                int answer = memory.ReadInt();
                if (answer == 1 && readAnswer != null)
                {
                    readAnswer(memory);
                }
                // The ack is sent only after the answer has been read, success or not.
                ack.Set();
                return answer;
            }
        }
    }
}
