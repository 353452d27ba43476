/*
 * Flags that select which gauge-fit parameters may vary. Position is 1|2=3, Axis is 4|8=12, and
 * AllParam combines all eight bits into 255.
 */
using System;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [Flags]
  public enum TGaugeFitOption : int
  {
    None = 0,
    ParamX = 1,
    ParamY = 2,
    ParamWx = 4,
    ParamWy = 8,
    ParamPB = 16,
    ParamRB = 32,
    ParamBB = 64,
    ParamTA = 128,
    Position = ParamX | ParamY,
    Axis = ParamWx | ParamWy,
    AllParam = ParamX | ParamY | ParamWx | ParamWy | ParamPB | ParamBB | ParamTA | ParamRB
  }
}
