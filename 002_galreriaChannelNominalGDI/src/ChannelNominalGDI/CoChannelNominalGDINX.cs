/*
 * Exchanges gear nominal data between XML files and a workpiece's datastore through a named
 * channel. The base class passes each command to DoPrepareCommand, which lowercases the type and
 * parameter, and then to DoExecuteCommand, which sends load, copy and save to file operations and
 * sends get commands, filtername and title to writers that fill a channelinfo reply document.
 * Loading parses the file, converts datastores below version 2 to the internal format and copies
 * sections into the workpiece through DatastoreReader. Saving stamps the current version and
 * writes the workpiece datastore out as XML.
 */
using System;
using System.Xml;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter;
using System.Runtime.InteropServices;
using System.IO;

namespace Zenlelio.DortaRa.InvoluteNX.ChannelNominalGDI
{
	/// <summary>
	/// Exposed to COM under a fixed GUID; with ClassInterfaceType.None no class interface is
	/// generated, so COM clients reach the object only through the interfaces it implements.
	/// </summary>
	[ComVisible(true), Guid("01969BE1-BC02-442A-ACC6-36FB2DDB1A8D"), AutomationProxy(true), ClassInterface(ClassInterfaceType.None)]
	public class CoChannelNominalGDINX : TCommonRootChannel
	{
		public const string DefaultChannelName = "galreriaChannelNominalGDI";

		/// <summary>
		/// The channel name given to the base becomes Name, which the get handlers use to select
		/// their own channel element in the info document.
		/// </summary>
		public CoChannelNominalGDINX() : base(CoChannelNominalGDINX.DefaultChannelName)
		{
		}

		#region low level commands

		#region operations

		/// <summary>
		/// Parses AFileName into a fresh DOM document and copies it into the workpiece datastore
		/// without the results section, because CopyDatastore gets false. A missing file returns
		/// CommandFailed_FileNotFound, and an unparsable file or a failed conversion returns
		/// CommandFailed; each log line carries its own GUID tag so the two causes can be told
		/// apart.
		/// </summary>
		private ChannelResult DoLoad(string AFileName, IWorkpieceNX AGear)
		{
			IXMLDOMDocument3 _datastore = DOMDocumentExtension.CreateDocument();

			if (!File.Exists(AFileName))
				{Logger?.Error($"file: '{AFileName}' does not exist. {{0BD0D648-DC40-4572-8CAC-3B051696CBDA}}"); return ChannelResult.CommandFailed_FileNotFound;}

			if (!_datastore.load(AFileName))
				{Logger?.Error($"file: '{AFileName}' is invalid. {{5D407EF8-EED6-4B13-8901-0A929FD0EC9B}}"); return ChannelResult.CommandFailed;}

			// The version picks the path: a version 1 file is converted into _internal first,
			// while a version 3 or later file is used as loaded.
			int _version = DOMDatastore.GetDatastoreVersion(_datastore);
			IXMLDOMDocument3 _internal = DOMDocumentExtension.CreateDocument();
			if (_version < 2)
			{
				if (!DatastoreConverter.Convert(_datastore, _internal, false, Logger, false))
					return ChannelResult.CommandFailed;
			}
			else if (_version == 2)
			{
				Logger?.Error($"Datastore version 2 (experimental NX) is no longer supported.");
			}
			else
				_internal = _datastore;

			return DatastoreReader.CopyDatastore(_internal, AGear.DataStore, false);
		}

		/// <summary>
		/// Same steps as DoLoad, except that CopyDatastore gets true, so the results section is
		/// also replaced in the workpiece.
		/// </summary>
		private ChannelResult DoCopy(string AFileName, IWorkpieceNX AGear)
		{
			IXMLDOMDocument3 _datastore = DOMDocumentExtension.CreateDocument();

			if (!File.Exists(AFileName))
				{Logger?.Error($"file: '{AFileName}' does not exist. {{79E58301-3D95-4859-BCF7-623810BBB606}}"); return ChannelResult.CommandFailed_FileNotFound;}

			if (!_datastore.load(AFileName))
				{Logger?.Error($"file: '{AFileName}' is invalid. {{77CEF27D-EC0C-45E3-AAF1-ADEC243D5B26}}"); return ChannelResult.CommandFailed;}

			int _version = DOMDatastore.GetDatastoreVersion(_datastore);
			IXMLDOMDocument3 _internal = DOMDocumentExtension.CreateDocument();
			if (_version < 2)
			{
				if (!DatastoreConverter.Convert(_datastore, _internal, false, Logger, false))
					return ChannelResult.CommandFailed;
			}
			else if (_version == 2)
			{
				Logger?.Error($"Datastore version 2 (experimental NX) is no longer supported.");
			}
			else
				_internal = _datastore;

			return DatastoreReader.CopyDatastore(_internal, AGear.DataStore, true);
		}

