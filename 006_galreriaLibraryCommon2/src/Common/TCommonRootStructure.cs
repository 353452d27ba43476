/*
 * Forms the abstract base of a module's root structure. The constructor builds an XML datastore
 * through the subclass, adds a results/<module name> branch whose node is kept as ResultsNode, and
 * registers 100 MB of GC memory pressure that the finalizer removes. A licence is accepted through
 * SetLicence, which verifies an RSA/SHA-512 signature and stores a TLicenceStub.
 * DoCheckLicenceInformation later decides from that stub whether to proceed, writing an error onto
 * the results element when it refuses.
 */
using MSXML2;
using System;
using System.Reflection;
using Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument;
using Zenlelio.DortaRa.InvoluteNX.Common.Licence;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public abstract class TCommonRootStructure : IStructureNX, ILicenceNX
  {
    private ILoggerNX _Logger;
    private TLicenceStub _Licence;
    private readonly string _ModulName;
    private MSXML2.IXMLDOMDocument3 _DatastoreDoc;

    public TLicenceStub Licence
    {
      get { return _Licence; }
      protected set { _Licence = value; }
    }

    public ILoggerNX Logger
    {
      get { return _Logger; }
      // The setter turns null into a TNullLoggerNX, and the constructor installs one too, so
      // Logger is not null unless a subclass bypasses this.
      set { _Logger = value is object ? value : new TNullLoggerNX(); }
    }

    public string ModuleName
    {
      get { return _ModulName; }
    }

    /// <summary>
    /// This is the version of the assembly that defines the concrete subclass, not of this library.
    /// </summary>
    protected string ModuleVersion
    {
      get { return GetType().Assembly.GetName().Version.ToString(); }
    }

    public MSXML2.IXMLDOMDocument3 DataStore
    {
      get { return _DatastoreDoc; }
    }

    public MSXML2.IXMLDOMNode ResultsNode { get; protected set; }

    /// <summary>
    /// This amount is added in the constructor and the same amount is removed in the finalizer, so
    /// it must stay constant.
    /// </summary>
    private readonly long _GCMemoryPressure = 104857600L; // Reserved for me: 100 MB in rounded decimal value
    public TCommonRootStructure(string AModulName)
    {
      this._ModulName = AModulName;
      this._Logger = new TNullLoggerNX();

      // DoMakeDatastore runs from the base constructor, before the subclass constructor body. An
      // override must not rely on subclass fields set there, and it must return a document that
      // has a document element.
      this._DatastoreDoc = DoMakeDatastore();

      GC.AddMemoryPressure(_GCMemoryPressure);

      {
        // ResultsNode's parent is the results element, and the licence errors below are written
        // onto that element.
        var datastore = this._DatastoreDoc;
        var root = datastore.documentElement;
        var results = (MSXML2.IXMLDOMElement)root.AddElement(@"results");
        this.ResultsNode = results.AddElement(_ModulName);
      }
    }

    /// <summary>
    /// Pairs with AddMemoryPressure in the constructor.
    /// </summary>
    ~TCommonRootStructure()
    {
      GC.RemoveMemoryPressure(_GCMemoryPressure);
    }

    /// <summary>
    /// Must return a new document with a root element, because the constructor appends results to
    /// documentElement straight away.
    /// </summary>
    protected abstract MSXML2.IXMLDOMDocument3 DoMakeDatastore();

    protected virtual bool DoIsThisDemoData()
    {
      return false;
    }

    /// <summary>
    /// Follows this decision path. A missing licence, a failed VersionCheck, or an Expired or
    /// Blocked classification records a NoLicence error, unless DoIsThisDemoData returns true, in
    /// which case it only logs and returns true. An OK classification logs and returns true.
    /// </summary>
    protected virtual bool DoCheckLicenceInformation()
    {
      bool messageDemoInfo(string AMessage)
      {
        Logger?.Info(AMessage);
        return true;
      }

      var licence = Licence;
      // A null Licence means SetLicence never succeeded.
      if (licence is object)
      {
        if (licence.VersionCheck)
        {
          switch (licence.CheckClassification(ModuleName))
          {
            case LicenceTimeCheckResult.OK:
              {
                Logger?.Info($@"licence available: '{ModuleName}'");
                return true;
              }

            case LicenceTimeCheckResult.Expired:
              {
                if (!DoIsThisDemoData())
                {
                  var result = ResultsNode.parentNode.SetErrorInfo(Logger, "licence expired", "{092AD974-6B89-481A-A0F5-727A784C32CC}", WorkpieceResult.NoLicence);
                  // Returns true only if the error result that was written is not reported as not
                  // OK.
                  return !result.IsNotOK();
                }
                else
                {
                  return messageDemoInfo($@"licence expired - run as demo: '{ModuleName}'");
                }
              }

            case LicenceTimeCheckResult.Blocked:
              {
                if (!DoIsThisDemoData())
                {
                  var result = ResultsNode.parentNode.SetErrorInfo(Logger, "licence blocked", "{18B42304-D4D6-48A6-9BED-D6925EE59BCD}", WorkpieceResult.NoLicence);
                  return !result.IsNotOK();
                }
                else
                {
                  return messageDemoInfo($@"licence blocked - run as demo: '{ModuleName}'");
                }
              }

            // Any other classification throws instead of returning, so a new
            // LicenceTimeCheckResult value needs its own case here.
            default:
              {
                throw new IndexOutOfRangeException($@"licence - LicenceTimeCheckResult - NOT available: '{ModuleName}' {{DC85BED4-F9D1-4872-9986-06316CF89A6C}}");
              }
          }
        }
        else
        {
          if (!DoIsThisDemoData())
          {
            var result = ResultsNode.parentNode.SetErrorInfo(Logger, "licence version improperly", "{13AA6544-D810-469D-ABE6-B65C4F9117FB}", WorkpieceResult.NoLicence);
            return !result.IsNotOK();
          }
          else
          {
            return messageDemoInfo($@"licence version improperly - run as demo: '{ModuleName}'");
          }
        }
      }
      else
      {
        if (!DoIsThisDemoData())
        {
          var result = ResultsNode.parentNode.SetErrorInfo(Logger, "licence missing", "{F04F30F1-B7C1-4430-B2BB-29756150572F}", WorkpieceResult.NoLicence);
          return !result.IsNotOK();
        }
        else
        {
          return messageDemoInfo($@"licence missung - run as demo: '{ModuleName}'");
        }
      }
    }

    /// <summary>
    /// Returns InvalidParameter when either input is null or empty, or when the signature does not
    /// verify. Otherwise it stores the licence and returns NoError. Parsing or Base64 errors throw
    /// and are handled by SetLicence.
    /// </summary>
    protected virtual LicenceResult DoSetLicenceInfo(string ALicence, string ASanity)
    {
      if (string.IsNullOrEmpty(ALicence) || string.IsNullOrEmpty(ASanity))
        return LicenceResult.InvalidParameter;

      var zen_licence = ALicence.ConvertToZenDocument();
      var licence_xml = zen_licence.RootElement.ConvertToString(false);
      // The signature covers the licence root element reserialised as UTF-16 text, so the bytes
      // depend on ConvertToString(false) producing the same text as when it was signed.
      var licence_bytes = System.Text.Encoding.Unicode.GetBytes(licence_xml);

      var zen_sanity = ASanity.ConvertToZenDocument();
      // The signature is read as Base64 from the key value of the sanity element.
      var signature_keybyte = zen_sanity.GetZenElement("sanity").GetZenValue<string>("key", "");
      var signature_bytes = System.Convert.FromBase64String(signature_keybyte);

      var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
      // Only the public key is imported, so this object can verify signatures but not create them.
      rsa.ImportParameters(LicenceInfo.PublicKey);

      if (!rsa.VerifyData(licence_bytes, new System.Security.Cryptography.SHA512CryptoServiceProvider(), signature_bytes))
      {
        Logger?.Error("validation of licence key failed - no licence {CD248730-F46A-4AA7-A6D2-4FE96D974843}");
        return LicenceResult.InvalidParameter;
      }

      // The stub records this library's executing assembly version, and the licence content is
      // judged later in DoCheckLicenceInformation.
      Licence = new TLicenceStub(Assembly.GetExecutingAssembly().GetName().Version, zen_licence, zen_sanity);
      Logger?.Info("setting licence successfully (without checking content)");

      return LicenceResult.NoError;
    }

    /// <summary>
    /// Every exception is logged and turned into GeneralError, so callers only receive
    /// LicenceResult codes.
    /// </summary>
    public LicenceResult SetLicence(string ALicence, string ASanity)
    {
      try
      {
        return DoSetLicenceInfo(ALicence, ASanity);
      }
      catch (Exception e)
      {
        Logger.LogException(e, "ILicenceNX.SetLicence failed", "{5E69FAFC-0915-4376-ACE6-480B2890C53B}", true);
        Logger?.Error($"ILicenceNX.SetLicence failed ({e.Message}) {{B6311091-85AE-4499-9086-9D35C843E69D}}");
        return LicenceResult.GeneralError;
      }
    }
  }
}
