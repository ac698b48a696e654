/*
 * Tests eldeRo's zone tool: a toolbar button puts the chart in a mode where each rectangle drawn
 * is renamed with a VAP prefix, made transparent and snapped to the traded range of its bars. For
 * each zone a volume-at-price profile is painted in DodgerBlue, its value area in OrangeRed and
 * the value area high line in Orange. The private dicRec dictionary is read through reflection to
 * see which zones are known. Pixel checks set the alpha to 255 so colors match exactly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using Xunit;

public class EldeRoTests
{
	/// <summary>History of 1-minute bars, each closed by a trade on its end stamp: bar 0 at 100, bars 1 to 3 between 100.25 and 101, bar 4 at 99.</summary>
	private static Run Start(eldeRo ind, string oldTag = null)
	{
		Run run = new Run();
		// A VAP rectangle already on the chart before the indicator is added.
		if (oldTag != null) run.Chart.ChartObjects.Add(new ChartRectangle(run.Host.Bars, oldTag, Run.Day, 101, Run.Day, 100));
		run.Add(ind);
		run.Trade("10:00:30", 100).Trade("10:01:00", 100);
		run.Trade("10:01:30", 100.5).Trade("10:02:00", 100.25);
		run.Trade("10:02:30", 101).Trade("10:03:00", 100.5, 4);
		run.Trade("10:03:30", 100.75, 2).Trade("10:04:00", 100.5);
		// The 10:05:30 trade opens a sixth bar, which is what closes bar 4 for an indicator run on
		// closed bars.
		run.Trade("10:04:30", 99).Trade("10:05:00", 99).Trade("10:05:30", 99.5);
		return run;
	}

	private static ToolStrip Toolbar(Run run)
	{
		// The chart's toolbar is found by its control name.
		return (ToolStrip)run.Chart.Controls["tsrTool"];
	}

	/// <summary>The rectangle tool's result: a rectangle over bars 1 to 3, drawn wider than their range.</summary>
	private static ChartRectangle Rectangle(Run run, string tag)
	{
		ChartRectangle rectangle = new ChartRectangle(run.Host.Bars, tag, Run.Day.AddHours(10).AddMinutes(2), 102, Run.Day.AddHours(10).AddMinutes(4), 98);
		run.Chart.ChartObjects.Add(rectangle);
		return rectangle;
	}

	private static List<Point> Pixels(Run run, Color color)
	{
		List<Point> found = new List<Point>();
		// Every pixel is compared by exact ARGB, so partly transparent colors would never match.
		using (Bitmap bitmap = run.Chart.ToBitmap())
			for (int x = 0; x < bitmap.Width; x++)
				for (int y = 0; y < bitmap.Height; y++)
					if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) found.Add(new Point(x, y));
		return found;
	}

	[Fact]
	public void ZoneButtonStartsTheRectangleTool_ArrowCursorEndsTheMode()
	{
		using (Run run = Start(new eldeRo()))
		{
			Assert.NotNull(Toolbar(run).Items["ncat4Sep"]);
			ToolStripButton button = (ToolStripButton)Toolbar(run).Items["ncat4Button"];
			// Clicking checks the button and sets the chart panel's cursor to a cross.
			button.PerformClick();
			Assert.True(button.Checked);
			Assert.Equal(Cursors.Cross, run.Chart.ChartPanel.Cursor);
			// Going back to the arrow cursor is expected to uncheck the button, and a rectangle
			// drawn then keeps its own tag.
			run.Chart.ChartPanel.Cursor = Cursors.Arrow;
			Assert.False(button.Checked);
			Assert.Equal("Rectangle1", Rectangle(run, "Rectangle1").Tag);
		}
	}

	[Fact]
	public void RectangleInZoneMode_BecomesAHiddenVapZone_SnappedToTheTradedRange_ProfilePainted()
	{
		using (Run run = Start(new eldeRo { VapColorAlpha = 255, ValueAreaColorAlpha = 255 }))
		{
			((ToolStripButton)Toolbar(run).Items["ncat4Button"]).PerformClick();
			ChartRectangle rectangle = Rectangle(run, "Rectangle1");
			Assert.Equal("VAPRectangle1", rectangle.Tag);
			Assert.Equal(Color.Transparent.ToArgb(), rectangle.AreaColor.ToArgb());
			Assert.Equal(Color.Transparent.ToArgb(), rectangle.Pen.Color.ToArgb());
			// The zone's bars 1 to 3 trade from 100.25 to 101, so the rectangle drawn from 102 to
			// 98 is expected to shrink to that range.
			Assert.Equal(101, rectangle.StartY);
			Assert.Equal(100.25, rectangle.EndY);
			List<Point> profile = Pixels(run, Color.DodgerBlue);
			Assert.NotEmpty(profile);
			Assert.NotEmpty(Pixels(run, Color.OrangeRed));
			int left = run.Chart.GetXByBarIdx(run.Host.Bars, 1), right = run.Chart.GetXByBarIdx(run.Host.Bars, 3);
			int top = run.Chart.GetYByValue(run.Host.Bars, 101), bottom = run.Chart.GetYByValue(run.Host.Bars, 100.25);
			// All profile pixels must lie within bars 1 to 3 and between 101 and 100.25.
			Assert.All(profile, p => Assert.True(p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom, p.ToString()));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ZonesComeAndGoWithTheirRectangles_VapRectanglesListedAtStart_ToolbarItemsRemoved()
	{
		eldeRo ind = new eldeRo { VapColorAlpha = 255 };
		using (Run run = Start(ind, "VAPold"))
		{
			// Only the zone list shows it: its profile waits for the closed addon gate.
			IDictionary zones = (IDictionary)typeof(eldeRo).GetField("dicRec", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ind);
			Assert.True(zones.Contains("VAPold"));
			// Taking a rectangle off the chart is expected to drop its zone from the list.
			run.Chart.ChartObjects.Remove(run.Chart.ChartObjects.First(o => o.Tag == "VAPold"));
			Assert.False(zones.Contains("VAPold"));
			ChartRectangle rectangle = Rectangle(run, "VAPnew");
			Assert.NotEmpty(Pixels(run, Color.DodgerBlue));
			run.Chart.ChartObjects.Remove(rectangle);
			// Removing a zone's rectangle also clears its profile.
			Assert.Empty(Pixels(run, Color.DodgerBlue));
			run.Host.Remove(ind);
			// Removing the indicator runs OnTermination and Dispose, after which no toolbar item
			// named with the ncat4 prefix may remain.
			Assert.DoesNotContain(Toolbar(run).Items.Cast<ToolStripItem>(), i => i.Name.StartsWith("ncat4"));
		}
	}

	[Fact]
	public void ValueArea_ShortestRunGoingPastTheLevel_LowestStartWinsATie_TheCrossingRowIncluded()
	{
		eldeRo ind = new eldeRo { DrawStyle = "Bar", HeatColor = false, VapColorAlpha = 255, VapWidthPercent = 100, ValueAreaLevel = 50 };
		using (Run run = new Run())
		{
			run.Add(ind);
			// Over bars 1 to 3: 5, 5, 1, 5 and 4 lots from 100.25 up to 101.25. At 50% of 20 lots the runs
			// from 100.25 and from 100.5 both need three rows; the first reaches 10 exactly on its second.
			run.Trade("10:00:30", 100).Trade("10:01:00", 100);
			run.Trade("10:01:30", 100.25, 5).Trade("10:02:00", 100.5, 2);
			run.Trade("10:02:30", 100.5, 3).Trade("10:03:00", 100.75);
			run.Trade("10:03:30", 101, 5).Trade("10:04:00", 101.25, 4);
			run.Trade("10:04:30", 99).Trade("10:05:00", 99).Trade("10:05:30", 99);
			Rectangle(run, "VAPzone");
			using (Bitmap bitmap = run.Chart.ToBitmap())
			{
				// A little right of bar 1, and three pixels below each price's y, the sample falls
				// inside that row's bar rather than on the value area high line.
				int x = run.Chart.GetXByBarIdx(run.Host.Bars, 1) + 2;
				Func<double, int> row = price => bitmap.GetPixel(x, run.Chart.GetYByValue(run.Host.Bars, price) + 3).ToArgb();
				Assert.Equal(Color.OrangeRed.ToArgb(), row(100.25));
				Assert.Equal(Color.OrangeRed.ToArgb(), row(100.5));
				Assert.Equal(Color.OrangeRed.ToArgb(), row(100.75));
				Assert.Equal(Color.DodgerBlue.ToArgb(), row(101));
				Assert.Equal(Color.DodgerBlue.ToArgb(), row(101.25));
				// The value area high line lies on the crossing row, the value area's top.
				Assert.Equal(Color.Orange.ToArgb(), bitmap.GetPixel(x, run.Chart.GetYByValue(run.Host.Bars, 100.75)).ToArgb());
			}
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void ValueArea_OneRowAlonePastTheLevelIsBothLowAndHigh()
	{
		using (Run run = new Run())
		{
			run.Add(new eldeRo());
			run.Trade("10:00:30", 100).Trade("10:01:00", 100);
			// The zone's lowest row, 99, holds 21 of its 25 lots: more than 70 % alone.
			run.Trade("10:01:30", 100.25).Trade("10:02:00", 100.5);
			run.Trade("10:02:30", 100.75).Trade("10:03:00", 101);
			// No trade falls between 10:03:00 and 10:04:00, so the 10:04:30 trades make the bar
			// stamped 10:05 the fourth bar, index 3, which the rectangle reaches.
			run.Trade("10:04:30", 99, 20).Trade("10:05:00", 99).Trade("10:05:30", 99);
			Rectangle(run, "VAPzone");
			Assert.DoesNotContain("VA:", run.Output);
		}
	}

	[Fact]
	public void LineStyleFillsAValueAreaThatStartsAtTheLowestRow()
	{
		using (Run run = new Run())
		{
			run.Add(new eldeRo { VapColorAlpha = 255, ValueAreaColorAlpha = 255 });
			run.Trade("10:00:30", 100).Trade("10:01:00", 100);
			// The zone's lowest row, 99, holds 6 of its 10 lots: the value area starts there.
			run.Trade("10:01:30", 100.25).Trade("10:02:00", 100.5);
			run.Trade("10:02:30", 100.75).Trade("10:03:00", 101);
			run.Trade("10:04:30", 99, 5).Trade("10:05:00", 99).Trade("10:05:30", 99);
			Rectangle(run, "VAPzone");
			// Under the default draw style the value area is still expected to be filled.
			Assert.NotEmpty(Pixels(run, Color.OrangeRed));
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void AZoneWithOneRowDoesNotHideTheOtherZones()
	{
		using (Run run = Start(new eldeRo { VapColorAlpha = 255 }))
		{
			// A zone over bar 4 alone has one row, 99; it comes before the zone over bars 1 to 3.
			DateTime bar4 = Run.Day.AddHours(10).AddMinutes(5);
			run.Chart.ChartObjects.Add(new ChartRectangle(run.Host.Bars, "VAPflat", bar4, 100, bar4, 98));
			Rectangle(run, "VAPzone");
			// The profile of the zone over bars 1 to 3 must still be painted.
			Assert.NotEmpty(Pixels(run, Color.DodgerBlue));
		}
	}
}
