/*
 * Backs the main window of a Windows uninstaller that scans installed software, filters and shows
 * it, and runs uninstall, forced cleanup, startup, tweak, shell menu and update actions.
 * RefreshDataAsync discovers entries, enriches them on a worker thread, stores them in _allEntries
 * and builds the per-drive tabs. ApplyFilter then derives _filteredEntries from the search box,
 * drive tab and filter chips, and feeds the grid, both treemaps and the footer. Uninstall actions
 * pick targets from that filtered list, scan and clean leftovers, write a report, remove the
 * targets from _allEntries and filter again. Startup entries and tweaks load on their own lists
 * after the first scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using AlvaRel.Core.Discovery;
using AlvaRel.Core.InfoAdders;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;
using AlvaRel.Core.Services;
using AlvaRel.Core.Tweaks;
using AlvaRel.UI.Dialogs;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using AlvaRel.Core.Startup;

namespace AlvaRel.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 call used to send WM_SETICON to the native window handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 icon loader; called with uType 1 (IMAGE_ICON) and 0x0010 (LR_LOADFROMFILE) so it
        /// reads an .ico file from disk at a chosen pixel size.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Pulls icon handles out of an executable's embedded resources, used when no loose .ico
        /// file could be loaded.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex, out IntPtr phiconLarge, out IntPtr phiconSmall, int nIcons);

        /// <summary>
        /// Every discovered entry after enrichment; only replaced by a full refresh, otherwise only
        /// shrunk when entries are uninstalled.
        /// </summary>
        private List<ApplicationUninstallerEntry> _allEntries = new();
        /// <summary>
        /// Result of the last ApplyFilter run; the grid, treemaps, footer totals and
        /// GetSelectedOrCurrentApps all read from this list.
        /// </summary>
        private List<ApplicationUninstallerEntry> _filteredEntries = new();
        /// <summary>
        /// Unfiltered startup entries; FilterStartupEntries shows either this list or a filtered
        /// copy of it.
        /// </summary>
        private List<StartupEntry> _allStartupEntries = new();
        /// <summary>
        /// Drive summaries built from _allEntries; drive tabs and the drive footer text are looked
        /// up here by drive letter.
        /// </summary>
        private List<DrivePartitionInfo> _allDrives = new();
        /// <summary>
        /// Drive letter of the checked drive tab, or null for all drives; it is compared against
        /// the trimmed path root of each InstallLocation.
        /// </summary>
        private string? _selectedDriveFilter = null;
        /// <summary>
        /// Search debounce: each keystroke restarts this timer, so typing three characters within
        /// 100 ms triggers a single ApplyFilter about 160 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(160)
        };

        /// <summary>
        /// Wires window events, treemap selection and the debounce tick; the data scan waits until
        /// the Loaded event.
        /// </summary>
        public MainWindow()
        {
            App.Log("MainWindow ctor initialized.");
            InitializeComponent();
            
            // Shows Major.Minor.Build only; the Revision part of the assembly version is dropped
            // from the label.
            var version = typeof(MainWindow).Assembly.GetName().Version;
            if (version != null && txtAppVersion != null)
            {
                txtAppVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
            }
            
            Loaded += MainWindow_Loaded;
            // The tick stops the timer before filtering, so each debounce burst filters once
            // instead of repeating every 160 ms.
            _searchDebounceTimer.Tick += (s, e) => { _searchDebounceTimer.Stop(); ApplyFilter(); };

            // Clicking a block in either treemap jumps to the apps view and selects that entry in
            // the grid.
            miniTreeMap.OnItemSelected += SelectAppFromTreemap;
            fullTreeMap.OnItemSelected += SelectAppFromTreemap;

            // Sets the shell button label from the current registration state before any click.
            UpdateShellButtonText();
        }

        /// <summary>
        /// The native handle exists only from OnSourceInitialized on, so setting the Win32 icon
        /// here is the earliest point WM_SETICON can be sent.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            SetNativeWindowIcon();
        }

        /// <summary>
        /// Sets the icon in two layers: the WPF Icon property from the packed resource, then native
        /// big and small icons for the title bar and taskbar, taken from a loose app.ico or from
        /// the executable itself. Every failure is swallowed, so a missing icon never stops the
        /// window from opening.
        /// </summary>
        private void SetNativeWindowIcon()
        {
            try
            {
                var hWnd = new WindowInteropHelper(this).Handle;
                // Without a handle there is no window to send WM_SETICON to.
                if (hWnd == IntPtr.Zero) return;

                // 1. Load from Assembly Resource (WPF Icon)
                try
                {
                    // Pack URI into the AlvaRel.UI assembly's embedded Resources folder; a missing
                    // resource only skips the WPF icon.
                    var uri = new Uri("pack://application:,,,/AlvaRel.UI;component/Resources/app.ico", UriKind.Absolute);
                    Icon = BitmapFrame.Create(uri);
                }
                catch { }

                // 2. Load from physical EXE or copied ICO for native Title Bar & Taskbar
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                // A loose app.ico beside the executable takes priority over the icon embedded in
                // the executable.
                string iconPath = Path.Combine(exeDir, "app.ico");

                IntPtr hBig = IntPtr.Zero;
                IntPtr hSmall = IntPtr.Zero;

                if (File.Exists(iconPath))
                {
                    // Loads 32x32 for the large icon and 16x16 for the small one, so each slot
                    // gets a size it is drawn at.
                    hBig = LoadImage(IntPtr.Zero, iconPath, 1, 32, 32, 0x0010);
                    hSmall = LoadImage(IntPtr.Zero, iconPath, 1, 16, 16, 0x0010);
                }

                // Fallback to embedded Win32 icon from self-contained executable
                if (hBig == IntPtr.Zero || hSmall == IntPtr.Zero)
                {
                    // Only the slot that is still empty gets the icon pulled from the running
                    // executable; a handle already loaded from app.ico is kept.
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    // Requests one icon at index 0, both sizes at once.
                    ExtractIconEx(exePath, 0, out var hBigExe, out var hSmallExe, 1);
                    if (hBig == IntPtr.Zero) hBig = hBigExe;
                    if (hSmall == IntPtr.Zero) hSmall = hSmallExe;
                }

                // WM_SETICON with wParam 1 sets the large icon and wParam 0 sets the small one; a
                // zero handle is never sent.
                const uint WM_SETICON = 0x0080;
                if (hBig != IntPtr.Zero) SendMessage(hWnd, WM_SETICON, (IntPtr)1, hBig); 
                if (hSmall != IntPtr.Zero) SendMessage(hWnd, WM_SETICON, (IntPtr)0, hSmall);
            }
            catch { }
        }

        /// <summary>
        /// The full scan is awaited first; startup entries, tweaks and the silent update check then
        /// start without being awaited, so they run at the same time and the handler returns at
        /// once.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            App.Log("MainWindow_Loaded started.");
            try
            {
                await RefreshDataAsync();
                _ = LoadStartupEntriesAsync();
                _ = LoadDebloatTweaksAsync();
                _ = SilentUpdateCheckAsync();
            }
            catch (Exception ex)
            {
                App.Log($"LOADED EXCEPTION: {ex}");
            }
        }

        /// <summary>
        /// Background update check at startup; it only changes the update label and button when a
        /// newer release exists and stays silent on any error.
        /// </summary>
        private async Task SilentUpdateCheckAsync()
        {
            try
            {
                // When the assembly carries no version, a fixed fallback version is used for the
                // comparison.
                var currentVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(2, 8, 0);
                var updateInfo = await AlvaRel.Core.Services.UpdateChecker.CheckForUpdatesAsync(currentVersion);
                if (updateInfo != null && updateInfo.HasUpdate)
                {
                    txtUpdateStatus.Text = "Yeni LD Uninstaller sürümü mevcut: v" + updateInfo.LatestVersion;
                    btnCheckUpdate.Content = "🔥 Şimdi İndir";
                }
            }
            catch { }
        }

        /// <summary>
        /// Full rescan: discovery pipeline, then enrichment on a worker thread, then drive
        /// analysis, drive tabs and filtering. Both the Loaded handler and the refresh commands
        /// (button and F5) call this.
        /// </summary>
        private async Task RefreshDataAsync()
        {
            App.Log("RefreshDataAsync starting.");
            txtFooterStatus.Text = "Sistemdeki tüm yazılımlar taranıyor...";
            txtFooterStats.Text = "Yükleniyor...";
            
            var pipeline = new DiscoveryPipeline();
            // Progress can be raised off the UI thread, so the footer text is set through the
            // Dispatcher.
            pipeline.OnProgress += (msg, pct) =>
            {
                Dispatcher.Invoke(() => txtFooterStatus.Text = $"{msg} (%{pct})");
            };

            var entries = await pipeline.DiscoverAllAsync();
            App.Log($"DiscoverAllAsync found {entries.Count} items.");

            txtFooterStatus.Text = "Eksik bilgiler, boyutlar ve sertifikalar tamamlanıyor...";
            // Enrichment runs on a worker thread so the window stays responsive while sizes and
            // other details are filled in.
            await Task.Run(() =>
            {
                var manager = new InfoAdderManager();
                manager.ProcessAll(entries);
            });
            // Assigned only after enrichment, so filtering never sees entries that are still half
            // processed.
            _allEntries = entries;

            // Analyze drives
            _allDrives = DriveAnalyzer.AnalyzeDrives(_allEntries);

            // Tabs are rebuilt before filtering so a stale drive filter is cleared when one drive
            // or none remains.
            UpdateDriveTabs();
            ApplyFilter();
            txtFooterStatus.Text = "Tarama tamamlandı. Sistem hazır.";
            App.Log("RefreshDataAsync completed.");
        }

        /// <summary>
        /// Rebuilds the drive radio buttons from _allDrives on each call and keeps the current
        /// _selectedDriveFilter checked. With one drive or none the panel is hidden and the filter
        /// reset, so a filter for a drive that no longer has a tab cannot hide every entry.
        /// </summary>
        private void UpdateDriveTabs()
        {
            if (wpDriveTabs == null || pnlDriveTabs == null) return;

            if (_allDrives.Count <= 1)
            {
                pnlDriveTabs.Visibility = Visibility.Collapsed;
                _selectedDriveFilter = null;
                return;
            }

            pnlDriveTabs.Visibility = Visibility.Visible;
            // Old buttons are removed first; otherwise every refresh would append a duplicate set.
            wpDriveTabs.Children.Clear();

            // "All" tab
            var allRadio = new RadioButton
            {
                Content = $"🌐 Tüm Diskler ({_allDrives.Count} Sürücü)",
                IsChecked = string.IsNullOrEmpty(_selectedDriveFilter),
                Style = (Style)FindResource("SidebarNavBtn"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 12
            };
            // IsChecked is set in the initializer before this handler is attached, so building the
            // tabs never calls ApplyFilter by itself.
            allRadio.Checked += (s, e) => { _selectedDriveFilter = null; ApplyFilter(); };
            wpDriveTabs.Children.Add(allRadio);

            foreach (var drive in _allDrives)
            {
                var driveRadio = new RadioButton
                {
                    Content = $"{drive.DisplayTitle}  •  {drive.DisplayStats}",
                    IsChecked = string.Equals(_selectedDriveFilter, drive.DriveLetter, StringComparison.OrdinalIgnoreCase),
                    Style = (Style)FindResource("SidebarNavBtn"),
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 0),
                    FontSize = 12,
                    Tag = drive.DriveLetter
                };
                // The foreach variable is fresh on each pass, so each button's handler captures
                // its own drive letter.
                driveRadio.Checked += (s, e) => { _selectedDriveFilter = drive.DriveLetter; ApplyFilter(); };
                wpDriveTabs.Children.Add(driveRadio);
            }
        }

        /// <summary>
        /// Recomputes _filteredEntries from _allEntries using the drive tab, search text and every
        /// checked chip, all combined with AND, then pushes the result to the grid, both treemaps
        /// and the footer summary.
        /// </summary>
        private void ApplyFilter()
        {
            // Chip and text events can fire while InitializeComponent is still building the XAML,
            // before these named fields are set; filtering is skipped until they exist.
            if (dgApps == null || miniTreeMap == null || fullTreeMap == null || txtFooterStats == null) return;

            // The lowercasing has no effect on matching, because the Contains checks below ignore
            // case.
            string query = txtSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            bool onlyDesktop = chipDesktop?.IsChecked == true;
            bool onlyStore = chipStore?.IsChecked == true;
            bool onlySteam = chipSteam?.IsChecked == true;
            bool onlyOrphan = chipOrphan?.IsChecked == true;
            bool onlySystem = chipSystem?.IsChecked == true;
            bool onlyOld = chipOld?.IsChecked == true;
            bool onlyBroken = chipBroken?.IsChecked == true;

            // One cutoff computed per call, so every entry is judged against the same moment.
            var ninetyDaysAgo = DateTime.Now.AddDays(-90);

            // An entry survives only if it passes every active check; each failing check returns
            // false at once.
            _filteredEntries = _allEntries.Where(app =>
            {
                // Check drive filter
                if (!string.IsNullOrEmpty(_selectedDriveFilter))
                {
                    // With a drive filter active, entries with no install location can't be placed
                    // on a drive and are dropped.
                    if (string.IsNullOrWhiteSpace(app.InstallLocation)) return false;
                    try
                    {
                        string loc = app.InstallLocation;
                        // Path root of D:\Games\X is D:\, trimmed to D:, which is then compared
                        // against the selected drive letter ignoring case; a path that throws
                        // drops the entry.
                        string? rootDrive = Path.GetPathRoot(loc)?.TrimEnd('\\');
                        if (!string.Equals(rootDrive, _selectedDriveFilter, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                    catch { return false; }
                }

                // Check Search Query
                if (!string.IsNullOrEmpty(query))
                {
                    // A match in either name or publisher keeps the entry; a null field counts as
                    // no match.
                    bool matchesName = app.DisplayName != null && app.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase);
                    bool matchesPublisher = app.Publisher != null && app.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase);
                    if (!matchesName && !matchesPublisher) return false;
                }

                // Apply chip filters
                if (onlyDesktop)
                {
                    // Desktop keeps only entries that are not store apps, system components or
                    // orphans.
                    if (app.UninstallerKind == UninstallerType.StoreApp || app.SystemComponent || app.IsOrphaned)
                        return false;
                }

                if (onlyStore && app.UninstallerKind != UninstallerType.StoreApp)
                    return false;

                if (onlySteam && app.UninstallerKind != UninstallerType.Steam)
                    return false;

                if (onlyOrphan && !app.IsOrphaned)
                    return false;

                // The system chip passes both system components and update entries.
                if (onlySystem && !app.SystemComponent && !app.IsUpdate)
                    return false;

                if (onlyOld)
                {
                    // The lower bound rejects unset dates: a default DateTime.MinValue is not
                    // greater than year one plus a year, so only a real date older than 90 days
                    // counts.
                    bool installDateOld = app.InstallDate > DateTime.MinValue.AddYears(1) && app.InstallDate < ninetyDaysAgo;
                    bool directoryOld = false;

                    // When the date doesn't decide it, the folder's last write time is checked;
                    // this reads the disk once for each entry while the chip is on.
                    if (!string.IsNullOrEmpty(app.InstallLocation) && Directory.Exists(app.InstallLocation))
                    {
                        try
                        {
                            directoryOld = Directory.GetLastWriteTime(app.InstallLocation) < ninetyDaysAgo;
                        }
                        catch { }
                    }

                    // Old if either the install date or the folder timestamp is older than 90
                    // days.
                    if (!installDateOld && !directoryOld)
                        return false;
                }

                // Broken status is evaluated per entry from disk and registry fields by
                // IsBrokenEntry.
                if (onlyBroken && !IsBrokenEntry(app))
                    return false;

                return true;
            }).ToList();

            // Update DataGrid
            dgApps.ItemsSource = _filteredEntries;

            // Update TreeMaps
            miniTreeMap.SetData(_filteredEntries);
            // Both treemaps receive the same filtered list as the grid, so all three views stay
            // consistent.
            fullTreeMap.SetData(_filteredEntries);

            // Update footer stats
            long totalFilteredBytes = _filteredEntries.Sum(x => x.EstimatedSize.Bytes);
            // Footer totals count only selected entries still visible after filtering.
            int selectedCount = _filteredEntries.Count(x => x.IsSelected);
            long selectedBytes = _filteredEntries.Where(x => x.IsSelected).Sum(x => x.EstimatedSize.Bytes);
            
            // The selection part is prefixed only when something is selected, e.g. 3 selected
            // totalling 1.2 GB comes before the usual counts.
            string selectedSummary = selectedCount > 0 ? $"{selectedCount} Seçildi ({FileSize.FromBytes(selectedBytes)}) | " : "";

            // With a drive tab active the footer also shows that drive's title and free space, and
            // the drive info label is updated; otherwise the plain count and total size are shown.
            if (!string.IsNullOrEmpty(_selectedDriveFilter))
            {
                var driveInfo = _allDrives.FirstOrDefault(d => string.Equals(d.DriveLetter, _selectedDriveFilter, StringComparison.OrdinalIgnoreCase));
                if (driveInfo != null)
                {
                    txtFooterStats.Text = $"{selectedSummary}{driveInfo.DisplayTitle} | {_filteredEntries.Count} Uygulama ({FileSize.FromBytes(totalFilteredBytes)}) | {FileSize.FromBytes(driveInfo.FreeBytes)} Boş Alan";
                    
                    if (txtDriveSelectedInfo != null)
                    {
                        txtDriveSelectedInfo.Text = $"{driveInfo.DisplayTitle}: {driveInfo.DisplayStats}";
                    }
                }
                else
                {
                    txtFooterStats.Text = $"{selectedSummary}{_filteredEntries.Count} Uygulama | {FileSize.FromBytes(totalFilteredBytes)} Toplam Boyut";
                }
            }
            else
            {
                txtFooterStats.Text = $"{selectedSummary}{_filteredEntries.Count} Uygulama | {FileSize.FromBytes(totalFilteredBytes)} Toplam Boyut";
            }
        }

        /// <summary>
        /// An entry counts as broken when its uninstaller is missing or points at a missing file,
        /// its install folder is missing too, and it still has a registry path. Store apps are
        /// never reported.
        /// </summary>
        private static bool IsBrokenEntry(ApplicationUninstallerEntry app)
        {
            if (app.UninstallerKind == UninstallerType.StoreApp)
                return false;

            // An empty uninstall string counts as missing at once; only a non-empty one is
            // inspected for a file path.
            bool missingUninstaller = string.IsNullOrWhiteSpace(app.UninstallString);
            bool uninstallerNotFound = false;

            if (!missingUninstaller)
            {
                var cmd = app.UninstallString!.Trim();
                if (cmd.StartsWith("\""))
                {
                    // The search starts at index 1 to skip the opening quote; with no closing
                    // quote the path is not checked.
                    int endQuote = cmd.IndexOf('"', 1);
                    if (endQuote > 0)
                    {
                        var exePath = cmd.Substring(1, endQuote - 1);
                        // Paths containing msiexec are exempt, so an MSI command is never marked
                        // as a missing file.
                        if (!File.Exists(exePath) && !exePath.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
                        {
                            uninstallerNotFound = true;
                        }
                    }
                }
            }

            // A blank location and a location that doesn't exist are treated the same.
            bool missingFolder = string.IsNullOrWhiteSpace(app.InstallLocation) || !Directory.Exists(app.InstallLocation);

            // The registry path condition keeps entries with no key to remove out of the broken
            // list.
            return (missingUninstaller || uninstallerNotFound) && missingFolder && !string.IsNullOrWhiteSpace(app.RegistryPath);
        }

        /// <summary>
        /// Switching the nav radio first makes the grid visible so ScrollIntoView can bring the row
        /// into view.
        /// </summary>
        private void SelectAppFromTreemap(ApplicationUninstallerEntry app)
        {
            navApps.IsChecked = true;
            dgApps.SelectedItem = app;
            dgApps.ScrollIntoView(app);
        }

        /// <summary>
        /// Restarting the timer on each change postpones filtering until typing pauses for 160 ms.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void FilterChip_Checked(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Shows the view whose nav radio is checked and collapses the rest. The backups item opens
        /// a dialog instead of a view, so it checks the apps item again and opens the backup
        /// window.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (viewApps == null) return;
            
            // Checking navApps re-enters this handler, which shows the apps view before the dialog
            // opens.
            if (navBackups?.IsChecked == true)
            {
                navApps.IsChecked = true;
                BtnOpenBackups_Click(sender, e);
                return;
            }
            
            // viewApps was null-checked above; the other views are assumed to exist once it does.
            viewApps.Visibility = navApps.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            viewTreemap.Visibility = navTreemap.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            viewStartup.Visibility = navStartup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            viewDebloat.Visibility = navDebloat.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            viewTools.Visibility = navTools?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Picks targets in order of precedence: entries ticked with IsSelected in the filtered
        /// list, then the grid's multi-row selection, then its single selected item, and an empty
        /// list when none apply.
        /// </summary>
        private List<ApplicationUninstallerEntry> GetSelectedOrCurrentApps()
        {
            // Only ticked entries that are still visible are used; ticked entries hidden by a
            // filter are ignored.
            var selected = _filteredEntries.Where(x => x.IsSelected).ToList();
            if (selected.Count > 0) return selected;

            var currentSelection = dgApps.SelectedItems.OfType<ApplicationUninstallerEntry>().ToList();
            if (currentSelection.Count > 0) return currentSelection;

            if (dgApps.SelectedItem is ApplicationUninstallerEntry single) return new List<ApplicationUninstallerEntry> { single };

            return new List<ApplicationUninstallerEntry>();
        }

        /// <summary>
        /// Runs the uninstall wizard for the targets, then for the apps it reports as uninstalled:
        /// scans leftovers on a worker thread, shows the cleanup window, writes an HTML report,
        /// removes the entries from _allEntries and filters again. Nothing after the wizard runs if
        /// it was cancelled or uninstalled nothing.
        /// </summary>
        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            var targets = GetSelectedOrCurrentApps();
            if (targets.Count == 0)
            {
                MessageBox.Show("Lütfen listeden kaldırmak istediğiniz yazılımı seçin.", "Yazılım Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new BulkWizardWindow(targets) { Owner = this };
            bool? result = dlg.ShowDialog();

            // Only the apps the wizard lists as uninstalled are scanned and removed, not every
            // target.
            if (result == true && dlg.UninstalledApps.Count > 0)
            {
                txtFooterStatus.Text = "Kaldırma tamamlandı. Kalıntılar taranıyor...";
                
                var jm = new JunkManager();
                // The leftover scan runs off the UI thread.
                var junks = await Task.Run(() => jm.ScanMultiple(dlg.UninstalledApps));

                // With several apps, a placeholder entry whose DisplayName carries the count
                // stands in as the title for the cleanup window.
                var firstApp = dlg.UninstalledApps.Count == 1 ? dlg.UninstalledApps[0] : new ApplicationUninstallerEntry { DisplayName = dlg.UninstalledApps.Count + " Kaldırılan Yazılım" };

                var cleanWin = new LeftoverCleanWindow(firstApp, junks)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                cleanWin.ShowDialog();

                // The report is written after the cleanup window closes, with the junk list and
                // the backup directory.
                AlvaRel.Core.Services.ReportService.GenerateHtmlReport(dlg.UninstalledApps, junks, JunkManager.BackupDirectory);

                // Removal is by reference, so the wizard's list must hold the same objects as
                // _allEntries.
                foreach (var app in dlg.UninstalledApps)
                {
                    _allEntries.Remove(app);
                }
                ApplyFilter();
                txtFooterStatus.Text = $"{dlg.UninstalledApps.Count} yazılım başarıyla kaldırıldı ve kalıntılar temizlendi.";
            }
        }

        /// <summary>
        /// Skips the vendor uninstaller: after confirmation it scans and cleans leftovers for the
        /// targets, deletes each target's uninstall registry key, removes the entries, writes the
        /// report and filters again.
        /// </summary>
        private async void BtnForceUninstall_Click(object sender, RoutedEventArgs e)
        {
            var targets = GetSelectedOrCurrentApps();
            if (targets.Count == 0)
            {
                MessageBox.Show("Lütfen zorla kaldırmak istediğiniz yazılımı seçin.", "Yazılım Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The run proceeds only on an explicit Yes.
            var confirm = MessageBox.Show($"Seçilen {targets.Count} uygulama için orijinal kaldırıcı çalıştırılmayacak;\ndoğrudan tüm disk ve kayıt defteri kalıntıları taranıp temizlenecektir.\n\nDevam edilsin mi?", "Zorla Kaldırma Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            txtFooterStatus.Text = "Kalıntılar taranıyor...";
            var jm = new JunkManager();
            var junks = await Task.Run(() => jm.ScanMultiple(targets));

            // A placeholder entry titles the cleanup window when there are several targets.
            var firstApp = targets.Count == 1 ? targets[0] : new ApplicationUninstallerEntry { DisplayName = targets.Count + " Uygulama" };

            var cleanWin = new LeftoverCleanWindow(firstApp, junks) { Owner = this };
            cleanWin.ShowDialog();

            // Runs after the cleanup window closes, whether or not anything was cleaned there.
            foreach (var app in targets)
            {
                if (!string.IsNullOrWhiteSpace(app.RegistryPath))
                {
                    try
                    {
                        // The stored path is split into hive, subkey and registry view, so 32-bit
                        // entries are opened under the right view.
                        var (hive, path, view) = RegistryJunkResult.ParseRegistryPath(app.RegistryPath);
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        {
                            // Passing false makes a key that is already gone not an error; any
                            // other failure is swallowed and the entry is still removed from the
                            // list.
                            baseKey.DeleteSubKeyTree(path, false);
                        }
                    }
                    catch { }
                }
                // Removed from the list even when its key couldn't be deleted; a later refresh
                // would list it again if the key remains.
                _allEntries.Remove(app);
            }

            AlvaRel.Core.Services.ReportService.GenerateHtmlReport(targets, junks, JunkManager.BackupDirectory);

            ApplyFilter();
            txtFooterStatus.Text = $"{targets.Count} uygulama zorla temizlendi.";
        }

        /// <summary>
        /// Writes a winget install script built from every entry in _allEntries, ignoring filters,
        /// to the chosen file.
        /// </summary>
        private void BtnWinget_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "Batch Dosyası (*.bat)|*.bat|JSON Paketi (*.json)|*.json",
                FileName = $"winget_install_bundle_{DateTime.Now:yyyyMMdd}"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // The text is written unchanged whichever filter was picked; the chosen
                    // extension only names the file.
                    string output = WingetService.GenerateWingetExportScript(_allEntries);
                    File.WriteAllText(saveDialog.FileName, output);
                    MessageBox.Show("Winget toplu kurulum scripti oluşturuldu:\n" + saveDialog.FileName + "\n\nYeni bir bilgisayarda bu scripti çalıştırarak yüklü yazılımlarınızı otomatik kurabilirsiniz.", "Winget Scripti Hazır", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Script oluşturulamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Exports every entry in _allEntries, ignoring filters, as indented JSON when the name
        /// ends in .json and as CSV otherwise.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "CSV Dosyası (*.csv)|*.csv|JSON Dosyası (*.json)|*.json",
                FileName = $"installed_apps_{DateTime.Now:yyyyMMdd}"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // The case of the extension is ignored, so .JSON also selects JSON output.
                    string ext = Path.GetExtension(saveDialog.FileName).ToLowerInvariant();
                    if (ext == ".json")
                    {
                        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                        string json = JsonSerializer.Serialize(_allEntries, jsonOptions);
                        File.WriteAllText(saveDialog.FileName, json);
                    }
                    else
                    {
                        // The using declaration closes the writer at the end of this block, before
                        // the success message.
                        using var writer = new StreamWriter(saveDialog.FileName, false, Encoding.UTF8);
                        writer.WriteLine("DisplayName,Publisher,DisplayVersion,EstimatedSizeBytes,InstallDate,UninstallerKind");
                        foreach (var app in _allEntries)
                        {
                            string name = EscapeCsv(app.DisplayName);
                            string pub = EscapeCsv(app.Publisher);
                            string ver = EscapeCsv(app.DisplayVersion);
                            string kind = EscapeCsv(app.UninstallerKind.ToString());
                            // Text fields are quoted with inner quotes doubled; the byte size is
                            // written unquoted as a number.
                            writer.WriteLine($"\"{name}\",\"{pub}\",\"{ver}\",{app.EstimatedSize.Bytes},\"{app.InstallDateDisplay}\",\"{kind}\"");
                        }
                    }
                    MessageBox.Show("Yazılım listesi başarıyla kaydedildi.", "Dışa Aktarma Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Hata: " + ex.Message, "Dışa Aktarılamadı", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Doubles embedded quotes, e.g. a"b becomes a""b; null becomes empty. The caller adds the
        /// surrounding quotes.
        /// </summary>
        private static string EscapeCsv(string? val) => (val ?? "").Replace("\"", "\"\"");

        /// <summary>
        /// Manual rescan of everything; the current chip, search and drive filters are reapplied
        /// afterwards.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDataAsync();
        }

        private void BtnToggleMiniTreemap_Click(object sender, RoutedEventArgs e)
        {
            pnlMiniTreemap.Visibility = pnlMiniTreemap.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnHideMiniTreemap_Click(object sender, RoutedEventArgs e)
        {
            pnlMiniTreemap.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens only the first target's folder, and only when it exists.
        /// </summary>
        private void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var targets = GetSelectedOrCurrentApps();
            if (targets.Count > 0 && !string.IsNullOrWhiteSpace(targets[0].InstallLocation) && Directory.Exists(targets[0].InstallLocation))
            {
                Process.Start("explorer.exe", targets[0].InstallLocation!);
            }
        }

        /// <summary>
        /// Points the registry editor at the first target's key by writing the editor's LastKey
        /// value, which it opens on its next start; the editor is launched even when no target was
        /// found.
        /// </summary>
        private void MenuOpenReg_Click(object sender, RoutedEventArgs e)
        {
            var targets = GetSelectedOrCurrentApps();
            if (targets.Count > 0 && !string.IsNullOrWhiteSpace(targets[0].RegistryPath))
            {
                try
                {
                    string regPath = targets[0].RegistryPath!;
                    // HKLM_32 is replaced first; the other order would turn it into
                    // HKEY_LOCAL_MACHINE_32. Both map to the same hive name.
                    string regeditPath = regPath.Replace("HKLM_32", "HKEY_LOCAL_MACHINE").Replace("HKLM", "HKEY_LOCAL_MACHINE").Replace("HKCU", "HKEY_CURRENT_USER");
                    // CreateSubKey opens the key, creating it if absent, so the value can always
                    // be written under the current user.
                    using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
                    key?.SetValue("LastKey", "Computer\\" + regeditPath);
                }
                catch { }
            }
            Process.Start("regedit.exe");
        }

        /// <summary>
        /// Opens a web search for the first target's name in the default browser.
        /// </summary>
        private void MenuSearchWeb_Click(object sender, RoutedEventArgs e)
        {
            var targets = GetSelectedOrCurrentApps();
            if (targets.Count > 0)
            {
                // The name is URL-encoded so spaces and symbols survive in the query string.
                string query = Uri.EscapeDataString(targets[0].DisplayName);
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"https://www.google.com/search?q={query}",
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// Keyboard shortcuts: Delete uninstalls while the apps view is shown, F5 rescans and
        /// Ctrl+F focuses the search box with its text selected.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete is ignored in other views, so it can't start an uninstall from the startup or
            // tweak lists.
            if (e.Key == Key.Delete && viewApps.Visibility == Visibility.Visible)
            {
                BtnUninstall_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                // The rescan is not awaited, so the key handler returns at once.
                _ = RefreshDataAsync();
                e.Handled = true;
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                txtSearch?.Focus();
                txtSearch?.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A double click opens the uninstall wizard only when a row is actually selected.
        /// </summary>
        private void DgApps_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgApps.SelectedItem is ApplicationUninstallerEntry)
            {
                BtnUninstall_Click(sender, e);
            }
        }

        /// <summary>
        /// Reads startup entries on a worker thread, then replaces the list and refilters on the UI
        /// thread.
        /// </summary>
        private async Task LoadStartupEntriesAsync()
        {
            var entries = await Task.Run(() => StartupManager.GetAllStartupEntries());
            _allStartupEntries = entries;
            FilterStartupEntries();
        }

        private void TxtStartupSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterStartupEntries();
        }

        /// <summary>
        /// Shows every startup entry for an empty query, otherwise a copy holding those whose name
        /// or command contains it, ignoring case.
        /// </summary>
        private void FilterStartupEntries()
        {
            if (dgStartup == null) return;
            // The lowercasing has no effect on matching, since Contains below ignores case.
            string query = txtStartupSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            if (string.IsNullOrEmpty(query))
            {
                dgStartup.ItemsSource = _allStartupEntries;
            }
            else
            {
                dgStartup.ItemsSource = _allStartupEntries.Where(x => 
                    (x.Name != null && x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) || 
                    (x.Command != null && x.Command.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }

        /// <summary>
        /// Flips the selected startup entry on a worker thread and reloads the whole list on
        /// success so the shown state matches the system; a failure shows a warning.
        /// </summary>
        private async void BtnToggleStartup_Click(object sender, RoutedEventArgs e)
        {
            if (dgStartup.SelectedItem is StartupEntry entry)
            {
                // Target state is the opposite of the entry's current state.
                bool newState = !entry.IsEnabled;
                bool success = await Task.Run(() => StartupManager.ToggleStartupEntry(entry, newState));
                if (success)
                {
                    await LoadStartupEntriesAsync();
                }
                else
                {
                    MessageBox.Show("Başlangıç girdisi durumu değiştirilemedi. Yönetici yetkisi gerekebilir.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Builds the default tweak list on a worker thread; each reload creates new objects, so
        /// their applied state is read fresh.
        /// </summary>
        private async Task LoadDebloatTweaksAsync()
        {
            var tweaks = await Task.Run(() => WindowsTweaks.GetDefaultTweaks());
            icDebloat.ItemsSource = tweaks;
        }

        /// <summary>
        /// Applies or reverts the tweak bound to the clicked button's Tag, after confirmation, then
        /// reloads the list on success.
        /// </summary>
        private async void BtnToggleDebloatItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DebloatTweak tweak)
            {
                string action = tweak.IsApplied ? "varsayılana geri döndürülecek" : "uygulanacak";
                var confirm = MessageBox.Show($"'{tweak.Title}' ayarı {action}.\n\nDevam edilsin mi?", "İnce Ayar Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                // The direction is fixed before the worker starts, so it follows the state shown
                // in the dialog.
                bool applyAction = !tweak.IsApplied;
                bool success = await Task.Run(() => applyAction ? tweak.Apply() : tweak.Revert());
                if (success)
                {
                    await LoadDebloatTweaksAsync();
                }
            }
        }

        /// <summary>
        /// Applies every default tweak on a worker thread whatever its current state, then reloads
        /// the list; individual results are not checked before the success message.
        /// </summary>
        private async void BtnApplyAllDebloat_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show("Tüm telemetri, Cortana ve sponsorlu arka plan uygulama engellemeleri uygulanacaktır.\n\nDevam edilsin mi?", "Toplu Ayar Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            await Task.Run(() =>
            {
                foreach (var tweak in WindowsTweaks.GetDefaultTweaks())
                {
                    tweak.Apply();
                }
            });

            await LoadDebloatTweaksAsync();
            MessageBox.Show("Tüm önerilen Windows ince ayarları ve telemetri kapatmaları uygulandı!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Label reflects the current registration: one text when registered, another when not.
        /// </summary>
        private void UpdateShellButtonText()
        {
            if (btnToggleShell != null)
            {
                btnToggleShell.Content = ShellIntegrationManager.IsRegistered() ? "Devre Dışı Bırak" : "Aktif Et";
            }
        }

        /// <summary>
        /// Toggles the Explorer context menu entry and updates the button label after either path.
        /// </summary>
        private void BtnToggleShell_Click(object sender, RoutedEventArgs e)
        {
            if (ShellIntegrationManager.IsRegistered())
            {
                ShellIntegrationManager.Unregister();
                MessageBox.Show("Explorer sağ tık '💥 LD ile Güçlü Kaldır' menüsü kaldırıldı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Prefers the launcher executable beside the app; when it is absent the running
                // process path is registered instead.
                var launcherExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlvaRel.Launcher.exe");
                var exePath = File.Exists(launcherExePath) ? launcherExePath : (Process.GetCurrentProcess().MainModule?.FileName ?? "");
                if (ShellIntegrationManager.Register(exePath))
                {
                    MessageBox.Show("Explorer sağ tık menüsü başarıyla eklendi!\n\nArtık masaüstünde veya Gezgin'de herhangi bir klasöre, uygulamaya (.exe) veya kısayola (.lnk) sağ tıklayarak '💥 LD ile Güçlü Kaldır' seçeneğini kullanabilirsiniz.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Sağ tık menüsü kaydedilemedi. Yönetici yetkisi gerekebilir.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            UpdateShellButtonText();
        }

        /// <summary>
        /// Shown modally, so the main window stays blocked until the backup window closes.
        /// </summary>
        private void BtnOpenBackups_Click(object sender, RoutedEventArgs e)
        {
            var win = new BackupRestoreWindow { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// Jumps to the apps view with the broken chip checked; checking the chip may already
        /// filter, and the explicit call keeps the list current either way.
        /// </summary>
        private void BtnCleanBrokenEntries_Click(object sender, RoutedEventArgs e)
        {
            navApps.IsChecked = true;
            chipBroken.IsChecked = true;
            ApplyFilter();
        }

        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            var logWin = new LogViewerWindow { Owner = this };
            logWin.ShowDialog();
        }

        /// <summary>
        /// Manual update check; the button is disabled while the query runs so it can't be started
        /// twice. Any result other than an available update takes the up-to-date branch.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            btnCheckUpdate.IsEnabled = false;
            txtUpdateStatus.Text = "Sunucu sorgulanıyor...";
            // Same fallback version as the silent check when the assembly has no version.
            var currentVer = typeof(MainWindow).Assembly.GetName().Version ?? new Version(2, 8, 0);
            var updateInfo = await UpdateChecker.CheckForUpdatesAsync(currentVer);
            btnCheckUpdate.IsEnabled = true;

            if (updateInfo != null && updateInfo.HasUpdate)
            {
                txtUpdateStatus.Text = "Yeni sürüm mevcut: v" + updateInfo.LatestVersion;
                if (MessageBox.Show($"Yeni bir LD Uninstaller sürümü yayında!\n\nMevcut: v{currentVer}\nYeni: v{updateInfo.LatestVersion}\n\nİndirme sayfasına gitmek istiyor musunuz?", "Güncelleme Mevcut", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo(updateInfo.DownloadUrl) { UseShellExecute = true });
                }
            }
            else
            {
                txtUpdateStatus.Text = $"En güncel sürümü kullanıyorsunuz (v{currentVer}).";
                MessageBox.Show($"LD Uninstaller güncel! (v{currentVer})", "Güncel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// DragMove needs the left button held down, so other buttons are ignored.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximized and normal; a minimized window also goes to maximized.
        /// </summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
