using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Interace is implemented by all NXComponents and is used by NXConfiguration.
	/// </summary>
	public interface IFormatProvider
	{
		/// <summary>
		/// Returns Format "Name" Value| Format "Name2" Value2 | ... by use of a matching Format with possible occurance
		/// The order of multiple Formats is determined by the collection order of the Value order.
		/// Beginning from AValue, all possible strings are created of the format 
		///    'Name' OR 'Name'+'%d' OR 'Name'+'<typespec>' OR 'Name'+'%d'+'<typespec>'
		/// and stored as name value pairs. The largest matching Name is encountered searched in the 
		/// string collection in the format str extended by the Value.ToString().
		/// </summary>
		/// <param name="AValue"></param>
		/// <param name="ADefault"></param>
		string FormatValue(object AValue, string ADefault);
	}

	/// <summary>
	/// Interface auf den Hilfstextprovider vom Typ IXMLDOMNode
	/// </summary>
	public interface IFormatterService
	{
		/// <summary>
		/// Gibt den Formatstring für den Namen AFormatName zurück
		/// </summary>
		/// <param name="AFormatName"></param>
		/// <returns></returns>
		System.Xml.XmlNode GetFormatInfo(string AFormatName);
	}
}
