/*
 * Bridges evaluation notifications to an event handler and a cancellation token. Notify fills one
 * reusable argument object with the notification document and parameter, calls the handler, and
 * clears them again. It turns a reported error, or any cancellation, into an abort code.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using System;
    using System.Threading;
    using MSXML2;

    #endregion

    public class EvaluationCallbackEventArgs
    {
        #region Properties
        public string Title { get; set; }

        public IXMLDOMNode InfoDoc { get; set; }

        public object Param { get; set; }

        public string ErrorGUID { get; set; }
        #endregion

        #region Construction
        public EvaluationCallbackEventArgs()
        {
            Title = string.Empty;
            InfoDoc = null;
            Param = null;
            ErrorGUID = string.Empty;
        }
        #endregion
    }

    public static class EvaluationCallbackEventArgsExtensions
    {
        /// <summary>
        /// Fluent setter that tolerates a null argument object and returns the same object.
        /// </summary>
        public static EvaluationCallbackEventArgs Title(this EvaluationCallbackEventArgs AArgs, string ATitle)
        {
            if (AArgs != null)
            {
                AArgs.Title = ATitle;
            }
            return AArgs;
        }
    }

    public class WorkpieceNXCallbackHelper : ICallbackNX
    {
        #region _Fields
        private CancellationTokenSource _CancelTokenSource;

        private EventHandler<EvaluationCallbackEventArgs> _EvaluationCallback;

        /// <summary>
        /// One instance is reused for every Notify call, and an ErrorGUID set by the handler stays
        /// set across calls.
        /// </summary>
        private EvaluationCallbackEventArgs _CallbackArgs;
        #endregion

        #region Properties
        public bool BreakIfFailed { get; set; }
        #endregion

        #region Construction
        public WorkpieceNXCallbackHelper(CancellationTokenSource ACancelTokenSource, EventHandler<EvaluationCallbackEventArgs> AEvaluationCallback, EvaluationCallbackEventArgs ACallbackArgs)
        {
            _CancelTokenSource = ACancelTokenSource;
            _EvaluationCallback = AEvaluationCallback;
            _CallbackArgs = ACallbackArgs;
            BreakIfFailed = false;
        }


        #endregion

        #region ICallbackNX Members

        public CallbackCodeNX Notify(IXMLDOMDocument3 AInfo, object AParam)
        {
            IXMLDOMNode callbackinfo = AInfo.GetNode("callback_information");
            if (_CallbackArgs != null)
            {
                _CallbackArgs.InfoDoc = AInfo;
                _CallbackArgs.Param = AParam;
            }
            _EvaluationCallback?.Invoke(this, _CallbackArgs);
            if (_CallbackArgs != null)
            {
                // The document and parameter are only valid during the handler call and are
                // cleared afterwards.
                _CallbackArgs.InfoDoc = null;
                _CallbackArgs.Param = null;
            }

            if (BreakIfFailed)
            {
                // ErrorGUID is not reset here, so once the handler sets it, every later
                // notification cancels again.
                if (!string.IsNullOrEmpty(_CallbackArgs?.ErrorGUID ?? string.Empty))
                {
                    _CancelTokenSource?.Cancel();
                }
            }

            // Returns Abort whenever cancellation was requested, whether by this helper or by the
            // owner of the token source. With no token source the result is always Continue.
            return _CancelTokenSource?.IsCancellationRequested ?? false ? CallbackCodeNX.Abort : CallbackCodeNX.Continue;
        }

        #endregion
    }
}
