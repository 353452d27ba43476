/*
 * Keeps one XML information document per instance and reports it to an ICallbackNX. Callers set
 * the object, progress and title codes through the chainable setters and then call Notify. Notify
 * writes these values and a tick count onto the current node, then passes the whole document and
 * the object to the callback. PushPass nests a new pass element, so later notifications write to
 * the innermost pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class Callbacker2
  {
    private readonly ICallbackNX _Callback;
    private readonly ILoggerNX _Logger;
    private readonly MSXML2.IXMLDOMDocument3 _CallbackDoc;
    /// <summary>
    /// Starts at the callback_information root and moves one level down with each PushPass.
    /// </summary>
    private MSXML2.IXMLDOMNode _CurrentInfoNode;

    private object _Object;
    private double _Progress;
    private IEnumerable<string> _TitleCodes;

    private CallbackCodeNX _LastNotifyCode;

    public CallbackCodeNX LastNotifyCode => _LastNotifyCode;

    public Callbacker2( ICallbackNX ACallback, ILoggerNX ALogger )
    {
      _Callback = ACallback;
      _Logger = ALogger;
      if( _Callback == null )
        throw new ArgumentNullException( "callback should not be null {551B97F0-07F1-4110-B877-D7116DD6111E}" );
      _CallbackDoc = new MSXML2.FreeThreadedDOMDocument60();
      _CurrentInfoNode = _CallbackDoc.AddElement( "callback_information", null );
      // This is what Notify returns if the very first notification throws.
      _LastNotifyCode = CallbackCodeNX.Continue;
      _Progress = 0;
      _TitleCodes = null;
      _Object = null;
    }

    public void PushPass()
    {
      _CurrentInfoNode = _CurrentInfoNode.AddElement( "pass", null );
    }

    public Callbacker2 Object( object AObject )
    {
      _Object = AObject;
      return this;
    }
    public Callbacker2 Progress( double AProgress )
    {
      _Progress = AProgress;
      return this;
    }
    public Callbacker2 TitleCodes( string[] ATitleCodes )
    {
      _TitleCodes = ATitleCodes;
      return this;
    }

    public CallbackCodeNX Notify()
    {
      try
      {
        if( _CurrentInfoNode == null )
          throw new NullReferenceException( "Callbacker Notify(): _CurrentInfoNode can not be null {60B70A46-7F6B-4295-AE89-555B3B0A6D82}" );
        _CurrentInfoNode.SetAttributeValue( "ticks", DateTime.Now.Ticks );
        // Stale codes are removed first. No codes leave neither form, one code gives a code
        // attribute, and several give a codes element; for example, [a, b] gives two code children
        // whose value attributes are a and b.
        if( _TitleCodes.IsNullOrEmpty() )
        {
          _CurrentInfoNode.DeleteAttribute( "code" );
          _CurrentInfoNode.DeleteNode( "codes" );
        }
        else if( _TitleCodes.Count() == 1 )
        {
          _CurrentInfoNode.DeleteNode( "codes" );
          _CurrentInfoNode.SetAttributeValue( "code", _TitleCodes.FirstOrDefault(), null );
        }
        else
        {
          _CurrentInfoNode.DeleteAttribute( "code" );
          _CurrentInfoNode.DeleteNode( "codes" );
          var multiCodes = (MSXML2.IXMLDOMElement) _CurrentInfoNode.AddElement( "codes", null );
          foreach( var titleCode in _TitleCodes )
            ( multiCodes.AddElement( "code", null ) ).SetAttributeValue( "value", titleCode, null );
        }
        // Progress is not cleared after sending, so it carries over to later notifications.
        if( _Progress.IsInfinityOrNaN() )
          _CurrentInfoNode.DeleteAttribute( "progress" );
        else
          _CurrentInfoNode.SetAttributeValue( "progress", _Progress, false );
        _LastNotifyCode = _Callback.Notify( _CallbackDoc, _Object );
        // Codes and object apply to one notification, and they are cleared only once the callback
        // has returned.
        _TitleCodes = null;
        _Object = null;
      }
      catch( Exception ex )
      {
        // Failures are logged and swallowed, and the caller gets the previous answer.
        _Logger?.Fatal( "invalid call of callback notification: '" + LoggerStuff.FitMessage( ex.Message ) + "' {59D86637-B8B7-433F-80EB-18DD4039C850}" );
      }
      return _LastNotifyCode;
    }

    /// <summary>
    /// only for pass-through inheritance
    /// </summary>
    /// <param name="AInfo">DOM transmitted through</param>
    /// <param name="AParam">parameter transmitted through</param>
    /// <returns>notification response</returns>
    public CallbackCodeNX PassThroughNotify( MSXML2.IXMLDOMDocument3 AInfo, object AParam )
    {
      // Leaves this instance's document and LastNotifyCode untouched.
      return _Callback.Notify( AInfo, AParam );
    }
    public Callbacker2 TitleCodes( IEnumerable<string> ATitleCodes )
    {
      _TitleCodes = ATitleCodes;
      return this;
    }
  }
}
