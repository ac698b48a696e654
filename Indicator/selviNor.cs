/*
 * Builds a rolling volume-at-price profile over a moving time window and draws it at the right
 * edge of a NinjaTrader price chart. A secondary one-tick or one-minute series drives OnBarUpdate,
 * which adds each print to a live profile through AddVolume, tracks that profile's highest-volume
 * price as alertPrice and VapMax, and marks its value area near the end of the series; the primary
 * series plays a sound when its close crosses alertPrice. When the chart is scrolled back, a
 * one-second timer calls UpdateHistoricProfile and BuildProfile to rebuild a separate historic
 * profile ending at the last painted bar, and Plot draws whichever profile matches the view, as
 * bars or as a filled outline. Plot leaves the outline's first and last pixel points and the
 * panel's right edge in fields that the nested MessageFilter reads to hit-test the cursor and let
 * a drag resize the profile width.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Enter the description of your new custom indicator here
    /// </summary>
    [Description("Enter the description of your new custom indicator here")]
    public class selviNor : Indicator
    {
        /// <summary>
        /// Writes the color's packed ARGB integer as decimal text; StringToColor below reverses it
        /// with Convert.ToInt32 and Color.FromArgb, so the round trip keeps alpha.
        /// </summary>
        private string ColorToString(Color color)
        {
            return color.ToArgb().ToString();
        }

        private Color StringToColor(string value)
        {
            return Color.FromArgb(Convert.ToInt32(value));
        }

        #region Inner classes

        /// <summary>
        /// A panel with no background painting and the WS_EX_TRANSPARENT extended style, so
        /// whatever lies beneath it stays visible.
        /// </summary>
        public class hitPanel : Panel
        {
            public hitPanel()
            {
            }

            /// <summary>
            /// Left empty so no background is painted over the window below.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs pevent)
            {
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    // WS_EX_TRANSPARENT = 0x00000020
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle |= 0x00000020;

                    return cp;
                }
            }
        }

        /// <summary>
        /// One print's volume and its time, queued per price level so it can be subtracted again
        /// once it falls out of the window.
        /// </summary>
        class VolumeEntry
        {
            public DateTime time;
            public double volume;

            public VolumeEntry(double volume, DateTime time)
            {
                this.volume = volume;
                this.time = time;
            }
        }

        /// <summary>
        /// Holds one price row of a profile. totalVolume is the rolling sum and drops as queued
        /// entries expire, while cumulativeVolume only grows; the three value-area flags are reset
        /// and set by CalculateValueArea.
        /// </summary>
        class PriceLevel
        {
            public Queue<VolumeEntry> entries;
            public double baseVolume;
            public double bidVolume;
            public double totalVolume;
            public double askVolume;
            public double cumulativeVolume;
            public double price;
            public bool inValueArea;
            public bool isValueAreaLow;
            public bool isValueAreaHigh;

            /// <summary>
            /// </summary>
            /// <param name="totalVolume">Total volume</param>
            /// <param name="price">Price</param>
            public PriceLevel(double totalVolume, double price)
            {
                // The first print's volume is both the starting total and the first queued entry
                // (added by AddVolume), so expiring that entry later brings the total back to
                // zero.
                this.totalVolume = totalVolume;
                this.price = price;

                entries = new Queue<VolumeEntry>();
            }
        }

        #endregion

        private const int reservedValue = 122760;
        private Image image;
        private hitPanel hitArea;
        private MessageFilter messageFilter;
        /// <summary>
        /// Scratch values recomputed from scratch on every AddVolume call; Plot also overwrites
        /// maxVolumePrice with the level it draws as the maximum.
        /// </summary>
        private double maxLevelVolume;
        private double maxVolumePrice;
        private double minVolumePrice;
        private double minLevelVolume;
        private double auxValue;
        /// <summary>
        /// Live profile's highest-volume price, refreshed on each secondary update; while it is 0
        /// the primary series does no crossing check.
        /// </summary>
        private double alertPrice;
        /// <summary>
        /// Primary bar index of the last sound, so a bar that crosses more than once alerts only
        /// once.
        /// </summary>
        private int lastAlertBar;
        private VolumeEntry currentEntry;
        private PriceLevel currentLevel;
        private DateTime windowStart;
        private DateTime paintEndTime;
        private DateTime paintStartTime;
        private int barsAgo;
        /// <summary>
        /// Chart's last painted bar when the historic profile was last built; equal values make
        /// UpdateHistoricProfile skip the rebuild.
        /// </summary>
        private int lastPaintedBar;
        /// <summary>
        /// Pixel height of one tick at the current scale, used as the bar pen width.
        /// </summary>
        private int tickHeight;
        private int yAboveClose;
        private int yClose;
        private int levelY;
        private double spareValue;
        /// <summary>
        /// The profile the current Plot pass draws, either liveProfile or historicProfile.
        /// </summary>
        private SortedList<double, PriceLevel> activeProfile;
        private Pen levelPen;
        private ChartHorizontalLine maxVolumeLine;
        private int pointX;
        private int pointY;
        /// <summary>
        /// prevX/prevY end each Plot pass at the lowest price's point and firstX/firstY hold the
        /// highest price's point; MessageFilter uses the two Y values as the profile's vertical
        /// span.
        /// </summary>
        private int prevX;
        private int prevY;
        private int firstX;
        private int firstY;
        /// <summary>
        /// Right edge of the chart bounds from the last Plot call, the X limit for the hit test.
        /// </summary>
        private int panelRight;
        private int paintCount;
        private Timer refreshTimer;
        private bool isInitial = true;
        /// <summary>
        /// Keyed by price with DescendingComparer, so index 0 is the highest price and every
        /// iteration runs from top to bottom.
        /// </summary>
        private SortedList<double, PriceLevel> liveProfile = new SortedList<double, PriceLevel>(new DescendingComparer());
        private ProfileStats liveStats = new ProfileStats();
        private ProfileStats historicStats = new ProfileStats();
        private SortedList<double, PriceLevel> historicProfile = new SortedList<double, PriceLevel>(new DescendingComparer());
        /// <summary>
        /// Prices whose rolling total fell to zero or less; collected during the loop and removed
        /// after it because a SortedList cannot be changed while it is being enumerated.
        /// </summary>
        private List<double> emptyLevels = new List<double>();
        private double maxVolume;
        private double widthScale;
        private Pen outlinePen = new Pen(Color.Silver);
        private bool isLowVolume;
        private Pen barPen = new Pen(Color.Blue);
        private Pen maxPen = new Pen(Color.Orange);
        private Pen lowVolumePen = new Pen(Color.Blue);
        private Pen profileOutlinePen = new Pen(Color.Blue);
        private SolidBrush profileBrush = new SolidBrush(Color.Blue);
        private SolidBrush valueAreaBrush = new SolidBrush(Color.Red);
        private string calculationBarType = "Minutes";
        private DateTime liveWindowStart;
        private DateTime historicWindowStart;
        private DateTime activeWindowStart;
        /// <summary>
        /// Alpha per unit of volume, so the maximum-volume level gets vapColorAlpha and lighter
        /// levels scale down from it.
        /// </summary>
        private double vapAlphaScale;
        private double valueAreaAlphaScale;
        private int startBar;
        private int startX;
        private int rightX;
        private int lastPointX;
        private int lastPointY;
        private int firstPointX;
        private int firstPointY;
        private bool refreshed;
        /// <summary>
        /// Percent of the maximum level volume below which a nonzero level also gets a low-volume
        /// line; 0 turns this off.
        /// </summary>
        private int lowVolumePercent;
        /// <summary>
        /// Window length in seconds; the 60 default holds until OnStartUp converts the moving
        /// period.
        /// </summary>
        private int windowSeconds = 60;
        private int movingPeriodValue = 4;
        private string movingPeriodType = "Hours";
        private string soundFile = "Alert4.wav";
        private bool signalAlert = true;
        private bool showMaxVolume = true;
        private bool heatColor = true;
        private bool showMaxLine = true;
        private Color valueAreaColor = Color.OrangeRed;
        private int valueAreaColorAlpha = 100;
        private Color vapColor = Color.DarkViolet;
        private int vapColorAlpha = 120;
        private int valueAreaLevel = 70;
        private bool showValueArea = true;
        private bool showVaHighLine = true;
        private bool showVaLowLine = true;
        private int vapWidth = 50;
        /// <summary>
        /// Either "Bar" or "Line", the two values drawConverter offers; Plot switches its drawing
        /// on this text.
        /// </summary>
        private string drawStyle = "Line";

        public selviNor()
        {
        }

        static string timeZoneId = "";

        private void OnHitPanelClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This method is used to configure the indicator and is called once before any bar data is loaded.
        /// </summary>
        protected override void Initialize()
        {
            #region Plots

            // Plots are read by position elsewhere: 0 is VapMax and the max line color, 1 the
            // low-volume pen, 2 the outline pen, 3 the value-area-high pen and 4 the
            // value-area-low pen.
            Add(new Plot(Color.FromKnownColor(KnownColor.DarkViolet), PlotStyle.Line, "VapMax"));

            Add(new Plot(Color.FromKnownColor(KnownColor.Gray), PlotStyle.Line, "LowVolume"));

            Add(new Plot(Color.FromKnownColor(KnownColor.Gray), PlotStyle.Line, "VapOutline"));
            Add(new Plot(Color.Orange, PlotStyle.HLine, "VAHigh"));
            Add(new Plot(Color.Orange, PlotStyle.HLine, "VALow"));

            #endregion

            // set to true when the indicator is going to be drawn over the price chart
            Overlay = true;

            // The added series becomes BarsInProgress 1, the only feed of the live profile; any
            // other value of calculationBarType adds no second series.
            switch (calculationBarType)
            {
                case "Ticks":
                    Add(PeriodType.Tick, 1);
                    break;

                case "Minutes":
                    Add(PeriodType.Minute, 1);
                    break;
            }
        }

        protected override void OnStartUp()
        {
            // The filter sees messages for the whole application, not only this chart, and stays
            // installed until Dispose removes it.
            messageFilter = new MessageFilter(this);
            Application.AddMessageFilter(messageFilter);
            // Converts the moving period to seconds, e.g. 4 Hours gives 4 × 3600 = 14400; an
            // unrecognized type leaves windowSeconds unchanged.
            switch (movingPeriodType)
            {
                case "Days":
                    windowSeconds = movingPeriodValue * 60 * 60 * 24;
                    break;

                case "Hours":
                    windowSeconds = movingPeriodValue * 60 * 60;
                    break;

                case "Minutes":
                    windowSeconds = movingPeriodValue * 60;
                    break;

                case "Seconds":
                    windowSeconds = movingPeriodValue;
                    break;
            }
            // Reserves empty space right of the last bar, four pixels wider than the profile, so
            // the profile does not cover price bars.
            ChartControl.BarMarginRight = vapWidth + 4;
            // Keeps copies of the pens of plots 1 and 2 for the low-volume lines and the outline.
            lowVolumePen = Plots[1].Pen.Clone() as Pen;
            profileOutlinePen = Plots[2].Pen.Clone() as Pen;
            // Created once; it fires every second, its handler disables it after each tick, and
            // Plot turns it back on when the painted range changes.
            if (refreshTimer == null) {
                refreshTimer = new Timer();
                refreshTimer.Interval = 1000;
                refreshTimer.Tick += new EventHandler(OnRefreshTimerTick);
                refreshTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Called on each bar update event (incoming tick)
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Each secondary bar adds its close and volume at its own time, so the live window
            // moves with data time rather than wall clock.
            if (BarsInProgress == 1) {
                AddVolume(liveProfile, liveStats, Time[0], Close[0], Volume[0], false);
                alertPrice = liveStats.maxPrice;

                if (alertPrice != 0 && VapMax.Count > 0) {
                    VapMax.Set(alertPrice);
                }

                // Limits the value-area pass, which is quadratic in the number of levels, to the
                // last bars of the series instead of every historical bar.
                if (CurrentBar > Bars.Count - 3 && showValueArea) {
                    CalculateValueArea(liveProfile);
                }
            }

            if (BarsInProgress == 0) {
                if (alertPrice != 0 && CurrentBar >= 1) {
                    // A cross in either direction between the previous and current close, e.g.
                    // alertPrice 100 with closes 99.75 then 100 counts as crossing up, and closes
                    // 100.25 then 100 as crossing down.
                    if (Close [1] < alertPrice && Close [0] >= alertPrice || Close [1] > alertPrice && Close [0] <= alertPrice) {
                        if (signalAlert && CurrentBar != lastAlertBar) {
                            lastAlertBar = CurrentBar;
                            PlaySound(NinjaTrader.Cbi.Core.InstallDir + @"\sounds\" + soundFile);
                        }
                    }
                } else {
                    return;
                }
            }
        }

        /// <summary>
        /// Adds one volume print to a profile keyed by price, then drops queued entries older than
        /// windowSeconds before the print's time and removes levels whose rolling total reaches
        /// zero or less. An exception is printed, and the profile is left partly updated.
        /// </summary>
        private void AddVolume(SortedList<double, PriceLevel> levels, ProfileStats stats, DateTime time, double price, double volume, bool historic)
        {
            try {
                // A new price gets its own level; a repeated price adds to its rolling total, its
                // bid count and its cumulative total, and both paths queue the print for later
                // expiry.
                if (!levels.ContainsKey(price)) {
                    currentLevel = new PriceLevel(volume, price);

                    currentLevel.entries.Enqueue(new VolumeEntry(volume, time));
                    currentLevel.cumulativeVolume = volume;
                    levels.Add(price, currentLevel);
                } else {
                    currentLevel = levels [price];
                    currentLevel.totalVolume += volume;

                    currentLevel.bidVolume += volume;
                    currentLevel.cumulativeVolume += volume;

                    currentLevel.entries.Enqueue(new VolumeEntry(volume, time));
                }

                // The window is measured back from this print's time, e.g. a window of 14400
                // seconds and a print at 14:00 drop everything queued before 10:00.
                windowStart = time.AddSeconds(-windowSeconds);

                // Stored per profile so Plot can start the value-area lines at the bar where the
                // drawn profile's window begins.
                if (historic) {
                    historicWindowStart = windowStart;
                } else {
                    liveWindowStart = windowStart;
                }

                // The first level of the profile being updated, which holds at least the print's
                // own level.
                PriceLevel firstLevel = levels.Values [0];

                // Seeds the scratch min and max from the top (highest price) level before the loop
                // compares the rest.
                maxVolumePrice = levels.Keys [0];
                maxLevelVolume = firstLevel.totalVolume;

                minVolumePrice = levels.Keys [0];
                minLevelVolume = firstLevel.totalVolume;
                // Reset so the maximum reflects totals after expiry; with strict greater-than, the
                // highest price wins ties, and maxPrice and scale keep their old values if no
                // level stays positive.
                stats.maxVolume = 0;

                foreach (PriceLevel priceLevel in levels.Values) {
                    // Entries are queued in arrival order, so only the head can be older than the
                    // window; the loop stops at the first entry still inside it or when the level's
                    // queue is empty.
                    while (priceLevel.entries.Count > 0) {
                        currentEntry = priceLevel.entries.Peek();

                        if (currentEntry.time < windowStart) {
                            priceLevel.entries.Dequeue();
                            priceLevel.totalVolume -= currentEntry.volume;
                            continue;
                        }

                        break;
                    }

                    if (priceLevel.totalVolume <= 0) {
                        emptyLevels.Add(priceLevel.price);
                    }

                    if (minLevelVolume == 0) {
                        minLevelVolume = priceLevel.askVolume;
                        minVolumePrice = priceLevel.price;
                    }

                    if (priceLevel.askVolume > maxLevelVolume) {
                        maxLevelVolume = priceLevel.askVolume;
                        maxVolumePrice = priceLevel.price;
                    }

                    if (priceLevel.askVolume != 0 && priceLevel.askVolume < minLevelVolume) {
                        minLevelVolume = priceLevel.askVolume;
                        minVolumePrice = priceLevel.price;
                    }

                    if (priceLevel.totalVolume > stats.maxVolume) {
                        stats.maxVolume = priceLevel.totalVolume;
                        stats.maxPrice = priceLevel.price;
                        // Pixels per unit of volume, e.g. vapWidth 50 and a maximum of 200 give
                        // 0.25.
                        stats.scale = vapWidth / stats.maxVolume;
                    }
                }

                // Removal happens only after the enumeration has finished.
                foreach (double emptyPrice in emptyLevels) {
                    levels.Remove(emptyPrice);
                }

                // Cleared so the next call, possibly on the other profile, starts empty.
                emptyLevels.Clear();
            } catch (Exception ex) {
                Print("AddVolume:" + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the historic profile only when the last painted bar has changed since the
        /// previous build.
        /// </summary>
        private void UpdateHistoricProfile()
        {
            if (lastPaintedBar == ChartControl.LastBarPainted) {
                return;
            }

            historicProfile.Clear();
            // Turns the absolute index of the last painted bar into a bars-ago offset, e.g.
            // CurrentBars[0] 500 and last painted bar 480 give 20.
            barsAgo = CurrentBars [0] - ChartControl.LastBarPainted;
            paintEndTime = Times [0] [barsAgo];

            // Starts 10% earlier than the window, e.g. 14400 seconds back becomes 15840; AddVolume
            // still expires anything older than the window relative to each print.
            paintStartTime = Times [0] [barsAgo].AddSeconds(-windowSeconds * 1.1);
            BuildProfile(paintStartTime, paintEndTime);
            // Recorded only after the build, so the next timer tick with the same view returns at
            // once.
            lastPaintedBar = ChartControl.LastBarPainted;
        }

        private void BuildProfile(DateTime startTime, DateTime endTime)
        {
            try {
                // GetBar gives the absolute secondary bar at the start time; subtracting it from
                // CurrentBars[1] gives a bars-ago index, and counting that index down walks
                // forward in time.
                int index = CurrentBars [1] - BarsArray [1].GetBar(startTime);
                historicProfile.Clear();

                // Adds at least one bar, then stops before adding the first bar whose time reaches
                // endTime, or once the index reaches 0.
                do {
                    AddVolume(historicProfile, historicStats, Times [1] [index], Closes [1] [index], Volumes [1] [index], true);

                    index--;

                    if (Times [1] [index] >= endTime) {
                        break;
                    }
                } while (index > 0);

                if (showValueArea) {
                    CalculateValueArea(historicProfile);
                }
            } catch (Exception ex) {
                Print("Exc:" + ex.Message);
            }
        }

        /// <summary>
        /// Finds the shortest run of adjacent price levels whose volume passes valueAreaLevel
        /// percent of the total, and flags its first level as the high end and its last as the low
        /// end. Example: levels of 10, 40, 30, 20 with 70 percent give a target of 70; the runs
        /// starting at 10 and at 40 both pass it on their third level, the first start wins, and
        /// 10, 40 and 30 form the area.
        /// </summary>
        private void CalculateValueArea(SortedList<double, PriceLevel> levels)
        {
            double totalVolume = 0;

            foreach (PriceLevel priceLevel in levels.Values) {
                totalVolume += priceLevel.totalVolume;
                priceLevel.inValueArea = false;
                priceLevel.isValueAreaLow = false;
                priceLevel.isValueAreaHigh = false;
            }

            // The volume the area must pass, e.g. a total of 100 at valueAreaLevel 70 gives 70.
            double targetVolume = totalVolume / 100 * valueAreaLevel;
            int startIndex = 0;
            int minCount = int.MaxValue;

            // For each starting level, count is the number of levels added before the running sum
            // passes the target, leaving out the level that passes it; strict less-than keeps the
            // earliest start on ties.
            for (int i = 0; i < levels.Count; i++) {
                double sum = 0;
                int count = 0;
                bool exceeded = false;

                for (int j = i; j < levels.Count; j++) {
                    sum += levels.Values [j].totalVolume;

                    if (sum > targetVolume) {
                        exceeded = true;
                        break;
                    }

                    count++;
                }

                // When no run passes the target, as with valueAreaLevel 100, startIndex stays 0
                // and the area runs from the top level to the last one.
                if (exceeded && count < minCount) {
                    minCount = count;
                    startIndex = i;
                }
            }

            double areaVolume = 0;
            // The list is sorted high to low, so the run's first level is its highest price.
            levels.Values [startIndex].isValueAreaHigh = true;

            int k;
            for (k = startIndex; k < levels.Count; k++) {
                areaVolume += levels.Values [k].totalVolume;
                levels.Values [k].inValueArea = true;

                if (areaVolume > targetVolume) {
                    break;
                }
            }

            // k is the level where the sum passed the target, the area's last level, or
            // levels.Count when it never did, and then the last level ends the area.
            levels.Values [Math.Min(k, levels.Count - 1)].isValueAreaLow = true;
        }

        /// <summary>
        /// Chooses the historic profile when the last painted bar is before the primary series'
        /// last bar, meaning the chart is scrolled back, and the live one otherwise, then draws it
        /// at the right edge of the bounds.
        /// </summary>
        public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
        {
            panelRight = bounds.Right;

            if (ChartControl.LastBarPainted < BarsArray [0].Count - 1) {
                if (lastPaintedBar != ChartControl.LastBarPainted) {
                    // Restarts the timer so the next tick rebuilds the historic profile for the
                    // new view and repaints.
                    if (refreshTimer != null) {
                        refreshTimer.Enabled = true;
                    }

                    if (historicProfile == null) {
                        return;
                    }
                }

                activeProfile = historicProfile;
                maxVolume = historicStats.maxVolume;
                // Scales both width and alpha to the chosen profile's own maximum, so its busiest
                // level is always vapWidth pixels wide.
                widthScale = vapWidth / historicStats.maxVolume;
                vapAlphaScale = vapColorAlpha / historicStats.maxVolume;
                activeWindowStart = historicWindowStart;
            } else {
                activeProfile = liveProfile;
                maxVolume = liveStats.maxVolume;
                widthScale = vapWidth / liveStats.maxVolume;
                vapAlphaScale = vapColorAlpha / liveStats.maxVolume;
                activeWindowStart = liveWindowStart;
            }

            try {
                // At least two levels are needed to form an outline.
                if (activeProfile.Keys.Count < 2) {
                    return;
                }

                yAboveClose = ChartControl.GetYByValue(BarsArray [0], Close [0] + TickSize);
                yClose = ChartControl.GetYByValue(BarsArray [0], Close [0]);

                // One tick's height in pixels at the current zoom, taken from the close and one
                // tick above it.
                tickHeight = Math.Abs(yAboveClose - yClose);

                // One pixel wider than a tick so adjacent bars touch.
                barPen.Width = tickHeight + 1;
                maxPen.Width = tickHeight + 1;
                GraphicsPath profilePath = new GraphicsPath();
                GraphicsPath valueAreaPath = new GraphicsPath();
                bool inValueArea = false;
                prevX = 0;
                prevY = 0;
                firstX = 0;
                firstY = 0;
                paintCount++;

                profilePath.Reset();
                // X of the primary bar where the drawn profile's window starts; the value-area
                // lines reach from the right edge back to it.
                startBar = BarsArray [0].GetBar(activeWindowStart);
                startX = ChartControl.GetXByBarIdx(BarsArray [0], startBar);

                valueAreaAlphaScale = valueAreaColorAlpha / maxVolume;

                // Runs from the highest price to the lowest because of DescendingComparer.
                foreach (KeyValuePair < double, PriceLevel > kvpPriceLevel in activeProfile) {
                    levelY = ChartControl.GetYByValue(BarsArray [0], kvpPriceLevel.Key);

                    profileBrush.Color = Color.FromArgb(vapColorAlpha, vapColor);

                    // Exact equality with the maximum; tied levels all get the max pen and the
                    // "maxvol" line is redrawn under the same tag for each, so the lowest tied
                    // price is drawn last.
                    if (kvpPriceLevel.Value.totalVolume == maxVolume && showMaxVolume) {

                        levelPen = maxPen;
                        levelPen.Color = Plots [0].Pen.Color;

                        maxVolumePrice = kvpPriceLevel.Key;

                        if (maxVolumePrice != 0 && showMaxLine) {
                            maxVolumeLine = DrawHorizontalLine("maxvol", false, maxVolumePrice, Plots [0].Pen.Color, Plots [0].Pen.DashStyle, Math.Min(10, (int)Plots [0].Pen.Width)) as ChartHorizontalLine;
                            maxVolumeLine.Selectable = false;
                            VapMax.Set(maxVolumePrice);
                        }
                    } else {
                        levelPen = barPen;
                        levelPen.Color = profileBrush.Color;

                        if (kvpPriceLevel.Value.inValueArea) {
                            levelPen.Color = valueAreaColor;
                        }

                        // Heat coloring applies only to Bar style, with alpha proportional to
                        // volume, e.g. vapColorAlpha 120 and maximum 200 give 0.6 per unit, so a
                        // level of 100 gets alpha 60.
                        if (drawStyle == "Bar" && heatColor) {
                            levelPen.Color = Color.FromArgb(Convert.ToInt32(kvpPriceLevel.Value.totalVolume * vapAlphaScale), vapColor);

                            if (kvpPriceLevel.Value.inValueArea) {
                                barPen.Color = Color.FromArgb(Convert.ToInt32(kvpPriceLevel.Value.totalVolume * valueAreaAlphaScale), valueAreaColor);
                            }
                        }
                    }

                    isLowVolume = false;

                    // A nonzero level below the percent of the maximum, e.g. 20 percent of 200
                    // marks levels under 40; its line runs from the panel's left edge to the end
                    // of the level's bar.
                    if (kvpPriceLevel.Value.totalVolume != 0   && (kvpPriceLevel.Value.totalVolume / maxVolume) * 100 < lowVolumePercent) {
                        isLowVolume = true;
                    }

                    // The level's left end in pixels, e.g. right edge 800, volume 100 and scale
                    // 0.25 give 800 − 1 − 25 = 774.
                    pointX = -1 + bounds.Right - Convert.ToInt32(kvpPriceLevel.Value.totalVolume * widthScale);
                    pointY = levelY;


                    // The first level, the highest price, fixes the outline's top point; 0,0 marks
                    // it unset after the reset at the start of the pass.
                    if (firstX == 0 && firstY == 0) {
                        firstX = pointX;
                        firstY = pointY;
                    }

                    switch (drawStyle) {
                        case "Bar":
                            graphics.DrawLine(levelPen, -1 + bounds.Right, levelY, -1 + bounds.Right - Convert.ToInt32(kvpPriceLevel.Value.totalVolume * widthScale), levelY);
                            graphics.DrawLine(outlinePen, -1 + bounds.Right, levelY + tickHeight / 2, -1 + bounds.Right - Convert.ToInt32(kvpPriceLevel.Value.totalVolume * widthScale), levelY + tickHeight / 2);
                            break;

                        case "Line":
                        // Segments join each level's point to the previous one; value-area
                        // segments switch on at the high level and off after the low level's
                        // segment, and the first level adds no segment because prevX is still 0.
                        if (kvpPriceLevel.Value.isValueAreaHigh) {
                            inValueArea = true;
                        }

                        if (prevX != 0 && prevY != 0) {
                            profilePath.AddLine(prevX, prevY, pointX, pointY);

                            if (inValueArea) {
                                valueAreaPath.AddLine(prevX, prevY, pointX, pointY);
                            }

                            if (kvpPriceLevel.Value.isValueAreaLow) {
                                inValueArea = false;
                            }
                        }
                        break;
                    }

                    if (isLowVolume) {
                        graphics.DrawLine(lowVolumePen, -1 + bounds.Left, levelY, -1 + bounds.Right - Convert.ToInt32(kvpPriceLevel.Value.totalVolume * widthScale), levelY);
                    }

                    // Value-area lines run leftward from the right edge to the window's starting
                    // bar at the flagged level's Y.
                    if (showVaLowLine) {
                        if (kvpPriceLevel.Value.isValueAreaLow) {
                            graphics.DrawLine(Plots [4].Pen, -1 + bounds.Right, pointY, startX, pointY);
                        }
                    }

                    if (showVaHighLine) {
                        if (kvpPriceLevel.Value.isValueAreaHigh) {
                            graphics.DrawLine(Plots [3].Pen, -1 + bounds.Right, pointY, startX, pointY);
                        }
                    }

                    prevX = -1 + bounds.Right - Convert.ToInt32(kvpPriceLevel.Value.totalVolume * widthScale);
                    prevY = levelY;
                }


                // Closes the outline along the right edge, from the last point across to the edge,
                // up to the first Y and back to the first point, so the fill covers the area
                // between the profile and the edge.
                if (drawStyle == "Line") {
                    profilePath.AddLine(prevX, prevY, -1 + bounds.Right, prevY);
                    profilePath.AddLine(-1 + bounds.Right, prevY, -1 + bounds.Right, firstY);
                    profilePath.AddLine(-1 + bounds.Right, firstY, firstX, firstY);
                    graphics.FillPath(profileBrush, profilePath);
                    graphics.DrawPath(profileOutlinePen, profilePath);
                    // Sets barPen to the value-area color after the loop; the heat-color branch
                    // changes it for value-area levels.
                    barPen.Color = valueAreaColor;

                    rightX = -1 + bounds.Right;

                    // Reads the ends of the value-area line to close it against the right edge the
                    // same way.
                    firstPointX = (int)valueAreaPath.PathPoints[0].X;
                    firstPointY = (int)valueAreaPath.PathPoints[0].Y;

                    lastPointX = (int)valueAreaPath.PathPoints[valueAreaPath.PathPoints.Length - 1].X;
                    lastPointY = (int)valueAreaPath.PathPoints[valueAreaPath.PathPoints.Length - 1].Y;

                    valueAreaPath.AddLine(lastPointX, lastPointY, rightX, lastPointY);
                    valueAreaPath.AddLine(rightX, lastPointY, rightX, firstPointY);
                    valueAreaPath.AddLine(rightX, firstPointY, firstPointX, firstPointY);
                    valueAreaBrush.Color = valueAreaColor;
                    graphics.FillPath(valueAreaBrush, valueAreaPath);
                }
                profilePath.Dispose();
                valueAreaPath.Dispose();
            } catch (Exception ex) {
                Print("Plot:" + ex.Message);
            }
        }

        /// <summary>
        /// Disables itself first so one rebuild runs per enable, then repaints the chart so Plot
        /// draws the rebuilt profile.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            refreshTimer.Enabled = false;
            UpdateHistoricProfile();
            refreshed = true;
            ChartControl.ChartPanel.Refresh();
        }

        /// <summary>
        /// Each cleanup sits in its own try block so a failure in the first still lets the timer be
        /// stopped and disposed.
        /// </summary>
        protected override void OnTermination()
        {
            try {
                hitArea.Click -= OnHitPanelClick;
                ChartControl.ChartPanel.Controls.Remove(hitArea);
            } catch (Exception) {
            }

            try {
                refreshTimer.Enabled = false;
                refreshTimer.Dispose();
                refreshTimer = null;
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Removes the application-wide filter added in OnStartUp before base disposal.
        /// </summary>
        public override void Dispose()
        {
            try {
                Application.RemoveMessageFilter(messageFilter);
            } catch (Exception) {
            }

            base.Dispose();
        }

        /// <summary>
        /// Watches every message in the application; a 513 message over the profile starts a drag,
        /// 512 messages while dragging resize the profile and 514 ends the drag.
        /// </summary>
        public class MessageFilter : IMessageFilter
        {
            public selviNor root;
            int dragOrigin;
            bool dragging;

            public MessageFilter(selviNor indicator) {
                root = indicator;
            }

            #region IMessageFilter Members

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == 513) {
                    if (IsOverProfile()) {
                        // Storing cursor X plus the width makes the new width origin minus cursor
                        // X, e.g. width 50 at cursor 700 gives origin 750, and moving to 670 gives
                        // width 80.
                        dragOrigin = Cursor.Position.X + root.vapWidth;
                        dragging = true;
                        root.ChartControl.Refresh();
                    }
                }

                if (m.Msg == 512 && dragging) {
                    // Never below 10 pixels; the right margin follows the width so the bars move
                    // aside.
                    root.vapWidth = Math.Max((dragOrigin - Cursor.Position.X), 10);
                    root.ChartControl.BarMarginRight = root.vapWidth + 4;
                    root.ChartControl.Refresh();

                    // Returning true keeps 512 messages from reaching their target while a drag is
                    // active.
                    return true;
                }

                if (m.Msg == 515) {
                    IsOverProfile();
                }

                if (m.Msg == 514 && dragging) {
                    root.ChartControl.Refresh();
                    dragging = false;
                }

                // Every other message passes on unchanged.
                return false;
            }

            #endregion

            /// <summary>
            /// True when the chart panel has focus and the cursor, in panel coordinates, is more
            /// than 40 pixels from the top, between the outline's first and last Y and within
            /// vapWidth of the panel's right edge; exceptions are printed and give false.
            /// </summary>
            private  bool IsOverProfile()
            {
                try {
                    if (!(root.ChartControl == null)) {
                        if (root.ChartControl.ChartPanel.Focused) {
                            Point cursorPoint = root.ChartControl.ChartPanel.PointToClient(new Point(Cursor.Position.X, Cursor.Position.Y));

                            if (cursorPoint.Y > 40) {
                                if (cursorPoint.Y > root.firstY && cursorPoint.Y < root.prevY || cursorPoint.Y > root.prevY && cursorPoint.Y < root.firstY) {
                                    if (cursorPoint.X > root.panelRight - root.vapWidth && cursorPoint.X < root.panelRight) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception ex) {
                    root.Print("Filter:" + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Per-profile maximum level volume, its price and the pixels-per-volume scale, rewritten
        /// on each AddVolume call for that profile.
        /// </summary>
        class ProfileStats
        {
            public double maxVolume;
            public double maxPrice;
            public double scale;

            public ProfileStats()
            {
            }
        }

        class DescendingComparer : IComparer<double>
        {
            #region IComparer<double> Members

            public DescendingComparer()
            {
            }

            /// <summary>
            /// Swapping the arguments reverses the default order, so larger prices sort first.
            /// </summary>
            public int Compare(double x, double y)
            {
                return y.CompareTo(x);
            }

            #endregion
        }

        /// <summary>
        /// Limits CalculationBarType in the property grid to the two names Initialize switches on.
        /// </summary>
        public class calcConverter : TypeConverter
        {
            public calcConverter()
            {
            }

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
                string [] list = new string [] {
                    "Ticks",
                    "Minutes"
                };
                return new StandardValuesCollection(list);
            }
        }

        /// <summary>
        /// Lets a Color go through XmlSerializer as an HTML color string plus an alpha byte.
        /// </summary>
        public class XmlColor
        {
            private Color color = Color.Black;

            #region Construction

            /// <summary>
            /// Default constructor is required by XmlSerializer
            /// </summary>
            public XmlColor()
            {
            }

            public XmlColor(Color c)
            {
                color = c;
            }

            #endregion

            #region Operators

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

            #endregion

            #region XmlAttributes

            [XmlAttribute]
            public String Web
            {
                get {
                    return ColorTranslator.ToHtml(color);
                }
                // ToHtml drops alpha, so the setter reapplies whatever Alpha is at that moment;
                // text that cannot be parsed yields black.
                set {
                    try {
                        if (Alpha == 255) {
                            color = ColorTranslator.FromHtml(value);
                        } else {
                            color = Color.FromArgb(Alpha, ColorTranslator.FromHtml(value));
                        }
                    } catch (Exception) {
                        color = Color.Black;
                    }
                }
            }

            [XmlAttribute]
            public Byte Alpha
            {
                get {
                    return color.A;
                }
                set {
                    if (value != color.A) {
                        color = Color.FromArgb(value, color);
                    }
                }
            }

            /// <summary>
            /// XmlSerializer calls ShouldSerializeAlpha, so Alpha is written only for colors that
            /// are not fully opaque.
            /// </summary>
            public bool ShouldSerializeAlpha()
            {
                return Alpha < 255;
            }

            #endregion
        }

        /// <summary>
        /// Offers the .wav file names in the install's sounds folder; the static cache is filled on
        /// the first call and shared by all instances, so files added later do not appear.
        /// </summary>
        public class WaveConverter : TypeConverter
        {
            private static string [] cachedFiles;

            public WaveConverter()
            {
            }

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
                string [] standardValues;
                if (!(cachedFiles == null)) {
                    standardValues = cachedFiles;
                } else {
                    string [] files = Directory.GetFiles(Core.InstallDir + "\\sounds" + @"\\", "*.wav");
                    StringCollection col = new StringCollection();
                    for (int i = 0; i < files.Length; i++) {
                        col.Add(Path.GetFileName(files [i]));
                    }
                    standardValues = new string [col.Count];
                    col.CopyTo(standardValues, 0);
                    cachedFiles = standardValues;
                }
                return new StandardValuesCollection(standardValues);
            }
        }

        /// <summary>
        /// Limits DrawStyle to the two texts Plot's switch handles.
        /// </summary>
        public class drawConverter : TypeConverter
        {
            public drawConverter()
            {
            }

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
                string [] list = new string [] {
                    "Bar",
                    "Line"
                };
                return new StandardValuesCollection(list);
            }
        }

        /// <summary>
        /// Limits MovingPeriodType to the four units OnStartUp converts.
        /// </summary>
        public class periodConverter : TypeConverter
        {
            public periodConverter()
            {
            }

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
                string [] list = new string [] {
                    "Days",
                    "Hours",
                    "Minutes",
                    "Seconds"
                };
                return new StandardValuesCollection(list);
            }
        }
        #region Properties

        /// <summary>
        /// Read in Initialize, where it picks the secondary series.
        /// </summary>
        [GridCategory("Parameters")]
        [Gui.Design.DisplayName("\t\tCalculationBase")]
        [TypeConverter(typeof(calcConverter))]
        public string CalculationBarType
        {
            get {
                return calculationBarType;
            }
            set {
                calculationBarType = value;
            }
        }

        [GridCategory("Parameters")]
        public int ShowLowVolume
        {
            get {
                return lowVolumePercent;
            }
            set {
                // Negative values become 0, which turns the low-volume lines off because no ratio
                // falls below 0 percent.
                lowVolumePercent = Math.Max(0, value);
            }
        }

        [GridCategory("Parameters")]
        public int MovingPeriodValue
        {
            get {
                return movingPeriodValue;
            }
            set {
                // At least 1, so the window is never zero length.
                movingPeriodValue = Math.Max(1, value);
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        [TypeConverter(typeof(periodConverter))]
        public string MovingPeriodType
        {
            get {
                return movingPeriodType;
            }
            set {
                movingPeriodType = value;
            }
        }

        [Description("")]
        [GridCategory("Sound")]
        [TypeConverter(typeof(WaveConverter))]
        public string Sound
        {
            get {
                return soundFile;
            }
            set {
                soundFile = value;
            }
        }

        [Description("")]
        [GridCategory("Sound")]
        public bool SignalAlert
        {
            get {
                return signalAlert;
            }
            set {
                signalAlert = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool ShowMaxVolume
        {
            get {
                return showMaxVolume;
            }
            set {
                showMaxVolume = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool HeatColor
        {
            get {
                return heatColor;
            }
            set {
                heatColor = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool ShowMaxLine
        {
            get {
                return showMaxLine;
            }
            set {
                showMaxLine = value;
            }
        }

        [Description("")]
        [GridCategory("Colors")]
        [Gui.Design.DisplayName("\t\tValueAreaColor")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color ValueAreaColor
        {
            get {
                return valueAreaColor;
            }
            set {
                valueAreaColor = value;
            }
        }

        /// <summary>
        /// Passed to Color.FromArgb as alpha, which accepts only 0 to 255; the setter does not
        /// clamp it.
        /// </summary>
        [Description("")]
        [Gui.Design.DisplayName("\tValueAreaColorAlpha")]
        [GridCategory("Colors")]
        public int ValueAreaColorAlpha
        {
            get {
                return valueAreaColorAlpha;
            }
            set {
                valueAreaColorAlpha = value;
            }
        }

        [GridCategory("Colors")]
        [Description("")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color VapColor
        {
            get {
                return vapColor;
            }
            set {
                vapColor = value;
            }
        }

        [GridCategory("Colors")]
        [Description("")]
        public int VapColorAlpha
        {
            get {
                return vapColorAlpha;
            }
            set {
                vapColorAlpha = value;
            }
        }

        /// <summary>
        /// Percent of the profile's total volume the value area must pass.
        /// </summary>
        [GridCategory("Parameters")]
        [Description("")]
        public int ValueAreaLevel
        {
            get {
                return valueAreaLevel;
            }
            set {
                valueAreaLevel = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool ShowValueArea
        {
            get {
                return showValueArea;
            }
            set {
                showValueArea = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool ShowVaHighLine
        {
            get {
                return showVaHighLine;
            }
            set {
                showVaHighLine = value;
            }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public bool ShowVaLowLine
        {
            get {
                return showVaLowLine;
            }
            set {
                showVaLowLine = value;
            }
        }
        /// <summary>
        /// The first plot's series, filled with the highest-volume price.
        /// </summary>
        [Browsable(false)]	// this line prevents the data series from being displayed in the indicator properties dialog, do not remove
        [XmlIgnore()]		// this line ensures that the indicator can be saved/recovered as part of a chart template, do not remove
        public DataSeries VapMax
        {
            get {
                return Values [0];
            }
        }

        [GridCategory("Parameters")]
        [Description("")]
        public int VAPwidth
        {
            get {
                return vapWidth;
            }
            set {
                // At least 1; MessageFilter enforces its own minimum of 10 while dragging.
                vapWidth = Math.Max(1, value);
            }
        }

        [GridCategory("Parameters")]
        [TypeConverter(typeof(drawConverter))]
        public string DrawStyle
        {
            get {
                return drawStyle;
            }
            set {
                // Choosing Line turns heat coloring off, since Plot applies it only in Bar style.
                if (value == "Line") {
                    heatColor = false;
                }
                drawStyle = value;
            }
        }
		#endregion
    }
}
