/*
 * Tests for user-defined aspect scoring and for pre-run validation, driven through a TestModel
 * fixture. Each test builds a fresh model, changes one row field or one engine's ID list, and
 * calls Run. Run(true) only validates and returns notices; Run(false) computes and stores results.
 * The tests then check the returned notices, the stored Score and RawScore values per pipe, the
 * result-field labels and IDs, or a thrown fatal error.
 */
using System.Collections.Generic;
using System.IO;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Tests
{
    public class UserDefinedAspectTests
    {
        [Fact]
        public void MapsThePipeAttributeThroughItsScoreRows()
        {
            TestModel model = new TestModel();
            model.UseOnly(4);
            // Selection set 50 is what leaves pipe 4 without a score.
            model.Rows[4]["AspectSummaryCollection_SelectionSetID"] = 50;

            model.Run(false);

            // Cast iron 90, PVC 20, ductile iron matches no row: the aspect's above-range 50; pipe 4 is not selected.
            Assert.Equal(new Dictionary<int, double> { { 1, 90 }, { 2, 20 }, { 3, 50 }, { 4, double.NaN } },
                model.Stored(200, FieldType.Score));
            // Pipe 3's above-range value shows up as its raw score as well as its final score.
            Assert.Equal(50, model.Stored(200, FieldType.RawScore)[3]);
        }

        /// <summary>
        /// Each case pairs an aspect ID with the expected scores for pipes 1 to 4, in that order.
        /// </summary>
        [Theory]
        // Unitized diameters 150, 200, 100, 300 against 120 and 250.
        [InlineData(201, new[] { 40.0, 40.0, 80.0, 10.0 })]
        // Integer years 1950, 1980, 1965, 1980 equal to 1950 or 1980.
        [InlineData(202, new[] { 90.0, 50.0, 5.0, 50.0 })]
        // Dates 1955, 1985, 1995, 1975 up to 1960 or 1990.
        [InlineData(203, new[] { 100.0, 60.0, 20.0, 60.0 })]
        public void EachDataTypeIsComparedByItsKind(int aspectID, double[] scores)
        {
            TestModel model = new TestModel();
            model.UseOnly(4);
            model.Rows[4]["AspectSummaryCollection_AspectID"] = aspectID;

            model.Run(false);

            // Only the dictionary's values are compared, so the order of the expected array must
            // match the order in which the stored scores are enumerated.
            Assert.Equal(scores, model.Stored(aspectID, FieldType.Score).Values);
        }

        [Fact]
        public void CreatesTheAspectsResultFieldsAndRelabelsThemOnTheNextRun()
        {
            TestModel model = new TestModel();
            model.UseOnly(4);
            IResultRecordType recordType = model.DataSet.DomainDataSetType().ResultRecordType("MainScoreResults");

            model.Run(false);
            // The Score field's ID is taken before relabelling so the same field can be checked
            // afterwards.
            int id = recordType.FieldType("MainScoreResults_CustomAspect_200_Score").Id;
            model.Set(200, "Label", "Pipe material");
            model.Run(false);

            foreach (string part in new[] { "RawScore", "Weight", "Score" })
            {
                // EndsWith allows for text placed ahead of the aspect's label in each field label.
                Assert.EndsWith("Pipe material", recordType.FieldType("MainScoreResults_CustomAspect_200_" + part).Label);
            }
            // An unchanged ID shows the second run renamed the existing field instead of creating
            // a new one.
            Assert.Equal(id, recordType.FieldType("MainScoreResults_CustomAspect_200_Score").Id);
        }

        [Fact]
        public void TimeVariantResultOnAnExtendedPeriodScenarioAddsANotice()
        {
            TestModel model = new TestModel();
            model.UseOnly(4);
            model.Rows[4]["AspectSummaryCollection_AspectID"] = 204;
            // Scenario 12 is the one the time-variant notice is raised for.
            model.Rows[4]["AspectSummaryCollection_ScenarioID"] = 12;

            IList<IUserNotification> notifications = model.Run(false);

            Assert.True(TestModel.Has(notifications, "userDefinedScoreEngine_EPSScenarioTimeVariantFieldInfo"));
            // Scores are still computed and stored alongside the notice, so the notice does not
            // stop the run.
            Assert.Equal(new[] { 30.0, 100.0, 30.0, 100.0 }, model.Stored(204, FieldType.Score).Values);
        }
    }

    public class ValidationTests
    {
        [Fact]
        public void ValidatingReportsWithoutWritingAFile()
        {
            TestModel model = new TestModel();
            // Halving row 4's weight makes the total weight differ from one.
            model.Rows[4]["AspectSummaryCollection_Weight"] = 0.5;

            IList<IUserNotification> notifications = model.Run(true);

            Assert.True(TestModel.Has(notifications, "TotalWeightDoesNotEqualOne"));
            // A validate-only run must not leave a result file behind.
            Assert.False(File.Exists(model.ResultFileName));
        }

        [Fact]
        public void ScenariosWithOtherAlternativesAreReportedAndFatalWhenComputing()
        {
            TestModel model = new TestModel();
            // Row 4 is moved to scenario 11, so its scenario no longer matches the others.
            model.Rows[4]["AspectSummaryCollection_ScenarioID"] = 11;

            Assert.True(TestModel.Has(model.Run(true), "MainScoreMismatchedScenarios"));
            // When computing, the same mismatch becomes fatal, and the notice travels on the
            // exception.
            EngineFatalErrorException exception = Assert.Throws<EngineFatalErrorException>(() => model.Run(false));
            Assert.True(TestModel.Has(exception.UserNotifications, "MainScoreMismatchedScenarios"));
        }

        [Fact]
        public void MissingResultsWithComputeScenarioOffAreReported()
        {
            TestModel model = new TestModel();
            // Clearing the pipe-break engine's computed list means that engine has no results, so
            // two separate missing-result notices are expected.
            model.DataSet.EngineIDs("computed", "PipeBreakNumericalEngine").Clear();

            IList<IUserNotification> notifications = model.Run(true);

            Assert.True(TestModel.Has(notifications, "ScoreEngineAspectScenarioNoresults"));
            Assert.True(TestModel.Has(notifications, "HydraulicRiskResultsNotAvailable"));
        }

        /// <summary>
        /// Each case sets one field on one row and expects that row's engine to report the given
        /// key. An aspect ID of 0 counts as unassigned, and 299 matches no aspect.
        /// </summary>
        [Theory]
        [InlineData(4, "AspectSummaryCollection_AspectID", 0, "ScoreEngineAspectIDNotAssigned")]
        [InlineData(4, "AspectSummaryCollection_AspectID", 299, "ScoreEngineAspectDoesNotExists")]
        [InlineData(4, "AspectSummaryCollection_ScenarioID", 0, "AspectScenarioNotSelected")]
        [InlineData(0, "AspectSummaryCollection_ScenarioID", 11, "MainScorePIpeBreakInvalidScenario")]
        [InlineData(2, "AspectSummaryCollection_ScenarioID", 12, "Capacity_ScenarioNotFireFlow")]
        public void EachEnginesOwnChecksComeThrough(int row, string field, int value, string messageKey)
        {
            TestModel model = new TestModel();
            model.Rows[row][field] = value;

            Assert.True(TestModel.Has(model.Run(true), messageKey));
        }

        [Fact]
        public void HydraulicEngineFindingTheScenarioInvalidComesThrough()
        {
            TestModel model = new TestModel();
            // Marking the model's scenario as invalid for the hydraulic engine should surface that
            // engine's own notice.
            model.DataSet.EngineIDs("invalid", "EpaNetEngine").Add(TestModel.ScenarioID);

            Assert.True(TestModel.Has(model.Run(true), "EpaNetEngine_Invalid"));
        }
    }
}
