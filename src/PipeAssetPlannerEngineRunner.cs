/*
 * Runs a pipe renewal main score: it reads the aspect summary rows of one main score, builds a
 * score engine for each used row and either validates the rows or computes weighted aspect scores
 * for every active pipe. Each row may switch the data set's active scenario for the duration of
 * that row; the original scenario is restored after the row. Per-pipe totals are built up in a
 * dictionary keyed by pipe ID and stored, with each aspect's results, in a results storage
 * element. A finished real run writes that element to a binary result file; a validation run only
 * returns the notifications it gathered.
 */
using System;
using System.Collections.Generic;

using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Support;
using Syrofen.Water.PipeBreak.Calculations.Domain;
using Syrofen.Support.Library;
using Syrofen.Support.User;
using Syrofen.Support.Storage;
using Syrofen.Support.Units;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Holds the domain data set for its lifetime and takes a progress indicator on each Run call;
    /// the helper methods read both through the private properties, so they are meant to be called
    /// from within Run.
    /// </summary>
    public class PipeAssetPlannerEngineRunner: IDisposable
    {
        /// <summary>
        /// Element type ID passed to the domain element manager when selecting pipes in
        /// GetActivePipdIDs.
        /// </summary>
        private const int PipeElementTypeID = 69;

        private IDomainDataSet m_domainDataSet;
        /// <summary>
        /// Assigned at the start of Run; until Run has been called the ProgressIndicator property
        /// returns null.
        /// </summary>
        private IProgressIndicator m_progressIndicator;

        public PipeAssetPlannerEngineRunner(IDomainDataSet domainDataSet)
        {
            m_domainDataSet = domainDataSet;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion IDisposable Members

        /// <summary>
        /// Returns the notifications gathered during the run. With isValidating true, fatal errors
        /// are caught and the remaining rows are still checked; with isValidating false, the first
        /// fatal error propagates to the caller and no result file is written.
        /// </summary>
        public IList<IUserNotification> Run(int mainScoreID, bool isValidating, IProgressIndicator progressIndicator)
        {
            m_progressIndicator = progressIndicator;
            // The main score manager is looked up by name; the main score's fields, including its
            // aspect summary collection, are read through it using mainScoreID.
            ISupportElementManager mainscoreManager = DomainDataSet.SupportElementManager(StringLibrary.MainScoreManager);

            // Load up the aspect summary data.
            IField summaryCollectionField = mainscoreManager.SupportElementField(FieldNames.MainScore.AspectSummaryCollection);
            // The collection value is a list of aspect summary rows; every per-row field below is
            // read with a row index from 0 to cflm.Count - 1.
            ICollectionFieldListManager cflm = summaryCollectionField.GetValue(mainScoreID) as ICollectionFieldListManager;
            IField useAspectField = cflm.Field(FieldNames.AspectSummary.UseAspect);
            IField aspectIDField = cflm.Field(FieldNames.AspectSummary.AspectID);
            IUnitizedField weightField = cflm.Field(FieldNames.AspectSummary.Weight) as IUnitizedField;
            ReferenceField addressSetIDField = new ReferenceField(cflm.Field(FieldNames.AspectSummary.SelectionSetID) as IEditField);
            IField computeScenarioField = cflm.Field(FieldNames.AspectSummary.ComputeScenario);
            ReferenceField scenarioIDField = new ReferenceField(cflm.Field(FieldNames.AspectSummary.ScenarioID) as IEditField);

            // Load up the representative scenario ID.
            ReferenceField representativeScenarioIDField = new ReferenceField(mainscoreManager.SupportElementField(FieldNames.MainScore.RepresentativeScenarioID) as IEditField);
            // A value of zero means no representative scenario is assigned; any positive value
            // must name an existing element. Both cases stop the run before any work is done, in
            // either mode.
            int representativeScenarioID = (int)representativeScenarioIDField.GetValue(mainScoreID);
            if (representativeScenarioID == 0)
            {
                IUserNotification notification = new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Error,
                    MessageTokens.ErrorID.MainScoreRepresentativeScenarioNotAssigned, MessageTokens.Context.MainScoreValidation, mainScoreID);
                throw new EngineFatalErrorException(notification);
            }
            // Only positive IDs are checked for existence, so a negative ID passes both checks.
            if ((representativeScenarioID > 0) && (!DomainDataSet.Exists(representativeScenarioID)))
            {
                IUserNotification notification = new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Error,
                    MessageTokens.ErrorID.MainScoreRepresentativeScenarioDoesNotExist, MessageTokens.Context.MainScoreValidation, mainScoreID);
                throw new EngineFatalErrorException(notification);
            }

            // Create a result storage element.
            IMainScoreResultsHeader resultsHeader = new PipeAssetPlannerResultsHeaderStorageElement(StringLibrary.MainScoreResultsHeader, Constants.DefaultStorageElementIDs.ResultsHeaderID);
            // The output element is tied to the representative scenario; every aspect score and
            // every total below is added to it, and WriteResults later names the result file after
            // the same scenario ID.
            IMainScoreResultsStorageElement output = new PipeAssetPlannerResultsStorageElement(DomainDataSet, representativeScenarioID, resultsHeader);

            // Label field of scenario elements, used to show the scenario's name to the score
            // engines.
            IField scenarioNameField = DomainDataSet.FieldManager.ModelingElementField(FieldNames.Element.Label, ModelingElementType.Scenario, 0);
            List<IUserNotification> validation = new List<IUserNotification>();
            HmIDCollection pipdIDs = null;
            // Set only after the totals and the weight check have finished, and read by the
            // finally block to decide whether results get written.
            bool isProperlyCalcuated = false;
            try
            {
                // Selected once per run; the same ID list drives both the NaN initialisation here
                // and the per-pipe summing in ComputeScores.
                pipdIDs = GetActivePipdIDs();
                // Pre-sized to the number of active pipes; NaN marks a pipe that no computed
                // aspect has yet added to.
                IDictionary<int, double> pipeTotalScoreResults = DictionaryLibrary.NewDictionary<int, double>(pipdIDs.Count);
                try
                {
                    ProgressIndicator.AddTask(TextManager.Current[StringLibrary.ScoreEngineProcessingActivePipes]);
                    ProgressIndicator.IncrementTask();
                    // One progress step per active pipe; EndTask in the finally block closes the
                    // task even if adding a pipe ID fails.
                    ProgressIndicator.BeginTask(pipdIDs.Count);
                    // Just init these as empty, they should be filled in at the end.
                    for (int pipeIndex = 0; pipeIndex < pipdIDs.Count; pipeIndex++)
                    {
                        pipeTotalScoreResults.Add(pipdIDs[pipeIndex], double.NaN);
                        output.Header.AddPipeID(pipdIDs[pipeIndex]);
                        ProgressIndicator.IncrementStep();
                    }
                }
                finally
                {
                    ProgressIndicator.EndTask();
                }

                // Sum of the weights of every used row, whether or not its aspect is later
                // computed; checked against 1 after the loop.
                double totalWeight = 0;

                // First do all the validation.
                IUserNotification notification = ValidateScenarioAlternatives(mainScoreID, cflm);
                if ((notification != null) && (isValidating))
                {
                    validation.Add(notification);
                }
                else if ((!isValidating) && (notification != null))
                {
                    throw new EngineFatalErrorException(notification);
                }

                // Keyed by (aspect type, scenario) pairs, so rows that repeat a pair with
                // computeScenario set compute that scenario only once per run; a pair whose
                // computation failed stays false and is computed again by a later row.
                Dictionary<Pair, bool> aspectSummaryCalcuated = new Dictionary<Pair,bool>(cflm.Count);
                // When validating, one task spans all rows, including unused ones, and is ended
                // after the loop.
                if (isValidating)
                {
                    ProgressIndicator.AddTask(TextManager.Current[StringLibrary.ScoreEngineValidating]);
                    ProgressIndicator.IncrementTask();
                    ProgressIndicator.BeginTask(cflm.Count);
                }

                // Rows are processed in collection order, and the pair cache above depends on
                // earlier rows having run first.
                for (int aspectSummaryIndex = 0; aspectSummaryIndex < cflm.Count; aspectSummaryIndex++)
                {
                    // Is this summary going to be used?  If not, skip it.
                    if (!((bool)useAspectField.GetValue(aspectSummaryIndex)))
                    {
                        continue;
                    }

                    int aspectTypeID = (int)aspectIDField.GetValue(aspectSummaryIndex);
                    int addressSetID = (int)addressSetIDField.GetValue(aspectSummaryIndex);
                    double weight = weightField.GetDoubleValue(aspectSummaryIndex);
                    bool computeScenario = (bool)computeScenarioField.GetValue(aspectSummaryIndex);
                    int scenarioID = (int)scenarioIDField.GetValue(aspectSummaryIndex);
                    string scenarioName = TextManager.Current[StringLibrary.noneWithBrackets];

                    // Added before the scenario switch and before the engine is built, so a row
                    // that later fails still counts toward the weight check.
                    totalWeight += weight;

                    // The name stays the bracketed none text when the row has no positive scenario
                    // ID or the ID does not exist.
                    if ((scenarioID > 0) && (DomainDataSet.Exists(scenarioID)))
                    {
                        scenarioName = (string)scenarioNameField.GetValue(scenarioID);
                    }

                    // Saved before switching so the finally block can put the data set back, even
                    // when the engine throws or the row is skipped.
                    int originalScenarioID = DomainDataSet.ScenarioManager.ActiveScenarioID;
                    // A zero or negative scenario ID leaves the current active scenario in place
                    // for this row.
                    if (scenarioID > 0)
                    {
                        DomainDataSet.ScenarioManager.ActiveScenarioID = scenarioID;
                    }

                    try
                    {
                        // NewScoreEngine picks the engine class from the aspect type ID; the using
                        // block disposes the engine at the end of the row.
                        using (IScoreEngine scoreEngine = NewScoreEngine(mainScoreID, aspectTypeID))
                        {
                            if (scoreEngine == null)
                            {
                                // A continue from inside this using block still runs the outer
                                // finally block, so the scenario is restored.
                                continue;
                            }

                            try
                            {
                                // Real run: make sure the aspect's scenario results exist
                                // (computing them if asked to), then score the pipes against the
                                // representative scenario.
                                if (!isValidating)
                                {
                                    if (!aspectSummaryCalcuated.ContainsKey(new Pair(aspectTypeID, scenarioID)))
                                    {
                                        aspectSummaryCalcuated.Add(new Pair(aspectTypeID, scenarioID), false);
                                    }

                                    bool isAspectSummaryCalcuated = false;
                                    // When the row asks to compute its scenario, a pair already
                                    // marked true skips the computation and is treated as
                                    // calculated.
                                    if (computeScenario)
                                    {
                                        if (!aspectSummaryCalcuated[new Pair(aspectTypeID, scenarioID)])
                                        {
                                            isAspectSummaryCalcuated = scoreEngine.ComputeAspectScenario(aspectTypeID, scenarioID, scenarioName);
                                            aspectSummaryCalcuated[new Pair(aspectTypeID, scenarioID)] = isAspectSummaryCalcuated;
                                        }
                                        else
                                        {
                                            isAspectSummaryCalcuated = true;
                                        }
                                    }
                                    else
                                    {
                                        // Without computeScenario the row relies on results that
                                        // already exist for its scenario; if none are found, a
                                        // notification is built, and for the hydraulic risk aspect
                                        // it also names the criticality and pipe break aspect
                                        // labels.
                                        isAspectSummaryCalcuated = scoreEngine.HasResults(scenarioID);
                                        if (!isAspectSummaryCalcuated)
                                        {
                                            if (aspectTypeID != (int) PipeAssetPlannerConstants.HydraulicRiskAspectID)
                                            {
                                                notification = new CalculationUserNotification((int) ErrorCode.TransientModelError, NotificationLevel.Error,
                                                    MessageTokens.ErrorID.ScoreEngineAspectScenarioNoresults, MessageTokens.Context.MainScoreValidation, mainScoreID, string.Empty,
                                                    scenarioID, new object[] {GetAspectLabel(aspectTypeID)}, new Unit[] {Unit.None}, new string[] {string.Empty}, -1);
                                            }
                                            else
                                            {
                                                notification = new CalculationUserNotification((int) ErrorCode.TransientModelError, NotificationLevel.Error,
                                                    MessageTokens.ErrorID.HydraulicRiskResultsNotAvailable, MessageTokens.Context.MainScoreValidation, mainScoreID, string.Empty,
                                                    scenarioID, new object[] {GetAspectLabel(aspectTypeID), GetAspectLabel((int)PipeAssetPlannerConstants.CriticalityAspectiD), GetAspectLabel((int)PipeAssetPlannerConstants.PipeBreakAspectID)},
                                                    new Unit[] { Unit.None, Unit.None, Unit.None}, new string[3], -1);
                                            }
                                            // Inside this branch isValidating is false, so missing
                                            // results end the run with this notification.
                                            if (!isValidating)
                                            {
                                                throw new EngineFatalErrorException(notification);
                                            }
                                        }
                                    }
                                    // Example of what follows: an aspect giving a pipe a score of
                                    // 0.8 with weight 0.25 adds 0.2 to that pipe's total through
                                    // ComputeScores.
                                    if (isAspectSummaryCalcuated)
                                    {
                                        scoreEngine.ComputeAspectScore(aspectTypeID, representativeScenarioID, addressSetID, weight,
                                                                       computeScenario, scenarioID, output);
                                        // Notifications the engine raised while scoring, such as
                                        // warnings, are passed on to the caller with the run's
                                        // result.
                                        validation.AddRange(scoreEngine.UserNotifications);

                                        ComputeScores(aspectTypeID, pipdIDs, pipeTotalScoreResults, output);
                                    }
                                    else
                                    {
                                        if (!isValidating)
                                        {
                                            // A failed scenario computation ends a real run with
                                            // every notification the engine has collected, passed
                                            // as an array.
                                            throw new EngineFatalErrorException(((List<IUserNotification>)scoreEngine.UserNotifications).ToArray());
                                        }
                                    }
                                }
                                else
                                {
                                    // Validation branch: no scores are computed; the engine checks
                                    // the row's settings and its notifications are gathered.
                                    ProgressIndicator.IncrementStep();
                                    validation.AddRange(scoreEngine.Validate(aspectTypeID, representativeScenarioID, addressSetID, weight, computeScenario, scenarioID));
                                    // Existing results are only checked for rows that will not
                                    // compute their own scenario, matching the condition a real
                                    // run treats as fatal.
                                    if (!computeScenario && !scoreEngine.HasResults(scenarioID))
                                    {
                                        if (aspectTypeID != (int)PipeAssetPlannerConstants.HydraulicRiskAspectID)
                                        {
                                            notification = new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Error,
                                                MessageTokens.ErrorID.ScoreEngineAspectScenarioNoresults, MessageTokens.Context.MainScoreValidation, mainScoreID, string.Empty,
                                                scenarioID, new object[] { GetAspectLabel(aspectTypeID) }, new Unit[] { Unit.None }, new string[] { string.Empty }, -1);
                                        }
                                        else
                                        {
                                            notification = new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Error,
                                                MessageTokens.ErrorID.HydraulicRiskResultsNotAvailable, MessageTokens.Context.MainScoreValidation, mainScoreID, string.Empty,
                                                scenarioID, new object[] { GetAspectLabel(aspectTypeID), GetAspectLabel((int)PipeAssetPlannerConstants.CriticalityAspectiD), GetAspectLabel((int)PipeAssetPlannerConstants.PipeBreakAspectID) },
                                                new Unit[] { Unit.None, Unit.None, Unit.None }, new string[3] , -1);
                                        }
                                        validation.Add(notification);
                                    }
                                }
                            }
                            catch (EngineFatalErrorException)
                            {
                                if (!isValidating)
                                {
                                    throw;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Restores the scenario that was active before this row, on success, on
                        // exception and on the continue above.
                        DomainDataSet.ScenarioManager.ActiveScenarioID = originalScenarioID;
                    }
                }
                if (isValidating)
                {
                    ProgressIndicator.EndTask();
                }

                // Now compute the totals
                foreach (KeyValuePair<int, double> pipeTotalScore in pipeTotalScoreResults)
                {
                    output.AddScore((int)PipeAssetPlannerConstants.TotalPipeScore, pipeTotalScore.Key, new PipeAssetPlannerResults(FieldType.RawScore, double.NaN));
                    output.AddScore((int)PipeAssetPlannerConstants.TotalPipeScore, pipeTotalScore.Key, new PipeAssetPlannerResults(FieldType.Weight, double.NaN));
                    output.AddScore((int)PipeAssetPlannerConstants.TotalPipeScore, pipeTotalScore.Key, new PipeAssetPlannerResults(FieldType.Score, double.NaN));
                    output.AddScore((int)PipeAssetPlannerConstants.TotalPipeScore, pipeTotalScore.Key, new PipeAssetPlannerResults(FieldType.TotalScore, pipeTotalScore.Value));
                }

                // Weights are rounded to 8 decimals and compared with 1 using a tolerance of 0.01;
                // for example, three weights of 0.3 sum to 0.9 and raise a warning, while 0.5 and
                // 0.495 sum to 0.995 and do not. The warning does not stop the run.
                if (!MathLibrary.EqualsWithinAbsoluteTolerance(Math.Round(totalWeight, 8), 1, 0.01))
                {
                    notification = new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Warning,
                        MessageTokens.ErrorID.TotalWeightDoesNotEqualOne, MessageTokens.Context.MainScoreValidation, mainScoreID, string.Empty, representativeScenarioID);
                    validation.Add(notification);
                }
                isProperlyCalcuated = true;
            }
            catch (EngineFatalErrorException)
            {
                // Only a real run rethrows. The flag, set only when the run got to its end, keeps
                // the finally block from writing partial results.
                if (!isValidating)
                {
                    // Any fatal error raised in the try block, including from validation or a row,
                    // ends a real run here.
                    throw;
                }
            }
            finally
            {
                // Runs in both modes and on failure: it closes the progress display and disposes
                // the pipe ID collection.
                ProgressIndicator.Done();
                DisposeLibrary.SafeDispose(ref pipdIDs);
                // Results are written only for a real run that reached the end of the try block,
                // so a failed run leaves no partial result file.
                if ((!isValidating) && (isProperlyCalcuated))
                {
                    WriteResults(representativeScenarioID, output);
                }
            }

            // In a real run the list holds engine notifications and the weight warning; in
            // validation mode it also holds the per-row problems and the scenario mismatch error.
            return validation;
        }

        /// <summary>
        /// Collects the scenarios of used rows that have a non-zero scenario ID, groups them by
        /// shared alternatives through CompareScenarios, and returns an error notification when
        /// more than one group results. It returns null when zero or one group is found.
        /// </summary>
        private IUserNotification ValidateScenarioAlternatives(int mainscoreID, ICollectionFieldListManager cflm)
        {
            IDictionary<AlternativeType, IDictionary<int, bool>> alternativeTypeIDMap = new Dictionary<AlternativeType, IDictionary<int, bool>>();
            alternativeTypeIDMap.Add(AlternativeType.Physical, new Dictionary<int, bool>());
            alternativeTypeIDMap.Add(AlternativeType.Operational, new Dictionary<int, bool>());
            IField useAspectField = cflm.Field(FieldNames.AspectSummary.UseAspect);
            ReferenceField scenarioIDField = new ReferenceField(cflm.Field(FieldNames.AspectSummary.ScenarioID) as IEditField);
            ModelingElementCollection distinctScenarios = new ModelingElementCollection(cflm.Count);
            IList<ModelingElementCollection> mismatchedScenarios = new List<ModelingElementCollection>();

            // A one-step progress task; the finally block ticks and ends it even if reading a row
            // throws.
            ProgressIndicator.AddTask(TextManager.Current[StringLibrary.ScoreEngineValidatingPhysicalActiveTopologyAlternatives]);
            ProgressIndicator.IncrementTask();
            ProgressIndicator.BeginTask(1);
            IUserNotification notification = null;
            try
            {
                for (int aspectSummaryIndex = 0; aspectSummaryIndex < cflm.Count; aspectSummaryIndex++)
                {
                    // Is this summary going to be used?  If not, skip it.
                    if (!((bool)useAspectField.GetValue(aspectSummaryIndex)))
                    {
                        continue;
                    }

                    // A zero scenario ID contributes nothing, so if every used row has zero, the
                    // collection stays empty, CompareScenarios returns no groups, and no
                    // notification is made.
                    int scenarioID = (int)scenarioIDField.GetValue(aspectSummaryIndex);

                    if (scenarioID != 0)
                    {
                        distinctScenarios.Add(DomainDataSet.ScenarioManager.Element(scenarioID));
                    }
                }

                // Skip if there is only one distinct scenario.
                if (distinctScenarios.Count == 1)
                {
                    mismatchedScenarios.Add(distinctScenarios);
                }
                else
                {
                    mismatchedScenarios = CompareScenarios(distinctScenarios);
                }

                // Example: rows on scenarios A, B and C where B matches A's physical and
                // operational alternatives but C does not give two groups, [A, B] and [C], which
                // raises the mismatch error.
                if (mismatchedScenarios.Count > 1)
                {
                    notification = new CalculationUserNotification((int)ErrorCode.TransientModelError,NotificationLevel.Error,
                        MessageTokens.ErrorID.MainScoreMismatchedScenarios, MessageTokens.Context.MainScoreValidation, mainscoreID);
                }
            }
            finally
            {
                ProgressIndicator.IncrementStep();
                ProgressIndicator.EndTask();
            }

            return notification;
        }

        /// <summary>
        /// Splits the given scenarios into groups: each pass takes the first remaining scenario as
        /// the base, gathers every remaining scenario whose physical and operational alternative
        /// IDs are all in the base's map, and removes the gathered ones from the input. The input
        /// collection is emptied by the time this returns.
        /// </summary>
        private IList<ModelingElementCollection> CompareScenarios(ModelingElementCollection elements)
        {
            IList<ModelingElementCollection> resultList = new List<ModelingElementCollection>();
            // Index 0 is added to each group on every pass, so at least one element is removed and
            // the loop ends after at most elements.Count passes.
            while (elements.Count > 0)
            {
                HmIDCollection cleanIatIndexes = new HmIDCollection();
                // The base scenario's alternative IDs become the map that later scenarios are
                // tested against.
                IScenario baseScenario = DomainDataSet.ScenarioManager.Element(elements[0].Id) as IScenario;
                IDictionary<int, AlternativeType> alternativeIDMap = CreateAlternativeTypeMap(baseScenario);

                ModelingElementCollection scenarios = new ModelingElementCollection();
                scenarios.Add(elements[0]);
                cleanIatIndexes.Add(0);
                // Starts at 1 because the base scenario was already added to the group.
                for (int index = 1; index < elements.Count; index++)
                {
                    baseScenario = DomainDataSet.ScenarioManager.Element(elements[index].Id) as IScenario;
                    if (IsSameScenario(baseScenario, alternativeIDMap))
                    {
                        scenarios.Add(elements[index]);
                        cleanIatIndexes.Add(index);
                    }
                }
                if (cleanIatIndexes.Count > 0)
                {
                    cleanIatIndexes.Sort();
                    // Removing from the highest index down keeps the lower indexes valid; removing
                    // in ascending order would shift the elements still waiting to be removed.
                    for (int index = (cleanIatIndexes.Count - 1); index > -1; index--)
                    {
                        elements.RemoveAt(cleanIatIndexes[index]);
                    }
                }
                if (scenarios.Count > 0)
                {
                    resultList.Add(scenarios);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Returns false as soon as one of the scenario's physical or operational alternative IDs
        /// is not a key in the map; other alternative types are ignored, and the lookup is by ID
        /// only, not by alternative type.
        /// </summary>
        private bool IsSameScenario(IScenario scenario, IDictionary<int, AlternativeType> alternativeIDMap)
        {
            bool scenariosMatch = true;
            // The alternative types come from the data set's type and are walked in collection
            // order.
            AlternativeTypeCollection alternativeTypes = DomainDataSet.DomainDataSetType().AlternativeTypes();
            for (int index = 0; index < alternativeTypes.Count; index++)
            {
                int alternativeId;
                AlternativeType atID = (AlternativeType)alternativeTypes[index].Id;
                switch (atID)
                {
                    case (AlternativeType.Operational):
                    case (AlternativeType.Physical):
                        alternativeId = scenario.AlternativeID(alternativeTypes[index].Id);
                        if (!alternativeIDMap.ContainsKey(alternativeId))
                        {
                            scenariosMatch = false;
                        }
                        break;
                }
                if (!scenariosMatch)
                {
                    break;
                }
            }
            return scenariosMatch;
        }

        /// <summary>
        /// Maps each physical and operational alternative ID of the base scenario to its
        /// alternative type; the ContainsKey check keeps the first type when two types share an ID,
        /// so Add never sees a duplicate key.
        /// </summary>
        private IDictionary<int, AlternativeType> CreateAlternativeTypeMap(IScenario baseScenario)
        {
            IDictionary<int, AlternativeType> alternativeIDMap = new Dictionary<int, AlternativeType>();
            AlternativeTypeCollection alternativeTypes = DomainDataSet.DomainDataSetType().AlternativeTypes();
            for (int index = 0; index < alternativeTypes.Count; index++)
            {
                int alternativeId;
                AlternativeType atID = (AlternativeType)alternativeTypes[index].Id;
                switch (atID)
                {
                    case (AlternativeType.Operational):
                    case (AlternativeType.Physical):
                        alternativeId = baseScenario.AlternativeID(alternativeTypes[index].Id);
                        if (!alternativeIDMap.ContainsKey(alternativeId))
                        {
                            alternativeIDMap.Add(alternativeId, (AlternativeType)alternativeTypes[index].Id);
                        }
                        break;
                }
            }
            return alternativeIDMap;
        }

        /// <summary>
        /// Adds each pipe's score times weight for one aspect, read back from the output element,
        /// to that pipe's running total.
        /// </summary>
        private void ComputeScores(int aspectTypeID, HmIDCollection pipeIDs, IDictionary<int, double> pipeScoreResults, IMainScoreResultsStorageElement output)
        {
            for (int index = 0; index < pipeIDs.Count; index++)
            {
                IDictionary<FieldType, double> aspectScore = output.GetPipeResults(aspectTypeID, pipeIDs[index]);
                double totalScore = (aspectScore[FieldType.Score] * aspectScore[FieldType.Weight]);
                // The first aspect that reaches a pipe turns its NaN marker into 0 before adding,
                // so a pipe's total is a number once any computed aspect has touched it.
                if (double.IsNaN(pipeScoreResults[pipeIDs[index]]))
                {
                    pipeScoreResults[pipeIDs[index]] = 0;
                }
                // A NaN product, for example from a missing score, counts as 0 rather than turning
                // the total into NaN. Example: 0.8 × 0.25 then 0.5 × 0.75 gives a total of 0.2 +
                // 0.375 = 0.575.
                if (double.IsNaN(totalScore))
                {
                    totalScore = 0;
                }
                pipeScoreResults[pipeIDs[index]] += totalScore;
            }
        }

        /// <summary>
        /// Writes the header and the results element to a binary file whose name is derived from
        /// the data set and the given scenario ID.
        /// </summary>
        private void WriteResults(int id, IMainScoreResultsStorageElement output)
        {
            // Called before the elements are registered with the storage manager, which then
            // writes them.
            output.PrepareForWrite();

            IStorageFile storageFile = new BinaryStorageFileBase(StringLibrary.MainScoreStorageFile, ResultFilenameLibrary.ResultFileName(DomainDataSet, id, StringLibrary.MainScoreFileExtension));
            PipeAssetPlannerOutputStorageManager calculationOutput = new PipeAssetPlannerOutputStorageManager(storageFile, Constants.Count.MainScoreElementCount);
            // A NullProgressIndicator keeps the write from reporting on the run's progress
            // display, which Run has already marked done.
            calculationOutput.ProgressIndicator = new NullProgressIndicator();
            try
            {
                calculationOutput.Register(output.Header);
                calculationOutput.Register(output);

                // Check if the file has any elements registered.
                // if it doesn't, then there were no results written to the storage element, so we don't do anything
                // with this file.
                if (calculationOutput.Count == Constants.Count.MainScoreElementCount)
                {
                    calculationOutput.Write(new StorageWriteContext(StorageWriteContext.EnumStorageElementVersionIdentifier.MainScoresStorageElementsVersion, 
                        new Version(Constants.Version.Major, Constants.Version.Minor, Constants.Version.Revision, Constants.Version.Build), string.Empty));
                }
            }
            finally
            {
                // The storage manager is closed before the file it writes to, on success or
                // failure.
                calculationOutput.Close();
                storageFile.Close();
            }
        }

        /// <summary>
        /// The four built-in aspect IDs get their own engines; any other ID is treated as a
        /// user-defined aspect, so this never returns null.
        /// </summary>
        private IScoreEngine NewScoreEngine(int mainScoreID, int aspectID)
        {
            switch (aspectID)
            {
                case (int)PipeAssetPlannerConstants.PipeBreakAspectID:
                    return new PipeBreakScoreEngine(mainScoreID, DomainDataSet, ProgressIndicator);
                case (int)PipeAssetPlannerConstants.CriticalityAspectiD:
                    return new CriticalityScoreEngine(mainScoreID, DomainDataSet, ProgressIndicator);
                case (int)PipeAssetPlannerConstants.CapacityAspectID:
                    return new CapacityScoreEngine(mainScoreID, DomainDataSet, ProgressIndicator);
                case (int)PipeAssetPlannerConstants.HydraulicRiskAspectID:
                    return new HydraulicRiskScoreEngine(mainScoreID, DomainDataSet, ProgressIndicator);
            }

            return new UserDefinedAspectScoreEngine(mainScoreID, DomainDataSet, ProgressIndicator);
        }

        /// <summary>
        /// Returns the IDs of pipes whose active-topology field equals true, selected with an empty
        /// sort so no order is requested; Run disposes the returned collection.
        /// </summary>
        private HmIDCollection GetActivePipdIDs()
        {
            IDomainElementManager pipdManager = DomainDataSet.DomainElementManager(PipeElementTypeID);

            FilterContextCollection filters = new FilterContextCollection();
            IField htaIsActiveField = pipdManager.DomainElementField(FieldNames.Pipe.HtaIsActive, FieldNames.Pipe.HmiActiveTopologyName);
            filters.Add(htaIsActiveField, ComparisonOperator.Equal, true);

            return (HmIDCollection)pipdManager.SelectElementIDs(new SortContextCollection(), filters);
        }

        /// <summary>
        /// Built-in aspects get localized text; any other aspect ID is used as a modeling element
        /// ID and its label field is read directly.
        /// </summary>
        private string GetAspectLabel(int aspectID)
        {
           switch (aspectID)
           {
               case ((int)PipeAssetPlannerConstants.PipeBreakAspectID):
                   return TextManager.Current[StringLibrary.PipeBreakMainScore];

               case ((int)PipeAssetPlannerConstants.CriticalityAspectiD):
                   return TextManager.Current[StringLibrary.CriticalityMainScore];

               case ((int)PipeAssetPlannerConstants.CapacityAspectID):
                   return TextManager.Current[StringLibrary.CapacityMainScore];

               case ((int)PipeAssetPlannerConstants.HydraulicRiskAspectID):
                   return TextManager.Current[StringLibrary.HydraulicMainScore];
           }

           IField labelField = DomainDataSet.FieldManager.ModelingElementField(FieldNames.Element.Label, ModelingElementType.AlternativeScenario, 0);
           return (string)labelField.GetValue(aspectID) ;
        }

        // Properties

        private IDomainDataSet DomainDataSet
        {
            get
            {
                return m_domainDataSet;
            }
        }

        private IProgressIndicator ProgressIndicator
        {
            get
            {
                return m_progressIndicator;
            }
        }
    }
}
