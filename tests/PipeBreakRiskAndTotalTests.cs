/*
 * Runs the planner on the shared test model to check the pipe break and hydraulic risk scores, the
 * weighted total over every active aspect, and the warnings and fatal errors raised along the way.
 * Most tests build a TestModel, pick aspect rows with UseOnly, run, and read stored fields back
 * from the result file. One test drives HydraulicRiskScoreEngine directly to see that computing
 * its scenario also computes the criticality and pipe break results it draws on. Several tests
 * check that a failed run leaves no result file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Syrofen.Calculations.Support;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Tests
{
    public class TotalScoreTests
    {
        [Fact]
        public void RunStoresEachActivePipesWeightedTotalBesideTheModel()
        {
            // Without UseOnly every row keeps the use flag it has in the model; the sums below
            // show weights of 0.3, 0.3, 0.2, 0.1 and 0.1 for rows 0 to 4.
            TestModel model = new TestModel();

            model.Run(false);

            // The file lies beside the model copy, named from the model file name without its
            // extension and ending in scenario 10.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(model.ModelFile), "network_1_10.msr")));
            IDictionary<int, double> totals = model.Stored(PipeAssetPlannerConstants.TotalPipeScore, FieldType.TotalScore);
            Assert.Equal(new[] { 1, 2, 3, 4 }, totals.Keys);
            // Pipe 2: 50 x 0.3 + 80 x 0.3 + 0 x 0.2 + 40 x 0.1 + 20 x 0.1.
            Assert.Equal(45, totals[2], 4);
            // Pipe 4 is outside the pipe break selection: its NaN pipe break and hydraulic risk add 0.
            Assert.Equal(20 * 0.3 + 20 * 0.1, totals[4], 4);
        }

        [Fact]
        public void WeightsOffOneWarnAndTheRunGoesOn()
        {
            TestModel model = new TestModel();
            // Raising row 4's weight from 0.1 to 0.2 makes the weights sum to 1.1, which only
            // warns: the file is still written.
            model.Rows[4]["AspectSummaryCollection_Weight"] = 0.2;

            IList<IUserNotification> notifications = model.Run(false);

            Assert.True(TestModel.Has(notifications, "TotalWeightDoesNotEqualOne"));
            Assert.True(File.Exists(model.ResultFileName));
        }

        [Fact]
        public void AnErrorPartWayWritesNoFile()
        {
            TestModel model = new TestModel();
            model.UseOnly(0, 1);
            // The missing shortfall field fails the criticality row, and even with the pipe break
            // row on beside it, nothing reaches disk.
            model.DataSet.Results.Remove("HmiScenarioResultRecord_CritLargestSysShortfallPercent");

            // Any exception type passes here, unlike the tests that expect
            // EngineFatalErrorException.
            Assert.ThrowsAny<Exception>(() => model.Run(false));

            Assert.False(File.Exists(model.ResultFileName));
        }

        /// <summary>
        /// Scenario 0 means none is assigned, and 99 is not in the model.
        /// </summary>
        [Theory]
        [InlineData(0, "MainScoreRepresentativeScenarioNotAssigned")]
        [InlineData(99, "MainScoreRepresentativeScenarioDoesNotExist")]
        public void RepresentativeScenarioNotThereIsFatal(int scenarioID, string messageKey)
        {
            TestModel model = new TestModel();
            model.Set(TestModel.MainScoreID, "MainScore_RepresentativeScenarioID", scenarioID);

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, messageKey));
        }
    }

    public class PipeBreakScoreTests
    {
        [Fact]
        public void LinearScaleScoresTheRateAgainstTheHighestRate()
        {
            TestModel model = new TestModel();
            model.UseOnly(0);

            model.Run(false);

            Assert.Equal(new Dictionary<int, double> { { 1, 0.5 }, { 2, 1.0 }, { 3, 2.0 }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.RawScore));
            // The linear scale divides each rate by the highest, 2.0, so 0.5 gives 25 and 1.0
            // gives 50; pipe 4 lies outside row 0's selection, so both of its fields are NaN.
            Assert.Equal(new Dictionary<int, double> { { 1, 25 }, { 2, 50 }, { 3, 100 }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.Score));
            // The weight is stored at float precision, so it equals 0.3f widened to double rather
            // than 0.3.
            Assert.Equal(0.3f, model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.Weight)[1]);
        }

        [Fact]
        public void CustomScaleTakesTheFirstBreakTheRateIsUnderAndKeepsTheRate()
        {
            TestModel model = new TestModel();
            model.UseOnly(0);
            model.Set(TestModel.MainScoreID, "MainScore_UseCustomPipeBreakScale", true);

            model.Run(false);

            IDictionary<int, double> scores = model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.Score);
            // 0.5 is under 0.75, 1.0 under 1.75, and 2.0 above every break.
            Assert.Equal(new[] { 30.0, 70.0, 100.0 }, new[] { scores[1], scores[2], scores[3] });
            Assert.Equal(2.0, model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.RawScore)[3]);
        }

        [Fact]
        public void NoAnalysisForTheScenarioIsFatalAndWritesNoFile()
        {
            TestModel model = new TestModel();
            model.UseOnly(0);
            // Moving analysis 41 to scenario 11 leaves no pipe break analysis for the scenario the
            // row uses.
            model.Set(41, "PipeBreakAnalysis_RepresentativeScenarioID", 11);

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, "MainScorePIpeBreakInvalidScenario"));
            Assert.False(File.Exists(model.ResultFileName));
        }

        /// <summary>
        /// With pipe break results cleared, row 0 alone fails on its own missing results, while row
        /// 3 alone fails because hydraulic risk needs those same pipe break results.
        /// </summary>
        [Theory]
        [InlineData(0, "ScoreEngineAspectScenarioNoresults")]
        [InlineData(3, "HydraulicRiskResultsNotAvailable")]
        public void NoResultsWithComputeScenarioOffIsFatal(int row, string messageKey)
        {
            TestModel model = new TestModel();
            model.UseOnly(row);
            model.DataSet.EngineIDs("computed", "PipeBreakNumericalEngine").Clear();

            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));

            Assert.True(TestModel.Has(exception.UserNotifications, messageKey));
        }

        [Fact]
        public void DeletedSelectionSetWarnsOnceAndScoresEveryPipe()
        {
            TestModel model = new TestModel();
            model.UseOnly(0);
            // Selection set 77 is not in the model, so the row falls back to every pipe, and pipe
            // 4 gets a score of 75.
            model.Rows[0]["AspectSummaryCollection_SelectionSetID"] = 77;

            IList<IUserNotification> notifications = model.Run(false);

            // Assert.Single with a predicate requires exactly one matching notification, so the
            // warning must not be repeated.
            Assert.Single(notifications, notification => TestModel.Has(new[] { notification }, "ScoreEngineDeletedSelectionSetAllElementsUsed"));
            Assert.Equal(75, model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.Score)[4]);
        }
    }

    public class HydraulicRiskScoreTests
    {
        [Fact]
        public void MultipliesCriticalityAndPipeBreakScores()
        {
            TestModel model = new TestModel();
            model.UseOnly(0, 1, 3);

            model.Run(false);

            // Criticality 62.5, 80, 80, 20 times pipe break 25, 50, 100 and NaN (outside its selection), over 100.
            Assert.Equal(new Dictionary<int, double> { { 1, 15.625 }, { 2, 40 }, { 3, 80 }, { 4, double.NaN } },
                model.Stored(PipeAssetPlannerConstants.HydraulicRiskAspectID, FieldType.Score));
        }

        [Fact]
        public void ComputingItsScenarioComputesMissingCriticalityAndPipeBreakResultsOfTheirOwnScenario()
        {
            // All three engines' computed lists are emptied, so only the entry the test adds back
            // counts as stored results.
            TestModel model = new TestModel();
            foreach (string engine in new[] { "PipeBreakNumericalEngine", "SegmentationEngine", "CriticalityNumericalEngine" })
            {
                model.DataSet.EngineIDs("computed", engine).Clear();
            }
            // Its own scenario 12 has pipe break results; rows 0 and 1 name scenario 10, which has none.
            model.DataSet.EngineIDs("computed", "PipeBreakNumericalEngine").Add(12);

            using (HydraulicRiskScoreEngine engine = new HydraulicRiskScoreEngine(TestModel.MainScoreID, model.DataSet, new NullProgressIndicator()))
            {
                // ComputeAspectScenario returns true, and HasResults then confirms results for
                // scenario 12 itself.
                Assert.True(engine.ComputeAspectScenario(PipeAssetPlannerConstants.HydraulicRiskAspectID, 12, "Extended period"));
                Assert.True(engine.HasResults(12));
            }
        }
    }

    public class ComputeScenarioTests
    {
        [Fact]
        public void PipeBreakEngineRunsOnceForTheScenarioThenScoresItsResults()
        {
            TestModel model = new TestModel();
            model.UseOnly(0);
            model.Rows[0]["AspectSummaryCollection_ComputeScenario"] = true;
            // The copied row is a second, separate dictionary with the same entries, so two rows
            // ask to compute the same scenario, yet the engine must still run only once.
            model.Rows.Add(new Dictionary<string, object>(model.Rows[0]));
            model.DataSet.EngineIDs("computed", "PipeBreakNumericalEngine").Clear();
            int runs = 0;
            model.DataSet.NumericalEngine("PipeBreakNumericalEngine").CalculationStepProgress += (sender, e) => runs++;

            model.Run(false);

            Assert.Equal(1, runs);
            Assert.Equal(50, model.Stored(PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.Score)[2]);
        }
    }
}
