/*
 * Turns a sheet the size of a window into a carp outline through a timed fold, and swims the carp
 * between the frame centre and a home point. Build nests five groups (container, scaler, wiggler,
 * mirror, popper), adds every shape to the innermost one, and records fold tracks over
 * 0..FoldTotal in _keys. PlayOut plays those tracks forward and then adds the swim, shrink, fade,
 * wiggle and ripples. PlayIn adds the swim first and then plays the tracks reversed. Every track
 * goes into _anims, and Apply(t) drives them all from one time value before redrawing the shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace FenlaTor.Shell;

/// <summary>
/// Origami fold for the day launch: the window sheet folds in half, into a wave, and
/// closes into the carp logo, which then swims to her home point (PlayOut). PlayIn
/// swims her back to the centre and runs the fold backwards. One canvas, one clock.
/// </summary>
internal sealed class OrigamiStage
{
    /// <summary>
    /// Fill of the sheet's front face. PaperBack below is the colour shown on faces that have been
    /// folded over.
    /// </summary>
    private static readonly Color PaperFront = AppConfig.Canvas;
    private static readonly Color PaperBack =
        Color.FromArgb(255, 0x58, 0x40, 0x38);
    /// <summary>
    /// A fully transparent fill, so colour tracks can fade a face out by lerping towards it.
    /// </summary>
    private static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);
    private static readonly Color Coral = AppConfig.Accent;

    /// <summary>
    /// Apply runs these in the order they were added, so if two tracks set the same property, the
    /// later one wins at any shared time.
    /// </summary>
    private readonly List<IAnim> _anims = new();
    /// <summary>
    /// Fold tracks are kept apart from _anims so PlayIn can reverse them before playing.
    /// </summary>
    private readonly List<FoldKey> _keys = new();
    private readonly List<OrigamiShape> _shapes = new();

    private readonly Canvas _root;
    private readonly Size _size;
    /// <summary>
    /// Set by Build. HomePoint and both Play methods read it, so Build has to run before them.
    /// </summary>
    private Point _centre;

    private Image? _look;
    private Image? _flapLook;
    private RectangleGeometry? _lookClip;
    private ScaleTransform? _flapScale;

    /// <summary>
    /// Each level of nesting owns one independent CompositeTransform. Outer levels compose over
    /// inner ones.
    /// </summary>
    private sealed class Group
    {
        public readonly Canvas View = new();
        public readonly CompositeTransform T = new();
        public Group() => View.RenderTransform = T;
    }
    /// <summary>
    /// The container follows the swim path and turns with it, and the scaler shrinks. The wiggler
    /// swings, the mirror flips horizontally, and the popper holds the shapes and gives the final
    /// pop. The flip therefore happens in the carp's own frame, inside the wiggle and the swim
    /// rotation.
    /// </summary>
    private readonly Group _container = new(), _scaler = new(), _wiggler = new(), _mirror = new(), _popper = new();

    /// <summary>The screen size bounds the default off-screen home point.</summary>
    public OrigamiStage(Canvas root, Size screenSize)
    {
        // Build appends to _root and the shared lists without clearing them.
        _root = root;
        _size = screenSize;
    }

    /// <summary>
    /// Length of the fold timeline. AddKey pads every fold track so it spans 0 to this value.
    /// </summary>
    public const double FoldTotal = 0.84;

    private void Build(Rect frame, ImageSource? look)
    {
        // Shapes are built around the origin, and the container is translated onto this point.
        _centre = new Point(frame.X + frame.Width / 2, frame.Y + frame.Height / 2);
        double w = frame.Width, h = frame.Height;
        // Maps the logo box width to 132 units.
        double s = 132.0 / CarpLogo.Box.Width;

        Point P(double x, double y) => new(x, y);
        Point Mid(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

        // Moves the logo box centre to the origin, scales by s and negates Y. Logo points then
        // share the y-up convention that BoundsIn converts back from.
        Point ToLogo(Point q) => new(
            (q.X - (CarpLogo.Box.X + CarpLogo.Box.Width / 2)) * s,
            -(q.Y - (CarpLogo.Box.Y + CarpLogo.Box.Height / 2)) * s);
        Point[] To(Point[] p) => p.Select(ToLogo).ToArray();

        // Children draw in the order they are added, so the shadows added first lie beneath the
        // paper.
        OrigamiShape Shape(Point[] points, Color? fill, Color? stroke, double lineWidth, bool closed = true)
        {
            var shape = new OrigamiShape { Lines = new[] { points }, Closed = closed, Fill = fill, Stroke = stroke, LineWidth = lineWidth };
            _popper.View.Children.Add(shape.View);
            _shapes.Add(shape);
            return shape;
        }

        var body = To(CarpLogo.Body);
        var tail = To(CarpLogo.Tail);
        var fin = To(CarpLogo.Fin);
        // window6 and half6 list their points in the same order, so the right half collapses onto
        // the centre line. (w/2,0) moves to (0,0), and the right corners move to (0,±h/2).
        Point[] window6 = { P(-w / 2, 0), P(-w / 2, h / 2), P(w / 2, h / 2), P(w / 2, 0), P(w / 2, -h / 2), P(-w / 2, -h / 2) };
        Point[] half6 = { P(-w / 2, 0), P(-w / 2, h / 2), P(0, h / 2), P(0, 0), P(0, -h / 2), P(-w / 2, -h / 2) };
        Point[] right4 = { P(0, h / 2), P(w / 2, h / 2), P(w / 2, -h / 2), P(0, -h / 2) };
        // right4 squeezed to zero width on the crease. The first flap passes through it halfway
        // across.
        Point[] edge4 = { P(0, h / 2), P(0, h / 2), P(0, -h / 2), P(0, -h / 2) };
        Point[] left4 = { P(0, h / 2), P(-w / 2, h / 2), P(-w / 2, -h / 2), P(0, -h / 2) };
        // A diamond of radius 56 around o. Wave keeps the left half plus the b-c-d point, and
        // tucked pulls c into the centre.
        Point a = P(-56, 0), b = P(0, 56), c = P(56, 0), d = P(0, -56), o = P(0, 0);
        Point[] wave = { a, Mid(a, b), b, c, d, Mid(d, a) };
        Point[] tucked = { a, Mid(a, b), b, o, d, Mid(d, a) };

        _root.Children.Add(_container.View);
        _container.View.Children.Add(_scaler.View);
        _scaler.View.Children.Add(_wiggler.View);
        _wiggler.View.Children.Add(_mirror.View);
        _mirror.View.Children.Add(_popper.View);
        _container.T.TranslateX = _centre.X;
        _container.T.TranslateY = _centre.Y;

        // Four offset black echoes under the paper; they fade out as the fold closes.
        var shadows = new[] { (4.0, 0.5), (12.0, 0.3), (20.0, 0.18), (30.0, 0.1) }
            .Select(r =>
            {
                // A wider stroke makes the echo spread further, and each echo's weight (Item2)
                // also scales its opacity.
                var sh = Shape(window6, Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 0, 0, 0), r.Item1);
                sh.Offset = new Point(0, -6);
                sh.Opacity = 0.4 * r.Item2;
                return (sh, r.Item2);
            }).ToList();
        var paper = Shape(window6, PaperFront, Coral, 1.0);

        if (look is not null)
        {
            // The image covers the whole sheet. Its clip later follows the outline's bounding box.
            _look = new Image { Source = look, Width = w, Height = h, Stretch = Stretch.Fill };
            Canvas.SetLeft(_look, -w / 2);
            Canvas.SetTop(_look, -h / 2);
            _lookClip = new RectangleGeometry { Rect = new Rect(0, 0, w, h) };
            _look.Clip = _lookClip;
            _popper.View.Children.Add(_look);
        }

        var flap1 = Shape(right4, PaperFront, Coral, 1.0);
        flap1.Opacity = 0;
        if (look is not null)
        {
            // Scaling about x = w/2 shrinks the right half of the image towards the crease at the
            // sheet centre.
            _flapScale = new ScaleTransform { CenterX = w / 2 };
            _flapLook = new Image { Source = look, Width = w, Height = h, Stretch = Stretch.Fill, Opacity = 0, RenderTransform = _flapScale };
            // Only the right half of this copy is visible, standing in for the folding flap.
            _flapLook.Clip = new RectangleGeometry { Rect = new Rect(w / 2, 0, w / 2, h) };
            Canvas.SetLeft(_flapLook, -w / 2);
            Canvas.SetTop(_flapLook, -h / 2);
            _popper.View.Children.Add(_flapLook);
        }
        var flap2 = Shape(new[] { b, c, d }, PaperBack, Coral, 1.0);
        flap2.Opacity = 0;
        // Four copies of one body point, so the tail grows out of that point when it morphs into
        // tail.
        var tailStart = Enumerable.Repeat(body[3], 4).ToArray();
        var tailShape = Shape(tailStart, PaperFront, Coral, 1.0);
        double inkW = 2.2 * s;
        var finShape = Shape(fin, null, Coral, inkW, closed: false);
        // StrokeEnd 0 keeps the fin undrawn until its track starts.
        finShape.StrokeEnd = 0;
        var creases = Shape(Array.Empty<Point>(), null, Coral, 1.2 * s, closed: false);
        creases.Lines = CarpLogo.FaintLines.Select(l => To(l)).ToArray();
        creases.StrokeEnd = 0;
        creases.Opacity = 0.55;
        // A filled 24-point circle at the logo eye. It stays hidden until the end of the fold.
        var eye = Shape(Circle(ToLogo(CarpLogo.Eye), CarpLogo.EyeRadius * s), Coral, null, 0, closed: true);
        eye.Opacity = 0;

        // Pads a track with held values so it covers 0..FoldTotal. For example, flap1's opacity
        // times {0.02,0.021,0.2,0.201} become {0,0.02,0.021,0.2,0.201,0.84}, with values
        // {0,0,1,1,0,0}. Missing easings default to Linear, one per segment.
        void AddKey<TV>(Action<TV> set, TV[] values, double[] times, Ease[]? timing, Func<TV, TV, double, TV> lerp)
        {
            var v = values.ToList(); var t = times.ToList();
            var e = (timing ?? Enumerable.Repeat(Ease.Linear, Math.Max(0, values.Length - 1))).ToList();
            if (t[0] > 0) { v.Insert(0, v[0]); t.Insert(0, 0); e.Insert(0, Ease.Linear); }
            if (t[^1] < FoldTotal) { v.Add(v[^1]); t.Add(FoldTotal); e.Add(Ease.Linear); }
            _keys.Add(new FoldKey<TV>(set, v.ToArray(), t.ToArray(), e.ToArray(), lerp));
        }
        void Num(Action<double> set, double[] values, double[] times, Ease[]? timing = null) => AddKey(set, values, times, timing, Lerp.Number);
        void Col(Action<Color> set, Color[] values, double[] times, Ease[]? timing = null) => AddKey(set, values, times, timing, Lerp.Colour);
        void Path(Action<Point[]> set, Point[][] values, double[] times, Ease[]? timing = null) => AddKey(set, values, times, timing, (x, y, f) => Lerp.Points(x, y, f));

        // The paper and every shadow share one outline. Pairs of times only 0.001 apart make
        // near-instant shape swaps, such as window6 to half6 at 0.021. Real morphs run from 0.21
        // to 0.38 (InOut, into the wave) and from 0.55 to 0.72 (OutBack, into the body).
        Path(p => { paper.Lines = new[] { p }; foreach (var (sh, _) in shadows) sh.Lines = new[] { p }; }, new[] { window6, window6, half6, half6, wave, wave, tucked, tucked, body }, new[] { 0.0, 0.02, 0.021, 0.21, 0.38, 0.39, 0.391, 0.55, 0.72 }, new[] { Ease.Linear, Ease.Linear, Ease.Linear, Ease.InOut, Ease.Linear, Ease.Linear, Ease.Linear, Ease.OutBack });
        // Starts at 0.4, matching the opacities set at creation. Each shadow is weighted by its
        // own factor r.
        Num(o => { foreach (var (sh, r) in shadows) sh.Opacity = o * r; }, new[] { 0.4, 0.4, 0.25, 0.25, 0 }, new[] { 0.0, 0.2, 0.38, 0.72, 0.82 });

        if (_look is not null && _lookClip is not null && _flapLook is not null && _flapScale is not null)
        {
            var clip = _lookClip; var lookImage = _look; var flapImage = _flapLook; var flapScale = _flapScale;
            // The photo's clip follows the same outline timeline, turned into a rectangle by
            // BoundsIn.
            Path(p => clip.Rect = BoundsIn(p, w, h), new[] { window6, window6, half6, half6, wave, wave, tucked, tucked, body }, new[] { 0.0, 0.02, 0.021, 0.21, 0.38, 0.39, 0.391, 0.55, 0.72 }, new[] { Ease.Linear, Ease.Linear, Ease.Linear, Ease.InOut, Ease.Linear, Ease.Linear, Ease.Linear, Ease.OutBack });
            // The full image vanishes at 0.201, just after the flap image has gone.
            Num(o => lookImage.Opacity = o, new double[] { 1, 1, 0 }, new[] { 0.0, 0.2, 0.201 });
            Num(o => flapImage.Opacity = o, new double[] { 0, 1, 1, 0 }, new[] { 0.02, 0.021, 0.11, 0.111 });
            // Collapses to 0.001 wide at 0.11, the moment the flap image hides and the flap
            // reaches the crease.
            Num(x => flapScale.ScaleX = x, new[] { 1, 0.001 }, new[] { 0.02, 0.11 }, new[] { Ease.In });
        }

        Num(o => flap1.Opacity = o, new double[] { 0, 1, 1, 0 }, new[] { 0.02, 0.021, 0.2, 0.201 });
        // The flap passes through edge4 at 0.11 and lies over the left half at 0.2.
        Path(p => flap1.Lines = new[] { p }, new[] { right4, edge4, left4 }, new[] { 0.02, 0.11, 0.2 }, new[] { Ease.In, Ease.Out });
        // Its fill turns to the back colour at 0.111, once the flap has crossed the crease.
        Col(c => flap1.Fill = c, new[] { PaperFront, PaperFront, PaperBack }, new[] { 0, 0.11, 0.111 });

        Num(o => flap2.Opacity = o, new double[] { 0, 1, 1, 0 }, new[] { 0.39, 0.391, 0.54, 0.541 });
        // The triangle b,c,d swings about the b-d line through o and lands on a.
        Path(p => flap2.Lines = new[] { p }, new[] { new[] { b, c, d }, new[] { b, o, d }, new[] { b, a, d } }, new[] { 0.39, 0.465, 0.54 }, new[] { Ease.In, Ease.Out });
        // Flips to the front colour at 0.466, just after passing the centre at 0.465.
        Col(c => flap2.Fill = c, new[] { PaperBack, PaperBack, PaperFront }, new[] { 0, 0.465, 0.466 });

        // The sheet shows its back after the first fold, its front again after the wrap,
        // and clears by the end of the fold.
        Col(c => paper.Fill = c, new[] { PaperFront, PaperBack, PaperBack, PaperFront, PaperFront, Clear }, new[] { 0.2, 0.201, 0.54, 0.541, 0.74, FoldTotal },
            new[] { Ease.Linear, Ease.Linear, Ease.Linear, Ease.Linear, Ease.In });
        // While the body forms, outlines thicken from 1 to the logo's ink width.
        Num(x => paper.LineWidth = x, new[] { 1, 1, inkW }, new[] { 0, 0.55, 0.72 });
        // Held at a point until 0.59, then it grows out with an overshoot by 0.72.
        Path(p => tailShape.Lines = new[] { p }, new[] { tailStart, tailStart, tail }, new[] { 0, 0.59, 0.72 }, new[] { Ease.Linear, Ease.OutBack });
        Num(x => tailShape.LineWidth = x, new[] { 1, 1, inkW }, new[] { 0, 0.55, 0.72 });
        Col(c => tailShape.Fill = c, new[] { PaperFront, PaperFront, Clear }, new[] { 0, 0.74, FoldTotal }, new[] { Ease.Linear, Ease.In });
        // The fin, then the creases, then the eye, each starting as the one before is partly
        // drawn.
        Num(x => finShape.StrokeEnd = x, new double[] { 0, 0, 1 }, new[] { 0, 0.61, 0.76 });
        Num(x => creases.StrokeEnd = x, new double[] { 0, 0, 1 }, new[] { 0, 0.63, 0.80 });
        Num(o => eye.Opacity = o, new double[] { 0, 0, 1 }, new[] { 0, 0.76, 0.80 });
        // The whole figure grows to 1.1 as the body settles at 0.72, then eases back to 1 by
        // FoldTotal.
        Num(x => { _popper.T.ScaleX = x; _popper.T.ScaleY = x; }, new[] { 1, 1, 1.1, 1.0 }, new[] { 0, 0.55, 0.72, FoldTotal }, new[] { Ease.Linear, Ease.Out, Ease.InOut });
    }

    /// <summary>
    /// Converts y-up outline coordinates around the origin into the image's top-left space. For
    /// w=400 and h=300, half6 spans x -200..0 and y -150..150, which gives Rect(0,0,200,300), the
    /// left half.
    /// </summary>
    private static Rect BoundsIn(Point[] p, double w, double h) =>
        new(p.Min(q => q.X) + w / 2, h / 2 - p.Max(q => q.Y), Math.Max(0, p.Max(q => q.X) - p.Min(q => q.X)), Math.Max(0, p.Max(q => q.Y) - p.Min(q => q.Y)));

    /// <summary>
    /// Points are 15° apart, starting at angle 0.
    /// </summary>
    private static Point[] Circle(Point c, double r) =>
        Enumerable.Range(0, 24).Select(i => new Point(c.X + r * Math.Cos(i * Math.PI / 12), c.Y + r * Math.Sin(i * Math.PI / 12))).ToArray();

    private void ApplyKeys(IEnumerable<FoldKey> keys, double speed, double delay, bool holdFirst)
    {
        // Each key is played over FoldTotal with the given speed and delay.
        foreach (var k in keys) _anims.Add(k.Play(FoldTotal, speed, delay, holdFirst));
    }

    /// <summary>
    /// With no home given, the point lies 90 px beyond the nearer side edge, at the frame centre's
    /// height. A centre at x=700 on a screen 1920 wide gives (-90, centre Y).
    /// </summary>
    private Point HomePoint(Point? home) =>
        home is { } hp ? hp : new Point(_centre.X < _size.Width / 2 ? -90 : _size.Width + 90, _centre.Y);

    // A cubic curve from a to b, level at one end and bowed toward the other.
    private static Point[] SwimPath(Point a, Point b, bool levelAtStart)
    {
        // With levelAtStart, the first control point sits 140 ahead at the same height, so
        // departure is level. The second sits 80 short of b and 45% of the rise back. For
        // a=(960,540) and b=(-90,540), dir is -1 and the controls are (820,540) and (-10,540).
        int dir = b.X >= a.X ? 1 : -1;
        return levelAtStart
            ? new[] { a, new Point(a.X + dir * 140, a.Y), new Point(b.X - dir * 80, b.Y - (b.Y - a.Y) * 0.45), b }
            : new[] { a, new Point(a.X + dir * 80, a.Y + (b.Y - a.Y) * 0.45), new Point(b.X - dir * 140, b.Y), b };
    }

    private static double SwimDuration(Point a, Point b, bool quick)
    {
        // The chord length between the end points, not the curve length.
        var d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // For d=1050, a normal swim takes 1050/1600 ≈ 0.656 s, inside [0.42,0.7]. A quick one
        // takes 1050/2600 ≈ 0.404 s, inside [0.28,0.42].
        return quick ? Math.Min(0.42, Math.Max(0.28, d / 2600)) : Math.Min(0.7, Math.Max(0.42, d / 1600));
    }

    // Alternating ±11° swings, about one per 0.12 s and at least three, spread evenly
    // over the whole leg and settling back to level.
    private void Wiggle(double duration, double delay)
    {
        // For a duration of 0.656 there are 5 swings. The angles are 0,11,-11,11,-11,11,0 at steps
        // of duration/6. Only the wiggler turns, so the swim heading on the container is left
        // alone.
        int swings = Math.Max(3, (int)(duration / 0.12));
        var angles = new List<double> { 0 };
        for (int i = 0; i < swings; i++) angles.Add(i % 2 == 0 ? 11 : -11);
        angles.Add(0);
        var times = angles.Select((_, i) => (double)i / (angles.Count - 1) * duration).ToArray();
        _anims.Add(new FoldKey<double>(x => _wiggler.T.Rotation = x, angles.ToArray(), times, Enumerable.Repeat(Ease.Linear, angles.Count - 1).ToArray(), Lerp.Number)
            .Play(duration, 1, delay, false));
    }

    // two coral rings spreading from the arrival point: scale 0.3→1.9 while fading
    // over 0.4 s, the second 0.08 s after the first
    private void Ripple(Point p, double delay)
    {
        // The rings go on the root canvas, not the container, so they stay put and do not fade
        // with the carp.
        for (int i = 0; i < 2; i++)
        {
            // The centre of the 24×24 ring, so it grows about the arrival point.
            var scale = new ScaleTransform { CenterX = 12, CenterY = 12 };
            var ring = new Shapes.Ellipse { Width = 24, Height = 24, Stroke = new SolidColorBrush(Coral), StrokeThickness = 1.5, Opacity = 0, RenderTransform = scale };
            Canvas.SetLeft(ring, p.X - 12);
            Canvas.SetTop(ring, p.Y - 12);
            _root.Children.Add(ring);
            double d = delay + i * 0.08;
            Add(x => { scale.ScaleX = x; scale.ScaleY = x; }, new[] { 0.3, 1.9 }, new[] { 0.0, 0.4 }, 0.4, new[] { Ease.Out }, d);
            Add(o => ring.Opacity = o, new[] { 0.9, 0.0 }, new[] { 0.0, 0.4 }, 0.4, new[] { Ease.In }, d);
        }
    }

    private void Add(Action<double> set, double[] values, double[] times, double total, Ease[]? timing = null, double delay = 0, bool holdFirst = false)
    {
        // Unlike AddKey, this adds no padding. The times given must run within total.
        _anims.Add(new FoldKey<double>(set, values, times, timing ?? Enumerable.Repeat(Ease.Linear, values.Length - 1).ToArray(), Lerp.Number)
            .Play(total, 1, delay, holdFirst));
    }

    private void Mirror(double[] scaleX, double[] times, double total)
    {
        // Holds the first value, then flips over the final segment.
        Add(x => _mirror.T.ScaleX = x, scaleX, times, total, timing: new[] { Ease.Linear, Ease.InOut });
    }

    /// <summary>Plays the fold and the swim out to the home point, timestamps relative to
    /// its own start. Returns (when the logo should appear at home, when the whole
    /// transition ends).</summary>
    public (double LogoAt, double DoneAt) PlayOut(Rect frame, ImageSource? look, Point? home)
    {
        // Fold tracks are added first, so the swim tracks added later win on any property they
        // share.
        Build(frame, look);
        ApplyKeys(_keys, 1, 0, false);
        // The swim begins 0.04 s before the fold timeline ends.
        const double eatAt = FoldTotal - 0.04;
        Point destination = HomePoint(home);
        bool exitRight = destination.X > _centre.X;
        // The flip to face right runs 0.12 s after eatAt, and travel waits for it.
        double mirrorDelay = exitRight ? 0.12 : 0;
        if (exitRight)
            Mirror(new double[] { 1, 1, -1 }, new[] { 0, eatAt, eatAt + mirrorDelay }, eatAt + mirrorDelay);

        double travelAt = eatAt + 0.02 + mirrorDelay;
        double dur = SwimDuration(_centre, destination, false);
        // A heading of -1 adds 180° to the path angle in MoveAnim.
        _anims.Add(new MoveAnim(_container, SwimPath(_centre, destination, true), dur, travelAt, exitRight ? 1 : -1, Ease.InOut));
        // The default off-screen home keeps 0.8 of the size. A given home shrinks the carp to
        // 0.18.
        double shrink = home is null ? 0.8 : 0.18;
        // Dips to 1.4×shrink at 80% of the swim, then settles at shrink on arrival.
        Add(x => { _scaler.T.ScaleX = x; _scaler.T.ScaleY = x; }, new[] { 1.0, shrink * 1.4, shrink }, new[] { 0.0, dur * 0.8, dur }, dur, new[] { Ease.In, Ease.Out }, travelAt, true);
        // The carp stays opaque until the last 0.1 s of the swim.
        Add(o => _container.View.Opacity = o, new[] { 1.0, 1, 0 }, new[] { 0.0, dur - 0.1, dur }, dur, null, travelAt, true);
        Wiggle(dur, travelAt);
        // Starts 0.06 s before arrival. The second ring ends 0.08 + 0.4 later, at +0.42, inside
        // DoneAt's 0.45.
        if (home is { } hp)
            Ripple(hp, travelAt + dur - 0.06);
        return (LogoAt: travelAt + dur - 0.04, DoneAt: travelAt + dur + 0.45);
    }

    /// <summary>Builds the carp at her home point and swims her in to the frame centre,
    /// turning round first when she enters from the right, then plays the fold
    /// backwards. Returns the total duration.</summary>
    public double PlayIn(Rect frame, ImageSource? look, Point? home)
    {
        // Build places the container at the centre. The lines below move it to the home point
        // before the first Apply.
        Build(frame, look);
        Point arrival = HomePoint(home);
        bool enterRight = _centre.X > arrival.X;
        double inDur = SwimDuration(arrival, _centre, true);
        _container.T.TranslateX = arrival.X;
        _container.T.TranslateY = arrival.Y;
        _anims.Add(new MoveAnim(_container, SwimPath(arrival, _centre, false), inDur, 0, enterRight ? 1 : -1, Ease.Out));
        double shrink = home is null ? 0.8 : 0.18;
        // Grows from the home size to an overshoot of 1.08, then settles at 1.
        Add(x => { _scaler.T.ScaleX = x; _scaler.T.ScaleY = x; }, new[] { shrink, 1.08, 1.0 }, new[] { 0.0, inDur * 0.85, inDur }, inDur, new[] { Ease.Out, Ease.InOut });
        // Fades in over the first 0.06 s.
        Add(o => _container.View.Opacity = o, new[] { 0.0, 1, 1 }, new[] { 0.0, 0.06, inDur }, inDur);
        Wiggle(inDur, 0);
        // When entering from the right the carp starts flipped, and turns back 0.1 s after
        // arrival.
        double mirrorDelay = enterRight ? 0.1 : 0;
        if (enterRight)
            Mirror(new double[] { -1, -1, 1 }, new[] { 0, inDur, inDur + mirrorDelay }, inDur + mirrorDelay);
        // The reversed fold starts once the swim and any turn are done. The returned total assumes
        // it lasts FoldTotal×0.72.
        ApplyKeys(_keys.Select(k => k.Reversed(FoldTotal)), 0.72, inDur + mirrorDelay, true);
        return inDur + mirrorDelay + FoldTotal * 0.72;
    }

    public void Apply(double t)
    {
        // Animations only set properties. Shapes redraw once afterwards from their final values.
        foreach (var a in _anims) a.Apply(t);
        foreach (var o in _shapes) o.Render();
    }

    // Moves a group along a cubic Bézier at constant speed (arc-length sampled),
    // turning it to face along the curve.
    private sealed class MoveAnim : IAnim
    {
        /// <summary>
        /// The number of chord segments used to measure the curve's length.
        /// </summary>
        private const int Steps = 64;
        private readonly Group _target;
        private readonly Point[] _curve;
        private readonly double _duration;
        private readonly double _delay;
        private readonly int _heading;
        private readonly Ease _ease;
        /// <summary>
        /// Cumulative chord length. _lengths[0] is 0 and _lengths[Steps] is the whole curve length.
        /// </summary>
        private readonly double[] _lengths = new double[Steps + 1];

        public MoveAnim(Group target, Point[] curve, double duration, double delay, int heading, Ease ease)
        {
            _target = target;
            _curve = curve;
            _duration = duration;
            _delay = delay;
            _heading = heading;
            _ease = ease;
            var prev = At(0);
            for (int i = 1; i <= Steps; i++)
            {
                var next = At((double)i / Steps);
                _lengths[i] = _lengths[i - 1] + Math.Sqrt((next.X - prev.X) * (next.X - prev.X) + (next.Y - prev.Y) * (next.Y - prev.Y));
                prev = next;
            }
        }

        /// <summary>
        /// Standard cubic Bézier in Bernstein form over the four control points.
        /// </summary>
        private Point At(double u)
        {
            double m = 1 - u;
            return new Point(
                m * m * m * _curve[0].X + 3 * m * m * u * _curve[1].X + 3 * m * u * u * _curve[2].X + u * u * u * _curve[3].X,
                m * m * m * _curve[0].Y + 3 * m * m * u * _curve[1].Y + 3 * m * u * u * _curve[2].Y + u * u * u * _curve[3].Y);
        }

        /// <summary>
        /// Derivative of the cubic. Only its direction is used, for the heading.
        /// </summary>
        private Point Tangent(double u)
        {
            double m = 1 - u;
            return new Point(
                3 * m * m * (_curve[1].X - _curve[0].X) + 6 * m * u * (_curve[2].X - _curve[1].X) + 3 * u * u * (_curve[3].X - _curve[2].X),
                3 * m * m * (_curve[1].Y - _curve[0].Y) + 6 * m * u * (_curve[2].Y - _curve[1].Y) + 3 * u * u * (_curve[3].Y - _curve[2].Y));
        }

        public void Apply(double t)
        {
            double local = t - _delay;
            // Before its delay it leaves the transform as it is, keeping whatever position was set
            // earlier.
            if (local < 0) return;
            double distance = _ease.At(Math.Clamp(local / _duration, 0, 1)) * _lengths[Steps];
            int i = Array.BinarySearch(_lengths, distance);
            // A miss returns the complement of the insertion index, which is the first entry above
            // the distance.
            if (i < 0) i = ~i;
            i = Math.Clamp(i, 1, Steps);
            double segment = _lengths[i] - _lengths[i - 1];
            // Interpolates inside the found segment. With _lengths[3]=30, _lengths[4]=40 and
            // distance 35, i is 4 and u is (3+0.5)/64.
            double u = (i - 1 + (segment > 0 ? (distance - _lengths[i - 1]) / segment : 0)) / Steps;
            var p = At(u);
            _target.T.TranslateX = p.X;
            _target.T.TranslateY = p.Y;
            // The tangent is sampled just inside the curve's ends.
            var tangent = Tangent(Math.Clamp(u, 0.001, 0.999));
            double angle = Math.Atan2(tangent.Y, tangent.X) * 180 / Math.PI;
            // With heading 1 the group's x-axis points along the direction of travel. Otherwise it
            // points the opposite way.
            _target.T.Rotation = _heading >= 0 ? angle : angle + 180;
        }
    }
}
