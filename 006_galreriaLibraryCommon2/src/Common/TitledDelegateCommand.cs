/*
 * A DelegateCommand that carries a language-dependent label as its Name.
 */
using System;
using System.Windows.Controls;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TitledDelegateCommand : DelegateCommand, ILanguageDependency
  {
    public TLabel Name
    {
      get { return _Name; }
      set { _Name = value; }
    }

    /// <summary>
    /// The execute and can-execute delegates go unchanged to DelegateCommand; this class only adds
    /// the label.
    /// </summary>
    public TitledDelegateCommand(string ATitle, Action<object> AExecuteMethod, Predicate<object> ACanExecuteMethod = null) 
      : base(AExecuteMethod, ACanExecuteMethod)
    {
      _Name = new TLabel(ATitle);
    }

    public TitledDelegateCommand(int ALanguageResID, string ADefaultTitle, Action<object> AExecuteMethod, Predicate<object> ACanExecuteMethod = null) 
      : base(AExecuteMethod, ACanExecuteMethod)
    {
      _Name = new TLabel(ALanguageResID, ADefaultTitle);
    }

    public void RefreshText(ILanguageContext ALanguageContext)
    {
      // Re-resolves the label for a new language context. A Name set to null through the setter is
      // skipped.
      _Name?.RefreshText(ALanguageContext);
    }

    TLabel _Name;
  }
}
