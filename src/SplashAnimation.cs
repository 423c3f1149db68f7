/*
 * Draws a looping line-art scene in which three gantry cranes pass a container from quay to ship,
 * from ship to rail wagon, and from wagon to truck, which then drives off. While the element is
 * loaded and visible, a handler on CompositionTarget.Rendering advances Time modulo LoopSeconds
 * and requests a redraw. OnRender turns Time into a Scene of positions through Compute, then draws
 * in a 480×180 view space that is scaled to fit and panned to follow the container. When
 * SystemTheme reports animations off, a single frame at StaticFrameTime is drawn instead. SetColor
 * rebuilds the frozen pens, and FadeOutAsync and ResetOpacity drive the element's Opacity.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Commerce.Desktop;

/// <summary>Splash-Animation: ein Container wird per Kran vom Kai aufs Schiff, weiter auf
/// den Zug und zuletzt auf einen Lkw gesetzt, der davonfährt.</summary>
internal sealed class SplashAnimation : FrameworkElement
{
    /// <summary>
    /// Equals End, so the truck phase is neither cut off nor held on its last frame.
    /// </summary>
    public const double LoopSeconds = End;
    /// <summary>
    /// This time falls in the sailing phase (1.15 to 1.95), halfway through it: Progress gives
    /// Ease(0.5) = 0.5, so the ship is at x 368 and the container at x 438.
    /// </summary>
    public const double StaticFrameTime = 1.55;

    /// <summary>
    /// Logical drawing space; OnRender scales it uniformly to the element's size, with y growing
    /// downward.
    /// </summary>
    private const double ViewW = 480;
    private const double ViewH = 180;
    private const double Ground = 150;

    /// <summary>
    /// Phase boundaries in seconds, in ascending order, which Compute's if-chain depends on; each
    /// crane has a lift, a traverse and a lowering, and each lowering ends when the next carrier
    /// starts to move.
    /// </summary>
    private const double Lift1 = 0.2;
    private const double Move1 = 0.5;
    private const double Lower1 = 0.9;
    private const double Sail = 1.15;
    private const double Lift2 = 1.95;
    private const double Move2 = 2.2;
    private const double Lower2 = 2.5;
    private const double Rail = 2.72;
    private const double Lift3 = 3.35;
    private const double Move3 = 3.55;
    private const double Lower3 = 3.8;
    private const double Drive = 4;
    private const double End = 4.6;

    /// <summary>
    /// Y values for the container's bottom edge: hanging at the boom, or resting on each carrier;
    /// HookRest is the idle hook height.
    /// </summary>
    private const double CraneTop = 64;
    private const double HookRest = 70;
    private const double ShipDeck = 152;
    private const double WagonDeck = 140;
    private const double TruckDeck = 136;

    /// <summary>
    /// _started is the loop's UTC origin; _running keeps OnFrame from being attached twice to the
    /// static Rendering event.
    /// </summary>
    private DateTime _started;
    private bool _running;
    /// <summary>
    /// Placeholder pens; the constructor's SetColor call replaces them.
    /// </summary>
    private Pen _main = new(Brushes.Black, 2);
    private Pen _thin = new(Brushes.Black, 1.25);

    public SplashAnimation()
    {
        // 528×198 is 1.1 times the view size, so OnRender's scale is 1.1 at this size.
        Width = 528;
        Height = 198;
        SnapsToDevicePixels = false;
        IsHitTestVisible = false;
        SetColor(Color.FromRgb(34, 48, 63));
        // Start and Stop follow loading and visibility, so the frame handler runs only while the
        // element can be seen.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Start();
            }
            else
            {
                Stop();
            }
        };
    }

    /// <summary>
    /// Animation position in seconds, kept in 0 to LoopSeconds by OnFrame; setting it does not
    /// redraw by itself.
    /// </summary>
    public double Time { get; set; } = StaticFrameTime;

    /// <summary>Zeichenfarbe der Animation.</summary>
    public void SetColor(Color stroke)
    {
        // Freezing the brushes and pens makes them immutable for rendering; the thin pen reuses
        // the color at 0.55 opacity for secondary details.
        var b = new SolidColorBrush(stroke);
        b.Freeze();
        _main = new Pen(b, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        _main.Freeze();
        var t = new SolidColorBrush(stroke) { Opacity = 0.55 };
        t.Freeze();
        _thin = new Pen(t, 1.25) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        _thin.Freeze();
        InvalidateVisual();
    }

    private void Start()
    {
        // With animations off, Time is pinned and one frame is drawn without subscribing, so
        // _running stays false and a later Stop does nothing.
        if (_running || !IsVisible)
        {
            return;
        }

        if (!SystemTheme.AnimationsEnabled)
        {
            Time = StaticFrameTime;
            InvalidateVisual();
            return;
        }

        _running = true;
        _started = DateTime.UtcNow;
        CompositionTarget.Rendering += OnFrame;
    }

    private void Stop()
    {
        if (!_running)
        {
            return;
        }

        _running = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Wall-clock seconds modulo the loop length; for example, 5.0 s after start gives 0.4,
        // partway through the first lift.
        Time = (DateTime.UtcNow - _started).TotalSeconds % LoopSeconds;
        InvalidateVisual();
    }

    public Task FadeOutAsync()
    {
        // No fade in these cases, so the returned task is already complete.
        if (!SystemTheme.AnimationsEnabled || !IsVisible)
        {
            Stop();
            return Task.CompletedTask;
        }

        // The task completes only after the 160 ms fade's Completed event has stopped the frame
        // loop; the animation then holds Opacity at 0 until ResetOpacity.
        var done = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        fade.Completed += (_, _) =>
        {
            Stop();
            done.TrySetResult();
        };
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }

    public void ResetOpacity()
    {
        // An active animation overrides local values, so its clock must be removed before Opacity
        // = 1 takes effect.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
    }

    /// <summary>
    /// Cubic ease-in-out on 0..1: Ease(0.25) = 4·0.25³ = 0.0625, Ease(0.5) = 0.5, Ease(1) = 1.
    /// </summary>
    private static double Ease(double u) => u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2;

    /// <summary>
    /// Eased fraction of the window [a, b], held at 0 before a and at 1 after b; it needs b &gt; a.
    /// </summary>
    private static double Progress(double t, double a, double b) => t <= a ? 0 : t >= b ? 1 : Ease((t - a) / (b - a));

    private static double Lerp(double a, double b, double u) => a + (b - a) * u;

    /// <summary>
    /// Container and trolley values are x centers, ship, wagon and truck values are left edges,
    /// hooks are y values of the spreader bar, and Alpha is the overall opacity.
    /// </summary>
    private readonly record struct Scene(
        double ContainerX,
        double ContainerBottom,
        double ShipX,
        double WagonX,
        double TruckX,
        double Trolley1,
        double Trolley2,
        double Trolley3,
        double Hook1,
        double Hook2,
        double Hook3,
        double Alpha);

    /// <summary>
    /// Depends only on t. Each phase moves the container either vertically at a fixed x or
    /// horizontally at a fixed height, so positions join up at every boundary.
    /// </summary>
    private static Scene Compute(double t)
    {
        double containerX, containerBottom;
        if (t < Move1)
        {
            containerX = 96;
            containerBottom = Lerp(Ground, CraneTop, Progress(t, Lift1, Move1));
        }
        else if (t < Lower1)
        {
            containerX = Lerp(96, 286, Progress(t, Move1, Lower1));
            containerBottom = CraneTop;
        }
        else if (t < Sail)
        {
            containerX = 286;
            containerBottom = Lerp(CraneTop, ShipDeck, Progress(t, Lower1, Sail));
        }
        else if (t < Lift2)
        {
            // The window and the 304 shift match shipX, so the container stays at the ship's x +
            // 70 while sailing.
            containerX = Lerp(286, 590, Progress(t, Sail, Lift2));
            containerBottom = ShipDeck;
        }
        else if (t < Move2)
        {
            containerX = 590;
            containerBottom = Lerp(ShipDeck, CraneTop, Progress(t, Lift2, Move2));
        }
        else if (t < Lower2)
        {
            containerX = Lerp(590, 740, Progress(t, Move2, Lower2));
            containerBottom = CraneTop;
        }
        else if (t < Rail)
        {
            containerX = 740;
            containerBottom = Lerp(CraneTop, WagonDeck, Progress(t, Lower2, Rail));
        }
        else if (t < Lift3)
        {
            // The 230 shift matches wagonX over the same window, keeping the container 30 right of
            // the wagon's left edge.
            containerX = Lerp(740, 970, Progress(t, Rail, Lift3));
            containerBottom = WagonDeck;
        }
        else if (t < Move3)
        {
            containerX = 970;
            containerBottom = Lerp(WagonDeck, CraneTop, Progress(t, Lift3, Move3));
        }
        else if (t < Lower3)
        {
            containerX = Lerp(970, 1098, Progress(t, Move3, Lower3));
            containerBottom = CraneTop;
        }
        else if (t < Drive)
        {
            containerX = 1098;
            containerBottom = Lerp(CraneTop, TruckDeck, Progress(t, Lower3, Drive));
        }
        else
        {
            // Quadratic rather than eased, so the truck pulls away from a standstill; the clamp
            // holds x at 1468 for any t past End.
            double u = Math.Clamp((t - Drive) / (End - Drive), 0, 1);
            containerX = Lerp(1098, 1468, u * u);
            containerBottom = TruckDeck;
        }

        double shipX = Lerp(216, 520, Progress(t, Sail, Lift2));
        double wagonX = Lerp(710, 940, Progress(t, Rail, Lift3));
        // 1098 − 28 = 1070, so the truck does not jump when driving starts, and the container
        // stays centered on its 56-wide bed.
        double truckX = t >= Drive ? containerX - 28 : 1070;

        // Captures t and containerBottom. Inside a crane's window, the spreader sits on the
        // container's top, 18 above its bottom. Before the window, it drops from HookRest over the
        // preceding 0.25 s; after it, it rises from the carrier's container top back to HookRest.
        // For crane 2 at t = 1.825, the hook is at 70 + (134 − 70)·0.5 = 102. Any lowerEnd other
        // than Sail or Rail is treated as the truck deck.
        double HookHeight(double liftStart, double lowerEnd)
        {
            double belt = containerBottom - 18;
            if (t >= liftStart && t <= lowerEnd)
            {
                return belt;
            }

            return t < liftStart
                ? Lerp(HookRest, belt, Progress(t, liftStart - 0.25, liftStart))
                : Lerp(lowerEnd == Sail ? ShipDeck - 18 : (lowerEnd == Rail ? WagonDeck - 18 : TruckDeck - 18), HookRest, Progress(t, lowerEnd, lowerEnd + 0.25));
        }

        // Fades in over the first 0.15 s and out over the last 0.2 s; at t = 4.5 alpha is (4.6 −
        // 4.5)/0.2 = 0.5.
        double alpha = Math.Min(Math.Clamp(t / 0.15, 0, 1), Math.Clamp((LoopSeconds - t) / 0.2, 0, 1));
        // Each trolley waits at its pickup x, follows the container during its traverse, then
        // stays at its drop x.
        return new Scene(containerX, containerBottom, shipX, wagonX, truckX, t < Move1 ? 96 : t < Lower1 ? containerX : 286, t < Move2 ? 590 : t < Lower2 ? containerX : 740, t < Move3 ? 970 : t < Lower3 ? containerX : 1098, HookHeight(Lift1, Sail), HookHeight(Lift2, Rail), HookHeight(Lift3, Drive), alpha);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Falls back to the declared size before layout has produced an actual size.
        double width = ActualWidth > 0 ? ActualWidth : Width;
        double height = ActualHeight > 0 ? ActualHeight : Height;
        double scale = Math.Min(width / ViewW, height / ViewH);
        Scene s = Compute(Time);
        // Keeps the container at view x 240, the view's center, with the pan limited to −180..858.
        // At the end, 1468 − 240 = 1228 clamps to 858, so the truck leaves the view on the right.
        double cam = Math.Clamp(s.ContainerX - 240, -180, 858);
        // Five pushes here are matched by the five Pops below; the camera translation comes last
        // so it works in scaled view units.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        dc.PushTransform(new TranslateTransform((width - ViewW * scale) / 2, (height - ViewH * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.PushOpacity(s.Alpha);
        dc.PushTransform(new TranslateTransform(-cam, 0));

        // The container is drawn last so it lies on top of the cranes and carriers.
        DrawWorld(dc, cam);
        DrawCrane(dc, 140, 180, 50, 300, apex: true, s.Trolley1, s.Hook1);
        DrawCrane(dc, 660, 700, 560, 760, apex: true, s.Trolley2, s.Hook2);
        DrawCrane(dc, 915, 1165, 905, 1175, apex: false, s.Trolley3, s.Hook3);

        DrawShip(dc, s.ShipX);
        DrawTrain(dc, s.WagonX);
        DrawTruck(dc, s.TruckX);
        DrawContainer(dc, s.ContainerX, s.ContainerBottom);

        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    private void Line(DrawingContext dc, double x1, double y1, double x2, double y2, bool thin = false)
        => dc.DrawLine(thin ? _thin : _main, new Point(x1, y1), new Point(x2, y2));

    /// <summary>
    /// Quay line up to x 210, a water gap to 650 drawn as two staggered rows of wave bumps, rail
    /// ties from 690 to 1060, and a dashed road from 1066.
    /// </summary>
    private void DrawWorld(DrawingContext dc, double cam)
    {
        Line(dc, -300, Ground, 210, Ground);
        Line(dc, 210, Ground, 210, 172);
        Line(dc, 650, Ground, 650, 172);
        Line(dc, 650, Ground, 1600, Ground);

        var surface = new StreamGeometry();
        using (StreamGeometryContext wake = surface.Open())
        {
            foreach (double level in new[] { 160.0, 168 })
            {
                double from = level == 160 ? 214 : 226;
                wake.BeginFigure(new Point(from, level), false, false);
                for (double x = from; x < 640; x += 16)
                {
                    // The end x is capped at 646 so the last bump stays inside the basin edge at
                    // 650.
                    wake.BezierTo(new Point(x + 4, level - 2.5), new Point(x + 8, level - 2.5), new Point(Math.Min(x + 8, 646), level), true, true);
                }
            }
        }

        surface.Freeze();
        dc.DrawGeometry(null, _thin, surface);

        for (double x = 690; x <= 1060; x += 14)
        {
            Line(dc, x, 151.5, x, 154.5, true);
        }

        for (double x = 1066; x <= 1600; x += 22)
        {
            Line(dc, x, 157, x + 11, 157, true);
        }

        foreach (double post in new[] { 30.0, 196, 664 })
        {
            Line(dc, post, Ground, post, 146);
        }
    }

    /// <summary>
    /// Legs run from Ground up to the boom at y 40, with a crossbeam at 104; apex adds a peak at y
    /// 22 with stays to both boom ends. The spreader is 42 wide, just wider than the 40-wide
    /// container.
    /// </summary>
    private void DrawCrane(DrawingContext dc, double leg1, double leg2, double boomFrom, double boomTo, bool apex, double trolley, double hook)
    {
        Line(dc, leg1, Ground, leg1, 40);
        Line(dc, leg2, Ground, leg2, 40);
        Line(dc, leg1, 104, leg2, 104, true);
        Line(dc, boomFrom, 40, boomTo, 40);

        if (apex)
        {
            double legMid = (leg1 + leg2) / 2;
            Line(dc, leg1, 40, legMid, 22);
            Line(dc, legMid, 22, leg2, 40);
            Line(dc, legMid, 22, boomTo, 40, true);
            Line(dc, legMid, 22, boomFrom, 40, true);
        }

        dc.DrawRectangle(null, _main, new Rect(trolley - 6, 37, 12, 6));
        Line(dc, trolley, 43, trolley, hook, true);
        Line(dc, trolley - 21, hook, trolley + 21, hook);
    }

    private void DrawContainer(DrawingContext dc, double centerX, double bottom)
    {
        // 40×18 box centered on centerX, resting on bottom, with four ribs 8 apart.
        var rect = new Rect(centerX - 20, bottom - 18, 40, 18);
        dc.DrawRectangle(null, _main, rect);
        for (int i = 1; i <= 4; i++)
        {
            double x = rect.Left + i * 8;
            Line(dc, x, rect.Top + 4, x, rect.Bottom - 4, true);
        }
    }

    private void DrawShip(DrawingContext dc, double sx)
    {
        var ship = new StreamGeometry();
        using (StreamGeometryContext h = ship.Open())
        {
            // Closed hull trapezoid whose deck is at ShipDeck; the container rides at sx + 70
            // within its 120 width.
            h.BeginFigure(new Point(sx, ShipDeck), false, true);
            h.LineTo(new Point(sx + 120, ShipDeck), true, true);
            h.LineTo(new Point(sx + 110, 170), true, true);
            h.LineTo(new Point(sx + 8, 170), true, true);
        }

        ship.Freeze();
        dc.DrawGeometry(null, _main, ship);
        dc.DrawRectangle(null, _main, new Rect(sx + 6, 132, 18, 20));
        Line(dc, sx + 9, 138, sx + 21, 138, true);
        Line(dc, sx + 15, 132, sx + 15, 124);
    }

    private void DrawTrain(DrawingContext dc, double wx)
    {
        // Flat wagon at WagonDeck with two wheels; the locomotive body follows from wx + 66,
        // behind a coupling line.
        Line(dc, wx, WagonDeck, wx + 60, WagonDeck);
        Line(dc, wx + 2, 144, wx + 58, 144, true);
        dc.DrawEllipse(null, _main, new Point(wx + 12, 146), 4, 4);
        dc.DrawEllipse(null, _main, new Point(wx + 48, 146), 4, 4);
        Line(dc, wx + 60, 142, wx + 66, 142, true);

        var body = new StreamGeometry();
        using (StreamGeometryContext b = body.Open())
        {
            b.BeginFigure(new Point(wx + 66, 143), false, true);
            b.LineTo(new Point(wx + 66, 126), true, true);
            b.LineTo(new Point(wx + 70, 122), true, true);
            b.LineTo(new Point(wx + 112, 122), true, true);
            b.LineTo(new Point(wx + 116, 126), true, true);
            b.LineTo(new Point(wx + 116, 143), true, true);
        }

        body.Freeze();
        dc.DrawGeometry(null, _main, body);
        dc.DrawRectangle(null, _thin, new Rect(wx + 70, 127, 7, 6));
        dc.DrawRectangle(null, _thin, new Rect(wx + 105, 127, 7, 6));
        Line(dc, wx + 82, 136, wx + 100, 136, true);
        Line(dc, wx + 86, 122, wx + 92, 114, true);
        Line(dc, wx + 92, 114, wx + 98, 122, true);
        Line(dc, wx + 86, 114, wx + 98, 114);
        foreach (double wheelX in new[] { wx + 76, wx + 86, wx + 96, wx + 106 })
        {
            dc.DrawEllipse(null, _main, new Point(wheelX, 146), 4, 4);
        }
    }

    private void DrawTruck(DrawingContext dc, double tx)
    {
        Line(dc, tx, TruckDeck, tx + 56, TruckDeck);
        Line(dc, tx + 2, 140, tx + 58, 140, true);
        dc.DrawEllipse(null, _main, new Point(tx + 9, 145), 5, 5);
        dc.DrawEllipse(null, _main, new Point(tx + 21, 145), 5, 5);

        var body = new StreamGeometry();
        using (StreamGeometryContext t = body.Open())
        {
            t.BeginFigure(new Point(tx + 60, 141), false, true);
            t.LineTo(new Point(tx + 60, 118), true, true);
            t.LineTo(new Point(tx + 74, 118), true, true);
            t.LineTo(new Point(tx + 82, 128), true, true);
            t.LineTo(new Point(tx + 82, 141), true, true);
        }

        body.Freeze();
        dc.DrawGeometry(null, _main, body);
        Line(dc, tx + 66, 124, tx + 75, 124, true);
        dc.DrawEllipse(null, _main, new Point(tx + 72, 145), 5, 5);
    }
}
