/*
 * Draws a circular progress ring: a full track ellipse with an open arc path over it, whose sweep
 * follows Value as a percentage, plus text and brush properties for the center labels. Value,
 * SubText, GaugeSize and StrokeThickness share one change callback. That callback rebuilds the arc
 * geometry and resizes the root grid and track ellipse. The other properties have no callback
 * here. The arc is also rebuilt once on Loaded, so a gauge whose properties never change from
 * their defaults still gets drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MIROTIA.App.Controls;

public partial class RingGauge : UserControl
{
    /// <summary>
    /// Value is read as a percentage: RedrawArc clamps it to 0–100, so values below that range draw
    /// no arc and values above it draw a full one.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new PropertyMetadata(0.0, OnVisualChanged));

    public static readonly DependencyProperty DisplayTextProperty =
        DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(RingGauge),
            new PropertyMetadata("0%"));

    /// <summary>
    /// SubTextVisibility is a plain CLR property without change notification, so the callback
    /// here refreshes its binding as well as redrawing the arc.
    /// </summary>
    public static readonly DependencyProperty SubTextProperty =
        DependencyProperty.Register(nameof(SubText), typeof(string), typeof(RingGauge),
            new PropertyMetadata(string.Empty, OnVisualChanged));

    /// <summary>
    /// Diameter in device-independent pixels; RedrawArc raises anything under 24 to 24.
    /// </summary>
    public static readonly DependencyProperty GaugeSizeProperty =
        DependencyProperty.Register(nameof(GaugeSize), typeof(double), typeof(RingGauge),
            new PropertyMetadata(72.0, OnVisualChanged));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(RingGauge),
            new PropertyMetadata(7.0, OnVisualChanged));

    public static readonly DependencyProperty ValueFontSizeProperty =
        DependencyProperty.Register(nameof(ValueFontSize), typeof(double), typeof(RingGauge),
            new PropertyMetadata(15.0));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(RingGauge),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(22, 133, 255))));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(RingGauge),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(40, 101, 117, 141))));

    public static readonly DependencyProperty ValueForegroundProperty =
        DependencyProperty.Register(nameof(ValueForeground), typeof(Brush), typeof(RingGauge),
            new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty SubForegroundProperty =
        DependencyProperty.Register(nameof(SubForeground), typeof(Brush), typeof(RingGauge),
            new PropertyMetadata(Brushes.LightGray));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string DisplayText
    {
        get => (string)GetValue(DisplayTextProperty);
        set => SetValue(DisplayTextProperty, value);
    }

    public string SubText
    {
        get => (string)GetValue(SubTextProperty);
        set => SetValue(SubTextProperty, value);
    }

    public double GaugeSize
    {
        get => (double)GetValue(GaugeSizeProperty);
        set => SetValue(GaugeSizeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public double ValueFontSize
    {
        get => (double)GetValue(ValueFontSizeProperty);
        set => SetValue(ValueFontSizeProperty, value);
    }

    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush ValueForeground
    {
        get => (Brush)GetValue(ValueForegroundProperty);
        set => SetValue(ValueForegroundProperty, value);
    }

    public Brush SubForeground
    {
        get => (Brush)GetValue(SubForegroundProperty);
        set => SetValue(SubForegroundProperty, value);
    }

    public Visibility SubTextVisibility => string.IsNullOrWhiteSpace(SubText)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public RingGauge()
    {
        InitializeComponent();
        // Change callbacks fire only when a value changes, so this draws the arc for whatever
        // values are current when the control first loads.
        Loaded += (_, _) => RedrawArc();
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The binding refresh is null-conditional, so nothing is refreshed when the sub label has
        // no Visibility binding.
        if (d is RingGauge g) { g.RedrawArc(); g.SubLabelText.GetBindingExpression(VisibilityProperty)?.UpdateTarget(); }
    }

    private void RedrawArc()
    {
        var size = Math.Max(24, GaugeSize);
        RootGrid.Width = size;
        RootGrid.Height = size;
        TrackEllipse.Width = size;
        TrackEllipse.Height = size;

        // Values at or below 0.1 percent clear the arc instead of building a near-zero-length
        // segment.
        var pct = Math.Clamp(Value, 0, 100);
        if (pct <= 0.1)
        {
            ArcPath.Data = Geometry.Empty;
            return;
        }

        // The radius runs to the middle of the stroke so the whole stroke fits inside the box:
        // with size 72 and thickness 7, r = 32.5 and the stroke spans 29 to 36 from the center.
        var r = (size - StrokeThickness) / 2.0;
        // A stroke as thick as the gauge leaves no usable radius; returning here keeps whatever
        // arc was drawn before.
        if (r <= 1) return;

        // Capped at 359.5 degrees because a full 360 would put the end point on the start point,
        // and an arc between coincident points draws nothing.
        var angle = Math.Min(359.5, pct / 100.0 * 360.0);
        var cx = size / 2.0;
        var cy = size / 2.0;

        // The start is the top of the circle, at angle −π/2 in screen coordinates where y grows
        // downward; with the defaults that is (36, 3.5).
        var start = new Point(
            cx + r * Math.Cos(-Math.PI / 2),
            cy + r * Math.Sin(-Math.PI / 2));
        // Angles grow clockwise on screen: for Value 75 the angle is 270, endRad is π, and the end
        // point is (3.5, 36), the left edge.
        var endRad = -Math.PI / 2 + angle * Math.PI / 180.0;
        var end = new Point(cx + r * Math.Cos(endRad), cy + r * Math.Sin(endRad));

        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // IsLargeArc takes the long way round once the sweep passes 180 degrees, since the same
        // two points and radius also fit a short arc. Clockwise matches the direction in which the
        // end angle was computed.
        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Size(r, r),
            IsLargeArc = angle > 180.0,
            SweepDirection = SweepDirection.Clockwise
        });

        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        ArcPath.Data = geo;
    }
}
