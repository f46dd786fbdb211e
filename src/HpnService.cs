/*
 * Runs a derived service class in one of three ways: under the service control manager, as a
 * console program that waits for a typed quit, or as a one-shot installer or uninstaller of
 * itself. ServiceMain builds the single instance through its parameterless constructor and parses
 * the command line into a RunAction. It then either runs the service or hands the action to
 * pt_ManageInstall. Static fields hold that instance, the exit code returned to the caller, and a
 * flag telling the process-exit handler whether the run path finished. The nested installer
 * registers the service under LocalSystem with delayed automatic start and adds any extra
 * arguments to its image path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Dorvibex
{
    /// <summary>
    /// Base class for a windows service that can also be run interactively
    /// and can install or uninstall itself from the command line
    /// </summary>
    public abstract class HpnService : ServiceBase
    {
        /// <summary>
        /// Set by the -interactive, -install and -uninstall switches; in the run path it chooses
        /// the console loop instead of ServiceBase.Run.
        /// </summary>
        bool m_fInteractive;
        /// <summary>
        /// Cleared just before the run path starts and set when it returns, so
        /// CurrentDomain_ProcessExit can log any exit in between, such as the return of 2 after a
        /// failed interactive start.
        /// </summary>
        static bool m_bRunOK;
        /// <summary>
        /// The single instance created by ServiceMain, which the static process-exit handler reads.
        /// </summary>
        static HpnService m_Service;
        /// <summary>
        /// Foreground console thread that keeps the process alive in interactive mode after
        /// ServiceMain returns.
        /// </summary>
        Thread m_threadInteractive;
        protected EventLog m_EventLog;
        /// <summary>
        /// Required by pt_ManageInstall for an install; derived constructors set it.
        /// </summary>
        protected string m_sInstallDisplayName;
        /// <summary>
        /// Appended after the quoted executable path in the installed service's command line.
        /// </summary>
        protected string m_sInstallArgs;
        /// <summary>
        /// Value returned by ServiceMain; reset to 0 on entry, then set to 0 or 1 by
        /// pt_ManageInstall or by derived classes through AppExitCode.
        /// </summary>
        static int m_AppExitCode;

        /// <summary>
        /// Passed straight to ServiceInstaller.ServicesDependedOn, so returning null means no
        /// dependencies.
        /// </summary>
        protected abstract string[] pt_GetDependendOnServices();
        /// <summary>
        /// Receives each dash argument other than the three built-in switches, already split at its
        /// first colon. Returning false rejects the command line; setting bContinue to false ends
        /// processing with RunAction.Exit.
        /// </summary>
        protected abstract bool pt_HandleCmdLineArg(string sArg, string sValue, out bool bContinue);
        /// <summary>
        /// Final veto over the parsed action; returning false turns it into RunAction.Exit.
        /// </summary>
        protected abstract bool pt_IsCmdLineOK(RunAction action, string[] sArgs);

        #region // Constructor
        public HpnService()
        {
            m_fInteractive = false;
        }
        #endregion

        public bool Interactive
        {
            get { return m_fInteractive; }
        }

        public string InstallDisplayName
        {
            get { return m_sInstallDisplayName; }
        }

        protected static int AppExitCode
        {
            set { m_AppExitCode = value; }
        }

        /// <summary>
        /// Entry point for Main. t must be a HpnService subclass with a public parameterless
        /// constructor, otherwise the constructor lookup or the cast fails. Returns 0 normally, 1
        /// after a failed install or uninstall, 2 after a failed interactive start, or whatever a
        /// derived class set through AppExitCode.
        /// </summary>
        public static int ServiceMain(Type t, string[] args)
        {
            m_AppExitCode = 0;
            m_Service = (HpnService)t.GetConstructor(Type.EmptyTypes).Invoke(null);
            RunAction action = m_Service.pv_ProcessCommandLine(args);
            // Exit comes from a rejected command line or a handler that asked to stop, so nothing
            // is started or logged.
            if (RunAction.Exit == action)
            {
                return m_AppExitCode;
            }
            if (RunAction.Run == action)
            {
                // Registered before m_bRunOK is cleared, so an exit during startup or while
                // ServiceBase.Run is blocking is reported as unexpected.
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
                m_bRunOK = false;
                // Entries go to the Application log with the service name as source; the
                // unhandled-exception handler writes nothing until this log exists.
                m_Service.m_EventLog = new EventLog("Application", ".", m_Service.ServiceName);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(m_Service.CurrentDomain_UnhandledException);
                if (m_Service.Interactive)
                {
                    try
                    {
                        m_Service.OnStart(null);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("Error staring up: {0}", ex.Message));
                        m_Service.Stop();
                        return 2;
                    }
                    // wait on the console for the quit command
                    m_Service.m_threadInteractive = new Thread(new ThreadStart(m_Service.pv_InteractiveThread));
                    // Because this thread is in the foreground, the process keeps running after
                    // ServiceMain and Main return, until a quit is confirmed or OnStop makes it a
                    // background thread.
                    m_Service.m_threadInteractive.IsBackground = false;
                    m_Service.m_threadInteractive.Start();
                    Thread.Sleep(1000);
                }
                else
                {
                    try
                    {
                        // Blocks until the service control manager stops the service; a failure
                        // here is logged, not reported through the exit code.
                        ServiceBase.Run(m_Service);
                    }
                    catch (Exception ex)
                    {
                        string sError = ex.ToString();
                        m_Service.m_EventLog.WriteEntry(sError, EventLogEntryType.Error);
                    }
                }
                // Reached only when the run path ends normally, so the later process exit is not
                // logged as unexpected.
                m_bRunOK = true;
            }
            else
            {
                // An empty ServiceName or missing display name throws out of ServiceMain; other
                // install or uninstall failures set exit code 1.
                m_Service.pt_ManageInstall(action);
            }
            return m_AppExitCode;
        }

        /// <summary>
        /// Logs an unhandled exception from any thread as an Error when it will end the process and
        /// as a Warning otherwise, with a second Error entry in the terminating case;
        /// ThreadAbortException is skipped.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (null != m_EventLog)
            {
                try
                {
                    if (e.ExceptionObject is ThreadAbortException)
                    {
                        return;
                    }
                    m_EventLog.WriteEntry(string.Format("An unhandled exception has occurred. {0}", e.ExceptionObject.ToString()),
                        e.IsTerminating ? EventLogEntryType.Error : EventLogEntryType.Warning);
                    if (e.IsTerminating)
                    {
                        m_EventLog.WriteEntry("Service will terminate due to unhandled exception", EventLogEntryType.Error);
                    }
                }
                catch (Exception ex)
                {
                    // If writing to the event log fails, the logging error and the original event
                    // details go to standard error instead.
                    Console.Error.WriteLine("Error logging unhanded exception error:");
                    Console.Error.WriteLine(ex.Message);
                    Console.Error.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Writes an "exited unexpectedly" entry when the process ends while m_bRunOK is still
        /// false; any error while logging is swallowed because the process is already exiting.
        /// </summary>
        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            if (false == m_bRunOK && null != m_Service)
            {
                try
                {
                    if (null != m_Service.m_EventLog)
                    {
                        m_Service.m_EventLog.WriteEntry(string.Format("{0} has exited unexpectedly", m_Service.ServiceName), EventLogEntryType.Error);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds an HpnServiceInstaller from the service settings and runs it with a new
        /// InstallContext whose assemblypath is this assembly's location. Install gets an empty
        /// state dictionary; uninstall gets null.
        /// </summary>
        protected virtual void pt_ManageInstall(RunAction ra)
        {
            if (null == ServiceName || 0 == ServiceName.Length)
            {
                throw (new Exception("ServiceName property not set"));
            }
            if (RunAction.Install == ra)
            {
                // Only an install needs a display name; uninstall uses ServiceName alone.
                if (null == m_sInstallDisplayName || 0 == m_sInstallDisplayName.Length)
                {
                    throw (new Exception("InstallDisplayName property not set"));
                }
            }
            string sAction = string.Empty;
            try
            {
                string sAssemblyPath = Assembly.GetAssembly(this.GetType()).Location;
                List<Installer> aInstallers = new List<Installer>();
                // Derived installers end up after the process and service installers, which the
                // installer constructor inserts at the front of this list.
                pt_GetAdditionalInstallers(aInstallers);
                string[] asDependedOn = pt_GetDependendOnServices();
                HpnServiceInstaller oInstaller = new HpnServiceInstaller(ServiceName, m_sInstallDisplayName, m_sInstallArgs, asDependedOn, aInstallers);
                IDictionary state = new Hashtable();
                InstallContext context = new InstallContext();
                // ServiceInstaller takes the service's image path from assemblypath;
                // HpnServiceInstaller quotes it and appends arguments before install and
                // uninstall.
                context.Parameters.Add("assemblypath", sAssemblyPath);
                oInstaller.Context = context;
                if (RunAction.Install == ra)
                {
                    sAction = "installing";
                    context.LogMessage("Beginning command line install");
                    oInstaller.Install(state);
                    context.LogMessage("Command line install complete");
                }
                else
                {
                    sAction = "un-installing";
                    context.LogMessage("Beginning command line uninstall");
                    oInstaller.Uninstall(null);
                    context.LogMessage("Command line uninstall complete");
                }
                m_AppExitCode = 0;
            }
            catch (Exception ex)
            {
                // sAction is still empty if the failure happens before install or uninstall
                // starts, which prints "Error : message".
                Console.WriteLine(string.Format("Error {0}: {1}", sAction, ex.Message));
                m_AppExitCode = 1;
            }
        }

        /// <summary>
        /// Hook for derived classes to add further Installer objects; the default adds none.
        /// </summary>
        protected virtual void pt_GetAdditionalInstallers(List<Installer> Installers)
        {
        }

        /// <summary>
        /// Turning a still-running console thread into a background thread lets the process end
        /// even though that thread is still blocked reading the console.
        /// </summary>
        protected override void OnStop()
        {
            if (null != m_threadInteractive && m_threadInteractive.ThreadState != System.Threading.ThreadState.Stopped)
            {
                m_threadInteractive.IsBackground = true;
            }
            base.OnStop();
        }

        /// <summary>
        /// Waits for a confirmed quit, then stops the service. An error in either step is printed
        /// and logged, and a failed wait still goes on to the stop attempt.
        /// </summary>
        void pv_InteractiveThread()
        {
            try
            {
                pv_ReadConsoleTillQuit();
            }
            catch (Exception ex)
            {
                string sError = string.Format("Error waiting for shutdown/quit command: {0}", ex.ToString());
                Console.WriteLine(sError);
                m_EventLog.WriteEntry(sError, EventLogEntryType.Error);
            }
            try
            {
                OnStop();
            }
            catch (Exception ex)
            {
                string sError = string.Format("Error stopping: {0}", ex.ToString());
                Console.WriteLine(sError);
                m_EventLog.WriteEntry(sError, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Loops until "q" and then "y" are entered, case-insensitively; any other reply to the
        /// confirmation prompt resumes the loop.
        /// </summary>
        void pv_ReadConsoleTillQuit()
        {
            Console.WriteLine("Press 'q' and enter to quit");
            while (true)
            {
                if (pv_ReadConsoleLine().ToLower() == "q")
                {
                    Console.WriteLine();
                    Console.WriteLine();
                    Console.WriteLine("press 'y' and enter to confirm exit");
                    if (pv_ReadConsoleLine().ToLower() == "y")
                    {
                        break;
                    }
                    Console.WriteLine("server is continuing");
                }
                Console.WriteLine("Press 'q' and enter to quit");
            }
        }

        static string pv_ReadConsoleLine()
        {
            string sLine = Console.ReadLine();
            if (null == sLine)
            {
                // input has ended, so no quit can be confirmed: keep serving
                Thread.Sleep(Timeout.Infinite);
            }
            return sLine;
        }

        /// <summary>
        /// Walks the arguments in order, and each must start with '-'. The built-in switches match
        /// case-insensitively, and -install or -uninstall also imply interactive mode. An argument
        /// without a leading dash sets Exit, but scanning continues. With no arguments the result
        /// is Run.
        /// </summary>
        RunAction pv_ProcessCommandLine(string[] args)
        {
            RunAction action = RunAction.Run;
            foreach (string sArgument in args)
            {
                if (0 < sArgument.Length && '-' == sArgument[0])
                {
                    string sArg = sArgument.Substring(1);
                    if (sArg.Equals("interactive", StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_fInteractive = true;
                    }
                    else if (sArg.Equals("install", StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_fInteractive = true;
                        action = RunAction.Install;
                    }
                    else if (sArg.Equals("uninstall", StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_fInteractive = true;
                        action = RunAction.Uninstall;
                    }
                    else
                    {
                        // split "-name:value" arguments
                        string sValue = null;
                        int iColon = sArg.IndexOf(":");
                        // Splits only at a colon that is not the first character: -port:80 gives
                        // name port and value 80, -log: gives an empty value, and -:x keeps :x as
                        // the name with a null value.
                        if (iColon > 0)
                        {
                            sValue = sArg.Substring(iColon + 1);
                            sArg = sArg.Remove(iColon);
                        }
                        bool bContinue;
                        if (false == pt_HandleCmdLineArg(sArg, sValue, out bContinue))
                        {
                            Console.Error.WriteLine("Invalid command line argument: {0}", sArgument);
                            action = RunAction.Exit;
                            break;
                        }
                        // Returning here skips pt_IsCmdLineOK, unlike the break for an invalid
                        // argument above.
                        if (false == bContinue)
                        {
                            return RunAction.Exit;
                        }
                    }
                }
                else
                {
                    Console.Error.WriteLine("Invalid command line argument: {0}", sArgument);
                    action = RunAction.Exit;
                }
            }
            // Runs even when the action is already Exit, and receives the raw argument array.
            if (false == pt_IsCmdLineOK(action, args))
            {
                action = RunAction.Exit;
            }
            return action;
        }

        /// <summary>
        /// Registers the service under LocalSystem with delayed automatic start. Extra installers
        /// given to the constructor run after the process and service installers, and the stored
        /// arguments are added to the image path before both install and uninstall.
        /// </summary>
        [RunInstaller(true)]
        public class HpnServiceInstaller : Installer
        {
            string m_sCmdLineArgs;
            ServiceProcessInstaller serviceProcessInstaller;
            ServiceInstaller serviceInstaller;

            public HpnServiceInstaller(string ServiceName, string DisplayName, string sCmdLineArgs, string[] asServicesDependedeOn, List<Installer> InstallerList)
            {
                m_sCmdLineArgs = sCmdLineArgs;
                serviceProcessInstaller = new ServiceProcessInstaller();
                serviceInstaller = new ServiceInstaller();
                serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
                serviceProcessInstaller.Password = null;
                serviceProcessInstaller.Username = null;
                serviceInstaller.ServiceName = ServiceName;
                serviceInstaller.DisplayName = DisplayName;
                serviceInstaller.ServicesDependedOn = asServicesDependedeOn;
                serviceInstaller.StartType = ServiceStartMode.Automatic;
                serviceInstaller.DelayedAutoStart = true;
                // Inserts into the caller's own list, so after construction that list holds both
                // service installers at its front.
                InstallerList.Insert(0, serviceProcessInstaller);
                InstallerList.Insert(1, serviceInstaller);
                Installers.AddRange(InstallerList.ToArray());
            }

            /// <summary>
            /// Quotes a path unless it already starts with a quote, then appends a space and the
            /// arguments: C:\Svc\a.exe with -x gives "C:\Svc\a.exe" -x. Null arguments leave a
            /// trailing space, and an empty path throws on the first-character check.
            /// </summary>
            string v_AppendCommandLineArguments(string sImagePath)
            {
                if ('"' != sImagePath[0])
                {
                    sImagePath = "\"" + sImagePath + "\"";
                }
                sImagePath = sImagePath + " " + m_sCmdLineArgs;
                return sImagePath;
            }

            /// <summary>
            /// Rewrites the assemblypath parameter in place, and each call appends the arguments
            /// again, so it runs once per operation, before the base installers read the path.
            /// </summary>
            void v_AdjustAssemblyPath()
            {
                string sPath = Context.Parameters["assemblypath"];
                sPath = v_AppendCommandLineArguments(sPath);
                Context.Parameters["assemblypath"] = sPath;
            }

            protected override void OnBeforeInstall(IDictionary savedState)
            {
                v_AdjustAssemblyPath();
                base.OnBeforeInstall(savedState);
            }

            protected override void OnBeforeUninstall(IDictionary savedState)
            {
                v_AdjustAssemblyPath();
                base.OnBeforeUninstall(savedState);
            }

            public override void Install(IDictionary stateSaver)
            {
                base.Install(stateSaver);
            }

            public override void Uninstall(IDictionary savedState)
            {
                base.Uninstall(savedState);
            }
        }

        /// <summary>
        /// Result of command-line parsing; Run is kept when no switch or error changes it.
        /// </summary>
        protected enum RunAction
        {
            Run = 0,
            Install = 1,
            Uninstall = 2,
            Exit = 3,
        }
    }
}
