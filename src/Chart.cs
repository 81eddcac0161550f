/*
 * Draws a line chart of logged samples inside a WinForms control. On each paint it derives a
 * vertical range from Min, Max and the current values, then draws a legend, five labelled
 * gridlines and a time-span caption. It then plots every series as polylines that break wherever a
 * value is null. ChartSeries tells the chart how to read one number from a Sample, and the caller
 * fills Samples, Series and the range fields before the control repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Prideto.Diagnostics
{
    /// <summary>One plotted line: a label, colour, and how to read it from a sample (null = gap).</summary>
    internal sealed class ChartSeries
    {
        public string Label;
        public Color Color;
        /// <summary>
        /// Called twice per sample on every paint, once to gather values for scaling and once to
        /// plot them.
        /// </summary>
        public Func<Sample, double?> Value;
    }

    /// <summary>One logged sample. null = sensor not available.</summary>
    internal sealed class Sample
    {
        public double? CpuTemp, GpuTemp, CpuLoad, CpuClock, Score, Baseline;
    }

    /// <summary>Dependency-free rolling line chart for the diagnostics dashboard.</summary>
    internal sealed partial class Chart : Control
    {
        /// <summary>
        /// Must be set before the first paint; sample index i becomes the x position, so index 0
        /// sits at the left edge.
        /// </summary>
        public List<Sample> Samples;
        /// <summary>
        /// Min is always the bottom of the scale, while Max is only a lower bound for the top.
        /// </summary>
        public double Min, Max;                 // preferred vertical range
        public List<ChartSeries> Series = new List<ChartSeries>();
        public string Unit = "";
        /// <summary>
        /// Drawn centred in the plot area when no series has any value.
        /// </summary>
        public string Empty = "";

        public Chart()
        {
            // Double buffering with all painting in OnPaint avoids flicker, and ResizeRedraw
            // repaints the whole chart whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // Scale factor for padding and pen width, e.g. 1.5 at 144 DPI.
            float dpi = DeviceDpi / 96f;
            float padL = 44 * dpi, padR = 10 * dpi, padT = 26 * dpi, padB = 22 * dpi;
            float w = Width - padL - padR, h = Height - padT - padB;
            if (w <= 10 || h <= 10) return;

            // Autoscale upward only, so the band doesn't jitter as values drift.
            List<double> all = Series.SelectMany(s => Samples.Select(s.Value)).Where(v => v.HasValue).Select(v => v.Value).ToList();
            double top = Max;
            // Example: a highest value of 73 gives ceil(74 / 20) * 20 = 80, so with Max 100 the
            // top stays 100, and with Max 50 it becomes 80.
            if (all.Count > 0) top = Math.Max(Max, Math.Ceiling((all.Max() + 1) / 20) * 20);
            double bot = Min;

            using (var muted = new Font(Font.FontFamily, 8f))
            using (var mutedBrush = new SolidBrush(Theme.Muted))
            using (var grid = new Pen(Color.FromArgb(24, Theme.Text)))
            {
                // legend
                float lx = padL;
                foreach (ChartSeries s in Series)
                {
                    using (var sw = new SolidBrush(s.Color))
                        g.FillRectangle(sw, lx, 9 * dpi, 12 * dpi, 3 * dpi);
                    g.DrawString(s.Label, muted, mutedBrush, lx + 15 * dpi, 3 * dpi);
                    lx += 15 * dpi + g.MeasureString(s.Label, muted).Width + 14 * dpi;
                }

                for (int tick = 0; tick <= 4; tick++)
                {
                    // Five ticks split the range into quarters, e.g. 0, 25, 50, 75 and 100 for bot
                    // 0 and top 100.
                    double v = bot + (top - bot) * tick / 4;
                    float y = padT + h - h * tick / 4f;
                    g.DrawLine(grid, padL, y, Width - padR, y);
                    string lab = Math.Round(v) + Unit;
                    SizeF sz = g.MeasureString(lab, muted);
                    g.DrawString(lab, muted, mutedBrush, padL - sz.Width - 4, y - sz.Height / 2);
                }

                // Each sample is labelled as one second, so 300 samples read "last 5 min" and 90
                // read "last 90 s"; keeping span at 60 or more holds short histories to the left
                // part of the plot instead of stretching them.
                int span = Math.Max(60, Samples.Count);
                g.DrawString(span >= 120 ? $"last {Math.Round(span / 60.0)} min" : $"last {span} s",
                    muted, mutedBrush, padL, padT + h + 4);

                // Legend, grid and caption are still drawn when nothing has a value, so only the
                // message replaces the lines.
                if (all.Count == 0)
                {
                    SizeF sz = g.MeasureString(Empty, Font);
                    g.DrawString(Empty, Font, mutedBrush, padL + (w - sz.Width) / 2, padT + (h - sz.Height) / 2);
                    return;
                }

                foreach (ChartSeries s in Series)
                {
                    using (var pen = new Pen(s.Color, 2f * dpi) { LineJoin = LineJoin.Round })
                    {
                        var run = new List<PointF>();
                        for (int i = 0; i < Samples.Count; i++)
                        {
                            double? v = s.Value(Samples[i]);
                            // A null value ends the current run, so the gap stays visible as a
                            // break in the line.
                            if (!v.HasValue) { Flush(g, pen, run); continue; }
                            float x = padL + w * i / Math.Max(1, span - 1);
                            // Values outside bot..top are clamped to the plot edges instead of
                            // being drawn beyond them.
                            float y = (float)(padT + h - h * (Math.Min(top, Math.Max(bot, v.Value)) - bot) / (top - bot));
                            run.Add(new PointF(x, y));
                        }
                        Flush(g, pen, run);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a run only when it has at least two points, so a lone value between gaps leaves no
        /// mark; the list is then cleared for reuse by the next run.
        /// </summary>
        private static void Flush(Graphics g, Pen pen, List<PointF> run)
        {
            if (run.Count > 1) g.DrawLines(pen, run.ToArray());
            run.Clear();
        }
    }
}
