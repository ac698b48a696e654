/*
 * A NinjaTrader chart indicator that tests each bar for up to three kinds of signal (a two-bar
 * combined reversal, a single-bar signal and a bounce off stored block levels) using series and
 * methods of a MarketDeltaMini instance. Each kind writes 1 for long, -1 for short or 0 into its
 * own IntSeries and can play a .wav sound on live bars. OnStartUp must run before OnBarUpdate,
 * because it creates the MarketDeltaMini and counts the enabled kinds into enabledTypes.
 * OnBarUpdate fills the series and counts hits per update, and Plot reads the series back to draw
 * one row of rounded boxes per enabled kind under each visible bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader;
using System.Xml;

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.Indicator
{
    /// <summary>
    /// Enter the description of your new custom indicator here
    /// </summary>
    [Description("Enter the description of your new custom indicator here")]
    public class minonorReverseSignal : Indicator
    {
		#region Variables
			/// <summary>
			/// Created in OnStartUp; every signal test reads its Delta, BidDec, AskInc, CotPos,
			/// TopBid, BottomAsk and imbalance series, and the block test calls its GetMaxBlock.
			/// </summary>
			private MarketDeltaMini marketDelta;
			/// <summary>
			/// Number of signal kinds switched on, from 0 to 3. It decides when the "all" sounds
			/// play and how many rows Plot divides the panel into.
			/// </summary>
			private int enabledTypes = 0;
			/// <summary>
			/// This and the other ...SoundBar fields each guard one sound in OnBarUpdate by holding
			/// the CurrentBar at which that sound last played.
			/// </summary>
			private int shortSoundBar = 0;
			private int longHits = 0;
			private int shortHits = 0;
			private int singleShortSoundBar = 0;
			private int blockLongSoundBar = 0;
			private int blockShortSoundBar = 0;
			private int allShortSoundBar = 0;
			private int allLongSoundBar = 0;
			private int paintedBar = 0;
			private int singleLongSoundBar = 0;
			private int longSoundBar = 0;
			/// <summary>
			/// Time read back from the oldest stored block level and compared with the current bar
			/// time to expire that level.
			/// </summary>
			private DateTime historyTime;
			/// <summary>
			/// Cleared on every block update and set when any stored level is touched: upBlock by
			/// the bar's high (short), dnBlock by its low (long).
			/// </summary>
			private bool upBlock=false;
			private bool dnBlock=false;
			/// <summary>
			/// Layout values recomputed for each painted bar in Plot; they carry nothing from one
			/// bar to the next.
			/// </summary>
			private int indSize = 0;
			private int indHeight = 0;
			private int indStart = 0;
			private int indTop = 0;
			private int indBottom = 0;
			private int indHalf = 0;
			private int indY = 0;
			/// <summary>
			/// Per-bar signal values: 1 long, -1 short, 0 none. They are exposed read-only through
			/// BlockBounce, Single and Combined.
			/// </summary>
			private IntSeries	blockBounce;
			private IntSeries	single;
			private IntSeries	combined;
			private bool switchCombined = false;
			private bool switchSingle = false;
			
		#endregion
		
		#region Standards

        /// <summary>
        /// Stored block levels, each a "time_price" string built from a bar's Time and Close. New
        /// levels are appended, so index 0 is the oldest and the first to expire.
        /// </summary>
        private List<string> strLvList = new List<string>();
        private StringFormat	sf;
        private Color indColor = Color.Gray;
        /// <summary>
        /// Refilled for each painted bar with one colour per enabled kind, in the order Single,
        /// Combined, Block; Plot draws row i with entry i.
        /// </summary>
        private List<Color> indColors = new List<Color>();
        /// <summary>
        /// Pixel margin; Plot takes twice this from the panel height to get the drawing height.
        /// </summary>
        private int indItemSpace = 5;
		#endregion

#region Input Variable
		/// <summary>
		/// Passed to MarketDeltaMini in OnStartUp, ask count first; the property setters keep both
		/// at 2 or more.
		/// </summary>
		public int	bidDecCount = 3;
		public int	askIncCount = 3;
		public int	minNegDelta = 1;
		public int	minPosDelta = 1;
		/// <summary>
		/// CotPos limits for the combined signal; breakdownCot is shared by the long and short
		/// tests, and a value of 0 switches its check off.
		/// </summary>
		public int	breakdownCot = 50;
		public int	declineCot = 50;
		public int	increaseCot = 50;
		
#endregion

#region Parameters
		private bool	block = true;
        private string allLongSound="Disabled";
		private string allShortSound="Disabled";
        private string longSound="Disabled";
		private string shortSound="Disabled";
        /// <summary>
        /// blockWall is a distance in ticks either side of a level, blockTimeout an age in days,
        /// and minBlockSize the GetMaxBlock value a bar must exceed to store a level.
        /// </summary>
        private int	blockWall = 1;
        private int	blockTimeout = 1;
        private int	minBlockSize = 20;
		
#endregion
#region Colors
		private Color blockLong=Color.LimeGreen;
        /// <summary>
        /// Copied to MarketDeltaMini only in OnStartUp, so later changes have no effect until it
        /// runs again.
        /// </summary>
        private int	askThreshold = 300;
        private int	bidThreshold = 300;
		private Color blockShort=Color.Red;
        private string blockLongSound="Disabled";
		private string blockShortSound="Disabled";
		private Color reverseLong=Color.LimeGreen;
		private Color reverseShort=Color.Red;
		
#endregion

#region Parameters
		/// <summary>
		/// Direction filters taking "Up", "Down" or "Anything": the current settings apply to bar 1
		/// (reversal bar), the previous settings to bar 2 (break bar).
		/// </summary>
		private string currentLong="Up";
		private string previousLong="Down";
		/// <summary>
		/// When false, the lower-low or higher-high test of the combined signal is skipped.
		/// </summary>
		private bool lowerLow=true; 
		/// <summary>
		/// When false, the BidDec or AskInc requirement is skipped in all three signal kinds.
		/// </summary>
		private bool bidDecreaseEnabled=true;
		private string currentShort="Down";
		private string previousShort="Up";
		private bool higherHigh=true;
		private bool askIncreaseEnabled=true;
		/// <summary>
		/// Single-signal CotPos limits; unlike the combined limits, 0 does not switch the check
		/// off.
		/// </summary>
		public int singleDeclineCot = 50;
		public int singleIncreaseCot = 50;
		private Color singleLong=Color.LimeGreen;
		private Color singleShort=Color.Red;
		private string singleLongSound="Disabled";
		private string singleShortSound="Disabled";

#endregion

        /// <summary>
        /// Runs before OnStartUp. With CalculateOnBarClose false, OnBarUpdate is called on every
        /// incoming tick of a live bar and not only at its close. Overlay false puts the indicator
        /// in its own panel.
        /// </summary>
        protected override void Initialize()
        {
			blockBounce = new IntSeries(this);
            // The signal series keep every bar, so Plot can read any bar the chart is scrolled to.
            MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
            CalculateOnBarClose 	= false;	
			single = new IntSeries(this);
            combined = new IntSeries(this);
			Overlay				= false;
        }
        protected override void OnStartUp()
        {
			// The signal kinds are counted only here, so switching one on or off later does not
			// change the row count Plot uses.
			marketDelta = MarketDeltaMini(askIncCount, bidDecCount);
			marketDelta.BidThreshold = bidThreshold;
			marketDelta.AskThreshold = askThreshold;
			sf = new StringFormat();
			sf.Alignment= StringAlignment.Center;
			sf.LineAlignment = StringAlignment.Center;
			if (switchCombined == true)
			{
				enabledTypes++;
			}
			if (switchSingle == true)
			{
				enabledTypes += 1;
			}
			if(block == true)
			{
				enabledTypes += 1;
			}
		}
        protected override void OnBarUpdate()
        {
            // The combined tests read bar 1 as the reversal bar and bar 2 as the break bar, so at
            // least two earlier bars must exist.
            if(CurrentBar<2)return;
			// Per-update counts of long and short hits. Each enabled type adds at most one, so they
			// range from 0 to enabledTypes.
			longHits=0;
			shortHits=0;
			if (switchCombined == true)
			{
				// Keeps a signal set on an earlier tick of this bar and otherwise writes 0, so
				// every bar has a value for Plot. Once a bar holds 1 or -1, later ticks do not
				// clear it.
				if(this.combined[0]!=1 && this.combined[0]!=-1){this.combined.Set(0);}
				// The long chain requires, in order: bar 1 matches CurrentLong, bar 1 makes a
				// lower low (unless switched off), bar 2 matches PreviousLong with delta below
				// -minNegDelta, BidDec on bar 1 (unless switched off), then both CotPos limits.
				// With minNegDelta 1, Delta[2] must be -2 or lower.
				if(reversalBarMatches(this.currentLong))
				{
					if(isLowerLow()|| !this.lowerLow)
					{
                        if (breakBarMatches(this.previousLong) && marketDelta.Delta[2] < -minNegDelta)
                        {
                            if (marketDelta.BidDec[1] || !this.bidDecreaseEnabled)
							{
								if (declineCot == 0 || marketDelta.CotPos[1] < declineCot)
								{
	                                if(breakdownCot == 0 || marketDelta.CotPos[2] < breakdownCot)
									{
	                                this.combined.Set(1);
									longHits++;
									
	                                // longSoundBar holds the bar index of the last long sound, so
	                                // the sound plays at most once per bar despite updates on every
	                                // tick. It is never played on historical bars.
	                                if(!this.Historical && longSoundBar!=this.CurrentBar && this.longSound!="Disabled"){
										longSoundBar=this.CurrentBar;
	                                    this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.longSound);}
									}
								}
                            }
                        }
					}
				}
	
				// Mirror of the long chain. CotPos is measured from 100 here, so a CotPos of 70
				// gives 30, which passes a limit of 50. If both chains pass on one update, -1 is
				// written last and wins, and both hit counts rise.
				if(reversalBarMatches(this.currentShort))
				{
					if(isHigherHigh()|| !this.higherHigh)
					{
                        if (breakBarMatches(this.previousShort) && marketDelta.Delta[2] > minPosDelta)
                        {
                            if (marketDelta.AskInc[1] || !this.askIncreaseEnabled)
							{
								if (increaseCot == 0 || 100d - marketDelta.CotPos[1] < increaseCot)
								{
	                                if(breakdownCot == 0 || 100d - marketDelta.CotPos[2] < breakdownCot)
									{
	                                if(!this.Historical && shortSoundBar!=this.CurrentBar && this.shortSound!="Disabled"){
										shortSoundBar=this.CurrentBar;
	                                    this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.shortSound);}
	                                this.combined.Set(-1);
									shortHits++;
									}
								}
                            }
                        }
					}
				}
			}

			if (switchSingle == true)
			{
				if(this.single[0]!=1 && this.single[0]!=-1){this.single.Set(0);}
	                // Long needs BidDec on the current bar (unless switched off), a BottomAsk of 0
	                // and CotPos below singleDeclineCot. It reads bar 0, so the signal can appear
	                // on any tick of a live bar.
	                if (marketDelta.BidDec[0]||!this.bidDecreaseEnabled)
	                {
					if(marketDelta.BottomAsk[0]==0 && marketDelta.CotPos[0] < singleDeclineCot)
					{
						       this.single.Set(1);
							   longHits++;
							if(!this.Historical && this.singleLongSoundBar!=this.CurrentBar && this.singleLongSound!="Disabled"){
								this.singleLongSoundBar=this.CurrentBar;
								this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.singleLongSound);
							}
					}
	                }

	                // Tested after the long case, so when both pass the bar ends with -1 while
	                // both counts rise.
	                if (marketDelta.AskInc[0] ||!this.askIncreaseEnabled)
	                {
					if(marketDelta.TopBid[0]==0 && 100d - marketDelta.CotPos[0] < singleIncreaseCot)
					{
						       this.single.Set(-1);
							   shortHits++;
							if(!this.Historical && this.singleShortSoundBar!=this.CurrentBar && this.singleShortSound!="Disabled"){
								this.singleShortSoundBar=this.CurrentBar;
								this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.singleShortSound);
							}
					}
	                }
			}

			
			if(block == true)
			{
			// Same keep-or-zero rule as the other series.
			if(this.blockBounce[0]!=1 && this.blockBounce[0]!=-1){this.blockBounce.Set(0);}
				double levelPrice=0;
				long maxBlock=marketDelta.GetMaxBlock(CurrentBar,Close[0]);
			    // The key combines bar time and close, so repeated ticks of a bar at the same
			    // close add one level only, while a new close on the same bar adds another.
			    if(maxBlock>minBlockSize&&!strLvList.Contains(Time[0]+"_"+Close[0]))
			    {
					strLvList.Add(Time[0]+"_"+Close[0]);
				}
				// At most one level, the oldest, is dropped per update. With blockTimeout 1, a
				// level stored at 10:00 is dropped at the first update after 10:00 on the
				// following day.
				if(strLvList.Count>0)
			    {
					historyTime=DateTime.Parse(strLvList[0].Split('_')[0]);
			    	if(historyTime.AddDays(blockTimeout)<Time[0])
			   		{
						strLvList.RemoveAt(0);
					}
			    }
			    // Every stored level is tested on every update, and the flags are reset first so
			    // they reflect only this update.
			    upBlock=false;
    			dnBlock=false;
				foreach(string level in strLvList)
				{
				   // Price is parsed back out of the key and rounded to the instrument's tick size
				   // before comparison.
				   levelPrice=Convert.ToDouble(level.Split('_')[1]);
				   levelPrice=Instrument.MasterInstrument.Round2TickSize(levelPrice);
			   		// Short bounce: TopBid 0, AskInc (unless switched off), the high within
			   		// blockWall ticks of the level and a nonzero BidImbalance. With a level of
			   		// 100.00, TickSize 0.25 and blockWall 1, the high must lie between 99.75 and
			   		// 100.25.
			   		if(marketDelta.TopBid[0]==0)
					{
						if(marketDelta.AskInc[0]||!this.askIncreaseEnabled)
						{
							if(High[0]<=levelPrice+blockWall*TickSize&&High[0]>= levelPrice-blockWall*TickSize && marketDelta.BidImbalance[0]!=0){
							    this.blockBounce.Set(-1);
								upBlock=true;
				                if(!this.Historical &&  this.blockShortSoundBar!= this.CurrentBar  && this.blockShortSound !="Disabled"){	
									this.blockShortSoundBar =  this.CurrentBar;
					                this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.blockShortSound);}
							}
						}
					}
					// Long bounce mirrors the short one on the low. Inside the loop later matches
					// overwrite earlier ones, so a bar that touches levels both ways keeps the
					// last value written.
					if(marketDelta.BottomAsk[0]==0)
					{
						if(marketDelta.BidDec[0]||!this.bidDecreaseEnabled)
						{
							if(Low[0]<=levelPrice+blockWall*TickSize&&Low[0]>= levelPrice-blockWall*TickSize && marketDelta.AskImbalance[0]!=0){	   
							    this.blockBounce.Set(1);
								dnBlock=true;
								if(!this.Historical && this.blockLongSoundBar!=this.CurrentBar && this.blockLongSound !="Disabled"){
									this.blockLongSoundBar=this.CurrentBar;
					                this.PlaySound(NinjaTrader.Cbi.Core.InstallDir+"sounds\\"+this.blockLongSound);}
							}
						}
					}
				}
				// Block adds at most one hit per direction, however many levels matched.
				if(dnBlock)
				{
				    longHits++;
				}
				if(upBlock)
				{
				    shortHits++;
				}
        	}
			// The "all" long sound plays only when every enabled type gave a long on this update.
			// For example, with Combined and Block on, enabledTypes is 2, so it needs both a combined
			// long and a block bounce long.
			if(!Historical &&longHits == enabledTypes && allLongSoundBar!= CurrentBar && this.allLongSound !="Disabled")
			{
				allLongSoundBar = CurrentBar;
				PlaySound(Core.InstallDir+"sounds\\"+this.allLongSound);
			}
			if(!Historical &&shortHits == enabledTypes && allShortSoundBar!= CurrentBar && this.allShortSound !="Disabled")
			{
				allShortSoundBar = CurrentBar;
				PlaySound(Core.InstallDir+"sounds\\"+this.allShortSound);
			}
			
        }
#region Custom Methods

		#region CallMethods
		/// <summary>
		/// Maps a CurrentLong or CurrentShort setting to a test of bar 1; any string other than the
		/// three cases returns false, so that chain never fires.
		/// </summary>
		private bool reversalBarMatches(string direction)
        {
			switch(direction)
			{
				case "Anything": return true;
				case "Up": return reversalBarUp();
				case "Down": return reversalBarDown();

			}
			return false;
		}
		/// <summary>
		/// Same values as reversalBarMatches, applied to bar 2.
		/// </summary>
		private bool breakBarMatches(string direction)
        {
			switch(direction)
			{
				case "Anything": return true;
				case "Up": return breakBarUp();
				case "Down": return breakBarDown();

			}
			return false;
		}

		#endregion
		
		#region NowMethod
		/// <summary>
		/// Strictly up: a bar with Close equal to Open is not counted.
		/// </summary>
		private bool reversalBarUp()
        {
            if (this.Close[1] > this.Open[1])
            {
                return true;
            }
            return false;
		}
		/// <summary>
		/// Strict comparison: equal lows do not count as a lower low.
		/// </summary>
		private bool isLowerLow()
        {
            if (this.Low[1] < this.Low[2])
            {
                return true;
            }
            return false;
		}
		/// <summary>
		/// Tests bar 2 and, like breakBarUp, is strict.
		/// </summary>
		private bool breakBarDown()
        {
            if (this.Close[2] < this.Open[2])
            {
                return true;
            }
            return false;
		}
		private bool reversalBarDown()
        {
            // A bar with Close equal to Open counts as Down here, but does not count in
            // breakBarDown.
            if (this.Close[1] < this.Open[1] || this.Close[1] == this.Open[1])
            {
                return true;
            }
            return false;
		}
		/// <summary>
		/// Strict comparison on bar 1 against bar 2.
		/// </summary>
		private bool isHigherHigh()
        {
            if (this.High[1] > this.High[2])
            {
                return true;
            }
            return false;
		}
		/// <summary>
		/// Bar 2 closed above its open.
		/// </summary>
		private bool breakBarUp()
        {
            if (this.Close[2] > this.Open[2])
            {
                return true;
            }
            return false;
		}
		#endregion
		
#endregion
        /// <summary>
        /// Draws every visible bar from the stored series, so scrolling redraws history without
        /// recomputing signals. Any exception is caught and its message printed to the output
        /// window.
        /// </summary>
        public override void Plot(Graphics g, Rectangle bounds, double min, double max)
        {
			try
			{
			// Runs from the first to the last painted bar inclusive.
			for (paintedBar = ChartControl.FirstBarPainted; paintedBar < ChartControl.LastBarPainted+1; paintedBar++)
				{
                // Converts the absolute bar index to bars-ago for the series.
                int barsAgo = this.Bars.Count - paintedBar - 1;
					// A painted index past the last loaded bar gives a negative barsAgo and is
					// skipped.
					if (barsAgo >= 0)
					{
					// Boxes are one bar spacing wide and centred on the bar's x position.
					indSize	= ChartControl.BarSpace;
					indStart = ChartControl.GetXByBarIdx(this.BarsArray[0],paintedBar);
					indColors.Clear();
					
					if(switchSingle==true)
					{
		                if (this.Single[barsAgo] == 1)
		                    indColor = this.singleLong;
		                else if (this.Single[barsAgo] == -1)
		                    indColor = this.singleShort;
		                else
		                    indColor = Color.Transparent;
						indColors.Add(indColor);
					}
					if (switchCombined==true)
					{
		                if (this.Combined[barsAgo] == 1)
		                    indColor = this.reverseLong;
		                else if (this.Combined[barsAgo] == -1)
		                    indColor = this.reverseShort;
		                else
		                    indColor = Color.Transparent;
						indColors.Add(indColor);
					}
					if (block==true)
					{
		                if (this.BlockBounce[barsAgo] == 1)
		                    indColor = this.blockLong;
		                else if (this.BlockBounce[barsAgo] == -1)
		                    indColor = this.blockShort;
		                else
		                    indColor = Color.Transparent;
						indColors.Add(indColor);
					}
					// Each enabled type gets an equal row of indHeight / enabledTypes. For example,
					// with height 100 and spacing 5, indHeight is 90. With three types each row is
					// 30 tall, centred at 15, 45 and 75.
					indHeight = bounds.Height-(this.indItemSpace*2);
                    // With enabledTypes 0, nothing is drawn.
                    if(enabledTypes==1)
					{
						// One kind fills the whole drawing height: with a panel 100 high, the box
						// is 90 tall.
						indHalf = indHeight/2;
						indY=indHeight/2;
						RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indY-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[0]);
					}
                    if(enabledTypes==2)
					{
						// Two kinds get rows half the height, centred at one and three quarters.
						// With indHeight 90, indHalf is 22 and the centres are 22 and 67, so each
						// box is 44 tall.
						indHalf = indHeight/4;
						indY=indHeight/4;indTop=3*indHeight/4;
	                    RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indY-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[0]);
	                    RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indTop-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[1]);
					}
                    if(enabledTypes==3)
					{
						indHalf = indHeight/6;
						indY=indHeight/6;indTop=3*indHeight/6;indBottom=5*indHeight/6;
	                    RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indY-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[0]);
	                    RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indTop-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[1]);
	                    RoundedRect(g,new Rectangle(indStart-indSize/2,
						bounds.Top+indItemSpace/2+indBottom-indHalf,indSize,indHalf*2),4,new Pen(Color.Silver),indColors[2]);
					}
					}
				}
            // Base plotting runs after the custom boxes.
            base.Plot(g, bounds, min, max);
			}
			catch(Exception e)
        	{
            	Print("Error@Plot:"+e.Message);
        	}
        }

        public override string ToString() 
        {
            return this.GetType().Name;
        }

		#region GraphicsDraw
		/// <summary>
		/// Shrinks the rectangle by the pen width, builds a rounded path, fills it and then
		/// outlines it. It disposes the pen it is given, so each caller passes a new Pen.
		/// </summary>
		private void RoundedRect(Graphics graphics, Rectangle bounds, int cornerRadius, Pen drawPen, Color fillColor)
		{			
			int strokeOffset = Convert.ToInt32(Math.Ceiling(drawPen.Width));			
			// With a pen of width 1 the offset is 1, so a 10 by 30 rectangle becomes 8 by 28.
			bounds = Rectangle.Inflate(bounds, -strokeOffset, -strokeOffset);
			drawPen.StartCap = LineCap.Round;
            drawPen.EndCap = LineCap.Round;
			GraphicsPath gfxPath = new GraphicsPath();
			// Each corner is a 90 degree arc whose ellipse is cornerRadius wide and high, added
			// clockwise from the top-left; CloseAllFigures joins them with straight edges.
			gfxPath.AddArc(bounds.X, bounds.Y, cornerRadius, cornerRadius, 180, 90);
			gfxPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y, cornerRadius, cornerRadius, 270, 90);
			
			gfxPath.AddArc(bounds.X + bounds.Width - cornerRadius, bounds.Y + bounds.Height
			 - cornerRadius, cornerRadius, cornerRadius, 0, 90);
			gfxPath.AddArc(bounds.X, bounds.Y + bounds.Height - cornerRadius, cornerRadius, cornerRadius, 90, 90);
			gfxPath.CloseAllFigures();

			
			using (SolidBrush fillBrush = new SolidBrush(fillColor))
				graphics.FillPath(fillBrush, gfxPath);
			graphics.DrawPath(drawPen, gfxPath);
			gfxPath.Dispose();
			drawPen.Dispose();
		}
		#endregion

        #region DataSeries
        /// <summary>
        /// Signal series exposed to other code; hidden from the property grid and left out of XML
        /// settings.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
		public IntSeries BlockBounce
        {
            get { return blockBounce; }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public IntSeries Single
        {
            get { return single; }
        }

        [Browsable(false)]
        [XmlIgnore()]
        public IntSeries Combined
        {
            get { return combined; }
        }
		#endregion
		
		#region signalConverter
		/// <summary>
		/// Supplies a fixed, exclusive drop-down of the three signal kind names.
		/// </summary>
		public class signalConverter : TypeConverter 
		{
   			public signalConverter(){}
			public override bool GetStandardValuesSupported( ITypeDescriptorContext context )
  			{
      			return true;
  			}

			public override bool GetStandardValuesExclusive( ITypeDescriptorContext context )   
  			{
      			return true;
  			}

			public override StandardValuesCollection GetStandardValues( ITypeDescriptorContext context )
  			{
  				return new StandardValuesCollection( new string[] {"Combined","Single","Block"});
  			}
		}	
		#endregion

        #region barConverter
        /// <summary>
        /// Drop-down values for the direction properties; they match the cases in
        /// reversalBarMatches and breakBarMatches.
        /// </summary>
        public class barConverter : TypeConverter 
		{
   			public barConverter(){}
			public override bool GetStandardValuesSupported( ITypeDescriptorContext context )
  			{
      			return true;
  			}

			public override bool GetStandardValuesExclusive( ITypeDescriptorContext context )   
  			{
      			return true;
  			}

			public override StandardValuesCollection GetStandardValues( ITypeDescriptorContext context )
  			{
                    return new StandardValuesCollection(new string[] { "Up", "Down", "Anything" });
  			}
		}
			
		#endregion

        #region Serialization
        /// <summary>
        /// Lets Color properties be written to XML as a Web (HTML) attribute and an Alpha
        /// attribute; the implicit conversions let properties marked XmlElement(Type =
        /// typeof(XmlColor)) use it in place of Color.
        /// </summary>
        public class XmlColor
        {
            private Color _color = Color.Black;

            public XmlColor()
            {
            }

            public XmlColor(Color c)
            {
                _color = c;
            }

            public Color ToColor()
            {
                return _color;
            }

            public void FromColor(Color c)
            {
                _color = c;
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
                get { return ColorTranslator.ToHtml(_color); }
                // Applies the colour's current Alpha to the parsed value when it is not opaque. A
                // string that cannot be parsed leaves the colour black.
                set
                {
                    try
                    {
                        if (Alpha == 255)
                            _color = ColorTranslator.FromHtml(value);
                        else
                            _color = Color.FromArgb(Alpha, ColorTranslator.FromHtml(value));
                    }
                    catch (Exception)
                    {
                        _color = Color.Black;
                    }
                }
            }

            [XmlAttribute]
            public byte Alpha
            {
                get { return _color.A; }
                // Rebuilds the colour with the new alpha and the same RGB values.
                set
                {
                    if (value != _color.A)
                        _color = Color.FromArgb(value, _color);
                }
            }

            /// <summary>
            /// By the XmlSerializer ShouldSerialize convention, Alpha is left out for opaque
            /// colours, and Web alone restores them.
            /// </summary>
            public bool ShouldSerializeAlpha()
            {
                return Alpha < 255;
            }
        }
        #endregion
		
		#region WaveConverter
        /// <summary>
        /// Offers the .wav file names in the sounds folder, with "Disabled" first; OnBarUpdate
        /// skips a sound set to "Disabled" and otherwise appends the chosen name to the sounds
        /// folder path.
        /// </summary>
        public class WaveConverter : TypeConverter
        {
            private static string[] soundFiles;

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
                // The list is built once and cached in a static field shared by all instances, so
                // files added later do not appear while the process runs.
                if (soundFiles == null)
                {
                    string[] waveFiles = Directory.GetFiles(Core.InstallDir + "\\sounds\\\\", "*.wav");
                    System.Collections.Specialized.StringCollection fileNames = new System.Collections.Specialized.StringCollection();
                    for (int i = 0; i < waveFiles.Length; i++)
                        fileNames.Add(Path.GetFileName(waveFiles[i]));
                    // One extra slot: copying from index 1 leaves index 0 free for "Disabled".
                    soundFiles = new string[fileNames.Count + 1];
                    fileNames.CopyTo(soundFiles, 1);
                    soundFiles[0] = "Disabled";
                }
                return new StandardValuesCollection(soundFiles);
            }
        }
        #endregion
		
		#region Property
		
		/// <summary>
		/// In an alphabetically sorted grid, leading tab characters sort before letters, so names
		/// with more tabs come first: "\t\t\tSingle" is listed before "\t\tCombined".
		/// </summary>
		[Description("")]
		[GridCategory("\t\tSignals"), Gui.Design.DisplayName("\t\tCombined")]
		public bool	CombinedSig
		{
			get { return switchCombined; }
			set { switchCombined = value; }
		}
		[Description("")]
		[GridCategory("\t\tSignals"), Gui.Design.DisplayName("\t\t\tSingle")]
		public bool	SingleSig
		{
			get { return switchSingle; }
			set { switchSingle = value; }
		}
		[Description("")]
		[GridCategory("\t\tSignals"),	Gui.Design.DisplayName("\tBlock")]
		public bool Block
		{
			get { return block; }
			set { block = value; }
		}

		#region Alert Properties
		/// <summary>
		/// Plays when the long hit count equals enabledTypes, meaning every enabled kind gave a
		/// long on the same update.
		/// </summary>
		[TypeConverter(typeof(WaveConverter))]
        [Description("")]
        [GridCategory("\t\tSignals")]
        public string AllLongSound
        {
            get { return allLongSound; }
            set { allLongSound = value; }
        }
		[TypeConverter(typeof(WaveConverter))]
        [Description("")]
        [GridCategory("\t\tSignals")]
        public string AllShortSound
        {
            get { return allShortSound; }
            set { allShortSound = value; }
        }

		/// <summary>
		/// Sound for the combined long signal; the combined short uses ShortSound.
		/// </summary>
		[TypeConverter(typeof(WaveConverter))]
        [Description("")]
        [GridCategory("Combined Alerts")]
        public string LongSound
        {
            get { return longSound; }
            set { longSound = value; }
        }

		[TypeConverter(typeof(WaveConverter))]
        [Description("")]
        [GridCategory("Combined Alerts")]
        public string ShortSound
        {
            get { return shortSound; }
            set { shortSound = value; }
        }
		#endregion
		#region Block Properties

		/// <summary>
		/// Applied as blockWall * TickSize above and below each stored level.
		/// </summary>
		[Description("Ticks around the block signal")]
		[GridCategory("Block Bounce")]
		public int	BlockWall
		{
			get { return blockWall; }
			set { blockWall = value; }
		}
		[Description("Block level expired after x days")]
		[GridCategory("Block Bounce")]
		public int	BlockTimeout
		{
			get { return blockTimeout; }
			set { blockTimeout = value; }
		}
		/// <summary>
		/// A bar's GetMaxBlock value must be strictly greater than this to store a level.
		/// </summary>
		[GridCategory("Block Bounce")]
		public int	MinBlockSize
		{
			get { return minBlockSize; }
			set { minBlockSize = value; }
		}
		[XmlElement(Type = typeof(XmlColor))]
		[GridCategory("Block Bounce")]
		[Description("")]
		public Color BlockLong
		{
			get { return blockLong; }
			set { blockLong = value; }
		}
		/// <summary>
		/// Passed to MarketDeltaMini in OnStartUp as AskThreshold; BidThreshold below is handled
		/// the same way.
		/// </summary>
		[Description("")]
		[GridCategory("Block Bounce"),Gui.Design.DisplayName("Threshold Buy(%)")]
		public int AskThreshold
		{
			get { return askThreshold; }
			set {askThreshold = value;}
		}
		[Description("")]
		[GridCategory("Block Bounce"),Gui.Design.DisplayName("Threshold Sell(%)")]
		public int BidThreshold
		{
			get { return bidThreshold; }
			set {bidThreshold = value;}
		}
		[XmlElement(Type = typeof(XmlColor))]
		[GridCategory("Block Bounce")]
		[Description("")]
		public Color BlockShort
		{
			get { return blockShort; }
			set { blockShort = value; }
		}
		[TypeConverter(typeof(WaveConverter))]
		[Description("")]
		[GridCategory("Block Bounce")]
		public string BlockLongSound
        {
            get { return blockLongSound; }
            set { blockLongSound = value; }
        }
		[TypeConverter(typeof(WaveConverter))]
		[Description("")]
		[GridCategory("Block Bounce")]
		public string BlockShortSound
        {
            get { return blockShortSound; }
            set { blockShortSound = value; }
        }

		#endregion
		#region Combined Colors
		[XmlElement(Type = typeof(XmlColor))]
		[Description("")]
		[GridCategory("Combined Colors")]
		public Color ReverseLong
		{
			get { return reverseLong; }
			set { reverseLong = value; }
		}
		[XmlElement(Type = typeof(XmlColor))]
		[Description("")]
		[GridCategory("Combined Colors")]
		public Color ReverseShort
		{
			get { return reverseShort; }
			set { reverseShort = value; }
		}
		#endregion
		#region Long Signal
		/// <summary>
		/// Direction required of bar 1 for a combined long.
		/// </summary>
		[TypeConverter(typeof(barConverter))]
		[Description("")]
		[GridCategory("Combined Long Signal"), Gui.Design.DisplayName("\t\t\tReversalBar")]
		public string CurrentLong
        {
            get { return currentLong; }
            set { currentLong = value; }
        }
		[TypeConverter(typeof(barConverter))]
		[Description("")]
		[GridCategory("Combined Long Signal"), Gui.Design.DisplayName("\t\tBreakdownBar")]
		public string PreviousLong
        {
            get { return previousLong; }
            set { previousLong = value; }
        }
		[Description("")]
		[GridCategory("Combined Long Signal"),Gui.Design.DisplayName("\tLower Low")]
		public bool LowerLow
		{
			get { return lowerLow; }
			set { lowerLow = value; }
		}
		[Description("")]
		[GridCategory("Parameters")]
		public bool BidDeclineEnabled
		{
			get { return bidDecreaseEnabled; }
			set { bidDecreaseEnabled = value; }
		}
		[Description("")]
		[GridCategory("Parameters"), Gui.Design.DisplayName("BidDeclineCount")]
		public int LongBidDeclineCount
		{
			get { return bidDecCount; }
			// Values below 2 are raised to 2, so entering 1 stores 2.
			set { bidDecCount =Math.Max(2, value);}
		}
		[Description("")]
		[GridCategory("Combined Long Signal"),Gui.Design.DisplayName("MinBreakDownDelta")]
		public int LongMinNegativeDelta
		{
			get { return minNegDelta; }
			// Negative input is stored as 0.
			set { minNegDelta = Math.Max(0, value);}
		}
		[Description("")]
		[GridCategory("Combined Long Signal"), Gui.Design.DisplayName("BreakdownCotPosition")]
		public int LongBreakdownCotPosition
		{
			get { return breakdownCot; }
			set { breakdownCot = Math.Max(0, value); }
		}
		[Description("")]
		[GridCategory("Combined Long Signal"), Gui.Design.DisplayName("DeclineCotPosition")]
		public int LongDeclineCotPosition
		{
			get { return declineCot; }
			set { declineCot = Math.Max(0, value); }
		}
		#endregion
		#region Short Signal
		[TypeConverter(typeof(barConverter))]
		[Description("")]
		[GridCategory("Combined Short Signal"), Gui.Design.DisplayName("\t\t\tReversalBar")]
		public string CurrentShort
        {
            get { return currentShort; }
            set { currentShort = value; }
        }
		[TypeConverter(typeof(barConverter))]
		[Description("")]
		[GridCategory("Combined Short Signal"),Gui.Design.DisplayName("\t\tBreakoutBar")]
		public string PreviousShort
        {
            get { return previousShort; }
            set { previousShort = value; }
        }
		[Description("")]
		[GridCategory("Combined Short Signal"),Gui.Design.DisplayName("\tHigher High")]
		public bool HigherHigh
		{
			get { return higherHigh; }
			set { higherHigh = value; }
		}
		[Description("")]
		[GridCategory("Parameters")]
		public bool AskIncreaseEnabled
		{
			get { return askIncreaseEnabled; }
			set { askIncreaseEnabled = value; }
		}
		[Description("")]
		[GridCategory("Parameters")]
		public int AskIncreaseCount
		{
			get { return askIncCount; }
			set {askIncCount = Math.Max(2, value);}
		}
		[Description("")]
		[GridCategory("Combined Short Signal"),Gui.Design.DisplayName("MinBreakOutDelta")]
		public int MinPositiveDelta
		{
			get { return minPosDelta; }
			set { minPosDelta = Math.Max(0, value); }
		}
		[Description("")]
		[GridCategory("Combined Short Signal")]
		public int BreakOutCotPosition
		{
			// Reads and writes the same breakdownCot field as LongBreakdownCotPosition, so setting
			// either changes both the long and the short test.
			get { return breakdownCot; }
			set { breakdownCot = Math.Max(0, value); }
		}
		[Description("")]
		[GridCategory("Combined Short Signal")]
		public int IncreaseCotPosition
		{
			get { return increaseCot; }
			set { increaseCot = Math.Max(0, value); }
		}
		#endregion
		#region Single Signal
		/// <summary>
		/// Long single signal passes only when CotPos is strictly below this value.
		/// </summary>
		[Description("")]
		[GridCategory("Single Long Signal"),Gui.Design.DisplayName("DeclineCotPosition")]
		public int SingleLongDeclineCotPosition
		{
			get { return singleDeclineCot; }
			set { singleDeclineCot = Math.Max(0, value);}
		}
		[GridCategory("Single Short Signal"),Gui.Design.DisplayName("IncreaseCotPosition")]
		[Description("")]
		public int SingleIncreaseCotPosition
		{
			get { return singleIncreaseCot; }
			set {singleIncreaseCot = Math.Max(0, value);}
		}
		[XmlElement(Type = typeof(XmlColor))]
		[Description("")]
		[GridCategory("Single Colors")]
		public Color SingleLong
		{
			get { return singleLong; }
			set { singleLong = value; }
		}
		[XmlElement(Type = typeof(XmlColor))]
		[Description("")]
		[GridCategory("Single Colors")]
		public Color SingleShort
		{
			get { return singleShort; }
			set { singleShort = value; }
		}
		[TypeConverter(typeof(WaveConverter))]
		[Description("")]
		[GridCategory("Single Alerts"),Gui.Design.DisplayName("LongSound")]
		public string SingleLongSound
        {
            get { return singleLongSound; }
            set { singleLongSound = value; }
        }
		[TypeConverter(typeof(WaveConverter))]
		[Description("")]
		[GridCategory("Single Alerts"),Gui.Design.DisplayName("ShortSound")]
		public string SingleShortSound
        {
            get { return singleShortSound; }
            set { singleShortSound = value; }
        }
		#endregion
		/// <summary>
		/// Writes the colour as its packed ARGB integer in decimal, and DeserializeColor reverses
		/// it; opaque white, for example, becomes "-1".
		/// </summary>
		private string SerializeColor(Color color)
        {
			return color.ToArgb().ToString();
        }
		private Color DeserializeColor(string xml)
        {
			return Color.FromArgb(Convert.ToInt32(xml));
        }
		#endregion
    }
}
