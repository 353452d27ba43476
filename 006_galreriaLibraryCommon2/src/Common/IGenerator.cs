using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Generator of a workpiece with nominal measuring points: the host loads the nominals into the new workpiece
    /// (ALoadNominals) and hands the measuring information (gear_data_interface_format/measurement).
    /// </summary>
    public interface IGenerator
    {
        ILoggerNX Logger { get; set; }

        /// <summary>
        /// The nominals are passed as a callback on the new workpiece instead of as data, so each
        /// host decides how they are loaded. The measuring information comes as an MSXML 6
        /// document.
        /// </summary>
        IWorkpieceNX Generate(Action<IWorkpieceNX> ALoadNominals, MSXML2.DOMDocument60 AMeasuringInfoDataDoc);
    }
}
