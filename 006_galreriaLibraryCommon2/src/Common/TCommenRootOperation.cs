/*
 * Base for operations run through Execute, which wraps an optional callback in a Callbacker2 and
 * builds a progress status with one standard step slot. Every progress change is routed to a
 * callback notification. Execute then runs DoPrepareExecute and runs DoExecute only if preparation
 * succeeded, and subclasses override both. The base pair shares one step: preparation registers
 * it, and execution completes it before checking the licence.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public abstract class TCommenRootOperation : TCommonRootStructure, IOperationNX
  {

    private Callbacker2 _Callbacker;

    protected Callbacker2 Callbacker
    {
      get { return _Callbacker; }
      private set { _Callbacker = value; }
    }

    private TProgressStatus _ProgressStatus;

    protected TProgressStatus ProgressStatus
    {
      get { return _ProgressStatus; }
      private set { _ProgressStatus = value; }
    }

    private TStepsProgressSlot _StandardProgress;

    protected TStepsProgressSlot StandardProgress
    {
      get { return _StandardProgress; }
    }

    protected readonly TWorkpieceList _Workpieces;

    public TIDManager IDManager = new TIDManager();

    protected TCommenRootOperation( string AModulName )
        : base( AModulName )
    {
      _Workpieces = new TWorkpieceList();
    }

    public IWorkpieceListNX Workpieces
    {
      get { return _Workpieces; }
    }

    public OperationResult Execute( ICallbackNX ACallback )
    {
      try
      {
        // Without a callback no Callbacker exists, and progress changes answer with the default
        // code.
        Callbacker = ( ACallback == null ? null : new Callbacker2( ACallback, Logger ) );
        Callbacker?.PushPass();
        ProgressStatus = new TProgressStatus();
        ProgressStatus.Add( _StandardProgress = new TStepsProgressSlot( 1.0 ) );
        ProgressStatus.Changed += OnProgressStatusChanged;
        Logger?.Info( "starting IOperationNX.Execute" );
        var res = DoPrepareExecute();
        if( res.IsOK() )
          res = DoExecute();
        Logger?.Info( "completing IOperationNX.Evaluate with: '" + res.ToString() + "'" );
        _Callbacker = null;
        return res;
      }
      catch( Exception ex )
      {
        // Any exception becomes UndefinedError, including ones thrown by the overridden steps.
        LoggerStuff.LogException( Logger, ex, "IOperationNX.Execute failed", "{E21B2A17-A18E-4025-B89F-84A7BDCF1EF1}", true );
        return OperationResult.UndefinedError;
      }
    }

    private void OnProgressStatusChanged( TProgressStatus ASourceProgressStatus, TProgressSlot ASourceProgressSlot, out CallbackCodeNX ACallbackCode )
    {
      // Each progress change sends the overall progress and title codes, and the callback's answer
      // goes back to the progress status through the out parameter.
      ACallbackCode = Callbacker?.Progress( ASourceProgressStatus.Progress ).TitleCodes( ASourceProgressStatus.TitleCodes ).Notify() ?? default( CallbackCodeNX );
    }

    protected override MSXML2.IXMLDOMDocument3 DoMakeDatastore()
    {
      var res = new MSXML2.DOMDocument60();
      // New datastores start with an operation_interface_format root element.
      res.AddElement( "operation_interface_format", null );
      return res;
    }

    public virtual OperationResult DoPrepareExecute()
    {
      StandardProgress.IncTodos( 1 );
      return OperationResult.NoError;
    }

    public virtual OperationResult DoExecute()
    {
      if( StandardProgress.IncDones( "prepare.check_licence", 1 ).IsCancelled )
        return OperationResult.ExecutionCanceled;
      if( !DoCheckLicenceInformation() )
        return OperationResult.NoLicence;
      return OperationResult.NoError;
    }

  }

}
