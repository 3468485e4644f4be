/*
 * Base WPF application that gives derived apps their identity values from the entry assembly,
 * per-user data paths, a single-instance check through a lock file, logging of start and close,
 * and last-chance exception handling. CheckIfAlreadyRunning keeps the lock file open in lockFile
 * until Cleanup disposes it when the app exits or the Windows session ends. The initialized flag
 * is set in OnStartup and cleared in Cleanup. It decides whether an unhandled exception shows a
 * startup-failure message and whether closing is logged. Helpers switch the UI culture and add or
 * remove merged resource dictionaries by source.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Bribelia.Common
{
    public class BaseApplication
      : Application
    {
        /// <summary>
        /// Held open while the app runs; the open write handle is what marks this instance as
        /// running.
        /// </summary>
        protected FileStream lockFile;
        protected bool initialized;

        public BaseApplication()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        public static string ApplicationName
        {
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }

        public static string CompanyName
        {
            // Requires an AssemblyCompanyAttribute on the entry assembly, otherwise this throws;
            // GetDataPath depends on it.
            get { return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyCompanyAttribute>().Company; }
        }

        public static Version Version
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        public static byte[] GetPublicKey()
        {
            return Assembly.GetEntryAssembly().GetName().GetPublicKey();
        }

        public static string GetDataPath(string path, bool createDirectory = false)
        {
            var appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // For example, "credentials.dat" becomes LocalAppData\Company\App\credentials.dat;
            // createDirectory creates the folder that holds the final path, so any subfolders in
            // path are created too.
            var datapath = Path.Combine(appdataPath, BaseApplication.CompanyName, BaseApplication.ApplicationName, path);
            if (createDirectory)
            {
                var directory = Path.GetDirectoryName(datapath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            return datapath;
        }

        protected bool CheckIfAlreadyRunning()
        {
            var lockFileName = BaseApplication.GetDataPath("lock.tmp", true);
            try
            {
                // Create with FileShare.Read fails while another process holds a write handle; on
                // failure lockFile stays null.
                lockFile = File.Open(lockFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch {
            }
            if (lockFile != null)
            {
                // leaveOpen keeps lockFile open after the writer is disposed, so the lock lasts.
                using (var bw = new BinaryWriter(lockFile, Encoding.Default, true))
                {
                    bw.Write(Process.GetCurrentProcess().Id);
                }
                return false;
            }

            try
            {
                int id;
                // ReadWrite sharing is needed because the running instance still holds its write
                // handle.
                using (var fs = File.Open(lockFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var br = new BinaryReader(fs))
                    {
                        id = br.ReadInt32();
                    }
                }
                // GetProcessById throws when that process no longer exists; the catch swallows
                // this and any read error, and shutdown goes ahead anyway.
                var process = Process.GetProcessById(id);
                if (process != null && process.MainWindowHandle != IntPtr.Zero)
                {
                    // A minimized window is restored before it is brought to the front.
                    if (WinApi.IsIconic(process.MainWindowHandle))
                    {
                        WinApi.ShowWindow(process.MainWindowHandle, 9 /* SW_RESTORE */);
                    }
                    WinApi.SetForegroundWindow(process.MainWindowHandle);
                }
            }
            catch {
            }
            // Shutdown is requested whether or not the other window was activated; true tells the
            // caller to stop starting up.
            Shutdown();

            return true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Log.Write(Severity.Information, "Application started.");
            // Set before base.OnStartup, so an exception raised in Startup handlers is only logged
            // and does not show the startup-failure message.
            initialized = true;

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Cleanup runs after the Exit handlers.
            Cleanup();
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);
            Log.Write(Severity.Information, "Windows session ending: {0}.", e.ReasonSessionEnding);

            if (MainWindow != null)
            {
                // Block until main window is closed to allow cleanup
                var frame = new DispatcherFrame();
                MainWindow.Closed += (sender, args) => { frame.Continue = false; };
                MainWindow.Close();
                // The nested frame pumps messages until Closed fires, so the window's close logic
                // finishes before Cleanup closes the log and releases the lock.
                Dispatcher.PushFrame(frame);
            }

            // OnExit may call Cleanup again; because lockFile is null and initialized is false,
            // that second pass only closes the log.
            Cleanup();
        }

        protected virtual void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Write(Severity.Critical, "Unhandled exception: {0}", e.Exception);
            // Before OnStartup has run, the user is shown the failure and the app stops; after
            // that, exceptions are only logged.
            if (!initialized)
            {
                // Avoid silent startup failures
                MessageBox.Show(string.Format("A problem has occurred in {0} {1} that prevented it from starting.", BaseApplication.CompanyName, BaseApplication.ApplicationName),
                                string.Format("{0} {1}", BaseApplication.CompanyName, BaseApplication.ApplicationName), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }

            // Always marked handled, so the dispatcher keeps running instead of ending the
            // process.
            e.Handled = true;
        }

        protected void ChangeDisplayCulture(string name)
        {
            CultureInfo culture = null;
            try
            {
                // useUserOverride keeps the user's regional overrides; an unknown name leaves the
                // culture unchanged.
                culture = new CultureInfo(name, true);
            }
            catch (CultureNotFoundException)
            {
                culture = null;
            }

            if (culture != null)
            {
                // Only the calling thread's UI culture changes; its formatting culture and other
                // threads stay as they are.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        protected void AddMergedDictionary(string source)
        {
            // A case-insensitive match on the original source string stops the same dictionary
            // from being added twice.
            if (Resources.MergedDictionaries.Any(r => String.Compare(r.Source.OriginalString, source, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                return;
            }

            var dictionary = new ResourceDictionary();
            dictionary.Source = new Uri(source, UriKind.Relative);
            Resources.MergedDictionaries.Add(dictionary);
        }

        protected void RemoveMergedDictionary(string source)
        {
            // ToList copies the matches first, because removing items while enumerating the live
            // collection would throw.
            var dictionaries = Resources.MergedDictionaries.Where(r => String.Compare(r.Source.OriginalString, source, StringComparison.InvariantCultureIgnoreCase) == 0).ToList();
            foreach (var dictionary in dictionaries)
            {
                Resources.MergedDictionaries.Remove(dictionary);
            }
        }

        /// <summary>
        /// Releases all locks and handles.
        /// </summary>
        private void Cleanup()
        {
            if (initialized)
            {
                Log.Write(Severity.Information, "Application closed.");
            }
            // The log is closed even when initialized is false.
            Log.Close();

            if (lockFile != null)
            {
                lockFile.Dispose();
                lockFile = null;
            }

            initialized = false;
        }
    }
}
