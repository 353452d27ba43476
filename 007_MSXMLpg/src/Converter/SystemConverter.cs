/*
 * Converts the 'system' section of an old datastore into the new datastore. Fixed values are
 * copied, some under new names, and then the features and technologies lists are rebuilt from the
 * old entries. DoConvert looks up both system nodes and reports an error if either is missing. It
 * joins the two list updates with a non-short-circuit AND, so both of them run.
 * SetDatastoreVersion is separate and writes a version attribute on a document's root element.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Reflection;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
	public class SystemConverter : BaseConverter
	{
		#region Constructors
		public SystemConverter(ILoggerNX ALogger) : base(ALogger)
		{
		}
		#endregion

		#region Funktionen

		internal override bool DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
		{
			// The null-conditional operators make a missing document behave like a missing node,
			// so both cases lead to the error report below.
			IXMLDOMNode lOldSystem = AProDatastore?.GetNode("/*/system"),
									lNewSystem = ANXDatastore?.GetNode("/*/system");
			if (lOldSystem == null || lNewSystem == null)
				return Report("'system'-Knoten nicht gefunden!", LoggerPriority.Error);

			// Alte und neue Knoten abgleichen
			lNewSystem.TransferValue(lOldSystem, "sourcename_of_nominaldata");
			lNewSystem.TransferValue(lOldSystem, "sourcename_of_nominaldata/@filterclass");
			// With a third argument the value goes under a new name in the target; for example,
			// time_of_measuring becomes the time attribute of measuring_data.
			lNewSystem.TransferValue(lOldSystem, "sourcename_of_measuringdata", "measuring_data/@name");
			lNewSystem.TransferValue(lOldSystem, "time_of_measuring", "measuring_data/@time");
			lNewSystem.TransferValue(lOldSystem, "duration_of_measuring");
			lNewSystem.TransferValue(lOldSystem, "system_naming", "environment/@name");
			lNewSystem.TransferValue(lOldSystem, "piweb_export/@name");

			// Features & Technologies
			return UpdateFeatures(lOldSystem, lNewSystem) & UpdateTechnologies(lOldSystem, lNewSystem);
		}

		internal bool SetDatastoreVersion(IXMLDOMDocument ADatastore, int AVersionNumber, AssemblyName ASender = null)
		{
			if (ADatastore == null)
				return Report("Datastore nicht gefunden!", LoggerPriority.Error);

			// The version goes onto whatever element is the document root, whatever its name.
			ADatastore.GetNode("/*").SetAttributeValue("version", AVersionNumber);

			return true;
		}

		private bool UpdateFeatures(IXMLDOMNode AOldSystem, IXMLDOMNode ANewSystem)
		{
			var lOldTechs = AOldSystem.GetNodes("features/feature");
			// With no old features, nothing is added, not even an empty features element.
			if (lOldTechs == null || lOldTechs.Count == 0)
				return true;

			// These flags are collected over all old entries, so each resulting feature is written
			// at most once, even if the old list repeats it.
			var lHasNoMPs = false;
			var lNoBreakIfEvaluationFailed = false;
			var lNoBreakIfFilteringFailed = false;
			var lUses3D = false;
			var lEvalAllPoints = false;
			var lOptionExtended = false;
			var lPtbEvaluation = false;

			var lOptions = new List<string>();
			foreach (IXMLDOMNode lEntry in lOldTechs)
			{
				var old = lEntry.GetValue2();
				// Three marker values only set a flag and skip to the next entry; every other
				// entry is judged by its title attribute and also contributes an option.
				switch (old)
																												 {
					case "no_measuring_points":
						lHasNoMPs = true;
						continue;
					case "no_break_if_evaluation_failed":
						lNoBreakIfEvaluationFailed = true;
						continue;
					case "no_break_if_filtering_failed":
						lNoBreakIfFilteringFailed = true;
						continue;
					default:
						switch (lEntry.GetAttributeValue("title", ""))
					{
						case "contains_measuring_points":
							lUses3D = true;
							break;
						// contains_all_points also implies 3D use and takes precedence over
						// contains_measuring_points when the title is written.
						case "contains_all_points":
							lEvalAllPoints = true;
							lUses3D = true;
							break;
						case "ptb_evaluation":
							lPtbEvaluation = true;
							break;
					}

						lOptionExtended |= lEntry.GetAttributeValue("option_extended", false);
						// A missing option counts as clear; distinct options are kept in the order
						// they were first seen.
						var lOption = lEntry.GetAttributeValue("option", "clear");
						if (!lOptions.Contains(lOption))
							lOptions.Add(lOption);
						break;
				}
			}

			// The features element is created whenever at least one old feature existed, even if
			// no flag ends up set. The output order is fixed: evaluation, filtering, 3D, no
			// measuring points, then PTB.
			IXMLDOMElement lNew = ANewSystem.AddElement("features");
			if (lNoBreakIfEvaluationFailed)
				lNew.AddElement("feature").SetAttributeValue("no_break_if_evaluation_failed", true);
			if (lNoBreakIfFilteringFailed)
				lNew.AddElement("feature").SetAttributeValue("no_break_if_filtering_failed", true);
			if (lUses3D)
			{
				var lFeature = lNew.AddElement("feature");
				if (lEvalAllPoints)
					lFeature.SetAttributeValue("title", "contains_all_points");
				else
					lFeature.SetAttributeValue("title", "contains_measuring_points");
				foreach (var lOption in lOptions)
					lFeature.SetAttributeValue("option", lOption);
				// If any old entry had option_extended, extended is written after the collected
				// options.
				if (lOptionExtended)
					lFeature.SetAttributeValue("option", "extended");
			}
			if (lHasNoMPs)
				lNew.AddElement("feature").SetAttributeValue("no_measuring_points", true);
			if (lPtbEvaluation)
				lNew.AddElement("feature").SetAttributeValue("ptb_evaluation", true);

			return true;
		}

		private bool UpdateTechnologies(IXMLDOMNode AOldSystem, IXMLDOMNode ANewSystem)
		{
			var lOldTechs = AOldSystem.GetNodes("technologies/technology");
			// With no old technologies, no technologies element is written.
			if (lOldTechs == null || lOldTechs.Count == 0)
				return true;

			IXMLDOMElement lNew = ANewSystem.AddElement("technologies");
			foreach (IXMLDOMNode lEntry in lOldTechs)
			{
				var lName = lEntry.GetAttributeValue("name", "");
				var lValue = lEntry.GetValue2();
				// Entries with a blank name or a blank value are dropped; the others are copied as
				// a name attribute plus a text value.
				if (!string.IsNullOrWhiteSpace(lName) && !string.IsNullOrWhiteSpace(lValue))
					lNew.AddElement("technology").SetAttributeValue("name", lName).SetValue(lValue);
			}

			// The End...
			return true;
		}
		#endregion
	}
}
