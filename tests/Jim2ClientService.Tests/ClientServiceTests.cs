/*
 * Runs the client service through HpnService.ServiceMain, with the console streams swapped for
 * in-memory ones, and checks its private state by reflection: the service instance, its
 * ServiceHost, its interactive thread and its event log. Each test instance gets its own temp base
 * folder, which is written into a static field of ClientService before the run. The interactive
 * thread reads its answers from ConsoleInput, so it blocks until the test sends a line. Dispose
 * puts the standard console streams back and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace Dorvibex.Jim2.Bootstrap.Tests
{
    /// <summary>
    /// Starts the service as Program.Main does; all tests that use the console are here,
    /// so that xunit runs them one after the other.
    /// </summary>
    public class ClientServiceTests : IDisposable
    {
        /// <summary>
        /// Static and Instance are both included, so one constant reads static fields (null target)
        /// as well as instance fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// xunit creates a new class instance for each test, so every test gets a fresh, unique
        /// folder.
        /// </summary>
        readonly string m_sBase = Path.Combine(Path.GetTempPath(), "jim2-" + Guid.NewGuid().ToString("N"));
        readonly ConsoleInput m_Input = new ConsoleInput();
        readonly StringWriter m_Output = new StringWriter();
        readonly StringWriter m_Error = new StringWriter();

        public ClientServiceTests()
        {
            Directory.CreateDirectory(m_sBase);
            // This must happen before ServiceMain, so that the service run started by the test
            // works inside the temp folder.
            typeof(ClientService).GetField("ms_sBaseDirectory", Private).SetValue(null, m_sBase);
            // The console is swapped before any service run, so prompts read from m_Input and
            // replies land in the two writers.
            Console.SetIn(m_Input);
            Console.SetOut(m_Output);
            Console.SetError(m_Error);
        }

        public void Dispose()
        {
            // AutoFlush makes later writes appear without an explicit flush.
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            // The recursive delete also removes any build folders the service left behind.
            Directory.Delete(m_sBase, true);
        }

        /// <summary>
        /// The type t must be the declaring type, because GetField with these flags does not return
        /// private fields of base classes. That is why Service reads through HpnService and Host
        /// reads through ClientService.
        /// </summary>
        static object Field(object o, Type t, string sName)
        {
            return t.GetField(sName, Private).GetValue(o);
        }

        static ClientService Service
        {
            get { return (ClientService)Field(null, typeof(HpnService), "m_Service"); }
        }

        static ServiceHost Host
        {
            get { return (ServiceHost)Field(Service, typeof(ClientService), "m_Servicehost"); }
        }

        /// <summary>
        /// Sends "q" to ask to quit and "y" to confirm. The join then waits up to 10 seconds for
        /// the interactive thread to end, and the test fails if it does not.
        /// </summary>
        void Quit()
        {
            m_Input.Send("q");
            m_Input.Send("y");
            Assert.True(((Thread)Field(Service, typeof(HpnService), "m_threadInteractive")).Join(10000));
        }

        [Fact]
        public void InteractiveRunHostsTheVersionMgrUntilQuitIsConfirmed()
        {
            // ServiceMain returns 0 while the interactive thread keeps the host open.
            Assert.Equal(0, HpnService.ServiceMain(typeof(ClientService), new[] { "-interactive" }));
            ServiceHost host = Host;
            Assert.Equal(CommunicationState.Opened, host.State);
            Assert.Equal(new Uri("net.pipe://localhost/DorvibexBusiness/Jim2LocalService/VersionMgr"), host.Description.Endpoints[0].Address.Uri);

            m_Input.Send("q");
            m_Input.Send("n");
            // Three calls means the "q" and "n" answers were read and a third ReadLine has begun.
            // That third call shows "n" was handled, so the output check cannot run too early.
            m_Input.WaitForCalls(3);
            Assert.Contains("server is continuing", m_Output.ToString());
            Assert.Equal(CommunicationState.Opened, host.State);

            Quit();
            Assert.Equal(CommunicationState.Closed, host.State);
        }

        [Fact]
        public void StartRemovesOldBuilds()
        {
            // Expected result: 40_old and 41 are removed and 42_temp and 43 stay, even though 41
            // and 42_temp are given the same age.
            foreach (string sDir in new[] { "40_old", "41", "42_temp", "43" })
            {
                Directory.CreateDirectory(Path.Combine(m_sBase, sDir));
            }
            foreach (string sDir in new[] { "41", "42_temp" })
            {
                DateTime dtAged = DateTime.UtcNow.AddDays(-31);
                Directory.SetCreationTimeUtc(Path.Combine(m_sBase, sDir), dtAged);
                Directory.SetLastWriteTimeUtc(Path.Combine(m_sBase, sDir), dtAged);
            }

            Assert.Equal(0, HpnService.ServiceMain(typeof(ClientService), new[] { "-interactive" }));
            Quit();

            Assert.Equal(new[] { "42_temp", "43" }, Array.ConvertAll(Directory.GetDirectories(m_sBase), Path.GetFileName));
        }

        [Fact]
        public void BadArgumentIsRefusedAndNothingStarts()
        {
            // An unknown argument still returns 0. The error goes to stderr, and Host and
            // m_EventLog stay null, which shows nothing was started.
            Assert.Equal(0, HpnService.ServiceMain(typeof(ClientService), new[] { "-bogus" }));
            Assert.Contains("Invalid command line argument: -bogus", m_Error.ToString());
            Assert.Null(Host);
            Assert.Null(Field(Service, typeof(HpnService), "m_EventLog"));
        }

        [Fact]
        public void InstallAndUninstallRunToTheEnd()
        {
            Assert.Equal(0, HpnService.ServiceMain(typeof(ClientService), new[] { "-install" }));
            Assert.Equal(0, HpnService.ServiceMain(typeof(ClientService), new[] { "-uninstall" }));
            // Neither -install nor -uninstall writes to standard output.
            Assert.Equal("", m_Output.ToString());
        }

        /// <summary>
        /// Console input that the test types line by line
        /// </summary>
        class ConsoleInput : TextReader
        {
            /// <summary>
            /// ReadLine blocks in Take until Send adds a line.
            /// </summary>
            readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();
            int m_iCalls;

            public void Send(string sLine)
            {
                m_Lines.Add(sLine);
            }

            public void WaitForCalls(int iCalls)
            {
                // SpinUntil returns false after 10 seconds, so the assertion fails instead of
                // hanging. Volatile.Read is used because the count is raised on the service
                // thread.
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref m_iCalls) >= iCalls, 10000));
            }

            public override string ReadLine()
            {
                // The count rises before Take, so a call that is still waiting already counts.
                // That is how WaitForCalls sees the service waiting for its next line.
                Interlocked.Increment(ref m_iCalls);
                return m_Lines.Take();
            }
        }
    }
}
