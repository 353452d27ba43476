
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public sealed partial class TInterpreter : IInterpreter
    {
    }
}
