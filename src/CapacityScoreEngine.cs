/*
 * Scores water pipes for capacity from fire-flow results of the EPANET numerical engine. Validate
 * and ValidateScenario check the chosen scenario, and GetFireFlowNodesToExamine checks its fire
 * flow auxiliary results setting. ComputeAspectScenarioImpl runs that scenario. ComputeImpl then
 * picks the fire flow nodes and pipes to examine and reads either pipe velocity or head loss
 * gradient for each node's run. It keeps a per-pipe and an overall maximum, then writes raw score,
 * weight and score rows per pipe, either by a linear formula or through a user lookup table. The
 * result connection's ActiveFireFlowID is shared state: it is set per node, reset to 0, and the
 * connection is closed when scoring ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.User;
using Syrofen.Support.Units;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;


namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
	public class CapacityScoreEngine : ScoreEngineBase
	{
		/// <summary>
		/// Key under which every score row this engine writes is stored; all AddScore and
		/// ComputeScaledScore calls here use it.
		/// </summary>
		private const Int32 CapacityScoreID = -3;

		#region Constructor(s)

		/// <summary>
		/// Keeps nothing of its own; everything is handed to the base engine.
		/// </summary>
		public CapacityScoreEngine(int mainScoreID, IDomainDataSet domainDataSet, IProgressIndicator progressIndicator) : base(mainScoreID, domainDataSet, progressIndicator)
		{
		}

		#endregion Constructor(s)

		#region IScoreEngine Members

		/// <summary>
		/// Holds no resources of its own; the ID collections and the result connection are released
		/// inside ComputeImpl.
		/// </summary>
		public override void Dispose()
		{
		}

		/// <summary>
		/// Results are looked up on the EPANET engine's result connection, the same connection
		/// ComputeImpl reads from and closes.
		/// </summary>
		public override bool HasResults(Int32 scenarioID)
		{
			INumericalEngine numericalEngine = this.DomainDataSet.NumericalEngine(Enum.GetName(typeof(NumericalEngineEnum), NumericalEngineEnum.EpaNetEngine));
			return numericalEngine.ResultDataConnection.HasResults(scenarioID);
		}

		/// <summary>
		/// Only scenarioID is used. Problems are collected into UserNotifications and are not
		/// thrown, because both checks run with isValidating set to true.
		/// </summary>
		public override IList<IUserNotification> Validate(Int32 aspectID, Int32 representativeScenarioID, Int32 selectionSetID, Double weight, bool computeScenario, Int32 scenarioID)
		{
			ValidateScenario(scenarioID, true);
			
			// The fire flow node query is made only for a real scenario. It runs solely for its
			// side effect of reporting a wrong auxiliary results type; the returned collection is
			// disposed at once by the using block.
			if (scenarioID > 0 && DomainDataSet.Exists(scenarioID))
			{
				using (HmIDCollection fireFlowNodeIDs = GetFireFlowNodesToExamine(scenarioID,true))
				{ }
			}
			return UserNotifications;
		}

		protected override Boolean ComputeAspectScenarioImpl(Int32 aspectID, Int32 scenarioID, String scenarioLabel)
		{
			// Returns false when the engine run ends in a fatal engine error, true when it
			// completes.
			return ComputeFireFlow(scenarioID, scenarioLabel);
		}

		protected override void ComputeImpl(Int32 aspectID, Int32 representativeScenarioID, Int32 selectionSetID, Double weight, bool computeScenario, Int32 scenarioID, IMainScoreResultsStorageElement output)
		{
			// Scoring is skipped entirely when the scenario has no stored results.
			if (this.ScenarioHasResults(scenarioID))
			{
				// Declared outside the try so the finally block can dispose whichever collections
				// were created before a failure.
				HmIDCollection failedFireFlowNodeIDs = null;
				HmIDCollection pipeIDs = null;

				// Get handle on EPANet Engine
				INumericalEngine epaNetEngine = this.DomainDataSet.NumericalEngine(Enum.GetName(typeof(NumericalEngineEnum), NumericalEngineEnum.EpaNetEngine));

				#region Setup ProgressIndicator

				// Four tasks are registered up front; each block below advances to the next one
				// with IncrementTask, so the order of these lines must match the order of the
				// blocks.
				ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_GetFailedFireFlowNodes"]);
				ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_GetPipeIDs"]);
				ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_GetTargetVelocity"]);
				ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_ProcessFireFlowAuxResults"]);

				#endregion

				try
				{
					ProgressIndicator.IncrementTask();
					ProgressIndicator.BeginTask(1);
					// Not validating, so an AllFireFlowNodes auxiliary results type throws
					// EngineFatalErrorException here rather than adding a notification.
					failedFireFlowNodeIDs = this.GetFireFlowNodesToExamine(scenarioID, false);
					ProgressIndicator.IncrementStep();
					ProgressIndicator.EndTask();

					ProgressIndicator.IncrementTask();
					ProgressIndicator.BeginTask(1);
					IUnitizedField minimumDiameterField = (IUnitizedField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.MainScore_MinimumDiameter.ToString(), "MainScore");
					// The working unit is set before the read so the minimum diameter handed to
					// GetPipeIDs is in millimetres.
					minimumDiameterField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Millimeter_mm;
					pipeIDs = this.GetPipeIDs(scenarioID, selectionSetID, false, minimumDiameterField.GetDoubleValue(this.MainScoreID));
					ProgressIndicator.IncrementStep();
					ProgressIndicator.EndTask();

					// The target velocity task is only stepped through here; the value itself is
					// read further down, and only in velocity mode.
					ProgressIndicator.IncrementTask();
					ProgressIndicator.BeginTask(1);
					ProgressIndicator.IncrementStep();
					ProgressIndicator.EndTask();

					IDomainElementManager epaNetPipeManager = this.DomainDataSet.DomainElementManager((Int32)ElementType.EpanetPipe);

					// Both start at 0. targetVelocity stays 0 in gradient mode, and the overall
					// maximum handed to the scoring methods is never below 0.
					Double targetVelocity = 0.0;
					Double maximumValue = 0.0;
					IResultTimeVariantField resultField = null;

					ISupportElementField capacityScoreField = (ISupportElementField) this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.CapacityScoreType.ToString(), "MainScore");

					// Velocity mode is chosen only when the capacity score type equals Velocity;
					// any other value scores by head loss gradient.
					bool scoreForSuboptimalVelocity = (int)capacityScoreField.GetValue(this.MainScoreID) == (int)CapacityScoreType.Velocity;
					if (scoreForSuboptimalVelocity)
					{
						targetVelocity = GetTargetVelocity(scenarioID);
						resultField = (IResultTimeVariantField)epaNetPipeManager.ResultField(
						"IdahoPipeResults_PipeVelocity",
						"IdahoPipeResults");
					}
					else
					{
						resultField = (IResultTimeVariantField)epaNetPipeManager.ResultField(
						"IdahoPipeResults_PipeHeadlossGradient",
						"IdahoPipeResults");
					}

					// Filled by ProcessFireFlowResults with the largest value seen for each
					// examined pipe across all fire flow runs.
					IDictionary<int, double> maximumPipeValue = DictionaryLibrary.NewDictionary<int, double>(pipeIDs.Count);

					// The finally block resets ActiveFireFlowID even if reading fails midway.
					// Without it, later reads on the connection would stay pinned to the last fire
					// flow node.
					try
					{
						maximumValue = ProcessFireFlowResults(
						   scenarioID,
						   failedFireFlowNodeIDs,
						   pipeIDs,
						   epaNetEngine,
						   resultField,
						   maximumValue,
						   maximumPipeValue);
					}
					finally
					{
						((WaterResultDataConnection)epaNetEngine.ResultDataConnection).ActiveFireFlowID = 0;
					}

					// Scores are written for testPipeIDs, fetched with selection set 0 and no
					// diameter limit, while maxima were gathered only for pipeIDs. In linear
					// scoring, pipes of testPipeIDs with no maximum get NaN rows; only the scaled
					// path receives pipeIDMap.
					if (scoreForSuboptimalVelocity)
					{
						ISupportElementField enableCustomScale = (ISupportElementField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.MainScore_UseCustomCapacityScale.ToString(), "MainScore");
						using (HmIDCollection testPipeIDs = this.GetPipeIDs(scenarioID, 0, false, Double.NaN))
						{
							IDictionary<int, bool> pipeIDMap = this.GetPipeIDMap(testPipeIDs, pipeIDs);
							// With the custom scale off, scores come from the linear formula; with
							// it on, they come from the velocity lookup table.
							if (!(bool)enableCustomScale.GetValue(this.MainScoreID))
							{
								this.ComputeVelocityCapacityPipeScores(weight, output, testPipeIDs, targetVelocity, maximumValue, maximumPipeValue);
							}
							else
							{
								this.ComputeScaledVelocityCapacityScore(weight, output, testPipeIDs, targetVelocity, maximumValue, maximumPipeValue, pipeIDMap);
							}
						}
					}
					else
					{
						ISupportElementField enableCustomScale = (ISupportElementField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.MainScore_UseCustomCapacityGradientScale.ToString(), "MainScore");
						using (HmIDCollection testPipeIDs = this.GetPipeIDs(scenarioID, 0, false, Double.NaN))
						{
							IDictionary<int, bool> pipeIDMap = this.GetPipeIDMap(testPipeIDs,pipeIDs);
							// Same choice for gradient mode, driven by its own custom gradient
							// scale flag.
							if (!(bool)enableCustomScale.GetValue(this.MainScoreID))
							{
								this.ComputeGradientCapacityPipeScores(weight, output, testPipeIDs, maximumValue, maximumPipeValue);
							}
							else
							{
								this.ComputeScaledGradientCapacityScore(weight, output, testPipeIDs, maximumValue, maximumPipeValue, pipeIDMap);
							}
						}
					}
				}
				finally
				{
					// Runs even if scoring throws: the result connection for the scenario is
					// closed and both ID collections are disposed.
					epaNetEngine.ResultDataConnection.Close(scenarioID);
					DisposeLibrary.SafeDispose<HmIDCollection>(ref failedFireFlowNodeIDs);
					DisposeLibrary.SafeDispose<HmIDCollection>(ref pipeIDs);
				}
			}
		}

		/// <summary>
		/// Three checks run in order, and only the first problem found is reported. isValidating
		/// decides whether that problem is added to UserNotifications or thrown as
		/// EngineFatalErrorException. Returns true only when no problem was found.
		/// </summary>
		protected override Boolean ValidateScenario(Int32 scenarioID, bool isValidating)
		{
			#region Validate input
			IUserNotification scenarioValidationNotification = null;
			ISupportElementType mainScoreSupportElementType = this.DomainDataSet.DomainDataSetType().SupportElementType(SupportElementType.MainScore.ToString());
			// A scenario ID of 0 means no scenario was selected for this aspect.
			if (scenarioID == 0)
			{
				scenarioValidationNotification = new CalculationUserNotification(
					mainScoreSupportElementType.Id,
					NotificationLevel.Fatal,
					MainScoreValidationkeys.AspectScenarioNotSelected.ToString(),
					"MainScoreValidation",
					this.MainScoreID);
			}
			else if (scenarioID > 0 && !this.DomainDataSet.Exists(scenarioID))
			{
				scenarioValidationNotification = new CalculationUserNotification(
					mainScoreSupportElementType.Id,
					NotificationLevel.Fatal,
					MainScoreValidationkeys.AspectScenarioDoesNotExist.ToString(),
					"MainScoreValidation",
					this.MainScoreID);
			}
			#endregion
			// Check that the scenario is using Fire Flow engine
			if (scenarioValidationNotification == null)
			{
				// Reached only when the earlier checks passed. The scenario's EPANET calculation
				// options are looked up to read their calculation type.
				IScenario scenario = (IScenario)this.DomainDataSet.ScenarioManager.Element(scenarioID);
				int optionsID = scenario.CalculationOptionsID(NumericalEngineEnum.EpaNetEngine.ToString());
				ICalculationOptionsManager fireFlowCalculationOptionsManager = this.DomainDataSet.ScenarioManager.CalculationOptionsManager(NumericalEngineEnum.EpaNetEngine.ToString());
				ISupportElementField fireFlowCalculationTypeField = fireFlowCalculationOptionsManager.CalculationOptionsField(
					EpaNetEngine_OptionsField.CalculationType.ToString());
				// Any calculation type other than SingleRun is fatal for this engine.
				if (((EpaNetEngine_CalculationTypeEnum)fireFlowCalculationTypeField.GetValue(optionsID)) != EpaNetEngine_CalculationTypeEnum.SingleRun)
				{
					scenarioValidationNotification = new CalculationUserNotification(
						mainScoreSupportElementType.Id,
						NotificationLevel.Fatal,
						MainScoreValidationkeys.Capacity_ScenarioNotFireFlow.ToString(),
						"MainScoreValidation",
						this.MainScoreID);
				}
			}
			if (isValidating && scenarioValidationNotification != null)
			{
				this.UserNotifications.Add(scenarioValidationNotification);
			}
			if (scenarioValidationNotification != null && !isValidating)
			{
				throw new EngineFatalErrorException(new IUserNotification[] { scenarioValidationNotification });
			}

			return scenarioValidationNotification == null;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Runs the EPANET engine on just this scenario, with progress events routed through the
		/// handlers on ActiveNumericalEngine. EngineFatalErrorException is turned into a false
		/// return; any other exception propagates after the finally blocks have run.
		/// </summary>
		private Boolean ComputeFireFlow(Int32 scenarioID, String scenarioLabel)
		{
			ProgressIndicator.AddTask(TextManager.Current["FireFlowEngine_Computing", scenarioLabel]);
			ProgressIndicator.IncrementTask();

			try
			{
				INumericalEngine numericalEngine = this.DomainDataSet.NumericalEngine(Enum.GetName(typeof(NumericalEngineEnum), NumericalEngineEnum.EpaNetEngine));
				// ActiveNumericalEngine is shared with the event handlers; it is set before they
				// are subscribed and cleared to null once the run is over.
				ActiveNumericalEngine = numericalEngine;
				ModelingElementCollection scenarios = new ModelingElementCollection();
				// Run takes a collection, so the single scenario is wrapped in one.
				scenarios.Add(this.DomainDataSet.ScenarioManager.Element(scenarioID));

				bool computationCompleted = false;

				try
				{
					((IWaterNumericalEngine)ActiveNumericalEngine).EngineLoadFinished += new EventHandler(this.ActiveNumericalEngine_EngineLoadFinished);

					ActiveNumericalEngine.CalculationStepProgress += new CalculationStepProgressEventHandler(this.ActiveNumericalEngine_CalculationStepProgress);
					numericalEngine.Run(scenarios);
					computationCompleted = true;
				}

				catch (EngineFatalErrorException)
				{
					computationCompleted = false;
				}

				finally
				{
					((IWaterNumericalEngine)ActiveNumericalEngine).EngineLoadFinished -= new EventHandler(this.ActiveNumericalEngine_EngineLoadFinished);
					ActiveNumericalEngine.CalculationStepProgress -= new CalculationStepProgressEventHandler(this.ActiveNumericalEngine_CalculationStepProgress);
					// The result connection is closed after every run, whether it succeeded or
					// failed, so that later reads open it afresh.
					numericalEngine.ResultDataConnection.Close(scenarioID);
					ActiveNumericalEngine = null;
				}

				return computationCompleted;
			}

			finally
			{
				ProgressIndicator.EndTask();
			}
		}

		/// <summary>
		/// For each failed fire flow node, sets ActiveFireFlowID so that GetValues returns that
		/// node's run. It then raises each pipe's entry in maximumPipeValue and the overall
		/// maximum. Example: pipe 7 reads 1.2 at node A and 2.5 at node B, so its entry ends at
		/// 2.5; if no other pipe exceeds it, the method returns 2.5.
		/// </summary>
		private Double ProcessFireFlowResults(
			Int32 scenarioID,
			HmIDCollection failedFireFlowNodeIDs,
			HmIDCollection pipeIDs,
			INumericalEngine epaNetEngine,
			IResultTimeVariantField resultField,
			Double maximumValue,
			IDictionary<int, double> maximumPipeValue)
		{
			ProgressIndicator.IncrementTask();
			// One progress step per fire flow node; with no failed nodes the loop is skipped and
			// the caller's starting maximum is returned unchanged.
			ProgressIndicator.BeginTask(failedFireFlowNodeIDs.Count);

			// For each failed fire flow node...
			for (int failedFireFlowNodeIndex = 0; failedFireFlowNodeIndex < failedFireFlowNodeIDs.Count; failedFireFlowNodeIndex++)
			{
				// Set active fire flow to read in proper results
				((WaterResultDataConnection)epaNetEngine.ResultDataConnection).ActiveFireFlowID = failedFireFlowNodeIDs[failedFireFlowNodeIndex];
				// Read in the desired results for all pipes
				IHmIDToDoubleDictionary results = (IHmIDToDoubleDictionary)resultField.GetValues(pipeIDs);
				// Examine the pipes in use
				for (int pipeNumber = 0; pipeNumber < pipeIDs.Count; pipeNumber++)
				{
					// NaN marks a pipe absent from this run's results, so it is left untouched.
					Double currentValue = Double.NaN;
					// Pipe belongs to results
					if (results.Contains(pipeIDs[pipeNumber]))
					{
						currentValue = results[pipeIDs[pipeNumber]];
						// No current entry exists for this pipe
						if (!maximumPipeValue.ContainsKey(pipeIDs[pipeNumber]))
						{
							// The entry is created with 0 before the NaN check. A pipe whose value
							// is present but NaN still gets an entry of 0, so it later scores 0
							// instead of NaN. Starting at 0 also means negative values never lower
							// an entry below 0.
							maximumPipeValue.Add(pipeIDs[pipeNumber], 0);
						}
					}
					if (!Double.IsNaN(currentValue))
					{
						// Find greatest velocity at this pipe
						Double currentGreatestValue = maximumPipeValue[pipeIDs[pipeNumber]];
						maximumPipeValue[pipeIDs[pipeNumber]] = Math.Max(currentGreatestValue, currentValue);
						// Find greatest velocity of all pipes
						maximumValue = Math.Max(maximumValue, currentValue);
					}
					// An abort breaks the pipe loop first; the outer loop then records the step,
					// resets the fire flow ID and breaks too.
					if (ProgressIndicator.IsAborted) break;
				}
				ProgressIndicator.IncrementStep();
				// Reset active fire flow. Make sure you close the results data connection for the next scenario to work properly.
				((WaterResultDataConnection)epaNetEngine.ResultDataConnection).ActiveFireFlowID = 0;
				if (ProgressIndicator.IsAborted) break;
			}
			ProgressIndicator.EndTask();
			return maximumValue;
		}

		/// <summary>
		/// Linear velocity scoring writes three rows per pipe: RawScore, Weight and Score. RawScore
		/// is the excess of the pipe's maximum velocity over the target, floored at 0. Score scales
		/// that excess against the largest excess of any pipe, to 0–100. Pipes with no recorded
		/// maximum get NaN in all three rows, weight included.
		/// </summary>
		private void ComputeVelocityCapacityPipeScores(
			Double weight,
			IMainScoreResultsStorageElement output,
			HmIDCollection pipeIDs,
			Double targetVelocity,
			Double maximumVelocity,
			IDictionary<int, double> maximumPipeVelocity)
		{
			ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_ComputeCapacityScore"]);
			ProgressIndicator.IncrementTask();
			ProgressIndicator.BeginTask(pipeIDs.Count);

			try
			{
				for (int pipeIndex = 0; pipeIndex < pipeIDs.Count; pipeIndex++)
				{
					// A valid output key exists
					if (maximumPipeVelocity.ContainsKey(pipeIDs[pipeIndex]))
					{
						// An output exists
						double velocity = maximumPipeVelocity[pipeIDs[pipeIndex]];
						double rawScore = velocity - targetVelocity;
						// Pipes at or below the target velocity get a raw score of 0 and a score
						// of 0.
						if (rawScore < 0)
						{
							rawScore = 0;
						}
						double score = 0;
						if (rawScore > 0)
						{
							// Example: target 1.5, overall maximum 3.5, pipe maximum 2.5 gives raw
							// score 1.0 and score 1.0 / 2.0 * 100 = 50. The denominator is
							// positive here: the raw score is above 0 only when velocity is above
							// the target, and the overall maximum is at least the pipe's maximum.
							score = (rawScore / (maximumVelocity - targetVelocity) * 100);
						}
						// Add the score to the list.
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.RawScore,
								rawScore));
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.Weight,
								weight));
						output.AddScore(
						   CapacityScoreID,
						   pipeIDs[pipeIndex],
						   new PipeAssetPlannerResults(
							   FieldType.Score,
							   score));
					}
					else
					{
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.RawScore,
							   Double.NaN));
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.Weight,
								Double.NaN));
						output.AddScore(
						   CapacityScoreID,
						   pipeIDs[pipeIndex],
						   new PipeAssetPlannerResults(
							   FieldType.Score,
							   Double.NaN));
					}

					ProgressIndicator.IncrementStep();
					if (ProgressIndicator.IsAborted)
					{
						// On abort, scoring stops at once, leaving later pipes with no rows; the
						// finally block still ends the task.
						return;
					}
				}
			}

			finally
			{
				ProgressIndicator.EndTask();
			}
		}

		/// <summary>
		/// Linear gradient scoring writes the same three rows per pipe. RawScore is the pipe's
		/// maximum head loss gradient, floored at 0. Score is that value as a percentage of the
		/// overall maximum gradient. Pipes with no recorded maximum get NaN in every row.
		/// </summary>
		private void ComputeGradientCapacityPipeScores(
			Double weight,
			IMainScoreResultsStorageElement output,
			HmIDCollection pipeIDs,
			Double maximumHeadlossGradient,
			IDictionary<int, double> maximumPipeHeadLossGradient)
		{
			ProgressIndicator.AddTask(TextManager.Current["CapacityScoreEngine_ComputeCapacityScore"]);
			ProgressIndicator.IncrementTask();
			ProgressIndicator.BeginTask(pipeIDs.Count);

			try
			{
				for (int pipeIndex = 0; pipeIndex < pipeIDs.Count; pipeIndex++)
				{
					// A valid output key exists
					if (maximumPipeHeadLossGradient.ContainsKey(pipeIDs[pipeIndex]))
					{
						// An output exists
						double velocity = (double)maximumPipeHeadLossGradient[pipeIDs[pipeIndex]];
						double rawScore = velocity;
						if (rawScore < 0)
						{
							rawScore = 0;
						}
						double score = 0;
						if (rawScore > 0)
						{
							// Example: overall maximum 20 and pipe maximum 5 give score 5 / 20 *
							// 100 = 25. This division only happens when the raw score is above 0,
							// so the overall maximum, being at least as large, is never 0 here.
							score = (rawScore / maximumHeadlossGradient * 100);
						}
						// Add the score to the list.
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.RawScore,
								rawScore));
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.Weight,
								weight));
						output.AddScore(
						   CapacityScoreID,
						   pipeIDs[pipeIndex],
						   new PipeAssetPlannerResults(
							   FieldType.Score,
							   score));
					}
					else
					{
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.RawScore,
							   Double.NaN));
						output.AddScore(
							CapacityScoreID,
							pipeIDs[pipeIndex],
							new PipeAssetPlannerResults(
								FieldType.Weight,
								Double.NaN));
						output.AddScore(
						   CapacityScoreID,
						   pipeIDs[pipeIndex],
						   new PipeAssetPlannerResults(
							   FieldType.Score,
							   Double.NaN));
					}

					ProgressIndicator.IncrementStep();
					if (ProgressIndicator.IsAborted)
					{
						return;
					}
				}
			}

			finally
			{
				ProgressIndicator.EndTask();
			}
		}

		/// <summary>
		/// Table-based velocity scoring. The per-pipe maxima are handed to ComputeScaledScore
		/// together with the velocity-to-score lookup table and its column keys, the
		/// metres-per-second unit index, the above-range score field and pipeIDMap. targetVelocity
		/// and maximumVelocity are not used on this path.
		/// </summary>
		private void ComputeScaledVelocityCapacityScore(
			Double weight,
			IMainScoreResultsStorageElement output,
			HmIDCollection pipeIDs,
			Double targetVelocity,
			Double maximumVelocity,
			IDictionary<int, double> maximumPipeVelocity,
			IDictionary<int, bool> pipeIDMap)
		{
			IUnitizedField maxElementField = (IUnitizedField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.MainScore_CapacityAboveRangeScore.ToString(), "MainScore");
			// The above-range score is read with no unit conversion.
			maxElementField.WorkingUnitIndex = UnitConversionManager.UnitIndex.None;
			ISupportElementField velocityScoreLookupTableField = (ISupportElementField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.CapacityScoreCollection.ToString(), "MainScore");
			ICollectionFieldListManager velocityScoreLookupTable = (ICollectionFieldListManager)velocityScoreLookupTableField.GetValue(this.MainScoreID);
			// The maxima are copied into a non-generic Hashtable because ComputeScaledScore takes
			// a plain IDictionary.
			IDictionary scoreValues = new Hashtable(maximumPipeVelocity.Count);
			foreach (KeyValuePair<int, double> kvp in maximumPipeVelocity)
			{
				scoreValues.Add(kvp.Key, kvp.Value);
			}

			ComputeScaledScore(
				CapacityScoreID, 
				weight,
				pipeIDs, 
				scoreValues,
				output,
				FieldDataType.Double,
				maxElementField,
				velocityScoreLookupTable,
				CapacityScoreCollectionTableInfo.CompareTableFieldKeys.CapacityScoreCollection_Velocity.ToString(),
				CapacityScoreCollectionTableInfo.CompareTableFieldKeys.CapacityScoreCollection_Score.ToString(),
				UnitConversionManager.UnitIndex.MeterPerSecond_mps, 
				pipeIDMap);
		}

		/// <summary>
		/// Table-based gradient scoring, the same as the velocity form but with the head loss
		/// gradient table, its column keys and the metres-per-kilometre unit index.
		/// </summary>
		private void ComputeScaledGradientCapacityScore(
			Double weight,
			IMainScoreResultsStorageElement output,
			HmIDCollection pipeIDs,
			Double maximumHeadLossGradient,
			IDictionary<int, double> maximumPipeHeadLossGradient,
			IDictionary<int, bool> pipeIDMap)
		{
			IUnitizedField maxElementField = (IUnitizedField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.MainScore_CapacityGradientAboveRangeScore.ToString(), "MainScore");
			maxElementField.WorkingUnitIndex = UnitConversionManager.UnitIndex.None;
			ISupportElementField capacityScoreField = (ISupportElementField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.CapacityScoreType.ToString(), "MainScore");
			ISupportElementField gradientScoreLookupTableField = (ISupportElementField)this.DomainDataSet.FieldManager.SupportElementField(MainScoreFieldName.CapacityGradientCollection.ToString(), "MainScore");
			ICollectionFieldListManager gradientScoreLookupTable = (ICollectionFieldListManager)gradientScoreLookupTableField.GetValue(this.MainScoreID);
			IDictionary scoreValues = new Hashtable(maximumPipeHeadLossGradient.Count);
			foreach (KeyValuePair<int, double> kvp in maximumPipeHeadLossGradient)
			{
				scoreValues.Add(kvp.Key, kvp.Value);
			}

			ComputeScaledScore(
				CapacityScoreID,
				weight,
				pipeIDs,
				scoreValues,
				output,
				FieldDataType.Double,
				maxElementField,
				gradientScoreLookupTable,
				CapacityGradientCollectionTableInfo.CompareTableFieldKeys.CapacityGradientCollection_HeadLossGradient.ToString(),
				CapacityGradientCollectionTableInfo.CompareTableFieldKeys.CapacityGradientCollection_Score.ToString(),
				UnitConversionManager.UnitIndex.MeterPerKilometer_mkm,
				pipeIDMap);
		}

		/// <summary>
		/// Returns the extended auxiliary output velocity threshold from the scenario's fire flow
		/// alternative, in m/s, when that option is enabled, and 0 otherwise. With 0, linear
		/// scoring uses the full velocity: pipe 2 m/s against an overall maximum of 4 m/s scores
		/// 50.
		/// </summary>
		private Double GetTargetVelocity(Int32 scenarioID)
		{
			IAlternativeManager alternativeManager = this.DomainDataSet.AlternativeManager("FireFlow");
			IScenario scenario = (IScenario)this.DomainDataSet.ScenarioManager.Element(scenarioID);
			int alternativeID = scenario.AlternativeID("FireFlow");
            ISupportElementField useExtendedAuxiliaryOutput =
                (ISupportElementField)alternativeManager.SystemRecordField(FireFlowFieldName.SystemFlowUseExtendedAuxiliaryOutputByPipeVelocityGreaterThan.ToString());
            if ((bool)useExtendedAuxiliaryOutput.GetValue(alternativeID))
            {
                ISupportElementField extendAuxiliaryOutput =
                    (ISupportElementField)alternativeManager.SystemRecordField(
                        FireFlowFieldName.SystemExtendedAuxiliaryOutputByPipeVelocityGreaterThan.ToString());
	            IUnitizedField uField = (IUnitizedField)extendAuxiliaryOutput;
				// The working unit is set before the read so the threshold matches the velocity
				// results, which are compared against it in m/s.
				uField.WorkingUnitIndex = UnitConversionManager.UnitIndex.MeterPerSecond_mps;
	            double value = uField.GetDoubleValue(alternativeID);
                return value;
            }
			return 0.0;
		}

		/// <summary>
		/// Returns the fire flow node IDs to examine; both callers own the returned collection and
		/// dispose it. When validating, an AllFireFlowNodes auxiliary results type only adds a
		/// notification and the selection still runs. Otherwise it throws.
		/// </summary>
		private HmIDCollection GetFireFlowNodesToExamine(Int32 scenarioID, bool isValidating)
		{
			//Structure to return
			HmIDCollection fireFlowNodeIDs;

			ISupportElementType mainScoreSupportElementType = this.DomainDataSet.DomainDataSetType().SupportElementType(SupportElementType.MainScore.ToString());
			IAlternativeManager fireFlowAlternativeManager = this.DomainDataSet.AlternativeManager(AlternativeType.FireFlow.ToString());
			IScenario scenario = (IScenario)this.DomainDataSet.ScenarioManager.Element(scenarioID);
			int alternativeID = scenario.AlternativeID(AlternativeType.FireFlow.ToString());
            ISupportElementField fireFlowAuxiliaryResultsType =
                (ISupportElementField)fireFlowAlternativeManager.SystemRecordField(FireFlowFieldName.FireFlowAuxiliaryResultsType.ToString());
			if ((int)fireFlowAuxiliaryResultsType.GetValue(alternativeID) == (int)FireFlow_FireFlowAuxiliaryResultsType.AllFireFlowNodes)
			{
				IUserNotification invalidDataModelNotification = new CalculationUserNotification(
					mainScoreSupportElementType.Id,
					 NotificationLevel.Fatal,
					 MainScoreValidationkeys.Capacity_InvalidFireFlowAuxResultsType.ToString(),
					 "MainScoreValidation",
					 this.MainScoreID);
				if (isValidating)
				{
					this.UserNotifications.Add(invalidDataModelNotification);
				}
				else
				{
					throw new EngineFatalErrorException(new IUserNotification[] { invalidDataModelNotification });
				}
			}

			#region Select Fire Flow elements to examine
            IDomainElementManager epanetFireFlowNodeManager =
                this.DomainDataSet.DomainElementManager((int)EpaNetElementType.FireFlow);
			FilterContextCollection fireFlowNodeFilterContextCollection = new FilterContextCollection();

			#region Pre filter to selected locations
			// Apply selection set to nodes
			Object tempFireFlowNodesSelectionSet = this.GetSystemRecordValue(scenario, AlternativeType.FireFlow.ToString(),FireFlowFieldName.SystemFireFlowNodesSelectionSet.ToString());
			// A missing selection set value is treated as 0, which skips the pre-filter.
			int selectionSetID = tempFireFlowNodesSelectionSet == null ? 0 : (Int32)tempFireFlowNodesSelectionSet;
			// Pre filter locations to examine
			if (selectionSetID != 0
				&& selectionSetID > 0
				&& this.DomainDataSet.SelectionSetManager.Exists(selectionSetID))
			{
				ISupportElementField selectionSetElementIds = (ISupportElementField)this.DomainDataSet.SelectionSetManager.SelectionSetField(SelectionSetFieldKeys.SelectionSetElementIDs.ToString());
				HmIDCollection selectedElementIds = (HmIDCollection)selectionSetElementIds.GetValue(selectionSetID);
				HmIDCollection filteredNodeIds = new HmIDCollection(selectedElementIds.Count);
				for (int baseNodeIndex = 0; baseNodeIndex < selectedElementIds.Count; baseNodeIndex++)
				{
					int elementTypeID = this.DomainDataSet.DomainElementTypeID(selectedElementIds[baseNodeIndex]);
					if (elementTypeID == (Int32)ElementType.Junction            // ElementType.Junction = modeling junction
						|| elementTypeID == (Int32)ElementType.EpanetFireFlowNode) // ElementType.EpanetFireFlowNode = EPANet junction
					{
						filteredNodeIds.Add(selectedElementIds[baseNodeIndex]);
					}
				}
				// Filter with remaining ids
				fireFlowNodeFilterContextCollection.IdsToFilter = filteredNodeIds;
			}
			#endregion

            // Pre filter fire flow elements that do not comply with given restriction
            if ((int)fireFlowAuxiliaryResultsType.GetValue(alternativeID) == (int)FireFlow_FireFlowAuxiliaryResultsType.FailingFireFlowNodes)
			{
                IResultField satisfiesConstraintField =
                    (IResultField)epanetFireFlowNodeManager
                    .ResultField("IdahoFireFlowResults_SatisfiesFireFlowConstraints", "EpaNetEngine", "IdahoFireFlowResults");

				fireFlowNodeFilterContextCollection.Add(
					satisfiesConstraintField,
					ComparisonOperator.Equal,
					false);
            }
			// The empty sort context requests no ordering; the result combines whichever filters
			// were added above.
			fireFlowNodeIDs = (HmIDCollection)epanetFireFlowNodeManager.SelectElementIDs(new SortContextCollection(), fireFlowNodeFilterContextCollection);
			#endregion
			return fireFlowNodeIDs;
		}
		#endregion
	}
}
