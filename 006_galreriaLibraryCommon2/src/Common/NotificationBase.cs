using System.ComponentModel;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Base of objects that notify bound views when one of their properties changes.
  /// </summary>
  public abstract class NotificationBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged(string APropertyName)
    {
      // The null-conditional call skips raising when nothing has subscribed, so objects without
      // bound views never throw here.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(APropertyName));
    }
  }
}
