namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TStepsProgressSlot : TProgressSlot
  {
    private int _TodoCount;
    private int _DoneCount;

    public TStepsProgressSlot(double AWeight)
      : base(AWeight)
    {
      _TodoCount = 0;
      _DoneCount = 0;
    }

    public TStepsProgressSlot IncTodos(int ATodoCount = 1)
    {
      _TodoCount += ATodoCount;
      Completion = _TodoCount != 0 ? (double)_DoneCount / _TodoCount : 0;
      NotifyChangeAndSetCallbackCode();
      return this;
    }

    public TStepsProgressSlot IncDones(string ATitleCode, int ADoneCount = 1)
    {
      _DoneCount += ADoneCount;
      TitleCode = ATitleCode;
      Completion = _TodoCount != 0 ? (double)_DoneCount / _TodoCount : 0;
      NotifyChangeAndSetCallbackCode();
      return this;
    }
  }
}
