// Stand-in for the NinjaTrader 7 host (not the host itself): the chart with its toolbar, panels,
// painting, drawn objects and rectangle tool, and the plot and line types, written from what the
// indicators call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NinjaTrader.Data;
using NinjaTrader.Indicator;

namespace NinjaTrader.Gui.Chart
{
	/// <summary>
	/// Only four plot styles are defined in this stub, while NinjaTrader also has others, such as
	/// Dot, Square, Cross, Block and the triangles.
	/// </summary>
	public enum PlotStyle { Line, Bar, Hash, HLine }

	/// <summary>
	/// Only three draw types are defined in this stub, while NinjaTrader also has many more, such
	/// as Line, Ray, Arrow and Text.
	/// </summary>
	public enum DrawType { Rectangle, HorizontalLine, TextFixed }

	/// <summary>
	/// Only BottomLeft is defined in this stub, while NinjaTrader's TextPosition also offers the
	/// other corners and Center.
	/// </summary>
	public enum TextPosition { BottomLeft }

	public class Plot
	{
		public Pen Pen;
		public PlotStyle PlotStyle;
		public string Name;
		public double Min = double.MinValue;
		public double Max = double.MaxValue;

		public Plot(Pen pen, PlotStyle plotStyle, string name)
		{
			Pen = pen;
			PlotStyle = plotStyle;
			Name = name;
		}

		public Plot(Pen pen, string name) : this(pen, PlotStyle.Line, name) {}
		public Plot(Color color, PlotStyle plotStyle, string name) : this(new Pen(color), plotStyle, name) {}
		public Plot(Color color, string name) : this(new Pen(color), PlotStyle.Line, name) {}
	}

	/// <summary>A horizontal line at a fixed value in the indicator's panel.</summary>
	public class Line
	{
		public Pen Pen;
		public double Value;
		public string Name;

		public Line(Color color, double value, string name)
		{
			Pen = new Pen(color);
			Value = value;
			Name = name;
		}
	}

	public class ChartStyle
	{
		/// <summary>The candle outline.</summary>
		public Pen Pen = new Pen(Color.Black);
		/// <summary>The candle wick.</summary>
		public Pen Pen2 = new Pen(Color.Black);
	}

	public class CollectionEventArgs : EventArgs
	{
		public object Value;

		public CollectionEventArgs(object value)
		{
			Value = value;
		}
	}

	public abstract class ChartObject
	{
		public string Tag { get; set; }
		public DrawType DrawType { get; protected set; }

		internal abstract void Paint(Graphics graphics, ChartControl chart, Rectangle pricePanel);

		/// <summary>
		/// In this stub only a rectangle overrides this, so a click can select and Delete can
		/// remove only rectangles. In NinjaTrader, drawn objects such as horizontal lines and text
		/// can also be clicked and selected.
		/// </summary>
		internal virtual bool HitTest(ChartControl chart, Point point)
		{
			return false;
		}
	}

	public interface IRectangle
	{
		string Tag { get; }
		int StartBarsAgo { get; }
		int EndBarsAgo { get; }
		DateTime StartTime { get; }
		DateTime EndTime { get; }
		double StartY { get; set; }
		double EndY { get; set; }
		Color AreaColor { get; set; }
		Pen Pen { get; }
	}

	/// <summary>A rectangle drawn on the price panel; bars ago count back from the last closed bar, Count - 2.</summary>
	public class ChartRectangle : ChartObject, IRectangle
	{
		private readonly Bars bars;

		public DateTime StartTime { get; private set; }
		public DateTime EndTime { get; private set; }
		public double StartY { get; set; }
		public double EndY { get; set; }
		public Color AreaColor { get; set; }
		public Pen Pen { get; private set; }

