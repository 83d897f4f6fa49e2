/*
 * Computes a per-pipe criticality score for one scenario from the segmentation and criticality
 * numerical-engine results of the criticality study tied to that scenario. ComputeCriticality runs
 * the segmentation engine only when it has no stored results, then reruns the criticality engine,
 * switching the active scenario for each run and restoring it afterwards. ComputeImpl reads the
 * segment-to-pipe rows of the segmentation results and adds up segment lengths per selection-set
 * pipe. It looks up each segment's system shortfall and writes raw score, weight and score either
 * as a ratio to the scenario's largest shortfall or through a user-defined scale. Every stage is
 * keyed by the study ID that GetCriticalityStudyId resolves from the scenario, and the progress
 * indicator is driven one task at a time.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Data;

using Syrofen.Calculations.Support;
using Syrofen.Calculations.Ams.Domain;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.User;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Calculations.Segmentation.Domain;
#endregion

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Score engine for the criticality aspect; it keeps no data of its own between calls besides
    /// the progress flag, reading everything from the domain data set each time.
    /// </summary>
    public class CriticalityScoreEngine : ScoreEngineBase
    {
        #region Private Variables and Tasks

        /// <summary>
        /// Element type whose support element manager HasResults inspects; results are only looked
        /// up when at least one element of this type exists.
        /// </summary>
        private const int SegmentationScenarioElementType = 64;

        /// <summary>
        /// Set by the step-started handler once it has begun the criticality progress task, so the
        /// task is begun only once per run; ComputeCriticality resets it after every criticality
        /// run.
        /// </summary>
        private bool m_boolTaskStarted = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Passes everything to the base class; this class adds no construction logic.
        /// </summary>
        public CriticalityScoreEngine(int mainScoreID, IDomainDataSet domainDataSet, IProgressIndicator progressIndicator)
            : base(mainScoreID, domainDataSet, progressIndicator)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// True only when a study for the scenario exists and both the segmentation and the
        /// criticality engines report stored results for it.
        /// </summary>
        public override bool HasResults(int scenarioID)
        {
            ISupportElementManager criticalityStudyElementManager = DomainDataSet.SupportElementManager(SegmentationScenarioElementType);
            bool hasResults = false;

            // Results are checked only when an element of this type exists. Otherwise the method
            // reports no results.
            if (criticalityStudyElementManager.Count > 0)
            {
                int criticalityStudyID = criticalityStudyElementManager.ElementIDs()[0];
                // Resolves to 0 when no study, or more than one, matches the scenario, which makes
                // the check below fail.
                int criticalityStudyIDForScenario = GetCriticalityStudyId(scenarioID);

                if (criticalityStudyIDForScenario > 0)
                {
                    // Both engines must point at the study before their result connections are
                    // queried, because results are keyed by study ID.
                    INumericalEngine segmentationEngine = DomainDataSet.NumericalEngine("SegmentationEngine");
                    INumericalEngine criticalityEngine = DomainDataSet.NumericalEngine("CriticalityNumericalEngine");

                    ((SegmentationNumericalEngineBase)segmentationEngine).CriticalityStudyId = criticalityStudyIDForScenario;
                    ((CriticalityNumericalEngine)criticalityEngine).CriticalityStudyId = criticalityStudyIDForScenario;

                    // Both result sets are required; segmentation results alone are not enough to
                    // score pipes.
                    hasResults = segmentationEngine.ResultDataConnection.HasResults(criticalityStudyIDForScenario) && criticalityEngine.ResultDataConnection.HasResults(criticalityStudyIDForScenario);
                }
            }

            return hasResults;
        }

        /// <summary>
        /// Holds no resources of its own, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Validation only checks that the scenario has exactly one criticality study; the other
        /// parameters are not used here.
        /// </summary>
        public override IList<IUserNotification> Validate(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID)
        {
            // Passing true makes ValidateScenario record a notification rather than throw, so all
            // problems reach the caller.
            ValidateScenario(scenarioID, true);

            return UserNotifications;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Produces the engine results for the scenario; the aspect ID is not needed for this.
        /// </summary>
        protected override bool ComputeAspectScenarioImpl(int aspectID, int scenarioID, string scenarioLabel)
        {
            return ComputeCriticality(scenarioID, scenarioLabel);
        } 

        /// <summary>
        /// Builds per-pipe criticality scores from stored engine results and writes raw score,
        /// weight and score for every pipe to the output.
        /// </summary>
        protected override void ComputeImpl(int aspectID, 
                                            int representativeScenarioID, 
                                            int selectionSetID, 
                                            double weight, 
                                            bool computeScenario, 
                                            int scenarioID,
                                            IMainScoreResultsStorageElement output)
        {
            #region Setup

            // Returns 0 if the scenario does not map to exactly one study; the result reads below
            // are keyed by this ID.
            int criticalityStudyID = GetCriticalityStudyId(scenarioID);

            IResultNonTimeVariantField scenarioLevelNumberOfSegmentsField = DomainDataSet.ScenarioManager.ResultField("HmiScenarioResultRecord_CritNumberOfSegments", "CriticalityNumericalEngine") as IResultNonTimeVariantField;
            // The scenario-level segment count is read for this scenario within the study.
            object value = scenarioLevelNumberOfSegmentsField.GetValue(scenarioID, criticalityStudyID);

            // A non-integer value, such as a missing result, means no segmentation is available
            // and leads to the fatal error at the end of the method.
            if (value is int)
            {
                int numberOfSegments = (int)value;
                // Segment IDs are taken as the dense range 0 to count-1; for 3 segments the IDs
                // are 0, 1, 2.
                HmIDCollection segmentIDs = new HmIDCollection(numberOfSegments);
                for (int i = 0; i < numberOfSegments; ++i)
                {
                    segmentIDs.Add(i);
                }

                IResultField segmentationResultField = DomainDataSet.FieldManager.ResultField("PipesCollection", "SegmentationEngine", "SegmentationResults") as IResultField;
                // Fetches the segmentation pipe collection for those IDs; only entry 0 is used, as
                // it carries the full list of segment-to-pipe rows.
                System.Collections.IDictionary segmentationDictionary = segmentationResultField.GetValuesForElementIDs(segmentIDs, criticalityStudyID);

                // If entry 0 is absent the method returns without writing any scores and without
                // an error.
                if (segmentationDictionary.Contains((int)0))
                {
                    ICollectionFieldListManager inputData = (ICollectionFieldListManager)segmentationDictionary[(int)0];

                    IDomainElementManager pipeLengthResultManager = DomainDataSet.DomainElementManager(ElementTypes.IdahoPipeLengthResults);
                    IResultField pipeLengthField = pipeLengthResultManager.ResultField("IdahoPipeLengthResults_PipeUnifiedLength", "IdahoPipeLengthResults") as IResultField;

                    // All pipes with a length result, used so that pipes outside the selection set
                    // still get output rows.
                    HmIDCollection allPipeIDs = FilterPipeIDs(pipeLengthResultManager.ElementIDs(), Double.NaN);
                    // Only pipes in the selection set are scored; others receive NaN values.
                    HmIDCollection selectionSetPipeIDs = GetPipeIDs(scenarioID, selectionSetID, false, Double.NaN);
                    // Lengths are requested for the selection-set pipes only, and read against the
                    // scenario ID rather than the study ID.
                    IHmIDToDoubleDictionary pipeLengths = (IHmIDToDoubleDictionary)pipeLengthField.GetValuesForElementIDs(selectionSetPipeIDs, scenarioID);

                    // The finally block disposes both pipe ID collections even if scoring throws.
                    try
                    {
                        // create dictionary and add critical score results
                        IDictionary<int, ICriticalityScoreResults> resultsDictionary = DictionaryLibrary.NewDictionary<int, ICriticalityScoreResults>(selectionSetPipeIDs.Count);

                        ProgressIndicator.AddTask(TextManager.Current["CriticalityScoreEngine_ProcessingIncludedPipes"]);
                        ProgressIndicator.IncrementTask();
                        ProgressIndicator.BeginTask(selectionSetPipeIDs.Count);

                        // Maps each known pipe to whether it belongs to the selection set; this
                        // flag drives every later branch.
                        IDictionary<int, bool> pipeIDMap = DictionaryLibrary.NewDictionary<int, bool>(selectionSetPipeIDs.Count);
                        try
                        {
                            for (int i = 0; i < selectionSetPipeIDs.Count; ++i)
                            {
                                // Add throws on a duplicate key, so the selection set is expected
                                // to hold each pipe once.
                                pipeIDMap.Add(selectionSetPipeIDs[i], true);
                                ProgressIndicator.IncrementStep();
                                if (ProgressIndicator.IsAborted)
                                {
                                    // An abort only ends this loop; the stages that follow still
                                    // run over what was gathered.
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            ProgressIndicator.EndTask();
                        }


                        ProgressIndicator.AddTask(TextManager.Current["CriticalityScoreEngine_ProcessingAllPipes"]);
                        ProgressIndicator.IncrementTask();
                        ProgressIndicator.BeginTask(allPipeIDs.Count);
                        try
                        {
                            for (int i = 0; i < allPipeIDs.Count; ++i)
                            {
                                // Selection-set pipes keep their true flag; any other pipe is
                                // added as false.
                                if (!pipeIDMap.ContainsKey(allPipeIDs[i]))
                                {
                                    pipeIDMap.Add(allPipeIDs[i], false);
                                }

                                // Each pipe gets a result holder seeded with its length, or NaN
                                // when no length was read for it, which is the case for pipes
                                // outside the selection set.
                                if (pipeLengths.Contains(allPipeIDs[i]))
                                {
                                    resultsDictionary.Add(allPipeIDs[i], new CriticalityScoreResults(pipeLengths[allPipeIDs[i]]));
                                }
                                else
                                {
                                    resultsDictionary.Add(allPipeIDs[i], new CriticalityScoreResults(Double.NaN));
                                }
                                ProgressIndicator.IncrementStep();
                                if (ProgressIndicator.IsAborted)
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            ProgressIndicator.EndTask();
                        }

                        // get fields needed
                        IField inputSegmentIDField = inputData.Field("PipesCollection_SegID");
                        IField inputSegmentPipeIDField = inputData.Field("PipesCollection_SegPipeID");
                        IUnitizedField inputSegmentLengthField = inputData.Field("PipesCollection_SegPipeLength") as IUnitizedField;
                        // Segment lengths are read in feet so they compare directly with the stub
                        // length, which is also set to feet.
                        inputSegmentLengthField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Feet;

                        IField ignoreShortStubsTypeField = DomainDataSet.FieldManager.SupportElementField("CriticalitySegmentType", "MainScore");
                        IUnitizedField stubLengthField = DomainDataSet.FieldManager.SupportElementField("IgnoreShortStubsType_StubLength", "MainScore") as IUnitizedField;
                        stubLengthField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Feet;

                        // The shortfall is read as a unitless percent, which matches the source
                        // unit used when scores are converted later.
                        IResultNonTimeVariantField systemShortfallResultField = DomainDataSet.ScenarioManager.ResultField("HmiScenarioResultRecord_CritSysShortfallPercent", "CriticalityNumericalEngine") as IResultNonTimeVariantField;
                        ((IUnitizedField)systemShortfallResultField).WorkingUnitIndex = UnitConversionManager.UnitIndex.UnitlessPercent;

#endregion

                        // Type code from the main score; 0 turns on short-stub handling, and the
                        // same code is passed to ComputeRawScore.
                        int segmentType = (int)ignoreShortStubsTypeField.GetValue(MainScoreID);
                        bool ignoreShortStubs = (segmentType == 0);
                        double stubLength = stubLengthField.GetDoubleValue(MainScoreID);
                        // Collects one shortfall value per segment that touches a selection-set
                        // pipe.
                        IDictionary<int, double> segmentConsequenceDictionary = DictionaryLibrary.NewDictionary<int, double>(numberOfSegments);

                        ProgressIndicator.AddTask(TextManager.Current["CriticalityScoreEngine_ProcessCriticalityResults"]);
                        ProgressIndicator.IncrementTask();
                        ProgressIndicator.BeginTask(inputData.Count);
                        try
                        {
                            // Each row of the segmentation collection links one segment to one
                            // pipe with the length of that pipe inside the segment.
                            for (int i = 0; i < inputData.Count; ++i)
                            {
                                int segID = (int)inputSegmentIDField.GetValue(i);
                                int pipeID = (int)inputSegmentPipeIDField.GetValue(i);

                                // Rows for pipes outside the selection set are skipped, so their
                                // segments add no length or consequence.
                                if (pipeIDMap.ContainsKey(pipeID) && pipeIDMap[pipeID])
                                {
                                    double segLength = inputSegmentLengthField.GetDoubleValue(i);
                                    // With stub handling on and a stub length of 10 ft, a 25 ft
                                    // piece is added as a segment, while a 6 ft piece only adjusts
                                    // the pipe's total length; with handling off every piece is
                                    // added.
                                    if (!ignoreShortStubs || segLength > stubLength)
                                    {
                                        resultsDictionary[pipeID].AddSegment(segID, segLength);
                                    }
                                    else if (segLength <= stubLength)
                                    {
                                        // A NaN length with stub handling on fails both
                                        // comparisons, so neither call is made for that row.
                                        resultsDictionary[pipeID].AdjustTotalLength(segLength);
                                    }

                                    // A segment spanning several pipes appears in several rows;
                                    // its shortfall is read only on the first one.
                                    if (!segmentConsequenceDictionary.ContainsKey(segID))
                                    {
                                        // The segment ID serves as the element ID for the
                                        // per-segment shortfall result within the study.
                                        segmentConsequenceDictionary.Add(segID, (double)systemShortfallResultField.GetValue(segID, criticalityStudyID));
                                    }
                                }

                                ProgressIndicator.IncrementStep();
                                if (ProgressIndicator.IsAborted)
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            ProgressIndicator.EndTask();
                        }

                        IUnitizedField criticalityEngineMainScenarioResultField = DomainDataSet.ScenarioManager.ResultField("HmiScenarioResultRecord_CritLargestSysShortfallPercent", "CriticalityNumericalEngine") as IUnitizedField;
                        criticalityEngineMainScenarioResultField.WorkingUnitIndex = UnitConversionManager.UnitIndex.UnitlessPercent;

                        // Largest system shortfall for the scenario, the denominator of the
                        // default score.
                        double maxConsequence = (double)((IResultNonTimeVariantField)criticalityEngineMainScenarioResultField).GetValue(scenarioID, criticalityStudyID);

                        ProgressIndicator.AddTask(TextManager.Current["CriticalityScoreEngine_ComputeScores"]);
                        ProgressIndicator.IncrementTask();
                        ProgressIndicator.BeginTask(resultsDictionary.Count);

                        IField useCustomCriticalityScaleField = DomainDataSet.FieldManager.SupportElementField("MainScore_UseCustomCriticalityScale", "MainScore");
                        // Chooses between the built-in ratio score below and the user-defined
                        // scale applied after the loop.
                        bool useCustomCriticalityScale = (bool)useCustomCriticalityScaleField.GetValue(MainScoreID);

                        IDictionary<int, double> criticalityScoreDictionary = DictionaryLibrary.NewDictionary<int, double>(resultsDictionary.Count);
                        try
                        {
                            foreach (var pipeResults in resultsDictionary)
                            {
                                // Only selection-set pipes are scored; the rest get NaN for all
                                // three fields.
                                if (pipeIDMap[pipeResults.Key])
                                {
                                    // Combines the pipe's segments with their shortfalls; the
                                    // segment type code is passed along.
                                    double criticalityScore = pipeResults.Value.ComputeRawScore(segmentConsequenceDictionary, segmentType);
                                    if (useCustomCriticalityScale)
                                    {
                                        // Raw scores are only collected here; the scaled scores
                                        // are written after the loop by
                                        // ComputeScaledCriticalityScore.
                                        criticalityScoreDictionary.Add(pipeResults.Key, criticalityScore);
                                    }
                                    else
                                    {
                                        // compute scaled score
                                        // convert to a percent
                                        double score = 0.0;
                                        // When the largest shortfall is zero or less, every pipe
                                        // scores 0 rather than dividing by it.
                                        if (maxConsequence > 0.0)
                                        {
                                            // For example a raw score of 0.12 against a maximum of
                                            // 0.4 gives 0.3, which is then converted from the
                                            // unitless-percent unit to the percent unit.
                                            score = criticalityScore / maxConsequence;
                                        }
                                        output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.RawScore, Unit.PercentPercent.ConvertFrom(criticalityScore, Unit.UnitlessPercent)));
                                        // The flag is always true in this branch, so the pipe
                                        // receives the full aspect weight.
                                        output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.Weight, (pipeIDMap[pipeResults.Key] ? weight : 0.0)));
                                        output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.Score, Unit.PercentPercent.ConvertFrom(score, Unit.UnitlessPercent)));
                                    }
                                }
                                else
                                {
                                    // NaN marks pipes that take part in the output but were not
                                    // scored.
                                    output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.RawScore, Double.NaN));
                                    output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.Weight, Double.NaN));
                                    output.AddScore(PipeAssetPlannerConstants.CriticalityAspectiD, pipeResults.Key, new PipeAssetPlannerResults(FieldType.Score, Double.NaN));
                                }

                                ProgressIndicator.IncrementStep();
                                if (ProgressIndicator.IsAborted)
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            ProgressIndicator.EndTask();
                        }

                        // compute scaled scores, if needed
                        if (useCustomCriticalityScale)
                        {
                            // Only selection-set pipes and their raw scores are passed; the other
                            // pipes already received NaN rows in the loop.
                            ComputeScaledCriticalityScore(weight, output, selectionSetPipeIDs, maxConsequence, criticalityScoreDictionary, pipeIDMap);
                        }
                    }
                    finally
                    {
                        // Releases the pipe ID collections created above, whether or not scoring
                        // succeeded.
                        DisposeLibrary.SafeDispose(ref selectionSetPipeIDs);
                        DisposeLibrary.SafeDispose(ref allPipeIDs);
                    }
                }
            }
            else
            {
                // Raised when the scenario has no integer segment count, stopping the computation
                // with an error tied to the scenario.
                IUserNotification error = new CalculationUserNotification(CalculationEngineID.CriticalityScoreEngineID, NotificationLevel.Error, "Criticality_NoSegmentsAvailable", "MainScoreValidation", scenarioID, String.Empty);
                throw new EngineFatalErrorException(error);
            }
        }

        /// <summary>
        /// Valid only when exactly one criticality study is linked to the scenario; unlike
        /// GetCriticalityStudyId, this filter does not restrict the study type.
        /// </summary>
        protected override bool ValidateScenario(int scenarioID, bool isValidating)
        {
            // a criticality study has been setup for the main score

            ISupportElementManager criticalityStudyElementManager = DomainDataSet.SupportElementManager(ElementTypes.CriticalityStudy);
            IField scenarioIDField = criticalityStudyElementManager.SupportElementField("CriticalityStudy_StudyScenarioID");
            FilterContextCollection selectionFilter = new FilterContextCollection();
            selectionFilter.Add(scenarioIDField, ComparisonOperator.Equal, scenarioID);

            HmIDCollection criticalityStudyIDs = null;
            bool isValid;
            try
            {
                criticalityStudyIDs = (HmIDCollection)criticalityStudyElementManager.SelectElementIDs(new SortContextCollection(), selectionFilter);
                // Zero matches and several matches are both invalid.
                isValid = (criticalityStudyIDs.Count == 1);
            }
            finally
            {
                // The ID collection is only needed for its count, so it is released right away.
                DisposeLibrary.SafeDispose(ref criticalityStudyIDs);
            }

            if (!isValid)
            {
                IUserNotification critStudyNotification = new CalculationUserNotification(CalculationEngineID.CriticalityScoreEngineID, NotificationLevel.Error, "AspectScenarioNotSetupCriticality", "MainScoreValidation", MainScoreID, String.Empty, scenarioID);
                // During validation the problem is recorded and returned; during computation it
                // stops the run.
                if (isValidating)
                {
                    UserNotifications.Add(critStudyNotification);
                }
                else
                {
                    throw new EngineFatalErrorException(critStudyNotification);
                }
            }

            return isValid;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the ID of the single Criticality-type study for the scenario, or 0 when none or
        /// several match.
        /// </summary>
        private int GetCriticalityStudyId(int scenarioID)
        {
            int criticalityStudyId = 0;

            ISupportElementManager criticalityStudyElementManager = DomainDataSet.SupportElementManager(ElementTypes.CriticalityStudy);
            IField scenarioIDField = criticalityStudyElementManager.SupportElementField("CriticalityStudy_StudyScenarioID");
            IField studyTypeField = criticalityStudyElementManager.SupportElementField("CriticalityStudyType");

            FilterContextCollection selectionFilter = new FilterContextCollection();
            selectionFilter.Add(scenarioIDField, ComparisonOperator.Equal, scenarioID);
            // Both conditions must hold, so studies of other types for the same scenario are
            // ignored.
            selectionFilter.Add(studyTypeField, ComparisonOperator.Equal, (int)CriticalityStudyType.Criticality);

            HmIDCollection criticalityStudyIDs = null;
            try
            {
                criticalityStudyIDs = (HmIDCollection)criticalityStudyElementManager.SelectElementIDs(new SortContextCollection(), selectionFilter);
                // With more than one match no study is chosen and 0 is returned.
                if (criticalityStudyIDs.Count == 1)
                {
                    criticalityStudyId = criticalityStudyIDs[0];
                }
            }
            finally
            {
                DisposeLibrary.SafeDispose(ref criticalityStudyIDs);
            }

            return criticalityStudyId;
        }

        /// <summary>
        /// Turns the raw criticality results into scores using the main score's user-defined table
        /// of criticality and score pairs.
        /// </summary>
        private void ComputeScaledCriticalityScore(double weight, IMainScoreResultsStorageElement output, HmIDCollection pipeIDs, double maximumCriticality, IDictionary<int, double> criticalityResults, IDictionary<int, bool> pipeIDMap)
        {
            // Score given to values above the table's range, read in percent.
            IUnitizedField aboveRangeScoreField = DomainDataSet.FieldManager.SupportElementField("MainScore_CriticalityAboveRangeScore", "MainScore") as IUnitizedField;
            aboveRangeScoreField.WorkingUnitIndex = UnitConversionManager.UnitIndex.PercentPercent;

            IField scoreCollectionField = DomainDataSet.FieldManager.SupportElementField("CriticalityScoreCollection", "MainScore");
            ICollectionFieldListManager scoreCollection = (ICollectionFieldListManager)scoreCollectionField.GetValue(MainScoreID);
            IUnitizedField criticalityField = scoreCollection.Field("CriticalityScoreCollection_Criticality") as IUnitizedField;
            IUnitizedField scoreField = scoreCollection.Field("CriticalityScoreCollection_Score") as IUnitizedField;
            // The table's criticality column is read in the Currency unit, and the same unit index
            // is passed to ComputeScaledScore.
            criticalityField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Currency;
            scoreField.WorkingUnitIndex = UnitConversionManager.UnitIndex.PercentPercent;

            // ComputeScaledScore takes a non-generic dictionary, so the results are copied into a
            // Hashtable.
            System.Collections.IDictionary criticalityResultsDictionary = new System.Collections.Hashtable(criticalityResults.Count);
            foreach (var result in criticalityResults)
            {
                // Raw values are converted from the unitless-percent unit to the percent unit, as
                // in the default score path.
                criticalityResultsDictionary.Add(result.Key, Unit.PercentPercent.ConvertFrom(result.Value, Unit.UnitlessPercent));
            }
            // The base-class helper looks up each pipe's value in the table through the two named
            // column fields and writes the results to the output.
            ComputeScaledScore(PipeAssetPlannerConstants.CriticalityAspectiD, 
                                weight, 
                                pipeIDs, 
                                criticalityResultsDictionary, 
                                output, 
                                Syrofen.Support.Support.FieldDataType.Double, 
                                aboveRangeScoreField, 
                                scoreCollection, 
                                "CriticalityScoreCollection_Criticality", 
                                "CriticalityScoreCollection_Score", 
                                UnitConversionManager.UnitIndex.Currency,
                                null);
        }

        /// <summary>
        /// Makes sure segmentation results exist, then runs the criticality engine for the
        /// scenario's study; returns false when the criticality run ends in an engine fatal error.
        /// </summary>
        private bool ComputeCriticality(int scenarioID, string scenarioLabel)
        {
            // create selection set
            ModelingElementCollection scenarioSelectionSet = new ModelingElementCollection();
            // Both engines run against a selection made of the scenario element only.
            scenarioSelectionSet.Add(DomainDataSet.ScenarioManager.Element(scenarioID));

            // compute segmentation
            int criticalityStudyIDForScenario = GetCriticalityStudyId(scenarioID);

            bool success = false;
            ActiveNumericalEngine = DomainDataSet.NumericalEngine("SegmentationEngine");
            ((SegmentationNumericalEngineBase)ActiveNumericalEngine).CriticalityStudyId = criticalityStudyIDForScenario;
            // Segmentation is reused when stored results exist for the study; only missing results
            // trigger a run.
            if (!ActiveNumericalEngine.ResultDataConnection.HasResults(criticalityStudyIDForScenario))
            {
                ProgressIndicator.AddTask(TextManager.Current["SegmentationEngine_Computing", scenarioLabel]);
                ProgressIndicator.IncrementTask();
                ActiveNumericalEngine.CalculationStepProgress += new CalculationStepProgressEventHandler(ActiveNumericalEngine_CalculationStepProgress);
                // The segmentation task is sized to 100 steps for the progress handler to advance.
                ProgressIndicator.BeginTask(100);
                // The current active scenario is saved so it can be restored after the engine runs
                // against the target scenario.
                int activeScenarioID = DomainDataSet.ScenarioManager.ActiveScenarioID;
                try
                {
                    DomainDataSet.ScenarioManager.ActiveScenarioID = scenarioID;
                    // The result connection is closed and deactivated before the run, and closed
                    // again in the finally block.
                    ActiveNumericalEngine.ResultDataConnection.Close(criticalityStudyIDForScenario);
                    ActiveNumericalEngine.ResultDataConnection.Deactivate(criticalityStudyIDForScenario);
                    // An exception here skips setting success and leaves the method after the
                    // finally block runs.
                    ActiveNumericalEngine.Run(scenarioSelectionSet);
                    success = true;
                }
                finally
                {
                    // A new delegate for the same method and instance compares equal, so this
                    // removes the handler added earlier.
                    ActiveNumericalEngine.CalculationStepProgress -= new CalculationStepProgressEventHandler(ActiveNumericalEngine_CalculationStepProgress);
                    ActiveNumericalEngine.ResultDataConnection.Close(criticalityStudyIDForScenario);
                    // Restores the saved active scenario even if the run failed.
                    DomainDataSet.ScenarioManager.ActiveScenarioID = activeScenarioID;
                    ProgressIndicator.EndTask();
                }
            }
            else
            {
                // Stored segmentation results count as a successful segmentation.
                success = true;
            }
            

            // compute criticality
            if (success)
            {
                // No step count is set here; the step-started handler begins the task once the
                // engine knows its segment count.
                ProgressIndicator.AddTask(TextManager.Current["CriticalityEngine_Computing", scenarioLabel]);
                ProgressIndicator.IncrementTask();
                try
                {
                    // The active scenario is saved and switched again for the criticality run.
                    int activeScenarioID = DomainDataSet.ScenarioManager.ActiveScenarioID;
                    DomainDataSet.ScenarioManager.ActiveScenarioID = scenarioID;
                    ActiveNumericalEngine = DomainDataSet.NumericalEngine("CriticalityNumericalEngine");
                    ((CriticalityNumericalEngine)ActiveNumericalEngine).CriticalityStudyId = criticalityStudyIDForScenario;
                    ((CriticalityNumericalEngine)ActiveNumericalEngine).CalculationStepStarted += new EventHandler(CriticalityScoreEngine_CalculationStepStarted);
                    // Progress steps from the engine are forwarded through the same handler used
                    // for segmentation.
                    ActiveNumericalEngine.CalculationStepProgress += new CalculationStepProgressEventHandler(ActiveNumericalEngine_CalculationStepProgress);

                    try
                    {
                        ActiveNumericalEngine.ResultDataConnection.Close(criticalityStudyIDForScenario);
                        ActiveNumericalEngine.ResultDataConnection.Deactivate(criticalityStudyIDForScenario);
                        // Unlike segmentation, the criticality engine always runs, replacing any
                        // stored results.
                        ActiveNumericalEngine.Run(scenarioSelectionSet);
                        success = true;
                    }
                    catch (EngineFatalErrorException)
                    {
                        // An engine fatal error is turned into a false return; other exceptions
                        // still propagate after the finally blocks.
                        success = false;
                    }
                    finally
                    {
                        ((CriticalityNumericalEngine)ActiveNumericalEngine).CalculationStepStarted -= new EventHandler(CriticalityScoreEngine_CalculationStepStarted);
                        ActiveNumericalEngine.CalculationStepProgress -= new CalculationStepProgressEventHandler(ActiveNumericalEngine_CalculationStepProgress);
                        ActiveNumericalEngine.ResultDataConnection.Close(criticalityStudyIDForScenario);
                        // Reset so the next criticality run begins its own progress task.
                        m_boolTaskStarted = false;
                        // Restores the active scenario saved before the criticality run.
                        DomainDataSet.ScenarioManager.ActiveScenarioID = activeScenarioID;
                    }
                }
                finally
                {
                    // Closes the criticality progress task whether or not the run succeeded.
                    ProgressIndicator.EndTask();
                }
            }
            return success;
        }

        /// <summary>
        /// Raised by the criticality engine as its calculation steps start; used only to size the
        /// progress task.
        /// </summary>
        void CriticalityScoreEngine_CalculationStepStarted(object sender, EventArgs e)
        {
            // Only the first step of a run begins the task; later steps find the flag set and do
            // nothing.
            if (!m_boolTaskStarted && ActiveNumericalEngine is CriticalityNumericalEngine)
            {
                // The task length is the engine's segment count, so each progress step corresponds
                // to one segment.
                ProgressIndicator.BeginTask(((CriticalityNumericalEngine)ActiveNumericalEngine).NumberOfCriticalitySegments);
                m_boolTaskStarted = true;
            }
        }

        #endregion
    }
}
