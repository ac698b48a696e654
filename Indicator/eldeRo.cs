/*
 * Builds volume-at-price profiles for zones the user draws as rectangles on the chart. A rectangle
 * drawn while the toolbar button is active gets a "VAP" tag prefix and is hidden. getVAP then sums
 * the one-tick series' volume at each close price between the rectangle's start and end times.
 * calcValueArea flags the rows that make up the value area, and Plot paints each profile with its
 * range, value-area and max-volume lines. dicRec and dicVAP share the same tag keys: event
 * handlers and OnBarUpdate fill them, and Plot only reads dicVAP. OnStartUp must run first,
 * because it hooks the chart events and collects the existing VAP rectangles.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;

#endregion

namespace NinjaTrader.Indicator
{
	[Description("Enter the description of your new custom indicator here")]
	public class eldeRo : Indicator
	{
		#region variables
		/// <summary>
		/// Toolbar button that starts zone drawing; it shows as checked for as long as
		/// drawingVapZone is true.
		/// </summary>
		private ToolStripButton btn;
		/// <summary>
		/// Profile that getVAP is currently filling; it is reassigned on every getVAP call.
		/// </summary>
		private vapStore vap;
		private ToolStripDropDownItem rectangleMenuItem;
		/// <summary>
		/// Set by the toolbar button and cleared when the cursor returns to an arrow. While set,
		/// every inserted rectangle is renamed with the "VAP" prefix.
		/// </summary>
		private bool drawingVapZone;
		/// <summary>
		/// Profile just built for an inserted rectangle, used to snap the rectangle's top and
		/// bottom to the profile's price range.
		/// </summary>
		private vapStore rectVap;
		/// <summary>
		/// Rows of the zone being painted, ascending by price.
		/// </summary>
		private SortedList<double, priceInfo> priceArr;
		private int profileX;
		private int priceY;
		/// <summary>
		/// Point of the previous row in Plot's path; 0,0 means no row yet.
		/// </summary>
		private int prevX;
		private int prevY;
		/// <summary>
		/// Point of the first row, used to close the profile outline back to the baseline.
		/// </summary>
		private int firstX;
		private int firstY;
		/// <summary>
		/// Pixel rows of the lowest and highest prices in the zone.
		/// </summary>
		private int lowPriceY;
		private int highPriceY;
		private int zoneStartX;
		private int zoneEndX;
		/// <summary>
		/// End X of each extension line; each is recomputed only when its extension count is
		/// non-zero.
		/// </summary>
		private int extHighEndX;
		private int extLowEndX;
		private int vaHighEndX;
		private int vaLowEndX;
		private int vpocEndX;
		private int rowY;
		private int rowNextY;
		private int barEndX;
		/// <summary>
		/// Alpha per unit of volume for heat colouring. With alpha 100 and a max volume of 500 this
		/// is 0.2, so a row of 250 gets alpha 50.
		/// </summary>
		private double vapAlphaScale;
		private double vaAlphaScale;
		/// <summary>
		/// Clone of maxPen for the max-volume line in Line style; it is drawn after the fills so
		/// that it sits on top.
		/// </summary>
		private Pen vpocPen;
		private int vpocX1;
		private int vpocX2;
		private int vpocY1;
		private int vpocY2;
		/// <summary>
		/// Baseline X that profile rows grow from: the zone start for Left, the zone end for Right.
		/// </summary>
		private int sideX;
		/// <summary>
		/// First and last points of the value-area path, used to close it to the baseline.
		/// </summary>
		private int vaEndX;
		private int vaEndY;
		private int vaStartX;
		private int vaStartY;
		/// <summary>
		/// Number of bars past the zone end that each extension line runs; 0 turns the line off.
		/// </summary>
		private int extendVPOCLine;
		private int extendVALowLine;
		private int extendVAHighLine;
		private bool showZoneVerticalLine;
		private bool heatColorFill;
		private bool extendMaxVapToEndZone;
		private bool alertOnVAPcross;
		/// <summary>
		/// Rectangles keyed by tag; only tags starting with "VAP" are added.
		/// </summary>
		private Dictionary<string, recStore> dicRec = new Dictionary<string, recStore>();
		/// <summary>
		/// Profiles keyed by the same tags as dicRec; Plot paints every entry.
		/// </summary>
		private Dictionary<string, vapStore> dicVAP = new Dictionary<string, vapStore>();
		/// <summary>
		/// Reused brushes and pens whose colour and width are reset on every row in Plot.
		/// </summary>
		private SolidBrush vapBrush = new SolidBrush(Color.Blue);
		private SolidBrush valueAreaBrush = new SolidBrush(Color.Red);
		private Pen profilePen = new Pen(Color.Blue);
		private Pen maxPen = new Pen(Color.Blue);
		private Color valueAreaColor = Color.OrangeRed;
		/// <summary>
		/// Alpha from 0 to 255 for the value-area colour, also the full-scale alpha for heat
		/// colouring.
		/// </summary>
		private int valueAreaColorAlpha = 100;
		private Color vapColor = Color.DodgerBlue;
		private int vapColorAlpha = 100;
		/// <summary>
		/// Value area size as a percent of the zone's total volume.
		/// </summary>
		private int levelVA = 70;
		private int extendHighLine = 10;
		private int extendLowLine = 10;
		/// <summary>
		/// Length of the longest row as a percent of the zone width; the setter caps it at 100.
		/// </summary>
		private int vapWidthPercent = 50;
		private bool showRangeHorizontalLine = true;
		private bool showRangeVerticalLine = true;
		private bool showVaHighLine = true;
		private bool showVaLowLine = true;
		private bool heatColor = true;
		/// <summary>
		/// One of "Bar", "Line" or "Nothing" from drawConverter; "Nothing" matches neither branch
		/// in Plot, so only the range and value-area lines are drawn.
		/// </summary>
		private string drawStyle = "Line";
		private string drawSide = "Left";
		[XmlIgnore]
		private Plot plotVAh = new Plot(new Pen(Color.Orange, 1), "vaHigh");
		[XmlIgnore]
		private Plot plotVal = new Plot(new Pen(Color.Orange, 1), "vaLow");
		[XmlIgnore]
		private Plot plotextmax = new Plot(new Pen(Color.LightSkyBlue, 1), "extHigh");
		[XmlIgnore]
		private Plot plotextVal = new Plot(new Pen(Color.LightSkyBlue, 1), "extLow");
		[XmlIgnore]
		private Plot plotVAoutline = new Plot(new Pen(Color.DimGray, 1), "vapOutline");
		[XmlIgnore]
		private Plot plotZoneBorder = new Plot(new Pen(Color.LightSkyBlue, 1), "zoneLine");
		[XmlIgnore]
		private Plot plotmax = new myPlot().getPlot(Color.DimGray, 1, "maxvap", DashStyle.Dash);
		#endregion

		public eldeRo()
		{
		}
		
		/// <summary>
		/// OnBarUpdate rebuilds profiles only when this starts with "Found".
		/// </summary>
		private static string addon = "";

		protected override void OnTermination()
		{
		}

		/// <summary>
		/// Adds a one-tick series as BarsArray[1], so that each tick's close and volume feed one
		/// profile row.
		/// </summary>
		protected override void Initialize()
		{
			Overlay = true;
			Add(PeriodType.Tick, 1);
		}

		/// <summary>
		/// Hooks the chart events, registers existing VAP rectangles, and adds the toolbar
		/// separator and button. Profiles for rectangles found here are built later by OnBarUpdate,
		/// not here.
		/// </summary>
		protected override void OnStartUp()
		{
			ChartControl.HorizontalGridLines = false;
			ChartControl.VerticalGridLines = false;
			if(ChartControl != null && ChartControl.ChartObjects != null)
			{
				ChartControl.ChartObjects.InsertComplete += ChartObjects_InsertComplete;
				ChartControl.ChartObjects.RemoveComplete += ChartObjects_RemoveComplete;
				ChartControl.ChartPanel.CursorChanged += ChartPanel_CursorChanged;
			}

			// Cleared so that a restart does not add the same tag twice and throw.
			dicRec.Clear();
			foreach (ChartObject chartObject in ChartControl.ChartObjects)
			{
				if (chartObject.DrawType == DrawType.Rectangle)
				{
					IRectangle rec = chartObject as IRectangle;
					if (rec.Tag.ToString().StartsWith("VAP"))
					{
						dicRec.Add(rec.Tag.ToString(), new recStore(rec));
					}
				}
			}

			ToolStrip toolBar = ChartControl.Controls["tsrTool"] as ToolStrip;
			ToolStripSeparator separator = new ToolStripSeparator();
			// The "ncat4" name prefix is what Dispose searches for to remove these items.
			separator.Name = "ncat4Sep";
			btn = new ToolStripButton(CreateButtonImage());
			btn.Name = "ncat4Button";
			btn.Click += toolStripButton_Click;
			toolBar.Items.Add(separator);
			toolBar.Items.Add(btn);

			// Finds the chart's Draw drop-down and keeps its Rectangle item, so that the button
			// can start the rectangle tool. It stops after the first Draw button.
			foreach (ToolStripItem item in toolBar.Items)
			{
				if (item.Name == "btnDraw")
				{
					ToolStripDropDownButton drawButton = item as ToolStripDropDownButton;
					foreach (ToolStripItem menuItem in drawButton.DropDownItems)
					{
						if (menuItem.Name == "mnuRectangle")
						{
							rectangleMenuItem = menuItem as ToolStripDropDownItem;
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Turns on zone mode, then starts the chart's rectangle tool. The next rectangle drawn
		/// arrives in ChartObjects_InsertComplete with drawingVapZone set. If no Rectangle item was
		/// found, the mode is set but no tool starts.
		/// </summary>
		private void toolStripButton_Click(object sender, EventArgs e)
		{
			drawingVapZone = true;
			btn.Checked = true;
			if(rectangleMenuItem != null)
			{
				rectangleMenuItem.PerformClick();
			}
		}

		/// <summary>
		/// The cursor returning to an arrow marks the end or cancel of drawing, so zone mode ends
		/// and the button is unchecked.
		/// </summary>
		private void ChartPanel_CursorChanged(Object sender, EventArgs e)
		{
			if(ChartControl.ChartPanel.Cursor == Cursors.Arrow)
			{
				drawingVapZone = false;
				btn.Checked = false;
			}
		}

		/// <summary>
		/// Drops a deleted zone from both dictionaries together, so that Plot stops painting it.
		/// Rectangles not tracked in dicRec are ignored.
		/// </summary>
		private void ChartObjects_RemoveComplete(Object sender, CollectionEventArgs e)
		{
			ChartObject chartObject = e.Value as ChartObject;
			if (chartObject.DrawType == DrawType.Rectangle)
			{
				IRectangle rec = chartObject as IRectangle;
				if (dicRec.ContainsKey(chartObject.Tag.ToString()))
				{
					dicRec.Remove(rec.Tag.ToString());
					dicVAP.Remove(rec.Tag.ToString());
				}
			}
		}

		/// <summary>
		/// Runs for every object added to the chart. VAP rectangles are made transparent, so that
		/// only the profile shows, then registered and profiled. The rectangle's StartY is set to
		/// the highest price row and EndY to the lowest, because the keys ascend.
		/// </summary>
		private void ChartObjects_InsertComplete(Object sender, CollectionEventArgs e)
		{
			ChartObject chartObject = e.Value as ChartObject;
			if (chartObject.DrawType == DrawType.Rectangle)
			{
				IRectangle rec = chartObject as IRectangle;
				if (drawingVapZone && !rec.Tag.ToString().StartsWith("VAP"))
				{
					// Converting
					chartObject.Tag = "VAP" + rec.Tag.ToString();
				}

				if(rec.Tag.ToString().StartsWith("VAP"))
				{
					rec.AreaColor = Color.Transparent;
					rec.Pen.Color = Color.Transparent;
					
					// this is firstime for rec
					if(!dicRec.ContainsKey(rec.Tag.ToString()))
					{
						dicRec.Add(rec.Tag.ToString(), new recStore(rec));
					}
					
					// Uses the tag after renaming, so the profile key matches the dicRec key.
					getVAP(chartObject.Tag, rec.StartBarsAgo, rec.EndBarsAgo, rec.StartTime, rec.EndTime, rec.StartY, rec.EndY);
					rectVap = dicVAP[chartObject.Tag];
					if(rectVap.vapItem.Keys.Count > 0)
					{
						rec.StartY = rectVap.vapItem.Keys[rectVap.vapItem.Keys.Count - 1];
						rec.EndY = rectVap.vapItem.Keys[0];
					}
				}
			}
		}
		
		/// <summary>
		/// Reuses the tag's profile or creates one, and converts the rectangle's bars-ago values
		/// into primary bar indexes. It maps the start time to a tick index and sums tick volume
		/// per close price over the range. It tracks the largest row, then flags the value area
		/// through calcValueArea.
		/// </summary>
		private void getVAP(string tag, int startBarsAgo, int endBarsAgo, DateTime startTimeIn, DateTime endTimeIn, double startY, double endY)
		{
			if(dicVAP.ContainsKey(tag))
			{
				vap = dicVAP[tag];
				vap.vapItem.Clear();
				// Bars-ago becomes an index: with 500 bars and startBarsAgo 20, startBar is 478.
				vap.startBar = BarsArray[0].Count - startBarsAgo - 2;
				vap.maxVol  = 0;
				vap.maxVolPrice = 0;
			}
			else
			{
				vap = new vapStore(BarsArray[0].Count - startBarsAgo - 2);
				dicVAP.Add(tag, vap);
			}
			
			// Plot reads an endBar of 0 as running to the newest bars.
			vap.endBar = BarsArray[0].Count - endBarsAgo - 2;
			
			// Snaps the start time to the timestamp of the primary bar that holds it. GetBar gives
			// an index, and Count - index - 1 turns it into the bars-ago offset that Times[0]
			// takes.
			int startBarByIndex = BarsArray[0].GetBar(startTimeIn);
			DateTime startTimeAdjusted = Times[0][BarsArray[0].Count - startBarByIndex - 1];
			
			// Tick indexes at the snapped start and at the end time bound the loop below.
			int zoneStartBar = BarsArray[1].GetBar(startTimeAdjusted);
			int zoneEndBar = BarsArray[1].GetBar(endTimeIn);
			
			// Converts tick bar indexes to bars-ago values. The loop below covers bars-ago from
			// endBarsAgoTick up to, but not including, startBarsAgoTick. For example, 10000 ticks
			// with the end at index 9000 and the start at 8000 gives 998 to 1997, which is 1000
			// ticks.
			int endBarsAgoTick = BarsArray[1].Count - zoneEndBar - 2;
			int startBarsAgoTick = BarsArray[1].Count - zoneStartBar - 2;
	
			double vol = 0;
			double price = 0;
			
			for (int i = endBarsAgoTick; i < startBarsAgoTick; i++)
			{
				price = Closes[1][i];
				vol = Volumes[1][i];
				
				if(vap == null) return;
					
				// Each distinct close price becomes its own row, keyed by exact double value.
				if(!vap.vapItem.ContainsKey(price))
				{
					vap.vapItem.Add(price, new priceInfo(vol));
				}
				else
				{
					vap.vapItem[price].volume += vol;
				}
				
				// The comparison is strict, so among tied rows the one that first reached the top
				// volume keeps maxVolPrice.
				if(vap.vapItem[price].volume > vap.maxVol)
				{
					vap.maxVol = vap.vapItem[price].volume;
					vap.maxVolPrice = price;
				}
			}

			calcValueArea(vap);
		}
		
		/// <summary>
		/// Finds the shortest run of adjacent rows, starting from the lowest price upward, whose
		/// volume first exceeds levelVA percent of the total. For volumes 10, 40, 30, 20 at 70%,
		/// levelVolume is 70. Start 0 adds 10 and 50 before 80 crosses, so rows is 2. Start 1 adds
		/// 40 and 70 before 90 crosses, also 2, which is not fewer, so start 0 stays. Starts 2 and
		/// 3 never cross. Rows 0 to 2 are marked, with low on row 0 and high on row 2.
		/// </summary>
		private void calcValueArea(vapStore vapInfo)
		{
			// When no start crosses the level, smallest stays 0 and marking begins at the lowest
			// price. A profile with no rows throws on Values[0], and the catch prints it.
			int smallest = 0;
			int fewestRows = int.MaxValue;
			// Value Area
			
			SortedDictionary<decimal, int> combinations = new SortedDictionary<decimal, int>();
			
			try
			{
				// Totals and flags are rebuilt from scratch, so repeated calls on a reused profile
				// do not accumulate.
				vapInfo.totalVolume = 0;
				foreach (KeyValuePair<double, priceInfo> pair in vapInfo.vapItem)
				{
					vapInfo.totalVolume += pair.Value.volume;
					pair.Value.valueArea = false;
					pair.Value.high = false;
					pair.Value.low = false;
				}
			
				// Example: a total of 2500 at 70 gives 1750.
				double levelVolume = ( vapInfo.totalVolume / 100) * levelVA;
				double runVol;
	       
				for ( int i = 0; i < vapInfo.vapItem.Count; ++i )
				{
					runVol = 0;
					int rows = 0;
					bool passedLevel = false;
		   		
					// rows counts the rows added while the running sum stays at or under
					// levelVolume. The row that tips it over is not counted.
					for (int j=i; j < vapInfo.vapItem.Count; ++j)
					{
						runVol += vapInfo.vapItem.Values[j].volume;
		   			
						if ( !(runVol <= levelVolume) )
						{
							passedLevel = true;
							break;
						}
			
						rows = rows + 1;
					}
				
					// The strict less-than means the lowest-priced start wins among starts with
					// equal row counts.
					if ( passedLevel && rows < fewestRows )
					{
						fewestRows = rows;
						smallest = i;
					}
				
					if (passedLevel)
					{
						// Records each crossing start's price with its row count.
						combinations.Add(Convert.ToDecimal(vapInfo.vapItem.Keys[i]), rows);
					}
				}
	       
				runVol = 0;
				vapInfo.vapItem.Values[smallest].low = true;
			
				int k = smallest;
				// Marks rows from the chosen start up to and including the row whose volume pushes
				// the sum past levelVolume. If the sum never passes levelVolume, k runs to Count and
				// every row from the start is marked.
				for (; k < vapInfo.vapItem.Count; ++k)
				{
					runVol = runVol + vapInfo.vapItem.Values[k].volume;
					vapInfo.vapItem.Values[k].valueArea = true;
					if (runVol > levelVolume)
					{
						break;
					}
				}
	
				// After the break, k is the row that crossed levelVolume, the value area's top row,
				// and it takes the high flag. Without a break it goes on the last row.
				vapInfo.vapItem.Values[Math.Min(k, vapInfo.vapItem.Count - 1)].high = true;
			}
			catch(Exception fault)
			{
				Print("VA:" + fault.Message);
			}
		}

		/// <summary>
		/// Paints every zone in dicVAP. An exception at any point stops the remaining zones for
		/// this call, and the message is printed.
		/// </summary>
		public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
		{
			try
			{
				base.Plot(graphics, bounds, min, max);

				foreach (vapStore vap in dicVAP.Values)
				{
					priceArr = vap.vapItem;
					// A profile needs at least two price rows. A zone with fewer is skipped, and
					// the other zones are painted.
					if (priceArr.Keys.Count < 2)
					{
						continue;
					}
					
					// Keys[0] is the lowest price, so lowPriceY is the bottom of the range.
					lowPriceY = ChartControl.GetYByValue(BarsArray[0], priceArr.Keys[0]);
					highPriceY = ChartControl.GetYByValue(BarsArray[0], priceArr.Keys[priceArr.Keys.Count - 1]);
					
					zoneStartX = ChartControl.GetXByBarIdx(BarsArray[0], vap.startBar);
					// Zones with a stored endBar end there; otherwise they end at Count - 2 and
					// the extension lines are measured from that bar.
					if (vap.endBar != 0)
					{
						zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
						if (extendHighLine != 0)
						{
							extHighEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar + extendHighLine);
						}
						if (extendLowLine != 0)
						{
							extLowEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar + extendLowLine);
						}
						if (extendVAHighLine != 0)
						{
							vaHighEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar + extendVAHighLine);
						}
						if (extendVALowLine != 0)
						{
							vaLowEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar + extendVALowLine);
						}
						if (extendVPOCLine != 0)
						{
							vpocEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar + extendVPOCLine);
						}
					}
					else
					{
						zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2);
						if (extendHighLine != 0)
						{
							extHighEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2 + extendHighLine);
						}
						if (extendLowLine != 0)
						{
							extLowEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2 + extendLowLine);
						}
						if (extendVAHighLine != 0)
						{
							vaHighEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2 + extendVAHighLine);
						}
						if (extendVALowLine != 0)
						{
							vaLowEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2 + extendVALowLine);
						}
						if (extendVPOCLine != 0)
						{
							vpocEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2 + extendVPOCLine);
						}
					}
					
					if (showZoneVerticalLine)
					{
						graphics.DrawLine(plotZoneBorder.Pen, zoneStartX, bounds.Top, zoneStartX, bounds.Bottom);
						graphics.DrawLine(plotZoneBorder.Pen, zoneEndX, bounds.Top, zoneEndX, bounds.Bottom);
					}
					
					if (showRangeVerticalLine)
					{
						graphics.DrawLine(plotZoneBorder.Pen, zoneStartX, lowPriceY, zoneStartX, highPriceY);
						graphics.DrawLine(plotZoneBorder.Pen, zoneEndX, lowPriceY, zoneEndX, highPriceY);
					}
					
					if (showRangeHorizontalLine)
					{
						graphics.DrawLine(plotZoneBorder.Pen, zoneStartX, lowPriceY, zoneEndX, lowPriceY);
						graphics.DrawLine(plotZoneBorder.Pen, zoneStartX, highPriceY, zoneEndX, highPriceY);
						if (extendHighLine != 0)
						{
							graphics.DrawLine(plotextmax.Pen, zoneEndX, highPriceY, extHighEndX, highPriceY);
						}
						if (extendLowLine != 0)
						{
							graphics.DrawLine(plotextVal.Pen, zoneEndX, lowPriceY, extLowEndX, lowPriceY);
						}
					}
					
					GraphicsPath path = new GraphicsPath();
					GraphicsPath vaPath = new GraphicsPath();
					bool inVA = false;
					prevX = 0;
					prevY = 0;
					firstX = 0;
					firstY = 0;
					// Heat alpha scales so that the row with maxVol gets the full configured
					// alpha.
					vapAlphaScale = vapColorAlpha / vap.maxVol;
					vaAlphaScale = valueAreaColorAlpha / vap.maxVol;
					
					switch (drawSide)
					{
						case "Left":
							sideX = zoneStartX;
							break;
						case "Right":
							sideX = zoneEndX;
							break;
					}
					
					// Pixels per unit of volume. A 200 px zone with maxVol 400 at 50% gives 200 /
					// 400 * 50 / 100 = 0.25, so the max row is 100 px long.
					vap.scale = Math.Abs(zoneStartX - zoneEndX) / vap.maxVol * vapWidthPercent / 100d;
					foreach (KeyValuePair<double, priceInfo> info in priceArr)
					{
						rowY = ChartControl.GetYByValue(BarsArray[0], info.Key);
						// The pixel gap to the next tick up is the row height that Bar style uses
						// for its pen width.
						rowNextY = ChartControl.GetYByValue(BarsArray[0], info.Key + TickSize);
						
						vapBrush.Color = Color.FromArgb(vapColorAlpha, vapColor);
						valueAreaBrush.Color = Color.FromArgb(valueAreaColorAlpha, valueAreaColor);
						profilePen.Color = plotVAoutline.Pen.Color;
						profilePen.DashStyle = plotVAoutline.Pen.DashStyle;
						profilePen.Width = plotVAoutline.Pen.Width;
						switch (drawSide)
						{
							case "Left":
								// Left profiles grow rightward from the zone start; Right profiles
								// grow leftward from the zone end.
								profileX = zoneStartX + Convert.ToInt32(info.Value.volume * vap.scale);
								break;
							case "Right":
								profileX = zoneEndX - Convert.ToInt32(info.Value.volume * vap.scale);
								break;
						}
						
						priceY = rowY;
						// The first row is recorded here, with the 0,0 sentinel meaning it has not
						// been set yet.
						if (firstX == 0 && firstY == 0)
						{
							firstX = profileX;
							firstY = priceY;
						}
						switch (drawStyle)
						{
							case "Bar":
								// One pixel is added to the row height so that adjacent bars leave
								// no gaps.
								profilePen.Width = Math.Abs(rowY - rowNextY) + 1;
								if (heatColor)
								{
									// Heat mode encodes volume as transparency, with value-area
									// rows in the value-area colour.
									profilePen.Color = Color.FromArgb(Convert.ToInt32(info.Value.volume * vapAlphaScale), vapColor);
									if (info.Value.valueArea)
									{
										profilePen.Color = Color.FromArgb(Convert.ToInt32(info.Value.volume * vaAlphaScale), valueAreaColor);
									}
								}
								else
								{
									profilePen.Color = vapBrush.Color;
									if (info.Value.valueArea)
									{
										profilePen.Color = valueAreaColor;
									}
								}
								profilePen.DashStyle = DashStyle.Solid;
	                                
								barEndX = profileX;
								// Heat fill stretches every bar across the whole zone, so only
								// colour shows volume. When endBar is 0 the end becomes the last
								// painted bar, and that new zoneEndX also applies to the lines
								// drawn after this point.
								if (heatColorFill)
								{
									if (vap.endBar != 0)
									{
										zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
									}
									else
									{
										zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);
									}
									if (drawSide == "Right")
									{
										barEndX = zoneStartX;
									}
									else
									{
										barEndX = zoneEndX;
									}
								}
								graphics.DrawLine(profilePen, sideX, rowY, barEndX, rowY);
								// Exact equality, so every row tied at maxVol gets the max-volume
								// line.
								if (info.Value.volume == vap.maxVol)
								{
									maxPen.Width = plotmax.Pen.Width;
									maxPen.Color = plotmax.Pen.Color;
									maxPen.DashStyle = plotmax.Pen.DashStyle;
									if (extendVPOCLine != 0)
									{
										graphics.DrawLine(maxPen, zoneEndX, priceY, vpocEndX, priceY);
									}
									// Without fill options the line covers only the bar's length;
									// otherwise it spans the zone.
									if (!extendMaxVapToEndZone && !heatColorFill)
									{
										graphics.DrawLine(maxPen, sideX, rowY, profileX, rowY);
									}
									else
									{
										if (vap.endBar != 0)
										{
											zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
										}
										else
										{
											zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);
										}
										graphics.DrawLine(maxPen, zoneEndX, priceY, zoneStartX, priceY);
									}
								}
								break;
							case "Line":
								// Each max row replaces vpocPen and its points, so the line drawn
								// after the fill belongs to the last max row in price order.
								if (info.Value.volume == vap.maxVol)
								{
									maxPen.DashStyle = plotmax.Pen.DashStyle;
									maxPen.Color = plotmax.Pen.Color;
									maxPen.Width = plotmax.Pen.Width;
									if (extendVPOCLine != 0)
									{
										graphics.DrawLine(maxPen, zoneEndX, priceY, vpocEndX, priceY);
									}
									if (vpocPen != null) vpocPen.Dispose();
									if (extendMaxVapToEndZone)
									{
										if (vap.endBar != 0)
										{
											zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
										}
										else
										{
											zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);
										}
										vpocPen = maxPen.Clone() as Pen;
										vpocX1 = zoneEndX;
										vpocX2 = zoneStartX;
										vpocY1 = priceY;
										vpocY2 = priceY;
									}
									else
									{
										vpocPen = maxPen.Clone() as Pen;
										vpocX1 = sideX;
										vpocX2 = profileX;
										vpocY1 = priceY;
										vpocY2 = priceY;
									}
								}
								// The low flag opens the value area. The segment into that row is
								// added to vaPath as well, so the filled area starts one row below
								// it unless it is the first row.
								if (info.Value.low)
								{
									inVA = true;
								}
								// Skips the first row, which has no previous point. A point at x
								// or y 0 is also treated as missing.
								if (prevX != 0 && prevY != 0)
								{
									path.AddLine(prevX, prevY, profileX, priceY);
									if (inVA)
									{
										vaPath.AddLine(prevX, prevY, profileX, priceY);
									}
									if (info.Value.high)
									{
										inVA = false;
									}
								}
								break;
						}
						
						// Value Area high & low
						if (info.Value.high && extendVAHighLine != 0)
						{
							// Extends the value-area high out to the right of the zone by
							// ExtendVAHighLine bars.
							graphics.DrawLine(plotVAh.Pen, zoneEndX, priceY, vaHighEndX, priceY);
						}
						if (info.Value.low && extendVALowLine != 0)
						{
							graphics.DrawLine(plotVal.Pen, zoneEndX, priceY, vaLowEndX, priceY);
						}
						if (showVaHighLine && info.Value.high)
						{
							// Full-width line across the zone at the value-area high.
							graphics.DrawLine(plotVAh.Pen, zoneEndX, priceY, zoneStartX, priceY);
						}
						if (showVaLowLine && info.Value.low)
						{
							graphics.DrawLine(plotVal.Pen, zoneEndX, priceY, zoneStartX, priceY);
						}

						// The current row becomes the start of the next segment.
						prevX = profileX;
						prevY = priceY;
					}
					if (drawStyle == "Line")
					{
						// the line style
						path.AddLine(prevX, prevY, sideX, prevY);
						path.AddLine(sideX, prevY, sideX, firstY);
						path.AddLine(sideX, firstY, firstX, firstY);
						graphics.FillPath(vapBrush, path);
						profilePen.Color = plotVAoutline.Pen.Color;
						graphics.DrawPath(profilePen, path);
						profilePen.Color = valueAreaColor;
						// The value-area path is closed to the baseline the same way, from its own
						// first and last points.
						vaStartX = (int) vaPath.PathPoints[0].X;
						vaStartY = (int) vaPath.PathPoints[0].Y;
						vaEndX = (int) vaPath.PathPoints[vaPath.PathPoints.Length - 1].X;
						vaEndY = (int) vaPath.PathPoints[vaPath.PathPoints.Length - 1].Y;
						vaPath.AddLine(vaEndX, vaEndY, sideX, vaEndY);
						vaPath.AddLine(sideX, vaEndY, sideX, vaStartY);
						vaPath.AddLine(sideX, vaStartY, vaStartX, vaStartY);
						graphics.FillPath(valueAreaBrush, vaPath);
						graphics.DrawLine(vpocPen, vpocX1, vpocY1, vpocX2, vpocY2);
					}
					// Paths are created per zone and disposed here on every pass.
					path.Dispose();
					vaPath.Dispose();
				}
			}
			catch (Exception exception)
			{
				Print("Error VAP Plot:" + exception.Message);
			}
		}

		/// <summary>
		/// Unhooks the chart events and removes the toolbar items named with "ncat4". Items are
		/// collected first because the collection cannot change while it is enumerated. Toolbar
		/// errors are ignored, so base.Dispose still runs.
		/// </summary>
		public override void Dispose()
		{
			if(ChartControl != null && ChartControl.ChartObjects != null)
			{
				ChartControl.ChartObjects.InsertComplete -= ChartObjects_InsertComplete;
				ChartControl.ChartObjects.RemoveComplete -= ChartObjects_RemoveComplete;

				ChartControl.ChartPanel.CursorChanged -= ChartPanel_CursorChanged;
			}

			try
			{
				if(ChartControl != null)
				{
					ToolStrip toolStrip = ChartControl.Controls["tsrTool"] as ToolStrip;

					List<ToolStripItem> toRemove = new List<ToolStripItem>();
					foreach (ToolStripItem c in toolStrip.Items)
					{
						if (c.Name.StartsWith("ncat4"))
							toRemove.Add(c);
					}

					foreach (ToolStripItem c in toRemove)
						toolStrip.Items.Remove(c);
				}
			}
			catch(Exception) 
			{}
			
			base.Dispose();
		}

		protected override void OnBarUpdate()
		{
			if(!addon.StartsWith("Found"))
				return;
			
			try
			{
				// Rebuilds profiles once, when the primary series reaches its second-to-last bar.
				// Clearing dicVAP first makes getVAP create fresh profiles for every stored
				// rectangle.
				if(BarsInProgress == 0 && CurrentBar == Bars.Count - 2)
				{
					dicVAP.Clear();

					foreach(recStore item in dicRec.Values)
					{
						IRectangle rec = item.rec;
						getVAP(rec.Tag.ToString(), rec.StartBarsAgo, rec.EndBarsAgo,  rec.StartTime, rec.EndTime, rec.StartY, rec.EndY);
					}
				}
			}
			catch(Exception ex)
			{
				Print("OnBar "+ex.Message);
			}
		}
		
		/// <summary>
		/// Draws a 16x16 icon: white horizontal lines of different lengths on black.
		/// </summary>
		private Image CreateButtonImage()
		{
			Bitmap bmp = new Bitmap(16,16);
			System.Drawing.Pen p = new System.Drawing.Pen(Color.White, 2F);
			int y = 1;
			int x = 1;
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.FillRectangle(Brushes.Black, 1, 1, 16, 16);
				g.DrawLine(p, x + 2, y + 3, x + 5, y + 3);
				g.DrawLine(p, x + 2, y + 6, x + 8, y + 6);
				g.DrawLine(p, x + 2, y + 9, x + 13, y + 9);
				g.DrawLine(p, x + 2, y + 12, x + 10, y + 12);
			}
			return bmp;
		}
		
		#region Properties
		[NinjaTrader.Gui.Design.DisplayName("\t\tValueAreaColor")]
		[GridCategory("Colors")]
		[Description("")]
		[XmlElement(Type = typeof(XmlColor))]
		public Color ValueAreaColor
		{
			get { return valueAreaColor; }
			set { valueAreaColor = value; }
		}
		
		[NinjaTrader.Gui.Design.DisplayName("\tValueAreaColorAlpha")]
		[Description("")]
		[GridCategory("Colors")]
		public int ValueAreaColorAlpha
		{
			get { return valueAreaColorAlpha; }
			set { valueAreaColorAlpha = value; }
		}
		
		[NinjaTrader.Gui.Design.DisplayName("\t\tVPColor")]
		[XmlElement(Type = typeof(XmlColor))]
		[GridCategory("Colors")]
		[Description("")]
		public Color VapColor
		{
			get { return vapColor; }
			set { vapColor = value; }
		}
		
		[Description("")]
		[GridCategory("Colors")]
		[NinjaTrader.Gui.Design.DisplayName("\tVPColorAlpha")]
		public int VapColorAlpha
		{
			get { return vapColorAlpha; }
			set { vapColorAlpha = value; }
		}
		
		/// <summary>
		/// Percent of total volume in the value area; 70 means 70%.
		/// </summary>
		[GridCategory("Parameters")]
		[Description("")]
		public int ValueAreaLevel
		{
			get { return levelVA; }
			set { levelVA = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public int ExtendVPOCLine
		{
			get { return extendVPOCLine; }
			set { extendVPOCLine = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public int ExtendVALowLine
		{
			get { return extendVALowLine; }
			set { extendVALowLine = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public int ExtendVAHighLine
		{
			get { return extendVAHighLine; }
			set { extendVAHighLine = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public int ExtendHighLine
		{
			get { return extendHighLine; }
			set { extendHighLine = value; }
		}

		[GridCategory("Parameters")]
		[Description("")]
		public int ExtendLowLine
		{
			get { return extendLowLine; }
			set { extendLowLine = value; }
		}
		
		[GridCategory("Parameters")]
		[NinjaTrader.Gui.Design.DisplayName("VPWidthPercent")]
		[Description("")]
		public int VapWidthPercent
		{
			get { return vapWidthPercent; }
			set { 
				// Only the upper bound is enforced; values are not raised to any minimum.
				vapWidthPercent = Math.Min( 100, value);
			}
		}

		[Description("")]
		[GridCategory("Parameters")]
		public bool ShowZoneVerticalLine
		{
			get { return showZoneVerticalLine; }
			set { showZoneVerticalLine = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public bool ShowRangeHorizontalLine
		{
			get { return showRangeHorizontalLine; }
			set { showRangeHorizontalLine = value; }
		}
		
		[Description("")]
		[GridCategory("Parameters")]
		public bool ShowRangeVerticalLine
		{
			get { return showRangeVerticalLine; }
			set { showRangeVerticalLine = value; }
		}

		[GridCategory("Parameters")]
		[Description("")]
		public bool ShowVaHighLine
		{
			get { return showVaHighLine; }
			set { showVaHighLine = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public bool ShowVaLowLine
		{
			get { return showVaLowLine; }
			set { showVaLowLine = value; }
		}

		[GridCategory("Parameters")]
		[Description("")]
		public bool HeatColor
		{
			get { return heatColor; }
			set { heatColor = value; }
		}

		[Description("")]
		[GridCategory("Parameters")]
		public bool HeatColorFill
		{
			get { return heatColorFill; }
			set {
				// Heat fill only paints in Bar style, so turning it on switches the style.
				if(value) drawStyle = "Bar";
				heatColorFill = value; }
		}

		[TypeConverterAttribute(typeof(drawConverter))]
		[GridCategory("Parameters")]
		public string DrawStyle
		{
			get { return drawStyle; }
			set {
				// Choosing Line turns heat fill off; these two setters keep heat fill out of Line
				// style.
				if(value == "Line") heatColorFill = false;
				drawStyle = value; }
		}

		[GridCategory("Parameters")]
		[TypeConverterAttribute(typeof(sideConverter))]
		public string DrawSide
		{
			get { return drawSide; }
			set { drawSide = value; }
		}
		
		[Description("")]
		[NinjaTrader.Gui.Design.DisplayName("VPOCFill")]
		[GridCategory("Parameters")]
		public bool ExtendMaxVapToEndZone
		{
			get { return extendMaxVapToEndZone; }
			set { extendMaxVapToEndZone = value; }
		}
		
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[GridCategory("Plots")]
		[Description("")]
		public Plot ValueAreaHighLine
		{
			get { return plotVAh; }
			set { plotVAh = value; }
		}
		
		[GridCategory("Plots")]
		[Description("")]
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		public Plot ValueAreaLowLine
		{
			get { return plotVal; }
			set { plotVal = value; }
		}
		
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[GridCategory("Plots")]
		[Description("")]
		public Plot ExtendedHighLine
		{
			get { return plotextmax; }
			set { plotextmax = value; }
		}

		[GridCategory("Plots")]
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[Description("")]
		public Plot ExtendedLowLine
		{
			get { return plotextVal; }
			set { plotextVal = value; }
		}
		
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[Description("")]
		[GridCategory("Plots")]
		[NinjaTrader.Gui.Design.DisplayName("VPOutline")]
		public Plot VAPOutline
		{
			get { return plotVAoutline; }
			set { plotVAoutline = value; }
		}
		
		[GridCategory("Plots")]
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[Description("")]
		public Plot ZoneBorder
		{
			get { return plotZoneBorder; }
			set { plotZoneBorder = value; }
		}
		
		[Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
		[NinjaTrader.Gui.Design.DisplayName("VPOC")]
		[GridCategory("Plots")]
		[Description("")]
		public Plot MaxVap
		{
			get { return plotmax; }
			set { plotmax = value; }
		}
		
		[Description("")]
		[GridCategory("Alerts")]
		public bool AlertOnVAPcross
		{
			get { return alertOnVAPcross; }
			set { alertOnVAPcross = value; }
		}

		#endregion

		#region serial

		/// <summary>
		/// Round-trips a colour through its signed ARGB integer as decimal text.
		/// </summary>
		private string Serialize(Color value)
		{
			return value.ToArgb().ToString();
		}

		private Color Deserialize(string value)
		{
			return Color.FromArgb(Convert.ToInt32(value));
		}

		#endregion

		#region classes

		/// <summary>
		/// Snapshot of a rectangle's bars-ago and Y values taken when it is registered. HasChanged
		/// compares only the bars-ago values.
		/// </summary>
		public class recStore
		{
			public recStore(IRectangle inRec)
			{
				rec = inRec;
				startBar = rec.StartBarsAgo;
				endBar = rec.EndBarsAgo;
				startY = rec.StartY.ToString();
				endY = rec.EndY.ToString();
			}

			public bool HasChanged(IRectangle newRec)
			{
				if(newRec.StartBarsAgo != startBar)
					return true;
				if(newRec.EndBarsAgo != endBar)
					return true;
				return false;
			}

			public IRectangle rec;
			public int startBar;
			public int endBar;
			public string startY = "";
			public string endY = "";
		}

		/// <summary>
		/// One zone's profile: rows ascending by price, primary bar indexes for the zone ends (an
		/// endBar of 0 means open-ended), and totals. Plot sets scale.
		/// </summary>
		public class vapStore
		{
			public vapStore(int _startBar)
			{
				vapItem = new SortedList<double, priceInfo>();
				scale = 0;
				startBar = _startBar;
				maxVol = 0;
				maxVolPrice = 0;
				endBar = 0;
				totalVolume = 0;
			}

			public SortedList<double, priceInfo> vapItem;
			public double scale;
			public int startBar;
			public int endBar;

			public double maxVol;
			public double maxVolPrice;
			public double totalVolume;
		}

		/// <summary>
		/// Volume at one price, plus the value-area, high and low flags that calcValueArea sets.
		/// </summary>
		public class priceInfo
		{
			public priceInfo(double _volume)
			{
				volume = _volume;
				valueArea = false;
			}

			public double volume;
			public bool valueArea;
			public bool high;
			public bool low;
		}

		public class waitClass
		{
			public waitClass()
			{
			}

			/// <summary>
			/// Blocks the calling thread for 500 ms, then prints whether removeRec is still among
			/// the chart objects. ind, chartControl and removeRec must be set before the call, and
			/// errors appear in a message box.
			/// </summary>
			public void Process()
			{
				try
				{
					System.Threading.Thread.Sleep(500);
					ind.Print("Rec is in:" + chartControl.ChartObjects.Contains(removeRec));
				}
				catch(Exception e)
				{
					MessageBox.Show("wait:" + e.Message);
				}
			}

			public IndicatorBase ind;
			public ChartControl chartControl;
			public ChartObject removeRec;
		}

		// Attribute that takes care of color conversion in xml serialization
		public class XmlColor
		{
			/// <summary>
			/// Serialised as the Web and Alpha attributes, with Alpha omitted when the colour is
			/// opaque.
			/// </summary>
			private Color color = Color.Black;

			public XmlColor()
			{
			}

			public XmlColor(Color c)
			{
				color = c;
			}

			public Color ToColor()
			{
				return color;
			}

			public void FromColor(Color c)
			{
				color = c;
			}

			public static implicit operator Color(XmlColor x)
			{
				return x.ToColor();
			}

			public static implicit operator XmlColor(Color c)
			{
				return new XmlColor(c);
			}

			[XmlAttribute]
			public string Web
			{
				get
				{
					return ColorTranslator.ToHtml(color);
				}
				set
				{
					try
					{
						// An opaque current alpha takes the parsed colour as it is; otherwise the
						// parsed RGB keeps the current alpha. Text that cannot be parsed gives
						// black.
						if (Alpha == 255)
							color = ColorTranslator.FromHtml(value);
						else
							color = Color.FromArgb(Alpha, ColorTranslator.FromHtml(value));
					}
					catch (Exception)
					{
						color = Color.Black;
					}
				}
			}

			[XmlAttribute]
			public byte Alpha
			{
				get
				{
					return color.A;
				}
				set
				{
					// Replaces only the alpha and keeps RGB; an unchanged value is skipped.
					if (value != color.A)
						color = Color.FromArgb(value, color);
				}
			}

			/// <summary>
			/// XmlSerializer reads this method, so Alpha is written only for colours with some
			/// transparency.
			/// </summary>
			public bool ShouldSerializeAlpha()
			{
				return Alpha < 255;
			}
		}

		private class PlotColorEditor : UITypeEditor
		{
			public override bool GetPaintValueSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			/// <summary>
			/// Shows the plot's pen colour as a swatch in the property grid.
			/// </summary>
			public override void PaintValue(PaintValueEventArgs e)
			{
				if (e.Value != null)
				{
					SolidBrush b = new SolidBrush(((Plot)e.Value).Pen.Color);
					e.Graphics.FillRectangle(b, e.Bounds);
					b.Dispose();
				}
			}
		}

		// convertor
		public class drawConverter : TypeConverter
		{
			/// <summary>
			/// Makes DrawStyle a fixed drop-down of exactly these three strings.
			/// </summary>
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				return new StandardValuesCollection(new string[] {"Bar", "Line", "Nothing"});
			}
		}

		/// <summary>
		/// Limits DrawSide to Left and Right, the two cases Plot handles.
		/// </summary>
		public class sideConverter : TypeConverter
		{
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				return new StandardValuesCollection(new string[] {"Left", "Right"});
			}
		}

		/// <summary>
		/// Offers a fixed choice of three strings.
		/// </summary>
		public class extendConverter : TypeConverter
		{
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				return new StandardValuesCollection(new string[] {"Off", "Box", "Infinite"});
			}
		}

		#endregion

		#region helper functions

		/// <summary>
		/// Builds a Plot whose pen has the given width and dash style.
		/// </summary>
		private class myPlot
		{
			public Plot getPlot(Color color, int width, string name, DashStyle dash)
			{
				Plot rPlot = new Plot(color, name);
				rPlot.Pen.Width = width;
				rPlot.Pen.DashStyle = dash;

				return rPlot;
			}
		}

		#endregion
	}
}
