/*
 * Declares an event that is raised with its sender when an object's value changes.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public delegate void NotifyValueChangedHandler(Object ASender);

  public interface INotifyValueChanged
  {
    event NotifyValueChangedHandler ValueChanged;
  }
}
