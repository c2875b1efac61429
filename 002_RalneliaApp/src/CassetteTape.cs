/*
 * Draws a fixed 300 by 200 unit cassette from a TapeInfo and scales it to whatever space it is
 * given. Callers can then start short spin animations on the two reel hubs. The constructor adds
 * shapes to one canvas in paint order: shell, grips, label paper, coloured band and text, reel
 * window, bottom ramp and screws. Each later Add draws over the earlier ones. Window builds both
 * reels through Reel, which records each hub's RotateTransform in _hubs, and SpinBy and Spin
 * animate those transforms. The clamped progress value sets how much tape sits on each reel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Ralnelia.App;

public sealed class CassetteTape : Viewbox
{
    /// <summary>
    /// Filled only by the constructor's one Window call, left reel first, so index 0 is the left
    /// hub and index 1 the right hub.
    /// </summary>
    private readonly List<RotateTransform> _hubs = new();

    public CassetteTape(TapeInfo info)
    {
        // Uniform keeps the 3:2 drawing undistorted at any size.
        Stretch = Stretch.Uniform;
        Child = new Canvas
        {
            Width = 300d,
            Height = 200d,
            ClipToBounds = false
        };
        var canvas = (Canvas)Child;
        // Screen readers announce the tape's name and summary as this element's name.
        AutomationProperties.SetName(this, $"磁带：{info.Name}，{info.Summary}");
        // Clamping keeps the reel radii computed in Window between 13 and 29.
        var p = Math.Clamp(info.Progress, 0d, 1d);

        Add(canvas, new Rectangle
        {
            Width = 300d,
            Height = 200d,
            RadiusX = 12d,
            RadiusY = 12d,
            Fill = new LinearGradientBrush(DeckColors.ShellTop, DeckColors.ShellBottom, 90d),
            Stroke = new SolidColorBrush(DeckColors.ShellRim) { Opacity = 0.6 },
            StrokeThickness = 1d,
        }, 0d, 0d);

        // Six thin grip ridges per side, 3 units apart: the left ones sit at x 7, 10 up to 22, and
        // the mirrored right ones run from 290 down to 275.
        for (var index = 0; index < 6; index++)
        {
            Add(canvas, Capsule(1.4d, 62d, DeckColors.ShellGrip), 7d + index * 3d, 66d);
            Add(canvas, Capsule(1.4d, 62d, DeckColors.ShellGrip), 290d - index * 3d, 66d);
        }

        Add(canvas, new Rectangle
        {
            Width = 248d,
            Height = 150d,
            RadiusX = 6d,
            RadiusY = 6d,
            Fill = new LinearGradientBrush(DeckColors.PaperTop, DeckColors.PaperBottom, 90d)
        }, 26d, 12d);

        // The top 26 units of the label paper take the tape's colour. The path's arcs repeat the
        // paper's 6-unit rounded top corners, so the band sits flush at the same origin.
        Add(canvas, new Path
        {
            Data = Geometry.Parse("M0,26 L0,6 A6,6 0 0 1 6,0 L242,0 A6,6 0 0 1 248,6 L248,26 Z"),
            Fill = FolderWindow.Brush(info.ColorHex)
        }, 26d, 12d);
        LabelText(canvas, info);

        // This dark pill frames the reel window, which sits 4 units inside it on every side: 62 =
        // 58 + 4, and 176 by 56 is 184 by 64 less 8.
        Add(canvas, new Rectangle
        {
            Width = 184d,
            Height = 64d,
            RadiusX = 32d,
            RadiusY = 32d,
            Fill = DeckColors.B("0E0E0D")
        }, 58d, 92d);
        Add(canvas, Window(p), 62d, 96d);

        // The path uses absolute canvas coordinates, so it is placed at 0,0.
        Add(canvas, new Path
        {
            Data = Geometry.Parse("M66,200 L82,168 L218,168 L234,200 Z"),
            Fill = new SolidColorBrush(DeckColors.ShellBase)
        }, 0d, 0d);
        Add(canvas, new Rectangle { Width = 136d, Height = 1d, Fill = new SolidColorBrush(DeckColors.ShellRim) { Opacity = 0.35 } }, 82d, 168d);
        Add(canvas, new Ellipse { Width = 8d, Height = 8d, Fill = new SolidColorBrush(DeckColors.ShellHole) }, 100d, 182d);
        Add(canvas, new Ellipse { Width = 8d, Height = 8d, Fill = new SolidColorBrush(DeckColors.ShellHole) }, 192d, 182d);
        Add(canvas, new Rectangle { Width = 9d, Height = 9d, RadiusX = 1d, RadiusY = 1d, Fill = new SolidColorBrush(DeckColors.ShellHole) }, 126d, 179d);
        Add(canvas, new Rectangle { Width = 9d, Height = 9d, RadiusX = 1d, RadiusY = 1d, Fill = new SolidColorBrush(DeckColors.ShellHole) }, 165d, 179d);

        (double X, double Y)[] screws =
        [
            (14d, 14d),
            (286d, 14d),
            (14d, 186d),
            (286d, 186d),
            (150d, 192d)
        ];

        // A screw is 9.2 units wide, so subtracting 4.6 centres each one on its listed point.
        foreach (var (x, y) in screws)
            Add(canvas, Screw(), x - 4.6, y - 4.6);
    }

    /// <summary>
    /// Each hub jumps to an offset angle and eases back to 0 over the given seconds, so it always
    /// comes to rest at its original angle. The left hub starts at -degrees and the right at
    /// +degrees, so they turn opposite ways. BeginAnimation replaces any animation already running
    /// on the angle.
    /// </summary>
    public void SpinBy(double degrees, double seconds)
    {
        for (var index = 0; index < _hubs.Count; index++)
        {
            var direction = index == 0 ? 1 : -1;
            var animation = new DoubleAnimation(-degrees * direction, 0d, TimeSpan.FromSeconds(seconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            _hubs[index].BeginAnimation(RotateTransform.AngleProperty, animation);
        }
    }

    /// <summary>
    /// Works like SpinBy with a fixed 320 degree swing over 0.7 seconds. With direction 1 the left
    /// hub starts at -320 and the right at +320; -1 reverses both. A direction of 0 gives a zero
    /// swing.
    /// </summary>
    public void Spin(int direction)
    {
        for (var index = 0; index < _hubs.Count; index++)
        {
            var hubDirection = index == 0 ? 1 : -1;
            var animation = new DoubleAnimation(-320 * direction * hubDirection, 0d, TimeSpan.FromSeconds(0.7))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            _hubs[index].BeginAnimation(RotateTransform.AngleProperty, animation);
        }
    }

    /// <summary>
    /// A canvas only positions children that carry Left and Top, so every child is placed here
    /// before being added. Nested canvases use the same helper.
    /// </summary>
    private static void Add(Canvas canvas, UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        canvas.Children.Add(element);
    }

    /// <summary>
    /// A corner radius of half the smaller side gives fully rounded ends: a 1.4 by 62 grip gets
    /// radius 0.7.
    /// </summary>
    private static Rectangle Capsule(double w, double h, Color color) => new()
    {
        Width = w,
        Height = h,
        RadiusX = Math.Min(w, h) / 2d,
        RadiusY = Math.Min(w, h) / 2d,
        Fill = new SolidColorBrush(color)
    };

    /// <summary>
    /// Lays out the three label rows at fixed offsets on the paper: the header at y 12, the title
    /// at 42 and the summary with its percentage at 71, all 228 units wide from x 36.
    /// </summary>
    private static void LabelText(Canvas canvas, TapeInfo info)
    {
        var ink = new SolidColorBrush(DeckColors.Ink);
        // Overdue tapes draw the summary and percentage in red.
        var ink2 = info.Overdue
            ? new SolidColorBrush(Color.FromRgb(224, 62, 62))
            : DeckColors.Ink2;
        // A DockPanel docks children in the order they are added. The "A" takes the far right, the
        // optional star docks to its left, and the last child, the kind text, fills the rest and
        // trims with an ellipsis.
        var header = new DockPanel { Width = 228d, Height = 26d, LastChildFill = true };
        var container = new TextBlock
        {
            Text = "A",
            FontFamily = DeckColors.Mono,
            FontSize = 13.2d,
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(container, Dock.Right);
        header.Children.Add(container);
        if (info.Focused)
        {
            var star = new TextBlock
            {
                Text = "★",
                FontSize = 9.9d,
                Foreground = ink,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0d, 0d, 4d, 0d)
            };
            DockPanel.SetDock(star, Dock.Right);
            header.Children.Add(star);
        }

        header.Children.Add(new TextBlock
        {
            Text = info.Kind,
            FontSize = 13.2d,
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Add(canvas, header, 36d, 12d);

        // DownOnly shrinks a long name to fit 228 by 26 but never enlarges a short one.
        var title = new Viewbox
        {
            Width = 228d,
            Height = 26d,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = info.Name,
                FontSize = 20.9d,
                FontWeight = FontWeights.Bold,
                Foreground = ink
            }
        };
        var titleHost = new Grid { Width = 228d };
        titleHost.Children.Add(title);
        title.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Add(canvas, titleHost, 36d, 42d);

        var days = new DockPanel { Width = 228d };
        // Progress 0.045 gives 4.5, which rounds away from zero to 5 and prints as "05". Progress
        // 1 prints "100". Without progress the text is "--".
        var percent = new TextBlock
        {
            Text = info.HasProgress
                ? $"{Math.Round(info.Progress * 100d, MidpointRounding.AwayFromZero):00}%"
                : "--",
            FontFamily = DeckColors.Mono,
            FontSize = 12.1d,
            Foreground = ink2
        };
        DockPanel.SetDock(percent, Dock.Right);
        days.Children.Add(percent);
        days.Children.Add(new TextBlock
        {
            Text = info.Summary,
            FontSize = 12.1d,
            Foreground = ink2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0d, 0d, 4d, 0d)
        });
        Add(canvas, days, 36d, 71d);
    }

    /// <summary>
    /// The two reel radii always sum to 42, so tape moves from left to right as p grows. At p 0 the
    /// left radius is 29 and the right 13; at p 0.5 both are 21; at p 1 they swap.
    /// </summary>
    private UIElement Window(double p)
    {
        var tapeChange = 13d + (1d - p) * 16d;
        var tailChange = 13d + p * 16d;
        // A corner radius of 28, half the height, makes the window a pill. The clip also trims the
        // 60-unit reels to the 56-unit height.
        var canvas = new Canvas
        {
            Width = 176d,
            Height = 56d,
            Background = new LinearGradientBrush(DeckColors.C("2A221D"), DeckColors.C("14100D"), 90d),
            Clip = new RectangleGeometry(new Rect(0d, 0d, 176d, 56d), 28d, 28d)
        };

        // Each end sits at y = 28 + radius, the lowest point of a reel centred at y 28. The line
        // is added before the reels so they paint over it.
        canvas.Children.Add(new Line
        {
            X1 = 48d,
            Y1 = 28d + tapeChange,
            X2 = 128d,
            Y2 = 28d + tailChange,
            Stroke = DeckColors.B("4E3527"),
            StrokeThickness = 2d
        });
        canvas.Children.Add(Reel(tapeChange, 48d, 28d));
        canvas.Children.Add(Reel(tailChange, 128d, 28d));
        canvas.Children.Add(new Rectangle { Width = 176d, Height = 56d, Fill = DeckColors.B("6B5444", 0.14) });
        Add(canvas, new Rectangle
        {
            Width = 36d,
            Height = 5d,
            RadiusX = 1d,
            RadiusY = 1d,
            Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0))
        }, 70d, 2d);
        // Five ticks 7 units apart, from x 74 to 102, alternating 3 and 2 high over the small dark
        // strip at x 70.
        for (var index = 0; index < 5; index++)
        {
            Add(canvas, new Rectangle
            {
                Width = 0.8d,
                Height = index % 2 == 0 ? 3d : 2d,
                Fill = DeckColors.B("E8E4DA", 0.6)
            }, 74d + index * 7d, 3d);
        }
        var gloss = new LinearGradientBrush
        {
            StartPoint = new Point(0d, 0d),
            EndPoint = new Point(1d, 1d)
        };
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(56, 255, 255, 255), 0d));
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(10, 255, 255, 255), 0.5d));
        gloss.GradientStops.Add(new GradientStop(Colors.Transparent, 1d));

        canvas.Children.Add(new Path { Data = Geometry.Parse("M0,0 L88,0 L42,56 L0,56 Z"), Fill = gloss });
        canvas.Children.Add(new Rectangle { Width = 176d, Height = 1.2d, Fill = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)) });

        // The outline is a separate Border layered over the clipped canvas in a Grid.
        return new Grid
        {
            Width = 176d,
            Height = 56d,
            Children =
            {
                canvas,
                new Border
                {
                    Width = 176d,
                    Height = 56d,
                    CornerRadius = new CornerRadius(28d),
                    BorderThickness = new Thickness(1d),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0))
                }
            }
        };
    }

    /// <summary>
    /// Builds a 60-unit square centred on (cx, cy); radius is the outer edge of the wound tape.
    /// Only the inner hub canvas gets a rotation, so the tape, rings and highlight stay still while
    /// the hub spins. The call also appends to _hubs.
    /// </summary>
    private UIElement Reel(double radius, double cx, double cy)
    {
        const double diameter = 60d;
        var center = diameter / 2d;
        var wrap = new Canvas { Width = diameter, Height = diameter };
        Canvas.SetLeft(wrap, cx - center);
        Canvas.SetTop(wrap, cy - center);
        var hubGradient = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.4d, 0.35d),
            Center = new Point(0.4d, 0.35d),
            RadiusX = 0.7d,
            RadiusY = 0.7d
        };
        hubGradient.GradientStops.Add(new GradientStop(DeckColors.C("7A5640"), 0d));
        hubGradient.GradientStops.Add(new GradientStop(DeckColors.C("4E3527"), 0.5d));
        hubGradient.GradientStops.Add(new GradientStop(DeckColors.C("26190F"), 1d));
        Circle(wrap, center, radius, hubGradient);

        // Eight rings at radii 13 up to 28.4 in steps of 2.2, faded by how far they sit inside the
        // tape edge. With radius 21, rings 13, 15.2 and 17.4 are opaque, 19.6 is about 0.64, and
        // the rest are hidden.
        for (var index = 0; index < 8; index++)
        {
            var y = 13d + index * 2.2d;
            var ring = new Ellipse
            {
                Width = y * 2d,
                Height = y * 2d,
                Stroke = DeckColors.B("2A1A12", 0.35)
            };
            ring.StrokeThickness = 0.5d;
            ring.Opacity = Math.Clamp((radius - y) / 2.2d, 0d, 1d);
            Add(wrap, ring, center - y, center - y);
        }
        // The highlight arc runs at 85% of the radius, from 0.55 to 0.72 of a turn measured
        // clockwise from the +x axis. With WPF's y axis pointing down, that is about a 61 degree
        // arc.
        var orbit = radius * 0.85d;
        Point At(double fraction) =>
            new(center + orbit * Math.Cos(fraction * 2d * Math.PI),
                center + orbit * Math.Sin(fraction * 2d * Math.PI));
        var wound = new PathGeometry([new PathFigure(
            At(0.55d),
            [new ArcSegment(At(0.72d), new Size(orbit, orbit), 0d, false, SweepDirection.Clockwise, true)],
            false)]);
        wrap.Children.Add(new Path
        {
            Data = wound,
            Stroke = DeckColors.B("E8C9A8", 0.35),
            StrokeThickness = 2d
        });
        // This grey core lies outside the hub canvas, so it does not rotate. The rotating
        // radius-11 bevel is drawn over it.
        Circle(wrap, center, 12.5d, new LinearGradientBrush(DeckColors.C("687680"), DeckColors.C("31373A"), 90d));

        var hub = new Canvas { Width = diameter, Height = diameter };
        // The rotation is centred at (30, 30), the reel's centre in local coordinates.
        var rotation = new RotateTransform(0d, center, center);
        hub.RenderTransform = rotation;
        _hubs.Add(rotation);

        var bevel = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.38d, 0.32d),
            Center = new Point(0.38d, 0.32d),
            RadiusX = 0.6d,
            RadiusY = 0.6d
        };
        bevel.GradientStops.Add(new GradientStop(Colors.White, 0d));
        bevel.GradientStops.Add(new GradientStop(DeckColors.C("CFCAC0"), 0.5d));
        bevel.GradientStops.Add(new GradientStop(DeckColors.C("8A857C"), 1d));
        Circle(hub, center, 11d, bevel);
        // Three spokes at 30, 150 and 270 degrees, each 9.5 units above the centre before
        // rotation.
        for (var index = 0; index < 3; index++)
        {
            hub.Children.Add(Spoke(center, 2d, 3d, -9.5d, index * 120d + 30d, DeckColors.B("BDB8AC")));
        }

        Circle(hub, center, 6d, DeckColors.B("1A1A19"));
        // Six teeth, one every 60 degrees, overlapping the edge of the radius-6 dark circle.
        for (var index = 0; index < 6; index++)
        {
            hub.Children.Add(Spoke(center, 3.2d, 4d, -7.5d, index * 60d, new LinearGradientBrush(
                Colors.White,
                DeckColors.C("CFCAC0"),
                0d)));
        }

        Circle(hub, center, 2.4d, DeckColors.B("0A0A09"));
        wrap.Children.Add(hub);
        return wrap;
    }

    private static void Circle(Canvas canvas, double c, double r, Brush fill)
    {
        var element = new Ellipse { Width = r * 2d, Height = r * 2d, Fill = fill };
        Add(canvas, element, c - r, c - r);
    }

    /// <summary>
    /// Centres a rectangle horizontally on c and shifts it vertically by offset. The rotation
    /// origin (w/2, h/2 - offset) is the point c,c in the rectangle's own coordinates, so the angle
    /// swings it around the hub centre. For example, w 2, h 3 and offset -9.5 give an origin of (1,
    /// 11).
    /// </summary>
    private static UIElement Spoke(double c, double w, double h, double offset, double angle, Brush fill)
    {
        var element = new Rectangle { Width = w, Height = h, Fill = fill, RadiusX = 0.6d, RadiusY = 0.6d };
        Canvas.SetLeft(element, c - w / 2d);
        Canvas.SetTop(element, c - h / 2d + offset);
        element.RenderTransform = new RotateTransform(angle, w / 2d, h / 2d - offset);
        return element;
    }

    /// <summary>
    /// Builds a bevelled screw head with a cross slot. Both bars are centred at 4.6, since 2 +
    /// 5.2/2 = 4.6, and the slot is turned 35 degrees about that centre.
    /// </summary>
    private static UIElement Screw()
    {
        var root = new Canvas { Width = 9.2d, Height = 9.2d };
        var bevel = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.35d, 0.35d),
            Center = new Point(0.35d, 0.35d),
            RadiusX = 0.65d,
            RadiusY = 0.65d
        };
        bevel.GradientStops.Add(new GradientStop(DeckColors.C("A39D92"), 0d));
        bevel.GradientStops.Add(new GradientStop(DeckColors.C("4D4A46"), 1d));
        root.Children.Add(new Ellipse { Width = 9.2d, Height = 9.2d, Fill = bevel });

        var slot = new Canvas { Width = 9.2d, Height = 9.2d, RenderTransform = new RotateTransform(35d, 4.6d, 4.6d) };
        var dark = DeckColors.B("3A3937");
        Add(slot, new Rectangle { Width = 5.2d, Height = 1.2d, Fill = dark }, 2d, 4d);
        Add(slot, new Rectangle { Width = 1.2d, Height = 5.2d, Fill = dark }, 4d, 2d);
        root.Children.Add(slot);

        return root;
    }
}
