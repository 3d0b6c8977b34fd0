using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace AlvaRel.UI.Dialogs;

/// <summary>
/// Shows the text of App.Log's file, read-only.
/// </summary>
public partial class LogViewerWindow : Window
{
    public LogViewerWindow()
    {
        InitializeComponent();
        txtLogPath.Text = App.LogFilePath;
        try
        {
            // Shared read, because the app keeps appending to the file while the window is open.
            using var stream = new FileStream(App.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            txtLog.Text = reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            txtLog.Text = "Henüz günlük kaydı yok.";
        }
        catch (Exception ex)
        {
            txtLog.Text = "Günlük okunamadı: " + ex.Message;
        }
        txtLog.ScrollToEnd();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) this.DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();
}
