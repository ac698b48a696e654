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
        private List<vapStore> vaps = new List<vapStore>();
        private vapStore currentVap;
        private int oldBar = 0;
        private bool isHistorical = false;
        private int oldBar0 = 0;
        private int[] alerted;
        private double lastClosePriceOfSecondDataSeries = 0;
        private Color saveForegroudColor;
        private Color saveDownColor;
        private Color saveUpColor;
        private Color saveBackgroundColor;
        private bool saveFlag = false;
        private bool displayIt = true;
        private Pen pBorder = new Pen(Color.Blue), pMaxVapH = new Pen(Color.Blue);
        private SolidBrush sbProfile = new SolidBrush(Color.Blue), sbHeat = new SolidBrush(Color.Red);
        private int xI, y2, y3, yx3, x0, wx, yx1, yx2, zYh, zYl;
        private SortedList<double, VolPack> sla = null;
        private int redRed, redBlue, accX;
        private double scalingFactor, scalingFactorAV;
        private int ln3;
        private int ep, sp, ma, acum, excumTop, excumBottom;
        private int paintIT;

        private string _calculation = "Minutes";
        private string _periodType = "Day";
        private int _periodValue = 1;
        private int _vapWidth = 60;
        private bool _showVA = true;
        private int _vaLevel = 70;
        private bool _drawVaL = true;
        private bool _drawH = true;
        private bool _drawL = true;
        private bool _hExt = true;
        private bool _lExt = true;
        private bool _drawPOCline = true;
        private bool _heatLine = false;
        private bool _drawZoneV = true;
        private bool _drawZoneH = true;
        private bool _curDay = true;
        private bool _heatColor = true;
        private bool _heatClrFl = false;
        private string _drawStyleBar = "Bar";
        private string _drawSide = "Left";
        private bool _drawMarkers = true;
        private bool _drawVapNaked = true;
        private int _numberOfVA = 3;
        private int _numberOfMarkers = 1;
        private bool _conLine = true;
        private bool _markerLineColor = true;
        private Color _dColor = Color.DodgerBlue;
        private Color _valueAreaColor = Color.OrangeRed;
        private int alpha = 100;
        private int alpha2 = 100;
        private bool _alertPricesMarkers = true;

        [XmlIgnore]
        private Plot _vvol = new Plot(new Pen(Color.LimeGreen, 1), "vapOutline");
        [XmlIgnore]
        private Plot _vlin = new Plot(new Pen(Color.LightSkyBlue, 1), "zoneLine");
        [XmlIgnore]
        private Plot _vmax = new Plot(new Pen(Color.Blue, 2), "maxvap");
        [XmlIgnore]
        private Plot _vpoc = new Plot(new Pen(Color.Brown, 2), "historicalVPOC");
        [XmlIgnore]
        private Plot _nvpoc = new Plot(new Pen(Color.DarkOrange, 2), "nakedVPOC");
        [XmlIgnore]
        private Plot _h = new Plot(new Pen(Color.DarkOrange, 2), "VAHigh");
        [XmlIgnore]
        private Plot _l = new Plot(new Pen(Color.DarkOrange, 2), "VALow");
        private bool _alertVAPcross = false;
        private string _alertSound = "Alert4.wav";

        protected override void Initialize()
        {
            int i;

            // Plot 0 carries the running profile's busiest price, and plots 1 and up carry earlier
            // profiles. Plot never indexes past NumberOfMarkers - 1.
            if (_numberOfMarkers > 0)
            {
                for (i = 0; i < _numberOfMarkers; i++)
                {
                    Add(new Plot(_dColor, PlotStyle.Line, "MaxVAP" + i.ToString("00")));
                }
            }

            // The profiles are drawn on the price panel itself.
            Overlay = true;
            setPeriodTypeAndPeriod();

            // This series is added after the period series, so its updates arrive as
            // BarsInProgress 2, and the period series' updates arrive as 1. Adding them in another
            // order would swap both indexes used in OnBarUpdate.
            switch (_calculation)
            {
                case "Ticks":
                    Add(PeriodType.Tick, 1);
                    break;
                case "Minutes":
                    Add(PeriodType.Minute, 1);
                    break;
                case "Hours":
                    Add(PeriodType.Minute, 60);
                    break;
                case "Days":
                    Add(PeriodType.Day, 1);
                    break;
            }

            PlotsConfigurable = false;
            // Updating on every tick lets the open profile and its markers grow live.
            CalculateOnBarClose = false;
            _vpoc.Pen.DashStyle = DashStyle.Dash;
            _nvpoc.Pen.DashStyle = DashStyle.Dash;
        }

        /// <summary>
        /// Mixes color into backColor linearly: amount 1 gives color, 0 gives backColor. With R 200
        /// over R 40 at 0.25, the result is 50 + 30 = 80. The result is always opaque.
        /// </summary>
        public Color Blend(Color color, Color backColor, double amount)
        {
            byte r = (byte)(color.R * amount + backColor.R * (1 - amount));
            byte g = (byte)(color.G * amount + backColor.G * (1 - amount));
            byte b = (byte)(color.B * amount + backColor.B * (1 - amount));
            return Color.FromArgb(r, g, b);
        }

        protected override void OnStartUp()
        {
            // One alert slot per marker, and at least one: slot 0 is the running profile's level,
            // which the VAP cross alert uses too.
            alerted = new int[Math.Max(1, _numberOfMarkers)];
            ChartControl.HorizontalGridLines = false;
            ChartControl.VerticalGridLines = false;
            pMaxVapH = (Pen)_vmax.Pen.Clone();

            // Plot 0 keeps VapColor (set at the end), and the plots for earlier profiles take the
            // historical VPOC pen.
            for (int i = 1; i < _numberOfMarkers; i++)
            {
                Plots[i].Pen.Color = _vpoc.Pen.Color;
                Plots[i].Pen.Width = _vpoc.Pen.Width;
                Plots[i].Pen.DashStyle = _vpoc.Pen.DashStyle;
            }

            ToolStrip ts = ChartControl.Controls["tsrTool"] as ToolStrip;
            ToolStripSeparator s3 = new ToolStripSeparator();
            // Every toolbar item added here has a name starting with "ncat3", and OnTermination
            // removes exactly those.
            s3.Name = "ncat3Sep";
            ToolStripSplitButton s32 = new ToolStripSplitButton("VAP off");
            s32.Name = "ncat3Button";
            s32.ButtonClick += new EventHandler(P3_Click);
            // add drop down items to the button
            ToolStripMenuItem st2 = new ToolStripMenuItem("Current Day");
            st2.Checked = _curDay;
            st2.Click += new EventHandler(DrawDay_Click);
            s32.DropDownItems.Add(st2);
            // add drop down items to the button
            ToolStripMenuItem st3 = new ToolStripMenuItem("Regular VPOC");
            st3.Checked = _conLine;
            st3.Click += new EventHandler(DrawHistorial_Click);
            s32.DropDownItems.Add(st3);
            // add drop down items to the button
            ToolStripMenuItem st4 = new ToolStripMenuItem("Naked VPOC");
            st4.Checked = _drawVapNaked;
            st4.Click += new EventHandler(DrawNakedVapOutput_Click);
            s32.DropDownItems.Add(st4);
            // add drop down items to the button
            ToolStripMenuItem st5 = new ToolStripMenuItem("VA Lines");
            st5.Checked = _drawVaL;
            st5.Click += new EventHandler(DrawVALines_Click);
            s32.DropDownItems.Add(st5);
            ToolStripSeparator s33 = new ToolStripSeparator();
            s33.Name = "ncat3Sep2";
            ToolStripButton s64 = new ToolStripButton("Bars off");
            s64.Name = "ncat3Button2";
            s64.Click += new EventHandler(P4_Click);
            ts.Items.Add(s3);
            ts.Items.Add(s32);
            ts.Items.Add(s33);
            ts.Items.Add(s64);

            if (_numberOfMarkers > 0)
                Plots[0].Pen.Color = _dColor;
        }

        /// <summary>
        /// Each menu toggle flips its flag and check mark together and repaints, since the flags
        /// are read only in Plot.
        /// </summary>
        private void DrawVALines_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem s33 = sender as ToolStripMenuItem;
            if (_drawVaL)
            {
                s33.Checked = false;
                _drawVaL = false;
            }
            else
            {
                s33.Checked = true;
                _drawVaL = true;
            }
            ChartControl.Refresh();
        }

        private void DrawNakedVapOutput_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem s33 = sender as ToolStripMenuItem;
            if (_drawVapNaked)
            {
                s33.Checked = false;
                _drawVapNaked = false;
            }
            else
            {
                s33.Checked = true;
                _drawVapNaked = true;
            }
            ChartControl.Refresh();
        }

        private void DrawHistorial_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem s33 = sender as ToolStripMenuItem;
            if (_conLine)
            {
                s33.Checked = false;
                _conLine = false;
            }
            else
            {
                s33.Checked = true;
                _conLine = true;
            }
            ChartControl.Refresh();
        }

        private void DrawDay_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem s33 = sender as ToolStripMenuItem;
            if (_curDay)
            {
                s33.Checked = false;
                _curDay = false;
            }
            else
            {
                s33.Checked = true;
                _curDay = true;
            }
            ChartControl.Refresh();
        }

        private void P4_Click(object sender, EventArgs e)
        {
            ToolStripButton s33 = sender as ToolStripButton;
            // The label text holds the state. The " off" suffix means clicking hides the bars, and
            // the button then reads " on".
            if (s33.Text.EndsWith("off"))
            {
                s33.Text = s33.Text.Replace(" off", " on");
                // The chart's own colors are saved before being cleared, so the " on" branch and
                // Dispose can put them back.
                saveForegroudColor = ChartControl.ChartStyle.Pen.Color;
                saveBackgroundColor = ChartControl.ChartStyle.Pen2.Color;
                saveUpColor = ChartControl.UpColor;
                saveDownColor = ChartControl.DownColor;
                ChartControl.ChartStyle.Pen.Color = Color.Transparent;
                ChartControl.ChartStyle.Pen2.Color = Color.Transparent;
                ChartControl.UpColor = Color.Empty;
                ChartControl.DownColor = Color.Transparent;
                // saveFlag stays set once bars have been hidden, so Dispose always restores the
                // saved colors after that.
                saveFlag = true;
                ChartControl.Refresh();
            }
            else if (s33.Text.EndsWith("on"))
            {
                s33.Text = s33.Text.Replace(" on", " off");
                ChartControl.ChartStyle.Pen.Color = saveForegroudColor;
                ChartControl.ChartStyle.Pen2.Color = saveBackgroundColor;
                ChartControl.UpColor = saveUpColor;
                ChartControl.DownColor = saveDownColor;
                ChartControl.Refresh();
            }
        }

        private void P3_Click(object sender, EventArgs e)
        {
            ToolStripSplitButton s33 = sender as ToolStripSplitButton;
            // Here too the label holds the state. Clicking " off" stops all profile painting until
            // the next click.
            if (s33.Text.EndsWith("off"))
            {
                s33.Text = s33.Text.Replace(" off", " on");
                displayIt = false;
                ChartControl.Refresh();
            }
            else if (s33.Text.EndsWith("on"))
            {
                s33.Text = s33.Text.Replace(" on", " off");
                displayIt = true;
                ChartControl.Refresh();
            }
        }

        /// <summary>
        /// Collect first, then remove, since the Items collection can't change while it is being
        /// enumerated.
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

        protected override void OnBarUpdate()
        {
            // Nothing runs until the period series has a bar. BarsInProgress 1 updates do no other
            // work.
            if (CurrentBars[1] < 0) return;

            if (BarsInProgress == 0)
            {
                try
                {
                    if (currentVap != null)
                    {
                        if (CurrentBars[0] > 0)
                        {
                            if (currentVap.maxVolPrice != 0 && _numberOfMarkers > 0)
                            {
                                // Plot 0 always shows the running profile's busiest price.
                                // maxVolPrice is 0 until the profile has seen volume.
                                Values[0].Reset(1);
                                Values[0].Set(currentVap.maxVolPrice);
                            }
                        }
                        // alerted[k] holds the bar that last sounded for level k, so each level
                        // sounds at most once per primary bar.
                        if (alerted[0] != CurrentBar)
                        {
                            if (_alertVAPcross && alerted[0] != CurrentBar)
                            {
                                if (crossTest(lastClosePriceOfSecondDataSeries))
                                {
                                    alerted[0] = CurrentBar;
                                    // The sound file is looked up in the platform's sounds folder
                                    // by the file name chosen in AlertSound.
                                    PlaySound(NinjaTrader.Cbi.Core.InstallDir + @"sounds\" + _alertSound);
                                }
                            }
                        }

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
                    isHistorical = false;
                    if (Historical)
                        isHistorical = true;
                    else if (CurrentBars[1] > 0 && Time[0] >= Times[1][1])
                        isHistorical = true;

                    // A change in the period series' bar index closes the running profile at the
                    // current primary bar and opens the next one there. The change is detected on
                    // primary updates, so profile boundaries always fall on primary bars. oldBar
                    // starts at 0, so no profile is opened while the period series is still on its
                    // first bar.
                    if (oldBar != CurrentBars[1] && isHistorical)
                    {
                        oldBar = CurrentBars[1];
                        if (currentVap != null)
                        {
                            currentVap.endBar = CurrentBars[0];
                            if (_showVA)
                                RecalculateVA(currentVap.vapItem);
                        }
                        currentVap = new vapStore(CurrentBars[0]);
                        vaps.Add(currentVap);
                    }

                    if (oldBar0 != CurrentBar && _numberOfMarkers > 0)
                    {
                        oldBar0 = CurrentBar;
                        calcMarkers();
                    }
                }
                catch (Exception ex)
                {
                    Print("BIP0:" + ex.ToString());
                }
            }

            switch (BarsInProgress)
            {
                // Each update of the fine series adds its volume to the running profile at its
                // close price. The SortedList keeps price levels ascending, and RecalculateVA and
                // Plot rely on that order.
                case 2:
                    try
                    {
                        if (currentVap == null) return;

                        if (!currentVap.vapItem.ContainsKey(Close[0]))
                        {
                            currentVap.vapItem.Add(Close[0], new VolPack(Volume[0], Close[0]));
                        }
                        else
                        {
                            currentVap.vapItem[Close[0]].volume += Volume[0];
                        }
                        if (currentVap.vapItem[Close[0]].volume > currentVap.maxVol)
                        {
                            // This records the price at which the running profile's busiest level
                            // last changed, and the cross alert tests against it.
                            lastClosePriceOfSecondDataSeries = (double)Close[0];
                            currentVap.maxVol = currentVap.vapItem[Close[0]].volume;
                            currentVap.maxVolPrice = Close[0];
                            // scale maps the largest level to VapWidth pixels: a width of 60 and a
                            // maxVol of 1200 give 0.05 px per contract.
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

        private void RecalculateVA(SortedList<double, VolPack> sla)
        {
            double sum = 0;
            double range, sumrange;
            int cnt;
            int n = 0;
            int hln = int.MaxValue;

            foreach (VolPack tpv in sla.Values)
            {
                sum += tpv.volume;
                tpv.valueArea = false;
                tpv.high = false;
                tpv.low = false;
            }

            // range is the volume the value area must reach, as a share of the profile total: a
            // total of 5000 at ValueAreaLevel 70 gives 3500.
            range = sum / 100 * _vaLevel;

            // For each starting level (index 0 is the lowest price), count how many consecutive
            // levels upward fit within range. Only runs that go past range are candidates, and the
            // shortest one wins. Because the comparison is strict, the lowest start wins a tie.
            for (int i = 0; i < sla.Count; i++)
            {
                sumrange = 0;
                cnt = 0;
                bool exceeded = false;

                for (int j = i; j < sla.Count; j++)
                {
                    sumrange += sla.Values[j].volume;

                    if (sumrange <= range)
                        cnt++;
                    else
                    {
                        exceeded = true;
                        break;
                    }
                }

                // A run that reaches the top price without passing range is not a candidate. If no
                // run passes range, n stays 0 and the area starts at the lowest price.
                if (!exceeded || cnt >= hln) continue;

                hln = cnt;
                n = i;
            }

            sumrange = 0;
            cnt = 0;
            sla.Values[n].low = true;
            int j1;

            // The level whose volume pushes the sum past range is still marked valueArea before
            // the loop stops.
            for (j1 = n; j1 < sla.Count; j1++)
            {
                sumrange += sla.Values[j1].volume;
                sla.Values[j1].valueArea = true;

                if (sumrange > range) break;
            }

            // high goes on the level where the loop stopped, the value area's top, or on the top
            // level if the loop ran out.
            sla.Values[Math.Min(j1, sla.Count - 1)].high = true;
        }

        private bool crossTest(double crossVal)
        {
            // A cross means the previous close was on one side and the current close reached or
            // passed the level. For example, 99.75 then 100.00 crosses 100.00, but 100.00 then
            // 100.25 does not.
            if (Close[1] < crossVal && Close[0] >= crossVal || Close[1] > crossVal && Close[0] <= crossVal)
                return true;
            return false;
        }

        private void calcMarkers()
        {
            int jj = 1;
            int ii = 0;
            try
            {
                if (Values.Length > 1)
                    if (_drawMarkers)
                        if (vaps.Count > 1)
                        {
                            // Earlier profiles fill plots 1 and up, newest first. With 3 markers
                            // and 5 profiles, ii = 3 goes to plot 1 and ii = 2 to plot 2, then the
                            // loop stops at ii = 1. That leaves NumberOfMarkers - 1 earlier
                            // profiles, never vaps[0] after the first pass.
                            ii = vaps.Count - 2;
                            do
                            {
                                // Clearing the previous bar's value leaves the level only on the
                                // newest bar.
                                Values[jj].Reset(1);
                                Values[jj].Set(vaps[ii].maxVolPrice);
                                jj++;
                                ii--;
                            } while (ii > vaps.Count - 1 - _numberOfMarkers && ii > 0);
                        }
            }
            catch (Exception ex)
            {
                Print("DrawMarkers:" + ex.Message);
            }
        }

        private void setPeriodTypeAndPeriod()
        {
            switch (_periodType)
            {
                case "Minute":
                    Add(PeriodType.Minute, _periodValue);
                    break;
                // Hour periods are built from minutes: a PeriodValue of 4 gives a 240-minute
                // series. Unknown types fall back to the same rule.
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

        public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            try
            {
                // Plot values (the markers) are drawn first, and the profiles are painted over
                // them.
                base.Plot(graphics, bounds, min, max);
                if (!displayIt) return;
                paintIT = 0;
                acum = 0;

                foreach (vapStore vap in vaps)
                {
                    // With ShowCurrentDay off, the last, still-open profile is skipped: with 4
                    // profiles the loop stops when acum reaches 3.
                    if (_curDay == false)
                    {
                        if (acum > vaps.Count - 2) break;
                    }
                    sla = vap.vapItem;
                    acum++;
                    // A profile with fewer than two price levels is not painted; it still counts in
                    // paintIT, and the loop goes on with the next profile.
                    if (sla.Keys.Count < 2)
                    {
                        paintIT++;
                        continue;
                    }
                    // Keys[0] is the lowest price and the last key is the highest.
                    zYh = ChartControl.GetYByValue(BarsArray[0], sla.Keys[0]);
                    zYl = ChartControl.GetYByValue(BarsArray[0], sla.Keys[sla.Keys.Count - 1]);
                    yx1 = ChartControl.GetXByBarIdx(BarsArray[0], vap.startBar);

                    // endBar 0 marks the open profile, which runs to the second-to-last primary
                    // bar.
                    if (vap.endBar != 0)
                        yx2 = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                    else
                        yx2 = ChartControl.GetXByBarIdx(BarsArray[0], BarsArray[0].Count - 2);

                    if (_drawZoneV) graphics.DrawLine(_vlin.Pen, yx1, bounds.Top, yx1, bounds.Bottom);
                    if (_drawZoneH) graphics.DrawLine(_vlin.Pen, yx1, zYh, yx2, zYh);
                    if (_drawZoneH) graphics.DrawLine(_vlin.Pen, yx1, zYl, yx2, zYl);

                    excumBottom = zYh - zYl;

                    GraphicsPath gpV = new GraphicsPath();
                    GraphicsPath gpH = new GraphicsPath();
                    bool inValueArea = false;
                    int xEnd;
                    ep = 0;
                    sp = 0;
                    ln3 = 0;
                    ma = 0;
                    // These give per-level alpha in proportion to volume. With alpha 100 and
                    // maxVol 1200, a level of 600 gets 50, and the busiest level gets the full
                    // alpha. Both alpha settings must stay within 0 to 255 for Color.FromArgb.
                    scalingFactor = alpha / vap.maxVol;
                    scalingFactorAV = alpha2 / vap.maxVol;

                    // wx is the anchor edge. Rows grow right from the profile start on "Left" and
                    // left from its end on "Right".
                    if (_drawSide == "Left")
                        wx = yx1;
                    else if (_drawSide == "Right")
                        wx = yx2;

                    foreach (KeyValuePair<double, VolPack> kvp in sla)
                    {
                        yx3 = ChartControl.GetYByValue(BarsArray[0], kvp.Key);
                        y3 = ChartControl.GetYByValue(BarsArray[0], kvp.Key + TickSize);

                        sbProfile.Color = Color.FromArgb(alpha, _dColor);
                        pBorder.Color = _vvol.Pen.Color;
                        pBorder.DashStyle = _vvol.Pen.DashStyle;
                        pBorder.Width = _vvol.Pen.Width;

                        pMaxVapH.Color = _vmax.Pen.Color;
                        pMaxVapH.Width = _vmax.Pen.Width;

                        if (_drawSide == "Left")
                            xI = wx + Convert.ToInt32(kvp.Value.volume * vap.scale);
                        else if (_drawSide == "Right")
                            xI = wx - Convert.ToInt32(kvp.Value.volume * vap.scale);

                        y2 = yx3;

                        // The first row's tip is remembered so the Line outline can be closed back
                        // to it after the loop.
                        if (ln3 == 0 && ma == 0)
                        {
                            ln3 = xI;
                            ma = y2;
                        }

                        if (_drawStyleBar == "Bar")
                        {
                            // The pen is one tick tall plus a pixel, so adjacent rows touch: a
                            // tick spanning 4 px gives a 5 px pen.
                            pBorder.Width = Math.Abs(yx3 - y3) + 1;

                            if (_heatColor)
                            {
                                pBorder.Color = Color.FromArgb(Convert.ToInt32(kvp.Value.volume * scalingFactor), _dColor);
                                if (kvp.Value.valueArea) pBorder.Color = Color.FromArgb(Convert.ToInt32(kvp.Value.volume * scalingFactorAV), _valueAreaColor);
                            }
                            else
                            {
                                pBorder.Color = sbProfile.Color;
                                if (kvp.Value.valueArea) pBorder.Color = _valueAreaColor;
                            }

                            pBorder.DashStyle = DashStyle.Solid;

                            x0 = xI;
                            // With HeatColorFill, each row spans the whole profile width and only
                            // its alpha shows the volume.
                            if (_heatClrFl)
                            {
                                if (vap.endBar != 0)
                                    xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                else
                                    xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                if (_drawSide == "Right")
                                    x0 = yx1;
                                else
                                    x0 = xEnd;
                            }

                            graphics.DrawLine(pBorder, wx, yx3, x0, yx3);

                            // The busiest row is drawn again with the max-VAP pen, either at row
                            // length or across the whole profile.
                            if (kvp.Value.volume == vap.maxVol)
                            {
                                pMaxVapH.Width = _vmax.Pen.Width;

                                if (!_heatLine && !_heatClrFl)
                                {
                                    pMaxVapH.Width = pBorder.Width;
                                    pMaxVapH.DashStyle = _vmax.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, wx, yx3, xI, yx3);
                                }
                                else
                                {
                                    if (vap.endBar != 0)
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                    else
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                    pMaxVapH.DashStyle = _vmax.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, xEnd, y2, yx1, y2);
                                }
                            }
                        }
                        else if (_drawStyleBar == "Line")
                        {
                            if (kvp.Value.volume == vap.maxVol)
                            {
                                if (_heatLine)
                                {
                                    if (_drawSide == "Right")
                                        xEnd = yx1;
                                    else if (vap.endBar != 0)
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], vap.endBar);
                                    else
                                        xEnd = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted);

                                    pMaxVapH.DashStyle = _vmax.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, wx, y2, xEnd, y2);
                                }
                                else
                                {
                                    pMaxVapH.DashStyle = _vmax.Pen.DashStyle;
                                    graphics.DrawLine(pMaxVapH, wx, y2, xI, y2);
                                }
                            }

                            // ep and sp hold the previous row's tip. Consecutive tips are joined
                            // into the outline, and the stretch from the low flag to the high flag
                            // also goes into the value-area path.
                            if (kvp.Value.low) inValueArea = true;
                            if (ep != 0 && sp != 0)
                            {
                                gpV.AddLine(ep, sp, xI, y2);
                                if (inValueArea) gpH.AddLine(ep, sp, xI, y2);
                                if (kvp.Value.high) inValueArea = false;
                            }
                        }
                        // acum counts from 1, so VA lines appear only on the last NumberOfVA
                        // profiles: with 10 profiles and 3 allowed, acum is 8, 9 or 10.
                        if (_drawVaL && acum > vaps.Count - _numberOfVA)
                        {
                            if (_drawH && kvp.Value.high)
                            {
                                if (_hExt)
                                    graphics.DrawLine(_h.Pen, wx, yx3, bounds.Right - 1, yx3);
                                else
                                    graphics.DrawLine(_h.Pen, yx2, yx3, yx1, yx3);
                            }

                            if (_drawL && kvp.Value.low)
                            {
                                if (_lExt)
                                    graphics.DrawLine(_l.Pen, wx, yx3, bounds.Right - 1, yx3);
                                else
                                    graphics.DrawLine(_l.Pen, yx2, yx3, yx1, yx3);
                            }
                        }
                        if (kvp.Value.volume == vap.maxVol)
                        {
                            if (_conLine || _drawVapNaked)
                            {
                                // paintIT counts from 0, so POC lines appear only on the last
                                // NumberOfMarkers profiles. The newest one keeps the max-VAP dash
                                // style.
                                if (paintIT > vaps.Count - _numberOfMarkers - 1)
                                {
                                    if (paintIT == vaps.Count - 1)
                                    {
                                        pMaxVapH.DashStyle = _vmax.Pen.DashStyle;
                                    }
                                    else
                                    {
                                        pMaxVapH.DashStyle = _vpoc.Pen.DashStyle;
                                    }
                                    pMaxVapH.Width = _vpoc.Pen.Width;
                                    pMaxVapH.Color = _dColor;
                                    // vaps.Count - 1 - paintIT maps the newest profile to plot 0
                                    // and the one before it to plot 1, matching calcMarkers.
                                    if (_markerLineColor) pMaxVapH.Color = Plots[vaps.Count - 1 - paintIT].Pen.Color;
                                    yx2 = ChartControl.GetXByBarIdx(BarsArray[0], LastBarIndexPainted + 1);
                                    if (_drawPOCline) yx2 = bounds.Right - 1;
                                    if (_drawVapNaked)
                                    {
                                        bool lowcl = true;
                                        bool highcl = true;
                                        // The level counts as touched only when some later bar's
                                        // low reached it and some later bar's high reached it.
                                        // Otherwise it is drawn, and its axis plot recolored, in
                                        // the naked style.
                                        for (int i = vap.endBar + 1; i < BarsArray[0].Count - 1; i++)
                                        {
                                            if (BarsArray[0].Get(i).Low <= kvp.Key) lowcl = false;
                                            if (BarsArray[0].Get(i).High >= kvp.Key) highcl = false;
                                        }

                                        if (lowcl == false && highcl == false)
                                        {
                                            if (_conLine) graphics.DrawLine(pMaxVapH, yx2, yx3, yx1, yx3);
                                        }
                                        else
                                        {
                                            Plots[vaps.Count - 1 - paintIT].Pen.Color = _nvpoc.Pen.Color;
                                            pMaxVapH.Color = _nvpoc.Pen.Color;
                                            pMaxVapH.Width = _nvpoc.Pen.Width;
                                            pMaxVapH.DashStyle = _nvpoc.Pen.DashStyle;
                                            graphics.DrawLine(pMaxVapH, yx2, yx3, yx1, yx3);
                                        }
                                    }
                                    else
                                    {
                                        Plots[vaps.Count - 1 - paintIT].Pen.Color = _vpoc.Pen.Color;
                                        graphics.DrawLine(pMaxVapH, yx2, yx3, yx1, yx3);
                                    }
                                }
                            }
                        }
                        ep = xI;
                        sp = y2;
                    }
                    // The outline is closed along the anchor edge back to the first tip, and the
                    // value-area path is closed the same way between its own ends.
                    if (_drawStyleBar == "Line")
                    {
                        gpV.AddLine(ep, sp, wx, sp);
                        gpV.AddLine(wx, sp, wx, ma);
                        gpV.AddLine(wx, ma, ln3, ma);

                        graphics.FillPath(sbProfile, gpV);
                        pBorder.Color = _vvol.Pen.Color;
                        graphics.DrawPath(pBorder, gpV);

                        pBorder.Color = _valueAreaColor;

                        if (gpH.PointCount > 0)
                        {
                            redBlue = (int)gpH.PathPoints[0].X;
                            redRed = (int)gpH.PathPoints[0].Y;
                            accX = (int)gpH.PathPoints[gpH.PathPoints.Length - 1].X;
                            excumTop = (int)gpH.PathPoints[gpH.PathPoints.Length - 1].Y;

                            gpH.AddLine(accX, excumTop, wx, excumTop);
                            gpH.AddLine(wx, excumTop, wx, redRed);
                            gpH.AddLine(wx, redRed, redBlue, redRed);
                            sbHeat.Color = _valueAreaColor;
                            graphics.FillPath(sbHeat, gpH);
                        }
                    }
                    gpV.Dispose();
                    gpH.Dispose();
                    paintIT++;
                }
            }
            catch (Exception ex)
            {
                Print("Error VAP Plot:" + ex.Message);
            }
        }

        /// <summary>
        /// Gives the chart back the bar colors hidden by the toolbar button.
        /// </summary>
        public override void Dispose()
        {
            if (saveFlag)
            {
                ChartControl.ChartStyle.Pen.Color = saveForegroudColor;
                ChartControl.ChartStyle.Pen2.Color = saveBackgroundColor;
                ChartControl.UpColor = saveUpColor;
                ChartControl.DownColor = saveDownColor;
            }
            base.Dispose();
        }

        public override string ToString()
        {
            // Reads as Name(instrument,1 Day) for the default period.
            return Name + "(" + Instrument.FullName + "," + _periodValue + " " + _periodType + ")";
        }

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
            get { return _dColor; }
            set { _dColor = value; }
        }

        [GridCategory("Colors"), Gui.Design.DisplayName("\tVapColorAlpha")]
        [Description("")]
        public int VapColorAlpha
        {
            get { return alpha; }
            set { alpha = value; }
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
            get { return alpha2; }
            set { alpha2 = value; }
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
            // Turning on one VA line also turns on the master VA lines switch, which otherwise
            // hides it.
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
            get { return _vapWidth; }
            set { _vapWidth = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendVPOCLines
        {
            get { return _drawPOCline; }
            set { _drawPOCline = value; }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public bool ExtendMaxVapToEndZone
        {
            get { return _heatLine; }
            set { _heatLine = value; }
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
            get { return _heatClrFl; }
            // HeatColorFill and the Line style exclude each other: enabling the fill forces Bar,
            // and choosing Line clears the fill.
            set
            {
                if (value) _drawStyleBar = "Bar";
                _heatClrFl = value;
            }
        }

        [GridCategory("Parameters")]
        [TypeConverter(typeof(drawConverter))]
        public string DrawStyle
        {
            get { return _drawStyleBar; }
            set
            {
                if (value == "Line")
                    _heatClrFl = false;
                _drawStyleBar = value;
            }
        }

        [GridCategory("Parameters")]
        [TypeConverter(typeof(sideConverter))]
        public string DrawSide
        {
            get { return _drawSide; }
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
            set { _numberOfVA = value; }
        }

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
            get { return _vvol; }
            set { _vvol = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot ZoneLines
        {
            get { return _vlin; }
            set { _vlin = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot MaxVap
        {
            get { return _vmax; }
            set { _vmax = value; }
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
            get { return _h; }
            set { _h = value; }
        }

        [Description(""), GridCategory("Plots")]
        [Editor(typeof(PlotColorEditor), typeof(UITypeEditor))]
        public Plot VALow
        {
            get { return _l; }
            set { _l = value; }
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
            get { return _alertSound; }
            set { _alertSound = value; }
        }
        #endregion

        /// <summary>
        /// One profile per period. endBar stays 0 while the profile is open, and maxVol and scale
        /// stay 0 until its first volume arrives.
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
        /// Volume at one price level. valueArea, high and low are rewritten on every RecalculateVA
        /// call.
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
        /// Shows a swatch of the plot's pen color in the property grid.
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
                // "Nothing" paints no rows or outline, but VA and POC lines still appear.
                string[] data = new string[]
                {
                    "Bar",
                    "Line",
                    "Nothing"
                };
                return new TypeConverter.StandardValuesCollection(data);
            }
        }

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
                // The sound list is read once per process and kept in a static field, so wav files
                // added later are not offered until a restart.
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
                set
                {
                    try
                    {
                        // If Alpha was already read, it is reapplied to the parsed color. A string
                        // that can't be parsed gives black.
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
                set { if (value != color.A) color = Color.FromArgb(value, color); }
            }
            /// <summary>
            /// Alpha is written only for translucent colors, so opaque colors carry just the Web
            /// attribute.
            /// </summary>
            public bool ShouldSerializeAlpha() { return Alpha < 255; }
        }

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
