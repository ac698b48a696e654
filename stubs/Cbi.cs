// Stand-in for the NinjaTrader 7 host (not the host itself): the instrument and install-folder
// members that the indicators call, written from what their callers need.
using System;
using System.Globalization;

namespace NinjaTrader.Cbi
{
	public enum InstrumentType { Stock, Future, Forex }

	/// <summary>The install folder; its sounds folder holds the .wav files the indicators offer.</summary>
	public static class Core
	{
		public static string InstallDir
		{
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar; }
		}
	}

	public class MasterInstrument
	{
		public InstrumentType InstrumentType;
		public double TickSize;

		public MasterInstrument(InstrumentType type, double tickSize)
		{
			InstrumentType = type;
			TickSize = tickSize;
		}

		/// <summary>The nearest multiple of the tick size.</summary>
		public double Round2TickSize(double price)
		{
			return Math.Round(Math.Round(price / TickSize) * TickSize, Decimals);
		}

		/// <summary>The value with as many decimals as the tick size has.</summary>
		public string FormatPrice(double value)
		{
			return value.ToString("F" + Decimals, CultureInfo.InvariantCulture);
		}

		private int Decimals
		{
			get
			{
				string tick = ((decimal)TickSize).ToString(CultureInfo.InvariantCulture);
				int dot = tick.IndexOf('.');
				return dot < 0 ? 0 : tick.Length - dot - 1;
			}
		}
	}

	public class Instrument
	{
		public string FullName;
		public MasterInstrument MasterInstrument;

		public Instrument(string fullName, MasterInstrument master)
		{
			FullName = fullName;
			MasterInstrument = master;
		}
	}
}
