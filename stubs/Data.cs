// Stand-in for the NinjaTrader 7 host (not the host itself): bars built from trades, the data
// series that indicators keep per bar, and market data events, written from what the indicators call.
using System;
using System.Collections.Generic;
using NinjaTrader.Indicator;

namespace NinjaTrader.Data
{
	public enum PeriodType { Tick, Minute, Day, Week, Month }

	public enum MarketDataType { Ask, Bid, Last }

	public enum MaximumBarsLookBack { Infinite, TwoHundredFiftySix }

	public class Period
	{
		public PeriodType Id;
		public int Value;
		public MarketDataType MarketDataType;

		public Period(PeriodType id, int value, MarketDataType marketDataType)
		{
			Id = id;
			Value = value;
			MarketDataType = marketDataType;
		}
	}

	public class MarketDataEventArgs : EventArgs
	{
		public MarketDataType MarketDataType;
		public double Price;
		public long Volume;
		public DateTime Time;
		/// <summary>The latest quotes when the event arrives.</summary>
		public MarketData MarketData;

		public MarketDataEventArgs(MarketDataType type, double price, long volume, DateTime time)
		{
			MarketDataType = type;
			Price = price;
			Volume = volume;
			Time = time;
		}
	}

	public class MarketData
	{
		public MarketDataEventArgs Ask;
		public MarketDataEventArgs Bid;
	}

	public class Bar
	{
		public DateTime Time;
		public double Open, High, Low, Close;
		public long Volume;
	}

	/// <summary>
	/// Bars of one period built from trades: Tick n holds n trades stamped with the last trade's time,
	/// Minute n is aligned on n-minute boundaries and stamped with its end, Day, Week and Month are
	/// calendar periods stamped with their first date.
	/// </summary>
	public class Bars
	{
		public Period Period;
		private List<Bar> bars = new List<Bar>();
		private int tradesInBar, periodsInBar;
		private DateTime lastStamp;
		private long lastSeq = -1;

		public Bars(Period period)
		{
			Period = period;
		}

		public int Count
		{
			get { return bars.Count; }
		}

		public Bar Get(int index)
		{
			return bars[index];
		}

		/// <summary>The first bar stamped at or after time, or the last bar if none is.</summary>
		public int GetBar(DateTime time)
		{
			int lo = 0, hi = bars.Count - 1;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (bars[mid].Time >= time) hi = mid;
				else lo = mid + 1;
			}
			return lo;
		}

		private DateTime Stamp(DateTime time)
		{
			switch (Period.Id)
			{
				case PeriodType.Minute:
					long span = TimeSpan.TicksPerMinute * Period.Value;
					long intoDay = time.Ticks - time.Date.Ticks;
					return time.Date.AddTicks((intoDay + span - 1) / span * span);
				case PeriodType.Day:
					return time.Date;
				case PeriodType.Week:
					return time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));
				case PeriodType.Month:
					return new DateTime(time.Year, time.Month, 1);
			}
			return time;
		}

		/// <summary>Takes one trade; a second call for the same event (seq) does nothing.</summary>
		internal void Take(long seq, MarketDataEventArgs e)
		{
			if (seq == lastSeq) return;
			lastSeq = seq;
			DateTime stamp = Stamp(e.Time);
			bool tick = Period.Id == PeriodType.Tick;
			bool open = bars.Count == 0 || (tick ? tradesInBar >= Period.Value
				: stamp != lastStamp && (Period.Id == PeriodType.Minute || periodsInBar >= Period.Value));
			if (!tick && stamp != lastStamp)
			{
				periodsInBar = open ? 1 : periodsInBar + 1;
				lastStamp = stamp;
			}
			if (open)
			{
				bars.Add(new Bar { Time = stamp, Open = e.Price, High = e.Price, Low = e.Price, Close = e.Price, Volume = e.Volume });
				tradesInBar = 1;
				return;
			}
			Bar bar = bars[bars.Count - 1];
			bar.High = Math.Max(bar.High, e.Price);
			bar.Low = Math.Min(bar.Low, e.Price);
			bar.Close = e.Price;
			bar.Volume += e.Volume;
			if (tick) bar.Time = stamp;
			tradesInBar++;
		}
	}

	/// <summary>One field of a series of bars, read in bars ago from the bar being processed.</summary>
	public class BarsSeries<T>
	{
		private Func<Bars> bars;
		private Func<int> current;
		private Func<Bar, T> field;

		public BarsSeries(Func<Bars> bars, Func<int> current, Func<Bar, T> field)
		{
			this.bars = bars;
			this.current = current;
			this.field = field;
		}

		public T this[int barsAgo]
		{
			get
			{
				int index = current() - barsAgo;
				if (index < 0 || index >= bars().Count)
					throw new ArgumentOutOfRangeException("barsAgo", "bar " + index + " of " + bars().Count);
				return field(bars().Get(index));
			}
		}
	}

	/// <summary>
	/// One slot per bar of the owner's primary series. Set writes the primary series' current bar,
	/// Reset clears a slot, and a cleared slot reads as the default value and is not painted.
	/// </summary>
	public class Series<T>
	{
		private IndicatorBase owner;
		private Dictionary<int, T> values = new Dictionary<int, T>();

		public Series(IndicatorBase owner)
		{
			this.owner = owner;
		}

		private int Current
		{
			get { return owner.CurrentBars == null ? -1 : owner.CurrentBars[0]; }
		}

		public void Set(T value)
		{
			if (Current >= 0) values[Current] = value;
		}

		public void Reset()
		{
			Reset(0);
		}

		public void Reset(int barsAgo)
		{
			values.Remove(Current - barsAgo);
		}

		public T this[int barsAgo]
		{
			get
			{
				int index = Current - barsAgo;
				if (index < 0 && Current >= 0) throw new ArgumentOutOfRangeException("barsAgo");
				T value;
				values.TryGetValue(index, out value);
				return value;
			}
		}

		public int Count
		{
			get { return owner.BarsArray.Length == 0 ? 0 : owner.BarsArray[0].Count; }
		}

		internal bool TryGet(int index, out T value)
		{
			return values.TryGetValue(index, out value);
		}
	}

	public class DataSeries : Series<double>
	{
		public DataSeries(IndicatorBase owner) : base(owner) {}
		public DataSeries(IndicatorBase owner, MaximumBarsLookBack lookBack) : base(owner) {}
	}

	public class IntSeries : Series<int>
	{
		public IntSeries(IndicatorBase owner) : base(owner) {}
	}

	public class BoolSeries : Series<bool>
	{
		public BoolSeries(IndicatorBase owner) : base(owner) {}
	}
}
