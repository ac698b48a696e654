using NinjaTrader.Indicator;
using Xunit;

/// <summary>Order flow in real time: the quotes are set so that each trade is a sell (at the bid) or a buy (at the ask).</summary>
internal static class Flow
{
	/// <summary>One sell of the given size at price, then one buy; a size of 0 is left out.</summary>
	public static Run Level(this Run run, string time, double price, long sells, long buys)
	{
		if (sells > 0) run.Ask(time, price + 0.25).Bid(time, price).Trade(time, price, sells);
		if (buys > 0) run.Bid(time, price - 0.25).Ask(time, price).Trade(time, price, buys);
		return run;
	}
}

public class MarketDeltaMiniTests
{
	[Fact]
	public void BooksTradesBySideAndMovesTheFirstTradeOfANewBar()
	{
		using (Run run = new Run())
		{
			MarketDeltaMini mdm = run.Add(new MarketDeltaMini());
			run.Trade("09:59:00", 100).Trade("09:59:30", 100).Live();
			run.Bid("10:00:01", 100).Ask("10:00:01", 100.25);
			run.Trade("10:00:02", 100.25, 5).Trade("10:00:03", 100, 2).Trade("10:00:04", 100.25, 3);
			Assert.Equal(6, mdm.Delta[0]);
			// The first trade of the 10:02 bar arrives while 10:01 is still the current bar.
			run.Trade("10:01:05", 100.25, 4);
			Assert.Equal(4, mdm.Delta[0]);
			Assert.Equal(6, mdm.Delta[1]);
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void QueriesOfTheChildThatTordaVelTakes()
	{
		using (Run run = TordaVelTests.Start(new tordaVel()))
		{
			tordaVel tv = (tordaVel)run.Host.Indicators[0];
			TordaVelTests.ZoneBar(run).Level("10:00:10", 101, 1, 0);
			// The same child that tordaVel's OnStartUp asked for, as another indicator gets it.
			MarketDeltaMini mdm = tv.MarketDeltaMini(3, 3);
			Assert.Equal(new[] { 100.0 }, mdm.GetZones(3, 20, 1, "ask"));
			Assert.Equal(new[] { 100.0 }, mdm.GetIStack(3, 20, 1, "ask"));
			Assert.Equal(25, mdm.GetMaxBlock(3, 100));
			Assert.Equal(25, mdm.GetAskBlock(3, 100));
			Assert.Equal(2, mdm.GetBidBlock(3, 99.75));
			Assert.Equal(23, mdm.GetDelta(1));
			Assert.Contains("sb:3 sa:26", run.Output);
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ALevelOverAnInt16OfLots_IsReadByOnBarUpdateAndTheQueries()
	{
		using (Run run = new Run())
		{
			MarketDeltaMini mdm = run.Add(new MarketDeltaMini());
			run.Trade("09:57:30", 100).Trade("09:58:30", 100).Live();
			// Bar 2 (10:00): an opening sell of 1 at 99.75, then 40000 bought at 100.
			run.Level("09:59:10", 99.75, 1, 0).Level("09:59:20", 100, 0, 40000);
			Assert.Equal(39999, mdm.Delta[0]);
			Assert.Equal(39999, mdm.GetDelta(0));
			Assert.Equal(new[] { 100.0 }, mdm.GetZones(2, 20, 1, "ask"));
			Assert.Equal(40000, mdm.GetMaxBlock(2, 100));
			Assert.Equal(40000, mdm.GetAskBlock(2, 100));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ImbalanceRule_BidAgainstTheAskAboveAndAskAgainstTheBidBelow_AtOrOverTheThreshold()
	{
		using (Run run = new Run())
		{
			MarketDeltaMini mdm = run.Add(new MarketDeltaMini { AskThreshold = 200, BidThreshold = 150 });
			run.Trade("09:57:30", 100).Trade("09:58:30", 100).Live();
			// 10:00 bar: bid 6 at 100 is 150% of ask 4 at 100.25; ask 4 at 100.5 is 200% of bid 2 at 100.25.
			run.Level("09:59:10", 100, 6, 2).Level("09:59:20", 100.25, 2, 4).Level("09:59:30", 100.5, 1, 4);
			// 10:01 bar: one lot short on each side.
			run.Level("10:00:10", 100, 5, 1).Level("10:00:20", 100.25, 2, 4).Level("10:00:30", 100.5, 1, 3);
			run.Level("10:01:10", 100, 1, 0);
			Assert.Equal(6, mdm.BidImbalance[2]);
			Assert.Equal(4, mdm.AskImbalance[2]);
			Assert.Equal(0, mdm.BidImbalance[1]);
			Assert.Equal(0, mdm.AskImbalance[1]);
		}
	}

	[Fact]
	public void ImbalanceRule_TheLowestLevelHasNoBidBelowIt_NotThePreviousScansTopLevel()
	{
		using (Run run = new Run())
		{
			MarketDeltaMini mdm = run.Add(new MarketDeltaMini());
			run.Trade("09:57:30", 100).Trade("09:58:30", 100).Live();
			// 10:00 bar: 2 sold and 1 bought at 100; the 10:01 bar opens with 5 bought at 100.
			run.Level("09:59:10", 100, 2, 1).Level("10:00:10", 100, 0, 5);
			Assert.Equal(0, mdm.AskImbalance[0]);
		}
	}

	[Fact]
	public void BidDecAndAskIncRules_StrictStepsOverTheLowestOrHighestCountLevelsWithTrades()
	{
		using (Run run = new Run())
		{
			MarketDeltaMini two = run.Add(new MarketDeltaMini { BidDecCount = 2, AskIncCount = 2 });
			MarketDeltaMini three = run.Add(new MarketDeltaMini());
			MarketDeltaMini four = run.Add(new MarketDeltaMini { BidDecCount = 4, AskIncCount = 4 });
			run.Trade("09:57:30", 100).Trade("09:58:30", 100).Live();
			// 10:00 bar, three levels with gaps between them: bids 1 < 2 < 3 going up, asks 3 > 2 > 1.
			run.Level("09:59:10", 100, 1, 3).Level("09:59:20", 100.5, 2, 2).Level("09:59:30", 101, 3, 1);
			// 10:01 bar: bids 1 < 2 = 2, asks 3 = 3 > 1.
			run.Level("10:00:10", 100, 1, 3).Level("10:00:20", 100.25, 2, 3).Level("10:00:30", 100.5, 2, 1);
			run.Level("10:01:10", 100, 1, 0);
			Assert.True(three.BidDec[2] && three.AskInc[2]);
			Assert.False(four.BidDec[2] || four.AskInc[2]);
			Assert.False(three.BidDec[1] || three.AskInc[1]);
			Assert.True(two.BidDec[1] && two.AskInc[1]);
		}
	}
}
