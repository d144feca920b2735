/*
 * Starts the WPF application as a single instance and provides a shared file logger. On startup it
 * hooks three unhandled-exception sources, ends other processes with the same name, and then
 * creates a named system-wide mutex. If that mutex already existed, it shows a notice and shuts
 * down. Otherwise it registers the app to run at Windows sign-in and lets the base startup
 * continue. OnExit releases the mutex using the ownership flag set here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace ZenleVo
{
    public partial class App : Application
    {
        private const string MutexName = "Global\\ZenleVoSingleInstanceMutex";
        private static Mutex? _mutex = null;
        private static bool _ownsMutex = false;

        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenleVo",
            "debug.log"
        );

        /// <summary>
        /// Appends one timestamped line per call and creates the folder on first use. Every
        /// exception is swallowed, so a locked or unwritable log never reaches the caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Log("=== Uygulama Baslatiliyor ===");

            // Setup Global Exception Handlers
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // These handlers are attached before anything else, so failures during the process
            // sweep, mutex creation or window load are still logged.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            Log("Uygulama çakışmaları taranıyor...");
            // Proactively kill previous/zombie instances that may be holding the mutex
            KillPreviousInstances();
            
            // Acquire and hold Mutex lock
            _mutex = new Mutex(true, MutexName, out bool isNewInstance);
            // Passing true for initiallyOwned makes the current thread own a newly created mutex.
            // Because other instances were just killed, finding an existing mutex here means a
            // holder outlived the sweep.
            _ownsMutex = isNewInstance;
            if (!isNewInstance)
            {
                Log("Çakışma tespit edildi, uygulama kapatılıyor.");
                MessageBox.Show("ZenleVo zaten çalışıyor.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                Current.Shutdown();
                // Returning here skips base.OnStartup for the second instance.
                return;
            }

            Log("Windows ile otomatik başlatma kaydediliyor...");
            Services.StartupService.RegisterForStartup();

            Log("Mutex kilidi alindi, ana pencere yükleniyor...");
            base.OnStartup(e);
        }

        /// <summary>
        /// Ends every other process with this process's name, waiting up to 2 s for each. The try
        /// wraps the whole loop, so the first failure (for example a process that cannot be killed)
        /// is logged and stops the sweep for any remaining processes.
        /// </summary>
        private void KillPreviousInstances()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (var p in processes)
                {
                    // Skip the current process
                    if (p.Id != currentProcess.Id)
                    {
                        Log($"Eski uygulama örneği bulundu (PID: {p.Id}), sonlandırılıyor...");
                        p.Kill();
                        p.WaitForExit(2000); // wait up to 2 seconds for termination
                        Log($"Eski örnek (PID: {p.Id}) sonlandırıldı.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Önceki süreçleri sonlandırma hatası: " + ex.Message);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var errorMsg = (e.ExceptionObject as Exception)?.ToString() ?? "Bilinmeyen hata nesnesi";
            Log("[FATAL CRITICAL] Unhandled AppDomain Exception: " + errorMsg);

            MessageBox.Show($"Kritik Hata (AppDomain): {(e.ExceptionObject as Exception)?.Message}\nAyrıntılar log dosyasına yazıldı.",
                            "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log($"[FATAL DISPATCHER] Unhandled Dispatcher Exception: {e.Exception}");

            MessageBox.Show($"Kritik Hata (Dispatcher): {e.Exception.Message}\nAyrıntılar log dosyasına yazıldı.",
                            "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps WPF from crashing on it. The explicit Shutdown
            // then closes the app in order, so OnExit still runs and releases the mutex.
            e.Handled = true;
            Current.Shutdown();
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log($"[FATAL TASK] Unobserved Task Exception: {e.Exception}");
            e.SetObserved();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log("=== Uygulamadan Cikiliyor ===");
            if (_mutex != null)
            {
                // ReleaseMutex throws unless the calling thread owns the mutex. So it runs only
                // when this process created it, and from the same UI thread that created it in
                // OnStartup.
                if (_ownsMutex)
                {
                    _mutex.ReleaseMutex();
                }
                _mutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}
