/*
 * Declares the callback signature that receives a pipe server's message string.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public delegate void PipeServerEventHandler(string AMessage);
}
