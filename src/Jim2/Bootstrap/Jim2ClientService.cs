using System;
using System.Collections.Generic;
using System.Linq;
using Dorvibex;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.IO;

namespace Dorvibex.Jim2.Bootstrap
{
    class Program
    {
        #region
        /// <summary>
        /// The process exit code is whatever ServiceMain returns.
        /// </summary>
        static int Main(string[] args)
        {
            return HpnService.ServiceMain(typeof(ClientService), args);
        }
        #endregion
    }

    /// <summary>
    /// One instance serves every call, so the transfer state in its fields is shared by all clients
    /// and only one transfer runs at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class LocalClientVersionMgr : ILocalClientVersionMgr
    {
        public const string Jim2ClientExe = "Jim2Client.exe";
        string m_BaseInstallDirectory;
        int m_iNewBuild;
        string m_sNewVersionDir;
        string m_sCurFileName;
        Stream m_CurFileStream;
        #region // Constructor
        public LocalClientVersionMgr(string sBaseInstallDirectory)
        {
            m_BaseInstallDirectory = sBaseInstallDirectory;
        }

        #endregion
        /// <summary>
        /// sExePath is always set, even when false is returned. Returns true only when the build
        /// directory exists, the exe's file private part equals iBuild, and its size equals
        /// lFileSize. Any exception gives false, so the client reinstalls.
        /// </summary>
        public bool IsVersionInstalled(int iBuild, long lFileSize, out string sExePath)
        {
            //
            // 1) Build the path to the client exe for this build
            sExePath = Path.Combine(m_BaseInstallDirectory, iBuild.ToString(), Jim2ClientExe);

            //
            // 2) See if the build number is installed
            if (Directory.Exists(Path.Combine(m_BaseInstallDirectory, iBuild.ToString())))
            {
                try
                {
                    //
                    // 3) See if the file version matches the build
                    
                    System.IO.FileInfo oFileInfo = new System.IO.FileInfo(sExePath);
                    System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(sExePath);
                    // FilePrivatePart is the fourth version field: version 1.2.3.4567 matches
                    // build 4567 only.
                    if (iBuild != version.FilePrivatePart)
                    {
                        return false;
                    }

                    //
                    // 4) See if the sizes of the files match 
                    if (oFileInfo.Length != lFileSize)
                    {
                        return false;
                    }
                    return true;
                }
                catch(Exception)
                {
                    //
                    // any problems, force a re-install
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A non-null m_sNewVersionDir marks a transfer in progress; VersionDone or any failed step
        /// clears it. Build 512 uses "&lt;base&gt;\512_temp". CreateDirectory keeps an existing
        /// folder, so files from an earlier attempt remain and can be skipped.
        /// </summary>
        public int NewVersion(int iBuild)
        {
            lock (this)
            {
                //
                // can only have updates of one client being installed
                // at once
                if (null != m_sNewVersionDir)
                {
                    throw (new Exception("New version already in progress"));
                }
                //
                // set up our state variables for this process
                m_iNewBuild = iBuild;
                m_sNewVersionDir = Path.Combine(m_BaseInstallDirectory, iBuild.ToString()) + "_temp";
                Directory.CreateDirectory(m_sNewVersionDir);
            }
            //
            // return a fixed token
            return 123;
        }

        /// <summary>
        /// Returns true when the file already exists with the same last write time, meaning the
        /// caller skips it. False means a new stream is open; it must get WriteFile calls and then
        /// CloseFile. Any exception, including a call without NewVersion, abandons the transfer and
        /// rethrows.
        /// </summary>
        public bool StartNewFile(int iToken, string sName, DateTime dtModified)
        {
            try
            {
                string sFileName = Path.Combine(m_sNewVersionDir, sName);
                // Rejects names that climb out of the temp directory, such as "..\x.dll".
                if (false == pv_IsInsideDirectory(m_sNewVersionDir, sFileName))
                {
                    throw (new Exception("Invalid file name"));
                }
                // the previous file may never have been closed
                pv_DisposeCurFile();
                m_sCurFileName = sFileName;
                bool bSendFile = true;
                if (File.Exists(m_sCurFileName))
                {
                    // file exists, make sure modified dates match
                    DateTime dt = File.GetLastWriteTimeUtc(m_sCurFileName);
                    // DateTime equality compares ticks only, so dtModified must be UTC like the
                    // time CloseFile stores.
                    if (dtModified == dt)
                    {
                        bSendFile = false;
                    }
                }
                if (bSendFile)
                {
                    // send file
                    string sFileDir = Path.GetDirectoryName(m_sCurFileName);
                    if (false == Directory.Exists(sFileDir))
                    {
                        Directory.CreateDirectory(sFileDir);
                    }
                    // if doesn't exist,or is different, create new file
                    m_CurFileStream = File.Create(m_sCurFileName);
                }
                return (false==bSendFile);
            }
            catch
            {
                pv_AbandonNewVersion();
                throw;
            }
        }

        private void pv_AbandonNewVersion()
        {
            // a failed step ends this update; a later NewVersion resumes it
            pv_DisposeCurFile();
            // The temp directory and its files stay on disk; only the in-progress marker is
            // cleared.
            m_sNewVersionDir = null;
        }

        private void pv_DisposeCurFile()
        {
            if (null != m_CurFileStream)
            {
                m_CurFileStream.Dispose();
                m_CurFileStream = null;
            }
        }

        /// <summary>
        /// The trailing separator stops "C:\b\5_temp" from matching "C:\b\5_tempX\f". The base
        /// directory itself is also rejected.
        /// </summary>
        private static bool pv_IsInsideDirectory(string sBaseDir, string sPath)
        {
            string sBase = Path.GetFullPath(sBaseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(sPath).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Only valid after StartNewFile returned false; without an open stream the call throws and
        /// abandons the transfer. Writes the first iLen bytes of abData.
        /// </summary>
        public void WriteFile(int iToken, byte[] abData, int iLen)
        {
            try
            {
                // write a buffer to the file
                m_CurFileStream.Write(abData, 0, iLen);
            }
            catch
            {
                pv_AbandonNewVersion();
                throw;
            }
        }

        public void CloseFile(int iToken, DateTime LastMod)
        {
            try
            {
                // The stream is closed before the time is set, so no later write changes the time
                // that StartNewFile compares against.
                m_CurFileStream.Close();
                m_CurFileStream.Dispose();
                m_CurFileStream = null;
                File.SetLastWriteTimeUtc(m_sCurFileName, LastMod);
            }
            catch
            {
                pv_AbandonNewVersion();
                throw;
            }
        }

        /// <summary>
        /// Directory.Move fails if the target exists. An existing build directory is therefore
        /// first moved to "&lt;build&gt;_old", or to "_old0", "_old1" and so on if that name is
        /// taken. The temp directory then takes the build name.
        /// </summary>
        public void VersionDone(int iToken)
        {
            //
            // move the temp directory to its final location
            // m_iNewBuild and m_sNewVersionDir
            string sNewBuildDir = Path.Combine(m_BaseInstallDirectory, m_iNewBuild.ToString());
            try
            {
                //
                // rename the current version dir. 
                if (Directory.Exists(sNewBuildDir))
                {
                    // is there already a directory named "[build]_old"? repeat
                    // with the next number until one is free
                    string sOldMoveDir = sNewBuildDir + "_old";
                    if (Directory.Exists(sOldMoveDir))
                    {
                        for (int i = 0; ; i++)
                        {
                            string sTempOldMoveDir = sOldMoveDir + i.ToString();
                            if (!Directory.Exists(sTempOldMoveDir))
                            {
                                sOldMoveDir = sTempOldMoveDir;
                                break;
                            }
                        }
                    }

                    Directory.Move(sNewBuildDir, sOldMoveDir);
                }
                Directory.Move(m_sNewVersionDir, sNewBuildDir);
            }
            catch
            {
                pv_AbandonNewVersion();
                throw;
            }
            m_sNewVersionDir = null;
        }

        public void Ping()
        {
            // nothing to do, just interested in the infrastructure.
        }

        /// <summary>
        /// Directories ending in "_old" are deleted at once. Others older than 30 days by creation
        /// time are deleted when their name is numeric and not iLastBuildUsed, or non-numeric and
        /// not ending in "_temp"; numbered "_old0" folders take this path. Delete failures are
        /// ignored.
        /// </summary>
        public static void Cleanup(string sBaseInstallDir, int? iLastBuildUsed)
        {
            if( false == Directory.Exists(sBaseInstallDir))
            {
                return;
            }
            List<string> asDirsToDelete = new List<string>();
            DirectoryInfo di = new DirectoryInfo(sBaseInstallDir);
            foreach( DirectoryInfo diInternal in di.GetDirectories())
            {
                if( diInternal.Name.EndsWith("_old",StringComparison.InvariantCultureIgnoreCase))
                {
                    // mark for deletion
                    asDirsToDelete.Add(diInternal.FullName);
                }
                else if ((DateTime.UtcNow - diInternal.CreationTimeUtc).TotalDays > 30d)
                {
                    int iout;
                    // The extension is dropped before parsing, so "512.1" counts as build 512.
                    if( int.TryParse(Path.GetFileNameWithoutExtension(diInternal.Name), out iout))
                    {
                        // numeric named directory, cleanup if not the last build used
                        if( false == iLastBuildUsed.HasValue || iLastBuildUsed.Value != iout)
                        {
                            asDirsToDelete.Add(diInternal.FullName);
                        }
                    }
                    else if( false == diInternal.Name.EndsWith("_temp",StringComparison.InvariantCultureIgnoreCase))
                    {
                        // non numeric not named "xxx_temp", not in use, okay
                        asDirsToDelete.Add(diInternal.FullName);
                    }
                    // Note: ignoring non numeric directories named _temp.
                }
            }
            // now delete the marked
            foreach( string sDir in asDirsToDelete)
            {
                // we have to delete our Jim2Client.exe first or we won't be able to delete
                // the directory
                try
                {
                    File.Delete(Path.Combine(sDir,Jim2ClientExe));
                    Directory.Delete(sDir, true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Windows service for the Jim2 Client 
    /// </summary>
    class ClientService : HpnService
    {
        /// <summary>
        /// Created in the static constructor, so a failure surfaces as a
        /// TypeInitializationException when ServiceMain constructs the service.
        /// </summary>
        static string ms_sBaseDirectory;
        static ClientService()
        {
            ms_sBaseDirectory = Environment.GetFolderPath( Environment.SpecialFolder.CommonProgramFilesX86 );
            ms_sBaseDirectory += @"\Dorvibex Business\JimClient";
            if( false == Directory.Exists(ms_sBaseDirectory))
            {
                Directory.CreateDirectory(ms_sBaseDirectory);
            }
        }

        ServiceHost m_Servicehost;
        public ClientService()
        {
            // pt_ManageInstall requires ServiceName, so it is set here in the constructor.
            ServiceName = "Jim2ClientService";
            CanHandlePowerEvent = false;
            CanPauseAndContinue = false;

            m_sInstallDisplayName = "Jim2 Client Service";
        }
        /// <summary>
        /// Returns an array of strings describing the set of services we
        /// depend on. Written to the registry on install
        /// </summary>
        protected override string[] pt_GetDependendOnServices()
        {
            // null means no dependencies are registered.
            return null;
        }

        /// <summary>
        /// Upon us receiving a command line argument while being installed or uninstalled
        /// the command line argument is passed to this method for the derived class to
        /// do some processing. 
        /// </summary>
        /// <param name="sArg">case is maintained for args</param>
        /// <param name="sValue">the value following a ':' in the argument, or null</param>
        /// <param name="bContinue">Set this to false if no more processing of the 
        /// command line is required by main. This can occur when for example
        /// command line argument -? is specified by you as help</param>
        /// <returns>return false if the command line was considered incomplete/wrong
        /// at which point the program will exit. Or return true to continue normal
        /// processing</returns>
        protected override bool pt_HandleCmdLineArg(string sArg, string sValue, out bool bContinue)
        {
            // Rejects every custom argument, so any argument besides the built-in switches makes
            // ServiceMain exit.
            bContinue = false;
            return false;
        }

        /// <summary>
        /// Once we have processed the entire command line it is passed to this method
        /// to determine if required arguments have been present.
        /// </summary>
        /// <param name="action">The action being performed as a result of
        /// command line arguments</param>
        /// <param name="sArgs">It contains all the command line arguments</param>
        /// <returns>Okay or not</returns>
        protected override bool pt_IsCmdLineOK(RunAction action, string[] sArgs)
        {
            return true;
        }


        #region protected override void OnStart(string[] args)
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // Passing null spares no build from the 30-day rule. This runs before the host opens,
            // so no transfer is in progress.
            LocalClientVersionMgr.Cleanup(ms_sBaseDirectory, null);
            // create service host and add our service
            m_Servicehost = new ServiceHost(new LocalClientVersionMgr(ms_sBaseDirectory), 
                new Uri("net.pipe://localhost/DorvibexBusiness/Jim2LocalService"));
            //
            // We need this to get exceptions to propagate to the client
            m_Servicehost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            // this stops a GET being sent to our server
            ServiceMetadataBehavior smb = m_Servicehost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if( null != smb)
            {
                smb.HttpGetEnabled = false;
                smb.HttpsGetEnabled = false;
            }
            // add the service to protect to the base address
            m_Servicehost.AddServiceEndpoint(typeof(ILocalClientVersionMgr),
                new NetNamedPipeBinding(),"VersionMgr");

            // start the service 
            m_Servicehost.Open();
        }


        /// <summary>
        /// The host is closed before base.OnStop releases the interactive console thread.
        /// </summary>
        protected override void OnStop()
        {
            // Shut down the host
            m_Servicehost.Close();

            base.OnStop();
        }
        #endregion

    }
}