		public ChartRectangle(Bars bars, string tag, DateTime startTime, double startY, DateTime endTime, double endY)
		{
			this.bars = bars;
			DrawType = DrawType.Rectangle;
			Tag = tag;
			StartTime = startTime;
			StartY = startY;
			EndTime = endTime;
			EndY = endY;
			AreaColor = Color.FromArgb(60, Color.CornflowerBlue);
			Pen = new Pen(Color.CornflowerBlue);
		}

		public int StartBarsAgo
		{
			get { return bars.Count - 2 - bars.GetBar(StartTime); }
		}

		public int EndBarsAgo
		{
			get { return bars.Count - 2 - bars.GetBar(EndTime); }
		}

		private Rectangle Area(ChartControl chart)
		{
			int x1 = chart.GetXByBarIdx(bars, bars.GetBar(StartTime)), x2 = chart.GetXByBarIdx(bars, bars.GetBar(EndTime));
			int y1 = chart.GetYByValue(bars, StartY), y2 = chart.GetYByValue(bars, EndY);
			return Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
		}

		internal override void Paint(Graphics graphics, ChartControl chart, Rectangle pricePanel)
		{
			Rectangle area = Area(chart);
			using (SolidBrush brush = new SolidBrush(AreaColor))
				graphics.FillRectangle(brush, area);
			graphics.DrawRectangle(Pen, area);
		}

		internal override bool HitTest(ChartControl chart, Point point)
		{
			return Area(chart).Contains(point);
		}
	}

	public class ChartHorizontalLine : ChartObject
	{
		public bool Selectable = true;
		public double Y;
		public Pen Pen;

		public ChartHorizontalLine(string tag, double y, Pen pen)
		{
			DrawType = DrawType.HorizontalLine;
			Tag = tag;
			Y = y;
			Pen = pen;
		}

		internal override void Paint(Graphics graphics, ChartControl chart, Rectangle pricePanel)
		{
			int y = chart.GetYByValue(chart.Bars, Y);
			graphics.DrawLine(Pen, pricePanel.Left, y, pricePanel.Right, y);
		}
	}

	public class ChartText : ChartObject
	{
		public string Text;
		public TextPosition Position;

		public ChartText(string tag, string text, TextPosition position)
		{
			DrawType = DrawType.TextFixed;
			Tag = tag;
			Text = text;
			Position = position;
		}

		/// <summary>
		/// This stub ignores Position and always paints the text at the bottom left of the price
		/// panel, in black with the chart font. NinjaTrader places fixed text at the corner or
		/// centre that its TextPosition names.
		/// </summary>
		internal override void Paint(Graphics graphics, ChartControl chart, Rectangle pricePanel)
		{
			SizeF size = graphics.MeasureString(Text, chart.Font);
			graphics.DrawString(Text, chart.Font, Brushes.Black, pricePanel.Left + 4, pricePanel.Bottom - size.Height - 4);
		}
	}

	/// <summary>The drawn objects, raising InsertComplete and RemoveComplete.</summary>
	public class ChartObjectCollection : IEnumerable<ChartObject>
	{
		private readonly List<ChartObject> objects = new List<ChartObject>();

		public event EventHandler<CollectionEventArgs> InsertComplete;
		public event EventHandler<CollectionEventArgs> RemoveComplete;

		public void Add(ChartObject chartObject)
		{
			objects.Add(chartObject);
			if (InsertComplete != null) InsertComplete(this, new CollectionEventArgs(chartObject));
		}

		public void Remove(ChartObject chartObject)
		{
			if (objects.Remove(chartObject) && RemoveComplete != null)
				RemoveComplete(this, new CollectionEventArgs(chartObject));
		}

		public bool Contains(ChartObject chartObject)
		{
			return objects.Contains(chartObject);
		}

		/// <summary>Adds an object in place of any object of the same tag.</summary>
		internal void Put(ChartObject chartObject)
		{
			ChartObject old = objects.Find(o => o.Tag == chartObject.Tag);
			if (old != null) Remove(old);
			Add(chartObject);
		}

