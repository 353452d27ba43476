/*
 * Declares a change callback that receives the Property that raised it.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public delegate void ValueChangedHandler0(Property ASender);
}
