/*
 * Drives minonorOrderFlowDeltaHistogram through Run: a couple of history trades, then Live for
 * real time, then bid and ask quotes and trades whose side and size set each bar's delta. The
 * tests expect futures trades to be classed by the quotes and shown in thousands of contracts,
 * forex trades to be classed by the direction of the last price change and shown in millions, and
 * stock limits to count raw lots. Checks read the DeltaUp, DeltaDn and Signal series, the printed
 * PlaySound lines and pixels of the drawn chart.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using NinjaTrader.Cbi;
using NinjaTrader.Indicator;
using Xunit;

public class DeltaHistogramTests
{
	[Fact]
	public void DeltaPerBarByBidAskDividedForFuturesDrawnGreenAndRedOverAZeroLine()
	{
		using (Run run = new Run())
		{
			minonorOrderFlowDeltaHistogram delta = run.Add(new minonorOrderFlowDeltaHistogram());
			// One-minute bars are stamped with their end, so these trades make the 09:59 and 10:00
			// bars; real-time trades before 10:00 add to bar 1, and the 10:00:10 trade opens bar
			// 2.
			run.Trade("09:58:10", 100).Trade("09:59:10", 100).Live();
			run.Bid("09:59:15", 100).Ask("09:59:15", 100.5);
			// 3000 at the ask, 1000 at the bid, 500 between the quotes: +2000 contracts, 2 shown.
			run.Trade("09:59:20", 100.5, 3000).Trade("09:59:30", 100, 1000).Trade("09:59:40", 100.25, 500);
			run.Trade("10:00:10", 100, 2500);
			// Read from bar 2, index 1 is the bar of the three earlier trades; the 2500 lots at
			// the bid make -2.5 on the new bar.
			Assert.Equal(2, delta.DeltaUp[1]);
			Assert.Equal(-2.5, delta.DeltaDn[0]);
			Bitmap bitmap = run.Chart.ToBitmap();
			// The histogram is expected in the band below the top three fifths of the bitmap.
			int priceBottom = bitmap.Height * 3 / 5;
			// Half of each bar's value (2 and -2.5) gives a y inside the drawn bar where its color
			// is sampled, and the zero line lies between the two.
			int up = run.Chart.GetYByValue(delta, 1), down = run.Chart.GetYByValue(delta, -1.25), zero = run.Chart.GetYByValue(delta, 0);
			Assert.True(up > priceBottom && down > zero && zero > up);
			Assert.Equal(Color.MediumSeaGreen.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 1), up).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 2), down).ToArgb());
			Assert.Equal(Color.DarkGray.ToArgb(), bitmap.GetPixel(10, zero).ToArgb());
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void LimitBreakMarksSignalAndPlaysTheSoundOncePerBar()
	{
		using (Run run = new Run(instrumentType: InstrumentType.Stock))
		{
			// Limits of ±5 on a stock: 3 lots stay inside, and the next 3 make 6, past the upper
			// limit.
			minonorOrderFlowDeltaHistogram delta = run.Add(new minonorOrderFlowDeltaHistogram { UpperDeltaLimit = 5, UpperDeltaSound = "Alert4.wav", LowerDeltaLimit = -5, LowerDeltaSound = "Alert4.wav" });
			run.Trade("09:58:10", 100).Trade("09:59:10", 100).Live();
			run.Bid("09:59:15", 100).Ask("09:59:15", 100.25);
			run.Trade("09:59:20", 100.25, 3);
			Assert.DoesNotContain("PlaySound", run.Output);
			run.Trade("09:59:30", 100.25, 3).Trade("09:59:40", 100.25, 1);
			// Signal is expected to stay at 6, the value at the break, after the last lot too,
			// with a single sound for the bar.
			Assert.Equal(6, delta.Signal[0]);
			Assert.Single(Regex.Matches(run.Output, "PlaySound: .*Alert4.wav"));
			// The 10:00:10 trade opens a new bar, so a second break there may sound again.
			run.Trade("10:00:10", 100, 6).Trade("10:00:20", 100, 1);
			Assert.Equal(-6, delta.Signal[0]);
			Assert.Equal(2, Regex.Matches(run.Output, "PlaySound: .*Alert4.wav").Count);
		}
	}

	[Fact]
	public void ForexTradesFollowTheTickDirectionAndDivideByAMillion()
	{
		using (Run run = new Run(instrumentType: InstrumentType.Forex, tickSize: 0.0001))
		{
			minonorOrderFlowDeltaHistogram delta = run.Add(new minonorOrderFlowDeltaHistogram());
			run.Trade("09:58:10", 1.1).Trade("09:59:10", 1.1).Live();
			run.Bid("09:59:15", 1.1).Ask("09:59:15", 1.1002);
			// No direction before the first price change: the first two trades are not counted.
			run.Trade("09:59:20", 1.1, 700000).Trade("09:59:21", 1.1001, 900000);
			// Up since 1.1001: buys, also the one that goes down; then down: a sell, though it goes up.
			run.Trade("09:59:22", 1.1001, 2000000).Trade("09:59:23", 1.1, 500000).Trade("09:59:24", 1.1002, 1000000);
			// 2,000,000 + 500,000 bought minus 1,000,000 sold is 1,500,000, shown as 1.5 and
			// compared to six decimals.
			Assert.Equal(1.5, delta.DeltaUp[0], 6);
		}
	}

	[Fact]
	public void FutureLimitsAreInTheHistogramsUnits()
	{
		using (Run run = new Run())
		{
			minonorOrderFlowDeltaHistogram delta = run.Add(new minonorOrderFlowDeltaHistogram { UpperDeltaLimit = 2, UpperDeltaSound = "Alert4.wav" });
			run.Trade("09:58:10", 100).Trade("09:59:10", 100).Live();
			// With the ask at 100.25, every trade below is a buy.
			run.Bid("09:59:15", 100).Ask("09:59:15", 100.25);
			// 1.5 shown is inside the limit of 2; 1000 more makes 2.5, a break.
			run.Trade("09:59:20", 100.25, 1500);
			Assert.DoesNotContain("PlaySound", run.Output);
			run.Trade("09:59:30", 100.25, 1000);
			Assert.Equal(2.5, delta.Signal[0]);
			Assert.Contains("PlaySound", run.Output);
		}
	}

	[Fact]
	public void FirstRealTimeTradeOpeningABarCountsInThatBarAlone()
	{
		using (Run run = new Run())
		{
			minonorOrderFlowDeltaHistogram delta = run.Add(new minonorOrderFlowDeltaHistogram());
			// Real time starts on the minute: its first trade opens the 10:01 bar.
			run.Trade("09:58:10", 100).Trade("09:59:10", 100).Live();
			run.Bid("10:00:05", 100).Ask("10:00:05", 100.25);
			run.Trade("10:00:10", 100.25, 3000);
			// The 3000 lots count in the new bar only, and the last history bar keeps 0.
			Assert.Equal(3, delta.DeltaUp[0]);
			Assert.Equal(0, delta.DeltaUp[1]);
		}
	}
}
