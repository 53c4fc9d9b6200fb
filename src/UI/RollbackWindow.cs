/*
 * A dialog lists the published versions from the update service once it opens and rolls back to
 * the version the user picks. The apply button is enabled only while a version asset is selected.
 * It is disabled during a rollback, whose download progress is shown in the status line. A failure
 * shows its message and enables the button again so the user can retry. Cancel closes the dialog
 * with a false result.
 */
using Velopack;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ClockifyTimer.UI;

/// <summary>Lists the published versions and rolls back to the picked one.</summary>
public sealed class RollbackWindow : StandaloneDialog
{
    private readonly UpdateService _updates;
    private readonly ListBox _list = new() { Height = 300 };
    private readonly Button _apply = new() { Content = "Roll back & restart", IsEnabled = false };
    private readonly TextBlock _status = new() { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };

    public RollbackWindow(UpdateService updates)
    {
        _updates = updates;
        Title = "Roll back to a version";
        CanResize = false;
        Width = 380;
        SizeToContent = SizeToContent.Height;

        _list.ItemTemplate = new FuncDataTemplate<VelopackAsset>((a, _) =>
            new TextBlock { Text = "v" + a.Version, Margin = new Thickness(4, 2) }, supportsRecycling: true);
        // Clearing the selection or selecting anything other than a version asset disables the
        // apply button.
        _list.SelectionChanged += (_, _) => _apply.IsEnabled = _list.SelectedItem is VelopackAsset;
        _apply.Click += async (_, _) => await ApplyAsync();
        var cancel = new Button { Content = "Cancel", Width = 90, IsCancel = true };
        cancel.Click += (_, _) => CloseWith(false);

        var root = new StackPanel { Margin = new Thickness(14), Spacing = 8 };
        root.Children.Add(_status);
        root.Children.Add(_list);
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, _apply },
        });
        Content = root;

        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _status.Text = "Loading available versions…";
        var versions = await _updates.GetAvailableVersionsAsync();
        _list.ItemsSource = versions;
        // An empty result gets its own explanation instead of the current version line.
        _status.Text = versions.Count == 0
            ? "No published versions found (need an installed build with internet)."
            : "Current: v" + _updates.CurrentVersion + ". Pick a version to roll back to.";
    }

    private async Task ApplyAsync()
    {
        // This guard covers a click that arrives after the selection was cleared.
        if (_list.SelectedItem is not VelopackAsset asset)
        {
            return;
        }

        // Disabled first so that a second click cannot start another rollback while this one runs.
        _apply.IsEnabled = false;
        _status.Text = $"Rolling back to v{asset.Version}…";
        try
        {
            // Progress updates are posted to the UI dispatcher so the status text is only changed
            // on the UI thread, whatever thread reports the percentage.
            await _updates.RollbackToAsync(asset, p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _status.Text = $"Downloading v{asset.Version}… {p}%"));
        }
        catch (Exception ex)
        {
            // Only the failure path enables the button again; on success the dialog is left as it
            // is.
            _status.Text = "Rollback failed: " + ex.Message;
            _apply.IsEnabled = true;
        }
    }
}
