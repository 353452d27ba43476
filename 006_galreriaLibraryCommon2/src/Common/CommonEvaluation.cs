/*
 * Evaluation stages as single-bit values: Init 0x1, Full 0x4, Basic 0x8.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public enum EvaluationStage : uint
	{
		Init =		0x00000001,
		Basic = 0x00000008,
		Full =  0x00000004,
	};
}
