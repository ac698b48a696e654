// The example program: does the host's part for one indicator or the Market Analyzer column on a
// file of market events (see README.md, "The example program"), on the stand-in host in stubs/.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using NinjaTrader.MarketAnalyzer;

internal static class Program
{
	/// <summary>
	/// Every time in the events file and in the --live-from and --zone options must match this
	/// pattern exactly, in the invariant culture: a four-digit year, month, day, a 24-hour hour,
	/// minutes and seconds.
	/// </summary>
	private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

	[STAThread]
	private static int Main(string[] args)
	{
		// Both the indicator or column name and the events file are required; with fewer arguments
		// the usage text is printed and the exit code is 2.
		if (args.Length < 2)
		{
			Console.WriteLine("usage: Example NAME EVENTS.csv [--live-from TIME] [--period TYPE VALUE] [--instrument NAME]"
				+ " [--tick-size SIZE] [--type TYPE] [--set Property=Value]... [--zone FROM TO] [--png FILE]");
			return 2;
		}
		// With no --live-from, liveFrom stays at DateTime.MaxValue, so no event time reaches it
		// and the feed loop never clears host.Historical.
		DateTime liveFrom = DateTime.MaxValue;
		Period period = new Period(PeriodType.Minute, 1, MarketDataType.Last);
		string instrumentName = "ES 12-26", png = null;
		double tickSize = 0.25;
		InstrumentType type = InstrumentType.Future;
		List<string> settings = new List<string>();
		List<DateTime> zones = new List<DateTime>();
		// Options start after the two positional arguments, and each case takes its values with
		// ++i, so an option given without its value throws IndexOutOfRangeException; --period and
		// --zone each take two values.
		for (int i = 2; i < args.Length; i++)
			switch (args[i])
			{
				case "--live-from": liveFrom = ParseTime(args[++i]); break;
				case "--period": period = new Period(Parse<PeriodType>(args[++i]), int.Parse(args[++i], CultureInfo.InvariantCulture), MarketDataType.Last); break;
				case "--instrument": instrumentName = args[++i]; break;
				case "--tick-size": tickSize = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
				case "--type": type = Parse<InstrumentType>(args[++i]); break;
				case "--set": settings.Add(args[++i]); break;
				case "--zone": zones.Add(ParseTime(args[++i])); zones.Add(ParseTime(args[++i])); break;
				case "--png": png = args[++i]; break;
				default: throw new ArgumentException("unknown option " + args[i]);
			}

		// The name is looked up first among indicators and then among Market Analyzer columns, so
		// a class present in both namespaces resolves to the indicator.
		Type created = typeof(Host).Assembly.GetType("NinjaTrader.Indicator." + args[0]) ?? typeof(Host).Assembly.GetType("NinjaTrader.MarketAnalyzer." + args[0]);
		if (created == null || created.IsAbstract || !(typeof(IndicatorBase).IsAssignableFrom(created) || typeof(Column).IsAssignableFrom(created)))
			throw new ArgumentException("no indicator or column named " + args[0]);
		// Settings are applied before the object is added to the host, so Initialize and OnStartUp
		// see the configured values.
		object target = Activator.CreateInstance(created);
		foreach (string setting in settings)
			Apply(target, setting);

		Column column = target as Column;
		// Only an indicator gets a chart, so chart is null for a column, and the column path must
		// return before any chart code.
		ChartControl chart = column == null ? new ChartControl() : null;
		Host host = new Host(new Instrument(instrumentName, new MasterInstrument(type, tickSize)), period, chart);
		IndicatorBase indicator = target as IndicatorBase;
		if (column != null) host.Add(column);
		else host.Add(indicator);

		int line = 0;
		// Each non-blank line is time,type,price,volume, split on plain commas with no quoting;
		// once one event reaches liveFrom, Historical stays false for every later line, even one
		// with an earlier time.
		foreach (string text in File.ReadLines(args[1]))
		{
			line++;
			if (text.Trim().Length == 0) continue;
			string[] f = text.Split(',');
			if (f.Length != 4) throw new FormatException(args[1] + " line " + line + ": expected time,type,price,volume");
			DateTime time = ParseTime(f[0]);
			if (time >= liveFrom) host.Historical = false;
			host.Feed(new MarketDataEventArgs(Parse<MarketDataType>(f[1]), double.Parse(f[2], CultureInfo.InvariantCulture),
				long.Parse(f[3], CultureInfo.InvariantCulture), time));
		}

		if (column != null)
		{
			Console.WriteLine(column.Text);
			return 0;
		}
		// A zone drawn as with the mouse: the indicator's zone button (eldeRo), then a rectangle on the chart.
		ToolStrip toolBar = (ToolStrip)chart.Controls["tsrTool"];
		// zones holds start and end pairs, so z steps by two; the first pair becomes Rectangle1,
		// and both of its prices are 0.
		for (int z = 0; z < zones.Count; z += 2)
		{
			ToolStripItem zoneButton = toolBar.Items["ncat4Button"];
			if (zoneButton != null) zoneButton.PerformClick();
			chart.ChartObjects.Add(new ChartRectangle(host.Bars, "Rectangle" + (z / 2 + 1), zones[z], 0, zones[z + 1], 0));
			chart.ChartPanel.Cursor = Cursors.Arrow;
		}
		// With --png the chart is painted off screen and no window opens; the indicator is still
		// removed from the host, as it is when the form closes.
		if (png != null)
		{
			using (Bitmap bitmap = chart.ToBitmap())
				bitmap.Save(png, ImageFormat.Png);
			host.Remove(indicator);
			return 0;
		}
		Form form = new Form();
		form.Text = args[0] + " - " + instrumentName;
		form.ClientSize = chart.Size;
		chart.Dock = DockStyle.Fill;
		form.Controls.Add(chart);
		form.ActiveControl = chart.ChartPanel;
		form.FormClosed += delegate { host.Remove(indicator); };
		Application.Run(form);
		return 0;
	}

