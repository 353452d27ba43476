using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Abstract cfg base class for wp channel cfgs.
    /// It provides functionality to handle node position within the channel area of the config 
    /// and file location
    /// </summary>
    public class TChannelCfgAccessor
    {
        #region Properties

        /// <summary>
        /// Channel which is used for this config
        /// </summary>
        public String ChannelName { get; protected set; }

        /// <summary>
        /// The command type.
        /// </summary>
        public String CommandType { get; protected set; }

        /// <summary>
        /// The command name.
        /// </summary>
        public String CommandName { get; protected set; }

        /// <summary>
        /// File name with path
        /// </summary>
        public String ConfigFullFilename { get; protected set; }

        /// <summary>
        /// The complete config document of a measuring device
        /// </summary>
        public XmlDocument ConfigDocument { get; protected set; }

        /// <summary>
        /// The channel node which contains all commands
        /// </summary>
        public XmlNode ChannelNode { get; protected set; }

        /// <summary>
        /// The command node holds the complete cfg of the current selected command
        /// </summary>
        public XmlNode CommandNode { get; protected set; }

        #endregion Properties

        #region PublicMethods

        /// <summary>
        /// Initial Constructor
        /// </summary>
        public TChannelCfgAccessor()
        {
            // All properties stay null until Set is called.
            return;
        }

        /// <summary> Initilize with loaded cfg file
        /// RESETS LANGUAGE
        /// </summary>
        /// <param name="AConfig">A loaded document of a channel config file. if null uses last.</param>
        /// <param name="AChannelName">The channel to use</param>
        /// <param name="ACommandType">The command type from the channel to use</param>
        /// <param name="ACommandName">The command name from the channel to use</param>
        /// <remarks>might be better to have one root node with its own type storing the
        /// members ChannelNode and CommandNode - all type conversions from XmNode to TChannelConfiguration class</remarks>
        public void Set(XmlDocument AConfig, String AChannelName, String ACommandType, String ACommandName)
        {
            // A null AConfig keeps the previously set document. Names and nodes are still
            // recomputed from the new arguments.
            ConfigDocument = AConfig ?? ConfigDocument;
            
            ChannelName = AChannelName;
            CommandType = ACommandType;
            CommandName = ACommandName;

            var sChannelPath = "channel[@name='" + AChannelName + "']";
            // A null or empty command name matches commands with no name attribute or an empty
            // one. E.g. type "measure" with name "a" gives command[@type='measure' and @name='a'].
            var sCommandPath = "command[@type='" + ACommandType + "' and " + (ACommandName.IsNullOrEmpty() ? "(not(@name) or @name='')" : "@name='" + ACommandName + "'") + "]";

            // A missing document, root or channel leaves ChannelNode and CommandNode null instead
            // of throwing.
            ChannelNode = ConfigDocument?.GetNode("channelconfiguration")?.GetNode(sChannelPath);
            CommandNode = ChannelNode?.GetNode(sCommandPath);
        }

        /// <summary>
        /// Loads channel language file based on ChannelNode context from ACfg
        /// </summary>
        /// <param name="ALangCxt">The LanguageContext object which handles the language for this instrument.</param>
        /// <param name="AType">The type of the node containing the language information</param>
        /// <param name="ADefaultLanguagefile">The absolute path for the default language file. Overwriten by the config file.</param>
        /// <returns>A <see cref="LanguageContextResults"/> value from the possible return codes.</returns>
        public LanguageContextResults LoadLanguage(TLanguageContext ALangCxt, String AType, String ADefaultLanguagefile = null)
        {
            if (ALangCxt == null) throw new ArgumentNullException("ALangCxt", "TChannelCfgAccessor.LoadLanguage - ALangCxt cannot be null {B31B362F-217A-4A0F-A0A0-809AEEDE261C}");

            // Without a channel node the default file is used. Otherwise a "file" attribute on the
            // AType child replaces the default.
            var xmlStringsND = ChannelNode == null ? ADefaultLanguagefile : ChannelNode.GetNode(AType).GetAttributeValue("file", ADefaultLanguagefile);
            var rv = ALangCxt.LoadFile(xmlStringsND, AType, false);
            // The channel's own "text" entries are applied after the file is loaded, so they take
            // precedence over it.
            if (ChannelNode != null) ALangCxt.Modify(ChannelNode.GetNode(AType).GetNode("text"));
            return rv;
        }

        /// <summary>
        /// clear plain text identification
        /// </summary>
        public String PlainIdentification()
        {
            // Gives "null" when there is no document. The command part is added only when a
            // command node was found, e.g. "channel:A/command:measure/x".
            return ConfigDocument == null ? "null" : "channel:" + ChannelName + (CommandNode == null ? String.Empty : "/command:" + CommandType + (CommandName == null ? String.Empty : "/" + CommandName));
        }
        #endregion PublicMethods
    }

    /// <summary>
    /// Helper class that creates a List of a certain configuration Item (defined by derived class) of a config file.
    /// 
    /// Automatically evaluates the profile command, adds usage restrictions, and uses custom sort order of the definition form the config file to sort the resulting list.
    /// </summary>
    public static class ChannelConfigurationHelper
    {
        private struct TTempCfgItem<T> where T : class
        {
            /// <summary>
            /// Pairs an item with its sort index from the config.
            /// </summary>
            public int Index;
            public T Item;
        }

        /// <summary>
        /// Gets a list of configuration items of the type of <see cref="CustomConfigItemDefine"/>
        /// </summary>
        /// <typeparam name="T">Item</typeparam>
        /// <param name="AChannelConfiguration">The configs node with defined params and usage restrictions</param>
        /// <param name="AItemsDefinitionPath">XPath to the definitions</param>
        /// <param name="AItemsEntryPath">XPath to the configurations</param>
        /// <param name="AModulType">type of the modul with param requests</param>
        /// <param name="ACreator">item creator</param>
        public static IEnumerable<T> GetAllConfigItems<T>(this TChannelCfgAccessor AChannelConfiguration, String AItemsDefinitionPath, String AItemsEntryPath, String AModulType, Func<XmlNode, XmlNode, T> ACreator) where T : class
        {
            // Stays empty when there is no accessor or no command node, so the result is then an
            // empty sequence.
            List<TTempCfgItem<T>> tmpUse = new List<TTempCfgItem<T>>();

            if (AChannelConfiguration?.CommandNode != null)
            {
                foreach (var definition in AChannelConfiguration.CommandNode.GetNodes(AItemsEntryPath))
                {
                    // An entry without a name looks up the definition with id ''.
                    var id = definition.GetAttributeValue("name", "");

                    //get definition for current element (a.k.a KeyInfo)
                    var keyInfoNode = AChannelConfiguration.ChannelNode.GetNode(AItemsDefinitionPath + "[@id='" + id + "']");

                    //Usage of Element
                    var useageString = definition.GetAttributeValue("usage", "all");

                    // if usage is strict, module has to return true for element usage
                    if (useageString != "strict"
                        || keyInfoNode.GetNode("usage/module[@type='" + AModulType + "']") != null)
                    {
                        // A null creator, or a creator returning null, drops the entry.
                        var item = ACreator?.Invoke(keyInfoNode, definition);
                        if (item != null)
                        {
                            // Entries without an index get Int32.MaxValue, so they sort after all
                            // indexed entries.
                            tmpUse.Add(new TTempCfgItem<T> { Index = definition.GetAttributeValue("index", Int32.MaxValue), Item = item });
                        }
                    }
                }

                tmpUse.SortAscending(item => item.Index);
                tmpUse.DoWithIndex((item, index) => item.Index = Convert.ToInt32(index)); // finally normalise index
            }
            // Items come out in ascending index order.
            return tmpUse.Select(tempItem => tempItem.Item);
        }

    }
}
