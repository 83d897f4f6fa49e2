/*
 * Runs the planner on the shared test model with only the criticality aspect (row 1) or only the
 * capacity aspect (row 2) switched on. It checks the raw score and score stored for each pipe, and
 * the fatal errors raised for scenarios that are set up wrongly. Each test builds a fresh
 * TestModel, edits its aspect rows or element fields, calls Run, and reads fields back from the
 * result file through Stored. The expected numbers come from the data in the copied network model.
 */
using System.Collections.Generic;
using Syrofen.Calculations.Support;
using Xunit;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Tests
{
    public class CriticalityScoreTests
    {
        [Fact]
        public void ScoresTheLengthWeightedShortfallAgainstTheLargest()
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            // Selection set 50 leaves pipe 4 out, so both of its criticality fields are NaN
            // instead of a score.
            model.Rows[1]["AspectSummaryCollection_SelectionSetID"] = 50;

            model.Run(false);

            // Pipe 1: 30 ft short 0.25 and 10 ft short 0.5 of 40 ft give 0.3125, of a largest 0.5.
            Assert.Equal(new Dictionary<int, double> { { 1, 31.25 }, { 2, 40 }, { 3, 40 }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.RawScore));
            // The score divides the raw shortfall by the largest system shortfall, 50 percent, not
            // by the largest pipe's 40: pipe 1 gives 31.25 / 50 x 100 = 62.5, and pipes 2 and 3
            // give 40 / 50 x 100 = 80.
            Assert.Equal(new Dictionary<int, double> { { 1, 62.5 }, { 2, 80 }, { 3, 80 }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.Score));
        }

        /// <summary>
        /// Each case checks one pipe's score under the segment type set on the main score element;
        /// type 1 gives pipe 1 the same length-weighted 62.5 as the first test.
        /// </summary>
        [Theory]
        // Type 0 leaves out pipe 3's 5 ft stub and its length: 15 ft short 0.5 of 15 ft.
        [InlineData(0, 3, 100)]
        // Type 2 takes the largest of pipe 1's segments: 0.5.
        [InlineData(2, 1, 100)]
        [InlineData(1, 1, 62.5)]
        public void SegmentTypeDecidesHowSegmentsCombine(int segmentType, int pipeID, double score)
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            // The segment type is a field of the main score element itself, not of the aspect row.
            model.Set(TestModel.MainScoreID, "CriticalitySegmentType", segmentType);

            model.Run(false);

            Assert.Equal(score, model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.Score)[pipeID]);
        }

        [Fact]
        public void CustomScaleComparesTheShortfallInPercent()
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            // The custom scale changes only the stored score, while the raw score keeps the
            // percent shortfall.
            model.Set(TestModel.MainScoreID, "MainScore_UseCustomCriticalityScale", true);

            model.Run(false);

            // 31.25 is under 35, 40 above every row, 10 under 20.
            Assert.Equal(new Dictionary<int, double> { { 1, 50 }, { 2, 95 }, { 3, 95 }, { 4, 10 } },
                model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.Score));
            Assert.Equal(31.25, model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.RawScore)[1]);
        }

        [Fact]
        public void NoStudyForTheScenarioIsFatal()
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            // ComputeScenario is on, and study 40, the scenario's own, is moved to scenario 11, so
            // no criticality study is set up for the row's scenario.
            model.Rows[1]["AspectSummaryCollection_ComputeScenario"] = true;
            model.Set(40, "CriticalityStudy_StudyScenarioID", 11);

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, "AspectScenarioNotSetupCriticality"));
        }

        [Fact]
        public void NoSegmentCountIsFatal()
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            // With the segment-count result field removed from the data set's results, the run
            // ends in a fatal error instead of scoring.
            model.DataSet.Results.Remove("HmiScenarioResultRecord_CritNumberOfSegments");

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, "Criticality_NoSegmentsAvailable"));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void ComputingTheScenarioRunsSegmentationOnlyWithoutItsResults(bool hasSegmentation, int segmentationRuns)
        {
            TestModel model = new TestModel();
            model.UseOnly(1);
            model.Rows[1]["AspectSummaryCollection_ComputeScenario"] = true;
            // Emptying an engine's list of computed IDs is how these tests remove its stored
            // results.
            model.DataSet.EngineIDs("computed", "CriticalityNumericalEngine").Clear();
            if (!hasSegmentation)
            {
                model.DataSet.EngineIDs("computed", "SegmentationEngine").Clear();
            }
            // runs[0] counts segmentation runs and runs[1] criticality runs, each through its
            // engine's CalculationStepProgress event.
            int[] runs = new int[2];
            model.DataSet.NumericalEngine("SegmentationEngine").CalculationStepProgress += (sender, e) => runs[0]++;
            model.DataSet.NumericalEngine("CriticalityNumericalEngine").CalculationStepProgress += (sender, e) => runs[1]++;

            model.Run(false);

            Assert.Equal(new[] { segmentationRuns, 1 }, runs);
            // The engines run for the scenario's own study 40, not study 39, the first in the model.
            Assert.True(model.DataSet.NumericalEngine("SegmentationEngine").ResultDataConnection.HasResults(40));
            Assert.True(model.DataSet.NumericalEngine("CriticalityNumericalEngine").ResultDataConnection.HasResults(40));
            // Pipe 2 still scores 80, the same as with stored results.
            Assert.Equal(80, model.Stored(PipeAssetPlannerConstants.CriticalityAspectiD, FieldType.Score)[2]);
        }
    }

    public class CapacityScoreTests
    {
        [Fact]
        public void ScoresThePeakVelocityAboveTheTargetAgainstTheOverallPeak()
        {
            TestModel model = new TestModel();
            model.UseOnly(2);

            model.Run(false);

            // Peaks over both nodes 2.5, 1.2, 3.5, 1.4; target 1.5; overall peak 3.5.
            Assert.Equal(new Dictionary<int, double> { { 1, 1.0 }, { 2, 0 }, { 3, 2.0 }, { 4, 0 } },
                model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.RawScore));
            // Scores divide the raw excess by the overall peak's excess, 3.5 - 1.5 = 2.0, so pipe
            // 1's 1.0 gives 50 and pipe 3's 2.0 gives 100. Peaks under the 1.5 target, 1.2 and
            // 1.4, give 0 rather than a negative value.
            Assert.Equal(new Dictionary<int, double> { { 1, 50 }, { 2, 0 }, { 3, 100 }, { 4, 0 } },
                model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score));
        }

        [Theory]
        // Only the node failing its constraints (21), or only the node in the alternative's set (21).
        [InlineData(1, 0)]
        [InlineData(0, 51)]
        public void ExaminesOnlyTheNodesTheFireFlowAlternativeAsksFor(int auxiliaryResultsType, int nodeSelectionSetID)
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            model.Set(32, "FireFlowAuxiliaryResultsType", auxiliaryResultsType);
            model.Set(32, "SystemFireFlowNodesSelectionSet", nodeSelectionSetID);

            model.Run(false);

            // Node 21 alone: pipe 1 peaks at 2.0 of an overall 3.0, so 0.5 of 1.5.
            Assert.Equal(100.0 / 3, model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score)[1], 4);
        }

        [Fact]
        public void PipesUnderTheMinimumDiameterOrOutsideTheSelectionAreNotExamined()
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            // Excluded pipes get NaN, not 0, and drop out of the overall peak, so pipe 1's excess
            // of 1.0 is now the whole 1.0.
            model.Rows[2]["AspectSummaryCollection_SelectionSetID"] = 50;
            model.Set(TestModel.MainScoreID, "MainScore_MinimumDiameter", 120.0);

            model.Run(false);

            // Pipe 3 (100 mm) and pipe 4 (not selected) leave an overall peak of 2.5, pipe 1's.
            Assert.Equal(new Dictionary<int, double> { { 1, 100 }, { 2, 0 }, { 3, double.NaN }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score));
        }

        [Fact]
        public void WithoutExtendedOutputTheTargetIsZero()
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            // With no target subtracted, pipe 1 scores 2.5 / 3.5 x 100, about 71.43.
            model.Set(32, "SystemFlowUseExtendedAuxiliaryOutputByPipeVelocityGreaterThan", false);

            model.Run(false);

            Assert.Equal(2.5 / 3.5 * 100, model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score)[1], 4);
        }

        [Fact]
        public void GradientModeScoresThePeakGradientAgainstTheOverallPeak()
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            // In gradient mode pipe 3 holds the overall peak and scores 100, and pipe 1's 12.5 is
            // an eighth of it.
            model.Set(TestModel.MainScoreID, "CapacityScoreType", (int)CapacityScoreType.HeadlossGradient);

            model.Run(false);

            Assert.Equal(new Dictionary<int, double> { { 1, 12.5 }, { 2, 50 }, { 3, 100 }, { 4, 5 } },
                model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score));
        }

        /// <summary>
        /// The values are compared in order, so this relies on the stored dictionary listing pipes
        /// 1 to 4 in that order; each mode has its own flag for its custom scale.
        /// </summary>
        [Theory]
        [InlineData(CapacityScoreType.Velocity, "MainScore_UseCustomCapacityScale", new[] { 80.0, 40.0, 100.0, 40.0 })]
        [InlineData(CapacityScoreType.HeadlossGradient, "MainScore_UseCustomCapacityGradientScale", new[] { 25.0, 75.0, 100.0, 25.0 })]
        public void CustomScalesMapThePeakThroughTheirRows(CapacityScoreType scoreType, string useCustomScaleField, double[] scores)
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            model.Set(TestModel.MainScoreID, "CapacityScoreType", (int)scoreType);
            model.Set(TestModel.MainScoreID, useCustomScaleField, true);

            model.Run(false);

            Assert.Equal(scores, model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score).Values);
        }

        /// <summary>
        /// Scenario 0 means none is selected, 99 is not in the model, 12 exists but is not a fire
        /// flow run, and 10 is fire flow but auxiliary results type 2 is refused.
        /// </summary>
        [Theory]
        [InlineData(0, true, 0, "AspectScenarioNotSelected")]
        [InlineData(99, true, 0, "AspectScenarioDoesNotExist")]
        [InlineData(12, false, 0, "Capacity_ScenarioNotFireFlow")]
        [InlineData(10, false, 2, "Capacity_InvalidFireFlowAuxResultsType")]
        public void ScenarioThatIsNoSingleRunFireFlowIsFatal(int scenarioID, bool computeScenario, int auxiliaryResultsType, string messageKey)
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            model.Rows[2]["AspectSummaryCollection_ScenarioID"] = scenarioID;
            model.Rows[2]["AspectSummaryCollection_ComputeScenario"] = computeScenario;
            model.Set(32, "FireFlowAuxiliaryResultsType", auxiliaryResultsType);

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, messageKey));
        }

        [Fact]
        public void ComputingTheScenarioRunsTheHydraulicEngineFirst()
        {
            TestModel model = new TestModel();
            model.UseOnly(2);
            model.Rows[2]["AspectSummaryCollection_ComputeScenario"] = true;
            // Clearing the hydraulic engine's computed IDs leaves no hydraulic results, so
            // computing the scenario has to run that engine once before scoring.
            model.DataSet.EngineIDs("computed", "EpaNetEngine").Clear();
            int runs = 0;
            model.DataSet.NumericalEngine("EpaNetEngine").CalculationStepProgress += (sender, e) => runs++;

            model.Run(false);

            Assert.Equal(1, runs);
            // Pipe 1 scores 50, the same as with stored results.
            Assert.Equal(50, model.Stored(PipeAssetPlannerConstants.CapacityAspectID, FieldType.Score)[1]);
        }
    }
}
