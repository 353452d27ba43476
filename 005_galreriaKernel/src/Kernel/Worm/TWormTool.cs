/*
 * Plain container of worm tool geometry: lead, cone and tool angles, width, diameter and distance,
 * held as public fields with no behavior.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    public class TWormTool
    {
        public Double ToolLeadAngle;
        public Double ToolConeAngle;
        public Double ToolAngle;
        public Double ToolWidth;
        public Double ToolDiameter;
        public Double ToolDistance;
    }


}
