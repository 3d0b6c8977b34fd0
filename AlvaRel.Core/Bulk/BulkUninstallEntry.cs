using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Bulk;

/// <summary>
/// Represents an application entry in the multi-select bulk uninstaller queue.
/// Implements INotifyPropertyChanged for real-time UI status badge updates.
/// </summary>
public class BulkUninstallEntry : INotifyPropertyChanged
{
    private BulkStatus _status;
    /// <summary>
    /// Initial message is the Turkish word for "queued".
    /// </summary>
    private string _statusMessage = "Kuyrukta";

    /// <summary>
    /// Gets the underlying application uninstaller entry.
    /// </summary>
    public ApplicationUninstallerEntry Entry { get; }

    /// <summary>
    /// Gets or sets whether silent/unattended parameters should be preferred for this entry.
    /// </summary>
    public bool PreferQuiet { get; set; } = true;

    /// <summary>
    /// Gets or sets the current bulk status of this application in the uninstall queue.
    /// </summary>
    public BulkStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
                // StatusBadgeColor is computed from Status, so it needs its own change
                // notification whenever Status changes.
                OnPropertyChanged(nameof(StatusBadgeColor));
            }
        }
    }

    /// <summary>
    /// Gets or sets a human-readable status message describing the current execution state.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // Notification fires only on an actual change, avoiding redundant UI updates.
            if (_statusMessage != value)
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the application is considered effectively uninstalled.
    /// </summary>
    public bool IsEffectivelyUninstalled { get; set; }

    /// <summary>
    /// Gets the exit code returned by the underlying uninstaller process.
    /// </summary>
    public int ExitCode { get; set; } = -1;

    /// <summary>
    /// Gets the calculated UI visual color indicator mapped to the current <see cref="Status"/>.
    /// </summary>
    public string StatusBadgeColor => Status switch
    {
        BulkStatus.Succeeded => "#10B981", // Green (Success)
        BulkStatus.Failed => "#EF4444",    // Red (Failed)
        BulkStatus.Running => "#3B82F6",   // Blue (Running)
        BulkStatus.Cancelled => "#F59E0B", // Amber (Cancelled)
        _ => "#6B7280",                    // Gray (other states)
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="BulkUninstallEntry"/> class wrapping an application entry.
    /// </summary>
    /// <param name="entry">The targeted application uninstaller entry.</param>
    /// <param name="preferQuiet">Whether to attempt silent switches first.</param>
    public BulkUninstallEntry(ApplicationUninstallerEntry entry, bool preferQuiet = true)
    {
        Entry = entry;
        PreferQuiet = preferQuiet;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
