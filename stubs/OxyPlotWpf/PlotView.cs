// Stand-in for OxyPlot.Wpf's PlotView (OxyPlot.Wpf is not served): it shows a PlotModel by drawing
// each visible line or area series as a polyline over its axes' ranges, on the model's plot-area
// background. No axes, labels, legend, tracker or mouse input. The model's InvalidatePlot redraws it.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
            nameof(Controller), typeof(IPlotController), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        /// <summary>
        /// Held for bindings; the stand-in takes no input, so it is never used.
        /// </summary>
        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView(view);
            view.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            dc.DrawRectangle(new SolidColorBrush(ToColor(model.PlotAreaBackground)), null, new Rect(RenderSize));
            foreach (var series in model.Series.OfType<LineSeries>().Where(s => s.IsVisible && s.Points.Count > 1))
            {
                var (x0, x1) = Range(FindAxis(model, series.XAxisKey, true), series.Points.Select(p => p.X));
                var (y0, y1) = Range(FindAxis(model, series.YAxisKey, false), series.Points.Select(p => p.Y));
                var points = series.Points.Select(p => new Point(
                    (p.X - x0) / (x1 - x0) * ActualWidth,
                    ActualHeight - (p.Y - y0) / (y1 - y0) * ActualHeight)).ToList();
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    g.BeginFigure(points[0], false, false);
                    g.PolyLineTo(points.Skip(1).ToList(), true, false);
                }
                var color = series.Color.IsVisible() ? series.Color : OxyColors.Gray;
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(ToColor(color)), series.StrokeThickness), geometry);
            }
        }

        /// <summary>
        /// The axis with the series' key, or without a key the first horizontal or vertical one.
        /// </summary>
        private static Axis FindAxis(PlotModel model, string key, bool horizontal) =>
            model.Axes.FirstOrDefault(a => key != null ? a.Key == key : a.IsHorizontal() == horizontal);

        /// <summary>
        /// The axis' minimum and maximum where set, else the values' own.
        /// </summary>
        private static (double, double) Range(Axis axis, System.Collections.Generic.IEnumerable<double> values)
        {
            double lo = axis != null && !double.IsNaN(axis.Minimum) ? axis.Minimum : values.Min();
            double hi = axis != null && !double.IsNaN(axis.Maximum) ? axis.Maximum : values.Max();
            return (lo, hi > lo ? hi : lo + 1);
        }

        private static Color ToColor(OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        // IPlotView: only InvalidatePlot does anything here.
        PlotModel IPlotView.ActualModel => Model;
        Model IView.ActualModel => Model;
        IController IView.ActualController => Controller;
        OxyRect IView.ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        public void InvalidatePlot(bool updateData = true) => Dispatcher.BeginInvoke(new Action(InvalidateVisual));

        void IPlotView.HideTracker() { }
        void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
        void IPlotView.SetClipboardText(string text) { }
        void IView.SetCursorType(CursorType cursorType) { }
        void IView.HideZoomRectangle() { }
        void IView.ShowZoomRectangle(OxyRect rectangle) { }
    }
}
