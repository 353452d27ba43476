/*
 * Acts as a progress slot that an external calculation drives through ICallbackNX. Each Notify
 * copies the reported progress into Completion, raises the slot's change notification, and hands
 * the resulting callback code back to the caller.
 */
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TCatchCallbackProgressSlot : TProgressSlot, ICallbackNX
  {
    public Zenlelio.DortaRa.InvoluteNX.Common.IStructureNX Structure { get; protected set; }

    public TCatchCallbackProgressSlot(double AWeight, Zenlelio.DortaRa.InvoluteNX.Common.IStructureNX AStructure)
      : base(AWeight)
    {
      this.Structure = AStructure;
    }

    public CallbackCodeNX Notify(MSXML2.IXMLDOMDocument3 AInfo, object AParam)
    {
      // Notify expects a callback_information/pass element in AInfo. If the progress attribute is
      // missing, Completion becomes NaN.
      var callback_information_progress_node = (MSXML2.IXMLDOMElement)AInfo.GetNode(@"callback_information/pass");
      var callback_progress_double = callback_information_progress_node.GetAttributeValue("progress", double.NaN);

      // Completion is set before notifying, so listeners see the new value.
      Completion = callback_progress_double;

      NotifyChangeAndSetCallbackCode();

      // This is the code produced by the ProgressChanged handlers. It stays unchanged when none is
      // attached, which lets a listener abort the running calculation.
      return _CallbackCode;
    }
  }
}
