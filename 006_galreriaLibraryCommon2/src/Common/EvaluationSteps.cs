using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Constants for steps (multiples of BIT_0) in the context of a single evaluation run. 
	/// Values can be combined by logically OR'ing them. Example: Init|Basic|Additional
	/// </summary>
	[Flags]
	public enum EvaluationSteps : uint
	{
		/// <summary>
		/// No step
		/// </summary>
		None =				0x00000000,
		
		/// <summary>
		/// 1-st incremental of an evaluation run: Initialization, consistency checking of task description, loading nominal file ...
		/// </summary>
		Init =		(1 <<  0),
		
		/// <summary>
		/// 4-th incremental of an evaluation run: decide the feedin mode, "feed in" the measured points ... 
		/// </summary>
		Basic =		(1 <<  3),

		/// <summary>
		/// 5-th incremental of an evaluation run: create results, SPC/SQC calculation ...
		/// </summary>
		Additional = (1 <<  4),
	};
}
