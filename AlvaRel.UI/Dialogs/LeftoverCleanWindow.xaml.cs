/*
 * Lists the leftover files and registry keys found for an application and lets the user tick,
 * exclude or clean them. The constructor preselects only VeryGood matches and shows either the
 * grid or an empty-state panel. The select-all box, the item checkboxes and the exclusions all go
 * through UpdateCount, which keeps the counter and the clean button in step with what
 * BtnClean_Click will delete. Excluding an item adds its path to ExclusionManager and removes it
 * from the shared list. Cleaning calls each item's Delete with the backup directory on a
 * background task and advances a progress bar. It then reports successes and up to five failures,
 * and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;

namespace AlvaRel.UI.Dialogs;

public partial class LeftoverCleanWindow : Window
{
    /// <summary>
    /// One list feeds the grid, the counter and the clean handler; it is bound to the grid
    /// directly, so changes to it show only after a refresh or rebind.
    /// </summary>
    private readonly List<IJunkResult> _junkItems;

    public LeftoverCleanWindow(ApplicationUninstallerEntry app, List<IJunkResult> junkItems)
    {
        // The handlers below return early while their controls are still null, which covers events
        // raised during InitializeComponent.
        _junkItems = junkItems ?? new List<IJunkResult>();
        InitializeComponent();

        txtTitle.Text = $"'{app.DisplayName}' Artık ve Kalıntı Dosyaları";

        if (_junkItems.Count > 0)
        {
            dgJunk.Visibility = Visibility.Visible;
            pnlNoJunk.Visibility = Visibility.Collapsed;
            btnClean.Visibility = Visibility.Visible;
            chkSelectAll.Visibility = Visibility.Visible;

            // Yalnızca kesin eşleşen artıkları otomatik seç
            foreach (var junk in _junkItems)
            {
                // Selected is overwritten for every item: VeryGood items start ticked, while Good
                // and Bad items start unticked.
                junk.Selected = junk.Confidence == ConfidenceLevel.VeryGood;
            }

            dgJunk.ItemsSource = _junkItems;
            // Select-all starts ticked only when every item is VeryGood.
            chkSelectAll.IsChecked = _junkItems.All(x => x.Selected);
            UpdateCount();
        }
        else
        {
            dgJunk.Visibility = Visibility.Collapsed;
            pnlNoJunk.Visibility = Visibility.Visible;
            btnClean.Visibility = Visibility.Collapsed;
            chkSelectAll.Visibility = Visibility.Collapsed;
            // The exclude button is hidden only in the empty case; with items present it keeps its
            // XAML visibility.
            btnExclude.Visibility = Visibility.Collapsed;
            txtCount.Text = "0 kalıntı bulundu (Sistem tertemiz)";
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) this.DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();

    private void ChkSelectAll_Changed(object sender, RoutedEventArgs e)
    {
        if (_junkItems == null || dgJunk == null || txtCount == null) return;

        bool check = chkSelectAll?.IsChecked == true;
        foreach (var item in _junkItems)
        {
            // Select-all never touches Bad items, so their ticks stay as they were.
            if (item.Confidence > ConfidenceLevel.Bad)
                item.Selected = check;
        }

        // Selected was changed in code, so the rows are re-read to show the new checkbox states.
        dgJunk.Items.Refresh();
        UpdateCount();
    }

    private void JunkItemCheckBox_Click(object sender, RoutedEventArgs e)
    {
        UpdateCount();
    }

    private void UpdateCount()
    {
        if (_junkItems == null || txtCount == null || btnClean == null) return;

        // Ticked Low items are not counted, since BtnClean_Click never cleans them; so the button
        // stays disabled when only those are ticked.
        int selected = _junkItems.Count(x => x.Selected && x.Confidence > ConfidenceLevel.Bad);
        // For example, 3 VeryGood items and 1 Bad item ticked in a list of 6 shows '3 / 6' and
        // enables the button.
        txtCount.Text = $"{selected} / {_junkItems.Count} öğe seçildi";
        btnClean.IsEnabled = selected > 0;
    }

    private void MenuCopyPath_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the grid's selected row; paths that are empty or whitespace are not copied.
        if (dgJunk.SelectedItem is IJunkResult item && !string.IsNullOrWhiteSpace(item.Path))
        {
            Clipboard.SetText(item.Path);
        }
    }

    private void MenuExclude_Click(object sender, RoutedEventArgs e)
    {
        if (dgJunk.SelectedItem is IJunkResult item)
        {
            ExcludeItem(item);
        }
    }

    private void BtnExclude_Click(object sender, RoutedEventArgs e)
    {
        if (dgJunk.SelectedItem is IJunkResult item)
        {
            ExcludeItem(item);
        }
        else
        {
            MessageBox.Show("Lütfen korumaya almak istediğiniz bir kalıntı öğesini seçin.", "Öğe Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ExcludeItem(IJunkResult item)
    {
        // Koruma Listesine (Exclusion List) ekle
        ExclusionManager.AddExclusion(item.Path, "Kullanıcı Koruması: " + item.EntryName);

        // Listeden temizleme ekranını güncelle
        _junkItems.Remove(item);

        // Setting ItemsSource to null first forces a rebind, because after Remove the list object
        // itself is unchanged.
        dgJunk.ItemsSource = null;
        dgJunk.ItemsSource = _junkItems;
        UpdateCount();

        MessageBox.Show($"Hedef koruma listesine (Exclusion List) eklendi:\n{item.Path}\n\nBu yol sonraki tüm taramalarda otomatik olarak korunacaktır.", "Korumaya Alındı", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void BtnClean_Click(object sender, RoutedEventArgs e)
    {
        // Low-confidence items are the blacklisted ones, so like CleanJunk this skips them whatever
        // their checkbox state; UpdateCount leaves them out of the count too.
        var toDelete = _junkItems.Where(x => x.Selected && x.Confidence > ConfidenceLevel.Bad).ToList();
        // With nothing cleanable ticked, the handler returns before any prompt.
        if (toDelete.Count == 0) return;

        var result = MessageBox.Show(
            $"{toDelete.Count} adet kalıntı öğe Geri Dönüşüm Kutusu'na gönderilecek ve kayıt defteri anahtarları silinmeden önce .reg dosyası olarak yedeklenecektir.\n\n" +
            $"Devam edilsin mi?",
            "Kalıntı Temizleme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        // UI Ayarlamaları
        btnClean.IsEnabled = false;
        // Close and exclude stay off while cleaning; only Close is turned back on afterwards, and
        // the window then closes itself anyway.
        btnClose.IsEnabled = false;
        btnExclude.IsEnabled = false;
        pbCleanProgress.Visibility = Visibility.Visible;
        // Maximum equals the item count, and every processed item, whether it succeeded or failed,
        // moves the bar by one.
        pbCleanProgress.Maximum = toDelete.Count;
        pbCleanProgress.Value = 0;

        string backupDir = JunkManager.BackupDirectory;
        int successCount = 0;
        var failedItems = new List<string>();

        await System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var junk in toDelete)
            {
                try
                {
                    // A false return and a thrown exception both count as failures; a thrown
                    // message is appended to the path as 'path (message)'.
                    bool success = junk.Delete(backupDir);
                    if (success)
                        successCount++;
                    else
                        failedItems.Add(junk.Path);
                }
                catch (Exception ex)
                {
                    failedItems.Add($"{junk.Path} ({ex.Message})");
                }

                // Invoke blocks the worker until the UI has updated, so the counter text shows the
                // bar value after this item's increment.
                Dispatcher.Invoke(() =>
                {
                    pbCleanProgress.Value++;
                    txtCount.Text = $"{pbCleanProgress.Value} / {toDelete.Count} temizleniyor...";
                });
            }
        });

        pbCleanProgress.Visibility = Visibility.Collapsed;
        btnClose.IsEnabled = true;

        if (failedItems.Count == 0)
        {
            MessageBox.Show($"{successCount} adet kalıntı dosya ve kayıt defteri anahtarı başarıyla temizlendi!\nKayıt defteri yedekleri:\n{backupDir}", "Temizlik Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            // At most five failures are listed; with 8 failures the text shows five entries plus a
            // line saying 3 more were left out.
            string summary = string.Join("\n", failedItems.Take(5));
            if (failedItems.Count > 5) summary += $"\n... ve {failedItems.Count - 5} diğer öğe";

            MessageBox.Show($"{successCount} adet öğe başarıyla temizlendi.\n" +
                            $"{failedItems.Count} öğe silinemedi (dosya kilitli veya erişim engellendi):\n\n" +
                            $"{summary}\n\n" +
                            $"Kayıt defteri yedekleri:\n{backupDir}", "Kalıntı Temizleme Raporu", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The window closes after either report, so the list is not refreshed with what remains.
        this.Close();
    }
}
