// Stand-in for the NinjaTrader 7 host (not the host itself): the indicator base class with its
// life cycle, series access, plots, output and drawing calls, written from what the indicators call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.Gui.Design
{
	[AttributeUsage(AttributeTargets.Property)]
	public class DisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
	{
		public DisplayNameAttribute(string displayName) : base(displayName) {}
	}
}

namespace NinjaTrader
{
	/// <summary>The settings grid category; every file finds it in this namespace.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class GridCategoryAttribute : System.ComponentModel.CategoryAttribute
	{
		public GridCategoryAttribute(string category) : base(category) {}
	}
}

namespace NinjaTrader.Indicator
{
	public abstract class IndicatorBase
	{
		public bool CalculateOnBarClose = true;
		public bool Overlay;
		public bool PriceTypeSupported;
		public bool PlotsConfigurable;
		public bool DrawOnPricePanel = true;
		public MaximumBarsLookBack MaximumBarsLookBack;
		public Instrument Instrument;
		public ChartControl ChartControl;
		public bool Historical = true;
		public int BarsInProgress;
		public int[] CurrentBars;
		public BarsSeries<double>[] Opens, Highs, Lows, Closes, Volumes;
		public BarsSeries<DateTime>[] Times;
		public readonly BarsSeries<double> Open, High, Low, Close, Volume;
		public readonly BarsSeries<DateTime> Time;

		internal Host Host;
		internal long DoneSeq = -1;
		internal readonly List<IndicatorBase> Children = new List<IndicatorBase>();
		internal readonly List<Line> Lines = new List<Line>();
		private readonly List<Bars> bars = new List<Bars>();
		private readonly List<Plot> plots = new List<Plot>();
		private readonly List<DataSeries> values = new List<DataSeries>();
		private bool started;

		protected IndicatorBase()
		{
			Open = new BarsSeries<double>(() => Bars, () => CurrentBar, b => b.Open);
			High = new BarsSeries<double>(() => Bars, () => CurrentBar, b => b.High);
			Low = new BarsSeries<double>(() => Bars, () => CurrentBar, b => b.Low);
			Close = new BarsSeries<double>(() => Bars, () => CurrentBar, b => b.Close);
			Volume = new BarsSeries<double>(() => Bars, () => CurrentBar, b => b.Volume);
			Time = new BarsSeries<DateTime>(() => Bars, () => CurrentBar, b => b.Time);
		}

		public string Name
		{
			get { return GetType().Name; }
		}

		public double TickSize
		{
			get { return Instrument.MasterInstrument.TickSize; }
		}

		public int CurrentBar
		{
			get { return CurrentBars[BarsInProgress]; }
		}

		public Bars Bars
		{
			get { return bars[BarsInProgress]; }
		}

		public Bars[] BarsArray
		{
			get { return bars.ToArray(); }
		}

		public DataSeries[] Values
		{
			get { return values.ToArray(); }
		}

		public Plot[] Plots
		{
			get { return plots.ToArray(); }
		}

		public int LastBarIndexPainted
		{
			get { return ChartControl.LastBarPainted; }
		}

		protected virtual void Initialize() {}
		protected virtual void OnStartUp() {}
		protected virtual void OnBarUpdate() {}
		protected virtual void OnMarketData(MarketDataEventArgs e) {}
		protected virtual void OnTermination() {}
		public virtual void Dispose() {}

		/// <summary>Adds a series of another period: BarsArray[1], [2]… in call order.</summary>
		public void Add(PeriodType periodType, int period)
		{
			bars.Add(new Bars(new Period(periodType, period, MarketDataType.Last)));
		}

		public void Add(Plot plot)
		{
			plots.Add(plot);
			values.Add(new DataSeries(this));
		}

		public void Add(Line line)
		{
			Lines.Add(line);
		}

		public void Print(string text)
		{
			Console.WriteLine(text);
		}

		/// <summary>There is no sound device here: the file that would play is reported instead.</summary>
		public void PlaySound(string path)
		{
			Console.WriteLine("PlaySound: " + path);
		}

		/// <summary>Brings this indicator up to the event the host is processing.</summary>
		public void Update()
		{
			if (Host != null) Host.Process(this);
		}

		public void DrawTextFixed(string tag, string text, TextPosition position)
		{
			ChartControl.ChartObjects.Put(new ChartText(tag, text, position));
		}

		public ChartHorizontalLine DrawHorizontalLine(string tag, bool autoScale, double y, Color color, DashStyle dashStyle, int width)
		{
			// The autoScale argument is ignored in this stub, so the line never affects the
			// chart's price scale; in NinjaTrader 7, autoScale set to true makes the y-axis scale
			// take the line's value in.
			ChartHorizontalLine line = new ChartHorizontalLine(tag, y, new Pen(color, width) { DashStyle = dashStyle });
			ChartControl.ChartObjects.Put(line);
			return line;
		}

