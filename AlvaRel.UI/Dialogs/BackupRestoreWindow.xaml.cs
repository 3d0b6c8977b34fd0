/*
 * Lists registry backup files and protected-folder rules in two grids, and lets the user restore,
 * delete and browse backups and add or remove rules. Both grids are filled when the window loads.
 * Each action that changes a source reloads only its own grid: LoadBackups reads the folder in
 * JunkManager.BackupDirectory, and LoadExclusions reads ExclusionManager.GetAllExclusions.
 * Restoring a backup sends the chosen .reg file to an elevated reg.exe import and reports the
 * outcome from its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;
using Microsoft.Win32;

namespace AlvaRel.UI.Dialogs;

/// <summary>
/// Row model for the backup grid. SizeDisplay is not stored; it is formatted from Size through
/// FileSize.FromBytes every time it is read.
/// </summary>
public class BackupFileItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public DateTime LastWriteTime { get; set; }
    public long Size { get; set; }
    public string SizeDisplay => FileSize.FromBytes(Size).ToString();
}

public partial class BackupRestoreWindow : Window
{
    public BackupRestoreWindow()
    {
        InitializeComponent();
        Loaded += BackupRestoreWindow_Loaded;
    }

    private void BackupRestoreWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadBackups();
        LoadExclusions();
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
        Close();
    }

    /// <summary>
    /// Rebuilds the list from disk on every call. A missing folder yields an empty grid, because
    /// calling GetFiles on a missing directory would throw instead.
    /// </summary>
    private void LoadBackups()
    {
        var backupDir = JunkManager.BackupDirectory;
        if (!Directory.Exists(backupDir))
        {
            dgBackups.ItemsSource = new List<BackupFileItem>();
            return;
        }

        var dir = new DirectoryInfo(backupDir);
        // The two patterns are concatenated before sorting, so order is newest first across both
        // kinds; a .txt written today comes before a .reg from yesterday.
        var files = dir.GetFiles("*.reg").Concat(dir.GetFiles("*.txt"))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new BackupFileItem
            {
                Name = f.Name,
                FullPath = f.FullName,
                LastWriteTime = f.LastWriteTime,
                Size = f.Length
            })
            .ToList();

        dgBackups.ItemsSource = files;
    }

    private void LoadExclusions()
    {
        var exclusions = ExclusionManager.GetAllExclusions();
        dgExclusions.ItemsSource = exclusions;
    }

    private void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        if (dgBackups.SelectedItem is not BackupFileItem selected)
        {
            MessageBox.Show("Lütfen geri yüklemek istediğiniz bir .reg yedek dosyası seçin.", "Yedek Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // .txt backups appear in the list but cannot reach the import step; only names ending in
        // .reg (in any letter case) pass.
        if (!selected.Name.EndsWith(".reg", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Yalnızca .reg biçimindeki kayıt defteri yedekleri doğrudan geri yüklenebilir.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"'{selected.Name}' yedeğini Windows Kayıt Defteri'ne geri aktarmak istiyor musunuz?\n\nDosya: {selected.FullPath}",
            "Geri Yükleme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // UseShellExecute must be true for the "runas" verb to raise the elevation prompt. If
            // the user declines that prompt, Process.Start throws, and the catch below reports it.
            var psi = new ProcessStartInfo
            {
                FileName = "reg.exe",
                Arguments = $"import \"{selected.FullPath}\"",
                UseShellExecute = true,
                Verb = "runas"
            };
            // Process.Start may return null, so every later use goes through p?; a null process
            // falls into the failure branch with an empty exit code.
            using var p = Process.Start(psi);
            // The wait lasts until reg.exe ends, so a large import is not reported as failed while it
            // still runs.
            p?.WaitForExit();
            // Only exit code 0 counts as success; any other code is shown in the error message.
            if (p != null && p.ExitCode == 0)
            {
                MessageBox.Show("Kayıt defteri yedeği başarıyla geri yüklendi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Geri yükleme işlemi tamamlanamadı (Çıkış kodu: {p?.ExitCode}).", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Geri yükleme sırasında hata oluştu: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string backupDir = JunkManager.BackupDirectory;
        if (!Directory.Exists(backupDir))
        {
            // Creates the folder so Explorer always opens an existing path, even before any backup
            // has been written.
            Directory.CreateDirectory(backupDir);
        }
        Process.Start("explorer.exe", backupDir);
    }

    private void BtnDeleteBackup_Click(object sender, RoutedEventArgs e)
    {
        if (dgBackups.SelectedItem is not BackupFileItem selected)
        {
            MessageBox.Show("Lütfen silmek istediğiniz bir yedek dosyası seçin.", "Yedek Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show($"'{selected.Name}' dosyasını silmek istediğinize emin misiniz?", "Yedek Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // A file that has already vanished is skipped without an error, and the reload still
            // drops its stale row.
            if (File.Exists(selected.FullPath))
            {
                File.Delete(selected.FullPath);
            }
            LoadBackups();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Dosya silinemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnRemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        if (dgExclusions.SelectedItem is not ExclusionItem selected)
        {
            MessageBox.Show("Lütfen koruma listesinden kaldırmak istediğiniz bir kural seçin.", "Kural Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The rule is removed by the Path of the selected row, and the grid is then reread so it
        // matches the stored list.
        ExclusionManager.RemoveExclusion(selected.Path);
        LoadExclusions();
    }

    private void BtnAddExclusion_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Korumaya almak istediğiniz klasörü seçin:"
        };

        // ShowDialog returns true only when the user confirms; the blank check keeps an empty
        // folder name from becoming a rule.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            ExclusionManager.AddExclusion(dialog.FolderName, "Kullanıcı Manuel Koruması", false);
            LoadExclusions();
        }
    }
}
