/*
 * Shows a confirmation dialog that force-removes a folder. On load it resolves the raw path, which
 * may be a shortcut, into a target folder and the original shortcut path. It then checks the
 * folder against a danger list and, if the folder passes, lists the processes or services holding
 * locks in it. Clicking destroy asks for confirmation and runs
 * FileUnlockerService.UnlockAndDestroy off the UI thread while streaming progress text into the
 * log. It then recycles the resolved shortcut, optionally scans and cleans leftovers for the
 * folder, reports the counts and closes. The fields filled during Loaded are the state the destroy
 * handler reads, and _isDangerous blocks destruction once the folder is flagged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AlvaRel.Core.Services;

namespace AlvaRel.UI.Dialogs;

public partial class ForceDeleteWindow : Window
{
    /// <summary>
    /// Path as handed in; the constructor turns null into an empty string, so ResolveTarget never
    /// receives null.
    /// </summary>
    private readonly string _rawInputPath;
    /// <summary>
    /// Empty until Loaded runs; the lock scan, the destroy call and the junk cleanup all work on
    /// this folder.
    /// </summary>
    private string _targetFolder = string.Empty;
    private string _primaryFile = string.Empty;
    /// <summary>
    /// Non-empty only when the raw path resolved through a shortcut; it shows the shortcut note and
    /// makes the destroy handler recycle that file as well.
    /// </summary>
    private string _originalLnk = string.Empty;
    /// <summary>
    /// Set in Loaded when the folder is on the danger list; BtnDestroy_Click checks it as a second
    /// guard beside the disabled button.
    /// </summary>
    private bool _isDangerous = false;

    public ForceDeleteWindow(string rawPath)
    {
        InitializeComponent();
        _rawInputPath = rawPath ?? string.Empty;

        // Resolution and the lock scan wait for Loaded, so the window can appear before the async
        // scan starts.
        this.Loaded += ForceDeleteWindow_Loaded;
    }

    private async void ForceDeleteWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // 1. Yolu çöz (Kısayol/LNK ise resolve et)
        var resolution = FileUnlockerService.ResolveTarget(_rawInputPath);
        _targetFolder = resolution.TargetFolder;
        _primaryFile = resolution.PrimaryFile;
        _originalLnk = resolution.OriginalLnk;

        txtTargetPath.Text = _targetFolder;

        if (!string.IsNullOrEmpty(_originalLnk))
        {
            txtLnkNote.Text = $"🔗 Masaüstü/Başlat kısayolu çözümlendi: '{Path.GetFileName(_originalLnk)}' ve ana kurulum klasörü birlikte yok edilecek.";
            txtLnkNote.Visibility = Visibility.Visible;
        }

        // 2. Güvenlik Engeli Kontrolü
        if (Core.Junk.SafetyBlacklist.IsDangerousDirectory(_targetFolder))
        {
            _isDangerous = true;
            btnDestroy.IsEnabled = false;
            txtLockStatus.Text = "⛔ Kritik Sistem Klasörü";
            txtLockStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
            bdLockStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 10, 10));
            
            MessageBox.Show($"GÜVENLİK ENGELİ:\n\n'{_targetFolder}'\n\nBu klasör Windows sistem dosyalarını, kullanıcı profil kökünü veya kritik bir sürücü kökünü içerdiğinden LD Uninstaller tarafından SİLİNEMEZ!", 
                            "Kritik Sistem Koruması Devrede", MessageBoxButton.OK, MessageBoxImage.Stop);
            // Returning here skips the lock scan, so the red critical status stays and the lock
            // grid is never filled.
            return;
        }

        // 3. İlk kilit taramasını background thread'de yap
        await RefreshLocksAsync();
    }

    private async Task RefreshLocksAsync()
    {
        txtLockStatus.Text = "Kilitler taranıyor...";
        // InspectLocks runs on the thread pool so the dialog stays responsive; after the await the
        // UI updates below run on the UI thread again.
        var locks = await Task.Run(() => FileUnlockerService.InspectLocks(_targetFolder));

        // With zero locks the green panel is shown and the grid's ItemsSource is left as it was.
        if (locks.Count > 0)
        {
            dgLocks.ItemsSource = locks;
            dgLocks.Visibility = Visibility.Visible;
            pnlNoLocks.Visibility = Visibility.Collapsed;

            txtLockStatus.Text = $"⚠\uFE0F {locks.Count} Kilitli Süreç / Servis";
            txtLockStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
            bdLockStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 10, 10));
        }
        else
        {
            dgLocks.Visibility = Visibility.Collapsed;
            pnlNoLocks.Visibility = Visibility.Visible;

            txtLockStatus.Text = "✓ Aktif Kilit Yok";
            txtLockStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
            bdLockStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 78, 59));
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) this.DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();

    private async void BtnDestroy_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled for dangerous folders, but this stops the handler if it
        // is invoked anyway.
        if (_isDangerous) return;

        // Onay
        var confirm = MessageBox.Show(
            $"Hedef:\n{_targetFolder}\n\n" +
            $"Bu klasörle ilişkili tüm çalışan süreçler ve servisler anında sonlandırılacak, klasör ve kalıntıları tamamen yok edilecektir.\n\n" +
            $"İşlemi onaylıyor musunuz?",
            "💥 Güçlü Kaldırma Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        // UI kilitleme ve Progress bar başlatma
        btnDestroy.IsEnabled = false;
        // Every input stays disabled for the rest of the run; none is re-enabled because the
        // window closes at the end.
        btnCancel.IsEnabled = false;
        chkRecycle.IsEnabled = false;
        chkCleanJunk.IsEnabled = false;
        pbProgress.Visibility = Visibility.Visible;
        txtLog.Visibility = Visibility.Visible;

        // IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
        // state as unchecked.
        bool sendToRecycle = chkRecycle.IsChecked == true;
        bool cleanJunk = chkCleanJunk.IsChecked == true;

        // Ana İmha İşlemi (Arka Plan Thread)
        var destroyResult = await Task.Run(() => FileUnlockerService.UnlockAndDestroy(_targetFolder, sendToRecycle, msg =>
        {
            // Arka plan thread'inden gelen mesajı UI thread üzerinden yazıyoruz
            Dispatcher.Invoke(() => txtLog.Text = msg);
        }));

        // Kısayol (LNK) ise kısayolu da yok et
        if (!string.IsNullOrEmpty(_originalLnk) && File.Exists(_originalLnk))
        {
            // The shortcut is recycled only after the folder has been handled, and any failure is
            // swallowed so it cannot stop the junk cleanup or the summary.
            try
            {
                AlvaRel.Core.Native.Win32.SendToRecycleBin(_originalLnk);
            }
            catch { }
        }

        // Kayıt defteri ve sistem kalıntılarını temizle
        int leftoverCount = 0;
        if (cleanJunk)
        {
            // This point already runs on the UI thread, so Invoke performs the update at once.
            Dispatcher.Invoke(() => txtLog.Text = "Kayıt Defteri ve sistem kalıntıları temizleniyor...");
            await Task.Run(() =>
            {
                // Builds an entry from the folder alone; for example, C:\Program Files\Foo gives
                // DisplayName 'Foo' with the full path as InstallLocation.
                string folderName = Path.GetFileName(_targetFolder);
                var entry = new Core.Models.ApplicationUninstallerEntry
                {
                    DisplayName = folderName,
                    InstallLocation = _targetFolder
                };

                var manager = new Core.Junk.JunkManager();
                // Only Good or stronger matches are cleaned automatically, because the user never
                // sees or picks these items here.
                var junkResults = manager.ScanJunk(entry)
                                         .Where(j => j.Confidence >= Core.Models.ConfidenceLevel.Good)
                                         .ToList();

                // leftoverCount is written inside the task and read only after the await, so the
                // summary sees the final value; it stays 0 when junk cleaning is off.
                leftoverCount = Core.Junk.JunkManager.CleanJunk(junkResults, Core.Junk.JunkManager.BackupDirectory);
            });
        }

        pbProgress.Visibility = Visibility.Collapsed;

        string summaryMsg = $"İşlem Başarıyla Tamamlandı!\n\n" +
                            $"• Sonlandırılan Süreç: {destroyResult.KilledProcessesCount}\n" +
                            $"• Durdurulan/Silinen Servis: {destroyResult.StoppedServicesCount}\n" +
                            $"• Temizlenen Kalıntı Kayıt/Dosya: {leftoverCount}\n";

        // The reboot note is appended only when some files could not be removed now and were
        // scheduled for deletion at restart.
        if (destroyResult.ScheduledForReboot)
        {
            summaryMsg += "\nNOT: Bazı kilitli çekirdek dosyalar ilk sistem yeniden başlatmasında (MoveFileEx) silinmek üzere zamanlandı.";
        }

        MessageBox.Show(summaryMsg, "💥 Güçlü Kaldırma Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);
        // The window closes right after the summary, whatever the counts were.
        this.Close();
    }
}