		/// <summary>The base drawing: each plot's values over the painted bars, then each line.</summary>
		public virtual void Plot(Graphics graphics, Rectangle bounds, double min, double max)
		{
			ChartControl chart = ChartControl;
			for (int p = 0; p < plots.Count; p++)
			{
				Plot plot = plots[p];
				Point? previous = null;
				Point? last = null;
				for (int i = chart.FirstBarPainted; i <= chart.LastBarPainted; i++)
				{
					double v;
					if (!values[p].TryGet(i, out v) || v < plot.Min || v > plot.Max)
					{
						previous = null;
						continue;
					}
					Point point = new Point(chart.GetXByBarIdx(bars[0], i), ChartControl.ToY(bounds, min, max, v));
					switch (plot.PlotStyle)
					{
						case PlotStyle.Line:
							if (previous.HasValue) graphics.DrawLine(plot.Pen, previous.Value, point);
							break;
						case PlotStyle.Bar:
							graphics.DrawLine(plot.Pen, point.X, ChartControl.ToY(bounds, min, max, 0), point.X, point.Y);
							break;
						case PlotStyle.Hash:
							graphics.DrawLine(plot.Pen, point.X - chart.BarSpace / 2, point.Y, point.X + chart.BarSpace / 2, point.Y);
							break;
					}
					previous = point;
					last = point;
				}
				if (plot.PlotStyle == PlotStyle.HLine && last.HasValue)
					graphics.DrawLine(plot.Pen, bounds.Left, last.Value.Y, bounds.Right, last.Value.Y);
			}
			foreach (Line line in Lines)
			{
				int y = ChartControl.ToY(bounds, min, max, line.Value);
				graphics.DrawLine(line.Pen, bounds.Left, y, bounds.Right, y);
			}
		}

		/// <summary>
		/// Takes a child indicator (MarketDeltaMini for its callers): it shares this indicator's bars,
		/// instrument and chart, is initialized, caught up with the bars so far, and from then on gets
		/// every event before this indicator does.
		/// </summary>
		protected void AddChild(IndicatorBase child)
		{
			child.SetUp(Host, bars[0], Instrument, ChartControl);
			Children.Add(child);
			if (Host != null) Host.CatchUp(child);
		}

		internal void SetUp(Host host, Bars primary, Instrument instrument, ChartControl chart)
		{
			Host = host;
			Instrument = instrument;
			ChartControl = chart;
			bars.Add(primary);
			Initialize();
			int n = bars.Count;
			CurrentBars = new int[n];
			Opens = new BarsSeries<double>[n];
			Highs = new BarsSeries<double>[n];
			Lows = new BarsSeries<double>[n];
			Closes = new BarsSeries<double>[n];
			Volumes = new BarsSeries<double>[n];
			Times = new BarsSeries<DateTime>[n];
			for (int i = 0; i < n; i++)
			{
				int s = i;
				CurrentBars[i] = -1;
				Opens[i] = new BarsSeries<double>(() => bars[s], () => CurrentBars[s], b => b.Open);
				Highs[i] = new BarsSeries<double>(() => bars[s], () => CurrentBars[s], b => b.High);
				Lows[i] = new BarsSeries<double>(() => bars[s], () => CurrentBars[s], b => b.Low);
				Closes[i] = new BarsSeries<double>(() => bars[s], () => CurrentBars[s], b => b.Close);
				Volumes[i] = new BarsSeries<double>(() => bars[s], () => CurrentBars[s], b => b.Volume);
				Times[i] = new BarsSeries<DateTime>(() => bars[s], () => CurrentBars[s], b => b.Time);
			}
		}

		internal void MarketData(MarketDataEventArgs e)
		{
			Historical = false;
			try { OnMarketData(e); }
			catch (Exception ex) { Print("Error on calling 'OnMarketData' method for indicator '" + Name + "': " + ex.Message); }
		}

		/// <summary>
		/// Runs OnBarUpdate for each series in index order: in history and with CalculateOnBarClose
		/// for each closed bar, in real time without it for every trade on the forming bar.
		/// </summary>
		internal void UpdateBars(bool historical)
		{
			Historical = historical;
			for (int i = 0; i < bars.Count; i++)
			{
				int target = bars[i].Count - (historical || CalculateOnBarClose ? 2 : 1);
				if (!historical && !CalculateOnBarClose && CurrentBars[i] == target && target >= 0)
					BarUpdate(i);
				while (CurrentBars[i] < target)
				{
					CurrentBars[i]++;
					BarUpdate(i);
				}
			}
			BarsInProgress = 0;
		}

		private void BarUpdate(int series)
		{
			BarsInProgress = series;
			try
			{
				if (!started)
				{
					started = true;
					OnStartUp();
				}
				OnBarUpdate();
			}
			catch (Exception ex)
			{
				Print("Error on calling 'OnBarUpdate' method for indicator '" + Name + "' on bar " + CurrentBar + ": " + ex.Message);
			}
		}

		internal void Terminate()
		{
			OnTermination();
			Dispose();
		}
	}

	public partial class Indicator : IndicatorBase
	{
	}
}
