/*
 * Builds a fixed-width message dialog in code and returns the button that closed it. The
 * constructor presets _result, so closing the window without a button yields Ok, No or Cancel.
 * Each button click overwrites _result and closes the window. Show awaits the dialog, either
 * centred on its owner or standalone and topmost, and then reads _result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ClockifyTimer.UI;

public enum MessageButtons { Ok, YesNo, YesNoCancel }

public enum MessageResult { Ok, Yes, No, Cancel }

/// <summary>A plain message with buttons; modal to its owner, or standalone when there is none.</summary>
public sealed class MessageBoxWindow : StandaloneDialog
{
    private MessageResult _result;

    private MessageBoxWindow(string title, string text, MessageButtons buttons)
    {
        Title = title;
        CanResize = false;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        // Closing the window is the most cautious answer the buttons offer.
        _result = buttons switch
        {
            MessageButtons.Ok => MessageResult.Ok,
            MessageButtons.YesNo => MessageResult.No,
            _ => MessageResult.Cancel,
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The order of this array is the order of the buttons on screen, left to right.
        var results = buttons switch
        {
            MessageButtons.Ok => new[] { MessageResult.Ok },
            MessageButtons.YesNo => [MessageResult.Yes, MessageResult.No],
            _ => [MessageResult.Yes, MessageResult.No, MessageResult.Cancel],
        };
        foreach (var result in results)
        {
            var button = new Button
            {
                Content = result.ToString(),
                MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = result is MessageResult.Ok or MessageResult.Yes,
                IsCancel = result == results[^1] && result != MessageResult.Yes,
            };
            button.Click += (_, _) =>
            {
                _result = result;
                // CloseWith always passes true; the caller learns which button was chosen from
                // _result, not from that flag.
                CloseWith(true);
            };
            row.Children.Add(button);
        }

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, row },
        };
    }

    public static async Task<MessageResult> Show(Window? owner, string title, string text, MessageButtons buttons)
    {
        var box = new MessageBoxWindow(title, text, buttons);
        if (owner is null)
        {
            box.Topmost = true; // the tray app has no main window to come up in front of
            await box.ShowDialogAsync();
        }
        else
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            await box.ShowDialog(owner);
        }
        // The dialog has closed by this point, but its instance is still held here, so the chosen
        // result can be read.
        return box._result;
    }
}
