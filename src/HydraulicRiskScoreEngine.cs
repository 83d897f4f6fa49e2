/*
 * Builds a combined hydraulic risk score for each pipe by multiplying its criticality score (kept
 * under aspect ID -2) with its pipe break score (kept under aspect ID -1) and dividing by 100. The
 * two aspects and their scenarios are read from the "AspectSummaryCollection" rows of the main
 * score: row 0 feeds the pipe break aspect and row 1 feeds the criticality aspect.
 * ComputeAspectScenarioImpl makes sure both sub-engines have results. ComputeImpl then reads their
 * scores from the shared output and writes the product under aspect ID -4. ValidateScenario and
 * HasResults each build short-lived sub-engines and dispose of them before returning.
 */
using System;
using System.Collections.Generic;

using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Support.User;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Water.PipeBreak.Calculations.Domain;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
	public class HydraulicRiskScoreEngine : ScoreEngineBase
	{

		public HydraulicRiskScoreEngine(int mainScoreID, IDomainDataSet domainDataSet, IProgressIndicator progressIndicator)
			: base(mainScoreID, domainDataSet, progressIndicator)
		{}

		/// <summary>
		/// Returns false when either aspect row has UseAspect cleared. Otherwise the answer comes
		/// from row 1's scenario for criticality and row 0's scenario for pipe break.
		/// </summary>
		public override bool HasResults(int scenarioID)
		{
			ISupportElementManager supportElementManager = DomainDataSet.SupportElementManager("MainScore");
			IField aspectSummaryField = supportElementManager.SupportElementField("AspectSummaryCollection");

			ICollectionFieldListManager aspectSummaryValue = aspectSummaryField.GetValue(MainScoreID) as ICollectionFieldListManager;
			IField useScenarioField = new ReferenceField(aspectSummaryValue.Field("AspectSummaryCollection_ScenarioID") as IEditField);
			IField useAspectField = aspectSummaryValue.Field("AspectSummaryCollection_UseAspect");

			// The collection is read by fixed position, so it must hold at least two rows, with
			// pipe break in row 0 and criticality in row 1.
			bool useAspect1 = (bool)useAspectField.GetValue(0);
			int scenarioIndex1 = (int)useScenarioField.GetValue(0);
			bool useAspect2 = (bool)useAspectField.GetValue(1);
			int scenarioIndex2 = (int)useScenarioField.GetValue(1);

			CriticalityScoreEngine criticalityScoreEngine = null;
			PipeBreakScoreEngine pipeBreakScoreEngine = null;

			try
			{
				if (!useAspect1 || !useAspect2)
				{
					return false;
				}

				// Sub-engines use the same aspect IDs (-2 and -1) that ComputeImpl later reads
				// from the output.
				criticalityScoreEngine = new CriticalityScoreEngine(-2, DomainDataSet, ProgressIndicator);
				pipeBreakScoreEngine = new PipeBreakScoreEngine(-1, DomainDataSet, ProgressIndicator);

				return (criticalityScoreEngine.HasResults(scenarioIndex2) && pipeBreakScoreEngine.HasResults(scenarioIndex1));
			}
			finally
			{
				// The sub-engines are disposed in the finally block on every path, including the
				// early return above.
				DisposeLibrary.SafeDispose(ref criticalityScoreEngine);
				DisposeLibrary.SafeDispose(ref pipeBreakScoreEngine);
			}
		}

		public override void Dispose()
		{}

		public override IList<IUserNotification> Validate(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID)
		{
			// The bool from ValidateScenario is not used. The caller sees the outcome through the
			// notifications appended to UserNotifications.
			ValidateScenario(scenarioID, true);

			return UserNotifications;
		}

		protected override void CreateFailedComputeAspectUserNotification(int aspectID, int scenarioID)
		{
			string aspectLabel = GetAspectLabel(aspectID);

			// The aspect label is the single message argument, with no unit, for the
			// "HydraulicRiskAspectScenarioFailedToCompute" text.
			IUserNotification userNotification = new CalculationUserNotification(
				2,
				NotificationLevel.Error,
				"HydraulicRiskAspectScenarioFailedToCompute",
				"ScoreEngine",
				scenarioID,
				string.Empty,
				scenarioID,
				new object[] { aspectLabel },
				new Unit[] { Unit.None },
				new string[] { string.Empty },
				-1);

			// Throwing here instead of recording the notification stops the whole calculation when
			// an aspect scenario fails to compute.
			throw new EngineFatalErrorException(new IUserNotification[] { userNotification });
		}

		protected override void ComputeImpl(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID, IMainScoreResultsStorageElement output)
		{
			ISupportElementManager supportElementManager = DomainDataSet.SupportElementManager("MainScore");
			IField aspectSummaryField = supportElementManager.SupportElementField("AspectSummaryCollection");

			ICollectionFieldListManager aspectSummaryValue = aspectSummaryField.GetValue(MainScoreID) as ICollectionFieldListManager;
			IField scenarioIDField = new ReferenceField(aspectSummaryValue.Field("AspectSummaryCollection_ScenarioID") as IEditField);
			IField selectionSetIDField = new ReferenceField(aspectSummaryValue.Field("AspectSummaryCollection_SelectionSetID") as IEditField);

			int scenarioIndex1 = (int)scenarioIDField.GetValue(0);
			int scenarioIndex2 = (int)scenarioIDField.GetValue(1);
			int selectionSetIndex1 = (int)selectionSetIDField.GetValue(0);
			int selectionSetIndex2 = (int)selectionSetIDField.GetValue(1);

			// Only pipes from this scenario and selection set get a -4 score. Each of them gets an
			// entry, even when its inputs are missing.
			HmIDCollection pipeIDs = GetPipeIDs(scenarioID, selectionSetID, false, double.NaN);

			IDictionary<int, int> pipeIDIndexMap = DictionaryLibrary.NewDictionary<int, int>(pipeIDs.Count);

			for (int i = 0; i < pipeIDs.Count; i++)
			{
				// This expects both aspect scores to be in the output already. A pipe missing
				// either one keeps rawValue as NaN.
				IMainScoreResults resultsA = output.GetScore(-2, pipeIDs[i]);
				IMainScoreResults resultsB = output.GetScore(-1, pipeIDs[i]);

				double rawValue = double.NaN;

				if(resultsA != null && resultsB != null)
				{
					// Both inputs are treated as percentages, so the product stays on the same
					// scale. For example, criticality 80 and pipe break 50 give 80 * 50 / 100 =
					// 40.
					rawValue = resultsA.Value * resultsB.Value / 100;
					if (double.IsNaN(resultsA.Value) || double.IsNaN(resultsB.Value))
					{
						rawValue = double.NaN;
					}
				}

				IMainScoreResults rawResult = new PipeAssetPlannerResults(FieldType.RawScore, rawValue);
				IMainScoreResults weightedResult = new PipeAssetPlannerResults(FieldType.Weight, weight);
				// The score stored is the raw value unchanged; no rescaling is applied here.
				IMainScoreResults normalizedResult = new PipeAssetPlannerResults(FieldType.Score, rawValue);

				// The raw, weight and score entries are added under the same aspect ID and pipe,
				// so each pipe ends up with three results for -4.
				output.AddScore(-4, pipeIDs[i], rawResult);
				output.AddScore(-4, pipeIDs[i], weightedResult);
				output.AddScore(-4, pipeIDs[i], normalizedResult);
			}
		}

		protected override bool ComputeAspectScenarioImpl(int aspectID, int scenarioID, string scenarioLabel)
		{
			ISupportElementManager supportElementManager = DomainDataSet.SupportElementManager("MainScore");
			IField aspectSummaryField = supportElementManager.SupportElementField("AspectSummaryCollection");
			ICollectionFieldListManager aspectSummaryValue = aspectSummaryField.GetValue(MainScoreID) as ICollectionFieldListManager;
			IField scenarioIDField = new ReferenceField(aspectSummaryValue.Field("AspectSummaryCollection_ScenarioID") as IEditField);

			int scenarioIndex1 = (int)scenarioIDField.GetValue(0);
			int scenarioIndex2 = (int)scenarioIDField.GetValue(1);

			// A scenario ID that is zero or negative, or that no longer exists, keeps the "none"
			// text as its label.
			string scenarioLabel1 = TextManager.Current["noneWithBrackets"];
			string scenarioLabel2 = TextManager.Current["noneWithBrackets"];

			if (scenarioIndex1 > 0 && ((IModelingElementManager)DomainDataSet.ScenarioManager).Exists(scenarioIndex1))
			{
				scenarioLabel1 = ((IEditLabeled)((IModelingElementManager)DomainDataSet.ScenarioManager).Element(scenarioIndex1)).Label;
			}

			if (scenarioIndex2 > 0 && ((IModelingElementManager)DomainDataSet.ScenarioManager).Exists(scenarioIndex2))
			{
				scenarioLabel2 = ((IEditLabeled)((IModelingElementManager)DomainDataSet.ScenarioManager).Element(scenarioIndex2)).Label;
			}

			CriticalityScoreEngine criticalityScoreEngine = null;
			PipeBreakScoreEngine pipeBreakScoreEngine = null;

			try
			{
				criticalityScoreEngine = new CriticalityScoreEngine(-2, DomainDataSet, ProgressIndicator);
				pipeBreakScoreEngine = new PipeBreakScoreEngine(-1, DomainDataSet, ProgressIndicator);

				// Each aspect's results are checked and computed for its own scenario.
				if (!criticalityScoreEngine.HasResults(scenarioIndex2))
				{
					// A sub-engine is computed only when it has no results yet for its scenario,
					// so existing results are reused.
					criticalityScoreEngine.ComputeAspectScenario(-2, scenarioIndex2, scenarioLabel2);
				}
				if (!pipeBreakScoreEngine.HasResults(scenarioIndex1))
				{
					pipeBreakScoreEngine.ComputeAspectScenario(-1, scenarioIndex1, scenarioLabel1);
				}
			}
			finally
			{
				DisposeLibrary.SafeDispose(ref criticalityScoreEngine);
				DisposeLibrary.SafeDispose(ref pipeBreakScoreEngine);
			}

			// Success is checked again through HasResults, which also returns false when either
			// aspect is switched off.
			return HasResults(scenarioID);
		}

		protected override bool ValidateScenario(int scenarioID, bool isValidating)
		{
			ISupportElementManager supportElementManager = DomainDataSet.SupportElementManager("MainScore");
			IField aspectSummaryField = supportElementManager.SupportElementField("AspectSummaryCollection");
			ICollectionFieldListManager aspectSummaryValue = aspectSummaryField.GetValue(MainScoreID) as ICollectionFieldListManager;
			// Row 0's scenario is named for the pipe break aspect and row 1's for criticality.
			// This matches the order used by the other methods.
			IField scenarioIndexField = new ReferenceField(aspectSummaryValue.Field("AspectSummaryCollection_ScenarioID") as IEditField);

			int scenarioOfPipeBreakAspect = (int)scenarioIndexField.GetValue(0);
			int scenarioOfCriticalityAspect = (int)scenarioIndexField.GetValue(1);

			CriticalityScoreEngine criticalityScoreEngine = null;
			PipeBreakScoreEngine pipeBreakScoreEngine = null;

			try
			{
				// Each sub-engine is validated against its own row's scenario, and its
				// notifications are appended to this engine's list. That list must be a
				// List<IUserNotification> for the cast to succeed.
				criticalityScoreEngine = new CriticalityScoreEngine(-2, DomainDataSet, ProgressIndicator);
				pipeBreakScoreEngine = new PipeBreakScoreEngine(-1, DomainDataSet, ProgressIndicator);

				((List<IUserNotification>)UserNotifications).AddRange(criticalityScoreEngine.Validate(-2, 0, 0, 0, true, scenarioOfCriticalityAspect));
				((List<IUserNotification>)UserNotifications).AddRange(pipeBreakScoreEngine.Validate(-1, 0, 0, 0, true, scenarioOfPipeBreakAspect));

				int messageCount = 0;

				// The count covers the whole list, including notifications added before this call.
				// An earlier error therefore also makes the result false.
				for (int i = 0; i < UserNotifications.Count; i++)
				{
					if (UserNotifications[i].Level == NotificationLevel.Error)
					{
						messageCount++;
					}
				}

				// Warnings and other non-error levels do not fail validation; only Error-level
				// notifications do.
				return (messageCount == 0);
			}
			finally
			{
				DisposeLibrary.SafeDispose(ref criticalityScoreEngine);
				DisposeLibrary.SafeDispose(ref pipeBreakScoreEngine);
			}
		}
	}
}