		/// <summary>
		/// The version is written into the workpiece datastore before conversion, so the saved file
		/// carries the current version number that DoLoad checks when the file is read back.
		/// </summary>
		private ChannelResult DoSave(string AFileName, IWorkpieceNX AGear)
		{
			AGear.DataStore.WriteDatastoreVersion("save", DatastoreConverter.CurrentVersion);
			XmlDocument _datastore = AGear.DataStore.ConvertToXml();
			if (_datastore == null)
				return ChannelResult.CommandFailed;
			// Any non-null value returned by SaveEx counts as a failure.
			if (_datastore.SaveEx(AFileName) != null)
				return ChannelResult.CommandFailed;

			return ChannelResult.NoError;
		}

		/// <summary>
		/// Adds the supported command names as child command elements under this channel's "get
		/// commands" node in AInfo; it fails only when AInfo has no channelinfo node.
		/// </summary>
		private ChannelResult DoGetCommands(IXMLDOMDocument3 AInfo)
		{
			IXMLDOMNode _channelinfo = AInfo.GetNode("channelinfo");
			if (_channelinfo == null)
				return ChannelResult.CommandFailed;

			IXMLDOMNode _get = _channelinfo.GetNodeExt($@"channel[@name='{Name}']/command[@name='get commands']", true, true);

			#region issue Service Request 210025 "get commands" is the limit of versions! not "get commands version 3.8"
			//! must work for all versions, a galreria channel can decide to hide commands based on prefs, but not here
			_get.AddElement("command", null).SetValue(".", "load");
			_get.AddElement("command", null).SetValue(".", "save");
			_get.AddElement("command", null).SetValue(".", "copy");
			#endregion issue Service Request 210025 "get commands" is the limit of versions! not "get commands version 3.8"
			
			return ChannelResult.NoError;
		}

		private ChannelResult DoGetFiltername(IXMLDOMDocument3 AInfo)
		{
			IXMLDOMNode _channelinfo = AInfo.GetNode("channelinfo");
			if (_channelinfo == null)
				return ChannelResult.CommandFailed;

			// The filter text is looked up by numeric key in the UI-Language service, with the
			// English string as the fallback.
			_channelinfo.GetNodeExt($@"channel[@name='{Name}']/command[@name='get filtername']", true, true)
				.SetValue("filtername", Services.GetService<TLanguageContext>("UI-Language").GetString(210100, "InvoluteNX GDI - format(*.xml) | *.xml"));

			return ChannelResult.NoError;
		}

		private ChannelResult DoGetTitle(IXMLDOMDocument3 AInfo)
		{
			IXMLDOMNode _channelinfo = AInfo.GetNode("channelinfo");
			if (_channelinfo == null)
				return ChannelResult.CommandFailed;

			// Same lookup pattern as the filter name, with its own key and fallback title.
			_channelinfo.GetNodeExt($@"channel[@name='{Name}']/command[@name='get title']", true, true)
				.SetValue("title", Services.GetService<TLanguageContext>("UI-Language").GetString(210101, "InvoluteNX - nominal data"));

			return ChannelResult.NoError;
		}

		#endregion operations

		#endregion low level commands

		#region overrides
		/// <summary>
		/// Lowercasing lets the switches below match regardless of case; the parameter is
		/// lowercased too, so for load, copy and save the file path arrives in lowercase.
		/// </summary>
		protected override void DoPrepareCommand(ref string ACommandType, ref string ACommandName, ref string ACommandParameter)
		{
			ACommandType = ACommandType.ToLowerInvariant();
			ACommandParameter = ACommandParameter.ToLowerInvariant();
		}

