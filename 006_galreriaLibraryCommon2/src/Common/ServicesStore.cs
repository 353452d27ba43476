/*
 * Named service registry that answers GetService lookups from stored object instances first, then
 * from registered factory functions, and finally by asking an optional base provider, so stores
 * can be chained. Registration is fluent because each Add returns the store itself.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class ServicesStore : IStuffProvider
  {
    #region Fields

    private IStuffProvider _BaseServicesStore;
    private readonly IDictionary<string, Func<object>> _FunctionServices;

    private readonly IDictionary<string, object> _ObjectServices;

    #endregion

    #region Properties

    public IStuffProvider BaseServices
    {
      get { return _BaseServicesStore; }
      set { _BaseServicesStore = value; }
    }

    #endregion

    #region Constructors

    public ServicesStore(IStuffProvider ABaseServicesStore)
    {
      _BaseServicesStore = ABaseServicesStore;
      _FunctionServices = new Dictionary<string, Func<object>>();
      _ObjectServices = new Dictionary<string, object>();
    }

    #endregion

    #region Public methods

    public ServicesStore Add(string AIdentifier, Func<object> ACreateFunc)
    {
      // Dictionary.Add throws on a duplicate identifier, and the function is only stored here, not
      // called, until a lookup needs it.
      _FunctionServices.Add(AIdentifier, ACreateFunc);
      return this;
    }

    public ServicesStore Add(string AIdentifier, object AObject)
    {
      _ObjectServices.Add(AIdentifier, AObject);
      return this;
    }

    public void Clear()
    {
      _FunctionServices.Clear();
      _ObjectServices.Clear();
    }

    #endregion

    #region Interface IServicesStore

    public T GetService<T>(string AIdentifier) where T : class
    {
      T LObject = null;

      object LValue;
      if (_ObjectServices.TryGetValue(AIdentifier, out LValue))
      {
        LObject = LValue as T;
      }
      // Also reached when a stored object exists but is not a T, so a factory or base entry under
      // the same name can still answer; the factory runs again on every lookup, with no caching.
      if (LObject == null && _FunctionServices.TryGetValue(AIdentifier, out Func<object> LFunc))
      {
        LObject = LFunc() as T;
      }
      if (LObject == null)
      {
        // A null base ends the chain and null is returned.
        LObject = _BaseServicesStore?.GetService<T>(AIdentifier);
      }

      return LObject;
    }

    #endregion
  }
}
