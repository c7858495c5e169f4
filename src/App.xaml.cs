/*
 * Keeps a single running instance and tries to turn the system proxy off however the process ends.
 * OnStartup takes a named global mutex and, if another instance already holds it, shows a message
 * and shuts down. Otherwise it calls CoreManager's recovery and KillOrphanedCores, hooks
 * process-exit, crash and session-end handlers, and starts a watcher thread that waits on a named
 * global event. OnExit sets _exiting before cleanup so the watcher cannot start a second exit,
 * then disposes the event and releases the mutex.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace MyVpnWindows
{
    public partial class App : Application
    {
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so instances in
        /// different logon sessions find the same mutex.
        /// </summary>
        public const string SingleInstanceMutexName = @"Global\MyVpnWindows_SingleInstance_Mutex";
        /// <summary>
        /// Any process that opens and sets this named event wakes the watcher thread, which closes
        /// this instance.
        /// </summary>
        public const string ShutdownEventName = @"Global\MyVpnWindows_Shutdown_Event";

        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _shutdownEvent;
        private Thread? _shutdownWatcher;
        /// <summary>
        /// Volatile because OnExit writes it on the UI thread while the watcher thread reads it.
        /// </summary>
        private volatile bool _exiting;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Owned from the start and held until OnExit releases it on this same UI thread. On
            // the duplicate-instance path it is not owned, so that release throws and the catch
            // absorbs it. Everyone may wait on and release it, so an instance started by another
            // user can open it and reach the already-running message.
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
            // When created is false, the name already existed and this process does not own the
            // mutex.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool created, mutexSecurity);
            if (!created)
            {
                MessageBox.Show(
                    "Приложение «Ускоритель и маршрутизатор соединений» уже запущено (проверьте значок в системном трее рядом с часами).",
                    "Ускоритель и маршрутизатор соединений",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                // Returning here skips recovery and hook registration, so a duplicate instance
                // never touches proxy state or core processes.
                return;
            }

            // Восстановить системный шлюз, если прошлая сессия завершилась аварийно
            // (краш/kill процесса) и оставила его включённым.
            try
            {
                CoreManager.RecoverSystemProxyIfNeeded();
            }
            catch (Exception ex)
            {
                // A failed recovery only warns; startup continues.
                MessageBox.Show(
                    "Не удалось восстановить настройки системного шлюза после предыдущего завершения приложения: " + ex.Message,
                    "Ускоритель и маршрутизатор соединений",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            try { CoreManager.KillOrphanedCores(); } catch { }

            AppDomain.CurrentDomain.ProcessExit += (s, args) => SafeCleanup();
            // Crash paths use the static EmergencyRestore, which does not go through the main
            // window.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => EmergencyRestore();
            // The handler leaves args.Handled unset, so the exception is still treated as
            // unhandled after the restore.
            DispatcherUnhandledException += (s, args) => EmergencyRestore();
            SessionEnding += (s, args) =>
            {
                // The window is marked for exit before SafeCleanup runs its cleanup.
                MarkMainWindowForExit();
                SafeCleanup();
            };

            StartShutdownWatcher();

            base.OnStartup(e);
        }

        private void StartShutdownWatcher()
        {
            try
            {
                // ManualReset means that once the event is set, it stays set until something
                // resets it.
                _shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ShutdownEventName);
                _shutdownWatcher = new Thread(() =>
                {
                    try
                    {
                        _shutdownEvent!.WaitOne();
                        // Skips the exit request if OnExit has already begun.
                        if (_exiting) return;
                        // Window and Application calls must run on the UI thread, so the exit is
                        // queued to the dispatcher.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (MainWindow is MainWindow mw)
                                mw.ExitApplication();
                            else
                                Shutdown();
                        }));
                    }
                    catch { }
                })
                {
                    // A background thread does not keep the process alive while it is still
                    // blocked in WaitOne.
                    IsBackground = true,
                    Name = "ShutdownWatcher"
                };
                _shutdownWatcher.Start();
            }
            catch { }
        }

        private void MarkMainWindowForExit()
        {
            try { if (MainWindow is MainWindow mw) mw.MarkExplicitExit(); } catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _exiting = true;
            SafeCleanup();

            if (_shutdownEvent != null)
            {
                try { _shutdownEvent.Dispose(); } catch { }
                _shutdownEvent = null;
            }
            if (_singleInstanceMutex != null)
            {
                try { _singleInstanceMutex.ReleaseMutex(); } catch { }
                try { _singleInstanceMutex.Dispose(); } catch { }
                _singleInstanceMutex = null;
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Static and independent of any window, so it can run from a crash handler on any thread;
        /// each step swallows its own failure.
        /// </summary>
        private static void EmergencyRestore()
        {
            try { CoreManager.SetSystemProxy(isEnabled: false); } catch { }
            try { CoreManager.KillOrphanedCores(); } catch { }
        }

        /// <summary>
        /// May run more than once, because OnExit, ProcessExit and SessionEnding all call it. If
        /// there is no MainWindow, or its cleanup throws, it disables the proxy directly.
        /// </summary>
        private void SafeCleanup()
        {
            try
            {
                if (MainWindow is MainWindow mw)
                {
                    mw.PerformCleanupOnExit();
                }
                else
                {
                    CoreManager.SetSystemProxy(isEnabled: false);
                }
            }
            catch
            {
                try { CoreManager.SetSystemProxy(isEnabled: false); } catch { }
            }
        }
    }
}
