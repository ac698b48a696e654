using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NinjaTrader.Data;
using NinjaTrader.Indicator;
using Xunit;

public class TordaVelTests
{
	/// <summary>A 1-minute chart with tordaVel, three bars of history (09:57 to 09:59), then real time.</summary>
	internal static Run Start(tordaVel tv)
	{
		Run run = new Run();
		run.Add(tv);
		run.Trade("09:56:30", 101).Trade("09:57:30", 101).Trade("09:58:30", 101).Live();
		return run;
	}

	/// <summary>
	/// Bar 3 (10:00): 3 sold and 1 bought at 99.75 (the opening sell is moved in, so the largest sell
	/// there is 2), then a 25-lot bought at 100, an ask block and an ask imbalance; it closes at 100.
	/// </summary>
	internal static Run ZoneBar(Run run)
	{
		return run.Level("09:59:10", 99.75, 1, 0).Level("09:59:20", 99.75, 2, 1).Level("09:59:30", 100, 0, 25);
	}

	/// <summary>Zones of one bar and one price, at most one lot each side, drawn opaque.</summary>
	private static tordaVel Narrow()
	{
		return new tordaVel { BlockZoneHeight = 1, BlockFrame = 1, StackedLevels = 1, MinStackSize = 20, BlockBuyOpacity = 255, StackedBuyOpacity = 255 };
	}

	/// <summary>Whether the chart shows the buy zone colour at the right edge, at the given price.</summary>
	private static bool GreenAtRightEdge(Run run, double price)
	{
		using (Bitmap bitmap = run.Chart.ToBitmap())
			return bitmap.GetPixel(bitmap.Width - 3, run.Chart.GetYByValue(run.Host.Bars, price)).ToArgb() == Color.Green.ToArgb();
	}

