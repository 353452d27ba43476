/*
 * Gives the definition direction: rotational senses as -1 and 1, and vertical senses as 2 and 3.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TDefinitionDirection
  {
    Clockwise = -1,
    CounterClockwise = 1,
    BottomToTop = 2,
    TopToBottom = 3
  }
}
