/*
 * Holds a caption, fixed or looked up by resource id in a language context, and notifies bindings
 * when a refresh changes Text.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// A caption: a fixed text, or the text of a language resource id with a default.
  /// </summary>
  public class TLabel : NotificationBase, ILanguageDependency
  {
    private readonly int _ResID;
    private readonly string _DefaultText;
    private string _Text;

    public string Text
    {
      get { return _Text; }
      private set
      {
        // Unchanged text raises no notification.
        if (_Text != value)
        {
          _Text = value;
          NotifyPropertyChanged("Text");
        }
      }
    }

    public TLabel(string AText) : this(-1, AText)
    {
    }

    public TLabel(int AResID, string ADefaultText)
    {
      _ResID = AResID;
      _DefaultText = ADefaultText;
      _Text = ADefaultText;
    }

    public void RefreshText(ILanguageContext ALanguageContext)
    {
      // A negative id, as the text-only constructor sets, marks fixed text; an id the context
      // lacks yields the default.
      if (_ResID >= 0 && ALanguageContext != null)
        Text = ALanguageContext.GetString(_ResID, _DefaultText);
    }

    public override string ToString() => Text;
  }
}
