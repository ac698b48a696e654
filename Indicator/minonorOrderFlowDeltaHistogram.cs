/*
 * Classifies each trade as a buy or a sell and plots each bar's net volume delta as a green or red
 * histogram, with optional sounds and a signal mark when delta crosses set limits. OnMarketData
 * stores the latest bid and ask and adds trade volume to buyVolume or sellVolume. OnBarUpdate
 * resets those totals when a new bar begins, scales the delta by the divisor chosen in OnStartUp,
 * and writes it into the up or down series. The nested converters fill the property grid's
 * drop-downs, and XmlColor carries a Color through XML as text.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.Indicator
{
	[Description("Empty placeholder indicator for creating plots in NinjaScript Strategies")]
	public class minonorOrderFlowDeltaHistogram : Indicator
	{
		private Font textFont;
		public bool plotWay = false;
		private Font headerFont;
		private bool stateFlag = false;
		private object lockObject;
		private object syncObject;
		private bool refreshFlag = false;
		public bool Loaded = false;
		public long LoadCycle = 0L;
		private string lastTradeText = "";
		/// <summary>
		/// Latest ask and bid; both stay zero until the first quotes arrive, and Last trades are
		/// ignored until then.
		/// </summary>
		private double askPrice;
		private double bidPrice;
		private long lastBuyVolume;
		private long lastSellVolume;
		private DateTime lastBuyTime;
		private DateTime lastSellTime;
		/// <summary>
		/// Running totals for the current bar. OnMarketData adds to them and OnBarUpdate reseeds
		/// them when a new bar starts.
		/// </summary>
		private long buyVolume;
		private long sellVolume;
		private double lastTradePrice;
		private int seniority = 1;
		private int volumeDivisor = 1;
		/// <summary>
		/// Index of the bar last processed, compared with CurrentBar to detect the first update of
		/// a new bar.
		/// </summary>
		private int lastBar;
		private long barCount = 0L;
		/// <summary>
		/// Bar index of the last upper and lower alert, so each limit fires at most once per bar.
		/// </summary>
		private int upperAlertBar;
		private int lowerAlertBar;
		/// <summary>
		/// Starts at -1, so a first positive delta takes the "previous not positive" path and
		/// clears the down series.
		/// </summary>
		private long previousDelta = -1L;
		private string plotName = "Delta100";
		private double lastValue = 0.0;
		private int firstBarIndex;
		private int lastBarIndex;
		private SolidBrush colorUpBrush;
		private StringFormat textFormat = new StringFormat();
		private int textWidth = 0;
		/// <summary>
		/// Forex tick direction, "up" or "dn"; while it is still empty, trades are counted as
		/// neither buys nor sells.
		/// </summary>
		private string tickDirection = "";
		private SolidBrush textBrush = new SolidBrush(Color.Black);
		private SolidBrush upBrush = new SolidBrush(Color.MediumSeaGreen);
		private SolidBrush downBrush = new SolidBrush(Color.Red);
		private int offsetX = 0;
		private int offsetY = 0;
		private int withdrawTime = 10;
		private int withdrawCounter = 0;
		private bool markLimitBreak = true;
		private int barWidth;
		private int barSpacing;
		private int panelHeight;
		private int upperDeltaLimit = 100;
		private string upperDeltaSound = "Disabled";
		private int lowerDeltaLimit = -100;
		private string lowerDeltaSound = "Disabled";
		private double maxDelta = 0.0;
		private double minDelta;

		/// <summary>
		/// Index 1 matches the second Add in Initialize, the "Delta up" bar plot.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public DataSeries DeltaUp
		{
			get
			{
				return this.Values[1];
			}
		}

		[Browsable(false)]
		[XmlIgnore]
		public DataSeries DeltaDn
		{
			get
			{
				return this.Values[2];
			}
		}

		[XmlIgnore]
		[Browsable(false)]
		public DataSeries Signal
		{
			get
			{
				return this.Values[0];
			}
		}

		[GridCategory("Parameters")]
		public bool MarkLimitBreak
		{
			get
			{
				return this.markLimitBreak;
			}
			set
			{
				this.markLimitBreak = value;
			}
		}

		[GridCategory("Parameters")]
		public int UpperDeltaLimit
		{
			get
			{
				return this.upperDeltaLimit;
			}
			set
			{
				this.upperDeltaLimit = value;
			}
		}

		[GridCategory("Parameters")]
		[Description("")]
		[TypeConverter(typeof(minonorOrderFlowDeltaHistogram.WaveConverter))]
		public string UpperDeltaSound
		{
			get
			{
				return this.upperDeltaSound;
			}
			set
			{
				this.upperDeltaSound = value;
			}
		}

		[GridCategory("Parameters")]
		public int LowerDeltaLimit
		{
			get
			{
				return this.lowerDeltaLimit;
			}
			set
			{
				this.lowerDeltaLimit = value;
			}
		}

		[GridCategory("Parameters")]
		[TypeConverter(typeof(minonorOrderFlowDeltaHistogram.WaveConverter))]
		[Description("")]
		public string LowerDeltaSound
		{
			get
			{
				return this.lowerDeltaSound;
			}
			set
			{
				this.lowerDeltaSound = value;
			}
		}

		/// <summary>
		/// This method is used to configure the indicator and is called once before any bar data is loaded.
		/// </summary>
		protected override void Initialize()
		{
			// The order of these Adds fixes the Values indices: 0 is Signal, 1 is Delta up, 2 is
			// Delta down.
			this.Add(new Plot(new Pen(Color.Blue, 5f), PlotStyle.Hash, "Signal"));
			this.Add(new Plot(new Pen(Color.MediumSeaGreen, 5f), PlotStyle.Bar, "Delta up"));
			this.Add(new Plot(new Pen(Color.Red, 5f), PlotStyle.Bar, "Delta down"));
			this.Add(new Line(Color.DarkGray, 0.0, "Zero line"));
			this.textFormat.Alignment = StringAlignment.Center;
			this.textFormat.LineAlignment = StringAlignment.Center;
			// Runs OnBarUpdate on every incoming tick, so the live bar's delta grows as trades
			// arrive.
			this.CalculateOnBarClose = false;
			this.Overlay = false;
			this.PriceTypeSupported = false;
			this.DrawOnPricePanel = false;
			// Bounds the up series at zero and above and the down series at zero and below.
			this.Plots[1].Min = 0.0;
			this.Plots[2].Max = 0.0;
			this.MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
		}

		/// <summary>
		/// Called on the first call to OnBarUpdate() to allow factory instatiation
		/// </summary>
		protected override void OnStartUp()
		{
			// Sets the divisor that scales volume for display. Forex uses 1,000,000 and futures
			// use 1,000; every other type keeps 1. For example, a futures delta of 250,000 plots
			// as 250.
			if (this.Instrument.MasterInstrument.InstrumentType == InstrumentType.Forex)
			{
				this.volumeDivisor = 1000000;
			}
			if (this.Instrument.MasterInstrument.InstrumentType == InstrumentType.Future)
			{
				this.volumeDivisor = 1000;
			}
		}

		/// <summary>
		/// Called on each market data event (incoming quote or trade)
		/// </summary>
		protected override void OnMarketData(MarketDataEventArgs e)
		{
			// Quote updates only refresh the stored price and return without touching the totals.
			if (e.MarketDataType == MarketDataType.Ask)
			{
				this.askPrice = e.Price;
				return;
			}
			if (e.MarketDataType == MarketDataType.Bid)
			{
				this.bidPrice = e.Price;
				return;
			}
			if (e.MarketDataType == MarketDataType.Last && this.askPrice != 0.0)
			{
				if (this.bidPrice == 0.0)
				{
					return;
				}
				// Forex trades use the tick rule. A trade is classified by the direction that
				// earlier trades set, and only then does its own price update that direction. For
				// example, trades at 1.1000, 1.1002 and 1.1002 go as follows: the first two are
				// uncounted because the direction is still empty, the second sets "up", and the
				// third counts as a buy. An unchanged price keeps the previous direction.
				if (this.Instrument.MasterInstrument.InstrumentType == InstrumentType.Forex)
				{
					this.lastTradeText = " " + e.Volume.ToString();
					if (this.tickDirection == "up")
					{
						this.buyVolume += e.Volume;
						this.lastBuyVolume = e.Volume;
						this.lastBuyTime = e.Time;
						this.lastTradeText = this.lastTradeText + " B " + this.lastBuyTime.ToString();
					}
					else if (this.tickDirection == "dn")
					{
						this.sellVolume += e.Volume;
						this.lastSellVolume = e.Volume;
						this.lastSellTime = e.Time;
						this.lastTradeText = this.lastTradeText + " S " + this.lastSellTime.ToString();
					}
					if (this.lastTradePrice != 0.0)
					{
						if (e.Price > this.lastTradePrice)
						{
							this.tickDirection = "up";
						}
						if (e.Price < this.lastTradePrice)
						{
							this.tickDirection = "dn";
						}
					}
					this.lastTradePrice = e.Price;
					return;
				}
				// Other instruments compare with the quotes. A trade at or above the ask is a buy
				// and one at or below the bid is a sell. Trades strictly inside the spread are
				// counted as neither.
				this.lastTradeText = " " + e.Volume.ToString();
				if (e.Price >= this.askPrice)
				{
					this.buyVolume += e.Volume;
					this.lastBuyVolume = e.Volume;
					this.lastBuyTime = e.Time;
					this.lastTradeText = this.lastTradeText + " B " + this.lastBuyTime.ToString();
					return;
				}
				if (e.Price <= this.bidPrice)
				{
					this.sellVolume += e.Volume;
					this.lastSellVolume = e.Volume;
					this.lastSellTime = e.Time;
					this.lastTradeText = this.lastTradeText + " S " + this.lastSellTime.ToString();
				}
			}
		}

		/// <summary>
		/// Called on each bar update event (incoming tick)
		/// </summary>
		protected override void OnBarUpdate()
		{
			// On a new bar, only the most recent buy and sell trade volumes carry over, and only
			// when their timestamps are at or after Time[1]. Otherwise the totals restart at zero.
			if (this.CurrentBar != this.lastBar)
			{
				this.lastBar = this.CurrentBar;
				if (this.lastBuyTime >= this.Time[1])
				{
					this.buyVolume = this.lastBuyVolume;
				}
				else
				{
					this.buyVolume = 0L;
				}
				if (this.lastSellTime >= this.Time[1])
				{
					this.sellVolume = this.lastSellVolume;
				}
				else
				{
					this.sellVolume = 0L;
				}
				this.barCount += 1L;
			}
			// Worked example: 1,500 bought and 600 sold on a future gives delta 900, which plots
			// as 0.9 on the up series. A delta of zero goes to the down series.
			long delta = this.buyVolume - this.sellVolume;
			if (delta > 0L)
			{
				// When the delta flips sign within the same bar, the opposite series' value for
				// this bar is reset. This keeps only one colored bar per bar.
				if (this.previousDelta <= 0L)
				{
					this.Values[2].Reset();
				}
				this.DeltaUp.Set((double)delta / this.volumeDivisor);
			}
			else
			{
				if (this.previousDelta > 0L)
				{
					this.Values[1].Reset();
				}
				this.DeltaDn.Set((double)delta / this.volumeDivisor);
			}
			this.previousDelta = delta;
			// Historical bars are only plotted. Alerts and Signal marks happen in real time only.
			if (this.Historical)
			{
				return;
			}
			// Compares the scaled delta with the limit. For example, with a limit of 100, a
			// futures delta of 120,000 gives 120 and fires. Later ticks in the same bar are
			// skipped because upperAlertBar already equals CurrentBar.
			if ((double)delta / this.volumeDivisor >= this.UpperDeltaLimit && this.upperAlertBar != this.CurrentBar)
			{
				this.upperAlertBar = this.CurrentBar;
				if (this.UpperDeltaSound != "Disabled")
				{
					// The chosen file name is joined to the install directory's sounds folder.
					// "Disabled" is the first entry that WaveConverter supplies.
					this.PlaySound(Core.InstallDir + "sounds\\" + this.UpperDeltaSound);
				}
				if (this.MarkLimitBreak)
				{
					// Marks the scaled delta at the tick where the limit was first reached in this
					// bar.
					this.Signal.Set((double)delta / this.volumeDivisor);
				}
			}
			if ((double)delta / this.volumeDivisor <= this.LowerDeltaLimit && this.lowerAlertBar != this.CurrentBar)
			{
				this.lowerAlertBar = this.CurrentBar;
				if (this.LowerDeltaSound != "Disabled")
				{
					this.PlaySound(Core.InstallDir + "sounds\\" + this.LowerDeltaSound);
				}
				if (this.MarkLimitBreak)
				{
					this.Signal.Set((double)delta / this.volumeDivisor);
				}
			}
		}

		public override string ToString()
		{
			return this.Name + "()";
		}

		/// <summary>
		/// Encodes the color as its ARGB integer in decimal text, which StringToColor turns back
		/// into a Color. Convert.ToInt32 throws on text that is not numeric.
		/// </summary>
		private string ColorToString(Color color)
		{
			return color.ToArgb().ToString();
		}

		private Color StringToColor(string text)
		{
			return Color.FromArgb(Convert.ToInt32(text));
		}

		/// <summary>
		/// Any exception from the base drawing is caught and discarded, so it does not leave this
		/// call.
		/// </summary>
		public override void Plot(Graphics graphics, Rectangle bounds, double min, double max)
		{
			try
			{
				base.Plot(graphics, bounds, min, max);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// XML form of a Color: an HTML color string plus an Alpha attribute that is written only
		/// when alpha is below 255. Because the Web setter reapplies the current alpha and the
		/// Alpha setter rebuilds the color, the two attributes give the same result in either
		/// order. An unparsable Web value becomes black.
		/// </summary>
		public class XmlColor
		{
			private Color color = Color.Black;

			[XmlAttribute]
			public string Web
			{
				get
				{
					return ColorTranslator.ToHtml(this.color);
				}
				set
				{
					try
					{
						if (this.Alpha == 255)
						{
							this.color = ColorTranslator.FromHtml(value);
						}
						else
						{
							this.color = Color.FromArgb(this.Alpha, ColorTranslator.FromHtml(value));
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
					// Rebuilds the color only when the alpha actually changes, keeping its RGB.
					if (value != this.color.A)
					{
						this.color = Color.FromArgb(value, this.color);
					}
				}
			}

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

			public bool ShouldSerializeAlpha()
			{
				return this.Alpha < 255;
			}

			public static implicit operator Color(minonorOrderFlowDeltaHistogram.XmlColor x)
			{
				return x.ToColor();
			}

			public static implicit operator minonorOrderFlowDeltaHistogram.XmlColor(Color c)
			{
				return new minonorOrderFlowDeltaHistogram.XmlColor(c);
			}
		}

		/// <summary>
		/// Offers a fixed, exclusive drop-down of two plot names.
		/// </summary>
		public class plotConverter : TypeConverter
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
				string[] value = new string[]
				{
					"Delta100",
					"Delta070"
				};
				return new TypeConverter.StandardValuesCollection(value);
			}
		}

		/// <summary>
		/// Lists the .wav file names in the install directory's sounds folder, with "Disabled" in
		/// front, for the sound properties' drop-down.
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
				string[] array;
				// The list is built on the first request and cached in a static field for the rest
				// of the process, so files added later do not appear.
				if (minonorOrderFlowDeltaHistogram.WaveConverter.soundFiles == null)
				{
					string[] files = Directory.GetFiles(Core.InstallDir + "\\sounds\\\\", "*.wav");
					System.Collections.Specialized.StringCollection stringCollection = new System.Collections.Specialized.StringCollection();
					for (int i = 0; i < files.Length; i++)
					{
						stringCollection.Add(Path.GetFileName(files[i]));
					}
					// One extra slot at index 0 is reserved for "Disabled", and the file names are
					// copied in from index 1.
					array = new string[stringCollection.Count + 1];
					stringCollection.CopyTo(array, 1);
					array[0] = "Disabled";
					minonorOrderFlowDeltaHistogram.WaveConverter.soundFiles = array;
				}
				else
				{
					array = minonorOrderFlowDeltaHistogram.WaveConverter.soundFiles;
				}
				return new TypeConverter.StandardValuesCollection(array);
			}
		}
	}
}
