/*
 * Checks that the settings types can be edited from text and saved as XML. The first test sets
 * each property a type declares itself through that property's TypeConverter and reads the value
 * back. String properties must offer an exclusive list of standard values, and every value in that
 * list is tried. Colour properties must also survive an XML round trip through the type's nested
 * XmlColor. The second test checks each XmlColor directly on hand-written XML.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Indicator;
using NinjaTrader.MarketAnalyzer;
using Xunit;

public class SettingsTests
{
	/// <summary>A settings file entry: a colour stored the way the files' colour properties ask for.</summary>
	public class ColorSetting
	{
		/// <summary>
		/// Serializer overrides this field by the name "Value", so renaming it would break the
		/// override.
		/// </summary>
		public Color Value;
	}

	private static readonly Type[] Types = { typeof(eldeRo), typeof(MarketDeltaMini), typeof(minonorReverseSignal), typeof(tordaVel), typeof(minonorOrderFlowDeltaHistogram), typeof(evmeVik), typeof(quariTia), typeof(selviNor) };

	/// <summary>XmlSerializer for a colour property marked [XmlElement(Type = typeof(XmlColor))].</summary>
	private static XmlSerializer Serializer(XmlElementAttribute element)
	{
		// The override makes ColorSetting.Value serialize through the type named in the property's
		// own XmlElement attribute, without copying each settings class.
		XmlAttributeOverrides overrides = new XmlAttributeOverrides();
		XmlAttributes attributes = new XmlAttributes();
		attributes.XmlElements.Add(element);
		overrides.Add(typeof(ColorSetting), "Value", attributes);
		return new XmlSerializer(typeof(ColorSetting), overrides);
	}

	private static Color RoundTrip(XmlSerializer serializer, Color color)
	{
		StringWriter xml = new StringWriter();
		serializer.Serialize(xml, new ColorSetting { Value = color });
		return ((ColorSetting)serializer.Deserialize(new StringReader(xml.ToString()))).Value;
	}

	[Fact]
	public void EveryPropertyIsSetThroughItsConverterAndColoursRoundTripAsXmlColor()
	{
		int colours = 0, set = 0;
		foreach (Type type in Types)
		{
			object settings = Activator.CreateInstance(type);
			foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(settings))
			{
				// This skips read-only, hidden and inherited properties, so the counts at the end
				// cover only each type's own editable settings.
				if (property.IsReadOnly || !property.IsBrowsable || property.ComponentType != type)
					continue;
				TypeConverter converter = property.Converter;
				object initial = property.GetValue(settings);
				string name = type.Name + "." + property.Name;
				if (property.PropertyType == typeof(Plot))
					continue; // set with the plot editor, not from text
				set++;
				if (property.PropertyType == typeof(string))
				{
					// Strings are chosen from the converter's list; sound lists come from the sounds folder.
					Assert.True(converter.GetStandardValuesSupported() && converter.GetStandardValuesExclusive(), name);
					string[] values = converter.GetStandardValues().Cast<string>().ToArray();
					// For a sound list, "Disabled" is offered only when it is the initial value.
					// For example, "Disabled" gives the list {"Disabled", "Alert4.wav"}.
					if (converter.GetType().Name == "WaveConverter")
						Assert.Equal((string)initial == "Disabled" ? new[] { "Disabled", "Alert4.wav" } : new[] { "Alert4.wav" }, values);
					Assert.Contains(initial, values);
					foreach (string value in values)
					{
						property.SetValue(settings, value);
						Assert.Equal(value, property.GetValue(settings));
					}
					continue;
				}
				// A bool is flipped so that the set makes a real change. Colours parse from the
				// name "Teal", and every other type must accept "7".
				string text = property.PropertyType == typeof(bool) ? (!(bool)initial).ToString() : property.PropertyType == typeof(Color) ? "Teal" : "7";
				object converted = converter.ConvertFromInvariantString(text);
				property.SetValue(settings, converted);
				Assert.Equal(converted, property.GetValue(settings));
				if (property.PropertyType != typeof(Color))
					continue;
				XmlElementAttribute element = type.GetProperty(property.Name).GetCustomAttribute<XmlElementAttribute>();
				Assert.True(element != null && element.Type == type.GetNestedType("XmlColor"), name);
				// Alpha 100 forces the round trip to carry transparency. Comparing with ToArgb
				// ignores whether a Color is named.
				Color translucent = Color.FromArgb(100, (Color)converted);
				Assert.Equal(translucent.ToArgb(), RoundTrip(Serializer(element), translucent).ToArgb());
				colours++;
			}
		}
		// These are the totals over all eight types: 159 settings set, 20 of them colours.
		Assert.Equal(new[] { 159, 20 }, new[] { set, colours });
	}

	[Fact]
	public void XmlColorTakesAlphaReadBeforeWebOmitsItWhenOpaqueAndReadsBadWebAsBlack()
	{
		// The count of seven means one of the eight types has no nested XmlColor.
		Type[] colorTypes = Types.Select(t => t.GetNestedType("XmlColor")).Where(t => t != null).ToArray();
		Assert.Equal(7, colorTypes.Length);
		foreach (Type type in colorTypes)
		{
			XmlSerializer serializer = Serializer(new XmlElementAttribute(type));
			Func<string, Color> read = value => ((ColorSetting)serializer.Deserialize(new StringReader("<ColorSetting><Value " + value + " /></ColorSetting>"))).Value;
			StringWriter xml = new StringWriter();
			serializer.Serialize(xml, new ColorSetting { Value = Color.Teal });
			// An opaque colour is written without any Alpha attribute.
			Assert.DoesNotContain("Alpha", xml.ToString());
			Assert.Equal(Color.FromArgb(100, Color.Teal).ToArgb(), read("Alpha=\"100\" Web=\"Teal\"").ToArgb());
			// Text in Web that cannot be read as a colour yields black rather than an error.
			Assert.Equal(Color.Black.ToArgb(), read("Web=\"no colour\"").ToArgb());
		}
	}
}
