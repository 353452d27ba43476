namespace Zenlelio.DortaRa.InvoluteNX.Common
{
}
