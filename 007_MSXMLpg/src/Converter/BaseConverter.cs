/*
 * Base for converters that copy data from an old XML document into a new one: Convert runs a
 * subclass's DoConvert and turns any exception into a fatal log entry, while Report logs through
 * the shared logger and yields the success flag.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    public abstract class BaseConverter
    {
        private readonly ILoggerNX _Logger;

        internal BaseConverter(ILoggerNX ALogger) => _Logger = ALogger;

        /// <summary>
        /// Subclasses do the actual copying here; returning false marks the conversion as failed.
        /// </summary>
        internal abstract bool DoConvert(MSXML2.IXMLDOMDocument AProDatastore, MSXML2.IXMLDOMDocument3 ANXDatastore);

        public bool Convert(MSXML2.IXMLDOMDocument AProDatastore, MSXML2.IXMLDOMDocument3 ANXDatastore)
        {
            try
            {
                return DoConvert(AProDatastore, ANXDatastore);
            }
            catch (System.Exception e)
            {
                // Any exception ends as false, because Report returns false for Fatal.
                return Report("Konvertierung fehlgeschlagen: " + e.GetType() + " in " + e.Source + ": " + LoggerStuff.FitMessage(e.Message), LoggerPriority.Fatal);
            }
        }

        protected bool Report(string AMessage, LoggerPriority ALogLevel = LoggerPriority.Error)
        {
            // Only Error and Fatal yield false, so a caller can write return Report(...) to log
            // and fail in one step.
            var vReturn = ALogLevel != LoggerPriority.Error && ALogLevel != LoggerPriority.Fatal;
            // A blank message logs nothing but still gives the same result; a null logger likewise
            // skips logging.
            if (string.IsNullOrWhiteSpace(AMessage))
                return vReturn;

            switch (ALogLevel)
            {
                case LoggerPriority.Debug:
                    _Logger?.Debug(AMessage);
                    break;
                case LoggerPriority.Info:
                    _Logger?.Info(AMessage);
                    break;
                case LoggerPriority.Warn:
                    _Logger?.Warn(AMessage);
                    break;
                case LoggerPriority.Error:
                    _Logger?.Error(AMessage);
                    break;
                case LoggerPriority.Fatal:
                    _Logger?.Fatal(AMessage);
                    break;
                case LoggerPriority.Off:
                break;
            }

            return vReturn;
        }
    }
}
