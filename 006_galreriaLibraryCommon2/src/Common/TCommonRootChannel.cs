/*
 * Base class for channels that receive text commands through IChannelNX. ExecuteCommand splits the
 * command string and lets a subclass rewrite its parts through DoPrepareCommand. It stores any new
 * configuration in the shared TChannelCfgAccessor, then sends type "init" to DoCmdInit and every
 * other type to the abstract DoExecuteCommand. WriteChannelResult logs the outcome at a level
 * matching the result, and any exception becomes UndefinedError. The services store built in the
 * constructor holds the logger, the configuration accessor and the UI language context, and
 * SetLogger keeps that language context on the channel's logger.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Absrtakte Klasse zur Realisierung der abhängige COM-Schnittstelle IChannelNX 
    /// </summary>
    public abstract class TCommonRootChannel : IChannelNX
    {
        #region additionalFunctions
        /// <summary>
        /// abstratke Methode, welche von den Klassen, welche von TCommonRootChannel ableiten, überschrieben werden muss.
        /// In ihr erfolgt die Implementation von ExecuteMethode (von Schnittstelle IChannelNX)  .
        /// </summary>
        protected abstract ChannelResult DoExecuteCommand(String ACommandType, String ACommandParameter, IStructureNX AStructure, MSXML2.IXMLDOMDocument3 AInfo, ICallbackNX ACallback);
        /// <summary>
        /// Service store shared with subclasses; the constructor fills it with the entries that
        /// ExecuteCommand, DoCmdInit and SetLogger look up by key.
        /// </summary>
        protected IStuffProvider Services
        {
            get { return this._Services; }
            set { this._Services = value; }
        }
        #endregion
        #region constructors
        /// <summary>
        /// Konstruktor nimmt nur den ChannelName 
        /// </summary>
        protected TCommonRootChannel(string AChannelName)
        {
            this._Name = AChannelName;
            // The logger entry is a delegate, so lookups see the current _Logger rather than the
            // null it holds here; the language context receives this.Logger now, which is still
            // null, and gets a real logger only when SetLogger runs.
            this._Services = new ServicesStore(null)
                .Add("ILoggerNX", new Func<object>(() => this._Logger))
                .Add("TChannelCfgAccessor", new TChannelCfgAccessor())
                .Add("UI-Language", new TLanguageContext(CultureInfo.InvariantCulture, this.Logger));
        }
        #endregion
        /// <summary>
        /// Runs on every assignment to Logger and passes the new logger to the UI-Language context
        /// if the store holds one, so language loading logs to the same place as the channel.
        /// </summary>
        protected virtual void SetLogger(ILoggerNX ALogger)
        {
            _Logger = ALogger;
            TLanguageContext lLangContext;
            if ((lLangContext = this.Services.GetService<TLanguageContext>("UI-Language"))!=null)
            {
                lLangContext.Logger = this.Logger;
            }
        }
        /// <summary>
        /// Hook called after the command is split and before configuration handling and dispatch,
        /// so an override can change the type, name or parameter; the base leaves them unchanged.
        /// </summary>
        protected virtual void DoPrepareCommand(ref String ACommandType, ref String ACommandName, ref String ACommandParameter)
        {

        }
        /// <summary>
        /// Handles the "init" command by loading the "language" section through the configuration
        /// accessor into the UI-Language context, so it sees whatever configuration ExecuteCommand
        /// set just before.
        /// </summary>
        protected virtual ChannelResult DoCmdInit()
        {
            this.Services.GetService<TChannelCfgAccessor>("TChannelCfgAccessor").LoadLanguage(this.Services.GetService<TLanguageContext>("UI-Language"), "language", null);
            return ChannelResult.NoError;
        }

        /// <summary>
        /// Logs AMessage at a level chosen from the result and returns the result unchanged, so
        /// callers can log and return in one expression; with no logger it only returns.
        /// </summary>
        private ChannelResult WriteChannelResult(ChannelResult AChannelResult, String AMessage)
        {
            if (this.Logger == null)
                return AChannelResult;
            switch (AChannelResult)
            {
                case ChannelResult.NoError:
                    this.Logger.Debug(AMessage); break;
                case ChannelResult.CommandFailed:
                case ChannelResult.CommandFailed_InvalidInformationDoc:
                case ChannelResult.CommandFailed_FileNotFound:
                    this.Logger.Error(AMessage); break;
                case ChannelResult.CommandCanceled:
                    this.Logger.Info(AMessage); break;
                case ChannelResult.UnknownCommand:
                    this.Logger.Warn(AMessage); break;
                case ChannelResult.UndefinedError:
                    this.Logger.Error(AMessage); break;
                // Any result value not listed above is logged as fatal first, and then the message
                // is logged as an error.
                default:
                    this.Logger.Fatal("invalid ChannelResult {887672D6-AB76-43BC-B01A-55CFD001ADE1}");
                    this.Logger.Error(AMessage); break;
            }
            return AChannelResult;
        }

        #region Variables
        private String _Name;
        private ILoggerNX _Logger;
        private IStuffProvider _Services;
        #endregion
        #region interface IChannelNX
        public string Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }

        public ILoggerNX Logger
        {
            get { return this._Logger; }
            set { this.SetLogger(value); }
        }
        /// <summary>
        /// ExecuteMethode. Sorgt für Verschachtelung und Ablauflogik der einzelenen Methoden. 
        /// </summary>
        public ChannelResult ExecuteCommand(
            string ACommand, 
            IStructureNX AStructure, 
            MSXML2.IXMLDOMDocument3 AConfig, 
            MSXML2.IXMLDOMDocument3 AInfo, 
            ICallbackNX ACallback)
        {
            try
            {
                this.Logger?.Debug("Channel: '" + this.Name + "' ExecuteCommand: '" + ACommand + "'");
                string lCommandType, lCommandName, lCommandParameter;
                // A command that cannot be split is reported as UnknownCommand, without calling
                // DoPrepareCommand or touching the configuration.
                if (!ACommand.SplitCommand(out lCommandType, out lCommandName, out lCommandParameter))
                    return WriteChannelResult(ChannelResult.UnknownCommand, "invalid format for channel command '" + ACommand + "', execution cancelled. {D4FD14F7-ED96-48BB-908E-2A01ECEBC95D}");

                DoPrepareCommand(ref lCommandType, ref lCommandName, ref lCommandParameter);
                ChannelResult lReturn;
                // A null AConfig keeps whatever configuration the accessor already holds from
                // earlier calls.
                if (AConfig != null)
                {
                    this.Logger?.Info("set new configuration");
                    XmlDocument lChannelConfig = AConfig?.ConvertToXml();
                    this._Services.GetService<TChannelCfgAccessor>("TChannelCfgAccessor").Set(lChannelConfig, this.Name, lCommandType, lCommandName);
                    // With no logger the lifted comparison is false, so the copy of the
                    // configuration is written only when a logger is present and set to Info or a
                    // finer level.
                    if (this.Logger?.Priority <= LoggerPriority.Info)
                    {
                        try
                        {
                            lChannelConfig?.Save(SettingsService.UserConfigPath + this._Name + "_config.xml");
                        }
                        catch (Exception e)
                        {
                            // A failed save is only logged as a warning, and the command still
                            // runs.
                            this.Logger?.Warn("can't save '" + this._Name + "_config.xml' " + e.Message.FitMessage() + " {D49C2CA8-2BBA-4493-B487-8EAF7B911F8F}");
                        }
                    }
                }
                #region execute command
                // Type "init" is handled here and never reaches DoExecuteCommand; DoExecuteCommand
                // receives only the type and the parameter, not the command name.
                if (lCommandType == "init")
                    lReturn = DoCmdInit();
                else
                    lReturn = DoExecuteCommand(lCommandType, lCommandParameter, AStructure, AInfo, ACallback);
                #endregion
                return WriteChannelResult(lReturn, "Channel: '" + Name + "' ExecuteCommand returns: '" + lReturn.ToString() + "'");
            }
            catch (Exception lExc)
            {
                // Any exception from splitting, configuration or the command itself ends here and
                // is reported to the caller as UndefinedError.
                this.Logger.LogException(lExc, "Channel: '" + Name + "' exception on command: '" + ACommand + "'", "{8FB2EC57-8F2B-4E85-ADCF-505BAA5F574A}", true);
                return ChannelResult.UndefinedError;
            }

        }
        #endregion
   }
}
