using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
    /// <summary>
    /// Represents the result of a math layer operation.
    /// </summary>
    public class TMathLayerResult
    {
        /// <summary>
        /// Status is set once in the constructor; a result built without an explicit status is an
        /// Error.
        /// </summary>
        public MathLayerResultStatus Status { get; }

        /// <summary>
        /// Gets the message associated with the math layer result.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        [NotNull]
        public string Message { get; }

        /// <summary>
        /// Gets the GUID of the component.
        /// </summary>
        /// <value>
        /// The GUID.
        /// </value>
        [NotNull]
        public string GUID { get; }

        /// <summary>
        /// Stays null until the first successful Add, so InnerResults is null rather than empty for
        /// a result without children. Each read of InnerResults wraps the list in a new read-only
        /// view.
        /// </summary>
        private List<TMathLayerResult>? _InnerResults;
        /// <summary>
        /// Gets the inner results.
        /// </summary>
        /// <value>
        /// The inner results.
        /// </value>
        [CanBeNull] [ItemNotNull] 
        public IReadOnlyList<TMathLayerResult>? InnerResults => _InnerResults?.AsReadOnly();

        /// <summary>
        /// Initializes a new instance of the <see cref="TMathLayerResult"/> class.
        /// </summary>
        /// <param name="AMessage">The message.</param>
        /// <param name="AGUID">The unique identifier.</param>
        /// <param name="AStatus">The result status.</param>
        public TMathLayerResult([NotNull] string AMessage, [NotNull] string AGUID, MathLayerResultStatus AStatus = MathLayerResultStatus.Error)
        {
            Message = AMessage;
            GUID = AGUID;
            // Defaults to Error, so IsError holds for a result built from a message and GUID
            // alone.
            Status = AStatus;
            _InnerResults = null;
        }

        /// <summary>
        /// Adds the specified MathLayer result.
        /// </summary>
        /// <param name="AMathLayerResult">The inner result.</param>
        /// <returns><see langword="true"/> if added, otherwise <see langword="false"/>.</returns>
        public bool Add([CanBeNull] TMathLayerResult? AMathLayerResult)
        {
            // A null child is refused without creating the list.
            if (AMathLayerResult == null)
                return false;
            _InnerResults = _InnerResults ?? new List<TMathLayerResult>();
            // Children are unique by GUID, compared case-sensitively. A second child with the same
            // GUID is refused and the first one is kept.
            if (_InnerResults.Contains(item => item.GUID.Equals(AMathLayerResult.GUID)))
            {
                return false;
            }

            _InnerResults.Add(AMathLayerResult);
            return true;
        }
    }

    /// <summary>
    /// Provides extension methods for the <see cref="TMathLayerResult"/> class.
    /// </summary>
    public static class MathLayerResultExtension
    {
        /// <summary>
        /// Determines whether the specified result has a warning status.
        /// </summary>
        /// <param name="AResult">The result.</param>
        /// <returns>
        ///   <c>true</c> if the result has a warning status; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsWarning([CanBeNull] this TMathLayerResult? AResult)
        {
            // A null result is neither a warning nor an error.
            return AResult != null && AResult.Status == MathLayerResultStatus.Warning;
        }

        /// <summary>
        /// Determines whether the specified result is an error.
        /// </summary>
        /// <param name="AResult">The result.</param>
        /// <returns>
        ///   <c>true</c> if the specified result is an error; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsError([CanBeNull] this TMathLayerResult? AResult)
        {
            return AResult != null && AResult.Status == MathLayerResultStatus.Error;
        }
    }
}
