using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    /// <summary>
    /// Converts a datastore of the old format (version below 2) into the current one: system, identification, nominals,
    /// measuring info, evaluation and results, each by its converter.
    /// </summary>
    public static class DatastoreConverter
    {
        // the version of the current format, as the workpieces write it
        public const int CurrentVersion = 4;

        /// <summary>
        /// Fills ADestination from the old ASource; ATestMode is handed to the results converter, AStampVersion writes the
        /// current version into the destination. False where one of the converters failed.
        /// </summary>
        public static bool Convert(IXMLDOMDocument3 ASource, IXMLDOMDocument3 ADestination, bool ATestMode, ILoggerNX ALogger, bool AStampVersion)
        {
            // The top-level nodes are created in the destination first, so every converter finds
            // its parent node present.
            foreach (var name in new[] { Datastore.systemNode, Datastore.identificationNode, Datastore.nominalsNode, Datastore.evaluationNode, Datastore.resultsNode })
                ADestination.GetNodeExt(Datastore.gearDataInterfaceFormatRoot + "/" + name, true);

            // One QualityUpdater, built from the source basic data, is shared by the nominals and
            // evaluation converters.
            var quality = new QualityUpdater(ASource.GetNode("/*/nominals/basic_data"));
            var converters = new BaseConverter[]
            {
                new SystemConverter(ALogger),
                new IdentificationConverter(ALogger),
                new NominalsConverter(quality, ALogger),
                new MeasuringInfoConverter(ALogger),
                new EvaluationConverter(quality, ALogger),
            };
            // & instead of && keeps every converter running after an earlier failure; the result
            // is false if any one failed.
            bool result = converters.Aggregate(true, (AResult, AConverter) => AConverter.Convert(ASource, ADestination) & AResult);
            // Reads nominals/@type from the destination as filled so far, with "gear" where it is
            // missing.
            result &= new ResultsConverter(ALogger, ADestination.GetValue("/*/nominals/@type", "gear"), ATestMode).Convert(ASource, ADestination);

            if (AStampVersion)
                SetDatastoreVersion(ADestination, CurrentVersion);
            return result;
        }

        public static bool SetDatastoreVersion(IXMLDOMDocument3 ADatastore, int AVersion)
        {
            return new SystemConverter(null).SetDatastoreVersion(ADatastore, AVersion);
        }
    }
}