	[Fact]
	public void BlockZoneFromAClosedBar_DrawnToTheRightEdge_SoundsOnEntry_Expires()
	{
		tordaVel tv = Narrow();
		tv.SignalSound = "zone.wav";
		tv.BlockZoneTimeoutType = "Minutes";
		tv.BlockZoneTimeoutValue = 2;
		using (Run run = Start(tv))
		{
			ZoneBar(run).Level("10:00:10", 101, 1, 0);
			Assert.Equal(new[] { 100.0 }, tv.buyZones[3]);
			Assert.Empty(tv.sellZones);
			Assert.True(GreenAtRightEdge(run, 100));
			using (Bitmap bitmap = run.Chart.ToBitmap())
			{
				int y = run.Chart.GetYByValue(run.Host.Bars, 100);
				Assert.NotEqual(Color.Green.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 2), y).ToArgb());
			}
			// The close comes down from 101 into the zone (99.75 to 100.25) in the 10:02 bar.
			run.Level("10:01:10", 101, 1, 0);
			Assert.DoesNotContain("zone.wav", run.Output);
			run.Level("10:01:20", 100, 1, 0).Level("10:01:30", 101, 1, 0).Level("10:01:40", 100, 1, 0);
			Assert.Single(run.Output.Split('\n').Where(l => l.StartsWith("PlaySound: ") && l.Contains("zone.wav")));
			// Two minutes after 10:00 the zone is gone.
			run.Level("10:02:10", 101, 1, 0);
			Assert.Empty(tv.buyZones);
			Assert.False(GreenAtRightEdge(run, 100));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void StackedImbalanceZone_DrawnAndSounds()
	{
		tordaVel tv = Narrow();
		tv.DisplayedSignal = "StackedImbalance";
		tv.StackedSound = "stack.wav";
		using (Run run = Start(tv))
		{
			ZoneBar(run).Level("10:00:10", 101, 1, 0);
			Assert.Equal(new[] { 100.0 }, tv.buyIStack[3]);
			Assert.True(GreenAtRightEdge(run, 100));
			run.Level("10:01:10", 101, 1, 0).Level("10:01:20", 100, 1, 0);
			Assert.Single(run.Output.Split('\n').Where(l => l.StartsWith("PlaySound: ") && l.Contains("stack.wav")));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ToolbarDropDownSwitchesTheDisplayedSignal_RemovedOnTermination()
	{
		tordaVel tv = Narrow();
		using (Run run = Start(tv))
		{
			ZoneBar(run).Level("10:00:10", 101, 1, 0);
			ToolStrip strip = (ToolStrip)run.Chart.Controls["tsrTool"];
			ToolStripDropDownButton button = strip.Items.OfType<ToolStripDropDownButton>().Single(i => i.Name == "brivaraOFzones");
			Assert.Equal(new[] { "BlockZones", "StackedImbalance", "Nothing" }, button.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
			Assert.True(GreenAtRightEdge(run, 100));
			button.DropDownItems[2].PerformClick();
			Assert.Equal("Nothing", tv.DisplayedSignal);
			Assert.Equal("Nothing", button.Text);
			Assert.False(GreenAtRightEdge(run, 100));
			button.DropDownItems[0].PerformClick();
			Assert.True(GreenAtRightEdge(run, 100));
			run.Host.Remove(tv);
			Assert.DoesNotContain(strip.Items.Cast<ToolStripItem>(), i => i.Name.StartsWith("brivaraOFzones"));
		}
	}

	[Fact]
	public void StartedWithoutAChart_StartsUpWithoutError()
	{
		using (Run run = new Run())
		{
			// A host with no chart, as a strategy or analyzer would run it; run only captures the output.
			Host host = new Host(run.Host.Instrument, run.Host.Bars.Period, null);
			host.Add(Narrow());
			host.Feed(new MarketDataEventArgs(MarketDataType.Last, 101, 1, Run.Day.AddMinutes(1)));
			host.Feed(new MarketDataEventArgs(MarketDataType.Last, 101, 1, Run.Day.AddMinutes(2)));
			Assert.DoesNotContain("'tordaVel'", run.Output);
		}
	}

	[Fact]
	public void BlockZoneWidth_ALevelOnMoreBarsInARowThanTheWidth_IsDrawnFromEachLaterBarToo()
	{
		tordaVel tv = new tordaVel { BlockZoneHeight = 1, BlockFrame = 1, BlockZoneWidth = 2 };
		using (Run run = Start(tv))
		{
			// Bars 3, 4 and 5: a buy block of 25 at 100 and a sell block of 25 at 102.
			foreach (string minute in new[] { "09:59", "10:00", "10:01" })
				run.Level(minute + ":10", 101, 1, 0).Level(minute + ":20", 100, 0, 25).Level(minute + ":30", 102, 25, 0);
			run.Level("10:02:10", 101, 1, 0);
			// Bar 4's boxes start at bar 4; bar 5's lie over them from bar 5 to the right edge.
			using (Bitmap bitmap = run.Chart.ToBitmap())
				foreach (double price in new[] { 100, 102 })
				{
					int y = run.Chart.GetYByValue(run.Host.Bars, price);
					int x = run.Chart.GetXByBarIdx(run.Host.Bars, 4) + run.Chart.BarSpace / 2;
					Assert.NotEqual(bitmap.GetPixel(x, y).ToArgb(), bitmap.GetPixel(bitmap.Width - 3, y).ToArgb());
				}
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ZoneRuns_GetZonesAndGetIStack_ReportEachRunStart_BrokenByGapsSmallLevelsOrNoImbalance()
	{
		tordaVel tv = new tordaVel { BlockZoneHeight = 2, StackedLevels = 2, MinStackSize = 10 };
		using (Run run = Start(tv))
		{
			// Bar 3: buy blocks of 25 at 100, 100.25, 100.5, none at 100.75, 25 at 101, 10 at 101.25, 25 at 101.5.
			run.Level("09:59:10", 100, 0, 1);
			foreach (double price in new[] { 100, 100.25, 100.5, 101, 101.5 })
				run.Level("09:59:20", price, 0, 25);
			run.Level("09:59:30", 101.25, 0, 10);
			// Bar 4: sells of 30 with 1 bought at each level, but 5 sold at 100.5; no level above 101 to be imbalanced against.
			foreach (double price in new[] { 100, 100.25, 100.5, 100.75, 101 })
				run.Level("10:00:20", price, price == 100.5 ? 5 : 30, 1);
			run.Level("10:01:10", 101, 1, 0);
			Assert.Equal(new[] { 100, 100.25 }, tv.buyZones[3]);
			Assert.Equal(new[] { 100.0 }, tv.sellIStack[4]);
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void Timeouts_TypeAndValueInSeconds_ZonesExpireOnceTheirBarIsOlder()
	{
		// Type, value, the last bar start that keeps the 10:00 zone, the first that drops it.
		string[][] cases =
		{
			new[] { "Seconds", "150", "10:01:10", "10:02:10" },
			new[] { "Minutes", "2", "10:01:10", "10:02:10" },
			new[] { "Hours", "1", "10:59:10", "11:00:10" },
			new[] { "Days", "1", "2026-12-15 09:59:10", "2026-12-15 10:00:10" },
			new[] { "Weeks", "5", "10:00:10", "10:01:10" },
		};
		foreach (string[] c in cases)
		{
			tordaVel tv = Narrow();
			tv.BlockZoneTimeoutType = tv.StackedTimeoutType = c[0];
			tv.BlockZoneTimeoutValue = tv.StackedTimeoutValue = int.Parse(c[1]);
			using (Run run = Start(tv))
			{
				ZoneBar(run).Level(c[2], 101, 1, 0);
				Assert.True(tv.buyZones.ContainsKey(3) && tv.buyIStack.ContainsKey(3), c[0]);
				run.Level(c[3], 101, 1, 0);
				Assert.False(tv.buyZones.ContainsKey(3) || tv.buyIStack.ContainsKey(3), c[0]);
			}
		}
	}
}
