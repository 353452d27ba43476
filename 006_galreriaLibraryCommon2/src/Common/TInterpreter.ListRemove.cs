/*
 * Builds filtered copies of lists and wraps result nodes for the interpreter. The list remove
 * function keeps every item not equal to a given value. It compares either the item itself or,
 * when an accessor expression is given, that expression evaluated with the item bound to the
 * variable "_".
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// <see cref="IInterpreter"/>.
	/// </summary>
	public sealed partial class TInterpreter : IInterpreter
	{
		/// <summary>
		/// Invokes a method of <see cref="List{T}"/>.
		/// </summary>
		private object EvalFunction_ListRemove(IList<object> ASourceList, IReadOnlyDictionary<String, Object> AFunctionParameters)
		{
			dynamic lAccessor = AFunctionParameters.GetValue                                  ("accessor", String.Empty          );
			dynamic lValue    = AFunctionParameters.GetValue                                  ("value"   , (Object)null          );

			var lExpression = lAccessor as String;
			// A non-string accessor is logged and the source list itself is returned, not a copy.
			if (lExpression == null)
			{
                Logger?.Error("list-function: 'Remove(...)' failed, can not evaluate content (invalid parameter for accessor: '" + (lAccessor?.ToString() ?? "null") + "' - should be an evaluable instruction )");
				return ASourceList;
            }

			var lNewList  = new List<object>(ASourceList.Count);

			if (String.IsNullOrEmpty(lExpression))
			{
				foreach(dynamic lItem in ASourceList)
				{
					// The dynamic comparison picks the operator from the runtime types of item and
					// value.
					if (lItem != lValue)
						lNewList.Add(lItem);
				}
			}
			else
			{
				var lParser = new Parser(lExpression, _DelimitersChars, _TrimChars, _LineComment, '\n');

				var lVariableAnonymous = new TVariable("_", null, VariableSource.Page);
				// The pushed "_" variable is reassigned for each item, and the finally pops it
				// even when evaluation throws.
				VariableCache.Push(lVariableAnonymous);
				try
				{
				foreach (dynamic lItem in ASourceList)
				{
					lVariableAnonymous.Value = lItem;
					// Rewinds the parser so the same expression is evaluated again for each item.
					lParser.Reset();

					if (!EvalExpression<Object>(lParser, out dynamic lAccessorValue))
						throw new Exception("list provider, evaluation of accessor failed, no sorting {7AF9DA36-FBD1-442A-994E-5A8F9161B616}");
					if (lAccessorValue != lValue)
						lNewList.Add(lItem);
				}
				}
				finally
				{
				VariableCache.Pop();
				}
			}



			return lNewList;
		}

		/// <summary>
		/// Creates a <see cref="TMsXMLProvider"/> for the results node of the source.
		/// </summary>
		private object EvalFunction_ObjectResultsNode(IObjectNX ASource)
		{
			if (ASource == null)
				return null;

			return new TMsXMLProvider(ASource?.ResultsNode);
		}

	}
}
