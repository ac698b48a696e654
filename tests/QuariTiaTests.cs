using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NinjaTrader.Indicator;
using Xunit;

public class QuariTiaTests
{
	/// <summary>
	/// Hourly profiles on a 1-minute chart, 09:00 to 15:55, one trade every five minutes. The
	/// first profile opens when the hourly series reaches its second bar, at 11:00: profiles
	/// start at bars 24, 36, 48, 60, 72; each has VPOC 102.5 + n and its value area at 102.25 + n.
	/// Real time from the start, a change is seen on the next trade: profiles start at bars 13 to 73.
	/// </summary>
	private static quariTia Hours(Run run, quariTia indicator)
	{
		run.Add(indicator);
		double[] prices = { 100, 100.25, 100.5, 100.5, 100.25, 100.5, 100.75, 100.5, 100.25, 100.5, 100.25, 99.75 };
		for (int h = 9; h < 16; h++)
			for (int k = 0; k < 12; k++)
				run.Trade(h + ":" + (k * 5) + ":30", prices[k] + h - 9);
		return indicator;
	}

	private static Color At(Bitmap bitmap, Run run, int bar, int dx, double price)
	{
		return bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, bar) + dx, run.Chart.GetYByValue(run.Host.Bars, price));
	}

	private static bool RowHas(Bitmap bitmap, Run run, double price, int fromBar, Color color)
	{
		int y = run.Chart.GetYByValue(run.Host.Bars, price);
		for (int x = run.Chart.GetXByBarIdx(run.Host.Bars, fromBar); x < bitmap.Width; x++)
			if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) return true;
		return false;
	}

	private static int Sounds(Run run)
	{
		return Regex.Matches(run.Output, "PlaySound: .*Alert4.wav").Count;
	}

	private static bool Blue(Color color)
	{
		return color.B == 255 && color.R < 100 && color.G < 100;
	}

	[Fact]
	public void OneProfilePerPeriodDrawnAsBarsOrLineOnEitherSideWithItsValueArea()
	{
		using (Run bars = new Run())
		using (Run line = new Run())
		{
			Hours(bars, new quariTia { PeriodTypeVar = "Hour" });
			Hours(line, new quariTia { PeriodTypeVar = "Hour", DrawStyle = "Line", DrawSide = "Right", ShowValueArea = false });
			Bitmap left = bars.Chart.ToBitmap(), right = line.Chart.ToBitmap();
			for (int bar = 12; bar <= 72; bar += 12)
				Assert.Equal(bar > 12, left.GetPixel(bars.Chart.GetXByBarIdx(bars.Host.Bars, bar), 3).ToArgb() == Color.LightSkyBlue.ToArgb());
			// The VPOC row (MaxVap pen) grows from the profile's start on the left, from its end on the right
			// (the Line run has no value area, whose fill would cover the VPOC row at the area's top).
			Assert.True(Blue(At(left, bars, 24, 20, 102.5)) && !Blue(At(left, bars, 36, -20, 102.5)));
			Assert.True(Blue(At(right, line, 36, -20, 102.5)) && !Blue(At(right, line, 24, 20, 102.5)));
			// Value-area rows in heat colour (OrangeRed, alpha by volume).
			Color heat = At(left, bars, 24, 20, 102.25);
			Assert.True(heat.R == 255 && heat.G < 200 && heat.B < heat.G, heat.ToString());
			// The VA lines, extended to the right edge, lie on the area's low row and on its top row, the VPOC row.
			foreach (double price in new[] { 105.25, 105.5 })
				Assert.Equal(Color.DarkOrange.ToArgb(), left.GetPixel(left.Width - 3, bars.Chart.GetYByValue(bars.Host.Bars, price)).ToArgb());
			Assert.DoesNotContain("Error", bars.Output + line.Output);
		}
	}

	[Fact]
	public void NoMarkersStillOpenOneProfilePerPeriod()
	{
		using (Run run = new Run())
		{
			Hours(run, new quariTia { PeriodTypeVar = "Hour", NumberOfMarkers = 0 });
			Bitmap bitmap = run.Chart.ToBitmap();
			for (int bar = 24; bar <= 72; bar += 12)
				Assert.Equal(Color.LightSkyBlue.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, bar), 3).ToArgb());
			Assert.DoesNotMatch("BIP0|Error", run.Output);
		}
	}

	[Fact]
	public void MarkersCarryTheVpocsAndNakedVpocsAreHighlightedUntilTouched()
	{
		using (Run run = new Run())
		{
			quariTia vap = Hours(run.Live(), new quariTia { PeriodTypeVar = "Hour", NumberOfMarkers = 3 });
			// A bar that reaches 105.5 touches the VPOC of the 14:00 profile; 104.5 stays naked.
			run.Trade("15:56:10", 105.5).Trade("15:57:10", 106);
			Assert.Equal(new[] { 106.5, 105.5, 104.5 }, new[] { vap.Values[0][0], vap.Values[1][0], vap.Values[2][0] });
			Bitmap bitmap = run.Chart.ToBitmap();
			Assert.Equal(Color.Brown.ToArgb(), vap.Plots[1].Pen.Color.ToArgb());
			Assert.Equal(Color.DarkOrange.ToArgb(), vap.Plots[2].Pen.Color.ToArgb());
			Assert.True(RowHas(bitmap, run, 105.5, 86, Color.Brown) && !RowHas(bitmap, run, 105.5, 86, Color.DarkOrange));
			Assert.True(RowHas(bitmap, run, 104.5, 86, Color.DarkOrange));
		}
	}

	[Fact]
	public void ToolbarHidesProfilesTogglesItsMenuHidesBarsAndIsRemovedWithTheIndicator()
	{
		using (Run run = new Run())
		{
			quariTia vap = Hours(run, new quariTia { PeriodTypeVar = "Hour" });
			ToolStrip tools = (ToolStrip)run.Chart.Controls["tsrTool"];
			ToolStripSplitButton profiles = (ToolStripSplitButton)tools.Items["ncat3Button"];
			ToolStripItem candles = tools.Items["ncat3Button2"];
			profiles.PerformButtonClick();
			Assert.Equal("VAP on", profiles.Text);
			Assert.False(Blue(At(run.Chart.ToBitmap(), run, 24, 20, 102.5)));
			profiles.PerformButtonClick();
			Assert.True(Blue(At(run.Chart.ToBitmap(), run, 24, 20, 102.5)));
			foreach (ToolStripMenuItem item in profiles.DropDownItems)
			{
				item.PerformClick();
				Assert.False(item.Checked, item.Text);
			}
			// Current Day off: the running profile (zone line at bar 72) is gone; VA Lines off: no VA line.
			Bitmap bitmap = run.Chart.ToBitmap();
			Assert.NotEqual(Color.LightSkyBlue.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 72), 3).ToArgb());
			Assert.True(Blue(At(bitmap, run, 60, 20, 105.5)));
			Assert.NotEqual(Color.DarkOrange.ToArgb(), bitmap.GetPixel(bitmap.Width - 3, run.Chart.GetYByValue(run.Host.Bars, 105.25)).ToArgb());
			Assert.NotEqual(Color.White.ToArgb(), At(bitmap, run, 10, 0, 100.25).ToArgb());
			candles.PerformClick();
			Assert.Equal("Bars on", candles.Text);
			Assert.Equal(Color.White.ToArgb(), At(run.Chart.ToBitmap(), run, 10, 0, 100.25).ToArgb());
			run.Host.Remove(vap);
			Assert.Equal("btnDraw", Assert.Single(tools.Items.Cast<ToolStripItem>()).Name);
			Assert.Equal(Color.LimeGreen, run.Chart.UpColor);
			Assert.Equal(Color.Red, run.Chart.DownColor);
			Assert.Equal(Color.Black, run.Chart.ChartStyle.Pen.Color);
		}
	}

	[Fact]
	public void CrossingTheRunningVpocSoundsOncePerBar()
	{
		using (Run run = new Run())
		{
			Hours(run.Live(), new quariTia { PeriodTypeVar = "Hour", AlertOnVAPcross = true, AlertOnMarkersPrice = false });
			int before = Sounds(run);
			run.Trade("15:56:10", 106.75).Trade("15:56:40", 106.75);
			Assert.Equal(before + 1, Sounds(run));
			run.Trade("15:57:10", 106.25);
			Assert.Equal(before + 2, Sounds(run));
		}
	}

	[Fact]
	public void MarkerAlertFollowsTheShownMarkerPrices()
	{
		using (Run run = new Run())
		{
			// Five profiles: markers show 105.5 (Values[1]) and 104.5 (Values[2]); 103.5 is not shown.
			quariTia vap = Hours(run.Live(), new quariTia { PeriodTypeVar = "Hour", NumberOfMarkers = 3 });
			int before = Sounds(run);
			run.Trade("15:56:10", 105.25).Trade("15:56:40", 105.25);
			Assert.Equal(105.5, vap.Values[1][0]);
			Assert.Equal(before + 1, Sounds(run));
			run.Trade("15:57:10", 104);
			Assert.Equal(before + 2, Sounds(run));
			run.Trade("15:58:10", 103.25);
			Assert.Equal(before + 2, Sounds(run));
		}
	}

	[Fact]
	public void RealTimeProfilesOpenOnTheFirstBarAfterTheirPeriodEnded()
	{
		using (Run run = new Run())
		{
			run.Live().Add(new quariTia { PeriodTypeVar = "Minute", PeriodValue = 60 });
			// Two trades a bar, bars stamped 09:05 to 12:00: each hour's last bar ends on the hour.
			for (int h = 9; h < 12; h++)
				for (int k = 0; k < 12; k++)
					run.Trade(h + ":" + (k * 5 + 4) + ":20", 100 + k % 3 * 0.25).Trade(h + ":" + (k * 5 + 4) + ":40", 100.25);
			Bitmap bitmap = run.Chart.ToBitmap();
			// Zone lines (light blue, under the rows' faint fill): profiles open at 10:05 and 11:05
			// (bars 12 and 24), not on 11:00, the last bar of the hour.
			foreach (int bar in new[] { 11, 12, 23, 24 })
				Assert.Equal(bar % 12 == 0, bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, bar), 3).R < 200);
			Assert.DoesNotContain("BIP0", run.Output);
		}
	}

	[Fact]
	public void ValueAreaLinesOnlyOnTheLastNumberOfVAProfiles()
	{
		using (Run run = new Run())
		{
			Hours(run, new quariTia { PeriodTypeVar = "Hour", NumberOfVA = 1 });
			Bitmap bitmap = run.Chart.ToBitmap();
			Assert.Equal(Color.DarkOrange.ToArgb(), bitmap.GetPixel(bitmap.Width - 3, run.Chart.GetYByValue(run.Host.Bars, 106.25)).ToArgb());
			Assert.NotEqual(Color.DarkOrange.ToArgb(), bitmap.GetPixel(bitmap.Width - 3, run.Chart.GetYByValue(run.Host.Bars, 105.25)).ToArgb());
		}
	}

	[Fact]
	public void LineStyleFillsAValueAreaThatStartsAtTheLowestRow()
	{
		using (Run run = new Run())
		{
			run.Add(new quariTia { PeriodTypeVar = "Hour", DrawStyle = "Line" });
			// The 11:00 profile (from bar 24): 100 holds 8 of 12 lots, so the value area is 100 to 100.25.
			for (int h = 9; h < 12; h++)
				for (int k = 0; k < 12; k++)
					run.Trade(h + ":" + (k * 5) + ":30", k < 8 ? 100 : 100.25 + (k - 8) * 0.25);
			Bitmap bitmap = run.Chart.ToBitmap();
			Assert.Equal(Color.OrangeRed.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 24) + 2, run.Chart.GetYByValue(run.Host.Bars, 100.125)).ToArgb());
			Assert.DoesNotContain("Error", run.Output);
		}
	}

	[Fact]
	public void AProfileWithOneRowDoesNotHideTheLaterOnes()
	{
		using (Run run = new Run())
		{
			quariTia vap = run.Add(new quariTia { PeriodTypeVar = "Minute", PeriodValue = 60 });
			// Profiles start at bars 24, 36, 48, 60 and 72; every trade of the one from bar 36 is at 101.
			for (int h = 9; h < 16; h++)
				for (int k = 0; k < 12; k++)
					run.Trade(h + ":" + (k * 5) + ":30", h == 12 ? 101 : h + 91 + (k % 4 == 0 ? 0.25 : 0));
			Bitmap bitmap = run.Chart.ToBitmap();
			// The running profile has its zone line, and still counts as the newest: its POC line,
			// at 106, runs to the right edge in the colour of marker plot 0.
			Assert.Equal(Color.LightSkyBlue.ToArgb(), bitmap.GetPixel(run.Chart.GetXByBarIdx(run.Host.Bars, 72), 3).ToArgb());
			Assert.Equal(vap.Plots[0].Pen.Color.ToArgb(), bitmap.GetPixel(bitmap.Width - 3, run.Chart.GetYByValue(run.Host.Bars, 106)).ToArgb());
		}
	}
}
