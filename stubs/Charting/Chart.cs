// Stand-in for System.Windows.Forms.DataVisualization.Charting, whose Mono build throws
// NotImplementedException. It holds only the members that MainForm uses and paints them plainly:
// the title, the axis titles, the first series as bars and the custom labels along the X axis.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartValueType { Auto, Int32 }

    public class Chart : Control
    {
        public List<Title> Titles { get; } = new List<Title>();
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public List<Series> Series { get; } = new List<Series>();
        public Color BorderlineColor { get; set; }

        public Chart()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            float top = 10;
            foreach (Title title in Titles)
            {
                SizeF size = g.MeasureString(title.Text, title.Font ?? Font);
                g.DrawString(title.Text, title.Font ?? Font, Brushes.Black, (Width - size.Width) / 2, top);
                top += size.Height + 10;
            }
            if (ChartAreas.Count == 0)
            {
                return;
            }
            Axis axisX = ChartAreas[0].AxisX;
            Axis axisY = ChartAreas[0].AxisY;
            RectangleF plot = new RectangleF(70, top, Width - 90, Height - top - 70);
            if (plot.Width <= 0 || plot.Height <= 0)
            {
                return;
            }
            g.DrawLine(Pens.Black, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            g.DrawLine(Pens.Black, plot.Left, plot.Top, plot.Left, plot.Bottom);

            // An unset X range falls back to 0 through 50, and an unset or non-positive Y maximum
            // falls back to 1; the library instead scales unset axes to the data.
            double xMin = double.IsNaN(axisX.Minimum) ? 0 : axisX.Minimum;
            double xMax = double.IsNaN(axisX.Maximum) ? 50 : axisX.Maximum;
            double yMax = double.IsNaN(axisY.Maximum) || axisY.Maximum <= 0 ? 1 : axisY.Maximum;
            float slot = (float)(plot.Width / Math.Max(1, xMax - xMin));
            Font labelFont = Font;
            g.DrawString(yMax.ToString(), labelFont, Brushes.Black, plot.Left - 5 - g.MeasureString(yMax.ToString(), labelFont).Width, plot.Top);

            if (Series.Count > 0)
            {
                List<DataPoint> points = Series[0].Points;
                for (int i = 0; i < points.Count; i++)
                {
                    DataPoint point = points[i];
                    if (point.YValues.Length == 0 || point.YValues[0] <= 0 || point.XValue < xMin || point.XValue > xMax)
                    {
                        continue;
                    }
                    float height = (float)(Math.Min(point.YValues[0], yMax) / yMax * plot.Height);
                    float left = plot.Left + (float)(point.XValue - xMin) * slot;
                    using (Brush brush = new SolidBrush(point.Color))
                    {
                        g.FillRectangle(brush, left + 1, plot.Bottom - Math.Max(height, 2), Math.Max(slot - 2, 1), Math.Max(height, 2));
                    }
                }
            }

            foreach (CustomLabel label in axisX.CustomLabels)
            {
                float x = plot.Left + (float)(((label.FromPosition + label.ToPosition) / 2) - xMin) * slot;
                g.DrawString(label.Text, labelFont, Brushes.Black, x, plot.Bottom + 4);
            }
            if (!string.IsNullOrEmpty(axisX.Title))
            {
                Font font = axisX.TitleFont ?? Font;
                SizeF size = g.MeasureString(axisX.Title, font);
                g.DrawString(axisX.Title, font, Brushes.Black, plot.Left + (plot.Width - size.Width) / 2, plot.Bottom + 25);
            }
            if (!string.IsNullOrEmpty(axisY.Title))
            {
                Font font = axisY.TitleFont ?? Font;
                SizeF size = g.MeasureString(axisY.Title, font);
                g.TranslateTransform(10, plot.Top + (plot.Height + size.Width) / 2);
                g.RotateTransform(-90);
                g.DrawString(axisY.Title, font, Brushes.Black, 0, 0);
                g.ResetTransform();
            }
        }
    }

    public class Title
    {
        public Font Font { get; set; }
        public string Text { get; set; }
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Axis[] Axes => new Axis[] { AxisX, AxisY };
        public Color BorderColor { get; set; }
    }

    public class Axis
    {
        /// <summary>
        /// Only stored: the painting never reads it and always draws labels in the control's font,
        /// while the library shrinks or wraps labels to fit when this is true.
        /// </summary>
        public bool IsLabelAutoFit { get; set; } = true;
        public Grid MajorGrid { get; } = new Grid();
        public Grid MajorTickMark { get; } = new Grid();
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public string Title { get; set; }
        public Font TitleFont { get; set; }
        public CustomLabelsCollection CustomLabels { get; } = new CustomLabelsCollection();
    }

    /// <summary>Grid lines and tick marks: only their switch is set.</summary>
    public class Grid
    {
        public bool Enabled { get; set; } = true;
    }

    public class CustomLabel
    {
        public double FromPosition { get; set; }
        public double ToPosition { get; set; }
        public string Text { get; set; }
    }

    public class CustomLabelsCollection : List<CustomLabel>
    {
        public CustomLabel Add(double fromPosition, double toPosition, string text)
        {
            CustomLabel label = new CustomLabel { FromPosition = fromPosition, ToPosition = toPosition, Text = text };
            Add(label);
            return label;
        }
    }

    public class Series
    {
        public string ChartArea { get; set; }
        /// <summary>
        /// Stored but never read, whereas the library parses this string into drawing attributes
        /// such as bar width.
        /// </summary>
        public string CustomProperties { get; set; }
        public string Legend { get; set; }
        public string Name { get; set; }
        public Color ShadowColor { get; set; }
        public ChartValueType XValueType { get; set; }
        public int YValuesPerPoint { get; set; } = 1;
        public ChartValueType YValueType { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection : List<DataPoint>
    {
        public DataPoint Add(params double[] yValues)
        {
            DataPoint point = new DataPoint { XValue = Count, YValues = yValues };
            Add(point);
            return point;
        }
    }

    public class DataPoint
    {
        public Color Color { get; set; } = Color.SteelBlue;
        public double XValue { get; set; }
        public double[] YValues { get; set; } = new double[0];

        public void SetValueXY(double xValue, params double[] yValues)
        {
            XValue = xValue;
            YValues = yValues;
        }
    }
}
