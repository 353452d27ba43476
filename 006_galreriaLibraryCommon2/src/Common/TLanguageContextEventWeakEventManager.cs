/*
 * Lets listeners subscribe to ILanguageContext.ContextChanged through WPF's weak event manager,
 * which holds listeners weakly so a context does not keep them alive.
 */
using System;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TLanguageContextEventWeakEventManager : WeakEventManager
  {
    private TLanguageContextEventWeakEventManager() { }

    static public void AddHandler(ILanguageContext source, EventHandler<TLanguageContextChangedArgs> handler) {
      // A null source or handler is ignored without error.
      if (source == null || handler == null) return;
      CurrentManager.ProtectedAddHandler(source, handler);
    }

    static public void RemoveHandler(ILanguageContext source, EventHandler<TLanguageContextChangedArgs> handler) {
      if (source == null || handler == null) return;
      CurrentManager.ProtectedRemoveHandler(source, handler);
    }

    /// <summary>
    /// The manager is created on first use and registered with SetCurrentManager, so later calls
    /// get the same instance back from GetCurrentManager.
    /// </summary>
    static private TLanguageContextEventWeakEventManager CurrentManager {
      get {
        Type managerType = typeof(TLanguageContextEventWeakEventManager);
        TLanguageContextEventWeakEventManager manager = (TLanguageContextEventWeakEventManager)GetCurrentManager(managerType);
        if (manager == null) {
          manager = new TLanguageContextEventWeakEventManager();
          SetCurrentManager(managerType, manager);
        }
        return manager;
      }
    }

    protected override ListenerList NewListenerList() {
      return new ListenerList<TLanguageContextChangedArgs>();
    }

    /// <summary>
    /// The base class calls this when a source needs listening. The manager then holds one
    /// subscription per source and fans each event out through OnSomeEvent.
    /// </summary>
    protected override void StartListening(object source) {
      ((ILanguageContext)source).ContextChanged += OnSomeEvent;
    }

    protected override void StopListening(object source) {
      ((ILanguageContext)source).ContextChanged -= OnSomeEvent;
    }

    void OnSomeEvent(object sender, TLanguageContextChangedArgs e) {
      // DeliverEvent passes the event on to the listeners still registered for this sender.
      DeliverEvent(sender, e);
    }
  }
}
