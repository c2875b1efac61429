/*
 * Shows themed modal dialogs in place of the stock WPF message box. Show splits the text into a
 * heading and a body and picks an owner window. It builds buttons whose clicks store a result and
 * close the window, and returns that result after ShowDialog returns. If the window closes without
 * a button click, a preset result for that button set is returned. Choose builds the same kind of
 * dialog from arbitrary labels and returns the index that was clicked.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Ralnelia.App;

/// Themed replacement for System.Windows.MessageBox, with the same call shape
/// and result values at the call sites.
internal static class MessageBox
{
    public static MessageBoxResult Show(string text, string caption,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => Show(null, text, caption, button, icon);

    public static MessageBoxResult Show(Window? owner, string text, string caption = "Ralnelia",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // These are declared before the local function Add so it can capture them; all three are
        // assigned before any button can be clicked.
        MessageBoxResult result;
        Window win;
        StackPanel buttons;

        void Add(string label, MessageBoxResult value, bool isDefault, bool isCancel)
        {
            var b = new Button { Content = label, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault, IsCancel = isCancel };
            // On warnings the default button is painted red with white text.
            if (isDefault && icon == MessageBoxImage.Warning)
            {
                b.Background = Theme.Red; b.Foreground = Brushes.White;
            }
            b.Click += (_, _) => { result = value; win.Close(); };
            buttons.Children.Add(b);
        }

        // The owner falls back to the active window, then the main window. An owner that is not
        // loaded yet is dropped, which centres the dialog on screen and shows it in the taskbar.
        owner ??= System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                  ?? System.Windows.Application.Current?.MainWindow;
        if (owner != null && !owner.IsLoaded) owner = null;

        // A blank line splits heading from body: "Delete?\n\nCannot undo" gives heading "Delete?"
        // and body "Cannot undo". Text of 40 characters or fewer with no newline becomes the
        // heading alone. Any other text goes in the body, with the caption as the heading.
        var split = text.IndexOf("\n\n", System.StringComparison.Ordinal);
        string optionsHeading, optionsBody;
        if (split >= 0) { optionsHeading = text[..split]; optionsBody = text[(split + 2)..]; }
        else if (text.Length <= 40 && !text.Contains('\n')) { optionsHeading = text; optionsBody = ""; }
        else { optionsHeading = caption; optionsBody = text; }

        // This preset is what a close without a button click returns: No for YesNo, OK for OK, and
        // Cancel for OKCancel and YesNoCancel.
        result = button switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,
            _ => MessageBoxResult.Cancel
        };

        win = new Window
        {
            Title = caption,
            Width = 400, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner == null, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, Background = Theme.Bg1,
        };

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        var top = new DockPanel();
        // Glyph returns null for None and any icon it does not map, and then no icon column is
        // added.
        if (Glyph(icon) is (var glyph, var tone))
        {
            var icn = new TextBlock
            {
                Text = glyph, FontFamily = Ui.IconFont, FontSize = 26, Foreground = tone,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 14, 0),
            };
            DockPanel.SetDock(icn, Dock.Left);
            top.Children.Add(icn);
        }
        var readable = new StackPanel();
        readable.Children.Add(new TextBlock
        {
            Text = optionsHeading, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text
        });
        if (optionsBody.Length > 0)
            readable.Children.Add(new TextBlock
            {
                Text = optionsBody, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Theme.Text2, Margin = new Thickness(0, 6, 0, 0), LineHeight = 18
            });
        top.Children.Add(readable);
        root.Children.Add(top);

        buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        // Buttons appear left to right in the order they are added, so the default choice sits on
        // the right. With OK alone, one button is both default and cancel, so Enter and Escape
        // both return OK.
        switch (button)
        {
            case MessageBoxButton.OKCancel:
                Add("取消", MessageBoxResult.Cancel, false, true);
                Add("确定", MessageBoxResult.OK, true, false);
                break;
            case MessageBoxButton.YesNo:
                Add("否", MessageBoxResult.No, false, true);
                Add("是", MessageBoxResult.Yes, true, false);
                break;
            case MessageBoxButton.YesNoCancel:
                Add("取消", MessageBoxResult.Cancel, false, true);
                Add("否", MessageBoxResult.No, false, false);
                Add("是", MessageBoxResult.Yes, true, false);
                break;
            default:
                Add("好", MessageBoxResult.OK, true, true);
                break;
        }
        root.Children.Add(buttons);
        win.Content = root;
        // Ctrl+C copies the caption and the full, unsplit text; a failed clipboard write is
        // ignored.
        win.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.C &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
                try { System.Windows.Clipboard.SetText(caption + "\n" + text); }
                catch (System.Runtime.InteropServices.ExternalException) { /* clipboard busy */ }
        };
        // ShowDialog blocks until the window closes, and result then holds either the clicked
        // button's value or the preset.
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Warning and Error use the red brush, while Question and Information use the accent brush.
    /// </summary>
    private static (string Glyph, Brush Tone)? Glyph(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Warning     => ("\uE7BA", Theme.Red),
        MessageBoxImage.Error       => ("\uEA39", Theme.Red),
        MessageBoxImage.Question    => ("\uE9CE", Theme.Accent),
        MessageBoxImage.Information => ("\uE946", Theme.Accent),
        _ => null,
    };

    // Caption-plus-choice with fully custom options, for prompts that aren't a
    // stock yes/no.
    // Returns the index of the chosen option in argument order, or -1 on close.
    // The last option is the Escape/close choice and the first is the default.
    public static int Choose(Window? owner, string heading, string body, params string[] choices)
    {
        // As in Show, an owner that is not loaded yet is cleared and the prompt centres on the screen.
        owner ??= System.Windows.Application.Current?.MainWindow;
        if (owner != null && !owner.IsLoaded) owner = null;
        // This stays -1 only when the window closes without any button click; Escape clicks the
        // last option.
        int picked = -1;
        var win = new Window
        {
            Title = "Ralnelia", Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, Background = Theme.Bg1,
        };
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        if (body.Length > 0)
            root.Children.Add(new TextBlock
            {
                Text = body, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Theme.Text2, Margin = new Thickness(0, 6, 0, 0)
            });
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        // The loop runs backwards, so the first option ends up rightmost. For example, ("Save",
        // "Discard", "Cancel") is laid out as Cancel, Discard, Save; Enter returns 0 and Escape
        // returns 2. A single choice is both the default and the cancel button.
        for (int i = choices.Length - 1; i >= 0; i--)
        {
            // A per-iteration copy is needed because the for loop shares one i across iterations.
            // Without it, every handler would see the final value of -1.
            int index = i;
            var b = new Button { Content = choices[i], MinWidth = 80, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == 0, IsCancel = i == choices.Length - 1 };
            b.Click += (_, _) => { picked = index; win.Close(); };
            buttons.Children.Add(b);
        }
        root.Children.Add(buttons);
        win.Content = root;
        win.ShowDialog();
        return picked;
    }
}
