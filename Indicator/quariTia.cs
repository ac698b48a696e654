/*
 * Builds volume-at-price profiles over fixed periods and paints them on the price chart, with
 * value areas, point-of-control lines and price alerts. Initialize adds the marker plots, then a
 * period series (index 1) whose bar changes split time into profiles, then a calculation series
 * (index 2) whose closes and volumes fill the running profile. OnBarUpdate opens and closes
 * vapStore profiles on primary bars, adds volume on series 2 updates, refreshes the marker plots
 * and plays alerts. Plot repaints every stored profile with GDI+ on each chart refresh. Toolbar
 * buttons added in OnStartUp flip the drawing flags that Plot reads, and OnTermination removes
 * them.
 */
#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Enter the description of your new custom indicator here
    /// </summary>
    [Description("Enter the description of your new custom indicator here")]
    public class quariTia : Indicator
    {
        /// <summary>
        /// Every profile in creation order. The last entry is the running one, and marker, alert
        /// and plot code index back from the end of this list.
        /// </summary>
        private List<vapStore> vaps = new List<vapStore>();
        /// <summary>
        /// Null until the first period change, so series 2 updates that arrive before it are
        /// dropped.
        /// </summary>
        private vapStore currentVap;
        /// <summary>
        /// Index of the period series bar at which the latest profile was opened. A new profile
        /// opens when CurrentBars[1] moves past it.
        /// </summary>
        private int lastPeriodBar = 0;
        private bool takePeriodChange = false;
        /// <summary>
        /// Primary bar on which calcMarkers last ran, so it runs at most once per bar.
        /// </summary>
        private int lastMarkerBar = 0;
        /// <summary>
        /// Per alert slot, the bar on which that alert last sounded, so each slot sounds at most
        /// once per bar.
        /// </summary>
        private int[] alerted;
        /// <summary>
        /// Set to the close that just became the running profile's highest-volume level, so it
        /// tracks the running profile's max-volume price for the VAP cross alert.
        /// </summary>
        private double lastClosePriceOfSecondDataSeries = 0;
        /// <summary>
        /// Chart colors saved when the bars button hides the bars. Dispose writes them back when
        /// saveFlag is set.
        /// </summary>
        private Color saveForegroundColor;
        private Color saveDownColor;
        private Color saveUpColor;
        private Color saveBackgroundColor;
        private bool saveFlag = false;
        /// <summary>
        /// Cleared by the VAP button. While false, Plot returns right after the base plots.
        /// </summary>
        private bool displayIt = true;
        /// <summary>
        /// Pens and brushes reused for every row. Plot resets their color, width and dash style
        /// before each use.
        /// </summary>
        private Pen pBorder = new Pen(Color.Blue), pMaxVapH = new Pen(Color.Blue);
        private SolidBrush sbProfile = new SolidBrush(Color.Blue), sbHeat = new SolidBrush(Color.Red);
        /// <summary>
        /// Pixel coordinates shared across Plot for the profile and row being painted.
        /// </summary>
        private int profileX, priceY, rowNextY, rowY, barEndX, sideX;
        private int zoneStartX, zoneEndX, lowPriceY, highPriceY;
        /// <summary>
        /// The price-level table of the profile being painted, reassigned per profile in Plot.
        /// </summary>
        private SortedList<double, VolPack> levels = null;
        private int vaStartY, vaStartX, vaEndX;
        /// <summary>
        /// Alpha per unit of volume, so the highest level gets the full configured alpha. With
        /// alpha 100 and maxVol 500, a level of 250 gets alpha 50.
        /// </summary>
        private double scalingFactor, scalingFactorAV;
        private int firstX;
        private int prevX, prevY, firstY, profileCount, vaEndY, zoneHeight;
        /// <summary>
        /// Zero-based position of the profile in vaps during Plot, counted even for profiles that
        /// are skipped.
        /// </summary>
        private int profileIndex;

        /// <summary>
        /// Picks the calculation series. Like _periodType and _periodValue, it is read only in
        /// Initialize, where the series are added.
        /// </summary>
        private string _calculation = "Minutes";
        private string _periodType = "Day";
        private int _periodValue = 1;
        /// <summary>
        /// Pixel length of the longest row. Each profile's scale is this divided by its max volume.
        /// </summary>
        private int _vapWidth = 60;
        private bool _showVA = true;
        /// <summary>
        /// Percent of a profile's total volume that its value area must hold.
        /// </summary>
        private int _vaLevel = 70;
        private bool _drawVaL = true;
        private bool _drawH = true;
        private bool _drawL = true;
        private bool _hExt = true;
        private bool _lExt = true;
        private bool _extendVpocLines = true;
        private bool _extendMaxVapToEndZone = false;
        private bool _drawZoneV = true;
        private bool _drawZoneH = true;
        private bool _curDay = true;
        private bool _heatColor = true;
        private bool _heatColorFill = false;
        private string _drawStyle = "Bar";
        private string _drawSide = "Left";
        private bool _drawMarkers = true;
        private bool _drawVapNaked = true;
        /// <summary>
        /// How many of the newest profiles get value-area lines.
        /// </summary>
        private int _numberOfVA = 3;
        /// <summary>
        /// Number of marker plots: plot 0 for the running profile and one per earlier profile
        /// shown.
        /// </summary>
        private int _numberOfMarkers = 1;
        private bool _conLine = true;
        private bool _markerLineColor = true;
        private Color _vapColor = Color.DodgerBlue;
        private Color _valueAreaColor = Color.OrangeRed;
        private int _vapColorAlpha = 100;
        private int _valueAreaColorAlpha = 100;
        private bool _alertPricesMarkers = true;

        /// <summary>
        /// These Plot objects only hold pens for Plot's own drawing. They are not added as
        /// indicator plots.
        /// </summary>
        [XmlIgnore]
        private Plot _vapOutline = new Plot(new Pen(Color.LimeGreen, 1), "vapOutline");
        [XmlIgnore]
        private Plot _zoneLines = new Plot(new Pen(Color.LightSkyBlue, 1), "zoneLine");
        [XmlIgnore]
        private Plot _maxVap = new Plot(new Pen(Color.Blue, 2), "maxvap");
        [XmlIgnore]
        private Plot _vpoc = new Plot(new Pen(Color.Brown, 2), "historicalVPOC");
        [XmlIgnore]
        private Plot _nvpoc = new Plot(new Pen(Color.DarkOrange, 2), "nakedVPOC");
        [XmlIgnore]
        private Plot _vaHigh = new Plot(new Pen(Color.DarkOrange, 2), "VAHigh");
        [XmlIgnore]
        private Plot _vaLow = new Plot(new Pen(Color.DarkOrange, 2), "VALow");
        /// <summary>
        /// Enables the alert when the primary close crosses the running profile's max-volume price.
        /// </summary>
        private bool _alertVAPcross = false;
        private string _alertSound = "Alert4.wav";

        /// <summary>
        /// The order of Add calls fixes the indices: marker plots first, then the period series as
        /// BarsArray[1], then the calculation series as BarsArray[2]. If _calculation matches none
        /// of the four cases, no series 2 exists and no volume is ever collected.
        /// </summary>
        protected override void Initialize()
        {
            int i;

            if (_numberOfMarkers > 0)
            {
                // With 3 markers this adds MaxVAP00, MaxVAP01 and MaxVAP02.
                for (i = 0; i < _numberOfMarkers; i++)
                {
                    Add(new Plot(_vapColor, PlotStyle.Line, "MaxVAP" + i.ToString("00")));
                }
            }

            Overlay = true;
            // Must run before the calculation switch so that the period series gets index 1.
            setPeriodTypeAndPeriod();

            switch (_calculation)
            {
                case "Ticks":
                    Add(PeriodType.Tick, 1);
                    break;
                case "Minutes":
                    Add(PeriodType.Minute, 1);
                    break;
                case "Hours":
                    // "Hours" uses a 60-minute series.
                    Add(PeriodType.Minute, 60);
                    break;
                case "Days":
                    Add(PeriodType.Day, 1);
                    break;
            }

            PlotsConfigurable = false;
            // OnBarUpdate runs on every incoming tick in real time, so the running profile grows
            // tick by tick.
            CalculateOnBarClose = false;
            _vpoc.Pen.DashStyle = DashStyle.Dash;
            _nvpoc.Pen.DashStyle = DashStyle.Dash;
        }

        /// <summary>
        /// Mixes each channel linearly. An amount of 1 gives color and 0 gives backColor; 0.25 of
        /// red 200 over red 0 gives 50. The result is fully opaque.
        /// </summary>
        public Color Blend(Color color, Color backColor, double amount)
        {
            byte r = (byte)(color.R * amount + backColor.R * (1 - amount));
            byte g = (byte)(color.G * amount + backColor.G * (1 - amount));
            byte b = (byte)(color.B * amount + backColor.B * (1 - amount));
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Runs once before the first update. alerted is sized here from the marker count, and each
        /// toolbar item gets a name starting with "ncat3" so OnTermination can find it again.
        /// </summary>
        protected override void OnStartUp()
        {
            // One alert slot per marker, and at least one: slot 0 is the running profile's level,
            // which the VAP cross alert uses too.
            alerted = new int[Math.Max(1, _numberOfMarkers)];
            // Grid lines are turned off so the profiles are drawn on a plain background.
            ChartControl.HorizontalGridLines = false;
            ChartControl.VerticalGridLines = false;
            // A clone, so the per-row width and dash changes in Plot never alter the user's MaxVap
            // pen.
            pMaxVapH = (Pen)_maxVap.Pen.Clone();

            // Starts at 1: plots for earlier profiles take the historical VPOC pen, and plot 0
            // gets the VAP color below.
            for (int i = 1; i < _numberOfMarkers; i++)
            {
                Plots[i].Pen.Color = _vpoc.Pen.Color;
                Plots[i].Pen.Width = _vpoc.Pen.Width;
                Plots[i].Pen.DashStyle = _vpoc.Pen.DashStyle;
            }

            // The chart toolbar is looked up by the control name tsrTool.
            ToolStrip ts = ChartControl.Controls["tsrTool"] as ToolStrip;
            ToolStripSeparator separator = new ToolStripSeparator();
            separator.Name = "ncat3Sep";
            // The button text names what the next click does: "VAP off" while profiles show, "VAP
            // on" while hidden.
            ToolStripSplitButton vapButton = new ToolStripSplitButton("VAP off");
            vapButton.Name = "ncat3Button";
            vapButton.ButtonClick += new EventHandler(VapButton_Click);
            // add drop down items to the button
            ToolStripMenuItem currentDayItem = new ToolStripMenuItem("Current Day");
            currentDayItem.Checked = _curDay;
            currentDayItem.Click += new EventHandler(DrawDay_Click);
            vapButton.DropDownItems.Add(currentDayItem);
            // add drop down items to the button
            ToolStripMenuItem regularVpocItem = new ToolStripMenuItem("Regular VPOC");
            regularVpocItem.Checked = _conLine;
            regularVpocItem.Click += new EventHandler(DrawHistorical_Click);
            vapButton.DropDownItems.Add(regularVpocItem);
            // add drop down items to the button
            ToolStripMenuItem nakedVpocItem = new ToolStripMenuItem("Naked VPOC");
            nakedVpocItem.Checked = _drawVapNaked;
            nakedVpocItem.Click += new EventHandler(DrawNakedVapOutput_Click);
            vapButton.DropDownItems.Add(nakedVpocItem);
            // add drop down items to the button
            ToolStripMenuItem vaLinesItem = new ToolStripMenuItem("VA Lines");
            vaLinesItem.Checked = _drawVaL;
            vaLinesItem.Click += new EventHandler(DrawVALines_Click);
            vapButton.DropDownItems.Add(vaLinesItem);
            ToolStripSeparator barsSeparator = new ToolStripSeparator();
            barsSeparator.Name = "ncat3Sep2";
            // Same text scheme as the VAP button: "Bars off" while the price bars are visible.
            ToolStripButton barsButton = new ToolStripButton("Bars off");
            barsButton.Name = "ncat3Button2";
            barsButton.Click += new EventHandler(BarsButton_Click);
            ts.Items.Add(separator);
            ts.Items.Add(vapButton);
            ts.Items.Add(barsSeparator);
            ts.Items.Add(barsButton);

            // Plot 0 marks the running profile's max-volume price in the profile color.
            if (_numberOfMarkers > 0)
                Plots[0].Pen.Color = _vapColor;
        }

        /// <summary>
        /// Flips the VA lines flag and its check mark together, then repaints so Plot reads the new
        /// value. The three handlers below work the same way for their own flags.
        /// </summary>
        private void DrawVALines_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (_drawVaL)
            {
                item.Checked = false;
                _drawVaL = false;
            }
            else
            {
                item.Checked = true;
                _drawVaL = true;
            }
            ChartControl.Refresh();
        }

        /// <summary>
        /// Toggles naked VPOC drawing, which also decides whether touched POCs are drawn in Plot.
        /// </summary>
        private void DrawNakedVapOutput_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (_drawVapNaked)
            {
                item.Checked = false;
                _drawVapNaked = false;
            }
            else
            {
                item.Checked = true;
                _drawVapNaked = true;
            }
            ChartControl.Refresh();
        }

        /// <summary>
        /// Toggles drawing of touched, non-naked POC lines.
        /// </summary>
        private void DrawHistorical_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (_conLine)
            {
                item.Checked = false;
                _conLine = false;
            }
            else
            {
                item.Checked = true;
                _conLine = true;
            }
            ChartControl.Refresh();
        }

        /// <summary>
        /// Toggles painting of the running, still-open profile.
        /// </summary>
        private void DrawDay_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (_curDay)
            {
                item.Checked = false;
                _curDay = false;
            }
            else
            {
                item.Checked = true;
                _curDay = true;
            }
            ChartControl.Refresh();
        }

        /// <summary>
        /// Hiding saves the chart's pens and bar colors and then makes them transparent, so only
        /// the profiles remain. Showing writes the saved values back. saveFlag stays set after the
        /// first hide, so Dispose also writes the saved colors back.
        /// </summary>
        private void BarsButton_Click(object sender, EventArgs e)
        {
            ToolStripButton button = sender as ToolStripButton;
            if (button.Text.EndsWith("off"))
            {
                button.Text = button.Text.Replace(" off", " on");
                saveForegroundColor = ChartControl.ChartStyle.Pen.Color;
                saveBackgroundColor = ChartControl.ChartStyle.Pen2.Color;
                saveUpColor = ChartControl.UpColor;
                saveDownColor = ChartControl.DownColor;
                ChartControl.ChartStyle.Pen.Color = Color.Transparent;
                ChartControl.ChartStyle.Pen2.Color = Color.Transparent;
                ChartControl.UpColor = Color.Empty;
                ChartControl.DownColor = Color.Transparent;
                saveFlag = true;
                ChartControl.Refresh();
            }
            else if (button.Text.EndsWith("on"))
            {
                button.Text = button.Text.Replace(" on", " off");
                ChartControl.ChartStyle.Pen.Color = saveForegroundColor;
                ChartControl.ChartStyle.Pen2.Color = saveBackgroundColor;
                ChartControl.UpColor = saveUpColor;
                ChartControl.DownColor = saveDownColor;
                ChartControl.Refresh();
            }
        }

        /// <summary>
        /// Toggles displayIt and repaints. The profiles stay in memory while hidden.
        /// </summary>
        private void VapButton_Click(object sender, EventArgs e)
        {
            ToolStripSplitButton button = sender as ToolStripSplitButton;
            if (button.Text.EndsWith("off"))
            {
                button.Text = button.Text.Replace(" off", " on");
                displayIt = false;
                ChartControl.Refresh();
            }
            else if (button.Text.EndsWith("on"))
            {
                button.Text = button.Text.Replace(" on", " off");
                displayIt = true;
                ChartControl.Refresh();
            }
        }

        /// <summary>
        /// Items are gathered first and removed afterwards, because removing from ts.Items inside
        /// its own foreach would change the collection during enumeration.
        /// </summary>
        protected override void OnTermination()
        {
            ToolStrip ts = ChartControl.Controls["tsrTool"] as ToolStrip;
            List<ToolStripItem> foundItems = new List<ToolStripItem>();

            foreach (ToolStripItem button in ts.Items)
                if (button.Name.StartsWith("ncat3"))
                    foundItems.Add(button);

            foreach (ToolStripItem button in foundItems)
                ts.Items.Remove(button);
        }

        /// <summary>
        /// Series 0 updates maintain profiles, markers and alerts. Series 2 updates add volume to
        /// the running profile. Series 1 updates do no work; that series is read only through
        /// CurrentBars[1] and Times[1].
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Nothing runs until the period series has its first bar.
            if (CurrentBars[1] < 0) return;

            if (BarsInProgress == 0)
            {
                try
                {
                    if (currentVap != null)
                    {
                        // Reset(1) clears the previous bar's value, which needs at least one
                        // earlier bar. The plot then holds a value only on the newest bar and
                        // shows as a single price marker rather than a line.
                        if (CurrentBars[0] > 0)
                        {
                            // A maxVolPrice of 0 means the running profile has no volume yet.
                            if (currentVap.maxVolPrice != 0 && _numberOfMarkers > 0)
                            {
                                Values[0].Reset(1);
                                Values[0].Set(currentVap.maxVolPrice);
                            }
                        }
                        // Slot 0 belongs to the running profile's max-volume price.
                        if (alerted[0] != CurrentBar)
                        {
                            if (_alertVAPcross && alerted[0] != CurrentBar)
                            {
                                if (crossTest(lastClosePriceOfSecondDataSeries))
                                {
                                    alerted[0] = CurrentBar;
                                    PlaySound(NinjaTrader.Cbi.Core.InstallDir + @"sounds\" + _alertSound);
                                }
                            }
                        }

                        // Slot vaps.Count - 1 - z maps the second-newest profile to slot 1. With 5
                        // profiles and 3 markers, z runs 3 then 2 (slots 1 and 2) and stops before
                        // 1. Slots stay below the marker count, and vaps[0] is never tested.
                        if (_alertPricesMarkers)
                        {
                            if (vaps.Count > 1)
                            {
                                for (int z = vaps.Count - 2; z > vaps.Count - 1 - _numberOfMarkers; z--)
                                {
                                    if (z <= 0)
                                        break;
                                    if (alerted[vaps.Count - 1 - z] != CurrentBar)
                                        if (crossTest(vaps[z].maxVolPrice))
                                        {
                                            alerted[vaps.Count - 1 - z] = CurrentBar;
                                            PlaySound(NinjaTrader.Cbi.Core.InstallDir + @"sounds\" + _alertSound);
                                        }
                                }
                            }
                        }
                    }

                    // On historical data every period change is taken. In real time a change
                    // counts only once the primary bar's time has reached the previous period
                    // bar's time, as on history.
                    takePeriodChange = false;
                    // Historical bars take every period change at once.
                    if (Historical)
                        takePeriodChange = true;
                    else if (CurrentBars[1] > 0 && Time[0] >= Times[1][1])
                        takePeriodChange = true;

                    // A change in the period series' bar index closes the running profile at the
                    // current primary bar and opens the next one there. The change is detected on
                    // primary updates, so profile boundaries always fall on primary bars.
                    // lastPeriodBar starts at 0, so no profile is opened while the period series is
                    // still on its first bar.
                    if (lastPeriodBar != CurrentBars[1] && takePeriodChange)
                    {
                        // Recorded before the new profile is created, so the same period bar never
                        // opens a second profile.
                        lastPeriodBar = CurrentBars[1];
                        if (currentVap != null)
                        {
                            // The closing profile ends on the same primary bar where the new one
                            // starts, so neighboring zones share that bar's x position.
                            currentVap.endBar = CurrentBars[0];
                            // A closed profile's value area is computed once here. The running
                            // profile's value area is updated in the series 2 branch.
                            if (_showVA)
                                RecalculateVA(currentVap.vapItem);
                        }
                        // endBar stays 0 while the profile is open, and Plot reads 0 as open.
                        currentVap = new vapStore(CurrentBars[0]);
                        vaps.Add(currentVap);
                    }

                    // Here CurrentBar is the primary series' index, so markers refresh once per
                    // primary bar.
                    if (lastMarkerBar != CurrentBar && _numberOfMarkers > 0)
                    {
                        lastMarkerBar = CurrentBar;
                        calcMarkers();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are printed, not rethrown. The rest of this update's primary work is
                    // skipped, and the series 2 switch below still runs.
                    Print("BIP0:" + ex.ToString());
                }
            }

            switch (BarsInProgress)
            {
                case 2:
                    try
                    {
                        // Volume that arrives before the first profile opens is not counted
                        // anywhere.
                        if (currentVap == null) return;

                        // Levels are keyed by the exact close price. Each calculation bar adds its
                        // whole volume at its close, so a 1-minute series puts each minute's
                        // volume on one price.
                        if (!currentVap.vapItem.ContainsKey(Close[0]))
                        {
                            currentVap.vapItem.Add(Close[0], new VolPack(Volume[0], Close[0]));
                        }
                        else
                        {
                            currentVap.vapItem[Close[0]].volume += Volume[0];
                        }
                        // A strict comparison, so on a volume tie the level that reached it first
                        // stays the max.
                        if (currentVap.vapItem[Close[0]].volume > currentVap.maxVol)
                        {
                            lastClosePriceOfSecondDataSeries = (double)Close[0];
                            currentVap.maxVol = currentVap.vapItem[Close[0]].volume;
                            currentVap.maxVolPrice = Close[0];
                            // With VapWidth 60 and maxVol 1200 the scale is 0.05 pixels per unit,
                            // and a level of 600 draws 30 pixels long. The scale changes only when
                            // the max changes.
                            currentVap.scale = (double)_vapWidth / currentVap.maxVol;

                            if (CurrentBars[0] > 0)
                            {
                                if (_numberOfMarkers > 0)
                                {
                                    Values[0].Reset(1);
                                    Values[0].Set(currentVap.maxVolPrice);
                                }
                            }
                        }

                        // Inside the series 2 context, CurrentBar and Bars refer to that series.
                        // The running value area is recalculated only on its last two bars, not on
                        // every historical update.
                        if (CurrentBar > Bars.Count - 3)
                            if (_showVA)
                                RecalculateVA(currentVap.vapItem);
                    }
                    catch (Exception ex)
                    {
                        Print("BIP2:" + ex.Message);
                    }
                    break;
            }

        }

        /// <summary>
        /// Marks the value area: the shortest run of adjacent price levels whose volume passes
        /// _vaLevel percent of the total. It assumes levels is not empty. The run from i counts
        /// levels while the running sum stays within range, so a smaller count means more volume
        /// packed into fewer levels. On equal counts the lowest start wins.
        /// </summary>
        private void RecalculateVA(SortedList<double, VolPack> levels)
        {
            double sum = 0;
            double range, sumrange;
            int count;
            int start = 0;
            int fewestLevels = int.MaxValue;

            // Every flag is cleared first, so marks from an earlier pass never remain.
            foreach (VolPack level in levels.Values)
            {
                sum += level.volume;
                level.valueArea = false;
                level.high = false;
                level.low = false;
            }

            // Total 100 with a level of 70 gives a range of 70.
            range = sum / 100 * _vaLevel;

            for (int i = 0; i < levels.Count; i++)
            {
                sumrange = 0;
                count = 0;
                bool exceeded = false;

                // With volumes 10, 50, 30 and 10 and a range of 70: from i 0 the sum passes at 90
                // after count 2, and from i 1 it passes at 80 after count 1. From i 2 the sum
                // never passes before the top, so i 1 becomes the start.
                for (int j = i; j < levels.Count; j++)
                {
                    sumrange += levels.Values[j].volume;

                    if (sumrange <= range)
                        count++;
                    else
                    {
                        exceeded = true;
                        break;
                    }
                }

                // A run that reaches the top price without passing range is not a candidate. If no
                // run passes range, start stays 0 and the area starts at the lowest price.
                if (!exceeded || count >= fewestLevels) continue;

                fewestLevels = count;
                start = i;
            }

            // The marking pass includes the level that pushes the sum past range, so the area
            // holds at least range. In the example, levels 1 and 2 (50 + 30 = 80) are marked, with
            // low on 1 and high on 2.
            sumrange = 0;
            count = 0;
            // low marks the lowest price of the value area, since keys ascend.
            levels.Values[start].low = true;
            int j1;

            for (j1 = start; j1 < levels.Count; j1++)
            {
                sumrange += levels.Values[j1].volume;
                levels.Values[j1].valueArea = true;

                if (sumrange > range) break;
            }

            // high goes on the level where the loop stopped, the value area's top, or on the top
            // level if the loop ran out.
            levels.Values[Math.Min(j1, levels.Count - 1)].high = true;
        }

        /// <summary>
        /// True when the price moved through crossVal between the previous and current close of the
        /// calling series, from either side. Reaching it exactly counts: 99.75 then 100 crosses
        /// 100, but 100 then 100.25 does not.
        /// </summary>
        private bool crossTest(double crossVal)
        {
            if (Close[1] < crossVal && Close[0] >= crossVal || Close[1] > crossVal && Close[0] <= crossVal)
                return true;
            return false;
        }

        /// <summary>
        /// Writes the max-volume prices of earlier profiles to marker plots 1 and up. It needs at
        /// least two plots, marker drawing enabled and at least two profiles. Each value is set
        /// only on the newest bar, as with plot 0. Errors are printed and the remaining plots are
        /// skipped.
        /// </summary>
        private void calcMarkers()
        {
            int plotIndex = 1;
            int vapIndex = 0;
            try
            {
                if (Values.Length > 1)
                    if (_drawMarkers)
                        if (vaps.Count > 1)
                        {
                            // Earlier profiles fill plots 1 and up, newest first. With 3 markers
                            // and 5 profiles, vapIndex 3 goes to plot 1 and vapIndex 2 to plot 2,
                            // then the loop stops at vapIndex 1. That leaves NumberOfMarkers - 1
                            // earlier profiles, never vaps[0] after the first pass.
                            vapIndex = vaps.Count - 2;
                            do
                            {
                                Values[plotIndex].Reset(1);
                                Values[plotIndex].Set(vaps[vapIndex].maxVolPrice);
                                plotIndex++;
                                vapIndex--;
                            } while (vapIndex > vaps.Count - 1 - _numberOfMarkers && vapIndex > 0);
                        }
            }
            catch (Exception ex)
            {
                Print("DrawMarkers:" + ex.Message);
            }
        }

        /// <summary>
        /// Adds the period series whose bar changes split the profiles. "Hour" becomes minutes, so
        /// 4 gives a 240-minute series. Any other value falls back to the same hour handling.
        /// </summary>
        private void setPeriodTypeAndPeriod()
        {
            switch (_periodType)
            {
                case "Minute":
                    Add(PeriodType.Minute, _periodValue);
                    break;
                case "Hour":
                    Add(PeriodType.Minute, _periodValue * 60);
                    break;
                case "Day":
                    Add(PeriodType.Day, _periodValue);
                    break;
                case "Week":
                    Add(PeriodType.Week, _periodValue);
                    break;
                case "Month":
                    Add(PeriodType.Month, _periodValue);
                    break;
                default:
                    Add(PeriodType.Minute, _periodValue * 60);
                    break;
            }
        }

        /// <summary>
        /// Paints on every chart refresh from the stored profiles. base.Plot draws the marker plots
        /// first, so the profiles draw over them. Any exception ends painting for this refresh and
        /// is printed.
        /// </summary>
        public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            try
            {
                base.Plot(graphics, bounds, min, max);
                if (!displayIt) return;
                profileIndex = 0;
                profileCount = 0;

                foreach (vapStore vap in vaps)
                {
                    // With ShowCurrentDay off, the last, still-open profile is skipped: with 4
                    // profiles the loop stops when profileCount reaches 3.
                    if (_curDay == false)
                    {
                        if (profileCount > vaps.Count - 2) break;
                    }
                    levels = vap.vapItem;
                    profileCount++;
                    // A profile with fewer than two price levels is not painted; it still counts in
                    // profileIndex, and the loop goes on with the next profile.
                    if (levels.Keys.Count < 2)
                    {
                        profileIndex++;
                        continue;
                    }
                    // Keys ascend, so Keys[0] is the lowest price, and its y is the larger screen
                    // value.
                    lowPriceY = ChartControl.GetYByValue(BarsArray[0], levels.Keys[0]);
                    highPriceY = ChartControl.GetYByValue(BarsArray[0], levels.Keys[levels.Keys.Count - 1]);
                    zoneStartX = ChartControl.GetXByBarIdx(BarsArray[0], vap.startBar);

                    // An open profile runs to the second-to-last primary bar.
                    if (vap.endBar != 0)
                        zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                    else
                        zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2);

                    if (_drawZoneV) graphics.DrawLine(_zoneLines.Pen, zoneStartX, bounds.Top, zoneStartX, bounds.Bottom);
                    if (_drawZoneH) graphics.DrawLine(_zoneLines.Pen, zoneStartX, lowPriceY, zoneEndX, lowPriceY);
                    if (_drawZoneH) graphics.DrawLine(_zoneLines.Pen, zoneStartX, highPriceY, zoneEndX, highPriceY);

                    zoneHeight = lowPriceY - highPriceY;

                    GraphicsPath path = new GraphicsPath();
                    GraphicsPath vaPath = new GraphicsPath();
                    bool inValueArea = false;
                    int xEnd;
                    prevX = 0;
                    prevY = 0;
                    firstX = 0;
                    firstY = 0;
                    // The alpha factors are reset per profile, because each profile's own max
                    // volume gets the full alpha.
                    scalingFactor = _vapColorAlpha / vap.maxVol;
                    scalingFactorAV = _valueAreaColorAlpha / vap.maxVol;

                    // sideX is the anchor edge. Rows grow right from the profile start on "Left"
                    // and left from its end on "Right".
                    if (_drawSide == "Left")
                        sideX = zoneStartX;
                    else if (_drawSide == "Right")
                        sideX = zoneEndX;

                    foreach (KeyValuePair<double, VolPack> kvp in levels)
                    {
                        // rowNextY is one tick higher, and the gap between the two gives the row's
                        // pixel height.
                        rowY = ChartControl.GetYByValue(BarsArray[0], kvp.Key);
                        rowNextY = ChartControl.GetYByValue(BarsArray[0], kvp.Key + TickSize);

                        sbProfile.Color = Color.FromArgb(_vapColorAlpha, _vapColor);
                        pBorder.Color = _vapOutline.Pen.Color;
                        pBorder.DashStyle = _vapOutline.Pen.DashStyle;
                        pBorder.Width = _vapOutline.Pen.Width;

                        pMaxVapH.Color = _maxVap.Pen.Color;
                        pMaxVapH.Width = _maxVap.Pen.Width;

                        // profileX is the tip of this row, its volume times scale away from the
                        // anchor edge.
                        if (_drawSide == "Left")
                            profileX = sideX + Convert.ToInt32(kvp.Value.volume * vap.scale);
                        else if (_drawSide == "Right")
                            profileX = sideX - Convert.ToInt32(kvp.Value.volume * vap.scale);

                        priceY = rowY;

                        // 0,0 marks "not yet set", so the first row, which is the lowest price, is
                        // recorded as the outline's start.
                        if (firstX == 0 && firstY == 0)
                        {
                            firstX = profileX;
                            firstY = priceY;
                        }

                        if (_drawStyle == "Bar")
                        {
                            // The pen is as wide as one tick band plus a pixel, so adjacent rows
                            // touch with no gaps.
                            pBorder.Width = Math.Abs(rowY - rowNextY) + 1;

                            if (_heatColor)
                            {
                                // The alpha grows with volume: the max level gets the full alpha,
                                // and value-area rows use their own color and alpha.
                                pBorder.Color = Color.FromArgb(Convert.ToInt32(kvp.Value.volume * scalingFactor), _vapColor);
                                if (kvp.Value.valueArea) pBorder.Color = Color.FromArgb(Convert.ToInt32(kvp.Value.volume * scalingFactorAV), _valueAreaColor);
                            }
                            else
                            {
                                pBorder.Color = sbProfile.Color;
                                if (kvp.Value.valueArea) pBorder.Color = _valueAreaColor;
                            }

                            pBorder.DashStyle = DashStyle.Solid;

                            barEndX = profileX;
                            // Heat fill stretches every row across the whole zone, so only color
                            // shows volume. On "Right" the row runs from the zone end to the zone
                            // start.
                            if (_heatColorFill)
                            {
                                if (vap.endBar != 0)
                                    xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                else
                                    xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                if (_drawSide == "Right")
                                    barEndX = zoneStartX;
                                else
                                    barEndX = xEnd;
                            }

                            graphics.DrawLine(pBorder, sideX, rowY, barEndX, rowY);

                            // The max-volume row is redrawn in the MaxVap pen, either over its own
                            // bar or across the whole zone when extending or heat-filling.
                            if (kvp.Value.volume == vap.maxVol)
                            {
                                pMaxVapH.Width = _maxVap.Pen.Width;

                                if (!_extendMaxVapToEndZone && !_heatColorFill)
                                {
                                    pMaxVapH.Width = pBorder.Width;
                                    pMaxVapH.DashStyle = _maxVap.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, sideX, rowY, profileX, rowY);
                                }
                                else
                                {
                                    if (vap.endBar != 0)
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                    else
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                    pMaxVapH.DashStyle = _maxVap.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, xEnd, priceY, zoneStartX, priceY);
                                }
                            }
                        }
                        else if (_drawStyle == "Line")
                        {
                            // In Line style, only the max-volume row is drawn as a line. The other
                            // rows add only outline points.
                            if (kvp.Value.volume == vap.maxVol)
                            {
                                if (_extendMaxVapToEndZone)
                                {
                                    if (_drawSide == "Right")
                                        xEnd = zoneStartX;
                                    else if (vap.endBar != 0)
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                    else
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                    pMaxVapH.DashStyle = _maxVap.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, sideX, priceY, xEnd, priceY);
                                }
                                else
                                {
                                    pMaxVapH.DashStyle = _maxVap.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, sideX, priceY, profileX, priceY);
                                }
                            }

                            // prevX and prevY hold the previous row's tip. Consecutive tips are
                            // joined into the outline, and the stretch from the low flag to the
                            // high flag also goes into the value-area path.
                            if (kvp.Value.low) inValueArea = true;
                            // The first row has no previous tip, so it only stores its point for
                            // the next row.
                            if (prevX != 0 && prevY != 0)
                            {
                                path.AddLine(prevX, prevY, profileX, priceY);
                                if (inValueArea) vaPath.AddLine(prevX, prevY, profileX, priceY);
                                if (kvp.Value.high) inValueArea = false;
                            }
                        }
                        // profileCount counts from 1, so VA lines appear only on the last NumberOfVA
                        // profiles: with 10 profiles and 3 allowed, profileCount is 8, 9 or 10.
                        if (_drawVaL && profileCount > vaps.Count - _numberOfVA)
                        {
                            // Extended lines run from the anchor edge to the chart's right edge.
                            // Otherwise they span the zone.
                            if (_drawH && kvp.Value.high)
                            {
                                if (_hExt)
                                    graphics.DrawLine(_vaHigh.Pen, sideX, rowY, bounds.Right - 1, rowY);
                                else
                                    graphics.DrawLine(_vaHigh.Pen, zoneEndX, rowY, zoneStartX, rowY);
                            }

                            if (_drawL && kvp.Value.low)
                            {
                                if (_lExt)
                                    graphics.DrawLine(_vaLow.Pen, sideX, rowY, bounds.Right - 1, rowY);
                                else
                                    graphics.DrawLine(_vaLow.Pen, zoneEndX, rowY, zoneStartX, rowY);
                            }
                        }
                        // The POC line is drawn only on the row whose volume equals the profile's
                        // max, and with ties on each such row.
                        if (kvp.Value.volume == vap.maxVol)
                        {
                            if (_conLine || _drawVapNaked)
                            {
                                // profileIndex counts from 0, so POC lines appear only on the last
                                // NumberOfMarkers profiles. The newest one keeps the max-VAP dash
                                // style.
                                if (profileIndex > vaps.Count - _numberOfMarkers - 1)
                                {
                                    if (profileIndex == vaps.Count - 1)
                                    {
                                        pMaxVapH.DashStyle = _maxVap.Pen.DashStyle;
                                    }
                                    else
                                    {
                                        pMaxVapH.DashStyle = _vpoc.Pen.DashStyle;
                                    }
                                    pMaxVapH.Width = _vpoc.Pen.Width;
                                    pMaxVapH.Color = _vapColor;
                                    // vaps.Count - 1 - profileIndex maps the newest profile to plot 0
                                    // and the one before it to plot 1, matching calcMarkers.
                                    if (_markerLineColor) pMaxVapH.Color = Plots[vaps.Count - 1 - profileIndex].Pen.Color;
                                    // From here zoneEndX is the POC line's right end: one bar past
                                    // the last painted bar, or the chart's right edge when
                                    // extending. It keeps this value for the profile's remaining
                                    // rows.
                                    zoneEndX = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted + 1);
                                    if (_extendVpocLines) zoneEndX = bounds.Right - 1;
                                    if (_drawVapNaked)
                                    {
                                        bool lowcl = true;
                                        bool highcl = true;
                                        // Scans primary bars after the profile's end. The POC
                                        // counts as touched once some bar's low reaches down to it
                                        // and some bar's high reaches up to it. With a POC of 100
                                        // and later bars only between 99 and 99.5, no high reaches
                                        // 100, so it stays naked.
                                        for (int i = vap.endBar + 1; i < BarsArray[0].Count - 1; i++)
                                        {
                                            if (BarsArray[0].Get(i).Low <= kvp.Key) lowcl = false;
                                            if (BarsArray[0].Get(i).High >= kvp.Key) highcl = false;
                                        }

                                        if (lowcl == false && highcl == false)
                                        {
                                            if (_conLine) graphics.DrawLine(pMaxVapH, zoneEndX, rowY, zoneStartX, rowY);
                                        }
                                        else
                                        {
                                            // The marker plot takes the naked color too, so the
                                            // price marker matches the line. The change lasts
                                            // until another branch sets the pen.
                                            Plots[vaps.Count - 1 - profileIndex].Pen.Color = _nvpoc.Pen.Color;
                                            pMaxVapH.Color = _nvpoc.Pen.Color;
                                            pMaxVapH.Width = _nvpoc.Pen.Width;
                                            pMaxVapH.DashStyle = _nvpoc.Pen.DashStyle;
                                            graphics.DrawLine(pMaxVapH, zoneEndX, rowY, zoneStartX, rowY);
                                        }
                                    }
                                    else
                                    {
                                        // With naked drawing off, every POC in range is drawn with
                                        // the historical pen color, and its marker plot uses that
                                        // color.
                                        Plots[vaps.Count - 1 - profileIndex].Pen.Color = _vpoc.Pen.Color;
                                        graphics.DrawLine(pMaxVapH, zoneEndX, rowY, zoneStartX, rowY);
                                    }
                                }
                            }
                        }
                        prevX = profileX;
                        prevY = priceY;
                    }
                    // Closes the outline into a polygon: from the last tip (highest price) to the
                    // anchor edge, down to the first row's y, and back to the first tip.
                    if (_drawStyle == "Line")
                    {
                        path.AddLine(prevX, prevY, sideX, prevY);
                        path.AddLine(sideX, prevY, sideX, firstY);
                        path.AddLine(sideX, firstY, firstX, firstY);

                        graphics.FillPath(sbProfile, path);
                        pBorder.Color = _vapOutline.Pen.Color;
                        graphics.DrawPath(pBorder, path);

                        pBorder.Color = _valueAreaColor;

                        // The value-area path holds points only when the Line style crossed a low
                        // flag. It is closed against the anchor edge the same way.
                        if (vaPath.PointCount > 0)
                        {
                            vaStartX = (int)vaPath.PathPoints[0].X;
                            vaStartY = (int)vaPath.PathPoints[0].Y;
                            vaEndX = (int)vaPath.PathPoints[vaPath.PathPoints.Length - 1].X;
                            vaEndY = (int)vaPath.PathPoints[vaPath.PathPoints.Length - 1].Y;

                            vaPath.AddLine(vaEndX, vaEndY, sideX, vaEndY);
                            vaPath.AddLine(sideX, vaEndY, sideX, vaStartY);
                            vaPath.AddLine(sideX, vaStartY, vaStartX, vaStartY);
                            sbHeat.Color = _valueAreaColor;
                            graphics.FillPath(sbHeat, vaPath);
                        }
                    }
                    // The paths are disposed per profile, so GDI+ handles are not held across
                    // profiles.
                    path.Dispose();
                    vaPath.Dispose();
                    profileIndex++;
                }
            }
            catch (Exception ex)
            {
                Print("Error VAP Plot:" + ex.Message);
            }
        }

        /// <summary>
        /// Puts the chart colors back if the bars button ever hid the bars, then runs the base
        /// cleanup.
        /// </summary>
        public override void Dispose()
        {
            if (saveFlag)
            {
                ChartControl.ChartStyle.Pen.Color = saveForegroundColor;
                ChartControl.ChartStyle.Pen2.Color = saveBackgroundColor;
                ChartControl.UpColor = saveUpColor;
                ChartControl.DownColor = saveDownColor;
            }
            base.Dispose();
        }

        /// <summary>
        /// Gives the chart label, such as Name(instrument,1 Day).
        /// </summary>
        public override string ToString()
        {
            return Name + "(" + Instrument.FullName + "," + _periodValue + " " + _periodType + ")";
        }

        /// <summary>
        /// Read only in Initialize, so a change takes effect only when the series are added again.
        /// </summary>
        [TypeConverter(typeof(calcConverter))]
        [GridCategory("Parameters"), Gui.Design.DisplayName("\t\tCalculation")]
        public string CalculationBarType
        {
            get { return _calculation; }
            set { _calculation = value; }
        }

        #region Properties
        [GridCategory("Colors"), Gui.Design.DisplayName("\t\tVapColor")]
        [Description("")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color VapColor
        {
            get { return _vapColor; }
            set { _vapColor = value; }
        }

        [GridCategory("Colors"), Gui.Design.DisplayName("\tVapColorAlpha")]
        [Description("")]
        public int VapColorAlpha
        {
            get { return _vapColorAlpha; }
            set { _vapColorAlpha = value; }
        }

        [GridCategory("Colors"), Gui.Design.DisplayName("\t\tValueAreaColor")]
        [Description("")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color ValueAreaColor
        {
            get { return _valueAreaColor; }
            set { _valueAreaColor = value; }
        }

        [GridCategory("Colors"), Gui.Design.DisplayName("\tValueAreaColorAlpha")]
        [Description("")]
        public int ValueAreaColorAlpha
        {
            get { return _valueAreaColorAlpha; }
            set { _valueAreaColorAlpha = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowValueArea
        {
            get { return _showVA; }
            set { _showVA = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public int ValueAreaLevel
        {
            // A percentage: 70 means the value area holds 70 percent of the profile's volume.
            get { return _vaLevel; }
            set { _vaLevel = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowVaLines
        {
            get { return _drawVaL; }
            set { _drawVaL = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowVaHighLine
        {
            get { return _drawH; }
            // Turning on either the VA high or VA low line also turns on the master VA lines flag,
            // since Plot checks that flag first.
            set
            {
                _drawH = value;
                if (value)
                    _drawVaL = true;
            }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowVaLowLine
        {
            get { return _drawL; }
            set
            {
                _drawL = value;
                if (value)
                    _drawVaL = true;
            }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendVaHighLine
        {
            get { return _hExt; }
            set { _hExt = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendVaLowLine
        {
            get { return _lExt; }
            set { _lExt = value; }
        }

        [TypeConverter(typeof(periodConverter))]
        [GridCategory("Parameters"), Gui.Design.DisplayName("\t\tPeriodType")]
        public string PeriodTypeVar
        {
            get { return _periodType; }
            set { _periodType = value; }
        }

        [GridCategory("Parameters"), Gui.Design.DisplayName("\tPeriodValue")]
        public int PeriodValue
        {
            get { return _periodValue; }
            set { _periodValue = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public int VapWidth
        {
            // Pixel length of the max-volume row.
            get { return _vapWidth; }
            set { _vapWidth = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendVPOCLines
        {
            get { return _extendVpocLines; }
            set { _extendVpocLines = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendMaxVapToEndZone
        {
            get { return _extendMaxVapToEndZone; }
            set { _extendMaxVapToEndZone = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowZoneVerticalLine
        {
            get { return _drawZoneV; }
            set { _drawZoneV = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowZoneHorizontalLine
        {
            get { return _drawZoneH; }
            set { _drawZoneH = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ShowCurrentDay
        {
            // Off skips the last, still-open profile in Plot.
            get { return _curDay; }
            set { _curDay = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool HeatColor
        {
            get { return _heatColor; }
            set { _heatColor = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool HeatColorFill
        {
            get { return _heatColorFill; }
            // Heat fill works only with bars, so turning it on forces the Bar style.
            set
            {
                if (value) _drawStyle = "Bar";
                _heatColorFill = value;
            }
        }

        [GridCategory("Parameters")]
        [TypeConverter(typeof(drawConverter))]
        public string DrawStyle
        {
            get { return _drawStyle; }
            // Line style turns heat fill off, keeping the two settings consistent. "Nothing"
            // paints no rows, and POC and value-area lines still draw.
            set
            {
                if (value == "Line")
                    _heatColorFill = false;
                _drawStyle = value;
            }
        }

        [GridCategory("Parameters")]
        [TypeConverter(typeof(sideConverter))]
        public string DrawSide
        {
            get { return _drawSide; }
            // Side whose zone edge anchors the rows; Plot handles "Left" and "Right".
            set { _drawSide = value; }
        }

        [GridCategory("Markers"), Gui.Design.DisplayName("\tHighlightVPOC")]
        public bool DrawMarkers
        {
            get { return _drawMarkers; }
            set { _drawMarkers = value; }
        }

        [GridCategory("Markers"), Gui.Design.DisplayName("HighlightNakedVPOC")]
        public bool DrawNaked
        {
            get { return _drawVapNaked; }
            set { _drawVapNaked = value; }
        }

        [GridCategory("Markers"), Gui.Design.DisplayName("HistoricalVAvalues")]
        [Description("")]
        public int NumberOfVA
        {
            get { return _numberOfVA; }
            // Count of newest profiles that receive value-area lines.
            set { _numberOfVA = value; }
        }

        /// <summary>
        /// Sets how many marker plots Initialize adds and how many alert slots OnStartUp makes.
        /// </summary>
        [GridCategory("Markers"), Gui.Design.DisplayName("HistoricalVPOCvalues")]
        [Description("Number of visible historical VPOC values on the axis")]
        public int NumberOfMarkers
        {
            get { return _numberOfMarkers; }
            set { _numberOfMarkers = value; }
        }

        [GridCategory("Markers"), Gui.Design.DisplayName("HistoricalVPOClinesVisible")]
        [Description("Draw lines to the historical VPOC values")]
        public bool ConnectWithLines
        {
            get { return _conLine; }
            set { _conLine = value; }
        }

        [GridCategory("Markers")]
        public bool AlertOnMarkersPrice
        {
            get { return _alertPricesMarkers; }
            set { _alertPricesMarkers = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot VAPOutline
        {
            get { return _vapOutline; }
            set { _vapOutline = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot ZoneLines
        {
            get { return _zoneLines; }
            set { _zoneLines = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot MaxVap
        {
            get { return _maxVap; }
            set { _maxVap = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot HistoricalVPOC
        {
            get { return _vpoc; }
            set { _vpoc = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot NakedVPOC
        {
            get { return _nvpoc; }
            set { _nvpoc = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot VAHigh
        {
            get { return _vaHigh; }
            set { _vaHigh = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot VALow
        {
            get { return _vaLow; }
            set { _vaLow = value; }
        }

        [Description(""), GridCategory("Alerts")]
        public bool AlertOnVAPcross
        {
            get { return _alertVAPcross; }
            set { _alertVAPcross = value; }
        }

        [Description(""), GridCategory("Alerts"), TypeConverter(typeof(WaveConverter))]
        public string AlertSound
        {
            // File name only. The sounds folder of the install directory is prepended when the
            // alert plays.
            get { return _alertSound; }
            set { _alertSound = value; }
        }
        #endregion

        /// <summary>
        /// One profile: its price-level table, start and end primary bars, max volume and its
        /// price, and the pixels-per-volume scale. An endBar of 0 means still open.
        /// </summary>
        public class vapStore
        {
            public SortedList<double, VolPack> vapItem = null;
            public double scale;
            public int startBar;
            public int endBar;
            public double maxVol;
            public double maxVolPrice;

            public vapStore(int _startBar)
            {
                vapItem = new SortedList<double, VolPack>();
                scale = 0;

                startBar = _startBar;
                maxVol = 0;
                maxVolPrice = 0;
                endBar = 0;
            }
        }

        /// <summary>
        /// Volume at one price, plus the value-area, high and low flags that RecalculateVA sets.
        /// </summary>
        public class VolPack
        {
            public double volume;
            public double price;
            public bool valueArea;
            public bool high;
            public bool low;

            public VolPack(double vol, double _price)
            {
                volume = vol;
                price = _price;
            }
        }

        /// <summary>
        /// Paints a swatch of the plot pen's color in the property grid.
        /// </summary>
        private class PlotColorEditor : UITypeEditor
        {
            public override bool GetPaintValueSupported(ITypeDescriptorContext context) { return true; }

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

        /// <summary>
        /// Restricts DrawStyle to the listed values.
        /// </summary>
        public class drawConverter : TypeConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                string[] data = new string[]
                {
                    "Bar",
                    "Line",
                    "Nothing"
                };
                return new TypeConverter.StandardValuesCollection(data);
            }
        }

        /// <summary>
        /// Restricts DrawSide to the sides that Plot handles.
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

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                string[] data = new string[]
                {
                    "Left",
                    "Right"
                };
                return new TypeConverter.StandardValuesCollection(data);
            }
        }

        /// <summary>
        /// Lists the .wav files in the sounds folder. The list is read once and cached in a static
        /// field, so files added later appear only after a restart.
        /// </summary>
        public class WaveConverter : TypeConverter
        {
            private static string[] values;

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                if (values == null)
                {
                    string[] fileArray = Directory.GetFiles(NinjaTrader.Cbi.Core.InstallDir + @"\sounds\\", "*.wav");

                    StringCollection sc = new StringCollection();
                    for (int i = 0; i < fileArray.Length; i++)
                        sc.Add(Path.GetFileName(fileArray[i]));

                    values = new string[sc.Count];
                    sc.CopyTo(values, 0);
                }
                return new TypeConverter.StandardValuesCollection(values);
            }
        }

        // The XmlColor class makes the Color type serializable by XmlSerializer.
        public class XmlColor
        {
            public XmlColor() {}
            public XmlColor(Color c) { color = c; }
            Color color = Color.Black;
            public Color ToColor() { return color; }
            public void FromColor(Color c) { color = c; }
            public static implicit operator Color(XmlColor x) { return x.ToColor(); }
            public static implicit operator XmlColor(Color c) { return new XmlColor(c); }
            // Serialize "Web" color property
            [XmlAttribute]
            public string Web
            {
                get { return ColorTranslator.ToHtml(color); }
                // If Alpha was already read, the parsed color keeps it. A string that fails to
                // parse becomes black.
                set
                {
                    try
                    {
                        if (Alpha == 255)
                            color = ColorTranslator.FromHtml(value);
                        else
                            color = Color.FromArgb(Alpha, ColorTranslator.FromHtml(value));
                    }
                    catch (Exception) { color = Color.Black; }
                }
            }
            // Serialize "Alpha" color property
            [XmlAttribute]
            public byte Alpha
            {
                get { return color.A; }
                // Rebuilds the color only when the alpha actually changes.
                set { if (value != color.A) color = Color.FromArgb(value, color); }
            }
            /// <summary>
            /// XmlSerializer reads this ShouldSerialize method, so opaque colors omit the Alpha
            /// attribute.
            /// </summary>
            public bool ShouldSerializeAlpha() { return Alpha < 255; }
        }

        /// <summary>
        /// These values match the case labels in setPeriodTypeAndPeriod.
        /// </summary>
        public class periodConverter : TypeConverter
        {

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                string[] data = new string[]
                {
                    "Minute",
                    "Hour",
                    "Day",
                    "Week",
                    "Month"
                };
                return new TypeConverter.StandardValuesCollection(data);
            }
        }

        /// <summary>
        /// These values match the cases of the calculation switch in Initialize.
        /// </summary>
        public class calcConverter : TypeConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                string[] data = new string[]
                {
                    "Ticks",
                    "Minutes",
                    "Hours",
                    "Days"
                };
                return new TypeConverter.StandardValuesCollection(data);
            }
        }
    }
}
