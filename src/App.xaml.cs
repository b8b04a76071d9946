/*
 * Starts the application as a single instance and shows the activation dialog when the license
 * check fails. Only after that does it open the main window and start a background update check. A
 * named mutex held for the life of the process blocks second launches and is released in OnExit.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using DalmeRex.Services;

namespace DalmeRex
{
    internal partial class App : Application
    {
        /// <summary>
        /// Set by ShutdownApp before shutdown begins, so other code can tell an intentional exit
        /// from a window closing.
        /// </summary>
        public static bool IsShuttingDown { get; private set; } = false;

        public static void ShutdownApp()
        {
            IsShuttingDown = true;
            // Invoke moves the shutdown onto the UI thread, so ShutdownApp can be called from
            // background threads.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        private static System.Threading.Mutex _mutex;
        private readonly LicensingService _licensingService = new LicensingService();

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Prevent multiple instances
            _mutex = new System.Threading.Mutex(true, "DalmeRexAcademyManagerMutex", out bool createdNew);
            // createdNew is false when another process already owns the mutex name; this instance
            // then exits before registering handlers or checking the license.
            if (!createdNew)
            {
                MessageBox.Show(
                    "التطبيق يعمل بالفعل في الخلفية أو في شريط المهام بجوار الساعة (System Tray).",
                    "تنبيه",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return;
            }

            RegisterExceptionHandlers();

            // Start in OnExplicitShutdown mode so closing windows doesn't shutdown the app
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // License Verification Check
            if (!await _licensingService.IsValidLicenseAsync())
            {
                var activationWindow = new ActivationWindow();
                var result = activationWindow.ShowDialog();
                
                // Any result other than an explicit true, including closing the window, ends the
                // app. Explicit shutdown mode is why closing the dialog alone would not.
                if (result != true)
                {
                    this.Shutdown();
                    return;
                }
            }

            // The main window is created first, and only then is the mode switched back to
            // OnLastWindowClose, so that closing the main window later ends the app.
            Dispatcher.Invoke(() =>
            {
                var main = new MainWindow();
                Application.Current.MainWindow = main;

                main.Show();
                main.Activate();
                main.Focus();

                // Run update check in background
                _ = Task.Run(async () =>
                {
                    // Fire-and-forget: startup does not wait for the update check, and its task is
                    // discarded.
                    await new UpdateService().CheckForUpdatesAsync(false);
                });

                // Restore normal shutdown behavior safely
                Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
            });
            
            base.OnStartup(e);
        }


        protected override void OnExit(ExitEventArgs e)
        {
            if (_mutex != null)
            {
                // ReleaseMutex throws when this thread does not own the mutex, as in a second
                // instance that never acquired it; ignoring that lets disposal still run.
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch { }
                _mutex.Dispose();
                _mutex = null;
            }
            base.OnExit(e);
        }

        private void RegisterExceptionHandlers()
        {
            DispatcherUnhandledException += (s, args) =>
            {
                Exception ex = args.Exception;
                string message = ex.Message;
                string stack = ex.StackTrace ?? "";

                // Exceptions thrown inside reflection-invoked code arrive wrapped, so the inner
                // exception's text is shown instead of the wrapper's.
                if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                {
                    message = ex.InnerException.Message;
                    stack = ex.InnerException.StackTrace ?? "";
                }

                // Show and capture error so window doesn't silently disappear
                MessageBox.Show($"حدث خطأ: {message}\n\nتفاصيل الخطأ:\n{stack}", 
                    "خطأ في التطبيق (Dispatcher)", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the message box
                // instead of terminating.
                args.Handled = true;
            };

            // Receives exceptions from non-UI threads; it can only report them, not stop the
            // process from ending.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    MessageBox.Show($"خطأ غير متوقع: {ex.Message}\n\n{ex.StackTrace}", 
                        "خطأ في النطاق (AppDomain)", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }
    }
}
