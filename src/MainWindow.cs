/*
 * Main window of a WPF VPN client that ties together sign-in, subscription display, a tariff and
 * payment tab, split-tunnel settings and the connect toggle, plus a tray icon that keeps the app
 * running when the window is closed. Settings are loaded once into _settings and written back
 * through SettingsManager after changes. The server config lives in _parsedVless and is refreshed
 * by RefreshConfigFromBackendAsync, which CoreManager can also call back into. Network calls
 * resume with ConfigureAwait(false) and hop back through the Dispatcher before touching controls,
 * while CoreManager's StatusChanged events flow the other way into ApplyStatusVisuals. Busy flags
 * keep auth requests and connect attempts from overlapping.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using WinForms = System.Windows.Forms;

namespace MyVpnWindows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns the tunnel state; it is created in the constructor before any UI text is applied,
        /// because ApplyLanguageAndRtl reads its detected OS version and current state.
        /// </summary>
        private readonly CoreManager _coreManager;
        /// <summary>
        /// Single in-memory settings object shared by every handler; loaded at startup and replaced
        /// only by SaveCurrentUiToSettings if it is still null.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Server config used to connect; null or a blank Address means no usable server, which
        /// keeps the connect button disabled.
        /// </summary>
        private VlessConfig _parsedVless;
        /// <summary>
        /// Latest subscription details from the config, tariffs, auth or order-status responses;
        /// whichever answered last wins.
        /// </summary>
        private SubscriptionInfo _currentSubscription;
        /// <summary>
        /// Token source for the one payment-status poll; replaced on each new order and cancelled
        /// on exit.
        /// </summary>
        private CancellationTokenSource _paymentPollingCts;

        /// <summary>
        /// The tray icon is made visible at creation and stays so while the window is hidden,
        /// giving the user a way back.
        /// </summary>
        private WinForms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Kept as a field so UpdateAuthAndServerVisuals can enable or disable the tray toggle in
        /// step with the window's connect button.
        /// </summary>
        private WinForms.ToolStripMenuItem _trayToggleMenuItem;
        /// <summary>
        /// Window_Closing hides to the tray unless this is true; it is set by ExitApplication or
        /// MarkExplicitExit.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// True while ToggleConnectionAsync is connecting; UpdateAuthAndServerVisuals keeps the
        /// connect button disabled while it is set.
        /// </summary>
        private bool _isConnectingBusy = false;
        /// <summary>
        /// Shared by code activation, login and register, so only one auth request runs at a time.
        /// </summary>
        private bool _isActivatingBusy = false;
        /// <summary>
        /// True only during constructor setup, so change handlers fired by programmatic updates
        /// such as radio IsChecked do not save or reapply settings.
        /// </summary>
        private bool _isInitializingUi = true;

        // Tab 2 states
        private List<TariffPlanOption> _loadedTariffs = new List<TariffPlanOption>();
        /// <summary>
        /// Plan id preselected in the list until a selection replaces it; if no loaded plan has
        /// this id, the first plan is selected instead.
        /// </summary>
        private int _selectedPlanId = 2;
        /// <summary>
        /// Period in days; also the key looked up in each plan's PeriodFormattedPrices.
        /// </summary>
        private int _selectedDurationDays = 30;
        /// <summary>
        /// Provider value sent with CreatePaymentAsync; ProviderButton_Click normalizes it.
        /// </summary>
        private string _selectedPaymentProvider = "freekassa";

        /// <summary>
        /// HICON created by Bitmap.GetHicon. Icon.FromHandle does not take ownership of it, so
        /// PerformCleanupOnExit releases it with DestroyIcon.
        /// </summary>
        private IntPtr _nativeIconHandle = IntPtr.Zero;
        /// <summary>
        /// Starts true, so a signed-in user sees the active view until a backend refresh reports
        /// otherwise.
        /// </summary>
        private bool _isSubscriptionActive = true;

        /// <summary>
        /// Native call that frees the icon handle held in _nativeIconHandle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Builds the window in a fixed order. CoreManager comes first because later text reads its
        /// state, and the tray menu before the visuals that toggle its item. Settings go into the
        /// controls while _isInitializingUi suppresses change handlers, and only then does the
        /// network startup work begin.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _coreManager = new CoreManager();
            _coreManager.StatusChanged += CoreManager_StatusChanged;

            // Lets CoreManager ask for a fresh server config, for example with forceRotate true to
            // request a rotated one. It gets whatever RefreshConfigFromBackendAsync returns,
            // including null after an auth failure.
            _coreManager.OnRequestConfigRefreshAsync = async (forceRotate) =>
            {
                return await RefreshConfigFromBackendAsync(forceRotate);
            };

            InitializeTrayIcon();
            LoadSettingsIntoUi();
            // Cleared only after the controls are filled, so the radio Checked events raised
            // inside LoadSettingsIntoUi are ignored.
            _isInitializingUi = false;

            // Not awaited, so the constructor returns at once. The task starts on the UI thread,
            // and the calls it awaits catch their own errors.
            _ = RunStartupTasksAsync();
        }

        /// <summary>
        /// Builds the tray icon with a menu of open, connect/disconnect toggle and exit;
        /// double-clicking also restores the window. The tooltip starts with the disconnected
        /// status text.
        /// </summary>
        private void InitializeTrayIcon()
        {
            _notifyIcon = new WinForms.NotifyIcon
            {
                Text = LocalizationManager.T("app_title") + " — " + LocalizationManager.T("status_disconnected"),
                Visible = true,
                Icon = LoadTrayIconFromPng()
            };

            var contextMenu = new WinForms.ContextMenuStrip();
            var openItem = new WinForms.ToolStripMenuItem(LocalizationManager.T("tray_open"));
            openItem.Click += (s, e) => RestoreFromTray();

            _trayToggleMenuItem = new WinForms.ToolStripMenuItem(LocalizationManager.T("tray_toggle"));
            // Uses the same toggle path as the window button, so the busy and sign-in checks apply
            // equally from the tray.
            _trayToggleMenuItem.Click += async (s, e) => await ToggleConnectionAsync();

            var exitItem = new WinForms.ToolStripMenuItem(LocalizationManager.T("tray_exit"));
            exitItem.Click += (s, e) => ExitApplication();

            contextMenu.Items.Add(openItem);
            contextMenu.Items.Add(_trayToggleMenuItem);
            contextMenu.Items.Add(new WinForms.ToolStripSeparator());
            contextMenu.Items.Add(exitItem);

            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        /// <summary>
        /// Tries the embedded pack resource first, then an ico.png beside the executable, and falls
        /// back to the system shield icon. Errors from either source are swallowed, so the tray
        /// always gets an icon.
        /// </summary>
        private System.Drawing.Icon LoadTrayIconFromPng()
        {
            try
            {
                var streamInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/ico.png"));
                if (streamInfo != null && streamInfo.Stream != null)
                {
                    using (var stream = streamInfo.Stream)
                    using (var bmp = new System.Drawing.Bitmap(stream))
                    {
                        // The handle is kept so it can be destroyed at exit; the bitmap is
                        // disposed here, but the HICON outlives it.
                        _nativeIconHandle = bmp.GetHicon();
                        return System.Drawing.Icon.FromHandle(_nativeIconHandle);
                    }
                }
            }
            catch { }

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var iconPath = Path.Combine(baseDir, "ico.png");
                if (File.Exists(iconPath))
                {
                    using (var bmp = new System.Drawing.Bitmap(iconPath))
                    {
                        _nativeIconHandle = bmp.GetHicon();
                        return System.Drawing.Icon.FromHandle(_nativeIconHandle);
                    }
                }
            }
            catch { }

            return System.Drawing.SystemIcons.Shield;
        }

        /// <summary>
        /// Reads persisted settings and pushes them into the controls; runs once from the
        /// constructor while _isInitializingUi is true.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            _settings = SettingsManager.Load();

            // Check first-run language selector state
            if (string.IsNullOrWhiteSpace(_settings.Language))
            {
                // With no saved language the UI uses the "ru" texts behind the language overlay,
                // until LanguageOptionButton_Click saves a choice.
                LocalizationManager.CurrentLanguage = "ru";
                LanguageSelectionOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                LocalizationManager.CurrentLanguage = _settings.Language;
                LanguageSelectionOverlay.Visibility = Visibility.Collapsed;
            }

            // Passing the raw setting is fine when it is blank, because ApplyLanguageAndRtl maps
            // blank to the same default code.
            ApplyLanguageAndRtl(_settings.Language);

            // A cached config with an address wins. The stored VLESS URL is parsed only when no
            // usable cache exists, and a successful parse is cached in memory for the next save.
            if (_settings.CachedVless != null && !string.IsNullOrWhiteSpace(_settings.CachedVless.Address))
                _parsedVless = _settings.CachedVless;
            else if (!string.IsNullOrWhiteSpace(_settings.VlessUrl) && VlessParser.TryParse(_settings.VlessUrl, out var config, out _))
            {
                _parsedVless = config;
                _settings.CachedVless = config;
            }

            // Setting IsChecked raises the radio change events, which return early while
            // _isInitializingUi is set.
            if (_settings.OnlySelectedApps) SelectedAppsRadio.IsChecked = true; else AllTrafficRadio.IsChecked = true;
            UpdateSelectedAppsSummary();

            // Domains are shown one per line; SaveCurrentUiToSettings parses the text back through
            // SettingsManager.ParseDomainsText.
            if (_settings.Domains != null && _settings.Domains.Count > 0)
                DomainsTextBox.Text = string.Join(Environment.NewLine, _settings.Domains);
            else
                DomainsTextBox.Text = string.Empty;

            UpdateAuthAndServerVisuals();
            // The window always opens showing the disconnected state, whatever was saved.
            ApplyStatusVisuals(VpnConnectionState.Disconnected, LocalizationManager.T("status_disconnected"));
        }

        /// <summary>
        /// Sets the current language, the window's flow direction from LocalizationManager, and
        /// every static label, then reruns the visuals that build localized text. Example: " AR "
        /// becomes "ar", and a blank code becomes "ru".
        /// </summary>
        private void ApplyLanguageAndRtl(string langCode)
        {
            var safeCode = string.IsNullOrWhiteSpace(langCode) ? "ru" : langCode.Trim().ToLowerInvariant();
            LocalizationManager.CurrentLanguage = safeCode;
            
            // Setting FlowDirection on the window mirrors the whole visual tree beneath it.
            this.FlowDirection = LocalizationManager.GetFlowDirection(safeCode);
            Title = LocalizationManager.T("app_title");

            // Tab 1 texts
            HeaderTitleText.Text = LocalizationManager.T("app_title");
            CoreInfoText.Text = $"{LocalizationManager.T("core_active")} (Windows NT {_coreManager.DetectedOsMajorVersion}.x x64) | v{ApiClient.CurrentVersionName}";
            OpenLanguagePickerButton.Content = LocalizationManager.T("lang_btn");
            MinimizeToTrayButton.Content = LocalizationManager.T("to_tray");
            NavConnectionTabButton.Content = LocalizationManager.T("tab_connection");
            NavTariffsTabButton.Content = LocalizationManager.T("tab_tariffs");
            SubscriptionWarningText.Text = LocalizationManager.T("warning_expiring");
            RenewBannerButton.Content = LocalizationManager.T("btn_renew_banner");
            CheckNowButton.Content = LocalizationManager.T("btn_check_now");
            AuthTitleLabel.Text = LocalizationManager.T("auth_title");
            GetCodeBotLinkText.Text = LocalizationManager.T("get_code_bot");
            AuthModeCodeBtn.Content = LocalizationManager.T("auth_mode_code");
            AuthModeLoginBtn.Content = LocalizationManager.T("auth_mode_login");
            AuthModeGoogleBtn.Content = LocalizationManager.T("auth_mode_google");
            ActivateCodeButton.Content = LocalizationManager.T("btn_activate_code");
            LoginSubmitButton.Content = LocalizationManager.T("btn_login");
            RegisterSubmitButton.Content = LocalizationManager.T("btn_register");
            GoogleAuthHintText.Text = LocalizationManager.T("google_hint");
            GoogleSignInButton.Content = LocalizationManager.T("btn_google_login");
            ServerAndSubTitleLabel.Text = LocalizationManager.T("server_and_sub");
            LogoutButton.Content = LocalizationManager.T("btn_logout");
            AppsModeTitleLabel.Text = LocalizationManager.T("apps_mode_title");
            SelectAppsButton.Content = LocalizationManager.T("btn_select_apps");
            AllTrafficRadio.Content = LocalizationManager.T("radio_all_traffic");
            SelectedAppsRadio.Content = LocalizationManager.T("radio_selected_apps");
            DomainsTitleLabel.Text = LocalizationManager.T("domains_title");
            DomainsSubtitleLabel.Text = LocalizationManager.T("domains_subtitle");
            ExitAppButton.Content = LocalizationManager.T("btn_exit");

            // Tab 2 texts
            TariffsHeaderLabel.Text = LocalizationManager.T("tariffs_header");
            TariffsSelectPlanLabel.Text = LocalizationManager.T("tariffs_select_plan");
            TariffsSelectPeriodLabel.Text = LocalizationManager.T("tariffs_select_period");
            TariffsSelectProviderLabel.Text = LocalizationManager.T("tariffs_select_provider");
            ProviderFreekassaBtn.Content = LocalizationManager.T("pay_method_card");
            PayNowButton.Content = LocalizationManager.T("btn_pay");

            // Texts built dynamically from T(...) are rebuilt here so they switch language too.
            UpdateSelectedAppsSummary();
            UpdateAuthAndServerVisuals();
            UpdateActionButtonVisuals(_coreManager.CurrentState);
        }

        /// <summary>
        /// Reopens the overlay; it stays up until a language button is chosen.
        /// </summary>
        private void OpenLanguagePickerButton_Click(object sender, RoutedEventArgs e)
        {
            LanguageSelectionOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each language button carries its code in Tag. The normalized code is saved first and
        /// then applied, and a button with no string tag does nothing.
        /// </summary>
        private void LanguageOptionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string langCode && !string.IsNullOrWhiteSpace(langCode))
            {
                _settings.Language = langCode.Trim().ToLowerInvariant();
                SettingsManager.Save(_settings);
                ApplyLanguageAndRtl(_settings.Language);
                LanguageSelectionOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Startup sequence: an update check on the thread pool without waiting, a config refresh
        /// only when a device token is stored, then the tariff catalog.
        /// </summary>
        private async Task RunStartupTasksAsync()
        {
            // Falls back to a built-in base URL when either the settings or their ApiBaseUrl are
            // null.
            var apiBaseUrl = _settings?.ApiBaseUrl ?? "https://vpn-portal.example";
            _ = Task.Run(() => ApiClient.CheckForUpdatesAsync(apiBaseUrl));

            if (!string.IsNullOrWhiteSpace(_settings?.DeviceToken))
            {
                await RefreshConfigFromBackendAsync(false);
            }

            // Always load tariffs on startup so the catalog tab works for any session state.
            await LoadTariffsIntoUiAsync();
        }

        /// <summary>
        /// Fetches tariffs, plus the subscription when the backend sends one, and redraws the plan
        /// list on the UI thread. An empty token is sent when signed out. Any failure is swallowed,
        /// which leaves the previous list and banner in place.
        /// </summary>
        private async Task LoadTariffsIntoUiAsync()
        {
            try
            {
                var apiBaseUrl = _settings?.ApiBaseUrl ?? "https://vpn-portal.example";
                var deviceToken = _settings?.DeviceToken ?? string.Empty;

                var tariffsRes = await ApiClient.GetTariffsAsync(apiBaseUrl, deviceToken).ConfigureAwait(false);

                // ConfigureAwait(false) above may resume off the UI thread, so all field and
                // control updates go through the Dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (tariffsRes.Subscription != null)
                    {
                        _currentSubscription = tariffsRes.Subscription;
                        ApplySubscriptionWarningBanner(_currentSubscription);
                    }

                    // A null list becomes an empty one, so PopulateTariffPlansListBox just clears
                    // the box.
                    _loadedTariffs = tariffsRes.Tariffs ?? new List<TariffPlanOption>();
                    PopulateTariffPlansListBox();
                });
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the list for the current period. Example: with _selectedDurationDays 90 and a
        /// plan whose PeriodFormattedPrices has a non-blank entry for 90, that label is shown; with
        /// no entry, PriceFormatted is used.
        /// </summary>
        private void PopulateTariffPlansListBox()
        {
            // Clearing can raise SelectionChanged with no selected item; the handler ignores that
            // because SelectedItem is then not a ListBoxItem.
            TariffPlansListBox.Items.Clear();
            int index = 0;
            for (int i = 0; i < _loadedTariffs.Count; i++)
            {
                var t = _loadedTariffs[i];
                string displayPrice = t.PriceFormatted;
                
                if (t.PeriodFormattedPrices != null && t.PeriodFormattedPrices.TryGetValue(_selectedDurationDays, out var priceLabel) && !string.IsNullOrWhiteSpace(priceLabel))
                {
                    displayPrice = priceLabel;
                }

                var dipLabel = t.IsDedicatedIp ? " [Dedicated IP]" : string.Empty;
                // The plan id rides in Tag, so the selection handler can recover it without
                // indexing _loadedTariffs.
                var item = new ListBoxItem
                {
                    Content = $"{t.Name}{dipLabel} — {displayPrice}",
                    Tag = t.Id
                };
                TariffPlansListBox.Items.Add(item);

                // Remembers the position of the previously chosen plan; it stays 0 when that id is
                // absent.
                if (t.Id == _selectedPlanId)
                    index = i;
            }

            // Setting SelectedIndex raises SelectionChanged, which writes the shown plan's id back
            // to _selectedPlanId, so a missing id is replaced by the first plan's.
            if (TariffPlansListBox.Items.Count > 0)
                TariffPlansListBox.SelectedIndex = index;
        }

        /// <summary>
        /// Shows the expiry banner for warning levels 7d, 3d, 1d or expired, or whenever the
        /// subscription is inactive; a null subscription hides it.
        /// </summary>
        private void ApplySubscriptionWarningBanner(SubscriptionInfo sub)
        {
            if (sub == null)
            {
                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // A null level counts as none, and matching ignores case and surrounding spaces, so "
            // 3D " matches "3d".
            var warnLvl = (sub.WarningLevel ?? "none").Trim().ToLowerInvariant();
            var shouldShow = warnLvl == "7d" || warnLvl == "3d" || warnLvl == "1d" || warnLvl == "expired" || !sub.IsActive;

            if (shouldShow)
            {
                SubscriptionWarningBanner.Visibility = Visibility.Visible;
                // Example: level 1d with HoursRemaining 5 formats the hours message with 5; level
                // 1d with 0 hours falls through to the generic text.
                if (warnLvl == "1d" && sub.HoursRemaining > 0)
                {
                    SubscriptionWarningText.Text = string.Format(LocalizationManager.T("sub_warn_hours"), sub.HoursRemaining);
                }
                else if (warnLvl == "3d" || warnLvl == "7d")
                {
                    // Example: level 3d with DaysRemaining 2 and HoursRemaining 7 formats the days
                    // message with 2 and 7; zero days uses the generic warning.
                    if (sub.DaysRemaining > 0)
                        SubscriptionWarningText.Text = string.Format(LocalizationManager.T("sub_warn_days"), sub.DaysRemaining, sub.HoursRemaining);
                    else
                        SubscriptionWarningText.Text = LocalizationManager.T("warning_expiring");
                }
                else
                {
                    // Covers expired, 1d with no hours left, and an inactive subscription with any
                    // other level.
                    SubscriptionWarningText.Text = LocalizationManager.T("warning_expiring");
                }
            }
            else
            {
                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Asks the backend for the current config and subscription and applies them on the UI
        /// thread. It returns the cached config when signed out or on an ordinary error. After an
        /// UnauthorizedAccessException it returns null and signs the device out. Called at startup,
        /// before connecting, after payment and by CoreManager.
        /// </summary>
        private async Task<VlessConfig> RefreshConfigFromBackendAsync(bool forceRotate)
        {
            if (_settings == null || string.IsNullOrWhiteSpace(_settings.DeviceToken))
                return _parsedVless;

            try
            {
                var result = await ApiClient.GetClientConfigAsync(_settings.ApiBaseUrl, _settings.DeviceToken, forceRotate).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    // Subscription state is taken as reported. UserId and DeviceLimit overwrite
                    // settings only with positive values, and expiry only with non-blank text, so
                    // a missing field does not clear stored data.
                    _isSubscriptionActive = result.SubscriptionActive;
                    if (result.UserId > 0) _settings.UserId = result.UserId;
                    if (!string.IsNullOrWhiteSpace(result.SubscriptionExpiresAt)) _settings.SubscriptionExpiresAt = result.SubscriptionExpiresAt;
                    if (result.DeviceLimit > 0) _settings.DeviceLimit = result.DeviceLimit;

                    // The nested subscription's ExpiresAt takes priority over the top-level one
                    // when both are present.
                    if (result.Subscription != null)
                    {
                        _currentSubscription = result.Subscription;
                        if (!string.IsNullOrWhiteSpace(result.Subscription.ExpiresAt))
                            _settings.SubscriptionExpiresAt = result.Subscription.ExpiresAt;
                        
                        ApplySubscriptionWarningBanner(_currentSubscription);
                    }

                    // The first mirror becomes the base URL for later calls; for example, mirrors
                    // [A, B] set ApiBaseUrl to A. A blank first entry keeps the old base URL but
                    // still stores the list.
                    if (result.ApiMirrors != null && result.ApiMirrors.Count > 0)
                    {
                        _settings.ApiMirrors = result.ApiMirrors;
                        if (!string.IsNullOrWhiteSpace(result.ApiMirrors[0])) _settings.ApiBaseUrl = result.ApiMirrors[0];
                    }

                    // A new config is adopted only for an active subscription. An inactive one
                    // drops any live tunnel but keeps the cached config.
                    if (result.SubscriptionActive && result.Vless != null)
                    {
                        _parsedVless = result.Vless;
                        _settings.CachedVless = result.Vless;
                    }
                    else if (!result.SubscriptionActive && _coreManager.IsConnectedOrFailover)
                    {
                        _coreManager.Disconnect();
                    }

                    // Settings are saved before the panels are redrawn, so the stored state
                    // matches what is shown.
                    SettingsManager.Save(_settings);
                    UpdateAuthAndServerVisuals();
                });

                // Read after the Dispatcher call has finished, so it reflects the update just
                // applied.
                return _parsedVless;
            }
            catch (UnauthorizedAccessException)
            {
                // The backend rejected the token, so the tunnel is torn down, the token and config
                // are forgotten, and the window returns to the sign-in panel.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_coreManager.IsConnectedOrFailover) _coreManager.Disconnect();
                    _settings.DeviceToken = string.Empty;
                    _settings.CachedVless = null;
                    _parsedVless = null;
                    SettingsManager.Save(_settings);
                    UpdateAuthAndServerVisuals();
                });
                return null;
            }
            catch { return _parsedVless; }
        }

        /// <summary>
        /// Chooses one of three views: sign-in when there is no token, expired when
        /// _isSubscriptionActive is false, otherwise the subscription summary with server info. The
        /// connect button and tray toggle are enabled only in the last view when a server address
        /// is known, and the window button also waits for _isConnectingBusy to clear.
        /// </summary>
        private void UpdateAuthAndServerVisuals()
        {
            if (_settings == null || string.IsNullOrWhiteSpace(_settings.DeviceToken))
            {
                AuthPanel.Visibility = Visibility.Visible;
                SubscribedPanel.Visibility = Visibility.Collapsed;
                ConnectToggleButton.IsEnabled = false;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
                TariffsCurrentSubSummaryText.Text = LocalizationManager.T("auth_title");
                return;
            }

            AuthPanel.Visibility = Visibility.Collapsed;
            SubscribedPanel.Visibility = Visibility.Visible;

            if (!_isSubscriptionActive)
            {
                SubscriptionStatusText.Text = LocalizationManager.T("sub_expired");
                SubscriptionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                ParsedServerInfoText.Text = LocalizationManager.T("sub_expired");
                ParsedServerInfoText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                TariffsCurrentSubSummaryText.Text = LocalizationManager.T("sub_expired");
                
                ConnectToggleButton.IsEnabled = false;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
                return;
            }

            // Example: with DeviceLimit 3 the summary shows the active-until label, the formatted
            // date and a fixed device suffix containing 3. When a plan title is known, it leads
            // the text and days and hours remaining replace that suffix.
            var dateTxt = FormatSubscriptionDate(_settings.SubscriptionExpiresAt);
            var subInfoStr = $"{LocalizationManager.T("sub_active_until")}: {dateTxt} (до {_settings.DeviceLimit} устр.)";
            
            if (_currentSubscription != null && !string.IsNullOrWhiteSpace(_currentSubscription.PlanTitle))
            {
                subInfoStr = $"{_currentSubscription.PlanTitle} • {LocalizationManager.T("sub_active_until")}: {dateTxt} ({_currentSubscription.DaysRemaining} дн. / {_currentSubscription.HoursRemaining} ч.)";
            }

            SubscriptionStatusText.Text = subInfoStr;
            SubscriptionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            TariffsCurrentSubSummaryText.Text = subInfoStr;

            if (_parsedVless != null && !string.IsNullOrWhiteSpace(_parsedVless.Address))
            {
                ParsedServerInfoText.Text = _parsedVless.DisplaySummary;
                ParsedServerInfoText.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                ConnectToggleButton.IsEnabled = !_isConnectingBusy;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = true;
            }
            else
            {
                ParsedServerInfoText.Text = LocalizationManager.T("loading_server");
                ParsedServerInfoText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                ConnectToggleButton.IsEnabled = false;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Blank input returns a fixed status word. Parseable input is read with the invariant
        /// culture, assumed UTC when it has no offset, and shown in local time as dd.MM.yyyy HH:mm;
        /// for example, 12:00 with a zero offset shows as 15:00 on a UTC+3 machine. Unparseable
        /// text is returned unchanged.
        /// </summary>
        private static string FormatSubscriptionDate(string isoDate)
        {
            if (string.IsNullOrWhiteSpace(isoDate)) return "активна";
            if (DateTimeOffset.TryParse(isoDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            return isoDate;
        }

        // ===== TABS SWITCHING =====
        private void NavConnectionTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchMainTab(showTariffs: false);
        }

        private void NavTariffsTabButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchMainTab(showTariffs: true);
        }

        private void RenewBannerButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchMainTab(showTariffs: true);
        }

        /// <summary>
        /// Switches between the connection grid and the tariffs view and restyles both nav buttons.
        /// Opening the tariffs view reloads the catalog every time, without awaiting it.
        /// </summary>
        private void SwitchMainTab(bool showTariffs)
        {
            // Fresh brushes are built on each call; SetAuthMode, PeriodButton_Click and
            // ProviderButton_Click use the same four colours for active and inactive buttons.
            var activeBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            var activeBorder = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            var inactiveBg = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            var inactiveBorder = new SolidColorBrush(Color.FromRgb(71, 85, 105));

            if (showTariffs)
            {
                ConnectionViewGrid.Visibility = Visibility.Collapsed;
                TariffsViewBorder.Visibility = Visibility.Visible;
                NavTariffsTabButton.Background = activeBg;
                NavTariffsTabButton.BorderBrush = activeBorder;
                NavConnectionTabButton.Background = inactiveBg;
                NavConnectionTabButton.BorderBrush = inactiveBorder;
                _ = LoadTariffsIntoUiAsync();
            }
            else
            {
                TariffsViewBorder.Visibility = Visibility.Collapsed;
                ConnectionViewGrid.Visibility = Visibility.Visible;
                NavConnectionTabButton.Background = activeBg;
                NavConnectionTabButton.BorderBrush = activeBorder;
                NavTariffsTabButton.Background = inactiveBg;
                NavTariffsTabButton.BorderBrush = inactiveBorder;
            }
        }

        // ===== AUTH MODES SWITCHING =====
        private void AuthModeCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            SetAuthMode(0);
        }

        private void AuthModeLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            SetAuthMode(1);
        }

        private void AuthModeGoogleBtn_Click(object sender, RoutedEventArgs e)
        {
            SetAuthMode(2);
        }

        /// <summary>
        /// Mode 0 shows the code panel, 1 the email login panel and 2 the browser sign-in panel.
        /// Any other value hides all three and styles every button as inactive.
        /// </summary>
        private void SetAuthMode(int mode)
        {
            var activeBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            var activeBorder = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            var inactiveBg = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            var inactiveBorder = new SolidColorBrush(Color.FromRgb(71, 85, 105));

            AuthCodeModePanel.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
            AuthLoginModePanel.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
            AuthGoogleModePanel.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;

            AuthModeCodeBtn.Background = mode == 0 ? activeBg : inactiveBg;
            AuthModeCodeBtn.BorderBrush = mode == 0 ? activeBorder : inactiveBorder;

            AuthModeLoginBtn.Background = mode == 1 ? activeBg : inactiveBg;
            AuthModeLoginBtn.BorderBrush = mode == 1 ? activeBorder : inactiveBorder;

            AuthModeGoogleBtn.Background = mode == 2 ? activeBg : inactiveBg;
            AuthModeGoogleBtn.BorderBrush = mode == 2 ? activeBorder : inactiveBorder;
        }

        /// <summary>
        /// Stores a successful sign-in result from any auth path and switches the UI to the
        /// signed-in view. Unlike RefreshConfigFromBackendAsync, it stores the mirrors list without
        /// changing ApiBaseUrl, and it treats the subscription as active.
        /// </summary>
        private void ApplyAuthenticatedResult(ActivateCodeResult res)
        {
            if (res == null) return;
            if (res.UserId > 0) _settings.UserId = res.UserId;
            // Token and expiry are overwritten even when blank; a DeviceLimit of 0 or less is
            // stored as 1.
            _settings.DeviceToken = res.DeviceToken;
            _settings.SubscriptionExpiresAt = res.SubscriptionExpiresAt;
            _settings.DeviceLimit = res.DeviceLimit > 0 ? res.DeviceLimit : 1;

            if (res.Subscription != null)
            {
                _currentSubscription = res.Subscription;
                if (!string.IsNullOrWhiteSpace(res.Subscription.ExpiresAt))
                    _settings.SubscriptionExpiresAt = res.Subscription.ExpiresAt;
                
                ApplySubscriptionWarningBanner(_currentSubscription);
            }

            if (res.ApiMirrors != null && res.ApiMirrors.Count > 0)
                _settings.ApiMirrors = res.ApiMirrors;

            // The config is taken as sent, so a null Vless leaves the connect button disabled with
            // the loading text.
            _settings.CachedVless = res.Vless;
            _parsedVless = res.Vless;
            _isSubscriptionActive = true;

            // Saves the UI state together with the new token, then reloads tariffs so prices and
            // subscription reflect the signed-in account.
            SaveCurrentUiToSettings();
            UpdateAuthAndServerVisuals();
            _ = LoadTariffsIntoUiAsync();
        }

        private async void ActivateCodeButton_Click(object sender, RoutedEventArgs e)
        {
            await ActivateCodeFromInputAsync();
        }

        /// <summary>
        /// Enter submits the code; marking the key handled stops it from reaching other handlers.
        /// </summary>
        private async void ActivationCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await ActivateCodeFromInputAsync();
            }
        }

        /// <summary>
        /// Activates the typed code. The shared busy flag blocks a second submission from the
        /// button or Enter while one is pending. The box is cleared only on success, so a failed
        /// code stays for editing, and errors are shown as a warning with the exception message.
        /// </summary>
        private async Task ActivateCodeFromInputAsync()
        {
            if (_isActivatingBusy) return;
            var code = ActivationCodeTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(this, LocalizationManager.T("placeholder_code"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                ActivateCodeButton.IsEnabled = false;
                ActivateCodeButton.Content = LocalizationManager.T("btn_checking");

                var res = await ApiClient.ActivateCodeAsync(_settings.ApiBaseUrl, code);
                ActivationCodeTextBox.Text = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every path, including errors, so the button never stays disabled.
                _isActivatingBusy = false;
                ActivateCodeButton.IsEnabled = true;
                ActivateCodeButton.Content = LocalizationManager.T("btn_activate_code");
            }
        }

        /// <summary>
        /// Email and password sign-in. Both buttons are locked during the request because they
        /// share the same fields and busy flag, and the password box is cleared only after success.
        /// </summary>
        private async void LoginSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isActivatingBusy) return;
            var email = LoginEmailTextBox.Text?.Trim() ?? string.Empty;
            var password = LoginPasswordBox.Password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show(this, LocalizationManager.T("msg_enter_login"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                LoginSubmitButton.IsEnabled = false;
                RegisterSubmitButton.IsEnabled = false;

                var res = await ApiClient.LoginWithPasswordAsync(_settings.ApiBaseUrl, email, password);
                LoginPasswordBox.Password = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isActivatingBusy = false;
                LoginSubmitButton.IsEnabled = true;
                RegisterSubmitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same flow as login but calls the registration endpoint; its result is applied exactly
        /// like a login result.
        /// </summary>
        private async void RegisterSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isActivatingBusy) return;
            var email = LoginEmailTextBox.Text?.Trim() ?? string.Empty;
            var password = LoginPasswordBox.Password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show(this, LocalizationManager.T("msg_enter_login_reg"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                LoginSubmitButton.IsEnabled = false;
                RegisterSubmitButton.IsEnabled = false;

                var res = await ApiClient.RegisterWithPasswordAsync(_settings.ApiBaseUrl, email, password);
                LoginPasswordBox.Password = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isActivatingBusy = false;
                LoginSubmitButton.IsEnabled = true;
                RegisterSubmitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hands sign-in to the default browser through the shell; a failure to launch is shown as
        /// a warning.
        /// </summary>
        private void GoogleSignInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = "https://vpn-portal.example/api/v1/auth/google/login?source=windows";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ===== TARIFFS LOGIC =====
        private void TariffPlansListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections that are not plan items, such as the empty selection while the
            // list is being cleared.
            if (TariffPlansListBox.SelectedItem is ListBoxItem item && item.Tag is int planId)
            {
                _selectedPlanId = planId;
            }
        }

        /// <summary>
        /// Period buttons carry the day count in Tag, so "90" becomes 90. The chosen button is
        /// styled active and the others inactive, and the list is rebuilt so prices follow the
        /// period. A non-numeric tag does nothing.
        /// </summary>
        private void PeriodButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null && int.TryParse(btn.Tag.ToString(), out var duration))
            {
                _selectedDurationDays = duration;

                var activeBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                var activeBorder = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                var inactiveBg = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                var inactiveBorder = new SolidColorBrush(Color.FromRgb(71, 85, 105));

                Period30Btn.Background = btn == Period30Btn ? activeBg : inactiveBg;
                Period30Btn.BorderBrush = btn == Period30Btn ? activeBorder : inactiveBorder;

                Period90Btn.Background = btn == Period90Btn ? activeBg : inactiveBg;
                Period90Btn.BorderBrush = btn == Period90Btn ? activeBorder : inactiveBorder;

                Period180Btn.Background = btn == Period180Btn ? activeBg : inactiveBg;
                Period180Btn.BorderBrush = btn == Period180Btn ? activeBorder : inactiveBorder;

                Period365Btn.Background = btn == Period365Btn ? activeBg : inactiveBg;
                Period365Btn.BorderBrush = btn == Period365Btn ? activeBorder : inactiveBorder;

                PopulateTariffPlansListBox();
            }
        }

        /// <summary>
        /// Stores the provider from the button's Tag. The default provider value is matched without
        /// regard to case and kept lowercase; any other value is upper-cased, so "usdt" becomes
        /// "USDT".
        /// </summary>
        private void ProviderButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string prov && !string.IsNullOrWhiteSpace(prov))
            {
                var normalized = prov.Trim();
                _selectedPaymentProvider = string.Equals(normalized, "freekassa", StringComparison.OrdinalIgnoreCase) ? "freekassa" : normalized.ToUpperInvariant();

                var activeBg = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                var activeBorder = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                var inactiveBg = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                var inactiveBorder = new SolidColorBrush(Color.FromRgb(71, 85, 105));

                ProviderFreekassaBtn.Background = btn == ProviderFreekassaBtn ? activeBg : inactiveBg;
                ProviderFreekassaBtn.BorderBrush = btn == ProviderFreekassaBtn ? activeBorder : inactiveBorder;

                ProviderUsdtBtn.Background = btn == ProviderUsdtBtn ? activeBg : inactiveBg;
                ProviderUsdtBtn.BorderBrush = btn == ProviderUsdtBtn ? activeBorder : inactiveBorder;

                ProviderBtcBtn.Background = btn == ProviderBtcBtn ? activeBg : inactiveBg;
                ProviderBtcBtn.BorderBrush = btn == ProviderBtcBtn ? activeBorder : inactiveBorder;

                ProviderEthBtn.Background = btn == ProviderEthBtn ? activeBg : inactiveBg;
                ProviderEthBtn.BorderBrush = btn == ProviderEthBtn ? activeBorder : inactiveBorder;

                ProviderLtcBtn.Background = btn == ProviderLtcBtn ? activeBg : inactiveBg;
                ProviderLtcBtn.BorderBrush = btn == ProviderLtcBtn ? activeBorder : inactiveBorder;

                ProviderXautBtn.Background = btn == ProviderXautBtn ? activeBg : inactiveBg;
                ProviderXautBtn.BorderBrush = btn == ProviderXautBtn ? activeBorder : inactiveBorder;
            }
        }

        /// <summary>
        /// Creates an order for the selected plan, period and provider, opens its payment page, and
        /// starts polling when an order id comes back. With neither a token nor a positive user id,
        /// it returns to the connection tab and prompts sign-in.
        /// </summary>
        private async void PayNowButton_Click(object sender, RoutedEventArgs e)
        {
            var token = _settings?.DeviceToken ?? string.Empty;
            if (string.IsNullOrWhiteSpace(token) && _settings?.UserId <= 0)
            {
                SwitchMainTab(showTariffs: false);
                MessageBox.Show(this, LocalizationManager.T("auth_title"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                PayNowButton.IsEnabled = false;
                var created = await ApiClient.CreatePaymentAsync(_settings.ApiBaseUrl, _settings.DeviceToken, _settings.UserId, _selectedPlanId, _selectedDurationDays, _selectedPaymentProvider);
                
                var payUrl = created.PaymentUrl;
                if (!string.IsNullOrWhiteSpace(payUrl))
                {
                    // Opening the URL through the shell lets the default browser handle it.
                    Process.Start(new ProcessStartInfo(payUrl) { UseShellExecute = true });
                }

                if (!string.IsNullOrWhiteSpace(created.OrderId))
                {
                    StartOrderStatusPolling(created.OrderId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Re-enabled whether the request succeeded or failed.
                PayNowButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Polls the order every 3 seconds for up to 10 minutes, so at most about 200 checks. A new
        /// order cancels any earlier poll first. On a paid status it refreshes the config, marks
        /// the subscription active and reports success. Errors from a single check are ignored and
        /// polling continues, and when time runs out or the poll is cancelled the status text is
        /// hidden.
        /// </summary>
        private void StartOrderStatusPolling(string orderId)
        {
            try
            {
                // Cancelling a source that was already disposed throws; the catch lets the new
                // poll start anyway.
                _paymentPollingCts?.Cancel();
                _paymentPollingCts?.Dispose();
            }
            catch { }

            _paymentPollingCts = new CancellationTokenSource();
            var ct = _paymentPollingCts.Token;

            PaymentPollingStatusText.Text = LocalizationManager.T("polling_waiting");
            PaymentPollingStatusText.Visibility = Visibility.Visible;

            _ = Task.Run(async () =>
            {
                var endTime = DateTime.UtcNow.AddMinutes(10);
                while (!ct.IsCancellationRequested && DateTime.UtcNow < endTime)
                {
                    try
                    {
                        // Cancellation makes this delay throw; the catch below absorbs it and the
                        // loop condition then ends the poll.
                        await Task.Delay(3000, ct).ConfigureAwait(false);
                        var statusRes = await ApiClient.GetOrderStatusAsync(_settings.ApiBaseUrl, _settings.DeviceToken, orderId).ConfigureAwait(false);
                        if (string.Equals(statusRes.Status, "paid", StringComparison.OrdinalIgnoreCase))
                        {
                            // The full refresh runs first, so the new server config and
                            // subscription are in place before the fields below override the
                            // expiry details.
                            await RefreshConfigFromBackendAsync(false).ConfigureAwait(false);
                            
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (!string.IsNullOrWhiteSpace(statusRes.SubscriptionExpiresAt)) _settings.SubscriptionExpiresAt = statusRes.SubscriptionExpiresAt;
                                if (statusRes.Subscription != null) _currentSubscription = statusRes.Subscription;
                                
                                _isSubscriptionActive = true;
                                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
                                PaymentPollingStatusText.Visibility = Visibility.Collapsed;
                                SettingsManager.Save(_settings);
                                UpdateAuthAndServerVisuals();

                                MessageBox.Show(this, LocalizationManager.T("payment_success_msg"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                            });
                            // Stops polling after the first paid status.
                            return;
                        }
                    }
                    catch (Exception) { }
                }
                
                await Dispatcher.InvokeAsync(() => PaymentPollingStatusText.Visibility = Visibility.Collapsed);
            }, ct);
        }

        /// <summary>
        /// Signs out locally: drops the tunnel, token, user id, expiry and server config, and
        /// returns to the sign-in panel. Language, selected apps and domains stay in settings.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_coreManager.IsConnectedOrFailover)
                _coreManager.Disconnect();

            _settings.DeviceToken = string.Empty;
            _settings.UserId = 0;
            _settings.SubscriptionExpiresAt = string.Empty;
            _settings.CachedVless = null;
            _settings.VlessUrl = string.Empty;
            _parsedVless = null;
            _currentSubscription = null;
            SubscriptionWarningBanner.Visibility = Visibility.Collapsed;

            // _parsedVless is null at this point, so the save keeps CachedVless cleared.
            SaveCurrentUiToSettings();
            UpdateAuthAndServerVisuals();
        }

        /// <summary>
        /// Opens the link target through the shell; launch errors are ignored and the event is
        /// always marked handled.
        /// </summary>
        private void TelegramBotLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); } catch { }
            e.Handled = true;
        }

        /// <summary>
        /// Example: selected apps [a.exe, b.exe] show the prefix, the count 2 and "a.exe, b.exe".
        /// </summary>
        private void UpdateSelectedAppsSummary()
        {
            if (_settings != null && _settings.SelectedApps != null && _settings.SelectedApps.Count > 0)
                SelectedAppsSummaryText.Text = $"{LocalizationManager.T("apps_selected_prefix")} ({_settings.SelectedApps.Count}): {string.Join(", ", _settings.SelectedApps)}";
            else
                SelectedAppsSummaryText.Text = LocalizationManager.T("apps_none_selected");
        }

        /// <summary>
        /// Copies the tunnel-mode radio and the domains box into settings and saves them.
        /// CachedVless is overwritten only with a non-null config, so this method never clears it.
        /// </summary>
        private void SaveCurrentUiToSettings()
        {
            if (_settings == null) _settings = new AppSettings();
            _settings.OnlySelectedApps = SelectedAppsRadio.IsChecked == true;
            _settings.Domains = SettingsManager.ParseDomainsText(DomainsTextBox.Text);
            if (_parsedVless != null) _settings.CachedVless = _parsedVless;
            SettingsManager.Save(_settings);
        }

        /// <summary>
        /// Opens the modal app picker with the current choices. On OK the lists are replaced (null
        /// becomes empty), saved and pushed to a live tunnel without reconnecting; Cancel changes
        /// nothing.
        /// </summary>
        private async void SelectAppsButton_Click(object sender, RoutedEventArgs e)
        {
            var selectorWindow = new AppSelectorWindow(_settings.SelectedApps, _settings.CustomAppPaths) { Owner = this };
            if (selectorWindow.ShowDialog() == true)
            {
                _settings.SelectedApps = selectorWindow.SelectedExeNames ?? new List<string>();
                _settings.CustomAppPaths = selectorWindow.CustomAppPaths ?? new List<string>();
                UpdateSelectedAppsSummary();
                SaveCurrentUiToSettings();

                // Only a connected or failover tunnel with a known config gets the new settings;
                // otherwise they take effect on the next connect.
                if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
                    await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings);
            }
        }

        /// <summary>
        /// Ignored during the initial load; after that each switch is saved and applied to a live
        /// tunnel.
        /// </summary>
        private async void TunnelModeRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            SaveCurrentUiToSettings();
            if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
                await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings);
        }

        /// <summary>
        /// Domains are saved when the box loses focus rather than on each keystroke, then applied
        /// to a live tunnel.
        /// </summary>
        private async void DomainsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            SaveCurrentUiToSettings();
            if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
                await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings);
        }

        private async void ConnectToggleButton_Click(object sender, RoutedEventArgs e) => await ToggleConnectionAsync();

        /// <summary>
        /// Connect and disconnect, shared by the window button and the tray. If a tunnel is up, it
        /// disconnects at once. Otherwise it requires a token, saves the UI and fetches a config if
        /// none is cached. It refuses when the subscription is inactive or no server address is
        /// known, and connects otherwise. Early returns inside the try still pass through finally.
        /// </summary>
        private async Task ToggleConnectionAsync()
        {
            if (_isConnectingBusy) return;
            if (_coreManager.IsConnectedOrFailover)
            {
                _coreManager.Disconnect();
                return;
            }

            if (string.IsNullOrWhiteSpace(_settings?.DeviceToken))
            {
                // The tray may be the caller, so the window is restored before the prompt appears
                // over it.
                RestoreFromTray();
                MessageBox.Show(this, LocalizationManager.T("auth_title"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveCurrentUiToSettings();

            try
            {
                _isConnectingBusy = true;
                ConnectToggleButton.IsEnabled = false;
                ConnectToggleButton.Content = LocalizationManager.T("btn_connecting");

                // This refresh can sign the device out or mark the subscription inactive, and the
                // two checks below then catch those cases.
                if (_parsedVless == null || string.IsNullOrWhiteSpace(_parsedVless.Address))
                    await RefreshConfigFromBackendAsync(false);

                if (!_isSubscriptionActive)
                {
                    RestoreFromTray();
                    SwitchMainTab(showTariffs: true);
                    MessageBox.Show(this, LocalizationManager.T("sub_expired"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_parsedVless == null || string.IsNullOrWhiteSpace(_parsedVless.Address))
                {
                    RestoreFromTray();
                    MessageBox.Show(this, LocalizationManager.T("msg_routing_fail"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ParsedServerInfoText.Text = _parsedVless.DisplaySummary;
                ParsedServerInfoText.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));

                await _coreManager.ConnectAsync(_parsedVless, _settings);
            }
            catch (Exception ex)
            {
                // Tears down any partly started tunnel before reporting the failure.
                _coreManager.Disconnect();
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isConnectingBusy = false;
                // Re-enables the connect button now that _isConnectingBusy is false, and sets its
                // label from the actual core state.
                UpdateAuthAndServerVisuals();
                UpdateActionButtonVisuals(_coreManager.CurrentState);
            }
        }

        /// <summary>
        /// Asks CoreManager for an immediate check. The button is shown only in the failover state
        /// and is locked during the check.
        /// </summary>
        private async void CheckNowButton_Click(object sender, RoutedEventArgs e)
        {
            CheckNowButton.IsEnabled = false;
            CheckNowButton.Content = LocalizationManager.T("btn_checking");
            try { await _coreManager.CheckNowAsync(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                CheckNowButton.Content = LocalizationManager.T("btn_check_now");
                CheckNowButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Posts the update to the UI thread without blocking, whatever thread raised the event.
        /// </summary>
        private void CoreManager_StatusChanged(object sender, VpnStatusChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyStatusVisuals(e.State, e.StatusText)));
        }

        /// <summary>
        /// Paints the banner, dot and text for the state, shows the check button only in failover,
        /// updates the connect button and copies the status into the tray tooltip. A state not
        /// listed in the switch keeps its previous colours but still updates the text and button.
        /// </summary>
        private void ApplyStatusVisuals(VpnConnectionState state, string statusText)
        {
            StatusTextBlock.Text = statusText;
            switch (state)
            {
                case VpnConnectionState.Disconnected:
                    StatusIndicatorDot.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    StatusBannerBorder.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                    StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240));
                    CheckNowButton.Visibility = Visibility.Collapsed;
                    break;
                case VpnConnectionState.ConnectedTun:
                case VpnConnectionState.ConnectedProxy:
                    StatusIndicatorDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    StatusBannerBorder.Background = new SolidColorBrush(Color.FromRgb(6, 78, 59));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(209, 250, 229));
                    CheckNowButton.Visibility = Visibility.Collapsed;
                    break;
                case VpnConnectionState.FailoverDirect:
                    StatusIndicatorDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    StatusBannerBorder.Background = new SolidColorBrush(Color.FromRgb(120, 53, 15));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    StatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                    CheckNowButton.Visibility = Visibility.Visible;
                    break;
            }

            UpdateActionButtonVisuals(state);
            if (_notifyIcon != null)
            {
                string trayText = LocalizationManager.T("app_title") + " — " + statusText;
                // Example: a 70-character tooltip is cut to its first 63 characters.
                if (trayText.Length > 63) trayText = trayText.Substring(0, 63);
                _notifyIcon.Text = trayText;
            }
        }

        /// <summary>
        /// Every state other than Disconnected, including failover, shows the disconnect label and
        /// colour, because toggling then disconnects.
        /// </summary>
        private void UpdateActionButtonVisuals(VpnConnectionState state)
        {
            if (state == VpnConnectionState.Disconnected)
            {
                ConnectToggleButton.Content = LocalizationManager.T("btn_connect");
                ConnectToggleButton.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            }
            else
            {
                ConnectToggleButton.Content = LocalizationManager.T("btn_disconnect");
                ConnectToggleButton.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            }
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e) => HideToTray();

        /// <summary>
        /// Minimizing hides the window to the tray instead of leaving it minimized.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e) { if (WindowState == WindowState.Minimized) HideToTray(); }

        /// <summary>
        /// A close without an explicit exit is cancelled and the window is hidden, so the tunnel
        /// keeps running; an explicit exit runs cleanup instead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExplicitExit) { e.Cancel = true; HideToTray(); }
            else PerformCleanupOnExit();
        }

        /// <summary>
        /// Saves the UI before hiding, so use from the tray alone keeps the latest settings.
        /// </summary>
        private void HideToTray()
        {
            SaveCurrentUiToSettings();
            Hide();
            if (_notifyIcon != null) _notifyIcon.Visible = true;
        }

        /// <summary>
        /// Show reverses Hide, the state reset undoes a minimize, and Activate brings the window to
        /// the front.
        /// </summary>
        public void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private void ExitAppButton_Click(object sender, RoutedEventArgs e) => ExitApplication();
        /// <summary>
        /// Lets other code make the next close a real exit instead of a hide.
        /// </summary>
        public void MarkExplicitExit() => _isExplicitExit = true;

        /// <summary>
        /// Sets the exit flag before cleanup and shutdown, so a Closing raised during shutdown is
        /// not turned into a hide.
        /// </summary>
        public void ExitApplication()
        {
            _isExplicitExit = true;
            PerformCleanupOnExit();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Releases resources in order: payment poll, a final settings save, the core, the tray
        /// icon, then the native icon handle. Each step has its own catch so one failure does not
        /// skip the rest, and the icon fields are reset so a repeated call skips them.
        /// </summary>
        public void PerformCleanupOnExit()
        {
            try { _paymentPollingCts?.Cancel(); _paymentPollingCts?.Dispose(); } catch { }
            try { SaveCurrentUiToSettings(); } catch { }
            try { _coreManager?.Dispose(); } catch { }

            if (_notifyIcon != null)
            {
                // The icon is hidden before disposal so it leaves the notification area.
                try { _notifyIcon.Visible = false; _notifyIcon.Dispose(); } catch { }
                _notifyIcon = null;
            }

            if (_nativeIconHandle != IntPtr.Zero)
            {
                // Frees the HICON from GetHicon, which the Icon made by FromHandle did not own.
                try { DestroyIcon(_nativeIconHandle); } catch { }
                _nativeIconHandle = IntPtr.Zero;
            }
        }
    }
}