		public IEnumerator<ChartObject> GetEnumerator()
		{
			return new List<ChartObject>(objects).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// The chart: a toolbar (tsrTool with btnDraw and its mnuRectangle) above the panel the bars are
	/// painted on. The price panel holds the candles and overlay indicators; each other indicator gets
	/// a panel below it.
	/// </summary>
	public class ChartControl : Control
	{
		public readonly Control ChartPanel;
		public readonly ChartObjectCollection ChartObjects = new ChartObjectCollection();
		public readonly ChartStyle ChartStyle = new ChartStyle();
		public bool HorizontalGridLines = true;
		public bool VerticalGridLines = true;
		public Color UpColor = Color.LimeGreen;
		public Color DownColor = Color.Red;
		public int BarSpace = 8;
		public int BarMarginRight = 8;
		internal Bars Bars;
		private Host host;
		private int scrollBack;
		private bool rectangleTool;
		private Point? dragStart;
		private ChartObject selected;
		private int rectangles;
		private Area priceArea;
		private readonly Dictionary<IndicatorBase, Area> areas = new Dictionary<IndicatorBase, Area>();

		private class Area
		{
			public Rectangle Bounds;
			public double Min, Max;
		}

		public ChartControl()
		{
			ChartPanel = new Panel(this);
			ToolStrip toolStrip = new ToolStrip();
			toolStrip.Name = "tsrTool";
			toolStrip.Dock = DockStyle.Top;
			ToolStripDropDownButton draw = new ToolStripDropDownButton("Draw");
			draw.Name = "btnDraw";
			ToolStripMenuItem rectangle = new ToolStripMenuItem("Rectangle");
			rectangle.Name = "mnuRectangle";
			rectangle.Click += delegate { rectangleTool = true; ChartPanel.Cursor = Cursors.Cross; };
			draw.DropDownItems.Add(rectangle);
			toolStrip.Items.Add(draw);
			Controls.Add(ChartPanel);
			Controls.Add(toolStrip);
			ChartPanel.BringToFront();
			Size = new Size(1000, 600);
		}

		internal void Attach(Host chartHost)
		{
			host = chartHost;
			Bars = chartHost.Bars;
		}

		public int LastBarPainted
		{
			get { return Math.Max(0, Bars.Count - 1 - scrollBack); }
		}

		public int FirstBarPainted
		{
			get { return Math.Max(0, LastBarPainted - Math.Max(1, (ChartPanel.Width - BarMarginRight) / BarSpace) + 1); }
		}

		public int GetXByBarIdx(Bars bars, int index)
		{
			return ChartPanel.Width - BarMarginRight - (LastBarPainted - index) * BarSpace - BarSpace / 2;
		}

		public int GetYByValue(Bars bars, double value)
		{
			return ToY(PriceArea.Bounds, PriceArea.Min, PriceArea.Max, value);
		}

		public int GetYByValue(IndicatorBase indicator, double value)
		{
			Area area;
			if (!areas.TryGetValue(indicator, out area)) area = PriceArea;
			return ToY(area.Bounds, area.Min, area.Max, value);
		}

		internal static int ToY(Rectangle bounds, double min, double max, double value)
		{
			return bounds.Bottom - (int)Math.Round((value - min) / (max - min) * bounds.Height);
		}

		private Area PriceArea
		{
			get
			{
				if (priceArea == null) Layout(ChartPanel.ClientRectangle);
				return priceArea;
			}
		}

		/// <summary>Splits the panel: price panel on top, one panel below for each indicator that is not an overlay.</summary>
		private void Layout(Rectangle client)
		{
			List<IndicatorBase> below = host == null ? new List<IndicatorBase>() : host.Indicators.FindAll(i => !i.Overlay);
			int priceHeight = below.Count == 0 ? client.Height : client.Height * 3 / 5;
			priceArea = new Area { Bounds = new Rectangle(client.Left, client.Top, client.Width, priceHeight) };
			Range(priceArea, FirstBarPainted, LastBarPainted, i => new[] { Bars.Get(i).Low, Bars.Get(i).High });
			areas.Clear();
			for (int k = 0; k < below.Count; k++)
			{
				int height = (client.Height - priceHeight) / below.Count;
				IndicatorBase indicator = below[k];
				Area area = new Area { Bounds = new Rectangle(client.Left, client.Top + priceHeight + k * height, client.Width, height) };
				List<double> fixedValues = indicator.Lines.ConvertAll(l => l.Value);
				Range(area, FirstBarPainted, LastBarPainted, i =>
				{
					List<double> found = new List<double>(fixedValues);
					foreach (DataSeries series in indicator.Values)
					{
						double v;
						if (series.TryGet(i, out v)) found.Add(v);
					}
					return found.ToArray();
				});
				areas[indicator] = area;
			}
		}

		private static void Range(Area area, int first, int last, Func<int, double[]> valuesAt)
		{
			area.Min = double.MaxValue;
			area.Max = double.MinValue;
			for (int i = first; i <= last; i++)
				foreach (double v in valuesAt(i))
				{
					area.Min = Math.Min(area.Min, v);
					area.Max = Math.Max(area.Max, v);
				}
			if (area.Min > area.Max) { area.Min = 0; area.Max = 1; }
			double pad = area.Max > area.Min ? (area.Max - area.Min) * 0.05 : 0.5;
			area.Min -= pad;
			area.Max += pad;
		}

		/// <summary>Paints the whole chart into graphics; the panel's OnPaint and ToBitmap both use it.</summary>
		public void PaintChart(Graphics graphics, Rectangle client)
		{
			graphics.Clear(Color.White);
			if (Bars == null || Bars.Count == 0) return;
			Layout(client);
			Rectangle price = priceArea.Bounds;
			using (Pen grid = new Pen(Color.Gainsboro))
			{
				for (int k = 1; HorizontalGridLines && k < 5; k++)
					graphics.DrawLine(grid, price.Left, price.Top + price.Height * k / 5, price.Right, price.Top + price.Height * k / 5);
				for (int i = FirstBarPainted; VerticalGridLines && i <= LastBarPainted; i += 10)
					graphics.DrawLine(grid, GetXByBarIdx(Bars, i), client.Top, GetXByBarIdx(Bars, i), client.Bottom);
			}
			for (int i = FirstBarPainted; i <= LastBarPainted; i++)
			{
				Bar bar = Bars.Get(i);
				int x = GetXByBarIdx(Bars, i);
				int top = GetYByValue(Bars, Math.Max(bar.Open, bar.Close)), bottom = GetYByValue(Bars, Math.Min(bar.Open, bar.Close));
				graphics.DrawLine(ChartStyle.Pen2, x, GetYByValue(Bars, bar.High), x, GetYByValue(Bars, bar.Low));
				Rectangle body = new Rectangle(x - BarSpace / 2 + 1, top, Math.Max(1, BarSpace - 2), Math.Max(1, bottom - top));
				using (SolidBrush brush = new SolidBrush(bar.Close >= bar.Open ? UpColor : DownColor))
					graphics.FillRectangle(brush, body);
				graphics.DrawRectangle(ChartStyle.Pen, body);
			}
			foreach (IndicatorBase indicator in host.Indicators.ToArray())
			{
				Area area;
				if (!areas.TryGetValue(indicator, out area)) area = priceArea;
				graphics.DrawLine(Pens.Gray, area.Bounds.Left, area.Bounds.Top, area.Bounds.Right, area.Bounds.Top);
				graphics.SetClip(area.Bounds);
				try { indicator.Plot(graphics, area.Bounds, area.Min, area.Max); }
				catch (Exception ex) { Console.WriteLine("Error on calling 'Plot' method for indicator '" + indicator.Name + "': " + ex.Message); }
				graphics.ResetClip();
			}
			foreach (ChartObject chartObject in ChartObjects)
				if (chartObject.DrawType != DrawType.TextFixed) chartObject.Paint(graphics, this, price);
			foreach (ChartObject chartObject in ChartObjects)
				if (chartObject.DrawType == DrawType.TextFixed) chartObject.Paint(graphics, this, price);
		}

		/// <summary>The chart as the panel shows it, for a PNG.</summary>
		public Bitmap ToBitmap()
		{
			Bitmap bitmap = new Bitmap(ChartPanel.Width, ChartPanel.Height);
			using (Graphics graphics = Graphics.FromImage(bitmap))
				PaintChart(graphics, new Rectangle(Point.Empty, bitmap.Size));
			return bitmap;
		}

		private void MouseDownOnPanel(MouseEventArgs e)
		{
			ChartPanel.Focus();
			if (rectangleTool)
			{
				if (priceArea != null && priceArea.Bounds.Contains(e.Location)) dragStart = e.Location;
				return;
			}
			selected = null;
			foreach (ChartObject chartObject in ChartObjects)
				if (chartObject.HitTest(this, e.Location)) selected = chartObject;
		}

		/// <summary>
		/// A drag with the rectangle tool inserts the rectangle, and the cursor returns to the arrow;
		/// a release without a move inserts nothing and leaves the tool armed.
		/// </summary>
		private void MouseUpOnPanel(MouseEventArgs e)
		{
			if (!rectangleTool || dragStart == null || Bars.Count == 0) return;
			if (e.Location == dragStart.Value) { dragStart = null; return; }
			int a = BarIdxByX(dragStart.Value.X), b = BarIdxByX(e.X);
			double y1 = ValueByY(dragStart.Value.Y), y2 = ValueByY(e.Y);
			rectangleTool = false;
			dragStart = null;
			ChartObjects.Add(new ChartRectangle(Bars, "Rectangle" + ++rectangles, Bars.Get(Math.Min(a, b)).Time, Math.Max(y1, y2), Bars.Get(Math.Max(a, b)).Time, Math.Min(y1, y2)));
			ChartPanel.Cursor = Cursors.Arrow;
			ChartPanel.Refresh();
		}

		private void KeyDownOnPanel(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Left) scrollBack = Math.Min(scrollBack + 1, Math.Max(0, Bars.Count - 1));
			if (e.KeyCode == Keys.Right) scrollBack = Math.Max(0, scrollBack - 1);
			if (e.KeyCode == Keys.Delete && selected != null)
			{
				ChartObjects.Remove(selected);
				selected = null;
			}
			ChartPanel.Refresh();
		}

		private int BarIdxByX(int x)
		{
			int fromRight = (ChartPanel.Width - BarMarginRight - x) / BarSpace;
			return Math.Max(0, Math.Min(Bars.Count - 1, LastBarPainted - fromRight));
		}

		private double ValueByY(int y)
		{
			Rectangle bounds = PriceArea.Bounds;
			return PriceArea.Min + (double)(bounds.Bottom - y) / bounds.Height * (PriceArea.Max - PriceArea.Min);
		}

		/// <summary>The panel the bars are painted on; it takes the focus, arrow keys and Delete.</summary>
		private class Panel : Control
		{
			private readonly ChartControl chart;

			public Panel(ChartControl chart)
			{
				this.chart = chart;
				Dock = DockStyle.Fill;
				Cursor = Cursors.Arrow;
				SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				chart.PaintChart(e.Graphics, ClientRectangle);
			}

			protected override bool IsInputKey(Keys keyData)
			{
				return keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				base.OnMouseDown(e);
				chart.MouseDownOnPanel(e);
			}

			protected override void OnMouseUp(MouseEventArgs e)
			{
				base.OnMouseUp(e);
				chart.MouseUpOnPanel(e);
			}

			protected override void OnKeyDown(KeyEventArgs e)
			{
				base.OnKeyDown(e);
				chart.KeyDownOnPanel(e);
			}
		}
	}
}
