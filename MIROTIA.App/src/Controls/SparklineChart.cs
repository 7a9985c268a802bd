/*
 * Draws up to three percentage series as polylines on a canvas over three dashed gridlines,
 * rebuilding every child element on each redraw. A redraw runs when a series property is replaced,
 * when a series that raises collection-change notifications changes, and when the host resizes.
 * The brushes and dash pattern are frozen once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MIROTIA.App.Controls;

/// <summary>
/// Renders 1–3 short sparkline series (CPU, RAM, GPU) with a fixed 0–100% scale.
/// Inspired by modern task monitor graphs; uses only WPF primitives (no charting library).
/// </summary>
public partial class SparklineChart : UserControl
{
    /// <summary>
    /// Frozen brushes cannot be modified, so one static instance can be shared by every chart.
    /// </summary>
    private static readonly SolidColorBrush GridBrush   = CreateFrozenBrush(Color.FromArgb(0x1E, 0x78, 0x8C, 0xAA));
    private static readonly SolidColorBrush CpuBrush    = CreateFrozenBrush(Color.FromRgb(0x08, 0x66, 0xE9));
    private static readonly SolidColorBrush RamBrush    = CreateFrozenBrush(Color.FromRgb(0x08, 0xC8, 0xED));
    private static readonly SolidColorBrush GpuBrush    = CreateFrozenBrush(Color.FromRgb(0x7C, 0x5C, 0xFF));
    private static readonly DoubleCollection DashArray  = new DoubleCollection(new[] { 4.0, 4.0 });

    /// <summary>
    /// All three series properties default to null, so nothing is plotted until one is set, and
    /// each change goes through OnSeriesChanged.
    /// </summary>
    public static readonly DependencyProperty CpuSeriesProperty =
        DependencyProperty.Register(nameof(CpuSeries), typeof(IEnumerable<double>), typeof(SparklineChart),
            new PropertyMetadata(null, OnSeriesChanged));
    public static readonly DependencyProperty RamSeriesProperty =
        DependencyProperty.Register(nameof(RamSeries), typeof(IEnumerable<double>), typeof(SparklineChart),
            new PropertyMetadata(null, OnSeriesChanged));
    public static readonly DependencyProperty GpuSeriesProperty =
        DependencyProperty.Register(nameof(GpuSeries), typeof(IEnumerable<double>), typeof(SparklineChart),
            new PropertyMetadata(null, OnSeriesChanged));

    /// <summary>
    /// Freezes the shared dash pattern once, before any chart assigns it to a gridline.
    /// </summary>
    static SparklineChart()
    {
        DashArray.Freeze();
    }

    public IEnumerable<double>? CpuSeries { get => (IEnumerable<double>?)GetValue(CpuSeriesProperty); set => SetValue(CpuSeriesProperty, value); }
    public IEnumerable<double>? RamSeries { get => (IEnumerable<double>?)GetValue(RamSeriesProperty); set => SetValue(RamSeriesProperty, value); }
    public IEnumerable<double>? GpuSeries { get => (IEnumerable<double>?)GetValue(GpuSeriesProperty); set => SetValue(GpuSeriesProperty, value); }

    public SparklineChart()
    {
        InitializeComponent();
    }

    private static SolidColorBrush CreateFrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SparklineChart chart) return;
        // The handler is moved from the old collection to the new one so a replaced collection
        // stops triggering redraws; a plain enumerable without notifications is only redrawn on
        // property change or resize.
        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldObs)
            oldObs.CollectionChanged -= chart.SeriesCollectionChanged;
        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged newObs)
            newObs.CollectionChanged += chart.SeriesCollectionChanged;
        chart.Redraw();
    }

    private void SeriesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Redraw();
    }

    /// <summary>
    /// Point coordinates come from the host's actual size, so every resize must rebuild them.
    /// </summary>
    private void ChartHost_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Redraw();
    }

    public void Redraw()
    {
        // Clearing first keeps redraws from stacking copies; with either side under 20 px the
        // canvas stays empty.
        ChartCanvas.Children.Clear();
        var w = ChartHost.ActualWidth;
        var h = ChartHost.ActualHeight;
        if (w < 20 || h < 20) return;

        // Faint horizontal gridlines at 25/50/75%.
        foreach (var pct in new[] { 0.25, 0.5, 0.75 })
        {
            var line = new Line
            {
                X1 = 0, X2 = w, Y1 = h * pct, Y2 = h * pct,
                Stroke = GridBrush, StrokeThickness = 1, StrokeDashArray = DashArray
            };
            ChartCanvas.Children.Add(line);
        }

        // Later children draw on top, so GPU overlays RAM, which overlays CPU.
        DrawSeries(CpuSeries, CpuBrush, w, h);
        DrawSeries(RamSeries, RamBrush, w, h);
        DrawSeries(GpuSeries, GpuBrush, w, h);
    }

    private void DrawSeries(IEnumerable<double>? series, SolidColorBrush brush, double w, double h)
    {
        if (series == null) return;
        // The series is enumerated once into a list; fewer than two samples draws nothing.
        var samples = series.ToList();
        if (samples.Count < 2) return;

        var polyline = new Polyline
        {
            Stroke = brush,
            StrokeThickness = 2.2,
            StrokeLineJoin = PenLineJoin.Round
        };
        // With five samples on a 200 px width the step is 50, giving x = 0, 50, 100, 150, 200, so
        // the first and last points touch both edges.
        var denom = Math.Max(1, samples.Count - 1);
        for (var i = 0; i < samples.Count; i++)
        {
            // Out-of-range values are pinned to 0 or 100. With h = 100 and v = 50, y = 100 - 6 -
            // 0.5 * 88 = 50; 100% maps to y = 6 and 0% to y = 94.
            var v = Math.Clamp(samples[i], 0, 100);
            var x = i * (w / denom);
            var y = h - 6 - (v / 100.0) * (h - 12);  // 6px top/bottom padding so 100%/0% lines breathe.
            polyline.Points.Add(new Point(x, y));
        }
        ChartCanvas.Children.Add(polyline);
    }
}
