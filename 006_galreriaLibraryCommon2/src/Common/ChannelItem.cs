/*
 * Wraps one channel plugin described by an XML node and supplies WPF value converters used by
 * bindings. The TChannelItem constructor reads the node's attributes, creates the plugin from its
 * clsid, makes sure its config document has a channel entry, then runs "init" and three "get"
 * commands and reads the plugin's answers into Title, Filter and SupportedCommands. IsActive and
 * Index write every change back to the same XML node and raise property-change notifications. The
 * converters are independent and stateless; on input of the wrong type most return a fixed
 * fallback such as false, Collapsed, black or an empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Holds a channel's settings from its XML node together with the plugin instance and the
	/// information the plugin reported about itself during construction.
	/// </summary>
	public class TChannelItem : NotificationBase
	{
		private Boolean _IsActive;
		private Int32 _Index;

		/// <summary>
		/// Construction order matters: the plugin gets its logger before "init", and "init"
		/// receives the config document before any "get" command is sent. If no plugin object is
		/// created for the clsid, the constructor returns early and Name, DefaultCommand,
		/// ConfigDocument, Title and Filter stay null while SupportedCommands stays empty.
		/// </summary>
		public TChannelItem(XmlNode AChannelNode, TChannelType AChannelType, GetConfigDocFunc AGetConfigDoc, ILoggerNX Logger, TLanguageContext ADefaultLanguageContext)
		{
			ChannelNode = AChannelNode;
			ChannelType = AChannelType;

			// The second argument is the value used when the attribute is missing, so a node
			// without "active" counts as active and one without "index" gets -1.
			_IsActive = ChannelNode.GetAttributeValue("active", true);
			_Index = ChannelNode.GetAttributeValue("index", -1);
			Clsid = ChannelNode.GetAttributeValue("clsid", "");
			Channel = Utilities.GetObject<IChannelNX>(Clsid);
			_SupportedCommands = new List<String>();

			if (Channel == null)
				return;

			// The "rename" attribute, when present, replaces the plugin's own name; this Name is
			// the key used for the channel entry in the config document.
			Name = ChannelNode.GetAttributeValue("rename", Channel.Name);
			DefaultCommand = ChannelNode.GetAttributeValue("defaultcommand", "");

			ConfigFilename = ChannelNode.GetValue("defaultconfig/@path", String.Empty);
			// The config loader is optional; without it, or when it yields null, a fresh empty DOM
			// document is used so the steps below always have a document to fill.
			ConfigDocument = AGetConfigDoc != null ? AGetConfigDoc(ConfigFilename) : null;

			if (ConfigDocument == null)
				// if not file is specified or the file was not found, create a empty new config
				ConfigDocument = new DOMDocument60();

			// Reuses the existing channelconfiguration element or creates it, so a loaded file is
			// extended rather than replaced.
			var configuration = ConfigDocument.GetNode("channelconfiguration") ?? ConfigDocument.AddElement("channelconfiguration", null);

			// create an entry for the channel
			var channel = configuration.
				GetNode("channel[@name='" + Name + "']") ??
				configuration.AddElement("channel", null).SetAttributeValue("name", Name, null);
			// A language element pointing at the default language file is added under the channel
			// entry on every construction.
			channel.AddElement("language", null).SetAttributeValue("file", ADefaultLanguageContext.Filename, null);
			

			// ask the plugin for its information
			var ChannelInfoDocument = new DOMDocument60();
			// The plugin writes its replies to the "get" commands into this separate document,
			// under the channelinfo element.
			var channelinfo = ChannelInfoDocument.AddElement("channelinfo", null);
			Channel.Logger = Logger.MakeContext(Name);
			Channel.ExecuteCommand("init", null, ConfigDocument, null, null);
			Channel.ExecuteCommand("get filtername", null, null, ChannelInfoDocument, null);
			Channel.ExecuteCommand("get title", null, null, ChannelInfoDocument, null);
			Channel.ExecuteCommand("get commands", null, null, ChannelInfoDocument, null);

			// The reply is looked up by the plugin's own name, not by the renamed Name, and each
			// answer sits under a command element named after the request that produced it.
			IXMLDOMNode information = channelinfo.GetNode("channel[@name='" + Channel.Name + "']");
			Filter = information.GetValue("command[@name='get filtername']/filtername", "");
			Title = information.GetValue("command[@name='get title']/title", "");
			// Each child command node of the "get commands" reply contributes its text as one
			// supported command name.
			foreach (var node in information.GetNodes("command[@name='get commands']/command"))
				_SupportedCommands.Add(node.GetValue(".", ""));
		}

		public Boolean IsActive
		{
			get
			{ return _IsActive; }
			// Writes the new value into the "active" attribute so the XML node stays in step with
			// the property; nothing is written or raised when the value is unchanged.
			set
			{
				if (_IsActive != value)
				{
					_IsActive = value;
					ChannelNode.SetAttributeValue("active", _IsActive);
					NotifyPropertyChanged("IsActive");
				}
			}
		}

		public Boolean IsAsync { get; set; }

		public Int32 Index
		{
			get
			{ return _Index; }
			// Same write-back rule as IsActive, using the "index" attribute.
			set
			{
				if (_Index != value)
				{
					_Index = value;
					ChannelNode.SetAttributeValue("index", _Index);
					NotifyPropertyChanged("Index");
				}
			}
		}

		public String Clsid { get; private set; }

		public String Title { get; set; }

		public String Filter { get; set; }

		public String Name { get; private set; }

		public String DefaultCommand { get; private set; }

		public String ConfigFilename { get; set; }

		public IXMLDOMDocument3 ConfigDocument { get; set; }

		public TChannelType ChannelType { get; private set; }

		public String FilterName
		{
			// Filter is expected as "name|pattern"; for "Images|*.png" this returns "Images". Any
			// other number of parts, e.g. "a|b|c" or a string without a bar, gives "".
			get
			{
				string[] split = Filter.Split(new Char[] { '|' });
				if (split.Length != 2)
					return "";
				else
					return split[0];
			}
		}

		public String FilterPattern
		{
			// For "Images|*.png" this returns "*.png"; when Filter does not split into exactly two
			// parts it falls back to "*.*" so a file filter still matches everything.
			get
			{
				string[] split = Filter.Split(new Char[] { '|' });
				if (split.Length != 2)
					return "*.*";
				else
					return split[1];
			}
		}

		public IChannelNX Channel { get; private set; }

		public XmlNode ChannelNode { get; private set; }

		public IEnumerable<String> SupportedCommands { get { return _SupportedCommands; } }
		private readonly List<String> _SupportedCommands;
	}

	/// <summary>
	/// Converter to convert a boolean value to an Integer value
	/// </summary>
	[ValueConversion(typeof(Boolean), typeof(Int32))]
	public class Boolean2Integer : IValueConverter
	{
		/// <summary>
		/// Get the integer for a boolean value
		/// </summary>
		/// <param name="value">boolean value</param>
		/// <param name="targetType">not Used</param>
		/// <param name="parameter">"IsFalse" for reverse handling</param>
		/// <param name="culture">not Used</param>
		/// <returns>Integer</returns>
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value == null) || (value == DependencyProperty.UnsetValue) || (!(value is Boolean)))
				return false;

			// With "IsFalse" the mapping is inverted: true gives 0 and false gives 1.
			if ((parameter != null) && (parameter.ToString() == "IsFalse"))
				if ((Boolean)value)
					return 0;
				else
					return 1;
			else
				if ((Boolean)value)
					return 1;
				else
					return 0;
		}

		/// <summary>
		/// Set the integer value
		/// </summary>
		/// <param name="value">the value to convert</param>
		/// <param name="targetType">not used</param>
		/// <param name="parameter">"IsFalse" for reverse handling</param>
		/// <param name="culture">not used</param>
		/// <returns>true if the value is greater than 0, otherwise false</returns>
		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value == null) || (value == DependencyProperty.UnsetValue) || (!(value is Int32)))
				return false;

			// Any positive integer counts as true; zero and negative values count as false, and
			// "IsFalse" inverts the result, so -3 with "IsFalse" gives true.
			if ((parameter != null) && (parameter.ToString() == "IsFalse"))
				if ((Int32)value > 0)
					return false;
				else
					return true;
			else
				if ((Int32)value > 0)
					return true;
				else
					return false;
		}
	}

	/// <summary>
	/// Converter for a bool to Visibility to better visualize something.
	/// </summary>
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public class Boolean2Visibility : IValueConverter
	{
		/// <summary>
		/// Convert is called from binding to set a element-visibility.
		/// </summary>
		/// <param name="value">The boolean value on which the conversation depends.</param>
		/// <param name="targetType">Not used.</param>
		/// <param name="parameter">Accepts "IsTrue" For conversation to visible in the True true case, "IsFalse" for vice versa.</param>
		/// <param name="culture">not used.</param>
		/// <returns>the visibility depending on the passed boolean.</returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
			{
				var fvalue = (bool)value;

				// Only "IsFalse" changes behaviour; "IsTrue", null or any other parameter maps
				// true to Visible and false to Collapsed.
				switch (parameter as String)
				{
					case "IsTrue":
						return fvalue ? Visibility.Visible : Visibility.Collapsed;
					case "IsFalse":
						return !fvalue ? Visibility.Visible : Visibility.Collapsed;
					default:
						return fvalue ? Visibility.Visible : Visibility.Collapsed;
				}
			}
			else
				// ValueConverters must return a value; so down here we are supposed to return something in all cases
				// or our converter is basically useless for things like typos in bindings etc.
				return Visibility.Collapsed;
		}

		/// <summary>
		/// Not supported; always throws.
		/// </summary>
		/// <param name="value">Not used.</param>
		/// <param name="targetType">Not used.</param>
		/// <param name="parameter">Not used.</param>
		/// <param name="culture">Not used.</param>
		/// <returns>Not Used.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Multi value converter to compute boolean values with "&" or "|"
	/// </summary>
	[ValueConversion(typeof(bool[]), typeof(bool))]
	public class BooleanArrayConverter : IMultiValueConverter
	{
		/// <summary>
		/// Compute an array of boolean values depending of the mode parameter
		/// </summary>
		/// <param name="values">Array of boolean values</param>
		/// <param name="targetType">not used</param>
		/// <param name="parameter">"and" or "or"</param>
		/// <param name="culture">not used</param>
		/// <returns>Result of the "Computation"</returns>
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Supported modes are "and" and "or"; any other mode, including null, leaves result at
			// false.
			var mode = parameter as string;

			var result = false;

			// A single null, unset or non-Boolean entry makes the whole result false before any
			// mode is applied.
			foreach (var value in values)
				if ((value == null) || (value == DependencyProperty.UnsetValue) || (!(value is Boolean)))
					return false;

			if (mode == "and")
			{
				// Starting from true means an empty values array yields true for "and", while "or"
				// starts from false and yields false.
				result = true;

				foreach (var value in values)
					if ((value != null) && (value != DependencyProperty.UnsetValue))
					{
						var v = (bool)value;

						result &= v;
					}
			}
			else if (mode == "or")
			{
				result = false;

				foreach (bool v in values)
					result |= v;
			}

			return result;
		}

		/// <summary>
		/// Set the boolean values
		/// </summary>
		/// <param name="value">Array of boolean values</param>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			// Sends the same value back to every bound source, one slot per target type.
			var result = new object[targetTypes.Length];

			for (var i = 0; i < result.Length; i++)
				result[i] = value;

			return result;
		}
	}

	/// <summary>
	/// Convertor class to blend to colors
	/// </summary>
	[ValueConversion(typeof(System.Windows.Media.Color), typeof(System.Windows.Media.Color))]
	public class ColorBlender : IValueConverter
	{
		/// <summary>
		/// Get the "inversed" color
		/// </summary>
		/// <param name="value">the source color</param>
		/// <param name="targetType">not used</param>
		/// <param name="parameter">"negative", "grayscale" or "contrast"</param>
		/// <param name="culture">not used</param>
		/// <returns>new color</returns>
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			var mode = parameter as String;
			// Unboxing requires the value to be a Color; a null value skips the switch and ends in
			// the black fallback below.
			var color = (value != null) ? (System.Windows.Media.Color)value : default(System.Windows.Media.Color);

			if (value != null)
				switch (mode)
				{
					case "negative": return System.Windows.Media.Color.FromRgb((Byte)(255 - color.R), (Byte)(255 - color.G), (Byte)(255 - color.B));
					// Weights 0.299, 0.587 and 0.114 give the perceived brightness; the cast
					// truncates, so pure red (255,0,0) gives 76.245 and gray level 76.
					case "grayscale": { var gray = (Byte)((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)); return System.Windows.Media.Color.FromRgb(gray, gray, gray); }
					case "contrast":
						// Light colours (brightness above 127) get black and dark ones get white,
						// e.g. white (255,255,255) returns Black.
						if (((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)) > 127)
							return System.Windows.Media.Colors.Black;
						else
							return System.Windows.Media.Colors.White;
				}

			// Reached for a null value or an unrecognised mode; returns opaque black.
			return System.Windows.Media.Color.FromRgb(0, 0, 0);
		}

		/// <summary>
		/// Not supported
		/// </summary>
		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	[ValueConversion(typeof(double), typeof(bool))]
	public class Double2Boolean : IValueConverter
	{
		/// <summary>
		/// Compares the bound number against a parameter of the form operator plus number, e.g.
		/// "&lt;5", "&gt;0.5" or "=0"; the first character picks the operator and the rest is
		/// parsed as the number.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value == null) || (value == DependencyProperty.UnsetValue) || (!(value is double)))
				return false;

			double v = (double)value;
			string p = parameter as string;

			// A parameter shorter than two characters cannot hold both an operator and a number,
			// so it yields false.
			if ((p == null) || (p.Length < 2))
				return false;

			double number;
			char condition = p[0];

			// This parse uses the current culture, unlike Double2Double, so the decimal separator
			// in the parameter depends on the thread's culture.
			if (!double.TryParse(p.Substring(1), out number))
				return false;

			switch (condition)
			{
				case '<': return ((v < number) ? true : false);
				case '>': return ((v > number) ? true : false);
				case '=': return ((v == number) ? true : false);
				default: return false;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	[ValueConversion(typeof(double), typeof(double))]
	public class Double2Double : IValueConverter
	{
		/// <summary>
		/// The parameter starts with "/" or "*" followed by a number parsed with the invariant
		/// culture; with value 10 and "/4" the result is 2.5. An unparsable number or any other
		/// prefix returns the value unchanged.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is double)
			{
				double v = (double)value;
				double v2 = v;
				string p = parameter as string;

				p = p.Trim();

				// p is passed by ref and trimmed again afterwards before being parsed as the
				// operand.
				if (Utilities.DeleteFirstStringIf(ref p, "/"))
				{
					p = p.Trim();

					double param;

					if (double.TryParse(p, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out param))
						return (double)(v2 / param);
					else
						return value;
				}
				else if (Utilities.DeleteFirstStringIf(ref p, "*"))
				{
					p = p.Trim();

					double param;

					if (double.TryParse(p, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out param))
						return (double)(v2 * param);
					else
						return value;
				}
			}

			return value;
		}

		/// <summary>
		/// Applies the inverse operation, so a "/4" binding turns 2.5 back into 10 and "*3" divides
		/// by 3.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is double)
			{
				double v = (double)value;
				double v2 = v;
				string p = parameter as string;

				p = p.Trim();

				if (Utilities.DeleteFirstStringIf(ref p, "/"))
				{
					p = p.Trim();

					double param;

					if (double.TryParse(p, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out param))
						return (double)(v2 * param);
					else
						return value;
				}
				else if (Utilities.DeleteFirstStringIf(ref p, "*"))
				{
					p = p.Trim();

					double param;

					if (double.TryParse(p, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out param))
						return (double)(v2 / param);
					else
						return value;
				}
			}

			return value;
		}
	}

	public class Double2Thickness : IValueConverter
	{
		/// <summary>
		/// The parameter lists comma-separated parts in which "$" stands for the bound value; with
		/// value 5, "$,0,$,0" gives Thickness(5,0,5,0) and "$,2" gives left/right 5 and top/bottom
		/// 2.
		/// </summary>
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value != null) && (value != DependencyProperty.UnsetValue) && (value is double))
			{
				double v = (double)value;
				double v2 = v;
				Thickness thick = new Thickness();

				if ((parameter != null) && (parameter is String))
				{
					String[] ps = ((String)parameter).Split(new Char[] { ',' });

					// Four parts map to left, top, right and bottom in that order; parts other
					// than "$" are parsed with the invariant culture and a part that does not
					// parse throws.
					if (ps.Length == 4)
					{
						thick.Left = (ps[0] == "$") ? v : Double.Parse(ps[0], System.Globalization.CultureInfo.InvariantCulture);
						thick.Top = (ps[1] == "$") ? v : Double.Parse(ps[1], System.Globalization.CultureInfo.InvariantCulture);
						thick.Right = (ps[2] == "$") ? v : Double.Parse(ps[2], System.Globalization.CultureInfo.InvariantCulture);
						thick.Bottom = (ps[3] == "$") ? v : Double.Parse(ps[3], System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (ps.Length == 2)
					{
						thick.Left = thick.Right = (ps[0] == "$") ? v : Double.Parse(ps[0], System.Globalization.CultureInfo.InvariantCulture);
						thick.Top = thick.Bottom = (ps[1] == "$") ? v : Double.Parse(ps[1], System.Globalization.CultureInfo.InvariantCulture);
					}
					else
						throw new ArgumentException();
				}
				else
					thick.Left = thick.Top = thick.Right = thick.Bottom = v2;

				return thick;
			}

			return new Thickness(0);
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	[ValueConversion(typeof(double[]), typeof(RangeXX))]
	public class Doubles2Range : IMultiValueConverter
	{
		public Object Convert(Object[] values, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// Requires exactly two bound values, both set; otherwise the binding gets null.
			if ((values.GetLength(0) != 2) || 
					(values[0] == null) || (values[0] == System.Windows.DependencyProperty.UnsetValue) || 
					(values[1] == null) || (values[1] == System.Windows.DependencyProperty.UnsetValue))
				return null;

			try
			{
				double one = System.Convert.ToDouble(values[0]);
				double two = System.Convert.ToDouble(values[1]);

				// The first value is passed first and the second value second.
				return new RangeXX(one, two);
			}
			catch (System.OverflowException) { return new RangeXX(Double.MinValue, Double.MaxValue); }
			catch (System.FormatException) { return new RangeXX(Double.NaN, Double.NaN); }
			catch (System.InvalidCastException) { return new RangeXX(Double.NaN, Double.NaN); }
		}

		public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Converter class to convert files to size strings
	/// </summary>
	public class FileSizeStringFormatter : IValueConverter
	{
		/// <summary>
		/// get the formated string
		/// </summary>
		/// <param name="value">the value to convert</param>
		/// <param name="targetType">not used</param>
		/// <param name="parameter">not used</param>
		/// <param name="culture">not used</param>
		/// <returns>string</returns>
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// Only a boxed long is formatted; any other type, null or unset yields an empty
			// string.
			if ((value != null) && (value != DependencyProperty.UnsetValue) && (value is long))
			{
				var v = (long)value;
				var v2 = v;
				double v3 = v2;

				var str = "Byte";

				// Values up to and including 1024 are shown as whole bytes, e.g. "1024 Byte";
				// larger values are divided by 1024 while they stay above 1024, so 1536 gives
				// "1.50 Kb".
				if (v2 > 1024L)
				{
					if (v3 > 1024)
					{
						v3 /= 1024;
						str = "Kb";
					}
					if (v3 > 1024)
					{
						v3 /= 1024;
						str = "Mb";
					}
					if (v3 > 1024)
					{
						v3 /= 1024;
						str = "Gb";
					}
					if (v3 > 1024)
					{
						v3 /= 1024;
						str = "Tb";
					}

					// Because each step divides only while above 1024, exactly 1048576 shows as
					// "1024.00 Kb"; the number format follows the current culture.
					return String.Format("{0:0.00} {1}", v3, str);
				}
				else
					return String.Format("{0} {1}", v2, str);
			}
			else
				return "";
		}

		/// <summary>
		/// Not used
		/// </summary>
		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	[ValueConversion(typeof(Int32), typeof(Boolean))]
	public class Flag2Bool : IValueConverter
	{
		/// <summary>
		/// Tests whether the bits of the parameter are set in the value; with value 6 and parameter
		/// 2, 6 &amp; 2 is 2, so the result is true.
		/// </summary>
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value == null) || (value == DependencyProperty.UnsetValue) || ((!(value is Int32)) && (!(value is Enum))))
				return false;

			if ((parameter == null) || ((!(parameter is Int32)) && (!(parameter is Enum))))
				return false;

			if (((Int32)value & (Int32)parameter) != 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns only the parameter's bits for true and 0 for false; the other bits of the
		/// original value are not merged back in.
		/// </summary>
		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			if ((value == null) || (!(value is Boolean)))
				return false;

			if ((parameter == null) || (parameter == DependencyProperty.UnsetValue) || ((!(parameter is Int32)) && (!(parameter is Enum))))
				return false;

			if ((Boolean)value)
				return (Int32)parameter;
			else
				return 0;
		}
	}
}
