/*
 * Dialog for choosing which programs are selected, identified by exe file name. On Loaded, a
 * worker thread gathers candidates from running processes, fixed common install paths, top-level
 * exes under LocalAppData\Programs, registry App Paths and Uninstall entries, and custom paths.
 * These are merged by case-insensitive exe name into AppProcessItem rows, previously chosen names
 * are kept even when nothing was found, and the list is sorted. Search text and the radio filter
 * only change which rows are shown. Selection lives on the rows themselves, so Save reads every
 * row, hidden ones included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace MyVpnWindows
{
    /// <summary>
    /// List row. Only IsSelected raises PropertyChanged; other fields are set before display, or
    /// are followed by ApplyFilter, which binds a new list.
    /// </summary>
    public class AppProcessItem : INotifyPropertyChanged
    {
        public string ExeName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public bool IsRunning { get; set; }
        public bool IsInstalled { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The event fires only on a real change, so setting the same value again does
                // nothing.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// FullPath is empty when the process module could not be read, and the sel_sys text is
        /// shown instead.
        /// </summary>
        public string SubTitle => string.IsNullOrWhiteSpace(FullPath) ? LocalizationManager.T("sel_sys") : FullPath;
        /// <summary>
        /// Running takes precedence over installed: a row with IsRunning true and IsInstalled false
        /// still gets sel_active.
        /// </summary>
        public string SourceLabel =>
            IsRunning ? LocalizationManager.T("sel_active") :
            (IsInstalled ? LocalizationManager.T("sel_installed") : LocalizationManager.T("sel_notfound"));

        /// <summary>
        /// Badge colours follow the same running, installed, other precedence as SourceLabel.
        /// </summary>
        public string BadgeBackground =>
            IsRunning ? "#064E3B" :
            (IsInstalled ? "#1E3A8A" : "#475569");

        public string BadgeForeground =>
            IsRunning ? "#34D399" :
            (IsInstalled ? "#93C5FD" : "#CBD5E1");
    }

    public partial class AppSelectorWindow : Window
    {
        /// <summary>
        /// Entries include the .exe suffix and are compared case-insensitively. Both the process
        /// scan and the installed-candidate scan skip them.
        /// </summary>
        private static readonly HashSet<string> IgnoredSystemProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            "Idle.exe", "System.exe", "Registry.exe", "smss.exe", "csrss.exe", "wininit.exe", "services.exe",
            "lsass.exe", "svchost.exe", "fontdrvhost.exe", "winlogon.exe", "dwm.exe", "conhost.exe",
            "taskhostw.exe", "sihost.exe", "RuntimeBroker.exe", "SearchIndexer.exe", "spoolsv.exe", "dllhost.exe",
            "WmiPrvSE.exe", "audiodg.exe", "sing-box-win10.exe", "sing-box-win7.exe", "MyVpnWindows.exe"
        };

        private readonly List<AppProcessItem> _allItems = new();
        /// <summary>
        /// Seeded from the constructor and extended by the file dialog; paths that differ only in
        /// letter case are stored once.
        /// </summary>
        private readonly HashSet<string> _customPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalised exe names taken from the constructor argument, used to preselect rows while
        /// loading.
        /// </summary>
        private HashSet<string> _selectedApps = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty until Save is clicked.
        /// </summary>
        public List<string> SelectedExeNames { get; private set; } = new();
        /// <summary>
        /// Builds a new list on every read.
        /// </summary>
        public List<string> CustomAppPaths => _customPaths.ToList();

        public AppSelectorWindow(IEnumerable<string> currentlySelectedApps, IEnumerable<string> customAppPaths)
        {
            InitializeComponent();
            ApplyLocalization();

            // Each entry is reduced to its file name with .exe added: " C:\Apps\foo " becomes
            // "foo.exe". A null argument counts as empty, and blank entries are dropped.
            var selectedSet = new HashSet<string>(
                (currentlySelectedApps ?? Enumerable.Empty<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => EnsureExeExtension(System.IO.Path.GetFileName(s.Trim()))),
                StringComparer.OrdinalIgnoreCase);

            if (customAppPaths != null)
            {
                foreach (var p in customAppPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
                    _customPaths.Add(p.Trim());
            }

            _selectedApps = selectedSet;
            // Scanning waits for Loaded, so the window appears before the slow work begins.
            Loaded += AppSelectorWindow_Loaded;
        }

        private async void AppSelectorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Disabled during the scan, so nothing can be clicked against a half-built list.
            IsEnabled = false;
            try
            {
                // The worker only fills _allItems and never touches controls; all UI updates
                // happen after the await, back on the UI thread.
                await Task.Run(() => LoadProcessesAndInstalledApps(_selectedApps));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("sel_load_error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after an error too, so the window becomes usable and shows whatever was
                // loaded.
                IsEnabled = true;
                ApplyFilter();
                UpdateSelectedCount();
            }
        }

        private void LoadProcessesAndInstalledApps(HashSet<string> selectedSet)
        {
            // Keyed by exe name, so several processes with the same name, or a running process and
            // an installed copy, merge into one row.
            var map = new Dictionary<string, AppProcessItem>(StringComparer.OrdinalIgnoreCase);

            // 1. Запущенные процессы
            try
            {
                // ProcessName has no extension, so EnsureExeExtension adds it before the ignore
                // check and the map lookup.
                var processes = Process.GetProcesses();
                foreach (var proc in processes)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(proc.ProcessName))
                            continue;
                        var exeName = EnsureExeExtension(proc.ProcessName);
                        if (IgnoredSystemProcesses.Contains(exeName))
                            continue;

                        // Empty when the module path cannot be read; the row then has IsInstalled
                        // false.
                        var fullPath = TryGetProcessPath(proc);
                        if (!map.TryGetValue(exeName, out var existing))
                        {
                            map[exeName] = new AppProcessItem
                            {
                                ExeName = exeName,
                                FullPath = fullPath,
                                IsRunning = true,
                                IsInstalled = !string.IsNullOrEmpty(fullPath) && File.Exists(fullPath),
                                IsSelected = selectedSet.Contains(exeName)
                            };
                        }
                        else
                        {
                            // A later process with the same name only marks the row running and
                            // fills a path the first one lacked.
                            existing.IsRunning = true;
                            if (string.IsNullOrEmpty(existing.FullPath) && !string.IsNullOrEmpty(fullPath))
                                existing.FullPath = fullPath;
                        }
                    }
                    catch { /* proc exited or access denied */ }
                    finally
                    {
                        // Each Process object is disposed, including ones that were skipped or
                        // threw.
                        try { proc.Dispose(); } catch { }
                    }
                }
            }
            catch { /* fail gracefully */ }

            // 2. Установленные приложения (типовые пути + реестр App Paths/Uninstall)
            foreach (var path in GetKnownCandidateExePaths())
                AddInstalledCandidate(map, path, selectedSet);

            // Sources run in order: known paths, then registry, then custom paths. The first
            // source to add a name sets its path; later ones only fill an empty path.
            foreach (var path in ScanRegistryInstalledExes())
                AddInstalledCandidate(map, path, selectedSet);

            // Custom paths are added last, so they never replace a path found earlier.
            foreach (var path in _customPaths)
                AddInstalledCandidate(map, path, selectedSet);

            // Убеждаемся что выбранные ранее есть в списке даже если ещё не нашлись/не запущены
            foreach (var sel in selectedSet)
            {
                // The placeholder path text marks the row as neither running nor installed, so the
                // programs-only filter hides it; search can still match that text.
                if (!map.ContainsKey(sel))
                    map[sel] = new AppProcessItem { ExeName = sel, FullPath = "Выбрано ранее", IsRunning = false, IsSelected = true };
            }

            // Default telegram if nothing is selected
            if (selectedSet.Count == 0 && map.TryGetValue("Telegram.exe", out var telegramDefault))
                telegramDefault.IsSelected = true;

            // Sort order is selected, then Telegram.exe, then running, then name. For example, an
            // unselected running chrome.exe comes before an unselected a.exe that is not running.
            _allItems.Clear();
            _allItems.AddRange(map.Values
                .OrderByDescending(i => i.IsSelected)
                .ThenByDescending(i => string.Equals(i.ExeName, "Telegram.exe", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(i => i.IsRunning)
                .ThenBy(i => i.ExeName, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a row only for a file that exists; for a name already present, it only fills an
        /// empty path and marks the row installed.
        /// </summary>
        private static void AddInstalledCandidate(Dictionary<string, AppProcessItem> map, string? fullPath, HashSet<string> selectedSet)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                return;

            try
            {
                // Surrounding spaces and quotes are removed, so "\"C:\X\app.exe\"" becomes
                // C:\X\app.exe.
                var clean = fullPath.Trim().Trim('"');
                if (!clean.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return;

                var exeName = Path.GetFileName(clean);
                if (string.IsNullOrWhiteSpace(exeName) || IgnoredSystemProcesses.Contains(exeName))
                    return;

                var lower = exeName.ToLowerInvariant();
                // Skips names such as unins000.exe, anything containing uninstall, and update.exe.
                if (lower.StartsWith("unins") || lower.Contains("uninstall") || lower == "update.exe")
                    return;

                if (!map.TryGetValue(exeName, out var item))
                {
                    if (File.Exists(clean))
                    {
                        map[exeName] = new AppProcessItem
                        {
                            ExeName = exeName,
                            FullPath = clean,
                            IsRunning = false,
                            IsInstalled = true,
                            IsSelected = selectedSet.Contains(exeName)
                        };
                    }
                    return;
                }

                if (string.IsNullOrEmpty(item.FullPath) && File.Exists(clean))
                {
                    item.FullPath = clean;
                    item.IsInstalled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Candidate paths need not exist; AddInstalledCandidate checks each one with File.Exists.
        /// Any failure returns what has been collected so far.
        /// </summary>
        private static IEnumerable<string> GetKnownCandidateExePaths()
        {
            var list = new List<string>();
            try
            {
                var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                list.Add(Path.Combine(roamingAppData, "Telegram Desktop", "Telegram.exe"));
                list.Add(Path.Combine(localAppData, "Telegram Desktop", "Telegram.exe"));
                list.Add(Path.Combine(programFiles, "Telegram Desktop", "Telegram.exe"));
                list.Add(Path.Combine(programFilesX86, "Telegram Desktop", "Telegram.exe"));

                list.Add(Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"));
                list.Add(Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"));
                list.Add(Path.Combine(programFiles, "Mozilla Firefox", "firefox.exe"));
                list.Add(Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"));
                list.Add(Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"));
                list.Add(Path.Combine(localAppData, "Programs", "Opera", "opera.exe"));
                list.Add(Path.Combine(localAppData, "Programs", "Opera GX", "opera.exe"));
                list.Add(Path.Combine(localAppData, "Yandex", "YandexBrowser", "Application", "browser.exe"));
                list.Add(Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"));

                var programsRoot = Path.Combine(localAppData, "Programs");
                if (Directory.Exists(programsRoot))
                {
                    // Only .exe files directly inside each immediate subfolder are taken; files in
                    // Programs itself and in deeper folders are not. An unreadable folder is
                    // skipped.
                    foreach (var dir in Directory.GetDirectories(programsRoot))
                    {
                        try
                        {
                            list.AddRange(Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly));
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Reads four roots under each of the two hives, eight keys in all. App Paths entries give
        /// their default value and Uninstall entries give DisplayIcon. A missing key or unreadable
        /// subkey is skipped.
        /// </summary>
        private static IEnumerable<string> ScanRegistryInstalledExes()
        {
            var result = new List<string>();
            var roots = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var path in roots)
                {
                    try
                    {
                        using var key = hive.OpenSubKey(path, false);
                        if (key == null) continue;
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using var sub = key.OpenSubKey(subName, false);
                                // Picks which value to read based on whether the root is an
                                // Uninstall key.
                                var value = path.EndsWith(@"\Uninstall", StringComparison.OrdinalIgnoreCase)
                                    ? sub?.GetValue("DisplayIcon") as string
                                    : sub?.GetValue(null) as string;
                                if (string.IsNullOrWhiteSpace(value))
                                    continue;

                                // Variables such as %ProgramFiles% are expanded before the path is
                                // cut down.
                                result.Add(CleanRegistryExePath(Environment.ExpandEnvironmentVariables(value)));
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps text up to and including the first ".exe": "\"C:\App\app.exe\",0" becomes
        /// C:\App\app.exe. A value with no ".exe" after the first character comes back only
        /// unquoted and is later rejected by AddInstalledCandidate.
        /// </summary>
        private static string CleanRegistryExePath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var value = raw.Trim();
            var exeIndex = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIndex > 0)
                return value.Substring(0, exeIndex + 4).Trim().Trim('"');

            return value.Trim('"');
        }

        private static string TryGetProcessPath(Process proc)
        {
            try
            {
                return proc.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty; // Access denied (common for system processes)
            }
        }

        /// <summary>
        /// "chrome" becomes "chrome.exe"; a blank name becomes empty.
        /// </summary>
        private static string EnsureExeExtension(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return name + ".exe";
            return name;
        }

        private void ApplyFilter()
        {
            // The radio filter and the search are combined. The search is a case-insensitive
            // substring match on the exe name or the full path.
            var query = SearchTextBox.Text?.Trim() ?? string.Empty;
            var filtered = _allItems.AsEnumerable();

            // Фильтр «Только программы» = только запущенные процессы/установленные программы
            if (ProgramFilterRadio.IsChecked == true)
            {
                filtered = filtered.Where(i => i.IsInstalled || i.IsRunning);
            }

            if (!string.IsNullOrEmpty(query))
            {
                filtered = filtered.Where(i =>
                    (i.ExeName != null && i.ExeName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (i.FullPath != null && i.FullPath.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // A new list is bound each time, so the view reflects rows added or changed since the
            // last bind.
            AppsListBox.ItemsSource = filtered.ToList();
        }

        private void PackageFilter_Changed(object sender, RoutedEventArgs e)
        {
            // Radio events can fire while the XAML is still loading, before these named fields are
            // set.
            if (SearchTextBox == null || AppsListBox == null)
                return;
            ApplyFilter();
        }

        private void ApplyLocalization()
        {
            FlowDirection = LocalizationManager.GetFlowDirection(LocalizationManager.CurrentLanguage);
            Title = LocalizationManager.T("sel_title");
            SelTitleText.Text = LocalizationManager.T("sel_title");
            SelHintText.Text = LocalizationManager.T("sel_hint");
            AddExeButton.Content = LocalizationManager.T("sel_add_exe");
            ProgramFilterRadio.Content = LocalizationManager.T("sel_programs");
            AllPackagesRadio.Content = LocalizationManager.T("sel_all");
            SelSearchLabel.Text = LocalizationManager.T("sel_search");
            ClearButton.Content = LocalizationManager.T("sel_clear");
            CancelBtn.Content = LocalizationManager.T("sel_cancel");
            SaveBtn.Content = LocalizationManager.T("sel_save");
        }

        private void UpdateSelectedCount()
        {
            int count = _allItems.Count(i => i.IsSelected);
            // The count covers every row, including rows hidden by the filter, and is put into the
            // localised format string.
            SelectedCountText.Text = string.Format(LocalizationManager.T("sel_selected"), count);
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void AppCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Recounts from the row objects rather than tracking changes one by one.
            UpdateSelectedCount();
        }

        /// <summary>
        /// Each picked .exe file is selected; other files are skipped, as in the scans. A row that
        /// already exists keeps its path if it has one; otherwise a new row is inserted at the top.
        /// </summary>
        private void AddExeFromDisk_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Выберите исполняемый файл программы (.exe)",
                Filter = "Программы (*.exe)|*.exe|Все файлы (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                foreach (var fileName in dialog.FileNames)
                {
                    if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var exeName = Path.GetFileName(fileName);
                    // Recorded even when a row already exists, so the path is returned through
                    // CustomAppPaths.
                    _customPaths.Add(fileName);

                    var existing = _allItems.FirstOrDefault(i => string.Equals(i.ExeName, exeName, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.IsSelected = true;
                        existing.IsInstalled = File.Exists(fileName);
                        if (string.IsNullOrEmpty(existing.FullPath))
                            existing.FullPath = fileName;
                    }
                    else
                    {
                        _allItems.Insert(0, new AppProcessItem
                        {
                            ExeName = exeName,
                            FullPath = fileName,
                            IsRunning = false,
                            IsInstalled = File.Exists(fileName),
                            IsSelected = true
                        });
                    }
                }
                // Rebinding makes an inserted row visible, provided it passes the current filter.
                ApplyFilter();
                UpdateSelectedCount();
            }
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            // Clears hidden rows as well as visible ones.
            foreach (var item in _allItems)
                item.IsSelected = false;

            ApplyFilter();
            UpdateSelectedCount();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads every row, whether or not it is visible. Distinct keeps one entry per name
            // ignoring case, and EnsureExeExtension gives each entry a .exe suffix.
            SelectedExeNames = _allItems
                .Where(i => i.IsSelected)
                .Select(i => EnsureExeExtension(i.ExeName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            DialogResult = true;
            Close();
        }
    }
}