	/// <summary>
	/// Sets one property as a settings grid does: a standard value whose text matches, or the text
	/// converted by the property's TypeConverter.
	/// </summary>
	private static void Apply(object target, string setting)
	{
		// The name is the text before the first '=' and the value is everything after it, so a
		// value may contain '='; a setting with no '=' or one starting with '=' is rejected.
		int eq = setting.IndexOf('=');
		PropertyDescriptor property = eq > 0 ? TypeDescriptor.GetProperties(target)[setting.Substring(0, eq)] : null;
		if (property == null || property.IsReadOnly) throw new ArgumentException("no setting " + setting);
		string text = setting.Substring(eq + 1);
		TypeConverter converter = property.Converter;
		// Standard values are matched by their exact invariant text, so UpperDeltaSound=Disabled
		// picks the first entry of WaveConverter's list.
		if (converter.GetStandardValuesSupported())
		{
			List<string> offered = new List<string>();
			foreach (object value in converter.GetStandardValues())
			{
				offered.Add(converter.ConvertToInvariantString(value));
				if (offered[offered.Count - 1] != text) continue;
				property.SetValue(target, value);
				return;
			}
			// WaveConverter cannot convert from a string, so a sound name that is not in its list
			// ends here, with the offered names listed.
			if (!converter.CanConvertFrom(typeof(string)))
				throw new ArgumentException(setting + ": not one of " + string.Join(", ", offered));
		}
		// Plain properties go through their type's converter; for example, UpperDeltaLimit=150 is
		// parsed as an Int32 in the invariant culture.
		property.SetValue(target, converter.ConvertFromInvariantString(text));
	}

	private static DateTime ParseTime(string text)
	{
		// The text is trimmed before an exact parse, so a time without its seconds throws
		// FormatException.
		return DateTime.ParseExact(text.Trim(), TimeFormat, CultureInfo.InvariantCulture);
	}

	private static T Parse<T>(string text)
	{
		// Enum.Parse is case-sensitive here and also accepts numeric text, which can give a value
		// that no named member has.
		return (T)Enum.Parse(typeof(T), text.Trim());
	}
}
