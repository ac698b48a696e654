using System.Drawing;
using System.Linq;
using NinjaTrader.Indicator;
using Xunit;

public class ReverseSignalTests
{
	/// <summary>
	/// Two bars of history, then in real time: A (10:00) down, sold from 101 to 100; B (10:01) up from
	/// a lower low, bids rising over its lowest three levels; C (10:02) up, bought from 100 to 101;
	/// D (10:03) down from a higher high, asks falling over its highest three levels; E (10:04) opens.
	/// Bars A to E are 2 to 6, and E is the current bar.
	/// </summary>
	private static Run Reversals(minonorReverseSignal sig)
	{
		Run run = new Run();
		run.Add(sig);
		run.Trade("09:57:30", 101).Trade("09:58:30", 101).Live().Level("09:58:40", 101, 1, 0);
		run.Level("09:59:10", 101, 1, 0).Level("09:59:20", 100.5, 1, 0).Level("09:59:30", 100, 5, 0);
		run.Level("10:00:10", 99.5, 1, 0).Level("10:00:20", 99.75, 2, 0).Level("10:00:30", 100, 6, 0).Level("10:00:40", 101.25, 0, 1);
		run.Level("10:01:10", 100, 0, 1).Level("10:01:20", 100.5, 0, 1).Level("10:01:30", 101, 0, 5);
		run.Level("10:02:10", 101.5, 0, 1).Level("10:02:20", 101.25, 0, 2).Level("10:02:30", 101, 0, 6).Level("10:02:40", 99.75, 1, 0);
		return run.Level("10:03:10", 100, 1, 0);
	}

	private static int Sounds(Run run, string file)
	{
		return run.Output.Split('\n').Count(l => l.StartsWith("PlaySound: ") && l.TrimEnd().EndsWith(file));
	}

	[Fact]
	public void CombinedSignal_LongAfterTheBreakdownAndReversalBars_ShortAfterTheMirror_WithSounds()
	{
		minonorReverseSignal sig = new minonorReverseSignal { CombinedSig = true, LongSound = "long.wav", ShortSound = "short.wav" };
		using (Run run = Reversals(sig))
		{
			// C follows A and B, E follows C and D.
			Assert.Equal(new[] { -1, 0, 1, 0, 0 }, Enumerable.Range(0, 5).Select(i => sig.Combined[i]));
			Assert.Equal(1, Sounds(run, "long.wav"));
			Assert.Equal(1, Sounds(run, "short.wav"));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void SingleSignal_LongOnTheBidDeclineBar_ShortOnTheAskIncreaseBar_WithSounds()
	{
		minonorReverseSignal sig = new minonorReverseSignal { SingleSig = true, SingleLongSound = "long.wav", SingleShortSound = "short.wav" };
		using (Run run = Reversals(sig))
		{
			Assert.Equal(new[] { 0, -1, 0, 1, 0 }, Enumerable.Range(0, 5).Select(i => sig.Single[i]));
			Assert.Equal(1, Sounds(run, "long.wav"));
			Assert.Equal(1, Sounds(run, "short.wav"));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void BlockBounce_StoredBlockLevel_LowWithinBlockWallWithAnImbalance_AllSound_ExpiresAfterBlockTimeout()
	{
		minonorReverseSignal sig = new minonorReverseSignal { BlockLongSound = "block.wav", AllLongSound = "all.wav" };
		using (Run run = new Run())
		{
			run.Add(sig);
			run.Trade("09:57:30", 101).Trade("09:58:30", 101).Live().Level("09:58:40", 101, 1, 0);
			// 10:00 bar closes at 100 on a 25-lot: a block level.
			run.Level("09:59:10", 100.5, 0, 1).Level("09:59:20", 100, 0, 25);
			// 10:01 bar: low at 100.25, one tick (BlockWall) above the level, bids rising, and 9 bought
			// at 100.75 over 2 sold at 100.5.
			run.Level("10:00:10", 100.25, 1, 0).Level("10:00:20", 100.5, 2, 1).Level("10:00:30", 100.75, 3, 9);
			Assert.Equal(1, sig.BlockBounce[0]);
			Assert.Equal(1, Sounds(run, "block.wav"));
			Assert.Equal(1, Sounds(run, "all.wav"));
			// The same two ticks higher: outside the wall.
			run.Level("10:01:10", 100.5, 1, 0).Level("10:01:20", 100.75, 2, 1).Level("10:01:30", 101, 3, 9);
			Assert.Equal(0, sig.BlockBounce[0]);
			// The first pattern a day later: the level has expired.
			run.Level("2026-12-15 10:00:10", 100.25, 1, 0).Level("2026-12-15 10:00:20", 100.5, 2, 1).Level("2026-12-15 10:00:30", 100.75, 3, 9);
			Assert.Equal(0, sig.BlockBounce[0]);
			Assert.Equal(1, Sounds(run, "block.wav"));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void PanelDrawsOneRowOfMarkersPerType_ColouredByTypeAndSide()
	{
		minonorReverseSignal sig = new minonorReverseSignal
		{
			SingleSig = true, CombinedSig = true,
			SingleLong = Color.Blue, SingleShort = Color.Orange, ReverseLong = Color.Cyan, ReverseShort = Color.Magenta,
		};
		using (Run run = Reversals(sig))
		using (Bitmap bitmap = run.Chart.ToBitmap())
		{
			// The panel below the price panel, in rows Single, Combined, Block.
			int top = bitmap.Height * 3 / 5, height = bitmap.Height - top;
			Color[,] expected =
			{
				{ Color.Blue, Color.White, Color.White },
				{ Color.White, Color.Cyan, Color.White },
				{ Color.Orange, Color.White, Color.White },
				{ Color.White, Color.Magenta, Color.White },
			};
			for (int bar = 0; bar < 4; bar++)
				for (int row = 0; row < 3; row++)
				{
					Color pixel = bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, bar + 3), top + height * (2 * row + 1) / 6);
					Assert.Equal(expected[bar, row].ToArgb(), pixel.ToArgb());
				}
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void SingleShortReadsTheCotPositionOfItsOwnBar()
	{
		minonorReverseSignal sig = new minonorReverseSignal { SingleSig = true };
		using (Run run = new Run())
		{
			run.Add(sig);
			run.Trade("09:57:30", 101).Trade("09:58:30", 101).Live().Level("09:58:40", 101, 1, 0);
			// 10:00 bar: busiest at its low (CotPos 20); 10:01 bar: like bar D above, CotPos 75, asks rising downward.
			run.Level("09:59:10", 100, 5, 0).Level("09:59:20", 100.5, 1, 0).Level("09:59:30", 101, 1, 0);
			run.Level("10:00:10", 101.5, 0, 1).Level("10:00:20", 101.25, 0, 2).Level("10:00:30", 101, 0, 6).Level("10:00:40", 99.75, 1, 0);
			Assert.Equal(-1, sig.Single[0]);
		}
	}
}
