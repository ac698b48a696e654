/*
 * Builds a per-bar, per-price footprint of trades sorted against the best bid and ask, and derives
 * delta, imbalance and volume-shape series from it. OnMarketData records the best quotes, assigns
 * each trade to the buy or sell side and rewrites that price's entry in DeltaList, a table that
 * maps "bar-price" to "bid x ask x largest bid trade x largest ask trade". On each tick
 * OnBarUpdate first lets the nested deltaItem handle a bar change, then scans the current bar's
 * prices from Low to High in tick steps to fill the exported series and draw the bar's levels as
 * text. The public GetZones, GetIStack and block getters read the same table for any bar by its
 * absolute index; three of them call Update first, and they reuse the class's scratch fields, as
 * OnBarUpdate does. The remaining nested classes convert colors and sound file names for property
 * editing.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using NinjaTrader.Cbi; 
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator {	
	[Description("")]
	public class MarketDeltaMini : Indicator
 	{
 		
	#region Variables
			// Wizard generated variables
            private const int VersionY = 122720;
			
			/// <summary>
			/// Tracks the latest best bid and ask for the trade classifier and, once per new bar,
			/// reconciles the last buy and sell trade between the previous bar's entries and the
			/// new bar's. It holds a back reference to the indicator because it reads and writes
			/// the indicator's private lists and trade fields directly.
			/// </summary>
			public class deltaItem{
				public deltaItem(MarketDeltaMini baseClass){
					myBase=baseClass;
				}
				
				/// <summary>
				/// Latest best ask and bid prices written by OnMarketData; both stay 0 until the
				/// first quote of each kind arrives.
				/// </summary>
				public	double deltaAsk;
				public	double deltaBid;
				public	double deltaHi;
				public	double deltaLo;
				public	double deltaXx;
				
				/// <summary>
				/// Bar index the last reconciliation ran for; it starts at 0, so nothing runs on
				/// bar 0 and the first run happens when CurrentBar reaches 1.
				/// </summary>
				private int barStamp;
				
				private DateTime LastReset=DateTime.Parse("1970.01.01 00:00:00");
				private MarketDeltaMini myBase;
				
				/// <summary>
				/// Breadcrumb set as update progresses and printed with any exception, to show
				/// which step failed.
				/// </summary>
				private string DetailText;
				private string levelKey;
				private double previousDelta;
				private bool dbg;
				private int totalSdp;
				
				private string stampText;
				
				public void clear(){
					deltaXx=0;
				}
				
				/// <summary>
				/// Called from OnBarUpdate on every tick, but does work only on the first call
				/// after CurrentBar changes. All five lists are passed by ref to the indicator's
				/// own fields, so Bids and myBase.bidVolumes are the same object here and a change
				/// through either is seen by both. Exceptions are caught and printed, so a failure
				/// leaves the lists partly updated and processing continues.
				/// </summary>
				public void update(ref SortedList<double,int> Bids, ref SortedList<double,int> Asks, ref SortedList<double,long> maxBidBlocks, ref SortedList<double,long> maxAskBlocks, ref SortedList<string,string> DeltaList){
					try 
					{
						DetailText="";
						// barStamp still holds the previous bar's index until it is reassigned
						// below, so every levelKey key built before that point addresses the old bar.
						if (barStamp != myBase.CurrentBar)
						{
							dbg=false;
							previousDelta=myBase.deltaSeries[1];
							string[] buyParts,sellParts;
							
							// A buy stamped at or after the previous bar's timestamp was counted
							// while barStamp still named the old bar, so its volume is taken back
							// out of the old bar's tally at that price. Example: 5 contracts at
							// 100.25 against a running ask of 12 leave 7 in the old entry.
							if (myBase.lastBuyTime>=myBase.Time[1])
							{	
								DetailText="1";
								levelKey=barStamp +"-"+ myBase.lastBuyPrice ;
							
								myBase.askVolumes[myBase.lastBuyPrice] =Convert.ToInt32(myBase.askVolumes[myBase.lastBuyPrice]) - Convert.ToInt32(myBase.lastBuyVolume);
							
								if (!DeltaList.ContainsKey(levelKey))
								{
									DetailText="2";
									DeltaList.Add(levelKey, myBase.bidVolumes[myBase.lastBuyPrice].ToString("0") + "x" + myBase.askVolumes[myBase.lastBuyPrice].ToString("0") + "x" + GetBlock(maxBidBlocks,myBase.lastBuyPrice) + "x" + GetBlock(maxAskBlocks,myBase.lastBuyPrice));
								}
								else
								{
									DetailText="3";
									buyParts=DeltaList[levelKey].Split('x');
									// Rewrites bid and ask from the corrected running totals and
									// keeps the stored block sizes in fields 2 and 3; GetPart
									// returns an empty string if the old entry had fewer fields.
									DeltaList[levelKey] = GetVolume(Bids, myBase.lastBuyPrice) + "x" + GetVolume(Asks, myBase.lastBuyPrice) + "x" + GetPart(buyParts,2)+ "x" + GetPart(buyParts,3);
								}
								dbg=true;
							}
						
							// Same reconciliation for the last sell, applied to the bid side.
							if (myBase.lastSellTime>=myBase.Time[1])
							{
								DetailText="4";
								levelKey = barStamp.ToString() + "-" + myBase.lastSellPrice;
								myBase.bidVolumes[myBase.lastSellPrice] = Convert.ToInt32(myBase.bidVolumes[myBase.lastSellPrice]) - Convert.ToInt32(myBase.lastSellVolume);
							
								if (!DeltaList.ContainsKey(levelKey))
								{
									DetailText="5";
									DeltaList.Add(levelKey, myBase.bidVolumes[myBase.lastSellPrice].ToString("0") + "x" + myBase.askVolumes[myBase.lastSellPrice].ToString("0") + "x" + GetBlock(maxBidBlocks,myBase.lastSellPrice) + "x" + GetBlock(maxAskBlocks,myBase.lastSellPrice));
								}
								else
								{
									DetailText="6";
									sellParts= DeltaList[levelKey].Split('x');
									DeltaList[levelKey] = GetVolume(Bids, myBase.lastSellPrice) + "x" + GetVolume(Asks, myBase.lastSellPrice)+ "x" + GetPart(sellParts,2)+ "x" + GetPart(sellParts,3);
								}
								dbg=true;
							}
							
							
							// From here on, keys built from barStamp address the new bar.
							barStamp=myBase.CurrentBar;
							DetailText="7";
						
							// The per-price running totals and block maxima are emptied only in
							// realtime, so each new bar starts from zero apart from the
							// carried-over trades added back below. During historical processing
							// the lists keep their contents.
							if (!myBase.Historical)//realtime look
							{	
								DetailText="71";
								myBase.bidVolumes.Clear();
								myBase.askVolumes.Clear();
								myBase.maxBidBlocks.Clear();
								myBase.maxAskBlocks.Clear();
							
								DetailText="9";
							
								// Re-adds the carried buy volume as the new bar's first ask volume
								// at that price and creates its entry if absent. The block fields
								// start at 0x0 because the maxima were just cleared.
								if (myBase.lastBuyTime>=myBase.Time[1])
								{	
									DetailText="10";
									if (!myBase.askVolumes.ContainsKey(myBase.lastBuyPrice)) myBase.askVolumes.Add(myBase.lastBuyPrice,0);
									if (!myBase.bidVolumes.ContainsKey(myBase.lastBuyPrice)) myBase.bidVolumes.Add(myBase.lastBuyPrice,0);
								
									myBase.askVolumes[myBase.lastBuyPrice] = Convert.ToInt32(myBase.askVolumes[myBase.lastBuyPrice]) + Convert.ToInt32(myBase.lastBuyVolume);
								
									levelKey = barStamp +"-"+ myBase.lastBuyPrice ;
								
									if (!DeltaList.ContainsKey(levelKey))
									{
									
										DeltaList.Add(levelKey,GetVolume(Bids, myBase.lastBuyPrice) + "x" +GetVolume(Asks, myBase.lastBuyPrice)+ "x0x0" );
									}						
									
								}
							
								if (myBase.lastSellTime>=myBase.Time[1])
								{
									DetailText="11";
									if (!myBase.bidVolumes.ContainsKey(myBase.lastSellPrice)) myBase.bidVolumes.Add(myBase.lastSellPrice,0);
									if (!myBase.askVolumes.ContainsKey(myBase.lastSellPrice)) myBase.askVolumes.Add(myBase.lastSellPrice,0);
								
									myBase.bidVolumes[myBase.lastSellPrice] = Convert.ToInt32(myBase.bidVolumes[myBase.lastSellPrice]) + Convert.ToInt32(myBase.lastSellVolume);
								
									levelKey = barStamp.ToString() + "-" + myBase.lastSellPrice;
									if (!DeltaList.ContainsKey(levelKey))
									{
										DeltaList.Add(levelKey, GetVolume(Bids, myBase.lastSellPrice)+ "x" +GetVolume(Asks, myBase.lastSellPrice)+ "x0x0");
									}
								
								}
							} // if (!Historical) 
							LastReset=myBase.Time[0];
							
						}
					}
					
					catch (Exception exception) 
					{ 
						myBase.Print(myBase.Time[0]+" "+myBase.Instrument.FullName+ " Error@MarketDeltaUpdate:" + exception.Message+ " "+ DetailText); 
					}
					
				}
				
				/// <summary>
				/// Lists every price in bids in ascending order as "price:bid x ask x bidBlock x
				/// askBlock", one per line; a price missing from any of the other three lists shows
				/// 0 there. A failure mid-loop prints the price reached and returns the lines built
				/// so far.
				/// </summary>
				private string DetailedStamp(SortedList<double, int> bids, SortedList<double, int> asks, SortedList<double,long> bidBlocks, SortedList<double,long> askBlocks)
				{
					stampText="";
					double levelPrice=0;
				
					try
					{
						foreach (double key in bids.Keys)
						{
							levelPrice=key;
							stampText = stampText + key + ":" + GetVolume(bids, key) +"x"+ GetVolume(asks, key) + "x" +GetBlock(bidBlocks, key)+"x"+GetBlock(askBlocks, key)+ Environment.NewLine ;
						}
					}
					catch (Exception exception)
					{
						myBase.Print("!Error:DeltaStamp:" + levelPrice + " " + exception.Message);
					}
					return stampText;
				}
				
				/// <summary>
				/// Like DetailedStamp but with only bid and ask, and each line is prepended, so the
				/// highest price comes first.
				/// </summary>
				private string ShortStamp(SortedList<double, int> bids, SortedList<double, int> asks, SortedList<double,long> bidBlocks, SortedList<double,long> askBlocks)
				{
					stampText="";
					double levelPrice=0;
				
					try
					{
						foreach (double key in bids.Keys)
						{
							levelPrice=key;
							stampText = key + ": " + GetVolume(bids, key) + "x" + GetVolume(asks, key) + Environment.NewLine + stampText;
						}
					}
					catch (Exception exception)
					{
						myBase.Print("!Error:DeltaStamp:" + levelPrice + " " + exception.Message);
					}
					return stampText;
				}
			
				/// <summary>
				/// Returns the volume at a price, or 0 when the price is absent; the lookup throws
				/// on a missing key and the catch supplies the default.
				/// </summary>
				private int GetVolume(SortedList<double, int> volumes, double levelPrice)
				{
					try
					{
				
						return volumes[levelPrice];
					}
					catch (Exception)
					{
						return 0;
					}
				}
				
				/// <summary>
				/// Same as GetVolume, for the block lists.
				/// </summary>
				private long GetBlock(SortedList<double, long> blocks, double levelPrice)
				{
					try
					{
				
						return blocks[levelPrice];
					}
					catch (Exception)
					{
						return 0;
					}
				}
				
				/// <summary>
				/// Returns the field at index, or an empty string when the split produced fewer
				/// fields.
				/// </summary>
				private string GetPart(string [] parts, int index)
				{
					try
					{
						
						return parts[index];
					}
					catch (Exception)
					{
						return "";
					}
				}
				
				
				
				
			}
			
			/// <summary>
			/// Running sell (bid) and buy (ask) volume per price for the bar being built. They are
			/// keyed by price only, not by bar, and rely on deltaItem.update emptying them at each
			/// new realtime bar.
			/// </summary>
			private deltaItem mydeltaItem;
			private SortedList<double,int> bidVolumes;
			private SortedList<double,int> askVolumes;

			/// <summary>
			/// Ask volume minus bid volume per bar; infinite lookback keeps every bar's value, and
			/// deltaItem reads deltaSeries[1] from it.
			/// </summary>
			private DataSeries deltaSeries;
			/// <summary>
			/// Position of the bar's largest-volume level as a percent of the bar's range, counted
			/// from the bottom; see OnBarUpdate.
			/// </summary>
			private DataSeries cotPosSeries;
			private IntSeries topBidSeries;
			private IntSeries bottomAskSeries;
			private BoolSeries bidDecSeries;
			private BoolSeries askIncSeries;
			/// <summary>
			/// Largest single trade seen at each price on the buy (ask) and sell (bid) side, keyed
			/// by price only like the volume lists.
			/// </summary>
			private SortedList<double,long> maxAskBlocks=new SortedList<double,long>();
			private SortedList<double,long> maxBidBlocks=new SortedList<double,long>();
			/// <summary>
			/// Imbalance results per "bar-price" key, written by OnBarUpdate and read by GetIStack;
			/// entries are added and reset here but never removed.
			/// </summary>
			private SortedList<string,ImbalanceFlag> imbalanceFlags=new SortedList<string,ImbalanceFlag>();
			
			/// <summary>
			/// The footprint table. The key is the absolute bar index, a dash and the price
			/// converted to text; the value is "bid x ask x largest bid trade x largest ask trade".
			/// Every reader rebuilds the key the same way from a tick-rounded price, so a price
			/// formatted differently will not match.
			/// </summary>
			public SortedList<string,string> DeltaList;

			private int barsArrayCount;
			/// <summary>
			/// scanPrice, priceKey, levelParts and the volume and block fields below are scratch
			/// state shared by OnBarUpdate, GetDelta, GetBarLevels and the block getters; each of
			/// these methods overwrites them when it runs.
			/// </summary>
			private double scanPrice;
			
			private string priceKey;
			private string barText;
			
			private int askVolume;
			private int bidVolume;
			
			private string[] levelParts;
			
			private int totalBid;
			private int totalAsk;
			private int barDelta;
			
			private double levelIndex;
			private double levelCount;
			
			private int maxVolume;
			
			private string nextKey;
			
			private string[] nextParts;
			
			private int nextAsk;
			private int nextBid;
			
			
			private bool firstLevelFound;
			private bool lastLevelFound;
			
			private int prevAsk;
			private int prevBid;

			private int bidBlock;
			private int askBlock;
			
			private string lastTradeText;
			private string tradeKey;
			private string tradeInfo;
			private string tradeSide;
			
			/// <summary>
			/// Price, size and time of the most recent buy and sell trade, kept so deltaItem.update
			/// can move them into the next bar.
			/// </summary>
			private long lastBuyVolume;
			private long lastSellVolume;
			
			private double lastBuyPrice;
			private double lastSellPrice;
			
			private DateTime lastBuyTime;
			private DateTime lastSellTime;
			
			private int reservedCount;
			
			private string listText;
			
			
			public string activeBarString ="";
			private List<string> activeBarLines = new List<string>();

			private DataSeries askImbalanceSeries;
			private DataSeries bidImbalanceSeries;
			
			/// <summary>
			/// Number of levels the BidDec and AskInc patterns check, and the percent ratios for
			/// the two imbalance tests; 150 means one side must be at least 1.5 times the other.
			/// </summary>
			private int bidDecCount = 3;
			private int askIncCount = 3;
			private int askThreshold = 150;
			private int bidThreshold = 150;
			private int minBlockSize = 20;
			
			/// <summary>
			/// Result of the last imbalance scan for one price of one bar; price repeats the level
			/// that the key names.
			/// </summary>
			private class ImbalanceFlag
			{
				public bool askImbalance;
				public bool bidImbalance;
				
				public int askCount;
				public int bidCount;
				
				public double price;
			}

			
			#endregion

		/// <summary>
		/// Creates the series and lists before any data arrives. CalculateOnBarClose false makes
		/// OnBarUpdate run on every incoming tick, so the current bar's footprint and series are
		/// recomputed on each one.
		/// </summary>
		protected override void Initialize()
		{
			
			askImbalanceSeries= new DataSeries(this);
			bidImbalanceSeries = new DataSeries(this);
			
			topBidSeries = new IntSeries(this);
			bottomAskSeries = new IntSeries(this);
			
			try{
				CalculateOnBarClose	= false;
				Overlay				= true;
				PriceTypeSupported	= false;

				bidVolumes= new SortedList<double,int>();
				askVolumes = new SortedList<double,int>();
				DeltaList= new SortedList<string,string>();
				mydeltaItem= new deltaItem(this);
			
				deltaSeries = new DataSeries(this,MaximumBarsLookBack.Infinite);
				cotPosSeries = new DataSeries(this,MaximumBarsLookBack.Infinite);
				
				bidDecSeries = new BoolSeries(this);
				askIncSeries = new BoolSeries(this);
		
			}			  
			
			
			catch(Exception exception){ Print("Error@OnBarUpdate:" + exception.Message); }

		}

		protected override void OnStartUp()
		{
			barsArrayCount=BarsArray.Length;
			
		}
		
		/// <summary>
		/// Recomputes the current bar's outputs from DeltaList on every tick. deltaItem.update runs
		/// first, so a bar change is reconciled before the scan reads the new bar's keys.
		/// </summary>
		protected override void OnBarUpdate()
		{
			try
			{	
				mydeltaItem.update(ref bidVolumes, ref askVolumes,ref maxBidBlocks,ref maxAskBlocks,ref DeltaList); // update Deltaitem
			}			  
			catch(Exception exception){ Print("Error@OnBarUpdate:" + exception.Message); }

			barText="";
			
			
			List<int> bid_list = new List<int>();
			List<int> ask_list = new List<int>();
			
			totalBid=0;
			totalAsk=0;
			
			levelIndex=1;
			maxVolume=0;
			
			
			// Number of tick levels in the bar, counting both ends: High 100.50, Low 100.00 and a
			// 0.25 tick give 0.50/0.25+1 = 3. Convert rounds to the nearest integer, which absorbs
			// floating error in the division.
			if (High[0]==Low[0])levelCount=1;
			else levelCount= Convert.ToInt16((High[0]-Low[0])/TickSize) + 1;
			
			
			// These outputs are reset first because they are set only when a level qualifies, so a
			// bar with no data keeps these zeros.
			cotPosSeries.Set(0); 
			bidImbalanceSeries.Set(0);
			
			askImbalanceSeries.Set(0); 
			firstLevelFound =false;
			lastLevelFound= false;
			prevAsk=0;
			prevBid=0;
			

			// Walks every tick from Low to High; the High+TickSize bound lets High itself pass
			// despite floating error. Rounding at each step stops error from building up and keeps
			// the key text matching what OnMarketData stored.
			for (scanPrice=Low[0]; scanPrice < High[0]+TickSize; scanPrice=scanPrice+TickSize)
			{
				scanPrice=Instrument.MasterInstrument.Round2TickSize(scanPrice);
				
				priceKey=CurrentBar + "-" +scanPrice;
				if (DeltaList.ContainsKey(priceKey))
				{
					levelParts= DeltaList[priceKey].Split('x');
					bidVolume=Convert.ToInt32(levelParts[0]);
					askVolume=Convert.ToInt32(levelParts[1]);
					
					if (!firstLevelFound)
					{
						firstLevelFound = true;
						// Set only for the lowest level that has data.
						bottomAskSeries.Set(askVolume);
					}
					
					totalBid=totalBid + bidVolume;
					totalAsk=totalAsk + askVolume;
					bid_list.Add(bidVolume);
					ask_list.Add(askVolume);
					
					// Prepending puts the highest price on the top line of the drawn text.
					barText=DeltaList[priceKey] + Environment.NewLine + barText;
					bidBlock=0;
					askBlock=0;

					if (levelParts.Length>2)bidBlock = Convert.ToInt32(levelParts[2]);
					if (levelParts.Length>3)askBlock = Convert.ToInt32(levelParts[3]);
					

					
					// Records where the largest single-side volume sits. levelIndex counts every
					// tick from the bottom, empty ones included, so with 3 levels and the maximum
					// at the second the value is 2/3*100 ≈ 66.7. A later level replaces it only
					// with a strictly larger volume, so ties keep the lower level.
					if(askVolume>maxVolume) //find max volume number of price level
					{
						maxVolume=askVolume;
						cotPosSeries.Set(levelIndex/ levelCount*100);
					}
					
					if(bidVolume>maxVolume) //find max volume number of price level
					{
						maxVolume=bidVolume;
						cotPosSeries.Set(levelIndex/ levelCount*100);
					}
					
					nextKey=CurrentBar + "-" +(scanPrice+TickSize);

					
					// Flags are recomputed on each tick, so this level's old flags are cleared
					// before the tests; levels without data are not visited and keep theirs.
					if (imbalanceFlags.ContainsKey(priceKey))
					{
						
						imbalanceFlags[priceKey].askImbalance=false;
						imbalanceFlags[priceKey].bidImbalance=false;
					}

					
					// Bid imbalance compares this level's bid with the ask one tick higher. With
					// BidThreshold 150, a bid of 300 against a next ask of 200 passes, since 300
					// >= 200*1.5. A missing next level skips the test, and the series ends up
					// holding the volume of the highest flagged level.
					if (DeltaList.ContainsKey(nextKey))
					{
						nextParts=DeltaList[nextKey].Split('x');
						nextBid=Convert.ToInt32(nextParts[0]);
						nextAsk=Convert.ToInt32(nextParts[1]);
						
						if (bidVolume>= nextAsk * (BidThreshold / 100.0))
						{
							
							bidImbalanceSeries.Set(bidVolume);
							
							if (!imbalanceFlags.ContainsKey(priceKey))
							{
								
								imbalanceFlags.Add(priceKey,new ImbalanceFlag());
							}
							imbalanceFlags[priceKey].bidImbalance=true;
							imbalanceFlags[priceKey].price=scanPrice;
						}
					}
				
					// Ask imbalance compares the ask here with the bid of the previously scanned
					// level that had data. prevBid and prevAsk are cleared before the scan, so the
					// lowest level is not tested. A zero on either side skips the test.
					if (prevBid!=0 && prevAsk!=0 && askVolume>= prevBid * (AskThreshold / 100.0))
					{
						askImbalanceSeries.Set(askVolume);
						
						if (!imbalanceFlags.ContainsKey(priceKey))
						{
							
							imbalanceFlags.Add(priceKey,new ImbalanceFlag());
						}
						imbalanceFlags[priceKey].askImbalance=true;
						imbalanceFlags[priceKey].price=scanPrice;
					}

					
					
					
					
					
					// Only levels with data update these, so the next comparison uses the nearest
					// lower level that had trades, which may be more than one tick below.
					prevAsk=askVolume;
					prevBid=bidVolume;
					
					
				}

				levelIndex=levelIndex+1;
				
			}

			// bidVolume still holds the value last read in the scan, which is the highest level
			// with data when the bar has any.
			topBidSeries.Set(bidVolume);
			barDelta=totalAsk-totalBid;
			deltaSeries.Set(barDelta);

			bidDecSeries.Set(false);
			
			
			// BidDec is true when the first BidDecCount levels with data, counted from the lowest
			// price, have strictly rising bid volume going up, so bids fall toward the low.
			// Example with 3: bids 10, 20, 35 pass, while 10, 20, 20 fail. A count of 0 or 1
			// compares nothing and gives true once enough levels exist.
			if (bid_list.Count >= BidDecCount)
			{
				bool bidDec = true;

				for (int k = 0; k < BidDecCount - 1; k++)
				{
					if (bid_list[k] < bid_list[k + 1])
					{
						continue;
					}

					bidDec = false;
					break;
				}
				bidDecSeries.Set(bidDec);
			}
			
			askIncSeries.Set(false);
			if (ask_list.Count >= AskIncCount)
			{
				bool askInc = true;

				// AskInc checks the top AskIncCount levels with data: l runs from the last index
				// down to Count-AskIncCount+1, and each ask must be strictly below the one beneath
				// it. Example with 3 and five levels: indices 4 and 3 are compared with 3 and 2,
				// so asks 40, 30, 20 at the top pass.
				for (int l = (ask_list.Count - 1); l > ((ask_list.Count - 1) - AskIncCount) + 1; l--)
				{
					if (ask_list[l - 1] > ask_list[l])
					{
						continue;
					}

					askInc = false;
					break;
				}

				askIncSeries.Set(askInc);
			}

			// Redrawn each tick under one tag, so the text always shows only the current bar.
			DrawTextFixed("bardelta", barText, TextPosition.BottomLeft); 

			
			
		
		}
		
		/// <summary>
		/// bar is a bars-ago offset; it is turned into the absolute index used in DeltaList keys.
		/// The method sums every level of that bar, prints both totals and returns ask minus bid.
		/// It overwrites the scratch fields and totals that OnBarUpdate also uses.
		/// </summary>
		public int GetDelta(int bar)
		{
			int barNumber = CurrentBar - bar;
			totalBid=0;
			totalAsk=0;
			
			for (scanPrice=Low[bar]; scanPrice < High[bar]+TickSize; scanPrice=scanPrice+TickSize)
			{
				scanPrice=Instrument.MasterInstrument.Round2TickSize(scanPrice);
				
				priceKey=barNumber + "-" +scanPrice;
				if (DeltaList.ContainsKey(priceKey))
				{
					levelParts= DeltaList[priceKey].Split('x');
					bidVolume=Convert.ToInt32(levelParts[0]);
					askVolume=Convert.ToInt32(levelParts[1]);
					totalBid=totalBid + Convert.ToInt32(levelParts[0]);
					totalAsk=totalAsk + Convert.ToInt32(levelParts[1]);
				}
			}
			
			Print(Time[0] + " sb:" + totalBid + " sa:" + totalAsk);
			barDelta=totalAsk-totalBid;
			return barDelta;
		}
		
		/// <summary>
		/// Ask and Bid updates only store the best prices for later classification. Each Last trade
		/// is added to the running total for its price and side, raises that side's largest-trade
		/// record when it is bigger, and writes the full four-field snapshot of that price into
		/// DeltaList under the current bar, replacing any earlier value.
		/// </summary>
		protected override void OnMarketData(MarketDataEventArgs e)
		{
			try
			{
				tradeInfo="";
				if (e.MarketDataType == MarketDataType.Ask)
				{
					mydeltaItem.deltaAsk=e.Price;
					return;
				}
				if (e.MarketDataType == MarketDataType.Bid)
				{
					mydeltaItem.deltaBid=e.Price;
					return;
				}
				if (e.MarketDataType != MarketDataType.Last) return;
				
				// The key uses CurrentBar as it stands when the trade arrives; deltaItem.update
				// later moves the last trade out of a bar's entries when the trade's time is at or
				// after that bar's timestamp.
				tradeKey=CurrentBar + "-" + e.Price;
				tradeInfo=e.Time.Ticks + " A:" + e.MarketData.Ask.Price + "/" + mydeltaItem.deltaAsk + " B:" + e.MarketData.Bid.Price + "/" + mydeltaItem.deltaBid + " P:" + e.Price + " V:" + e.Volume;
				tradeSide="";
				
				// A trade at or above the best ask counts as a buy, at or below the best bid as a
				// sell. A trade strictly between them is counted on neither side, and no trade
				// before the first ask quote is a buy.
				if (mydeltaItem.deltaAsk != 0 && e.Price >= mydeltaItem.deltaAsk)
				{
					tradeSide=tradeSide + " ->Buy";
					lastBuyPrice=e.Price;
					lastBuyVolume=e.Volume;
					lastBuyTime=e.Time;
					
					if (!askVolumes.ContainsKey(e.Price)) askVolumes.Add(e.Price,0);
					if (!bidVolumes.ContainsKey(e.Price)) bidVolumes.Add(e.Price,0);
					if (!maxAskBlocks.ContainsKey(e.Price)) maxBidBlocks.Add(e.Price,0);
					if (!maxAskBlocks.ContainsKey(e.Price)) maxAskBlocks.Add(e.Price,0);
					
					// Keeps the largest single buy at this price; trades of 5, 30 and 12 leave 30.
					if (e.Volume > maxAskBlocks[e.Price]) maxAskBlocks[e.Price]=e.Volume;
					
					askVolumes[e.Price] = Convert.ToInt32(askVolumes[e.Price]) + Convert.ToInt32(e.Volume);
					lastTradeText="A:" + e.Price + "#" + askVolumes[e.Price];
					
					if (!DeltaList.ContainsKey(tradeKey))
					{
						DeltaList.Add(tradeKey, bidVolumes[e.Price].ToString("0") + "x" + askVolumes[e.Price].ToString("0") + "x" + maxBidBlocks[e.Price] + "x" + maxAskBlocks[e.Price]);
					}
					else
					{
						DeltaList[tradeKey] = bidVolumes[e.Price].ToString("0") + "x" + askVolumes[e.Price].ToString("0") + "x" + maxBidBlocks[e.Price] + "x" + maxAskBlocks[e.Price];
					}
				}
				else if (e.Price <= mydeltaItem.deltaBid)
				{
					tradeSide=tradeSide + " ->Sell";
					lastSellPrice=e.Price;
					lastSellVolume=e.Volume;
					lastSellTime=e.Time;
					
					if (!bidVolumes.ContainsKey(e.Price)) bidVolumes.Add(e.Price,0);
					if (!askVolumes.ContainsKey(e.Price)) askVolumes.Add(e.Price,0);
					if (!maxAskBlocks.ContainsKey(e.Price)) maxBidBlocks.Add(e.Price,0);
					if (!maxAskBlocks.ContainsKey(e.Price)) maxAskBlocks.Add(e.Price,0);
					
					if (e.Volume > maxBidBlocks[e.Price]) maxBidBlocks[e.Price]=e.Volume;
					
					bidVolumes[e.Price] = Convert.ToInt32(bidVolumes[e.Price]) + Convert.ToInt32(e.Volume);
					lastTradeText="B" + e.Price + "#" + bidVolumes[e.Price];
					
					if (!DeltaList.ContainsKey(tradeKey))
					{
						DeltaList.Add(tradeKey, bidVolumes[e.Price].ToString("0") + "x" + askVolumes[e.Price].ToString("0") + "x" + maxBidBlocks[e.Price] + "x" + maxAskBlocks[e.Price]);
					}
					else
					{
						DeltaList[tradeKey] = bidVolumes[e.Price].ToString("0") + "x" + askVolumes[e.Price].ToString("0") + "x" + maxBidBlocks[e.Price] + "x" + maxAskBlocks[e.Price];
					}
				}
			}
			catch(Exception exception){ Print("Error@OnMarketData:" + exception.Message); }
		}
		
		/// <summary>
		/// Lists each price in bids in ascending order, together with the ask volume at the same
		/// price.
		/// </summary>
		private string ListLevels(SortedList<double,int> bids, SortedList<double,int> asks)
		{
			listText="";
			
			foreach (double level in bids.Keys)
			{
				listText = listText + level + ":" + bids[level] + "x" + asks[level] + Environment.NewLine;
			}
			return listText;
		}

		
		/// <summary>
		/// Read-only views of the internal series for other scripts; Browsable false and XmlIgnore
		/// keep them out of the property grid and saved settings.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public DataSeries AskImbalance
		{
			get
			{
				return askImbalanceSeries;
			}
		}
		
		[Browsable(false)]
		[XmlIgnore]
		public DataSeries BidImbalance
		{
			get
			{
				return bidImbalanceSeries;
			}
		}
		
		[XmlIgnore]
		[Browsable(false)]
		public IntSeries TopBid
		{
			get
			{
				return topBidSeries;
			}
		}

		[XmlIgnore]
		[Browsable(false)]
		public IntSeries BottomAsk
		{
			get
			{
				return bottomAskSeries;
			}
		}
		
		[Browsable(false)]
		[XmlIgnore]
		public DataSeries CotPos
		{
			get
			{
				return cotPosSeries;
			}
		}
		
		[Browsable(false)]
		[XmlIgnore]
		public DataSeries Delta
		{
			get
			{
				return deltaSeries;
			}
		}
		
		[XmlIgnore]
		[Browsable(false)]
		public BoolSeries BidDec
		{
			get
			{
				return bidDecSeries;
			}
		}

		[XmlIgnore]
		[Browsable(false)]
		public BoolSeries AskInc
		{
			get
			{
				return askIncSeries;
			}
		}
		

        /// <summary>
        /// Number of levels BidDec tests; negative input is stored as 0.
        /// </summary>
        [Description("")]
        [GridCategory("Parameters")]
        public int BidDecCount
        {
            get { return bidDecCount; }
            set { bidDecCount = Math.Max(0, value); }
        }

        [Description("")]
        [GridCategory("Parameters")]
        public int AskIncCount
        {
            get { return askIncCount; }
            set { askIncCount = Math.Max(0, value); }
        }
		
		
		/// <summary>
		/// Percent ratio for the ask imbalance test, stored as given; at 0 any nonzero ask above a
		/// level with nonzero volumes qualifies.
		/// </summary>
		[Category("	Trade Imbalance")]
		[Gui.Design.DisplayName("Threshold(%)")]
		[Description("")]
        public int AskThreshold
        {
            get { return askThreshold; }
            set { askThreshold = value; }
        }

        [Description("")]
        [Gui.Design.DisplayName("Threshold(%)")]
        [Category("	Trade Imbalance")]
		public int BidThreshold
        {
            get { return bidThreshold; }
            set { bidThreshold = value; }
        }
		
		
		[Category("	BlockTrades")]
		[Gui.Design.DisplayName("MinBlockSize")]
		public int MinBlockSize
        {
            get { return minBlockSize; }
            set { minBlockSize = value; }
        }
		
		
		/// <summary>
		/// Returns the lowest price of each run of zoneSize consecutive tick levels in bar
		/// currentbar, an absolute index, whose largest single trade on side ("ask" or "bid") is at
		/// least filterSize. Each qualifying level starts its own check, so runs overlap: with
		/// zoneSize 2 and three qualifying levels in a row, the first two prices are returned. Any
		/// exception ends the scan and returns what was found.
		/// </summary>
		public List<double> GetZones(int currentbar, int filterSize, int zoneSize, string side)
		{
			// Update forces pending bar updates to run, so DeltaList includes the latest data
			// before it is read.
			Update();
			List<double> zones = new List<double>();
			Dictionary<double, LevelData> dictionary = this.GetBarLevels(currentbar);
			double levelPrice;

			try
			{
				int levelSize = 0;
				int count = 0;
		
				int barsAgo = 0;
				// Converts the absolute bar index to a bars-ago offset for Low and High; with 500
				// bars, bar 497 is 2 bars ago.
				barsAgo=BarsArray[0].Count-currentbar-1;
			
				for (levelPrice = Low[barsAgo]; levelPrice < High[barsAgo] + TickSize; levelPrice += TickSize)
				{
					levelPrice = Instrument.MasterInstrument.Round2TickSize(levelPrice);

					if (!dictionary.ContainsKey(levelPrice))
					{
						continue;
					}
				
					switch (side)
					{
						case "ask":
						{
							levelSize = (dictionary[levelPrice]).askBlock;
							break;
						}
						case "bid":
						{
							levelSize = (dictionary[levelPrice]).bidBlock;
							break;
						}
					}
				
				
					if (levelSize >= filterSize)
					{
						count = 1;
						// A zoneSize of 1 needs no neighbours. Larger sizes walk upward until a
						// gap or a level below filterSize ends the run or it reaches the size. A
						// zoneSize below 1 can never be reached and adds nothing.
						if (1 == zoneSize)
						{
							zones.Add(levelPrice);
						}
						else
						{
							double nextPrice;
							for (nextPrice = (levelPrice + TickSize); nextPrice < High[barsAgo] + TickSize; nextPrice += TickSize)
							{
								nextPrice = Instrument.MasterInstrument.Round2TickSize(nextPrice);
								if (!dictionary.ContainsKey(nextPrice))
								{
									break;
								}
								switch (side)
								{
									case "ask":
									{
										levelSize = (dictionary[nextPrice]).askBlock;	
										break;
									}
									case "bid":
									{
										levelSize = (dictionary[nextPrice]).bidBlock;
										break;
									}
								}
								if (levelSize < filterSize)
								{
									break;
								}
								count++;
								if (count == zoneSize)
								{
									zones.Add(levelPrice);
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return zones;
		}
		
		/// <summary>
		/// Works like GetZones, but a level qualifies when its total volume on side is at least
		/// filterSize and OnBarUpdate flagged it as imbalanced on that side. It returns the lowest
		/// price of each run of stackSize such levels. Flags exist only for levels OnBarUpdate has
		/// scanned, so results depend on OnBarUpdate having processed that bar.
		/// </summary>
		public List<double> GetIStack(int currentbar, int filterSize, int stackSize, string side)
		{
			Update();
			
			List<double> stacks = new List<double>();
			Dictionary<double, LevelData> dictionary = this.GetBarLevels(currentbar);
			int levelSize = 0;
			int count = 0;
			
			bool imbalanced=false;
			string key;
			
			double levelPrice;
			double nextPrice;
			
			int barsAgo = 0;
			barsAgo=BarsArray[0].Count-currentbar-1;
			
			try
			{
			for (levelPrice = Low[barsAgo]; levelPrice < High[barsAgo] + TickSize; levelPrice += TickSize)
			{
				levelPrice = Instrument.MasterInstrument.Round2TickSize(levelPrice);
				if (!dictionary.ContainsKey(levelPrice))
				{
					continue;
				}

				
				switch (side)
				{
				
					case "ask":
					{
						levelSize = dictionary[levelPrice].ask;
						key=currentbar+"-"+levelPrice;
						
						
						if (imbalanceFlags.ContainsKey(key))
						{
							imbalanced= imbalanceFlags[key].askImbalance;
						}
						else
						{
							
							imbalanced=false;
						}
						
						
						
						break;
					}
					case "bid":
					{
						levelSize = dictionary[levelPrice].bid;
						key=currentbar+"-"+levelPrice;
						
						
						if (imbalanceFlags.ContainsKey(key))
						{
							imbalanced= imbalanceFlags[key].bidImbalance;
						}
						else
						{
							
							imbalanced=false;
						}
					
						
						break;
					}
				}
				if (levelSize < filterSize)
				{
					continue;
				}
	

				if (imbalanced)
				{
					
					count = 1;
					if (1 == stackSize)
					{
						stacks.Add(levelPrice);
					}
					else
					{
						for (nextPrice = (levelPrice + TickSize); nextPrice < High[barsAgo] + TickSize; nextPrice += TickSize)
						{
							nextPrice = Instrument.MasterInstrument.Round2TickSize(nextPrice);
							if (!dictionary.ContainsKey(nextPrice))
							{
								break;
							}
							switch (side)
							{
								case "ask":
								{
									levelSize = dictionary[nextPrice].ask;
									key=currentbar+"-"+nextPrice;
									
									if (imbalanceFlags.ContainsKey(key)) 
									{
										imbalanced= imbalanceFlags[key].askImbalance;
										
									}
									else
									{
							
										imbalanced=false;
									}
									
									
									break;
								}
								case "bid":
								{
									levelSize = dictionary[nextPrice].bid;
									key=currentbar+"-"+nextPrice;
									
									if (imbalanceFlags.ContainsKey(key))
									{
										imbalanced= imbalanceFlags[key].bidImbalance;
										
									}
									else
									{
							
										imbalanced=false;
									}									
									
									break;
								}
							
							}
							if (levelSize < filterSize || !imbalanced)
							{
								
								break;
							}
							count++;
							if (count == stackSize)
							{
								stacks.Add(levelPrice);
								break;
							}
						}
					}
				}
			
			}
			return stacks;
			}
			
			catch(Exception)
			{
				return stacks;
			}
		}
		
		
		/// <summary>
		/// Returns the larger of the two largest-trade values stored for that bar and price, or 0
		/// when there is no entry or it cannot be parsed. price must match the stored key text, so
		/// a price not rounded to the tick may find nothing.
		/// </summary>
		public long GetMaxBlock (int currentbar, double price)
		{
			
			try{	
				Update();
				string keyTest = currentbar + "-" + price;
				
					
				if (DeltaList.ContainsKey(keyTest))
				{
					string[] blockDetail=DeltaList[keyTest].Split('x');
					// The results are discarded; a field that isn't a number throws here and the
					// method returns 0.
					Convert.ToInt32(blockDetail[0]);
					Convert.ToInt32(blockDetail[1]);
					
					bidBlock=0;
					askBlock=0;
					
					if (blockDetail.Length>2)bidBlock = Convert.ToInt32(blockDetail[2]);
					if (blockDetail.Length>3)askBlock = Convert.ToInt32(blockDetail[3]);

					return Math.Max(bidBlock,askBlock);
	
				}
				return 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}
		
		/// <summary>
		/// Same lookup as GetMaxBlock, but returns only the bid-side value and does not call Update
		/// first.
		/// </summary>
		public long GetBidBlock (int currentbar, double price)
		{
			
			try{	
				
				string keyTest = currentbar + "-" + price;
				
					
				if (DeltaList.ContainsKey(keyTest))
				{
					string[] blockDetail=DeltaList[keyTest].Split('x');
					Convert.ToInt32(blockDetail[0]);
					Convert.ToInt32(blockDetail[1]);
					
					bidBlock=0;
					askBlock=0;

					
					if (blockDetail.Length>2)bidBlock = Convert.ToInt32(blockDetail[2]);
					if (blockDetail.Length>3)askBlock = Convert.ToInt32(blockDetail[3]);
					
					return bidBlock;
	
				}
				return 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}
		
		/// <summary>
		/// Same lookup as GetBidBlock, returning the ask-side value.
		/// </summary>
		public long GetAskBlock (int currentbar, double price)
		{
			
			try{	
				
				string keyTest = currentbar + "-" + price;
				
					
				if (DeltaList.ContainsKey(keyTest))
				{
					string[] blockDetail=DeltaList[keyTest].Split('x');
					Convert.ToInt32(blockDetail[0]);
					Convert.ToInt32(blockDetail[1]);
					
					bidBlock=0;
					askBlock=0;

					if (blockDetail.Length>2)bidBlock = Convert.ToInt32(blockDetail[2]);
					if (blockDetail.Length>3)askBlock = Convert.ToInt32(blockDetail[3]);

					return askBlock;
	
				}
				return 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}
		
		/// <summary>
		/// Collects every level of the bar that has an entry into a map keyed by price. It also
		/// rebuilds activeBarString and activeBarLines as lines of the two block sizes, highest
		/// price first, with prices shown to two decimals. Both public fields are reset on every
		/// call, so they describe the last bar requested.
		/// </summary>
		private Dictionary<double,LevelData> GetBarLevels(int barNumber)
		{
			Dictionary<double,LevelData> bardata = new Dictionary<double,LevelData>();
			
			int barsAgo = 0;
			barsAgo=BarsArray[0].Count-barNumber-1;
			
			activeBarLines.Clear();
			activeBarString="";
			for (double levelPrice = Low[barsAgo]; levelPrice < High[barsAgo] + TickSize; levelPrice = levelPrice + TickSize)
			{
				levelPrice = Instrument.MasterInstrument.Round2TickSize(levelPrice);
				
				priceKey = barNumber + "-" + levelPrice;

				
				if (DeltaList.ContainsKey(priceKey))
				{	
					levelParts = DeltaList[priceKey].Split('x');
					int bid = Convert.ToInt32(levelParts[0]);
					int ask = Convert.ToInt32(levelParts[1]);
					
					bidBlock=0;
					askBlock=0;
					
					if (levelParts.Length>2)bidBlock = Convert.ToInt32(levelParts[2]);
					if (levelParts.Length>3)askBlock = Convert.ToInt32(levelParts[3]);
					
					bardata.Add(levelPrice, new LevelData(bid, ask, bidBlock, askBlock));
					
					activeBarString = levelPrice .ToString("0.00")+" - "+ bidBlock + " x " + askBlock +Environment.NewLine + activeBarString;
					activeBarLines.Insert(0, levelPrice.ToString("0.00")+" - "+ bidBlock + " x " + askBlock);
					
				}
			}
			
			
			return bardata;
		}
		
		/// <summary>
		/// These two convert a color to and from its ARGB integer written as decimal text.
		/// </summary>
		private string ColorToString(Color color)
		{
			return color.ToArgb().ToString();
		}

		private Color StringToColor(string text)
		{
			return Color.FromArgb(Convert.ToInt32(text));
		}

		private class LevelData
		{
			public LevelData(int bidQty, int askQty, int bidMax, int askMax)
			{
				ask = askQty;
				bid = bidQty;
				
				bidBlock = bidMax;
				askBlock = askMax;
			}

			public int ask;

			public int bid;
			
			public int bidBlock;
			
			public int askBlock;

		}
		
		

		/// <summary>
		/// Wraps a Color for XML settings. Web holds the HTML form, and Alpha is written only when
		/// the color is not fully opaque, using the ShouldSerialize naming that XmlSerializer
		/// recognizes. Implicit conversions let it stand in for Color.
		/// </summary>
		public class XmlColor
		{
			private Color color = Color.Black;
			
			public XmlColor()
			{
			}

			public XmlColor(Color c)
			{
				this.color = c;
			}

			public Color ToColor()
			{
				return this.color;
			}

			public void FromColor(Color c)
			{
				this.color = c;
			}

			public static implicit operator Color(MarketDeltaMini.XmlColor x)
			{
				return x.ToColor();
			}

			public static implicit operator MarketDeltaMini.XmlColor(Color c)
			{
				return new MarketDeltaMini.XmlColor(c);
			}

			[XmlAttribute]
			public string Web
			{
				get
				{
					return System.Drawing.ColorTranslator.ToHtml(this.color);
				}
				set
				{
					try
					{
						// ToHtml drops alpha, so an alpha set earlier is reapplied to the parsed
						// color; text that cannot be parsed yields black.
						if (this.Alpha == 255)
						{
							this.color = System.Drawing.ColorTranslator.FromHtml(value);
						}
						else
						{
							this.color = Color.FromArgb(this.Alpha, System.Drawing.ColorTranslator.FromHtml(value));
						}
					}
					catch (Exception)
					{
						this.color = Color.Black;
					}
				}
			}

			[XmlAttribute]
			public byte Alpha
			{
				get
				{
					return this.color.A;
				}
				set
				{
					if (value != this.color.A)
					{
						this.color = Color.FromArgb(value, this.color);
					}
				}
			}

			public bool ShouldSerializeAlpha()
			{
				return (this.Alpha < 255);
			}
		}
		
		
		/// <summary>
		/// Supplies a fixed drop-down of the .wav file names in the install directory's sounds
		/// folder. The list is read once per process and cached in the static field, so files added
		/// later do not appear until the process restarts.
		/// </summary>
		public class WaveConverter : TypeConverter
		{
			private static string[] soundFiles;
			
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
				if (soundFiles == null)
				{
					string[] files = Directory.GetFiles(NinjaTrader.Cbi.Core.InstallDir + @"\sounds\\", "*.wav");
					StringCollection col = new StringCollection();
						for (int i = 0; i < files.Length; i++)
						{
							col.Add(Path.GetFileName(files[i]));
						}
					string[] arr = new string[col.Count];
					col.CopyTo(arr, 0);
					soundFiles = arr;
				}
				return new TypeConverter.StandardValuesCollection(soundFiles);
			}
		}

    }
}

#region Generated code
// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator {
	public partial class Indicator : IndicatorBase
	{
		/// <summary>
		/// One cached instance per distinct pair of counts, searched linearly on each call.
		/// </summary>
		private List<MarketDeltaMini> cacheMarketDeltaMini = new List<MarketDeltaMini>();

		/// <summary>
		/// The MarketDeltaMini for these counts on this indicator's bars, created once and fed the
		/// same events as this indicator, before it.
		/// </summary>
		public MarketDeltaMini MarketDeltaMini(int askIncCount, int bidDecCount)
		{
			foreach (MarketDeltaMini cached in cacheMarketDeltaMini)
			{
				if (cached.AskIncCount == askIncCount && cached.BidDecCount == bidDecCount)
					return cached;
			}

			MarketDeltaMini indicator = new MarketDeltaMini();
			indicator.AskIncCount = askIncCount;
			indicator.BidDecCount = bidDecCount;
			AddChild(indicator);
			cacheMarketDeltaMini.Add(indicator);
			return indicator;
		}
	}
}
#endregion
