using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using Xunit;

// The output is captured per test through Console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A chart on the stand-in host, fed market events as a test writes them, its output captured.</summary>
internal class Run : IDisposable
{
	public static readonly DateTime Day = new DateTime(2026, 12, 14);
	public readonly Host Host;
	public readonly ChartControl Chart = new ChartControl();
	private readonly StringWriter output = new StringWriter();
	private readonly TextWriter previous = Console.Out;

	public Run(PeriodType type = PeriodType.Minute, int value = 1, InstrumentType instrumentType = InstrumentType.Future, double tickSize = 0.25)
	{
		Console.SetOut(output);
		Host = new Host(new Instrument("ES 12-26", new MasterInstrument(instrumentType, tickSize)), new Period(type, value, MarketDataType.Last), Chart);
	}

	public T Add<T>(T indicator) where T : IndicatorBase
	{
		return Host.Add(indicator);
	}

	/// <summary>Events from here on are real time.</summary>
	public Run Live()
	{
		Host.Historical = false;
		return this;
	}

	/// <summary>time is "HH:mm:ss" on Day, or a full "yyyy-MM-dd HH:mm:ss".</summary>
	public Run Trade(string time, double price, long volume = 1)
	{
		return Event(MarketDataType.Last, time, price, volume);
	}

	public Run Bid(string time, double price)
	{
		return Event(MarketDataType.Bid, time, price, 0);
	}

	public Run Ask(string time, double price)
	{
		return Event(MarketDataType.Ask, time, price, 0);
	}

	public Run Event(MarketDataType type, string time, double price, long volume)
	{
		DateTime at = time.Length > 8 ? DateTime.Parse(time) : Day + TimeSpan.Parse(time);
		Host.Feed(new MarketDataEventArgs(type, price, volume, at));
		return this;
	}

	public string Output
	{
		get { return output.ToString(); }
	}

	public void Dispose()
	{
		Console.SetOut(previous);
	}
}
