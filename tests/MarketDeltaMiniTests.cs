using NinjaTrader.Indicator;
using Xunit;

public class MarketDeltaMiniTests
{
	[Fact]
	public void Job4_BooksTradesBySideAndMovesTheFirstTradeOfANewBar()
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
}
