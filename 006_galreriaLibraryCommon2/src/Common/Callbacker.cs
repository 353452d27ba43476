using System;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class CallbackerExtensions
  {
    /// <summary>
    /// A null callbacker counts as not cancelled. Otherwise this is true only when the most recent
    /// Notify got Abort back.
    /// </summary>
    public static bool IsCancelled(this Callbacker ACallbacker)
    {
      if (ACallbacker == null) return false;
      return ACallbacker.LastNotifyCode == CallbackCodeNX.Abort;
    } 
  }

  public class Callbacker
  {
    public CallbackCodeNX LastNotifyCode
    {
      get { return _LastNotifyCode; }
    }

    public Callbacker(ICallbackNX ACallback, ILoggerNX ALogger)
    {
      _Callback = ACallback;
      _Logger = ALogger;
      if (_Callback == null) throw new ArgumentNullException("callback should not be null {551B97F0-07F1-4110-B877-D7116DD6111E}");
      _CallbackDoc = new FreeThreadedDOMDocument60();
      _CurrentInfoNode = _CallbackDoc.AddElement("callback_information");
      _LastNotifyCode = CallbackCodeNX.Continue;
      _TitleCode = string.Empty;
      _TodoCount = 0;
      _DoneCount = 0;
      _Object = null;
    }

    /// <summary>
    /// Each call nests a further "pass" element under the current one. Nothing here moves back up,
    /// so later Notify calls write ever deeper.
    /// </summary>
    public void PushPass()
    {
      _CurrentInfoNode = _CurrentInfoNode.AddElement("pass");
    }

    public Callbacker Title(string ATitleCode)
    {
      _TitleCode = ATitleCode;
      return this;
    }

    public Callbacker Object(object AObject)
    {
      _Object = AObject;
      return this;
    }

    public Callbacker IncTodos(int ATodoCount = 1)
    {
      // Counts accumulate across Notify calls and are not reset here, so progress is cumulative.
      _TodoCount += ATodoCount;
      return this;
    }

    public Callbacker IncDones(int ADoneCount = 1)
    {
      _DoneCount += ADoneCount;
      return this;
    }

    public Callbacker Notify()
    {
      try {
        if(_CurrentInfoNode == null) throw new NullReferenceException("Callbacker Notify(): _CurrentInfoNode can not be null {60B70A46-7F6B-4295-AE89-555B3B0A6D82}");

        _CurrentInfoNode.SetAttributeValue("ticks", DateTime.Now.Ticks);
        if (_DoneCount > _TodoCount) _Logger?.Warn("Callbacker.Notify(): _DoneCount (" + _DoneCount.ToString() + ") > _TodoCount (" + _TodoCount.ToString() + ")");
        if (string.IsNullOrEmpty(_TitleCode)) _CurrentInfoNode.DeleteAttribute("code");
        else _CurrentInfoNode.SetAttributeValue("code", _TitleCode);
        if (_DoneCount == 0) _CurrentInfoNode.DeleteAttribute("progress");
        else _CurrentInfoNode.SetAttributeValue("progress", Math.Max(0, (double)(_DoneCount)/(double)(_TodoCount)));

        _LastNotifyCode = _Callback.Notify(_CallbackDoc, _Object);

        // Title and object are cleared only after the callback returns, so each applies to one
        // notification. If anything throws, they stay set and LastNotifyCode keeps its old value.
        _TitleCode = string.Empty;
        _Object = null;
      }
      catch (Exception E) {
        _Logger?.Fatal("invalid call of callback notification: '" + LoggerStuff.FitMessage(E.Message) + "' {4EDBC014-315C-45AA-8772-EC07585A1D89}");
      }
      return this;
    }

    /// <summary>
    /// Goes straight to the callback without touching the document, counters or LastNotifyCode, so
    /// IsCancelled does not see this result.
    /// </summary>
    public CallbackCodeNX PassThroughNotify(IXMLDOMDocument3 AInfo, object AParam)
    {
      return _Callback.Notify(AInfo, AParam);
    }

    private readonly ICallbackNX _Callback;
    private readonly ILoggerNX _Logger;
    private readonly IXMLDOMDocument3 _CallbackDoc;
    private IXMLDOMNode _CurrentInfoNode;

    private string _TitleCode;
    private int _TodoCount;
    private int _DoneCount;
    private object _Object;
    private CallbackCodeNX _LastNotifyCode;
  }
}
