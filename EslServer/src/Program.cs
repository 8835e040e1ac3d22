/*
 * Starts the application: it hooks process-wide and UI-thread exception handlers, creates one
 * EslController, turns command-line switches into static mode flags, may import a backup
 * configuration, applies the UI language and then calls RunApplication. The flags set in Main
 * steer RunApplication. Console and service runs start the controller without a window, and every
 * other run shows a splash screen and then MainForm. The two global handlers and RunApplication's
 * own catch all end in ProcessUnhandledException, which logs the trace, may ask the user, stops
 * database logging and can exit the application.
 */
using Mivanix.EslControl;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>  
    /// The main entry point for the application.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The one controller of the process, created in Main before any switch is read and later
        /// handed to MainForm by RunApplication.
        /// </summary>
        static Mivanix.EslControl.EslController EslController = null;

        /// <summary>
        /// When true, ProcessUnhandledException shows no message boxes; --service and --console set
        /// it, while --designer and a run without arguments clear it.
        /// </summary>
        public static bool SilentMode { get; private set; } = false;
        /// <summary>
        /// Set by --service; together with ConsoleMode it keeps RunApplication from showing the
        /// splash screen and MainForm.
        /// </summary>
        public static bool ServiceMode { get; private set; } = false;
        public static bool ConsoleMode { get; private set; } = false;
        public static string ConfigFile { get; private set; } = "";
        /// <summary>
        /// RunApplication forces this to true for every run that is neither console nor service,
        /// and passes its negation to EslController.Start.
        /// </summary>
        public static bool DesignerMode { get; private set; } = false;

        /// <summary>
        /// Windows Forms windows and dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain executingDomain = AppDomain.CurrentDomain;
            // Exceptions that no code catches, on any thread, reach ProcessUnhandledException
            // through this handler.
            executingDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(GlobalUnhandledExceptionHandler);
            // Exceptions thrown inside Windows Forms event handlers on the UI thread arrive here
            // instead.
            Application.ThreadException +=
                new ThreadExceptionEventHandler(GlobalThreadExceptionHandler);

            EslController = new Mivanix.EslControl.EslController(false);

            // Switches are read left to right, so a later one can override an earlier one:
            // "--service --designer" ends with DesignerMode true and SilentMode and ServiceMode
            // false. Matching ignores case, and unknown arguments are skipped.
            if (args != null && args.Length > 0)
            {
                // process commandline arguments
                foreach (string argument in args)
                {
                    if (argument.ToLower().Equals("--silent"))
                    {
                        SilentMode = true;
                    }
                    else if (argument.ToLower().Equals("--service"))
                    {
                        SilentMode = true;
                        ServiceMode = true;
                    }
                    else if (argument.ToLower().Equals("--console"))
                    {
                        SilentMode = true;
                        ConsoleMode = true;
                    }
                    else if (argument.ToLower().Equals("--designer"))
                    {
                        // Visual styles have to be set before the first window is created, which
                        // happens later in RunApplication.
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        DesignerMode = true;
                        SilentMode = false;
                        ServiceMode = false;
                    }
                    else if (argument.ToLower().StartsWith("--config="))
                    {
                        try
                        {
                            // config file from config backup
                            Settings.Default.ConfigFile = argument.ToLower().Substring(9).Trim(new char[] { ' ', '"', '\'' });

                            // The setting is kept only when the file exists and ImportBackup
                            // reports success; a missing file, a failed import or an exception all
                            // clear it, and start-up goes on without a configuration file.
                            if (!string.IsNullOrEmpty(Settings.Default.ConfigFile) &&
                                File.Exists(Settings.Default.ConfigFile))
                            {
                                bool reload;
                                if (!Mivanix.EslControl.EslController.ImportBackup(Settings.Default.ConfigFile, true, false, out reload))
                                    Settings.Default.ConfigFile = "";
                            }
                            else
                            {
                                Settings.Default.ConfigFile = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Config file not found: " + Settings.Default.ConfigFile + "(" + ex.Message + ")");
                            // continue without config file
                            Settings.Default.ConfigFile = "";
                        }
                    }
                }
            }
            else
            {
                // A run without any arguments behaves like --designer.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                DesignerMode = true;
                SilentMode = false;
                ServiceMode = false;
            }
            // An empty language setting leaves the Strings resources on their default culture.
            if (Settings.Default.ApplicationLanguage.Length > 0)
                Strings.Culture = System.Globalization.CultureInfo.GetCultureInfo(Settings.Default.ApplicationLanguage);

            MutexAccessRule accessRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(accessRule);
            // Called last, so all mode flags and the UI culture are fixed before any window is
            // built.
            RunApplication();
        }

        /// <summary>
        /// Catch all "normal" exceptions
        /// </summary>
        private static void GlobalUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            ProcessUnhandledException((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Catch all thread exceptions
        /// </summary>
        private static void GlobalThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            ProcessUnhandledException(e.Exception);
        }

        /// <summary>
        /// Start form
        /// </summary>
        private static void RunApplication()
        {
            try
            {
                // Stays null in console and service runs, which the Close check after start-up
                // relies on.
                SplashScreen splashScreen = null;
                // A start with a window is the designer, with its splash; console and service
                // operation start the base stations without a splash.
                if (!ConsoleMode && !ServiceMode)
                {
                    DesignerMode = true;
                    splashScreen = new SplashScreen("Mivanix Template Designer");

                    splashScreen.Show();
                    splashScreen.Update();
                }

                // Subscribed before Start, so fatal errors raised during start-up already reach
                // the message box handler.
                Mivanix.EslControl.EslController.EslFatalExceptionEvent += new Mivanix.EslControl.EslNetworkController.EslLogMessageDelegate(EslController_EslFatalExceptionEvent);

                // Start receives true for console and service runs and false for designer runs.
                EslController.Start(!DesignerMode);

                // Write event log with info about restarts
                EslActionEventWatcher.AddEventLogRecord(
                  TriggerSource.SYSTEM,
                  ActionEvent.ApplicationRestarted,
                  null, "Application restarted (" + VersionInfo.AssemblyVersion + ", " + Mivanix.EslControl.VersionInfo.AssemblyVersion + ")",
                  "Default user", null, null);
                // Logs the same restart text as the event log record above, with both assembly
                // versions.
                Mivanix.EslControl.EslController.LogUserAction("Default user", "Application restarted (" + VersionInfo.AssemblyVersion + ", " + Mivanix.EslControl.VersionInfo.AssemblyVersion + ")");

                if (splashScreen != null)
                    splashScreen.Close();

                if (!ConsoleMode && !ServiceMode)
                {
                    // Application.Run blocks until MainForm closes; console and service runs start
                    // no message loop here.
                    Application.Run(new MainForm(EslController));
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere during start-up, including in the splash screen or MainForm,
                // is reported like any other unhandled exception.
                ProcessUnhandledException(ex);
            }
        }

        /// <summary>
        /// Show fatal exceptions
        /// </summary>
        /// <param name="args"></param>
        private static void EslController_EslFatalExceptionEvent(EslLogEventArgs args)
        {
            MessageBox.Show(args.Message, Strings.MessageError, true);
        }

        /// <summary>
        /// Write stacktrace into logfile, stop logger and exit gracefully
        /// </summary>
        /// <param name="ex">Exception</param>
        private static void ProcessUnhandledException(Exception ex)
        {
            // Abort is the default, so Application.Exit runs whenever no dialog is shown: in
            // silent mode, on a null exception or on one without a stack trace.
            DialogResult dlgRes = DialogResult.Abort;

            try
            {
                if (ex != null)
                {
                    Trace.WriteLine(ex.Message);
                    if (ex.StackTrace != null)
                    {
                        // Only Ignore changes the outcome: it keeps the application running, while
                        // Abort and Retry both lead to Application.Exit.
                        if (!SilentMode)
                            dlgRes =
                                System.Windows.Forms.MessageBox.Show("Uncaught exception, please send this error to support@vendor.example\r\n" +
                                    (ex.InnerException != null ?
                                    ex.InnerException.Message + "\r\n" : "") +
                                    ex.StackTrace, "(" + VersionInfo.AssemblyVersion + ") " + ex.Message, MessageBoxButtons.AbortRetryIgnore);
                        // The stack trace is split on newlines so that each frame goes to Trace as
                        // its own line.
                        string[] trace = ex.StackTrace.Split(new char[] { '\n' });
                        foreach (string traceln in trace)
                            Trace.WriteLine(traceln);
                    }
                    if (ex.InnerException != null)
                        Trace.WriteLine(ex.InnerException.Message);

                    // Database logging stops whatever the user answered, so even after Ignore the
                    // application runs on without it.
                    DatabaseHelper.StopLogging();
                }
            }
            catch (Exception errex)
            {
                // If reporting fails, the user sees a short box and dlgRes keeps any answer
                // already given.
                if (!SilentMode)
                {
                    System.Windows.Forms.MessageBox.Show("Uncaught exception", errex.Message);
                }
            }

            if (dlgRes != DialogResult.Ignore)
                Application.Exit();
        }
    }
}
