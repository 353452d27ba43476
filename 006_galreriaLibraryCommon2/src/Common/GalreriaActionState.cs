/*
 * Names the start, step and stop states of an action, plus a matching event-handler delegate.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum GalreriaActionState
  {
    Start = 0,
    Step = 1,
    Stop = 2
  }

  public delegate void GalreriaActionEventHandler(object sender, GalreriaActionEventArgs e);
}
