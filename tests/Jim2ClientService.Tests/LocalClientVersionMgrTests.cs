/*
 * Tests LocalClientVersionMgr directly over a temp base folder. A build is uploaded under the
 * token from NewVersion by calling StartNewFile, WriteFile and CloseFile for each file and then
 * VersionDone, and the tests check the resulting folders on disk. The cases are: finding a build
 * by exe size and file version, refusing a second update and a path outside the folder, moving
 * earlier installs of the same build aside, and a new manager resuming an unfinished update.
 */
using System;
using System.IO;
using Xunit;

namespace Dorvibex.Jim2.Bootstrap.Tests
{
    public class LocalClientVersionMgrTests : IDisposable
    {
        // the test assembly is built with file version 1.0.0.42
        static readonly byte[] ms_abClientExe = File.ReadAllBytes(typeof(LocalClientVersionMgrTests).Assembly.Location);
        /// <summary>
        /// A fixed timestamp is passed as the file time to StartNewFile and CloseFile, so that a
        /// resumed update can compare against it.
        /// </summary>
        static readonly DateTime ms_dtModified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        readonly string m_sBase = Path.Combine(Path.GetTempPath(), "jim2-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(m_sBase, true);
        }

        /// <summary>
        /// Uploads abData as the client exe of build iBuild, using the full token sequence. Every
        /// call must carry the token that NewVersion returned.
        /// </summary>
        static void Install(LocalClientVersionMgr mgr, int iBuild, byte[] abData)
        {
            int iToken = mgr.NewVersion(iBuild);
            // False here means the file has to be written. Compare the resume test, where true
            // lets the test skip the write.
            Assert.False(mgr.StartNewFile(iToken, LocalClientVersionMgr.Jim2ClientExe, ms_dtModified));
            // in two pieces, each from the start of its buffer
            int iHalf = abData.Length / 2;
            // Example: for 5 bytes, iHalf is 2, the first write sends 2 bytes and abRest holds the
            // other 3.
            byte[] abRest = new byte[abData.Length - iHalf];
            Array.Copy(abData, iHalf, abRest, 0, abRest.Length);
            mgr.WriteFile(iToken, abData, iHalf);
            mgr.WriteFile(iToken, abRest, abRest.Length);
            mgr.CloseFile(iToken, ms_dtModified);
            mgr.VersionDone(iToken);
        }

        [Fact]
        public void InstalledBuildIsFoundBySizeAndFileVersion()
        {
            LocalClientVersionMgr mgr = new LocalClientVersionMgr(m_sBase);
            mgr.Ping();
            Install(mgr, 42, ms_abClientExe);
            Install(mgr, 43, ms_abClientExe);

            string sExePath;
            // The match needs the exact byte count: the same build with Length + 1 is refused on
            // the next line, and build 44 was never installed.
            Assert.True(mgr.IsVersionInstalled(42, ms_abClientExe.Length, out sExePath));
            Assert.Equal(ms_abClientExe, File.ReadAllBytes(sExePath));
            Assert.False(mgr.IsVersionInstalled(42, ms_abClientExe.Length + 1, out sExePath));
            // the folder of build 43 holds an exe of build 42
            Assert.False(mgr.IsVersionInstalled(43, ms_abClientExe.Length, out sExePath));
            Assert.False(mgr.IsVersionInstalled(44, ms_abClientExe.Length, out sExePath));
        }

        [Fact]
        public void SecondNewVersionAndNameOutsideTheFolderAreRefused()
        {
            LocalClientVersionMgr mgr = new LocalClientVersionMgr(m_sBase);
            int iToken = mgr.NewVersion(42);
            // A second NewVersion while the first update is still open throws.
            Exception ex = Assert.Throws<Exception>(() => mgr.NewVersion(43));
            Assert.Equal("New version already in progress", ex.Message);
            // A "../" name is refused, and the next assertion shows nothing was written outside
            // the base folder.
            ex = Assert.Throws<Exception>(() => mgr.StartNewFile(iToken, "../escaped.txt", ms_dtModified));
            Assert.Equal("Invalid file name", ex.Message);
            Assert.False(File.Exists(Path.Combine(m_sBase, "escaped.txt")));
            // the failed step ended that update, so the next one may start
            Install(mgr, 43, new byte[] { 1 });
        }

        [Fact]
        public void ReinstallMovesThePreviousBuildAside()
        {
            LocalClientVersionMgr mgr = new LocalClientVersionMgr(m_sBase);
            Install(mgr, 42, new byte[] { 1 });
            Install(mgr, 42, new byte[] { 2 });
            Install(mgr, 42, new byte[] { 3 });

            // The first reinstall moved 42 to 42_old, and the second found 42_old taken and used
            // 42_old0.
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(m_sBase, "42_old", LocalClientVersionMgr.Jim2ClientExe)));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(m_sBase, "42_old0", LocalClientVersionMgr.Jim2ClientExe)));
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(m_sBase, "42", LocalClientVersionMgr.Jim2ClientExe)));
            // No 42_temp folder is left once VersionDone has run.
            Assert.False(Directory.Exists(Path.Combine(m_sBase, "42_temp")));
        }

        [Fact]
        public void RestartedServiceResumesAnInterruptedInstall()
        {
            LocalClientVersionMgr mgr = new LocalClientVersionMgr(m_sBase);
            int iToken = mgr.NewVersion(42);
            foreach (string sName in new[] { "a.dll", "b.dll" })
            {
                mgr.StartNewFile(iToken, sName, ms_dtModified);
                mgr.WriteFile(iToken, new byte[] { 1 }, 1);
                mgr.CloseFile(iToken, ms_dtModified);
            }

            // A new manager over the same folder stands for a restarted service. The first update
            // never reached VersionDone.
            mgr = new LocalClientVersionMgr(m_sBase);
            iToken = mgr.NewVersion(42);
            // a.dll was closed earlier with the same time, so StartNewFile returns true and no
            // write follows. b.dll is asked for with a different time, returns false, and is
            // written again.
            Assert.True(mgr.StartNewFile(iToken, "a.dll", ms_dtModified));
            Assert.False(mgr.StartNewFile(iToken, "b.dll", ms_dtModified.AddMinutes(1)));
            mgr.WriteFile(iToken, new byte[] { 2 }, 1);
            mgr.CloseFile(iToken, ms_dtModified.AddMinutes(1));
            mgr.VersionDone(iToken);

            // a.dll keeps the byte from the first run, and b.dll holds the new one.
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(m_sBase, "42", "a.dll")));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(m_sBase, "42", "b.dll")));
        }
    }
}
