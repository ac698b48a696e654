// Stand-in for the NinjaTrader 7 host (not the host itself): a Market Analyzer column run on bars of
// its Period, its cell showing Format(Value), written from what the column calls.
using System;
using System.Drawing;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.MarketAnalyzer
{
	public class BoardControl
	{
		public int BarsBack;
		public Color BackColor = SystemColors.Window;
	}

	public abstract class Column
	{
		public Period Period = new Period(PeriodType.Minute, 1, MarketDataType.Last);
		public bool CalculateOnBarClose = true;
		public bool CalculateOnBarCloseConfigurable;
		public bool DataSeriesConfigurable;
		public bool RequiresBars;
		public BoardControl BoardControl = new BoardControl();
		public Instrument Instrument;
		public double Value;
		public readonly BarsSeries<DateTime> Time;
		public readonly BarsSeries<double> Close;
		private Bars bars;
		private int current = -1;
		private long seq;

		protected Column()
		{
			Time = new BarsSeries<DateTime>(() => bars, () => current, b => b.Time);
			Close = new BarsSeries<double>(() => bars, () => current, b => b.Close);
		}

		protected virtual void Initialize() {}
		protected virtual void OnBarUpdate() {}

		protected virtual string Format(double value)
		{
			return value.ToString();
		}

		/// <summary>The cell's text.</summary>
		public string Text
		{
			get { return Format(Value); }
		}

		/// <summary>The time of day as HHmmss.</summary>
		public int ToTime(DateTime time)
		{
			return time.Hour * 10000 + time.Minute * 100 + time.Second;
		}

		public void Print(string text)
		{
			Console.WriteLine(text);
		}

		internal void SetUp(Instrument instrument)
		{
			Instrument = instrument;
			Initialize();
			bars = new Bars(Period);
		}

		/// <summary>Takes one trade and runs OnBarUpdate for each bar it closes.</summary>
		internal void Take(MarketDataEventArgs e)
		{
			bars.Take(++seq, e);
			while (current < bars.Count - 2)
			{
				current++;
				OnBarUpdate();
			}
		}
	}
}
