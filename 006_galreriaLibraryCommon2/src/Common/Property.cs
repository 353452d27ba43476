namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Base of the (old) property classes: notifies bound views and listeners of a changed value.
  /// </summary>
  public abstract class Property : NotificationBase
  {
    public event ValueChangedHandler0 ValueChanged;

    protected void OnValueChanged()
    {
      // Only the sender is passed; listeners read the new value themselves.
      ValueChanged?.Invoke(this);
    }
  }
}