		protected override ChannelResult DoExecuteCommand(string ACommandType, string ACommandParameter, IStructureNX AStructure, IXMLDOMDocument3 AInfo, ICallbackNX ACallback)
		{
			// Unknown command types and unknown get parameters both end at UnknownCommand.
			// AStructure is cast with as, so a structure that is not a workpiece arrives as null.
			switch (ACommandType)
			{
				case "load":
					return DoLoad(ACommandParameter, AStructure as IWorkpieceNX);
				case "copy":
					return DoCopy(ACommandParameter, AStructure as IWorkpieceNX);
				case "save":
					return DoSave(ACommandParameter, AStructure as IWorkpieceNX);
				case "get":
					switch (ACommandParameter)
					{
						case "commands":
							return DoGetCommands(AInfo);
						case "filtername":
							return DoGetFiltername(AInfo);
						case "title":
							return DoGetTitle(AInfo);
					}
					break;
			}
			return ChannelResult.UnknownCommand;
		}
		#endregion overrides
	}

	#region implementation

	public static class DatastoreReader
	{
		/// <summary>
		/// Replaces whole sections under gear_data_interface_format in ADestination with deep
		/// copies from ASource: system, nominals, identification, evaluation and measurement, plus
		/// results only when AResults is true. It returns CommandFailed when either document is
		/// null or a root node is missing.
		/// </summary>
		public static ChannelResult CopyDatastore(IXMLDOMDocument3 ASource, IXMLDOMDocument3 ADestination, bool AResults = true)
		{
			if ((ASource == null) || (ADestination == null))
				return ChannelResult.CommandFailed;
			IXMLDOMNode _sourceRoot = ASource.GetNode("gear_data_interface_format");
			IXMLDOMNode _destinationRoot = ADestination.GetNodeExt("gear_data_interface_format", true);
			if ((_sourceRoot == null) || (_destinationRoot == null))
				return ChannelResult.CommandFailed;

			// importNode with deep set to true clones the subtree into the destination document,
			// which the DOM requires before a node from another document can be inserted;
			// replaceChild then puts it in place of the existing section.
			_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("system", true), true), _destinationRoot.GetNodeExt("system", true));
			_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("nominals", true), true), _destinationRoot.GetNodeExt("nominals", true));
			_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("identification", true), true), _destinationRoot.GetNodeExt("identification", true));
			_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("evaluation", true), true), _destinationRoot.GetNodeExt("evaluation", true));
			_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("measurement", true), true), _destinationRoot.GetNodeExt("measurement", true));
			if (AResults)
				_destinationRoot.replaceChild(ADestination.importNode(_sourceRoot.GetNodeExt("results", true), true), _destinationRoot.GetNodeExt("results", true));

			return ChannelResult.NoError;
		}
	}

	public static class GalreriaDatastoreWriter
	{
		public static ChannelResult PrepareDatastore(IXMLDOMDocument3 ADatastore)
		{
			bool _hasHeader = false, _missingHeader = false;

			if (ADatastore.firstChild.nodeType == DOMNodeType.NODE_PROCESSING_INSTRUCTION)
				_hasHeader = true;
			else
				_missingHeader = true;

			if (!_hasHeader && !_missingHeader)
			{
				IXMLDOMProcessingInstruction pi = ADatastore.createProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
				ADatastore.appendChild(pi);
			}

			// GetNodeExt is called on each section path, and only the nominals node is kept so
			// that its type and model attributes can be set to empty strings.
			ADatastore.GetNodeExt("gear_data_interface_format/system");

			IXMLDOMNode _nominals = ADatastore.GetNodeExt("gear_data_interface_format/nominals");
			_nominals.SetValue("@type", "");
			_nominals.SetValue("@model", "");
			ADatastore.GetNodeExt("gear_data_interface_format/identification");
			ADatastore.GetNodeExt("gear_data_interface_format/evaluation");

			return ChannelResult.NoError;
		}

		/// <summary>
		/// Extension method that delegates to DatastoreConverter.SetDatastoreVersion and always
		/// reports NoError.
		/// </summary>
		public static ChannelResult WriteDatastoreVersion(this IXMLDOMDocument3 ADatastore, string AFunction, int AVersion)
		{
			DatastoreConverter.SetDatastoreVersion(ADatastore, AVersion);

			return ChannelResult.NoError;
		}
	}
	#endregion implementation
}
