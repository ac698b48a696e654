/*
 * Adds a Market Analyzer column that turns one-minute bars into a volatility level above a daily
 * settlement price. Each day, the first bar at or after SessionEnd records the previous bar's
 * close as that day's settlement. These closes go into a queue holding at most NumberOfClose
 * entries. OnBarUpdate computes their standard deviation and sets the column to settlement plus
 * StdNumber deviations, or stores the settlement date as text. Format then renders whichever
 * choice ColumnDisplay names. The nested converters supply the dropdown choices in the property
 * grid.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using System.IO;
using System.Collections.Specialized;
#endregion


namespace NinjaTrader.MarketAnalyzer
{
	// This column is displayed in the Market Analyzer window. All columns must descend from Column.
	public class evmeVik : Column
	{
		/// <summary>
		/// Exclusive dropdown for ColumnDisplay; its strings must match the switch cases in
		/// OnBarUpdate and Format exactly.
		/// </summary>
		public class columnConverter : TypeConverter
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
				return new StandardValuesCollection(new string[] 
				{
					"Date",
					"Value",
				});
			}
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
				return new StandardValuesCollection(new string[] 
				{
					"Seconds",
					"Minutes",
				});
			}
		}

		/// <summary>
		/// Lists the .wav files in the install's sounds folder, caching them in a static array that
		/// is built on the first call and shared by all instances.
		/// </summary>
		public class WaveConverter : TypeConverter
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
				if (wavelist == null)
				{
					string[] files = Directory.GetFiles(Core.InstallDir + @"\sounds\" + @"\", "*.wav");
					StringCollection tempList = new StringCollection();
					for (int i = 0; i < files.Length; ++i)
						tempList.Add(Path.GetFileName(files[i]));
					// One extra slot so "Disabled" sits at index 0; three files give an array of
					// four.
					wavelist = new string[tempList.Count + 1];
					tempList.CopyTo(wavelist, 1);
					wavelist[0] = "Disabled";
				}
				return new StandardValuesCollection(wavelist);
			}

			private static string[] wavelist;
		}	
		/// <summary>
		/// Day of month of the last recorded settlement, so only the first qualifying bar of each
		/// day enqueues a price.
		/// </summary>
		int currday = 0;
		double stdDeviation=0, settlementPrice = 0, upperAlert = 0;
		DateTime settlementTime;
		Color neutralColor = Color.Gray;
		bool periodSet = true;
		Queue<double> settlementPrices=new Queue<double>();
		string columndisplay = "";
		int settlementNumber = 2;
		double stdNumber = 0.8;
		int sessionEnd = 1645;
		string wave = "Disabled";
		string column = "Value";
		public evmeVik()
		{
		}

		protected override void Initialize()
		{
			Period = new Period(PeriodType.Minute, 1,MarketDataType.Last);
			CalculateOnBarCloseConfigurable = false;
			RequiresBars = true;
			// With the default of 2 closes this requests (2+1)*1440 = 4320 one-minute bars, about
			// three days.
			BoardControl.BarsBack = (settlementNumber+1) * 1440;
			DataSeriesConfigurable = false;

			CalculateOnBarClose = true;
			neutralColor = BoardControl.BackColor;
		}

		/// <summary>
		/// Population deviation, dividing by Count rather than Count-1; with an empty queue the
		/// double division gives NaN instead of throwing.
		/// </summary>
		private double stDev()
		{
			double sumOfSquares = 0.0;
			double sum = 0;
			double average = 0.0;

			foreach (double close in settlementPrices)
			{
				sum += close;
			}
			average = sum/settlementPrices.Count;
			foreach (double close in settlementPrices)
			{
				sumOfSquares += (close - average) * (close - average);
			}
			sumOfSquares /= settlementPrices.Count;
			return Math.Sqrt(sumOfSquares);
		}

		protected override void OnBarUpdate()
		{
			try
			{
				// ToTime yields HHmmss, so SessionEnd 1645 becomes 164500 and matches 16:45:00 or
				// later.
				if(ToTime(Time[0]) >= sessionEnd*100)
				{
					if(currday != Time[0].Day)
					{
						// Close[1] is the bar just before the session-end boundary, taken as the
						// day's settlement.
						settlementPrices.Enqueue(Close[1]);
						currday = Time[0].Day;
						settlementTime = Time[0];
						settlementPrice=Close[1];

						// Drops the oldest close so the window never exceeds settlementNumber
						// prices.
						if(settlementPrices.Count > settlementNumber)
						{
							settlementPrices.Dequeue();
						}
						
					}
				}
				stdDeviation=stDev();
				// Settlement 100, deviation 2, StdNumber 0.8 gives 101.6.
				upperAlert = settlementPrice+stdDeviation*stdNumber;
				
				switch (column)
				{
				case "Value":
					Value = upperAlert;
					break;
				// Value is left unchanged here; Format returns this stored string instead of the
				// number.
				case "Date":
					columndisplay = settlementTime.ToString("yyyyMMdd");
					break;
				}
			}
			catch(Exception e)
			{
				Print("Myc:" + e.Message);				
			}
		}
		
		protected override string Format(double value)
		{
			try
			{
				switch (column)
				{
				case "Value":
					return Instrument.MasterInstrument.FormatPrice(value);
				case "Date":
					return columndisplay;					
				}
			}
			catch (Exception)
			{
				// Any formatting failure shows a fixed marker rather than propagating.
				return "#invalid value#";
			}
			return value.ToString();
		}

		[GridCategory("Parameters")]
		[Description("")]
		public int NumberOfClose
		{
			get
			{
				return settlementNumber;
			}
			set
			{
				// Values below 2 are raised to 2, so stDev always works over at least two
				// settlements once the queue fills.
				if (value>=2)
					settlementNumber = value;
				else
					settlementNumber=2;
			}
		}
		
		[Description("")]
		[GridCategory("Parameters")]
		public double StdNumber
		{
			get
			{
				return stdNumber;
			}
			set
			{
				stdNumber = value;
			}
		}	
		
		[GridCategory("Parameters")]
		[Description("")]
		public int SessionEnd
		{
			get
			{
				return sessionEnd;
			}
			set
			{
				sessionEnd = value;
			}
		}
		[GridCategory("Parameters")]
		[TypeConverter(typeof(WaveConverter))]
		[Description("")]
		public string CrossAlert
		{
			get
			{
				return wave;
			}
			set
			{
				wave = value;
			}
		}

		[Category("Parameters")]
		[TypeConverter(typeof(columnConverter))]
		[Description("")]
		public string ColumnDisplay
		{
			get
			{
				return column;
			}
			set
			{
				column = value;
			}
		}
		
	}
}
