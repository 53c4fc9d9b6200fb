using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ClockifyTimer.UI;

// Base class for the app's own dialog windows: normal standalone windows that
// open centered and complete a task with the user's result once closed.
// Show() only, no modal chain: these dialogs are not owned by the main window.
public abstract class StandaloneDialog : Window
{
    private bool _result;
    /// <summary>
    /// Completed once, from Closed. TrySetResult ignores any later attempt.
    /// </summary>
    private readonly TaskCompletionSource<bool> _closed = new();

    protected StandaloneDialog()
    {
        Icon = Icons.App;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Closed += (_, _) =>
        {
            _closed.TrySetResult(_result);
        };
    }

    /// Shows the dialog; the returned task completes with true if the user
    /// saved, false if they cancelled or closed the window.
    public Task<bool> ShowDialogAsync()
    {
        Show();
        Activate();
        return _closed.Task;
    }

    protected void CloseWith(bool result)
    {
        // Must be set before Close, because the Closed handler reads it. Closing from the title
        // bar leaves it false.
        _result = result;
        Close();
    }
}
