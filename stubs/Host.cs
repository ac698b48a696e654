// Stand-in for the NinjaTrader 7 host (not the host itself): feeds market events to the indicators
// on a chart and to Market Analyzer columns, history first and then real time.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.MarketAnalyzer;

namespace NinjaTrader.Indicator
{
	public class Host
	{
		public readonly Instrument Instrument;
		public readonly Bars Bars;
		public readonly ChartControl Chart;
		public readonly List<IndicatorBase> Indicators = new List<IndicatorBase>();
		private readonly List<Column> columns = new List<Column>();
		private readonly MarketData quotes = new MarketData();
		private MarketDataEventArgs current;
		private long seq;

		/// <summary>True while events are history; set to false for the real-time part.</summary>
		public bool Historical = true;

		public Host(Instrument instrument, Period period, ChartControl chart)
		{
			Instrument = instrument;
			Bars = new Bars(period);
			Chart = chart;
			if (chart != null) chart.Attach(this);
		}

		/// <summary>Puts an indicator on the chart: its settings are applied already; Initialize runs here.</summary>
		public T Add<T>(T indicator) where T : IndicatorBase
		{
			indicator.SetUp(this, Bars, Instrument, Chart);
			Indicators.Add(indicator);
			return indicator;
		}

		public Column Add(Column column)
		{
			column.SetUp(Instrument);
			columns.Add(column);
			return column;
		}

		/// <summary>One market event: quotes go to OnMarketData in real time, trades also build the bars.</summary>
		public void Feed(MarketDataEventArgs e)
		{
			seq++;
			if (e.MarketDataType == MarketDataType.Ask) quotes.Ask = e;
			if (e.MarketDataType == MarketDataType.Bid) quotes.Bid = e;
			e.MarketData = quotes;
			current = e;
			foreach (IndicatorBase indicator in Indicators.ToArray())
				Process(indicator);
			if (e.MarketDataType == MarketDataType.Last)
				foreach (Column column in columns)
					column.Take(e);
		}

		/// <summary>Gives the current event to an indicator once, its children first.</summary>
		internal void Process(IndicatorBase indicator)
		{
			if (current == null || indicator.DoneSeq == seq) return;
			indicator.DoneSeq = seq;
			foreach (IndicatorBase child in indicator.Children.ToArray())
				Process(child);
			// At the switch to real time an indicator that calculates on every tick is first brought
			// up to the bar still forming.
			if (!Historical && indicator.Historical && !indicator.CalculateOnBarClose) indicator.UpdateBars(false);
			if (!Historical) indicator.MarketData(current);
			if (current.MarketDataType != MarketDataType.Last) return;
			foreach (Bars bars in indicator.BarsArray)
				bars.Take(seq, current);
			indicator.UpdateBars(Historical);
		}

		internal void CatchUp(IndicatorBase child)
		{
			child.DoneSeq = seq;
			child.UpdateBars(Historical);
		}

		/// <summary>Removes an indicator from the chart: OnTermination, then Dispose.</summary>
		public void Remove(IndicatorBase indicator)
		{
			Indicators.Remove(indicator);
			indicator.Terminate();
		}
	}
}
