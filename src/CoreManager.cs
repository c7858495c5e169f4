using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MyVpnWindows
{
    /// <summary>
    /// Dispose unhooks the static NetworkChange subscription made in the constructor and stops the
    /// session, so an instance that is dropped without Dispose stays referenced by that static
    /// event.
    /// </summary>
    public class CoreManager : IDisposable
    {
        public VpnConnectionState CurrentState { get; private set; } = VpnConnectionState.Disconnected;
        public string CurrentStatusText { get; private set; } = "Отключено";
        /// <summary>
        /// Reflects user intent, not process state. It stays true in failover-direct mode and
        /// across restarts. It becomes false after Disconnect, a failed launch, a failed proxy
        /// fallback, or an unexpected core exit.
        /// </summary>
        public bool IsConnectedOrFailover => _userRequestedConnect;
        public bool IsUsingTun => _useTun;
        public int DetectedOsMajorVersion { get; }
        public string SelectedCoreBinaryName { get; }
        /// <summary>
        /// Called with true when the current server fails the TCP probe. A non-null result with a
        /// non-blank Address replaces the current config and is probed again. Exceptions from the
        /// callback are logged and swallowed, and a null callback skips rotation entirely.
        /// </summary>
        public Func<bool, Task<VlessConfig>> OnRequestConfigRefreshAsync { get; set; }

        /// <summary>
        /// Both events can be raised from thread-pool threads, process reader threads or the Exited
        /// callback, not just the caller's thread, so subscribers that touch UI must marshal
        /// themselves.
        /// </summary>
        public event EventHandler<VpnStatusChangedEventArgs> StatusChanged;
        public event EventHandler<string> LogReceived;

        /// <summary>
        /// This exact value is written to the ProxyServer registry value whenever the proxy is
        /// enabled here.
        /// </summary>
        private const string ProxyAddress = "127.0.0.1:10808";
        private const string InternetSettingsRegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Serializes StartSingBoxProcess and KillSingBoxProcess so that a kill cannot interleave
        /// with a launch. StartSingBoxProcess calls KillSingBoxProcess while holding it, which
        /// works because Monitor locks are reentrant.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// A separate lock for the log writer, so output handlers on reader threads never wait
        /// behind a process start or kill holding _syncRoot.
        /// </summary>
        private readonly object _singBoxLogSync = new object();
        private Process _singBoxProcess;
        /// <summary>
        /// The TUN process being replaced by a proxy-mode fallback. HandleSingBoxExited ignores its
        /// exit so that the fallback is not mistaken for a crash.
        /// </summary>
        private Process _pendingFallbackProcess;
        private StreamWriter _singBoxLogWriter;
        private string _singBoxLogPath;
        private long _singBoxLogBytes;
        private VlessConfig _currentVless;
        private AppSettings _currentSettings;

        private bool _userRequestedConnect = false;
        /// <summary>
        /// When true, configs are generated with directFailoverMode, and stderr-triggered server
        /// checks are suppressed.
        /// </summary>
        private bool _inFailoverMode = false;
        /// <summary>
        /// DateTime.MinValue closes the TUN startup error window; any later value keeps it open
        /// until that UTC instant.
        /// </summary>
        private DateTime _tunStartupDeadlineUtc = DateTime.MinValue;
        /// <summary>
        /// Set to true by each ConnectAsync and flipped to false by a Wintun fallback. Later
        /// restarts within the same session keep proxy mode.
        /// </summary>
        private bool _useTun = true;
        /// <summary>
        /// An Interlocked 0/1 flag that lets one fallback run per launch. It is reset by
        /// ConnectAsync and after a proxy-mode start completes its setup.
        /// </summary>
        private int _switchingToProxyGuard = 0;
        /// <summary>
        /// An Interlocked 0/1 flag that stops the timer and network-change paths from running
        /// CheckNowAsync concurrently.
        /// </summary>
        private int _checkingServerGuard = 0;
        /// <summary>
        /// Throttles stderr-triggered server verification to one per 8 seconds.
        /// </summary>
        private DateTime _lastStderrFailoverCheckUtc = DateTime.MinValue;
        private CancellationTokenSource _failoverTimerCts;

        private static readonly TimeSpan FailoverRetryDelay = TimeSpan.FromMinutes(15);
        private const int TcpCheckTimeoutMs = 2500;
        private const int TunStartupErrorWindowMs = 15000;
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; sing-box.log is rotated once it reaches this size.
        /// </summary>
        private const long MaxSingBoxLogBytes = 5 * 1024 * 1024;
        /// <summary>
        /// Static because the registry key and the backup file are per user, so they are shared by
        /// every instance in the process.
        /// </summary>
        private static readonly object SystemProxySync = new object();
        /// <summary>
        /// True once this process has written proxy values under the current backup. It
        /// distinguishes a backup made in this session from one left behind by an earlier run.
        /// </summary>
        private static bool _systemProxyManaged;

        /// <summary>
        /// Tries the 64-bit registry view first. CurrentMajorVersionNumber is read when present and
        /// positive; otherwise the leading number of the CurrentVersion string is used.
        /// Environment.OSVersion is used when the key or both values are missing, non-positive or
        /// unreadable.
        /// </summary>
        public static int DetectWindowsMajorVersion()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object majorObj = key.GetValue("CurrentMajorVersionNumber");
                        if (majorObj != null && int.TryParse(majorObj.ToString(), out int major) && major > 0)
                        {
                            return major;
                        }

                        object verStr = key.GetValue("CurrentVersion");
                        if (verStr != null)
                        {
                            // For example, "6.1" splits into ["6", "1"] and yields 6.
                            string[] parts = verStr.ToString().Split('.');
                            if (parts.Length > 0 && int.TryParse(parts[0], out int majorFromStr) && majorFromStr > 0)
                            {
                                return majorFromStr;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return Environment.OSVersion.Version.Major;
        }

        public CoreManager()
        {
            DetectedOsMajorVersion = DetectWindowsMajorVersion();
            // A major version of 10 or above selects the win10 binary; for example, a
            // CurrentVersion of "6.1" gives 6 and selects the win7 binary.
            SelectedCoreBinaryName = DetectedOsMajorVersion >= 10 ? "sing-box-win10.exe" : "sing-box-win7.exe";
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        /// <summary>
        /// Probes a "core" folder next to the application, then the same name one, two and three
        /// directory levels up, and returns the first one that contains the selected binary. If
        /// none exists, it returns the first candidate path anyway, so callers must check
        /// File.Exists, as ConnectAsync does.
        /// </summary>
        public string ResolveCoreExecutablePath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] targetCandidates =
            {
                Path.Combine(baseDir, "core"),
                Path.GetFullPath(Path.Combine(baseDir, @"..\core")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\core")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\core"))
            };

            foreach (string candidateDir in targetCandidates)
            {
                string candidatePath = Path.Combine(candidateDir, SelectedCoreBinaryName);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }

            return Path.Combine(baseDir, "core", SelectedCoreBinaryName);
        }

        /// <summary>
        /// Races a TCP connect against a delay. A blank host or a port outside 1..65535 returns
        /// false immediately, and so does any exception, such as a DNS failure or a refused
        /// connection. With the default, a server that has not accepted within 2,500 ms counts as
        /// unreachable.
        /// </summary>
        public static async Task<bool> CheckServerReachableAsync(string host, int port, int timeoutMs = TcpCheckTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
                return false;

            try
            {
                using (TcpClient tcpClient = new TcpClient())
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource())
                {
                    Task connectTask = tcpClient.ConnectAsync(host.Trim(), port);
                    Task delayTask = Task.Delay(timeoutMs, timeoutCts.Token);

                    Task firstCompleted = await Task.WhenAny(connectTask, delayTask).ConfigureAwait(false);
                    if (firstCompleted == connectTask)
                    {
                        // Stops the delay's timer, since the connect finished first.
                        timeoutCts.Cancel();
                        // Awaiting here surfaces a faulted connect, which the outer catch turns
                        // into false.
                        await connectTask.ConfigureAwait(false);
                        return tcpClient.Connected;
                    }

                    // Closing the client on timeout makes the pending connect fail. That failure
                    // is then awaited and swallowed so it does not remain unobserved.
                    tcpClient.Close();
                    try
                    {
                        await connectTask.ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws if either argument is null, if the core executable is missing, or if the
        /// integrity check fails. Otherwise it replaces any running session. After each await it
        /// returns early if Disconnect has cleared the intent in the meantime.
        /// </summary>
        public async Task ConnectAsync(VlessConfig vless, AppSettings settings)
        {
            if (vless == null) throw new ArgumentNullException(nameof(vless));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            string coreExe = ResolveCoreExecutablePath();
            if (!File.Exists(coreExe))
            {
                throw new FileNotFoundException(
                    $"Не найден исполняемый файл сетевого модуля: {coreExe}.", coreExe);
            }

            // Kills any previous process and restores the proxy before the session's config fields
            // are replaced. The intent is set to true just below, so its old value does not matter
            // here.
            StopInternal(resetUserIntent: false);
            _currentVless = vless;
            _currentSettings = settings;
            _userRequestedConnect = true;
            // Re-arms the fallback guard so that a Wintun error in this new session can trigger
            // proxy mode again.
            _switchingToProxyGuard = 0;

            string coreDir = Path.GetDirectoryName(coreExe) ?? AppDomain.CurrentDomain.BaseDirectory;
            // The DLL is copied in before the integrity check, so the check sees it next to the
            // core.
            EnsureWintunDllAvailable(coreDir);
            string integrityError = CoreIntegrity.VerifyFiles(coreDir, new[]
            {
                SelectedCoreBinaryName,
                "wintun.dll"
            });
            // A non-null result from VerifyFiles is treated as the failure message; the intent is
            // cleared first so that background paths stand down.
            if (integrityError != null)
            {
                EmitLog("Проверка целостности ядра не пройдена: " + integrityError);
                _userRequestedConnect = false;
                throw new InvalidOperationException(integrityError);
            }
            // Each connect starts in TUN mode, even if the previous session fell back to proxy
            // mode.
            _useTun = true;

            EmitLog($"Выбрано ядро: {SelectedCoreBinaryName} (OS Major: {DetectedOsMajorVersion}), режим по умолчанию: TUN");

            bool serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
            // Disconnect during the probe clears the intent; returning here prevents launching a
            // core nobody wants.
            if (!_userRequestedConnect)
                return;

            // Ротация домена при недоступности текущего сервера
            if (!serverReachable && OnRequestConfigRefreshAsync != null)
            {
                EmitLog($"Сервер {_currentVless.Address}:{_currentVless.Port} не ответил. Запрос ротации домена у бэкенда...");
                try
                {
                    VlessConfig newVless = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                    if (newVless != null && !string.IsNullOrWhiteSpace(newVless.Address))
                    {
                        _currentVless = newVless;
                        serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    EmitLog($"Не удалось выполнить ротацию домена при подключении: {ex.Message}");
                }
            }
            if (!_userRequestedConnect)
                return;

            if (serverReachable)
            {
                // Any retry timer from an earlier session is cancelled, because the server
                // answered.
                _inFailoverMode = false;
                CancelFailoverTimer();
                StartSingBoxProcess(_useTun, directFailoverMode: false);
            }
            else
            {
                EmitLog($"Сервер {_currentVless.Address}:{_currentVless.Port} не ответил за {TcpCheckTimeoutMs} мс. Запуск в режиме direct (Failover) с повтором через 15 минут.");
                // The core still starts in direct mode so traffic keeps flowing. The timer calls
                // CheckNowAsync after 15 minutes to try the server again.
                _inFailoverMode = true;
                StartSingBoxProcess(_useTun, directFailoverMode: true);
                ScheduleSingleFailoverTimer();
            }
        }

        /// <summary>
        /// Called by the retry timer and by network-change events, and also public. It does nothing
        /// when not connected, when a config is missing, or when another check holds the guard. A
        /// reachable server restarts the core in normal routing. An unreachable one enters failover
        /// (restarting the core) or, if already in failover, refreshes the status; in both cases
        /// the timer is rescheduled.
        /// </summary>
        public async Task CheckNowAsync()
        {
            if (!_userRequestedConnect || _currentVless == null || _currentSettings == null)
                return;
            // CompareExchange returns the previous value, so a non-zero result means another check
            // is already running.
            if (Interlocked.CompareExchange(ref _checkingServerGuard, 1, 0) != 0)
                return;

            try
            {
                // When the timer itself invoked this method, cancelling only disposes its
                // already-fired source; otherwise it prevents a second, overlapping timer check.
                CancelFailoverTimer();

                EmitLog($"Проверка доступности сервера {_currentVless.Address}:{_currentVless.Port}...");

                bool reachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
                if (!_userRequestedConnect)
                    return;

                // Ротация домена при недоступности текущего сервера
                if (!reachable && OnRequestConfigRefreshAsync != null)
                {
                    EmitLog($"Запрос ротации домена у бэкенда...");
                    try
                    {
                        VlessConfig newVless = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                        if (newVless != null && !string.IsNullOrWhiteSpace(newVless.Address))
                        {
                            _currentVless = newVless;
                            reachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        EmitLog($"Ошибка ротации домена: {ex.Message}");
                    }
                }
                if (!_userRequestedConnect)
                    return;

                if (reachable)
                {
                    EmitLog("Сервер снова доступен! Переключение маршрутизации обратно на VLESS (proxy).");
                    _inFailoverMode = false;
                    // The restart keeps the current _useTun, so a session that fell back to proxy
                    // mode stays in proxy mode after recovery.
                    RestartSingBoxWithCurrentMode();
                }
                else
                {
                    EmitLog("Сервер по-прежнему недоступен. Трафик идет напрямую (повтор через 15 мин).");
                    if (!_inFailoverMode)
                    {
                        _inFailoverMode = true;
                        RestartSingBoxWithCurrentMode();
                    }
                    else
                    {
                        // The core is already running in direct mode, so no restart is needed;
                        // only the status is re-raised.
                        UpdateStatus(VpnConnectionState.FailoverDirect, "Узел оптимизации недоступен — работает прямое соединение (повтор через 15 мин)");
                    }

                    ScheduleSingleFailoverTimer();
                }
            }
            finally
            {
                // Released in finally so that an exception during rotation or restart does not
                // block all future checks.
                Interlocked.Exchange(ref _checkingServerGuard, 0);
            }
        }

        /// <summary>
        /// Always stores the given configs, including nulls. A full reconnect runs only when a
        /// session is active and both values are non-null; any exception from ConnectAsync
        /// propagates to the caller.
        /// </summary>
        public async Task ApplySettingsIfConnectedAsync(VlessConfig vless, AppSettings settings)
        {
            _currentVless = vless;
            _currentSettings = settings;
            if (_userRequestedConnect && vless != null && settings != null)
            {
                await ConnectAsync(vless, settings).ConfigureAwait(false);
            }
        }

        public void Disconnect()
        {
            StopInternal(resetUserIntent: true);
            UpdateStatus(VpnConnectionState.Disconnected, "Отключено");
            EmitLog("VPN отключен, системный прокси сброшен.");
        }

        /// <summary>
        /// The proxy restore is wrapped so its failure is logged rather than thrown, and the kill
        /// runs in finally so the core is stopped even when the registry restore fails. Passing
        /// false keeps the user's connect intent for callers that restart immediately.
        /// </summary>
        private void StopInternal(bool resetUserIntent)
        {
            if (resetUserIntent)
                _userRequestedConnect = false;

            CancelFailoverTimer();
            _tunStartupDeadlineUtc = DateTime.MinValue;

            try
            {
                SetSystemProxy(false, ProxyAddress);
            }
            catch (Exception ex)
            {
                EmitLog("Не удалось восстановить системный прокси: " + ex.Message);
            }
            finally
            {
                KillSingBoxProcess();
            }
        }

        /// <summary>
        /// Runs entirely under _syncRoot and kills the previous core first. It rechecks intent and
        /// configs because callers on background threads can race with Disconnect. The config is
        /// regenerated for the requested mode, the log is opened, and the system proxy is set or
        /// cleared to match the mode; exceptions from those steps propagate before any process
        /// exists. Start failures are handled inside: the session is ended and Disconnected is
        /// reported, with no exception thrown.
        /// </summary>
        private void StartSingBoxProcess(bool useTun, bool directFailoverMode)
        {
            lock (_syncRoot)
            {
                KillSingBoxProcess();

                if (!_userRequestedConnect || _currentVless == null || _currentSettings == null)
                    return;

                string coreExe = ResolveCoreExecutablePath();
                string workDir = Path.GetDirectoryName(coreExe) ?? AppDomain.CurrentDomain.BaseDirectory;
                string configPath = SettingsManager.ConfigFilePath;

                ConfigGenerator.GenerateAndSave(
                    _currentVless,
                    _currentSettings,
                    useTun,
                    directFailoverMode,
                    configPath);
                OpenSingBoxLog();

                if (!useTun)
                {
                    // A second enable in the same session reuses the existing backup, so the
                    // backup keeps the user's original values.
                    SetSystemProxy(true, ProxyAddress);
                }
                else
                {
                    // TUN mode clears any proxy left by an earlier proxy-mode run by restoring the
                    // backup, if one exists.
                    SetSystemProxy(false, ProxyAddress);
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = coreExe,
                    Arguments = $"run -c \"{configPath}\"",
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    StandardErrorEncoding = Encoding.UTF8,
                    StandardOutputEncoding = Encoding.UTF8
                };

                Process proc = new Process
                {
                    StartInfo = psi,
                    EnableRaisingEvents = true
                };
                // Completes when stderr reaches end of stream, letting the exit handler wait for
                // the last stderr lines before treating the exit as a crash.
                // RunContinuationsAsynchronously keeps the awaiting exit handler off the reader
                // thread.
                TaskCompletionSource<bool> stderrOutputCompletion =
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                proc.OutputDataReceived += (s, e) =>
                {
                    HandleSingBoxOutput(e.Data, isErrorStream: false);
                };

                proc.ErrorDataReceived += (s, e) =>
                {
                    // A null Data value is how redirected output signals end of stream.
                    if (e.Data == null)
                    {
                        stderrOutputCompletion.TrySetResult(true);
                        return;
                    }
                    HandleSingBoxOutput(e.Data, isErrorStream: true);
                };

                // Exited is raised on a thread-pool thread, and only because EnableRaisingEvents
                // is set above.
                proc.Exited += (s, e) =>
                {
                    HandleSingBoxExited(proc, stderrOutputCompletion.Task);
                };

                try
                {
                    // Assigned before Start so that output and exit handlers firing immediately
                    // already see this process as current.
                    _singBoxProcess = proc;
                    // For example, a launch at 12:00:00 UTC accepts Wintun errors as fallback
                    // triggers until 12:00:15 UTC; proxy mode uses MinValue, so the window stays
                    // closed.
                    _tunStartupDeadlineUtc = useTun
                        ? DateTime.UtcNow.AddMilliseconds(TunStartupErrorWindowMs)
                        : DateTime.MinValue;

                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    // Launch failed: clear the field, kill and dispose the process if it got that
                    // far, unblock the exit handler, and close the log before ending the session.
                    if (ReferenceEquals(_singBoxProcess, proc))
                        _singBoxProcess = null;

                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            proc.WaitForExit(2000);
                        }
                    }
                    catch
                    {
                    }

                    try { proc.Dispose(); } catch { }
                    stderrOutputCompletion.TrySetResult(true);
                    CloseSingBoxLog();
                    EmitLog("Ошибка запуска " + SelectedCoreBinaryName + ": " + ex.Message);

                    // Only proxy mode enabled the proxy above; TUN mode had already cleared it.
                    if (!useTun)
                    {
                        try
                        {
                            SetSystemProxy(false, ProxyAddress);
                        }
                        catch (Exception proxyEx)
                        {
                            EmitLog("Не удалось восстановить системный прокси: " + proxyEx.Message);
                        }
                    }
                    _userRequestedConnect = false;
                    _tunStartupDeadlineUtc = DateTime.MinValue;
                    CancelFailoverTimer();
                    UpdateStatus(VpnConnectionState.Disconnected, "Отключено");
                    return;
                }

                // The process may already have exited, or Disconnect may have cleared the intent;
                // in either case the status is left to those paths.
                if (_userRequestedConnect && ReferenceEquals(_singBoxProcess, proc) && IsProcessRunning(proc))
                    UpdateActiveConnectedStatus(useTun, directFailoverMode);

                // Releases the guard taken by TriggerFallbackToSystemProxy once the proxy-mode
                // launch has finished its setup.
                if (!useTun)
                    Interlocked.Exchange(ref _switchingToProxyGuard, 0);
            }
        }

        /// <summary>
        /// HasExited throws for a process that never started or was disposed; that case is reported
        /// as not running.
        /// </summary>
        private static bool IsProcessRunning(Process process)
        {
            try
            {
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies wintun.dll next to the core from the application folder or its "core" subfolder,
        /// without overwriting. If a copy fails, the next candidate is tried. If nothing is found,
        /// the method only logs and the connect continues.
        /// </summary>
        private void EnsureWintunDllAvailable(string coreDir)
        {
            string targetPath = Path.Combine(coreDir, "wintun.dll");
            if (File.Exists(targetPath))
                return;

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(appDir, "wintun.dll"),
                Path.Combine(appDir, "core", "wintun.dll")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    try
                    {
                        File.Copy(candidate, targetPath);
                        EmitLog("wintun.dll скопирован рядом с ядром: " + targetPath);
                        return;
                    }
                    catch (Exception ex)
                    {
                        EmitLog("Не удалось скопировать wintun.dll в " + targetPath + ": " + ex.Message);
                    }
                }
            }

            EmitLog("wintun.dll не найден рядом с ядром (" + targetPath + "); TUN будет запущен, fallback возможен только при ошибке Wintun в StandardError.");
        }


        /// <summary>
        /// Restarts with the current mode flags, which lets callers change _inFailoverMode or
        /// _useTun first and then apply them in one call. It does nothing once the intent is
        /// cleared.
        /// </summary>
        private void RestartSingBoxWithCurrentMode()
        {
            if (!_userRequestedConnect)
                return;
            StartSingBoxProcess(_useTun, _inFailoverMode);
        }

        /// <summary>
        /// Failover takes precedence over the transport mode: direct routing is reported as
        /// FailoverDirect even when TUN is in use.
        /// </summary>
        private void UpdateActiveConnectedStatus(bool useTun, bool directFailoverMode)
        {
            if (directFailoverMode)
                UpdateStatus(VpnConnectionState.FailoverDirect, "Узел оптимизации недоступен — работает прямое соединение (повтор через 15 мин)");
            else if (useTun)
                UpdateStatus(VpnConnectionState.ConnectedTun, "Ускорение и маршрутизация активны (Сетевой драйвер)");
            else
                UpdateStatus(VpnConnectionState.ConnectedProxy, "Ускорение и маршрутизация активны (Системный шлюз)");
        }

        /// <summary>
        /// Runs on the process reader threads for every line. Each line is written to sing-box.log
        /// and emitted, then inspected only while a session is active. A Wintun/driver error on
        /// stderr inside the TUN startup window triggers the proxy fallback. Otherwise, a server
        /// connection error outside failover starts a background verification, throttled by the
        /// 8-second gate below.
        /// </summary>
        private void HandleSingBoxOutput(string line, bool isErrorStream)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            WriteSingBoxOutput(line, isErrorStream);
            EmitLog(line);

            if (!_userRequestedConnect)
                return;

            // A DateTime.MinValue deadline makes this false, so the window is closed in proxy mode
            // and after a stop.
            bool tunStartupErrorWindow = DateTime.UtcNow <= _tunStartupDeadlineUtc;

            if (isErrorStream && _useTun && tunStartupErrorWindow && IsWintunOrDriverError(line))
            {
                TriggerFallbackToSystemProxy(line);
            }
            else if (isErrorStream && !_inFailoverMode && IsServerConnectionError(line))
            {
                DateTime now = DateTime.UtcNow;
                // For example, errors at 0 s, 5 s and 9 s start checks at 0 s and 9 s; the 5 s
                // error only gets logged.
                if ((now - _lastStderrFailoverCheckUtc).TotalSeconds >= 8.0)
                {
                    _lastStderrFailoverCheckUtc = now;
                    // Fire-and-forget; exceptions are logged inside so the task never faults
                    // unobserved.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await VerifyServerOnErrorAndFailoverAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            EmitLog("Ошибка проверки VLESS-сервера: " + ex.Message);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Ignores exits of processes that are no longer current; KillSingBoxProcess clears the
        /// field before killing, so deliberate stops land here and return. It waits up to one
        /// second for stderr to drain, so a Wintun error printed just before exit can start the
        /// fallback first. Any remaining exit ends the session: intent cleared, timer cancelled,
        /// proxy restored, log closed, Disconnected reported.
        /// </summary>
        private async void HandleSingBoxExited(Process exitedProcess, Task stderrOutputCompletion)
        {
            if (!_userRequestedConnect || !ReferenceEquals(_singBoxProcess, exitedProcess))
                return;

            await Task.WhenAny(stderrOutputCompletion, Task.Delay(1000)).ConfigureAwait(false);
            // Checked again because the fallback or Disconnect may have replaced or cleared the
            // process during the wait.
            if (!_userRequestedConnect || !ReferenceEquals(_singBoxProcess, exitedProcess))
                return;

            // This TUN process is being replaced by a proxy-mode fallback, so its exit is expected
            // and must not end the session.
            if (ReferenceEquals(_pendingFallbackProcess, exitedProcess))
                return;

            int exitCode = SafeGetExitCode(exitedProcess);

            _tunStartupDeadlineUtc = DateTime.MinValue;
            _userRequestedConnect = false;
            CancelFailoverTimer();
            try
            {
                SetSystemProxy(false, ProxyAddress);
            }
            catch (Exception ex)
            {
                EmitLog("Не удалось восстановить системный прокси: " + ex.Message);
            }
            CloseSingBoxLog();

            EmitLog($"Процесс {SelectedCoreBinaryName} завершился без ошибки инициализации Wintun (код {exitCode}).");
            UpdateStatus(VpnConnectionState.Disconnected, "Связь с сетевым модулем прервана");
        }

        /// <summary>
        /// Returns -1 when the exit code cannot be read.
        /// </summary>
        private static int SafeGetExitCode(Process proc)
        {
            try { return proc.ExitCode; } catch { return -1; }
        }

        /// <summary>
        /// Matches case-insensitively and requires both a TUN-related phrase and an error word. For
        /// example, "FATAL: create tun: access is denied" matches "create tun" and "fatal", so it
        /// is true; "wintun loaded" has no error word, so it is false.
        /// </summary>
        private static bool IsWintunOrDriverError(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;

            string text = line.ToLowerInvariant();
            bool hasWintunContext =
                text.Contains("wintun") ||
                text.Contains("open tun") ||
                text.Contains("create tun") ||
                text.Contains("configure tun") ||
                text.Contains("start tun");

            bool looksLikeError =
                text.Contains("error") ||
                text.Contains("fatal") ||
                text.Contains("failed") ||
                text.Contains("unable") ||
                text.Contains("cannot") ||
                text.Contains("denied") ||
                text.Contains("not found") ||
                text.Contains("load library") ||
                text.Contains("code signing") ||
                text.Contains("signature") ||
                text.Contains("0x");

            return hasWintunContext && looksLikeError;
        }

        /// <summary>
        /// Requires both a proxy-side context (the "outbound/vless" or "proxy" substring, or the
        /// current server address) and a network-failure phrase. For example, "outbound/vless: dial
        /// tcp: i/o timeout" is true, while "i/o timeout" alone is false.
        /// </summary>
        private bool IsServerConnectionError(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;

            string text = line.ToLowerInvariant();
            bool hasVlessContext = text.Contains("outbound/vless") || text.Contains("proxy") ||
                                   (_currentVless != null && !string.IsNullOrEmpty(_currentVless.Address) && text.Contains(_currentVless.Address.ToLowerInvariant()));

            bool looksLikeError = text.Contains("connection refused") ||
                                  text.Contains("i/o timeout") ||
                                  text.Contains("network is unreachable") ||
                                  text.Contains("no route to host") ||
                                  text.Contains("connectex") ||
                                  text.Contains("tls handshake timeout") ||
                                  text.Contains("context deadline exceeded");

            return hasVlessContext && looksLikeError;
        }

        /// <summary>
        /// The CompareExchange lets one fallback proceed per launch. The reason is appended to
        /// core-error.log. The current process is marked as pending fallback so its exit is
        /// ignored, and TUN mode is switched off with the startup window closed. The restart then
        /// runs on the thread pool, so the reader thread that spotted the error returns without
        /// waiting for the kill and relaunch.
        /// </summary>
        private void TriggerFallbackToSystemProxy(string reason)
        {
            if (Interlocked.CompareExchange(ref _switchingToProxyGuard, 1, 0) != 0)
                return;

            WriteCoreError(reason);
            _pendingFallbackProcess = _singBoxProcess;
            _useTun = false;
            _tunStartupDeadlineUtc = DateTime.MinValue;

            Task.Run(() =>
            {
                // Disconnect may have run between the detection and this task starting.
                if (!_userRequestedConnect)
                    return;

                try
                {
                    EmitLog("Обнаружена ошибка TUN/wintun (" + reason + "). Автоматическое переключение в режим System Proxy (127.0.0.1:10808)...");
                    _useTun = false;
                    // StartSingBoxProcess sets the same value again; by then the backup exists and
                    // _systemProxyManaged is true, so no second snapshot is taken.
                    SetSystemProxy(true, ProxyAddress);
                    StartSingBoxProcess(false, _inFailoverMode);
                }
                catch (Exception ex)
                {
                    // If proxy mode cannot be reached, the whole session is torn down and reported
                    // as Disconnected.
                    EmitLog("Не удалось переключиться в режим System Proxy: " + ex.Message);
                    _userRequestedConnect = false;
                    CancelFailoverTimer();
                    CloseSingBoxLog();
                    try
                    {
                        SetSystemProxy(false, ProxyAddress);
                    }
                    catch (Exception proxyEx)
                    {
                        EmitLog("Не удалось восстановить системный прокси: " + proxyEx.Message);
                    }
                    UpdateStatus(VpnConnectionState.Disconnected, "Отключено");
                }
            });
        }

        /// <summary>
        /// Triggered from stderr errors. A reachable server leaves everything as is. An unreachable
        /// one first gets a domain rotation attempt; if the new server answers, the core restarts
        /// in normal routing without entering failover. Otherwise, including when the rotated
        /// server also fails, the session enters direct failover with the possibly replaced config
        /// and schedules the retry timer.
        /// </summary>
        private async Task VerifyServerOnErrorAndFailoverAsync()
        {
            if (!_userRequestedConnect || _inFailoverMode || _currentVless == null)
                return;

            bool reachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
            // Another path may have entered failover or disconnected during the probe; checking
            // again prevents a second restart.
            if (!_userRequestedConnect || _inFailoverMode)
                return;

            // Если сервер не отвечает на каскадную проверку, сначала запрашиваем у бэкенда новый домен (SNI).
            if (!reachable && OnRequestConfigRefreshAsync != null)
            {
                EmitLog($"Сервер {_currentVless.Address}:{_currentVless.Port} не отвечает. Запрос ротации домена у бэкенда...");
                try
                {
                    VlessConfig newVless = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                    if (newVless != null && !string.IsNullOrWhiteSpace(newVless.Address))
                    {
                        _currentVless = newVless;
                        bool reachableAfterRefresh = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs).ConfigureAwait(false);
                        if (!_userRequestedConnect || _inFailoverMode)
                            return;

                        if (reachableAfterRefresh)
                        {
                            EmitLog($"Успешная ротация на {_currentVless.Address}:{_currentVless.Port} (SNI: {_currentVless.Sni}). Перезапуск ядра без ухода в Failover.");
                            _inFailoverMode = false;
                            RestartSingBoxWithCurrentMode();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EmitLog($"Не удалось выполнить ротацию домена: {ex.Message}");
                }
            }

            if (!reachable)
            {
                EmitLog($"Потеряна связь с VLESS-сервером {_currentVless.Address}:{_currentVless.Port}. Переключение в режим direct (повтор через 15 мин).");
                _inFailoverMode = true;
                RestartSingBoxWithCurrentMode();
                ScheduleSingleFailoverTimer();
            }
        }

        /// <summary>
        /// Replaces any pending timer with a one-shot 15-minute check. The token is also passed to
        /// Task.Run, so a cancellation before the task starts skips it entirely. When it fires,
        /// CheckNowAsync may schedule the next timer, which produces a chain of single retries.
        /// </summary>
        private void ScheduleSingleFailoverTimer()
        {
            CancelFailoverTimer();
            CancellationTokenSource cts = new CancellationTokenSource();
            _failoverTimerCts = cts;
            CancellationToken token = cts.Token;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(FailoverRetryDelay, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested || !_userRequestedConnect)
                        return;

                    await CheckNowAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    EmitLog("Ошибка таймера повторной проверки: " + ex.Message);
                }
            }, token);
        }

        private void CancelFailoverTimer()
        {
            // Interlocked.Exchange hands each source to exactly one caller, so concurrent cancels
            // never cancel or dispose the same source twice.
            CancellationTokenSource old = Interlocked.Exchange(ref _failoverTimerCts, null);
            if (old != null)
            {
                try { old.Cancel(); } catch { }
                try { old.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Reacts only to the network becoming available while a session is active. It waits one
        /// second, rechecks the intent, then runs the same check as the retry timer.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!_userRequestedConnect || !e.IsAvailable)
                return;

            EmitLog("Обнаружена смена состояния сети (сеть доступна). Выполняется однократная проверка VLESS-сервера...");

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    if (_userRequestedConnect)
                        await CheckNowAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    EmitLog("Ошибка проверки после смены сети: " + ex.Message);
                }
            });
        }

        private static string GetSystemProxyBackupPath()
        {
            return Path.Combine(SettingsManager.AppDataFolder, "proxy-settings-backup.json");
        }

        /// <summary>
        /// Meant for startup: if a backup file is left from an earlier run, its registry values are
        /// put back and the file is deleted. Registry or file exceptions propagate to the caller.
        /// </summary>
        public static void RecoverSystemProxyIfNeeded()
        {
            lock (SystemProxySync)
            {
                string backupPath = GetSystemProxyBackupPath();
                if (!File.Exists(backupPath))
                    return;

                RestoreSystemProxy(backupPath);
                _systemProxyManaged = false;
            }
        }

        /// <summary>
        /// Kills processes with either core name whose executable lies under the application base
        /// directory. Processes whose MainModule cannot be read, or that refuse to be killed, are
        /// skipped. Each process object is disposed.
        /// </summary>
        public static void KillOrphanedCores()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "sing-box-win10", "sing-box-win7" })
            {
                Process[] processes;
                try { processes = Process.GetProcessesByName(name); }
                catch { continue; }
                foreach (Process proc in processes)
                {
                    try
                    {
                        string processPath = proc.MainModule?.FileName ?? string.Empty;
                        if (processPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        {
                            proc.Kill();
                            proc.WaitForExit(3000);
                        }
                    }
                    catch { }
                    finally { try { proc.Dispose(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Disable restores from the backup if one exists and is a no-op otherwise. Enable refuses
        /// to proceed while a backup exists that this process did not create under its own session,
        /// because it cannot tell what those saved values are. The first enable snapshots the
        /// current values to the backup; later enables reuse it, so a restore returns the user's
        /// original settings.
        /// </summary>
        public static void SetSystemProxy(bool isEnabled, string proxyServer = ProxyAddress)
        {
            lock (SystemProxySync)
            {
                string backupPath = GetSystemProxyBackupPath();
                if (!isEnabled)
                {
                    if (File.Exists(backupPath))
                    {
                        RestoreSystemProxy(backupPath);
                        _systemProxyManaged = false;
                    }
                    return;
                }

                if (File.Exists(backupPath) && !_systemProxyManaged)
                    throw new InvalidOperationException("Не удалось восстановить резервную копию системного шлюза; новое подключение отменено.");

                if (!File.Exists(backupPath))
                {
                    ProxySettingsSnapshot snapshot = ReadSystemProxySnapshot();
                    SaveSystemProxySnapshot(backupPath, snapshot);
                }

                // CreateSubKey opens the key, creating it if it is absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsRegPath))
                {
                    if (key == null)
                        throw new InvalidOperationException("Не удалось открыть настройки системного шлюза.");
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                    key.SetValue("ProxyServer", proxyServer, RegistryValueKind.String);
                }
                NotifySystemProxyChanged();
                _systemProxyManaged = true;
            }
        }

        /// <summary>
        /// Records whether each value exists, so that a restore can delete values that were absent
        /// rather than writing defaults. ProxyServer is read without expanding environment names,
        /// and its registry kind is stored as an int so the same type can be written back. A
        /// missing key yields a snapshot with both flags false.
        /// </summary>
        private static ProxySettingsSnapshot ReadSystemProxySnapshot()
        {
            ProxySettingsSnapshot snapshot = new ProxySettingsSnapshot();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsRegPath, false))
            {
                if (key == null)
                    return snapshot;

                string[] valueNames = key.GetValueNames();
                snapshot.HasProxyEnable = valueNames.Contains("ProxyEnable", StringComparer.OrdinalIgnoreCase);
                if (snapshot.HasProxyEnable)
                    snapshot.ProxyEnable = Convert.ToInt32(key.GetValue("ProxyEnable"));

                snapshot.HasProxyServer = valueNames.Contains("ProxyServer", StringComparer.OrdinalIgnoreCase);
                if (snapshot.HasProxyServer)
                {
                    snapshot.ProxyServer =
                        key.GetValue("ProxyServer", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                        ?? string.Empty;
                    snapshot.ProxyServerKind = (int)key.GetValueKind("ProxyServer");
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Writes the JSON (UTF-8 without BOM) to a .tmp file first and then replaces or moves it
        /// into place, so a failed write leaves the .tmp file rather than a truncated backup.
        /// </summary>
        private static void SaveSystemProxySnapshot(string backupPath, ProxySettingsSnapshot snapshot)
        {
            string tempPath = backupPath + ".tmp";
            string json = new JavaScriptSerializer().Serialize(snapshot);
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            if (File.Exists(backupPath))
                File.Replace(tempPath, backupPath, null);
            else
                File.Move(tempPath, backupPath);
        }

        /// <summary>
        /// A null deserialization result throws InvalidDataException, and malformed JSON makes the
        /// deserializer throw. The backup file is deleted only after the registry values are
        /// written and the change is broadcast, so a failed restore leaves the backup in place for
        /// the next attempt.
        /// </summary>
        private static void RestoreSystemProxy(string backupPath)
        {
            string json = File.ReadAllText(backupPath, Encoding.UTF8);
            ProxySettingsSnapshot snapshot = new JavaScriptSerializer().Deserialize<ProxySettingsSnapshot>(json);
            if (snapshot == null)
                throw new InvalidDataException("Файл резервной копии системного шлюза поврежден.");

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsRegPath))
            {
                if (key == null)
                    throw new InvalidOperationException("Не удалось открыть настройки системного шлюза.");
                if (snapshot.HasProxyEnable)
                    key.SetValue("ProxyEnable", snapshot.ProxyEnable, RegistryValueKind.DWord);
                else
                    key.DeleteValue("ProxyEnable", false);
                if (snapshot.HasProxyServer)
                    key.SetValue("ProxyServer", snapshot.ProxyServer ?? string.Empty, (RegistryValueKind)snapshot.ProxyServerKind);
                else
                    key.DeleteValue("ProxyServer", false);
            }
            NotifySystemProxyChanged();
            File.Delete(backupPath);
        }

        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Broadcasts that internet settings changed and asks WinINet to reload them, so running
        /// applications pick up the new proxy values; the return values are ignored.
        /// </summary>
        private static void NotifySystemProxyChanged()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// The public settable properties are what the serializer reads and writes for the backup
        /// file.
        /// </summary>
        private sealed class ProxySettingsSnapshot
        {
            public bool HasProxyEnable { get; set; }
            public int ProxyEnable { get; set; }
            public bool HasProxyServer { get; set; }
            public string ProxyServer { get; set; }
            public int ProxyServerKind { get; set; }
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Clears _singBoxProcess before killing, so the exit handler sees a different current
        /// process and returns. A pending-fallback marker that refers to the same process is
        /// cleared too. Waits up to 2 seconds for the exit, swallows kill errors and always
        /// disposes the process. The log is closed afterwards.
        /// </summary>
        private void KillSingBoxProcess()
        {
            lock (_syncRoot)
            {
                Process oldProc = _singBoxProcess;
                _singBoxProcess = null;
                if (ReferenceEquals(_pendingFallbackProcess, oldProc))
                    _pendingFallbackProcess = null;

                if (oldProc != null)
                {
                    try
                    {
                        if (!oldProc.HasExited)
                        {
                            oldProc.Kill();
                            oldProc.WaitForExit(2000);
                        }
                    }
                    catch { }
                    finally
                    {
                        try { oldProc.Dispose(); } catch { }
                    }
                }
            }
            CloseSingBoxLog();
        }

        /// <summary>
        /// StartSingBoxProcess calls this after KillSingBoxProcess has closed the previous writer.
        /// A file already at 5 MiB is rotated without reopening, because this method then opens its
        /// own append stream. The byte counter is seeded from the file's length so growth is
        /// tracked across sessions.
        /// </summary>
        private void OpenSingBoxLog()
        {
            lock (_singBoxLogSync)
            {
                _singBoxLogPath = Path.Combine(SettingsManager.AppDataFolder, "sing-box.log");
                if (File.Exists(_singBoxLogPath) && new FileInfo(_singBoxLogPath).Length >= MaxSingBoxLogBytes)
                    RotateSingBoxLog(false);
                FileStream stream = new FileStream(_singBoxLogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                _singBoxLogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                _singBoxLogBytes = new FileInfo(_singBoxLogPath).Length;
            }
        }

        private void WriteSingBoxOutput(string line, bool isErrorStream)
        {
            lock (_singBoxLogSync)
            {
                if (_singBoxLogWriter == null)
                    return;
                try
                {
                    string stream = isErrorStream ? "stderr" : "stdout";
                    string record = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{stream}] {line}";
                    _singBoxLogWriter.WriteLine(record);
                    // Counts the UTF-8 bytes of the record plus the newline. For example, a
                    // counter at 5,242,800 plus a 100-byte record reaches 5,242,900, which is at
                    // least 5,242,880, so the log rotates.
                    _singBoxLogBytes += Encoding.UTF8.GetByteCount(record + Environment.NewLine);
                    if (_singBoxLogBytes >= MaxSingBoxLogBytes)
                        RotateSingBoxLog(true);
                }
                catch (Exception ex)
                {
                    // A write failure disposes the writer and stops file logging until the next
                    // OpenSingBoxLog; lines still go to LogReceived.
                    try { _singBoxLogWriter.Dispose(); } catch { }
                    _singBoxLogWriter = null;
                    EmitLog("Ошибка записи sing-box.log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Both callers hold _singBoxLogSync. Keeps a single ".1" backup by deleting the old backup
        /// and moving the current file onto it, then resets the byte counter. With reopenWriter
        /// true, a fresh empty file is created for further writes.
        /// </summary>
        private void RotateSingBoxLog(bool reopenWriter = true)
        {
            if (_singBoxLogWriter != null)
            {
                _singBoxLogWriter.Dispose();
                _singBoxLogWriter = null;
            }
            string backupPath = _singBoxLogPath + ".1";
            if (File.Exists(backupPath))
                File.Delete(backupPath);
            if (File.Exists(_singBoxLogPath))
                File.Move(_singBoxLogPath, backupPath);
            if (reopenWriter)
            {
                FileStream stream = new FileStream(_singBoxLogPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                _singBoxLogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            _singBoxLogBytes = 0;
        }

        /// <summary>
        /// Appends the raw line with no timestamp; failures are reported through LogReceived
        /// instead of being thrown.
        /// </summary>
        private void WriteCoreError(string line)
        {
            try
            {
                string logPath = Path.Combine(SettingsManager.AppDataFolder, "core-error.log");
                File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                EmitLog("Не удалось записать core-error.log: " + ex.Message);
            }
        }

        /// <summary>
        /// Also clears the path and byte counter, so nothing is written until OpenSingBoxLog runs
        /// again.
        /// </summary>
        private void CloseSingBoxLog()
        {
            lock (_singBoxLogSync)
            {
                if (_singBoxLogWriter == null)
                    return;
                try
                {
                    _singBoxLogWriter.Dispose();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _singBoxLogWriter = null;
                    _singBoxLogPath = null;
                    _singBoxLogBytes = 0;
                }
            }
        }

        /// <summary>
        /// Sets the properties before raising StatusChanged, so handlers reading CurrentState see
        /// the new value.
        /// </summary>
        private void UpdateStatus(VpnConnectionState state, string statusText, string logMsg = null)
        {
            CurrentState = state;
            CurrentStatusText = statusText;
            StatusChanged?.Invoke(this, new VpnStatusChangedEventArgs(state, statusText, logMsg));
        }

        /// <summary>
        /// Blank messages are dropped; others get a local HH:mm:ss prefix before being raised.
        /// </summary>
        private void EmitLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            string timestamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
            LogReceived?.Invoke(this, timestamped);
        }

        /// <summary>
        /// The event is unhooked first, so no network-change check can start while the session is
        /// being stopped.
        /// </summary>
        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            StopInternal(resetUserIntent: true);
        }
    }
}
