/*
 * Tests for the selviNor indicator, plus one matching check on quariTia. Feed adds the indicator
 * to a Run and sends one trade a minute, with prices and lots taken in pairs. The tests then read
 * the plot values, the "maxvol" horizontal line, or pixels of the chart bitmap at the Y of a
 * price. Show and Pump host the chart in a real form and run its message loop, so that
 * timer-driven repaints and mouse and key messages take effect. Most tests remove the indicator
 * before the Run is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using Xunit;

public class SelviNorTests
{
	/// <summary>
	/// One trade a minute from 10:00:30; the last bar stays open. Profile: 101 x1, 100.75 x4,
	/// 100.5 x10 (max), 100.25 x6, 100 x2; value area 100.75 to 100.25.
	/// </summary>
	private static selviNor Feed(Run run, selviNor indicator, params double[] bars)
	{
		run.Add(indicator);
		// With no prices given, the default bars apply. Summed without the open last bar, 100.5
		// gets 4+3+3 = 10 lots and 100.25 gets 3+3 = 6.
		if (bars.Length == 0)
			bars = new[] { 100.5, 4, 100.25, 3, 100.75, 2, 100.5, 3, 100, 2, 100.25, 3, 100.75, 2, 100.5, 3, 101, 1, 100.5, 1 };
		// Pairs are read as price then lots, so an odd trailing value is ignored. Bar i trades at
		// 10:i:30, and lots are truncated to whole numbers.
		for (int i = 0; i < bars.Length / 2; i++)
			run.Trade("10:" + i + ":30", bars[2 * i], (long)bars[2 * i + 1]);
		return indicator;
	}

	private static int Y(Run run, double price)
	{
		return run.Chart.GetYByValue(run.Host.Bars, price);
	}

	private static double MaxLine(Run run)
	{
		// Single throws unless exactly one line carries the "maxvol" tag, so the test also fails
		// when the line is missing or duplicated.
		return run.Chart.ChartObjects.OfType<ChartHorizontalLine>().Single(l => l.Tag == "maxvol").Y;
	}

	/// <summary>The chart in a shown window with its panel focused, as a user has it.</summary>
	private static Form Show(Run run)
	{
		Form form = new Form { ClientSize = new Size(1000, 600) };
		run.Chart.Dock = DockStyle.Fill;
		form.Controls.Add(run.Chart);
		form.Show();
		run.Chart.ChartPanel.Focus();
		// The pump gives the shown form time to paint and lets the timer tick before any assertion
		// reads the chart.
		Pump(1.3);
		return form;
	}

	/// <summary>Runs the message loop (the refresh timer is a Windows Forms timer).</summary>
	private static void Pump(double seconds)
	{
		// The wait is wall-clock: DoEvents runs every 10 ms until the given seconds have passed.
		for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; System.Threading.Thread.Sleep(10))
			Application.DoEvents();
	}

	[Fact]
	public void RollingProfileWithValueAreaLowVolumeAndMaxVolumeLine()
	{
		using (Run line = new Run())
		using (Run bars = new Run())
		{
			selviNor profile = Feed(line, new selviNor { ShowLowVolume = 20 });
			Feed(bars, new selviNor { DrawStyle = "Bar" });
			Assert.Equal(100.5, profile.VapMax[0]);
			Bitmap picture = line.Chart.ToBitmap(), barPicture = bars.Chart.ToBitmap();
			Assert.Equal(100.5, MaxLine(line));
			// Single without a filter also checks that this is the only horizontal line on the
			// chart.
			Assert.False(line.Chart.ChartObjects.OfType<ChartHorizontalLine>().Single().Selectable);
			// Low volume (under 20 % of the max): 101 at 10 %, not 100 at 20 %.
			Assert.Equal(Color.Gray.ToArgb(), picture.GetPixel(5, Y(line, 101)).ToArgb());
			Assert.NotEqual(Color.Gray.ToArgb(), picture.GetPixel(5, Y(line, 100)).ToArgb());
			// Line: value area filled OrangeRed; Bar: the max-volume row in the VapMax colour.
			Assert.Equal(Color.OrangeRed.ToArgb(), picture.GetPixel(picture.Width - 3, Y(line, 100.625)).ToArgb());
			// In Line style the max-volume row is not drawn in DarkViolet; the Bar chart on the
			// next line is.
			Assert.NotEqual(Color.DarkViolet.ToArgb(), picture.GetPixel(picture.Width - 20, Y(line, 100.5) + 3).ToArgb());
			Assert.Equal(Color.DarkViolet.ToArgb(), barPicture.GetPixel(barPicture.Width - 20, Y(bars, 100.5) + 3).ToArgb());
			line.Host.Remove(profile);
			bars.Host.Remove(bars.Host.Indicators[0]);
		}
	}

	[Fact]
	public void AtTheNewestBarTheLiveProfileIsDrawnAlsoWhenCalculatedOnEachTick()
	{
		using (Run run = new Run())
		{
			// The Run goes live before the indicator is added, so every trade arrives as real time
			// and is processed tick by tick.
			selviNor profile = Feed(run.Live(), new selviNor { CalculateOnBarClose = false });
			Bitmap picture = run.Chart.ToBitmap();
			Assert.Equal(Color.OrangeRed.ToArgb(), picture.GetPixel(picture.Width - 3, Y(run, 100.625)).ToArgb());
			run.Host.Remove(profile);
		}
	}

	[Fact]
	public void ScrolledBackTheTimerRebuildsTheProfileForTheLastPaintedBar()
	{
		using (Run run = new Run())
		{
			double[] bars = new double[60];
			for (int i = 0; i < 30; i++)
			{
				// The first 15 bars trade 5 lots at 99.5. Later bars cycle through 100, 100.25 and
				// 100.5, and 100.25 gets 3 lots, so the newest 10 minutes peak at 100.25.
				bars[2 * i] = i < 15 ? 99.5 : 100 + i % 3 * 0.25;
				bars[2 * i + 1] = i < 15 ? 5 : i % 3 == 1 ? 3 : 1;
			}
			selviNor profile = Feed(run, new selviNor { MovingPeriodValue = 10, MovingPeriodType = "Minutes" }, bars);
			using (Form form = Show(run))
			{
				Assert.Equal(100.25, MaxLine(run));
				for (int i = 0; i < 10; i++)
				{
					// 0x100 is the Windows key-down message. Ten Left presses scroll from bar 29
					// back to bar 19, whose 10-minute window still holds the 99.5 bars.
					Message key = Message.Create(run.Chart.ChartPanel.Handle, 0x100, (IntPtr)Keys.Left, IntPtr.Zero);
					run.Chart.ChartPanel.WindowTarget.OnMessage(ref key);
				}
				Assert.Equal(19, run.Chart.LastBarPainted);
				// Right after scrolling the line is unchanged. Only the Pump on the next lines
				// lets the timer rebuild it at 99.5.
				Assert.Equal(100.25, MaxLine(run));
				Pump(2);
				Assert.Equal(99.5, MaxLine(run));
				run.Host.Remove(profile);
			}
		}
	}

	[Fact]
	public void DraggingTheProfileResizesItAndTheRightMargin()
	{
		using (Run run = new Run())
		{
			selviNor profile = Feed(run, new selviNor());
			using (Form form = Show(run))
			{
				// Messages go through Application.FilterMessage, as the running message loop would
				// pass them.
				MethodInfo filter = typeof(Application).GetMethod("FilterMessage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
				Control panel = run.Chart.ChartPanel;
				Point start = panel.PointToScreen(new Point(panel.Width - 20, Y(run, 100.25)));
				// 513, 512 and 514 are left button down, mouse move and left button up. The cursor
				// starts on the profile and moves 30 pixels left for the move and the release.
				foreach (int message in new[] { 513, 512, 514 })
				{
					Cursor.Position = message == 513 ? start : new Point(start.X - 30, start.Y);
					filter.Invoke(null, new object[] { Message.Create(panel.Handle, message, IntPtr.Zero, IntPtr.Zero) });
				}
				Assert.Equal(80, profile.VAPwidth);
				Assert.Equal(84, run.Chart.BarMarginRight);
				run.Host.Remove(profile);
			}
		}
	}

	[Fact]
	public void CloseCrossingTheLiveMaxVolumePriceSounds()
	{
		using (Run run = new Run())
		{
			selviNor profile = Feed(run, new selviNor());
			// Counts sounds played while history was fed, so that later assertions count only the
			// real-time ones.
			int history = Regex.Matches(run.Output, @"PlaySound: .*sounds\\Alert4.wav").Count;
			// Each trade closes the bar before it: 101 then 100.5 crosses 100.5; 100.75 twice does not.
			run.Live().Trade("10:10:30", 100.75);
			Assert.Equal(100.5, profile.VapMax[0]);
			Assert.Equal(history + 1, Regex.Matches(run.Output, @"PlaySound: .*sounds\\Alert4.wav").Count);
			run.Trade("10:11:30", 100.75).Trade("10:12:30", 100);
			Assert.Equal(history + 1, Regex.Matches(run.Output, @"PlaySound: .*sounds\\Alert4.wav").Count);
			run.Host.Remove(profile);
		}
	}

	[Fact]
	public void WindowDropsEntriesOlderThanMovingPeriod()
	{
		using (Run run = new Run())
		{
			// Fourteen bars; the last one, at 10:13:30, stays open. The 50-lot at 99 outweighs
			// every later level until it leaves the window.
			double[] bars = { 99, 50, 100, 1, 100.25, 3, 100.5, 1, 100, 1, 100.25, 3, 100.5, 1, 100, 1, 100.25, 3, 100.5, 1, 100, 1, 100.25, 3, 100.5, 1, 100, 1 };
			selviNor profile = Feed(run, new selviNor { MovingPeriodValue = 10, MovingPeriodType = "Minutes" }, bars);
			// The 50 at 99 (bar 10:01) is in the window of the bar stamped 10:11 and gone at 10:12.
			Assert.Equal(new[] { 99, 100.25 }, new[] { profile.VapMax[2], profile.VapMax[1] });
			run.Host.Remove(profile);
		}
	}

	[Fact]
	public void ValueAreaSearchesTakeTheShortestRunPastTheLevelAndTheLowestStartOnATie()
	{
		// Levels 10, 40, 30, 20 from one end, 70 %: the runs from the first and the second level both
		// pass 70 on their third level; the first wins. Its lines mark its first level and the level
		// that passes 70.
		using (Run run = new Run())
		{
			// Five trades: the fifth opens a bar, which closes the four profile levels of 10, 40,
			// 30 and 20 lots from 101 down.
			selviNor profile = Feed(run, new selviNor { ShowMaxLine = false }, 101, 10, 100.75, 40, 100.5, 30, 100.25, 20, 100.5, 1);
			Bitmap picture = run.Chart.ToBitmap();
			int x = run.Chart.GetXByBarIdx(run.Host.Bars, 0) + 4;
			Assert.Equal(new[] { true, false, true }, new[] { 101, 100.75, 100.5 }.Select(p => picture.GetPixel(x, Y(run, p)).ToArgb() == Color.Orange.ToArgb()));
			run.Host.Remove(profile);
		}
		// The same tie rule on quariTia, with the levels rising from 100. The value-area line must
		// start at 100, the lowest start, and not at 100.75.
		using (Run run = new Run())
		{
			run.Add(new quariTia { PeriodTypeVar = "Hour" });
			// These two trades give the hourly series its second bar, so a profile opens for the
			// 11:00 trades.
			run.Trade("09:30:00", 100).Trade("10:30:00", 100);
			run.Trade("11:01:00", 100, 10).Trade("11:02:00", 100.25, 40).Trade("11:03:00", 100.5, 30).Trade("11:04:00", 100.75, 20).Trade("11:05:00", 100);
			Bitmap picture = run.Chart.ToBitmap();
			Assert.Equal(Color.DarkOrange.ToArgb(), picture.GetPixel(picture.Width - 3, Y(run, 100)).ToArgb());
			Assert.NotEqual(Color.DarkOrange.ToArgb(), picture.GetPixel(picture.Width - 3, Y(run, 100.75)).ToArgb());
		}
	}

	[Fact]
	public void LineStyleFillsAValueAreaThatStartsAtTheTopLevel()
	{
		using (Run run = new Run())
		{
			// 101 holds 10 of 15 lots; the value area runs from it down to 100.75.
			Feed(run, new selviNor(), 101, 10, 100.75, 2, 100.5, 1, 100.25, 1, 100, 1, 100, 1);
			Bitmap picture = run.Chart.ToBitmap();
			Assert.Equal(Color.OrangeRed.ToArgb(), picture.GetPixel(picture.Width - 3, Y(run, 100.875)).ToArgb());
			// Also checks that the run wrote no line containing "Plot:" to the captured output.
			Assert.DoesNotContain("Plot:", run.Output);
		}
	}
}
