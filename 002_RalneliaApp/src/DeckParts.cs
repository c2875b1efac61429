/*
 * Builds the WPF pieces of a tape-deck look in code: a key button whose raised face sinks when
 * pressed, an LCD-style counter, indicator lamps, a decorative grill, a tape bay with layered
 * overlays, and the chassis body. Every color comes from DeckColors. Each factory returns a new
 * element tree that callers nest, for example a tape inside Bay and the assembled deck inside
 * Body. Flash is the only part with delayed state: it uses a DispatcherTimer, so it runs on the UI
 * thread that owns the lamp.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Ralnelia.App;

/// <summary>The pushbutton: a chassis-colored key with a bottom edge plus a "dent" front.</summary>
public sealed class DeckKeyButton : Button
{
    /// <summary>
    /// The template stacks two Borders in one Grid cell. A full-height KeyFront border shows as the
    /// key's front edge, and the "Top" face, shorter by dip, slides down when pressed. Example:
    /// height 40 gives dip = max(5.6, 3) = 5.6, a 34.4-tall face and a pressed offset of 4.6.
    /// </summary>
    public DeckKeyButton(string symbol, double width, double height, string label)
    {
        Width = width;
        Height = height;
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;
        // Content is never set and the symbol lives only in the template, so this name is what
        // assistive tools read for the key.
        AutomationProperties.SetName(this, label);
        // The floor of 3 keeps a visible front edge on very small keys, where 14% of the height
        // would be too thin.
        double dip = Math.Max(height * 0.14, 3);
        var template = new ControlTemplate(typeof(Button));

        var bed = new FrameworkElementFactory(typeof(Grid));

        var bottom = new FrameworkElementFactory(typeof(Border));
        bottom.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        bottom.SetValue(Border.BackgroundProperty, new SolidColorBrush(DeckColors.KeyFront));
        bed.AppendChild(bottom);

        // The name "Top" is what the pressed trigger's setters use as their TargetName.
        var top = new FrameworkElementFactory(typeof(Border), "Top");
        top.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        top.SetValue(Border.BackgroundProperty, new SolidColorBrush(DeckColors.KeyTop));
        // Alpha 204 is 80% opacity, and the 1-pixel top-only thickness draws the highlight along
        // the face's upper edge.
        top.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(204, DeckColors.KeyHighlight.R, DeckColors.KeyHighlight.G, DeckColors.KeyHighlight.B)));
        top.SetValue(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0));
        top.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
        top.SetValue(HeightProperty, height - dip);
        // Gives the unpressed face a zero offset; the pressed setter swaps in its own shifted
        // transform.
        top.SetValue(RenderTransformProperty, new TranslateTransform());
        var mark = new FrameworkElementFactory(typeof(TextBlock));
        mark.SetValue(TextBlock.TextProperty, symbol);
        // The symbol scales at 28% of key height, with a minimum of 7 so it stays readable on tiny
        // keys.
        mark.SetValue(TextBlock.FontSizeProperty, Math.Max(height * 0.28, 7));
        mark.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromArgb(204, DeckColors.KeyFront.R, DeckColors.KeyFront.G, DeckColors.KeyFront.B)));
        mark.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        top.AppendChild(mark);
        bed.AppendChild(top);
        template.VisualTree = bed;

        var press = new Trigger { Property = IsPressedProperty, Value = true };
        // Shifting by dip - 1 rather than dip leaves 1 DIP of the front showing below the sunk
        // face.
        press.Setters.Add(new Setter(RenderTransformProperty, new TranslateTransform(0, dip - 1), "Top"));
        press.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(DeckColors.KeyPressed), "Top"));
        template.Triggers.Add(press);

        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        // This setter has no TargetName, so it dims the whole templated button rather than only
        // the face.
        disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
        template.Triggers.Add(disabled);

        Template = template;
    }
}

/// <summary>Small reusable deck elements.</summary>
internal static class DeckParts
{
    /// <summary>LCD counter readout (dim "888" shadow + lit percentage glow).</summary>
    public static UIElement Counter(double progress, string tooltip)
    {
        // The digits dock right and the spaced label, added last, fills the remaining width on the
        // left.
        var stack = new DockPanel();
        Grid digits = new Grid { };
        DockPanel.SetDock(digits, Dock.Right);
        // The unlit "888" sits in the same Grid cell beneath the lit digits, so unused segments
        // show as a dim ghost.
        digits.Children.Add(new TextBlock { Text = "888", FontFamily = DeckColors.Mono, FontSize = 24, Foreground = new SolidColorBrush(DeckColors.LedUnlit) });
        // Progress is a fraction, rounded half away from zero and padded to three digits: 0.456
        // becomes 45.6, then 46, then "046"; 1.0 becomes "100".
        var lit = new TextBlock { Text = ((int)Math.Round(progress * 100, MidpointRounding.AwayFromZero)).ToString("000"), FontFamily = DeckColors.Mono, FontSize = 24, Foreground = new SolidColorBrush(DeckColors.LedOn) };
        lit.Effect = new DropShadowEffect { Color = DeckColors.LedOn, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.55 };
        digits.Children.Add(lit);
        stack.Children.Add(digits);
        stack.Children.Add(new TextBlock { Text = "C O U N T E R", FontFamily = DeckColors.Mono, FontSize = 9, Foreground = new SolidColorBrush(DeckColors.CounterLabel), VerticalAlignment = VerticalAlignment.Center });
        var panel = new Border { Child = stack, Background = new SolidColorBrush(DeckColors.Counter), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 4, 12, 4), ToolTip = tooltip };
        // Uses the same rounding as the lit digits, so the spoken percentage matches the display.
        AutomationProperties.SetName(panel, "进度 " + (int)Math.Round(progress * 100, MidpointRounding.AwayFromZero) + "%");
        return panel;
    }

    /// <summary>Round indicator lamp, unlit until <see cref="Flash"/>.</summary>
    public static Ellipse Lamp(double size = 8)
    {
        return new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(DeckColors.LedOff), VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Lights the lamp briefly, then relaxes back to unlit.</summary>
    public static void Flash(Ellipse lamp)
    {
        // Lighting sets both a LedOn fill and a zero-depth glow; the timer below undoes both.
        lamp.Fill = new SolidColorBrush(DeckColors.LedOn);
        lamp.Effect = new DropShadowEffect { Color = DeckColors.LedOn, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 };
        // Each call creates its own timer. If Flash is called again within 0.45 s, the first timer
        // to fire turns the lamp off.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.45) };
        // Stopping inside the first tick makes the timer one-shot.
        timer.Tick += (_, _) => { timer.Stop(); lamp.Fill = new SolidColorBrush(DeckColors.LedOff); lamp.Effect = null; };
        timer.Start();
    }

    /// <summary>25-hole mesh grill (decorative).</summary>
    public static UIElement Grill()
    {
        // 25 dots fill a 5x5 grid of about 8.8-DIP cells. Each dot has a fixed 4-DIP size, so it
        // sits centered in its cell.
        var grid = new UniformGrid { Rows = 5, Columns = 5, Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < 25; i++)
            grid.Children.Add(new Ellipse { Width = 4, Height = 4, Fill = new SolidColorBrush(DeckColors.Grill) });
        AutomationProperties.SetName(grid, "");
        return grid;
    }

    /// <summary>
    /// The tape bay: a deck-colored well holding the tape, clipped to a rounded rectangle,
    /// with a diagonal sheen, dark top/bottom fades, a sheen streak and a top bevel line.
    /// </summary>
    public static Border Bay(UIElement tape, double width)
    {
        // The overlay layer ignores hit tests, so clicks and hovers pass through to the tape
        // underneath.
        var stageLayer = new Grid { IsHitTestVisible = false };

        // Diagonal fabric sheen + top/bottom edge shading across the whole bay.
        var sheenRect = new Rectangle
        {
            Fill = new LinearGradientBrush(
                Color.FromArgb(41, DeckColors.GlassTop.R, DeckColors.GlassTop.G, DeckColors.GlassTop.B),
                Color.FromArgb(56, DeckColors.GlassBottom.R, DeckColors.GlassBottom.G, DeckColors.GlassBottom.B), 45),
        };
        stageLayer.Children.Add(sheenRect);
        // A vertical gradient that darkens only the top 8% and bottom 8% of the bay, slightly
        // stronger at the top (alpha 89 versus 77).
        var edgeShade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        edgeShade.GradientStops.Add(new GradientStop(Color.FromArgb(89, 0, 0, 0), 0));
        edgeShade.GradientStops.Add(new GradientStop(Colors.Transparent, 0.08));
        edgeShade.GradientStops.Add(new GradientStop(Colors.Transparent, 0.92));
        edgeShade.GradientStops.Add(new GradientStop(Color.FromArgb(77, 0, 0, 0), 1));
        stageLayer.Children.Add(new Rectangle { Fill = edgeShade });
        // Sheen streak — redrawn to the bay's current size.
        var sheen = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb(26, 255, 255, 255), 0.5));
        sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        var streak = new Canvas { ClipToBounds = true };
        // The streak is a closed parallelogram rebuilt from the canvas's actual size on every
        // resize. Example: w=200, h=100 gives points (8,0), (50,0), (8,100), (-34,100).
        // ClipToBounds trims the part that falls left of zero.
        streak.SizeChanged += (_, _) =>
        {
            double w = streak.ActualWidth, h = streak.ActualHeight;
            streak.Children.Clear();
            streak.Children.Add(new Path
            {
                Fill = sheen,
                Data = new PathGeometry(new[]
                {
                    new PathFigure(new Point(w * 0.04, 0), new[]
                    {
                        new PolyLineSegment(new[] { new Point(w * 0.25, 0), new Point(w * 0.04, h), new Point(-w * 0.17, h) }, false),
                    }, true),
                }),
            });
        };
        stageLayer.Children.Add(streak);
        var bevel = new Rectangle { Height = 1.5, VerticalAlignment = VerticalAlignment.Top, Fill = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)) };
        stageLayer.Children.Add(bevel);

        var stack = new Grid();
        // The tape and the overlay share one Grid cell, and the overlay is added second so it
        // draws on top.
        stack.Children.Add(new Border { Background = new SolidColorBrush(DeckColors.Well), Padding = new Thickness(14, 10, 14, 10), Child = tape });
        stack.Children.Add(stageLayer);
        var window = new Border { Child = stack, CornerRadius = new CornerRadius(8), ClipToBounds = true, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)) };

        // Clip to the rounded bay window.
        window.Loaded += (_, _) => window.Clip = new RectangleGeometry(new Rect(0, 0, window.ActualWidth, window.ActualHeight), 8, 8);
        // ClipToBounds alone clips to a square rectangle. This clip matches the 8-pixel corner
        // radius and is rebuilt on load and on each resize so it follows the current size.
        window.SizeChanged += (_, _) => window.Clip = new RectangleGeometry(new Rect(0, 0, window.ActualWidth, window.ActualHeight), 8, 8);

        // The outer border fixes the bay's width, and its 8-DIP padding leaves a WellRim-colored
        // ring around the clipped window.
        return new Border { Child = window, Padding = new Thickness(8), CornerRadius = new CornerRadius(11), Background = new SolidColorBrush(DeckColors.WellRim), Width = width };
    }

    /// <summary>Dark tape-deck body (chassis gradient + rim).</summary>
    public static Border Body(UIElement content) => new Border
    {
        Child = content,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(18),
        BorderThickness = new Thickness(1),
        Background = new LinearGradientBrush(DeckColors.BodyTop, DeckColors.BodyBottom, 90),
        BorderBrush = new SolidColorBrush(Color.FromArgb(179, DeckColors.Rim.R, DeckColors.Rim.G, DeckColors.Rim.B)),
    };
}
