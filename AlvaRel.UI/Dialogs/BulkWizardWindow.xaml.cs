/*
 * Runs an uninstall of the apps passed to the constructor through a BulkUninstallTask and shows
 * each item's progress. When loaded, the window adapts its text to one app or many and shows a
 * preview queue. Start locks the options, builds the task from them, and sends the task's events
 * to the controls on the UI thread. After a completed run, UninstalledApps holds the entries that
 * were effectively removed and DialogResult is true. While a run is active, _isRunning makes
 * closing or cancelling ask first and then cancel the shared token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AlvaRel.Core.Bulk;
using AlvaRel.Core.Models;

namespace AlvaRel.UI.Dialogs;

public partial class BulkWizardWindow : Window
{
    /// <summary>
    /// One list serves the preview, the task input and the success count.
    /// </summary>
    private readonly List<ApplicationUninstallerEntry> _targetApps;
    private BulkUninstallTask _bulkTask = null!;
    /// <summary>
    /// Created only when Start is clicked; before that it is null, so cancel calls use ?.
    /// </summary>
    private CancellationTokenSource _cts = null!;
    private bool _isRunning;

    /// <summary>
    /// Stays empty unless a run completes; callers read it after a true DialogResult.
    /// </summary>
    public List<ApplicationUninstallerEntry> UninstalledApps { get; private set; } = new();

    public BulkWizardWindow(List<ApplicationUninstallerEntry> apps)
    {
        InitializeComponent();
        _targetApps = apps;

        Loaded += BulkWizardWindow_Loaded;
        Closing += BulkWizardWindow_Closing;
    }

    /// <summary>
    /// While running, No sets e.Cancel and keeps the window open; Yes cancels the token and lets
    /// the close go ahead.
    /// </summary>
    private void BulkWizardWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_isRunning)
        {
            var result = MessageBox.Show("Kaldırma işlemleri arka planda devam ediyor. İptal edip çıkmak istediğinize emin misiniz?", "İptal Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _cts?.Cancel();
            }
            else
            {
                e.Cancel = true;
            }
        }
    }

    private void BulkWizardWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // With a single app the concurrency panel is hidden, since there is nothing to run side by
        // side.
        if (_targetApps.Count == 1)
        {
            txtTitle.Text = $"Kaldırma - {_targetApps[0].DisplayName}";
            txtSubHeader.Text = $"'{_targetApps[0].DisplayName}' kaldırılacak ve işlem bitiminde sistem kalıntıları otomatik olarak ekrana getirilecektir.";
            pnlConcurrent.Visibility = Visibility.Collapsed;
            btnStart.Content = "🗑️ Şimdi Kaldır";
        }
        else
        {
            txtTitle.Text = $"Toplu Kaldırma - {_targetApps.Count} Yazılım";
            txtSubHeader.Text = $"{_targetApps.Count} adet yazılım akıllı çakışma matrisiyle sırayla kaldırılacak ve işlem bitiminde tüm kalıntılar ekrana getirilecektir.";
            pnlConcurrent.Visibility = Visibility.Visible;
            btnStart.Content = $"🚀 Kaldırmayı Başlat ({_targetApps.Count} Yazılım)";
        }

        // Preview rows only; on Start the grid is rebound to the task's own items.
        var entries = _targetApps.Select(a => new BulkUninstallEntry(a, true)).ToList();
        dgQueue.ItemsSource = entries;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CancelOrClose();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        CancelOrClose();
    }

    /// <summary>
    /// While running, Yes only cancels the token and the window stays open to show the result; a
    /// later click on the relabelled button closes it.
    /// </summary>
    private void CancelOrClose()
    {
        if (_isRunning)
        {
            var result = MessageBox.Show("Kaldırma işlemleri halen devam ediyor. İptal etmek istediğinize emin misiniz?", "İşlemi İptal Et", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _cts?.Cancel();
            }
        }
        else
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog; the
            // empty catch lets Close still run.
            try { DialogResult = false; } catch { }
            Close();
        }
    }

    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        btnStart.IsEnabled = false;
        btnCancel.Content = "İptal Et";
        chkRestorePoint.IsEnabled = false;
        chkPreferQuiet.IsEnabled = false;
        cmbConcurrent.IsEnabled = false;
        _isRunning = true;

        _cts = new CancellationTokenSource();

        // SelectedIndex is zero-based, so index 0 gives 1 concurrent uninstall and index 2 gives
        // 3; with no selection, -1 gives 0.
        int concurrency = cmbConcurrent.SelectedIndex + 1;
        _bulkTask = new BulkUninstallTask(_targetApps, chkPreferQuiet.IsChecked == true)
        {
            CreateRestorePoint = chkRestorePoint.IsChecked == true,
            MaxConcurrentQuiet = concurrency,
            EnableAutomatizer = true
        };

        dgQueue.ItemsSource = _bulkTask.Items;
        pbProgress.Maximum = _targetApps.Count;
        pbProgress.Value = 0;

        // Dispatcher.Invoke lets these handlers touch controls whatever thread raises the events.
        _bulkTask.OnItemStarted += item => Dispatcher.Invoke(() =>
        {
            dgQueue.Items.Refresh();
        });

        _bulkTask.OnItemCompleted += item => Dispatcher.Invoke(() =>
        {
            dgQueue.Items.Refresh();
            // Capped at the app count: with 3 apps, an extra completion event leaves the bar at 3.
            pbProgress.Value = Math.Min(pbProgress.Maximum, pbProgress.Value + 1);
        });

        _bulkTask.OnLog += msg => Dispatcher.Invoke(() => 
            txtStatus.Text = msg);

        try
        {
            await _bulkTask.ExecuteAsync(_cts.Token);
            UninstalledApps = _bulkTask.Items.Where(i => i.IsEffectivelyUninstalled).Select(i => i.Entry).ToList();
            
            txtStatus.Text = $"Kaldırma tamamlandı! ({UninstalledApps.Count}/{_targetApps.Count} başarılı)";
            
            // A short pause keeps the final tally visible before the window closes.
            await Task.Delay(400);
            _isRunning = false;
            try { DialogResult = true; } catch { }
            Close();
        }
        catch (OperationCanceledException)
        {
            txtStatus.Text = "Kullanıcı tarafından iptal edildi.";
        }
        catch (Exception ex)
        {
            txtStatus.Text = $"Hata: {ex.Message}";
        }
        finally
        {
            // Cancellation and errors leave the window open, so the options stay locked but Start
            // is enabled again and the cancel button becomes a plain close.
            _isRunning = false;
            btnCancel.Content = "Kapat";
            btnStart.IsEnabled = true;
        }
    }
}
