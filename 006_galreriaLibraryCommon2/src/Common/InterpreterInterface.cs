using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	//interface is implemented by all NXComponents
	public interface IInterpreter
	{
		/// \brief evaluate formulas found in XMLTaskDescriptions
		///
		/// \param[in]	AFormulaExpression [\ref TFormulaExpression] Formulaexpression with known variables
		/// \param[in]	FullEvaluation [bool] true if nominaldata and measureddata should be used, false if only nominaldata should be used,
		///             true if nothing is mentioned.
		/// \param[out] AVariableValue [\ref TVariableValue] Variablevalue of expression
		/// \return bool
			bool EvalExpression<T>(string AFormulaExpression, out T AVariableValue, T ADefault, bool FullEvaluation = true);
		
		/// <summary>
		/// Returns text for a source text. EvalExpression above instead returns a typed value
		/// through an out parameter and falls back to ADefault.
		/// </summary>
		string GetText(string ASourceText);

		/// <summary>
		/// Current list of variables and their values. 
		/// </summary>
		TVariableList VariableCache { get; }
	}
}
