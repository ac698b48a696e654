/*
 * Turns live order-flow levels from a MarketDeltaMini instance into chart zones and alerts. The
 * levels are block zones and stacked imbalances, each on the bid and ask side. Once per new
 * real-time bar, OnBarUpdate asks for the levels of the bar that just finished, stores each
 * non-empty list in one of four dictionaries keyed by bar index, and removes entries older than
 * their timeout. On every tick it plays a sound when the close crosses back over a stored zone's
 * padded bounds. Plot draws each stored level as a rectangle from its bar to the chart's right
 * edge. The displayedSignal string picks which family is alerted and drawn; it can be set from the
 * property grid or from a toolbar drop-down that OnStartUp adds and OnTermination removes.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion
using System.Windows.Forms;

namespace NinjaTrader.Indicator
{
    [Description("Enter the description of your new custom indicator here")]
    #region tordaVel

    public class tordaVel : Indicator
    {
        #region Variables

        /// <summary>
        /// Source of all zone and stacked-imbalance levels. OnStartUp creates it from askIncCount
        /// and bidDecCount and gives it both thresholds, and OnBarUpdate queries it with the index
        /// of the bar that just finished.
        /// </summary>
        private MarketDeltaMini mdm;

        /// <summary>
        /// Index of the bar whose levels are fetched next. When CurrentBar moves past it, that
        /// finished bar is queried, and then barIndex advances to CurrentBar.
        /// </summary>
        private int barIndex;
        /// <summary>
        /// Bar on which the last alert sounded. Every alert loop checks it, so at most one sound
        /// plays per bar, however many ticks or zones qualify.
        /// </summary>
        private int alertIndex;

        /// <summary>
        /// Scratch price bounds shared by all four alert loops. They are overwritten for each level
        /// checked, so only the last computed zone's bounds remain.
        /// </summary>
        private double blockZoneUpperLimit;
        private double blockZoneLowerLimit;

        /// <summary>
        /// Scratch pixel coordinates filled by Plot for the rectangle being drawn. The left X is
        /// the zone's own bar, and the right side is always bounds.Right.
        /// </summary>
        private int drawingUpperLimitY;
        private int drawingLowerLimitY;
        private int drawingLeftLimitX;
        /// <summary>
        /// Set by Plot for each level when blockZoneWidth &gt; 1. It starts at 1 for the zone's own
        /// bar and is compared with blockZoneWidth to decide whether the level is drawn.
        /// </summary>
        private int touchedBars;

        private bool toDraw;

        /// <summary>
        /// Holds the list returned by the last GetZones or GetIStack call. That same list object is
        /// stored as a dictionary value, so clearing it instead of reassigning it would empty the
        /// stored zone.
        /// </summary>
        private List<double> priceList = new List<double>();

        /// <summary>
        /// Block zone lifetime in seconds. OnStartUp replaces the default of 60 from
        /// BlockZoneTimeoutType and BlockZoneTimeoutValue, so the defaults of "Hours" and 4 give
        /// 14400.
        /// </summary>
        private int ZoneExpirationSeconds = 60;
        /// <summary>
        /// Stacked imbalance lifetime in seconds, derived in OnStartUp from StackedTimeoutType and
        /// StackedTimeoutValue in the same way.
        /// </summary>
        private int iStackExpirationSeconds = 60;

        /// <summary>
        /// Sells zones dictionary keeping track of created bar and level
        /// </summary>
        [XmlIgnore()]
        public Dictionary<int, List<double>> sellZones = new Dictionary<int, List<double>>();
        /// <summary>
        /// Buy zone dictionary keeping track of created bar and level
        /// </summary>
        [XmlIgnore()]
        public Dictionary<int, List<double>> buyZones = new Dictionary<int, List<double>>();
        /// <summary>
        /// Sell stacked imbalance dictionary keeping track of created bar and level
        /// </summary>
        [XmlIgnore()]
        public Dictionary<int, List<double>> sellIStack = new Dictionary<int, List<double>>();
        /// <summary>
        /// Buy stacked imbalance dictionary keeping track of created bar and level
        /// </summary>
        [XmlIgnore()]
        public Dictionary<int, List<double>> buyIStack = new Dictionary<int, List<double>>();

        /// <summary>
        /// Expired keys are gathered here and removed after each loop finishes. Removing entries
        /// from a Dictionary while enumerating it throws InvalidOperationException.
        /// </summary>
        private List<int> removeList = new List<int>();
        private List<double> blockPriceList = new List<double>();

        private bool refreshAll = true;

        /// <summary>
        /// Series created in Initialize and exposed through the BlockBounce property.
        /// </summary>
        private IntSeries blockBounce;

        #endregion

        #region Parameters
        //stacked imbalance zone

        [Description("Show buy, sell or both side of singals")]
        [GridCategory("StackedImbalance")]
        [Gui.Design.DisplayName("StackedSide")]
        [TypeConverter(typeof(blockConverter))]
        public string StackedSide
        {
            // Must be one of blockConverter's values. Plot draws buy stacked levels only for "Buy"
            // or "Both", and sell levels only for "Sell" or "Both".
            get { return stackedSide; }
            set { stackedSide = value; }
        }

        [GridCategory("StackedImbalance")]
        [Gui.Design.DisplayName("\tStackedLevels")]
        public int StackedLevels
        {
            // Height of a stacked zone in ticks. It is passed to GetIStack, and stackedLevels - 1
            // ticks are added above the level in both the alert bounds and the drawn box.
            get { return stackedLevels; }
            set { stackedLevels = value; }
        }

        [GridCategory("StackedImbalance")]
        [Gui.Design.DisplayName("MinStackSize")]
        public int MinStackSize
        {
            // Size argument passed to GetIStack for both the bid and the ask side.
            get { return minStackSize; }
            set { minStackSize = value; }
        }

        [Description("")]
        [GridCategory("StackedImbalance")]
        [Gui.Design.DisplayName("Threshold Buy(%)")]
        public int AskThreshold
        {
            // Copied into mdm once in OnStartUp; a change made later does not reach mdm until the
            // indicator restarts.
            get { return askThreshold; }
            set { askThreshold = value; }
        }

        [GridCategory("StackedImbalance")]
        [Description("")]
        [Gui.Design.DisplayName("Threshold Sell(%)")]
        public int BidThreshold
        {
            // Copied into mdm once in OnStartUp, like AskThreshold.
            get { return bidThreshold; }
            set { bidThreshold = value; }
        }

        [GridCategory("StackedImbalance")]
        public int StackedSellOpacity
        {
            // Alpha for the sell stacked fill, passed to Color.FromArgb. A value outside 0–255
            // throws there, and Plot's catch then skips the rest of that paint.
            get { return stackedSellOpacity; }
            set { stackedSellOpacity = value; }
        }

        [Description("")]
        [TypeConverter(typeof(periodConverter))]
        [GridCategory("StackedImbalance")]
        public string StackedTimeoutType
        {
            // Must be a periodConverter value. OnStartUp converts it together with
            // StackedTimeoutValue into iStackExpirationSeconds.
            get { return stackedTimeoutType; }
            set { stackedTimeoutType = value; }
        }

        [Description("Block zone expire after x days")]
        [GridCategory("StackedImbalance")]
        public int StackedTimeoutValue
        {
            // Count of StackedTimeoutType units. For example, 30 with "Minutes" gives 1800
            // seconds.
            get { return stackedTimeoutValue; }
            set { stackedTimeoutValue = value; }
        }

        [Description("")]
        [GridCategory("StackedImbalance")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color StackedSellBorder
        {
            get { return stackedSellBorder; }
            set { stackedSellBorder = value; }
        }

        [Description("")]
        [GridCategory("StackedImbalance")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color StackedSellBackground
        {
            get { return stackedSellBackground; }
            set { stackedSellBackground = value; }
        }

        [GridCategory("StackedImbalance")]
        public int StackedBuyOpacity
        {
            get { return stackedBuyOpacity; }
            set { stackedBuyOpacity = value; }
        }

        [Description("")]
        [GridCategory("StackedImbalance")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color StackedBuyBorder
        {
            get { return stackedBuyBorder; }
            set { stackedBuyBorder = value; }
        }

        [Description("")]
        [GridCategory("StackedImbalance")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color StackedBuyBackground
        {
            get { return stackedBuyBackground; }
            set { stackedBuyBackground = value; }
        }

        [GridCategory("StackedImbalance")]
        [Description("")]
        [Gui.Design.DisplayName("StackedAlert")]
        [TypeConverter(typeof(WaveConverter))]
        public string StackedSound
        {
            // Either "Disabled", which turns stacked alerts off, or a .wav file name listed by
            // WaveConverter. The file is played from Core.InstallDir\sounds\.
            get { return stackedSound; }
            set { stackedSound = value; }
        }

        [Description("Ticks around the stacked imbalance signal")]
        [GridCategory("StackedImbalance")]
        public int StackedFrame
        {
            // Ticks of padding added below the level and above the top of the stack, both when
            // testing alerts and when drawing.
            get { return stackedFrame; }
            set { stackedFrame = value; }
        }

        [Description("")]
        [TypeConverter(typeof(signalConverter))]
        [Category("\tParameters")]
        public string DisplayedSignal
        {
            // Also changed at run time by the toolbar drop-down. OnBarUpdate and Plot act only
            // when it equals "BlockZones" or "StackedImbalance".
            get { return displayedSignal; }
            set { displayedSignal = value; }
        }

        [GridCategory("Block")]
        [Description("Ticks around the block signal")]
        public int BlockFrame
        {
            // Ticks of padding added below a block level and above its top row, in both alert
            // bounds and drawn boxes.
            get { return blockFrame; }
            set { blockFrame = value; }
        }

        [GridCategory("Block")]
        [Description("Show buy, sell or both side of singals")]
        [TypeConverter(typeof(blockConverter))]
        [Gui.Design.DisplayName("BlockSide")]
        public string BlockSide
        {
            // "Buy", "Sell" or "Both". It filters only what Plot draws; block alerts check both
            // sides regardless.
            get { return blockSide; }
            set { blockSide = value; }
        }

        [Description("")]
        [GridCategory("Block")]
        [Gui.Design.DisplayName("BlockZoneAlert")]
        [TypeConverter(typeof(WaveConverter))]
        public string SignalSound
        {
            // Either "Disabled", which turns block zone alerts off, or a .wav file name played
            // from Core.InstallDir\sounds\.
            get { return signalSound; }
            set { signalSound = value; }
        }

        [Description("Blocks stacked continuously in the same row")]
        [GridCategory("Block")]
        [Gui.Design.DisplayName("\tBlockZoneHeight")]
        public int BlockZoneHeight
        {
            // Number of price rows a block spans. It is passed to GetZones, and BlockZoneHeight -
            // 1 ticks are added above the level when computing bounds.
            get { return blockZoneHeight; }
            set { blockZoneHeight = value; }
        }

        [Description("Blocks bar by bar")]
        [GridCategory("Block")]
        [Gui.Design.DisplayName("\t\tBlockZoneWidth")]
        public int BlockZoneWidth
        {
            // Number of bars that must carry the same level before Plot draws it. A value of 1 or
            // less skips that check, so every stored level is drawn.
            get { return blockZoneWidth; }
            set { blockZoneWidth = value; }
        }

        [Description("")]
        [TypeConverter(typeof(periodConverter))]
        [GridCategory("Block")]
        public string BlockZoneTimeoutType
        {
            // Must be a periodConverter value; it is converted with BlockZoneTimeoutValue into
            // ZoneExpirationSeconds in OnStartUp.
            get { return blockZoneTimeoutType; }
            set { blockZoneTimeoutType = value; }
        }

        [Description("Block zone expire after x days")]
        [GridCategory("Block")]
        [Gui.Design.DisplayName("BlockZoneTimeoutValue")]
        public int BlockZoneTimeoutValue
        {
            get { return blockZoneTimeoutValue; }
            set { blockZoneTimeoutValue = value; }
        }

        [GridCategory("Block")]
        public int BlockMinSellSize
        {
            // Size argument for the "bid" GetZones call, whose results fill sellZones.
            get { return blockMinSellSize; }
            set { blockMinSellSize = value; }
        }

        [GridCategory("Block")]
        public int BlockMinBuySize
        {
            // Size argument for the "ask" GetZones call, whose results fill buyZones.
            get { return blockMinBuySize; }
            set { blockMinBuySize = value; }
        }

        [GridCategory("BlockSell")]
        public int BlockSellOpacity
        {
            // Alpha for the sell block fill. Like the other opacities, it must lie in 0–255 for
            // Color.FromArgb.
            get { return blockSellOpacity; }
            set { blockSellOpacity = value; }
        }

        [Description("")]
        [GridCategory("BlockSell")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color BlockSellBorder
        {
            get { return blockSellBorder; }
            set { blockSellBorder = value; }
        }

        [Description("")]
        [GridCategory("BlockBuy")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color BlockBuyBorder
        {
            get { return blockBuyBorder; }
            set { blockBuyBorder = value; }
        }

        [Description("")]
        [GridCategory("BlockSell")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color BlockSellBackground
        {
            get { return blockSellBackground; }
            set { blockSellBackground = value; }
        }

        [Description("")]
        [GridCategory("BlockBuy")]
        [XmlElement(Type = typeof(XmlColor))]
        public Color BlockBuyBackground
        {
            get { return blockBuyBackground; }
            set { blockBuyBackground = value; }
        }

        [GridCategory("BlockBuy")]
        public int BlockBuyOpacity
        {
            get { return blockBuyOpacity; }
            set { blockBuyOpacity = value; }
        }

        /// <summary>
        /// Nested type holding a single bar index field.
        /// </summary>
        public class blockPack
        {
            public int bar;
        }
        #endregion

        protected override void Initialize()
        {
            blockBounce = new IntSeries(this);
            // Infinite look-back is needed because expiry reads Time[CurrentBar - key] for zones
            // that can be many bars old.
            MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
            // Runs OnBarUpdate on every tick. The alert checks therefore see the forming bar's
            // Close[0], and an alert can fire mid-bar.
            CalculateOnBarClose = false;
            Overlay = true;
        }

        protected override void OnStartUp()
        {
            // Built from the public count fields; both thresholds are assigned right after
            // construction.
            mdm = MarketDeltaMini(askIncCount, bidDecCount);

            mdm.AskThreshold = askThreshold;
            mdm.BidThreshold = bidThreshold;

            // Access the NinjaTrader charting toolbar; without a chart there is none
            ToolStrip strip = ChartControl == null ? null : ChartControl.Controls["tsrTool"] as ToolStrip;

            // Create separator for clarity
            ToolStripSeparator ts = new ToolStripSeparator();
            // The separator and the button share this name so that OnTermination can find both by
            // prefix and remove them.
            ts.Name = "brivaraOFzones";

            // The caption starts as the current displayedSignal. The entries come from
            // signalConverter, so every choice matches a string that OnBarUpdate and Plot compare
            // against.
            ToolStripDropDownButton button = new ToolStripDropDownButton(displayedSignal);
            button.Name = "brivaraOFzones";

            signalConverter converter = new signalConverter();
            foreach (string value in converter.GetStandardValues())
            {
                button.DropDownItems.Add(value);
            }
            button.DropDownItemClicked += new ToolStripItemClickedEventHandler(SignalButtonClick);

            // The items are always built, but they are attached only when a toolbar was found.
            if (strip != null)
            {
                strip.Items.Add(ts);
                strip.Items.Add(button);
            }

            // Converted once here, so timeout changes take effect only when the indicator starts
            // again.
            ZoneExpirationSeconds = convertTimeValueToInt(blockZoneTimeoutType, blockZoneTimeoutValue);
            iStackExpirationSeconds = convertTimeValueToInt(stackedTimeoutType, stackedTimeoutValue);
        }

        /// <summary>
        /// Turns a unit name and a count into seconds. Any unrecognised unit falls back to 60
        /// seconds. For example, ("Hours", 4) returns 14400 and ("Weeks", 4) returns 60.
        /// </summary>
        private int convertTimeValueToInt(string inputType, int inputValue)
        {
            switch (inputType)
            {
                case "Days":
                    // The arithmetic is int and unchecked; day counts above 24855 exceed the int
                    // range and wrap.
                    return inputValue * 60 * 60 * 24;
                case "Hours":
                    return inputValue * 60 * 60;
                case "Minutes":
                    return inputValue * 60;
                case "Seconds":
                    return inputValue;
                default:
                    break;
            }
            return 60;
        }

        private void SignalButtonClick(object sender, ToolStripItemClickedEventArgs e)
        {
            // Update the button text
            ToolStripDropDownButton button = sender as ToolStripDropDownButton;
            // The handler is attached only to the drop-down button, so sender is that button.
            button.Text = e.ClickedItem.Text;

            // Writing the backing field switches both the alert family in OnBarUpdate and the
            // drawn zones in Plot. Refresh repaints right away instead of waiting for the next
            // tick.
            displayedSignal = e.ClickedItem.Text;

            // Force a redraw
            ChartControl.Refresh();
        }

        protected override void OnBarUpdate()
        {
            // The alert tests read Close[1], so a few bars must exist first.
            if (CurrentBar < 2) return;
            // Only real-time bars are processed, so no zones are gathered from history; zones
            // appear only once the indicator runs live.
            if (Historical) return;

            # region add previous valid bars to the dictionary from next run

            // True on the first tick of each new bar, while barIndex still names the bar that just
            // finished. For example, on the first tick of bar 100 with barIndex 99, bar 99's
            // levels are stored under key 99, and barIndex becomes 100.
            if (CurrentBar != barIndex)
            {

                //add new zone level in dictionary

                priceList = mdm.GetZones(barIndex, blockMinSellSize, blockZoneHeight, "bid");
                // Only non-empty results get a key. In Plot's width check, a missing key therefore
                // means that bar had no level on that side.
                if (priceList.Count > 0)
                {
                    // Levels from the "bid" query are stored as sell zones, and those from the
                    // "ask" query as buy zones.
                    sellZones.Add(barIndex, priceList);
                }

                priceList = mdm.GetZones(barIndex, blockMinBuySize, blockZoneHeight, "ask");
                if (priceList.Count > 0)
                {
                    buyZones.Add(barIndex, priceList);
                }

                // Stacked imbalances are fetched with minStackSize and stackedLevels, on the same
                // bid-to-sell and ask-to-buy mapping.
                priceList = mdm.GetIStack(barIndex, minStackSize, stackedLevels, "bid");
                if (priceList.Count > 0)
                {
                    sellIStack.Add(barIndex, priceList);
                }

                priceList = mdm.GetIStack(barIndex, minStackSize, stackedLevels, "ask");
                if (priceList.Count > 0)
                {
                    buyIStack.Add(barIndex, priceList);
                }

                // Advanced before the expiry pass so that the next new bar triggers this block
                // again.
                barIndex = CurrentBar;

                //remove expired keys from dictionary
                removeList.Clear();
                foreach (KeyValuePair<int, List<double>> item in sellZones)
                {
                    // Converts the absolute bar index stored as the key into a bars-ago offset.
                    // For example, with CurrentBar 100 and key 95 this reads Time[5].
                    var candleBar = Time[CurrentBar - item.Key];
                    // An entry expires once its bar's time plus the lifetime is earlier than the
                    // current bar's time. For example, a bar stamped 10:00 with 14400 seconds is
                    // removed on the first new bar stamped after 14:00.
                    if (candleBar.AddSeconds(ZoneExpirationSeconds) < Time[0])
                    {
                        removeList.Add(item.Key);
                    }
                }

                foreach (var item in removeList)
                {
                    sellZones.Remove(item);
                }

                removeList.Clear();
                foreach (KeyValuePair<int, List<double>> item in buyZones)
                {
                    var candleBar = Time[CurrentBar - item.Key];
                    if (candleBar.AddSeconds(ZoneExpirationSeconds) < Time[0])
                    {
                        removeList.Add(item.Key);
                    }
                }

                foreach (var item in removeList)
                {
                    buyZones.Remove(item);
                }

                removeList.Clear();
                // Stacked entries use iStackExpirationSeconds instead of ZoneExpirationSeconds;
                // otherwise this matches the block zone pass.
                foreach (KeyValuePair<int, List<double>> item in sellIStack)
                {
                    var candleBar = Time[CurrentBar - item.Key];
                    if (candleBar.AddSeconds(iStackExpirationSeconds) < Time[0])
                    {
                        removeList.Add(item.Key);
                    }
                }

                foreach (var item in removeList)
                {
                    sellIStack.Remove(item);
                }

                removeList.Clear();
                foreach (KeyValuePair<int, List<double>> item in buyIStack)
                {
                    var candleBar = Time[CurrentBar - item.Key];
                    if (candleBar.AddSeconds(iStackExpirationSeconds) < Time[0])
                    {
                        removeList.Add(item.Key);
                    }
                }

                foreach (var item in removeList)
                {
                    buyIStack.Remove(item);
                }
            }

            #endregion

            #region evaluation stacked imbalance zones
            // Block alerts need both a sound selected and BlockZones displayed. They check buy and
            // sell zones alike, whatever BlockSide is set to.
            if (signalSound != "Disabled")
            {
                if (displayedSignal == "BlockZones")
                {
                    foreach (KeyValuePair<int, List<double>> item in sellZones)
                    {
                        var key = item.Key;
                        // An entry keyed to the bar now forming is skipped.
                        if (CurrentBar != key)
                            foreach (double price in item.Value)
                            {
                                // Once a sound has played on this bar, the remaining levels are
                                // skipped.
                                if (alertIndex != CurrentBar)
                                {
                                    // For example, with a level of 100, TickSize 0.25, BlockFrame
                                    // 4 and BlockZoneHeight 3, the upper bound is 100 + 1 + 0.5 =
                                    // 101.5 and the lower bound is 100 - 1 = 99.
                                    blockZoneUpperLimit = price + BlockFrame * TickSize + (BlockZoneHeight - 1) * TickSize;
                                    blockZoneLowerLimit = price - BlockFrame * TickSize;

                                    // && binds tighter than ||. The alert fires when the close
                                    // moves from at or above the upper bound to below it, or from
                                    // at or below the lower bound to above it. With the bounds 99
                                    // and 101.5, moving from 101.75 to 101.25 fires.
                                    if (Close[1] >= blockZoneUpperLimit && Close[0] < blockZoneUpperLimit ||
                                        Close[1] <= blockZoneLowerLimit && Close[0] > blockZoneLowerLimit)
                                    {
                                        alertIndex = CurrentBar;
                                        // The full path is the install folder, then sounds, then
                                        // the chosen file name.
                                        PlaySound(Core.InstallDir + @"\sounds\" + SignalSound);

                                    }
                                }
                            }
                    }
                    // Buy zones use the same bounds and crossing test as sell zones, and they
                    // share the same one-alert-per-bar guard.
                    foreach (KeyValuePair<int, List<double>> item in buyZones)
                    {
                        var key = item.Key;
                        if (CurrentBar != key)
                            foreach (double price in item.Value)
                            {
                                if (alertIndex != CurrentBar)
                                {
                                    blockZoneUpperLimit = price + BlockFrame * TickSize + (BlockZoneHeight - 1) * TickSize;
                                    blockZoneLowerLimit = price - BlockFrame * TickSize;

                                    if (Close[1] >= blockZoneUpperLimit && Close[0] < blockZoneUpperLimit ||
                                        Close[1] <= blockZoneLowerLimit && Close[0] > blockZoneLowerLimit)
                                    {
                                        alertIndex = CurrentBar;
                                        PlaySound(Core.InstallDir + @"\sounds\" + SignalSound);

                                    }
                                }
                            }
                    }
                }
            }

            // Stacked imbalance alerts need stackedSound set and StackedImbalance displayed.
            if (stackedSound != "Disabled")
            {
                if (displayedSignal == "StackedImbalance")
                {
                    foreach (KeyValuePair<int, List<double>> item in sellIStack)
                    {
                        var key = item.Key;
                        if (CurrentBar != key)
                            foreach (double price in item.Value)
                            {
                                if (alertIndex != CurrentBar)
                                {
                                    // For example, with a level of 50, TickSize 0.25, StackedFrame
                                    // 1 and stackedLevels 4, the upper bound is 50 + 0.25 + 0.75 =
                                    // 51 and the lower bound is 49.75.
                                    blockZoneUpperLimit = price + StackedFrame * TickSize + (stackedLevels - 1) * TickSize;
                                    blockZoneLowerLimit = price - StackedFrame * TickSize;

                                    if (Close[1] >= blockZoneUpperLimit && Close[0] < blockZoneUpperLimit ||
                                        Close[1] <= blockZoneLowerLimit && Close[0] > blockZoneLowerLimit)
                                    {
                                        alertIndex = CurrentBar;
                                        PlaySound(Core.InstallDir + @"\sounds\" + stackedSound);

                                    }
                                }
                            }
                    }
                    // Buy stacked levels use the same bounds and test as sell stacked levels, and
                    // they share the one-alert-per-bar guard.
                    foreach (KeyValuePair<int, List<double>> item in buyIStack)
                    {
                        var key = item.Key;
                        if (CurrentBar != key)
                            foreach (double price in item.Value)
                            {
                                if (alertIndex != CurrentBar)
                                {
                                    blockZoneUpperLimit = price + StackedFrame * TickSize + (stackedLevels - 1) * TickSize;
                                    blockZoneLowerLimit = price - StackedFrame * TickSize;

                                    if (Close[1] >= blockZoneUpperLimit && Close[0] < blockZoneUpperLimit ||
                                        Close[1] <= blockZoneLowerLimit && Close[0] > blockZoneLowerLimit)
                                    {
                                        alertIndex = CurrentBar;
                                        PlaySound(Core.InstallDir + @"\sounds\" + stackedSound);

                                    }
                                }
                            }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Puts a comma before every value. For example, [1.5, 2] gives ",1.5,2", and an empty list
        /// gives "".
        /// </summary>
        private string printList(List<double> inputList)
        {
            string res = "";
            foreach (double d in inputList)
            {
                res =  res + "," + d.ToString() ;
            }
            return res;
        }

        public override void Plot(Graphics g, Rectangle bounds, double min, double max)
        {
            try
            {
                // Block zones are drawn only in BlockZones mode, and each side is filtered by
                // blockSide.
                if (displayedSignal == "BlockZones")
                {
                    if (blockSide == "Buy" || blockSide == "Both")
                        foreach (KeyValuePair<int, List<double>> item in buyZones)
                        {
                            var key = item.Key;
                            if (CurrentBar != key)
                            {
                                // Pixel X of the bar the zone came from. The box is bounds.Right -
                                // X wide, so it reaches the right edge of the chart.
                                drawingLeftLimitX = ChartControl.GetXByBarIdx(BarsArray[0], key);
                                foreach (double price in item.Value)
                                {
                                    // This local variable shadows the toDraw field for the rest of
                                    // the loop body.
                                    bool toDraw = true;

                                    // version 5.30 as it does not has an indicator available to decide whether the zone is actually developing until the next bar
                                    // this block of code evaluates the frequency of the zone across the very next bar to understand is the zone is a block which developes along one ore more bars
                                    if (blockZoneWidth > 1)
                                    {
                                        // Looks back over the blockZoneWidth - 1 bars before the
                                        // zone's bar and counts those that hold exactly the same
                                        // price, compared with ==. The walk stops at the first bar
                                        // with no buy entry. For example, with width 3 and key 50,
                                        // bars 49 and 48 are checked, and the level is drawn only
                                        // if both contain it, giving a count of 3.
                                        toDraw = false;
                                        touchedBars = 1;
                                        for (int i = key - 1; i > key - blockZoneWidth; i--)
                                        {
                                            if (!buyZones.ContainsKey(i))
                                            {
                                                break;
                                            }
                                            foreach (double result in buyZones[i])
                                            {
                                                if (result == price)
                                                {
                                                    touchedBars++;
                                                    break;
                                                }
                                            }
                                        }

                                        // A single checked bar that is missing the level or holds
                                        // other levels leaves the count short, so the level is not
                                        // drawn.
                                        if (touchedBars == blockZoneWidth)
                                        {
                                            toDraw = true;
                                        }
                                    }

                                    if (toDraw)
                                    {
                                        // Screen Y grows downward, so the upper price maps to the
                                        // smaller Y. The rectangle height lowerY - upperY is then
                                        // positive.
                                        drawingUpperLimitY = ChartControl.GetYByValue(this, price + BlockFrame * TickSize + (BlockZoneHeight - 1) * TickSize);
                                        drawingLowerLimitY = ChartControl.GetYByValue(this, price - BlockFrame * TickSize);

                                        // The opacity becomes the fill's alpha. The using blocks
                                        // release each GDI brush and pen after a single draw.
                                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(blockBuyOpacity, blockBuyBackground)))
                                            g.FillRectangle(brush, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);

                                        using (Pen pen = new Pen(blockBuyBorder))
                                            g.DrawRectangle(pen, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);
                                    }
                                }
                            }
                        }
                    // Sell block zones follow the same width check and geometry as buy zones, but
                    // search sellZones and use the sell colours.
                    if (blockSide == "Sell" || blockSide == "Both")
                        foreach (KeyValuePair<int, List<double>> item in sellZones)
                        {
                            var key = item.Key;
                            if (CurrentBar != key)
                            {
                                drawingLeftLimitX = ChartControl.GetXByBarIdx(BarsArray[0], key);
                                foreach (double price in item.Value)
                                {
                                    bool toDraw = true;

                                    // version 5.30 as it does not has an indicator available to decide whether the zone is actually developing until the next bar
                                    // this block of code evaluates the frequency of the zone across the very next bar to understand is the zone is a block which developes along one ore more bars
                                    if (blockZoneWidth > 1)
                                    {
                                        toDraw = false;
                                        touchedBars = 1;
                                        for (int i = key - 1; i > key - blockZoneWidth; i--)
                                        {
                                            if (!sellZones.ContainsKey(i))
                                            {
                                                break;
                                            }
                                            foreach (double result in sellZones[i])
                                            {
                                                if (result == price)
                                                {
                                                    touchedBars++;
                                                    break;
                                                }
                                            }
                                        }

                                        if (touchedBars == blockZoneWidth)
                                        {
                                            toDraw = true;
                                        }
                                    }

                                    if (toDraw)
                                    {
                                        drawingUpperLimitY = ChartControl.GetYByValue(this, price + BlockFrame * TickSize + (BlockZoneHeight - 1) * TickSize);
                                        drawingLowerLimitY = ChartControl.GetYByValue(this, price - BlockFrame * TickSize);

                                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(blockSellOpacity, blockSellBackground)))
                                            g.FillRectangle(brush, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);

                                        using (Pen pen = new Pen(blockSellBorder))
                                            g.DrawRectangle(pen, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);
                                    }
                                }
                            }
                        }
                }
                if (displayedSignal == "StackedImbalance")
                {
                    if (stackedSide == "Buy" || stackedSide == "Both")
                        foreach (KeyValuePair<int, List<double>> item in buyIStack)
                        {
                            var key = item.Key;
                            if (CurrentBar != key)
                            {
                                drawingLeftLimitX = ChartControl.GetXByBarIdx(BarsArray[0], key);
                                foreach (double price in item.Value)
                                {
                                    // Stacked zones have no width check, so every stored level
                                    // except those on the current bar is drawn.
                                    bool toDraw = true;

                                    if (toDraw)
                                    {
                                        // Same geometry as block zones, with StackedFrame and
                                        // stackedLevels replacing BlockFrame and BlockZoneHeight.
                                        drawingUpperLimitY = ChartControl.GetYByValue(this, price + StackedFrame * TickSize + (stackedLevels - 1) * TickSize);
                                        drawingLowerLimitY = ChartControl.GetYByValue(this, price - StackedFrame * TickSize);

                                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(stackedBuyOpacity, stackedBuyBackground)))
                                            g.FillRectangle(brush, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);

                                        using (Pen pen = new Pen(stackedBuyBorder))
                                            g.DrawRectangle(pen, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);
                                    }
                                }
                            }
                        }
                    if (stackedSide == "Sell" || stackedSide == "Both")
                        foreach (KeyValuePair<int, List<double>> item in sellIStack)
                        {
                            var key = item.Key;
                            if (CurrentBar != key)
                            {
                                drawingLeftLimitX = ChartControl.GetXByBarIdx(BarsArray[0], key);
                                foreach (double price in item.Value)
                                {
                                    bool toDraw = true;

                                    if (toDraw)
                                    {
                                        drawingUpperLimitY = ChartControl.GetYByValue(this, price + StackedFrame * TickSize + (stackedLevels - 1) * TickSize);
                                        drawingLowerLimitY = ChartControl.GetYByValue(this, price - StackedFrame * TickSize);

                                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(stackedSellOpacity, stackedSellBackground)))
                                            g.FillRectangle(brush, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);

                                        using (Pen pen = new Pen(stackedSellBorder))
                                            g.DrawRectangle(pen, drawingLeftLimitX, drawingUpperLimitY, bounds.Right - drawingLeftLimitX, drawingLowerLimitY - drawingUpperLimitY);
                                    }
                                }
                            }
                        }
                }
                // Lets the base class render any regular plots after the zone rectangles.
                base.Plot(g, bounds, min, max);
            }
            catch (Exception e)
            {
                // Any exception during drawing is printed to the output window, and the rest of
                // this paint is skipped.
                Print("Error@Plot:" + e.Message);
            }
        }

        #region other

        public override string ToString()
        {
            // With the default settings this returns "tordaVel(20,20,1,3)".
            return GetType().Name + "(" + blockMinBuySize + "," + blockMinSellSize + "," + blockZoneWidth + "," + blockZoneHeight + ")";
        }

        #endregion

        protected override void OnTermination()
        {
            try
            {
                if (ChartControl != null)
                {
                    // The toolbar is looked up again by name rather than kept from OnStartUp.
                    var strip = ChartControl.Controls["tsrTool"] as ToolStrip;
                    List<ToolStripItem> itemsForRemoval = new List<ToolStripItem>();

                    // Matching items are collected first, because removing from Items while
                    // enumerating it would throw.
                    foreach (ToolStripItem tsi in strip.Items)
                    {
                        // This matches both the separator and the drop-down button, since they
                        // share the same name.
                        if (tsi.Name.StartsWith("brivaraOFzones"))
                        {
                            itemsForRemoval.Add(tsi);
                        }
                    }

                    foreach (ToolStripItem tsi in itemsForRemoval)
                    {
                        strip.Items.Remove(tsi);
                    }
                }
            }
            catch (Exception e)
            {

            }
        }


        /// <summary>
        /// Hidden from the property grid and skipped by XML serialization, so it is reachable only
        /// from code.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public IntSeries BlockBounce
        {
            get { return blockBounce; }
        }

        // converts a color to its argb string
        private string ColorToString(Color color)
        {
            // Packs the four channels into one int and writes it as decimal text. For example,
            // Color.Red becomes "-65536".
            return color.ToArgb().ToString();
        }
        // converts an argb string back to a color
        private Color StringToColor(string property) 
        {
            // Reverses ColorToString. Convert.ToInt32 throws FormatException on non-numeric text.
            return Color.FromArgb(Convert.ToInt32(property));
        }

        #region Properties
        private int stackedLevels = 4;
        private int minStackSize = 50;
        private int askThreshold = 150;
        private int bidThreshold = 150;
        private int stackedSellOpacity = 100;
        /// <summary>
        /// These two public counts are passed to the MarketDeltaMini constructor in OnStartUp.
        /// </summary>
        public int bidDecCount = 3;
        public int askIncCount = 3;
        public int minNegDelta = 1;
        public int minPosDelta = 1;
        public int breakdownCot = 50;
        public int declineCot = 50;
        public int increaseCot = 50;

        private int blockFrame = 4;
        private string blockSide = "Both";
        /// <summary>
        /// Block alerts are off by default until a .wav file is chosen.
        /// </summary>
        private string signalSound = "Disabled";
        private int blockZoneHeight = 3;
        /// <summary>
        /// The default width of 1 draws every stored block level without the look-back check.
        /// </summary>
        private int blockZoneWidth = 1;
        private string blockZoneTimeoutType = "Hours";
        private int blockZoneTimeoutValue = 4;
        private int blockMinSellSize = 20;
        private int blockMinBuySize = 20;
        private int blockSellOpacity = 100;
        private Color blockSellBorder = Color.Red;
        private Color blockBuyBorder = Color.Green;
        private Color blockSellBackground = Color.Red;
        private Color blockBuyBackground = Color.Green;
        private int blockBuyOpacity = 100;

        private string stackedSide = "Both";
        private int stackedFrame = 1;
        private string stackedTimeoutType = "Hours";
        private int stackedTimeoutValue = 4;
        private Color stackedSellBorder = Color.Red;
        private Color stackedSellBackground = Color.Red;
        private Color stackedBuyBorder = Color.Green;
        private Color stackedBuyBackground = Color.Green;
        private string stackedSound = "Disabled";
        private int stackedBuyOpacity = 100;

        /// <summary>
        /// Block zones are shown by default; the toolbar and the grid can switch the mode to
        /// StackedImbalance or Nothing.
        /// </summary>
        private string displayedSignal = "BlockZones";
        #endregion



        /// <summary>
        /// Lists the only unit names the grid accepts. They must match convertTimeValueToInt's
        /// cases exactly, or the timeout falls back to 60 seconds.
        /// </summary>
        public class periodConverter : TypeConverter
        {
            // Methods
            public periodConverter()
            {
            }

            public override bool GetStandardValuesSupported(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(
                ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(new string[]
                  {
                    "Days","Hours","Minutes","Seconds"


                  });
            }
        }
        /// <summary>
        /// Also supplies the toolbar drop-down entries in OnStartUp. "Nothing" matches neither
        /// branch, so that choice stops all alerts and drawing.
        /// </summary>
        public class signalConverter : TypeConverter
        {
            // Methods
            public signalConverter()
            {
            }

            public override bool GetStandardValuesSupported(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(
                ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(new string[]
                  {
                    "BlockZones","StackedImbalance","Nothing"
                  });
            }
        }
        /// <summary>
        /// Restricts BlockSide and StackedSide to the three strings that Plot compares against.
        /// </summary>
        public class blockConverter : TypeConverter
        {
            // Methods
            public blockConverter()
            {
            }

            public override bool GetStandardValuesSupported(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(
                ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(new string[]
                  {
                    "Buy","Sell","Both"
                  });
            }
        }
        /// <summary>
        /// Exclusive list of three direction choices for any property that names this converter.
        /// </summary>
        public class barConverter : TypeConverter
        {
            // Methods
            public barConverter()
            {
            }

            public override bool GetStandardValuesSupported(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(
                ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(
                ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(new string[]
                  {
                    "Up","Down","Anything"
                  });
            }
        }
        #region Color Converter

        /// <summary>
        /// A class to allow the serialization for System.Drawing.Color
        /// </summary>
        public class XmlColor
        {
            /// <summary>
            /// Black is used until a color is assigned, and also when Web text cannot be parsed.
            /// </summary>
            private Color theColor = Color.Black;

            public XmlColor()
            {
            }
            public XmlColor(Color c)
            {
                theColor = c;
            }

            public Color ToColor()
            {
                return theColor;
            }

            public void FromColor(Color c)
            {
                theColor = c;
            }

            /// <summary>
            /// These implicit conversions let Color and XmlColor values be assigned to each other
            /// directly.
            /// </summary>
            public static implicit operator Color(XmlColor x)
            {
                return x.ToColor();
            }
            public static implicit operator XmlColor(Color c)
            {
                return new XmlColor(c);
            }

            /// <summary>
            /// The HTML form carries no alpha, which is why transparency is stored in the separate
            /// Alpha attribute.
            /// </summary>
            [XmlAttribute]
            public string Web
            {
                get
                {
                    return System.Drawing.ColorTranslator.ToHtml(theColor);
                }
                set
                {
                    try
                    {
                        // The alpha is taken from the current color. If Alpha was set to less than
                        // 255 before Web, that transparency is kept; otherwise the parsed color is
                        // used as it is.
                        if (Alpha == 255)
                            theColor = System.Drawing.ColorTranslator.FromHtml(value);
                        else
                            theColor = Color.FromArgb(Alpha, System.Drawing.ColorTranslator.FromHtml(value));
                    }
                    catch (Exception)
                    {
                        // Text that ColorTranslator cannot parse resets the color to black.
                        theColor = Color.Black;
                    }
                }
            }
            [XmlAttribute]
            public byte Alpha
            {
                get { return theColor.A; }
                set
                {
                    // Color.FromArgb(alpha, color) keeps the RGB channels and replaces only the
                    // alpha.
                    if (value != theColor.A)
                        theColor = Color.FromArgb(value, theColor);
                }
            }

            /// <summary>
            /// XmlSerializer calls ShouldSerialize methods named after a member, so Alpha is
            /// written only for colors that are not fully opaque.
            /// </summary>
            public bool ShouldSerializeAlpha()
            {
                return Alpha < 255;
            }
        }
        #endregion

        public class WaveConverter : TypeConverter
        {
            /// <summary>
            /// Static, so one list built on first use serves every converter instance. Wave files
            /// added later are not listed until the process restarts.
            /// </summary>
            private static string[] values;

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
                if (values == null)
                {
                    // Only .wav files in the install folder's sounds directory are listed. File
                    // names without their folder are what PlaySound later appends.
                    string[] fileNames = Directory.GetFiles(NinjaTrader.Cbi.Core.InstallDir + @"\sounds\\", "*.wav");

                    StringCollection fileNameCol = new StringCollection();

                    for (int i = 0; i < fileNames.Length; i++)
                        fileNameCol.Add(Path.GetFileName(fileNames[i]));

                    // Slot 0 is reserved for "Disabled". For example, two wave files give {
                    // "Disabled", a.wav, b.wav }.
                    string[] newValues = new string[fileNameCol.Count + 1];
                    fileNameCol.CopyTo(newValues, 1);

                    newValues[0] = "Disabled";

                    values = newValues;
                }

                return new TypeConverter.StandardValuesCollection(values);
            }
        }
    }
    #endregion
}
