/*
 * Reports weighted progress. Each TProgressSlot holds a completion value and title, notifies a
 * listener on change and stores the callback code that listener returns; TProgressStatus collects
 * slots, combines their weighted completions, and forwards every slot change to its own Changed
 * delegate.
 */
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TProgressSlot
  {
    /// <summary>
    /// The out parameter lets a listener answer Continue or Abort. With several handlers on the
    /// multicast delegate, the last one's value wins.
    /// </summary>
    public delegate void ChangedDelegate(TProgressSlot ASourceProgressSlot, out CallbackCodeNX ACallbackCode);

    public ChangedDelegate ProgressChanged;

    protected CallbackCodeNX _CallbackCode;

    public double Weight { get; set; }

    public double Completion { get; protected set; }

    public string TitleCode { get; protected set; }

    public bool IsCancelled
    {
      // A slot counts as cancelled once any notification has returned Abort, and a later
      // notification can set it back.
      get { return _CallbackCode == Zenlelio.DortaRa.InvoluteNX.Common.CallbackCodeNX.Abort; }
    }

    public TProgressSlot(double AWeight)
    {
      this.Weight = AWeight;
      TitleCode = string.Empty;
      Completion = 0;
      _CallbackCode = Zenlelio.DortaRa.InvoluteNX.Common.CallbackCodeNX.Continue;
    }

    /// <summary>
    /// Without a handler, _CallbackCode keeps its previous value, which is Continue from the
    /// constructor.
    /// </summary>
    protected void NotifyChangeAndSetCallbackCode()
    {
      if (ProgressChanged is object)
        ProgressChanged(this, out _CallbackCode);
    }

    public TProgressSlot SetTitleCode(string ATitleCode)
    {
      TitleCode = ATitleCode;
      NotifyChangeAndSetCallbackCode();
      return this;
    }
  }

  public class TProgressStatus
  {
    private List<TProgressSlot> _ProgressSlot;

    public delegate void ChangedDelegate(TProgressStatus ASourceProgressStatus, TProgressSlot ASourceProgressSlot, out CallbackCodeNX ACallbackCode);

    public ChangedDelegate Changed;

    /// <summary>
    /// The sum is not normalised, so weights should add up to 1 for a 0..1 result. For example,
    /// weights 0.3 and 0.7 with completions 1.0 and 0.5 give 0.3 + 0.35 = 0.65.
    /// </summary>
    public double Progress
    {
      get
      {
        double result = 0;
        foreach (TProgressSlot slot in _ProgressSlot)
          result += slot.Completion * slot.Weight;
        return result;
      }
    }

    /// <summary>
    /// Builds a new list on each access, skipping slots whose title is null or empty.
    /// </summary>
    public IEnumerable<string> TitleCodes
    {
      get
      {
        var result = new List<string>();
        foreach (TProgressSlot slot in _ProgressSlot)
        {
          if (!string.IsNullOrEmpty(slot.TitleCode))
            result.Add(slot.TitleCode);
        }
        return result;
      }
    }

    public IEnumerable<TProgressSlot> Slots
    {
      get
      {
        return _ProgressSlot;
      }
    }

    public TProgressStatus()
    {
      _ProgressSlot = new List<TProgressSlot>();
    }

    /// <summary>
    /// Subscribing here is what routes the slot's changes to Changed, so slots must be added before
    /// they report progress.
    /// </summary>
    public void Add(TProgressSlot AProgressSlot)
    {
      _ProgressSlot.Add(AProgressSlot);
      AProgressSlot.ProgressChanged += ProgressChangedDelegate;
    }

    /// <summary>
    /// Answers Continue when nothing is attached to Changed. Otherwise the Changed handler's code
    /// is passed back to the slot.
    /// </summary>
    private void ProgressChangedDelegate(Zenlelio.DortaRa.InvoluteNX.Common.TProgressSlot ASourceProgressSlot, out Zenlelio.DortaRa.InvoluteNX.Common.CallbackCodeNX ACallbackCode)
    {
      ACallbackCode = CallbackCodeNX.Continue;

      if (Changed is object)
        Changed(this, ASourceProgressSlot, out ACallbackCode);
    }
  }
}
