using NinjaTrader.MarketAnalyzer;
using Xunit;

public class EvmeVikTests
{
	[Fact]
	public void CellShowsTheSettlementPlusDeviationTimesStdNumberOrTheSettlementDate()
	{
		using (Run run = new Run())
		{
			Column value = run.Host.Add(new evmeVik { StdNumber = 3 });
			Column date = run.Host.Add(new evmeVik { ColumnDisplay = "Date" });
			// Each day the close before the first bar at or after 16:45 (the bar stamped 16:45) settles:
			// 100, 102, 101; later bars that day do not. The two newest are kept: 101 + 0.5 x 3.
			double[] closes = { 100, 102, 101 };
			for (int d = 0; d < 3; d++)
			{
				string day = "2026-12-" + (14 + d) + " ";
				run.Trade(day + "16:40:30", closes[d]).Trade(day + "16:44:30", closes[d] + 50).Trade(day + "16:50:30", closes[d] + 60);
			}
			run.Trade("2026-12-17 09:30:00", 90);
			Assert.Equal("102.50", value.Text);
			Assert.Equal("20261216", date.Text);
		}
	}
}
