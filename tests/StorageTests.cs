/*
 * Writes a small main score result file by hand and reads it back through MainScoreFile, checking
 * single values, whole fields, chosen pipes and the header's statistics; a second class checks how
 * result file names are built. xUnit creates a new StorageTests for each test, so every test gets
 * its own freshly written temporary file, which Dispose deletes again. The header collects the
 * pipe IDs and is registered with the storage manager ahead of the score element that refers to
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;
using Syrofen.Support.User;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;
using Syrofen.Water.PipeRenewalPlanner.Example;
using Xunit;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Tests
{
    public class StorageTests : IDisposable
    {
        private const int ScenarioID = 10;
        /// <summary>
        /// A GUID name keeps the files of separate test instances apart.
        /// </summary>
        private readonly string m_fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msr");

        public StorageTests()
        {
            // Pipe 1 and 2 with their totals, then their pipe break scores: the totals' single block comes first.
            IMainScoreResultsHeader header = new PipeAssetPlannerResultsHeaderStorageElement(
                StringLibrary.MainScoreResultsHeader, Constants.DefaultStorageElementIDs.ResultsHeaderID);
            IMainScoreResultsStorageElement output = new PipeAssetPlannerResultsStorageElement(null, ScenarioID, header);
            header.AddPipeID(1);
            header.AddPipeID(2);
            AddScores(output, PipeAssetPlannerConstants.TotalPipeScore, 1, double.NaN, double.NaN, double.NaN, 10);
            AddScores(output, PipeAssetPlannerConstants.TotalPipeScore, 2, double.NaN, double.NaN, double.NaN, 40);
            AddScores(output, PipeAssetPlannerConstants.PipeBreakAspectID, 1, 0.5, 0.4, 25);
            AddScores(output, PipeAssetPlannerConstants.PipeBreakAspectID, 2, 2.0, 0.4, 100);
            output.PrepareForWrite();

            IStorageFile storageFile = new BinaryStorageFileBase(StringLibrary.MainScoreStorageFile, m_fileName);
            PipeAssetPlannerOutputStorageManager manager = new PipeAssetPlannerOutputStorageManager(storageFile, Constants.Count.MainScoreElementCount);
            manager.ProgressIndicator = new NullProgressIndicator();
            manager.Register(header);
            manager.Register(output);
            manager.Write(new StorageWriteContext(StorageWriteContext.EnumStorageElementVersionIdentifier.MainScoresStorageElementsVersion,
                new Version(1, 0), string.Empty));
        }

        public void Dispose()
        {
            File.Delete(m_fileName);
        }

        /// <summary>
        /// Each value's position is cast to FieldType, so the values follow the enum order. For
        /// pipe break that is raw score, weight, then score; the totals put NaN in the first four
        /// positions and the total fifth.
        /// </summary>
        private static void AddScores(IMainScoreResultsStorageElement output, int aspectTypeID, int pipeID, params double[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                output.AddScore(aspectTypeID, pipeID, new PipeAssetPlannerResults((FieldType)i, values[i]));
            }
        }

        [Fact]
        public void ReadsOnePipeValueAt()
        {
            // The callback fills in the read request: GetValueAt reads one aspect field of one
            // pipe into Results.ValueAt.
            IMainScoreResultsStorageElement results = MainScoreFile.Read(m_fileName, ScenarioID, request =>
            {
                request.GetValueType = GetValueReadType.GetValueAt;
                request.AspectTypeID = PipeAssetPlannerConstants.PipeBreakAspectID;
                request.FieldType = FieldType.Score;
                request.ElementId = 2;
            });

            Assert.Equal(100, results.Results.ValueAt);
        }

        [Fact]
        public void ReadsAnAspectFieldForAllPipes()
        {
            Assert.Equal(new Dictionary<int, double> { { 1, 0.5 }, { 2, 2.0 } },
                MainScoreFile.Values(m_fileName, ScenarioID, PipeAssetPlannerConstants.PipeBreakAspectID, FieldType.RawScore));
            Assert.Equal(new Dictionary<int, double> { { 1, 10 }, { 2, 40 } },
                MainScoreFile.Values(m_fileName, ScenarioID, PipeAssetPlannerConstants.TotalPipeScore, FieldType.TotalScore));
        }

        [Fact]
        public void ReadsChosenPipesWithNaNForUnknownOnes()
        {
            IMainScoreResultsStorageElement results = MainScoreFile.Read(m_fileName, ScenarioID, request =>
            {
                // Only the listed pipes are read; pipe 99 was never written and comes back as NaN
                // instead of being left out.
                request.GetValueType = GetValueReadType.GetValuesForElementIDs;
                request.AspectTypeID = PipeAssetPlannerConstants.PipeBreakAspectID;
                request.FieldType = FieldType.Weight;
                request.ElementIds = new HmIDCollection { 2, 99 };
            });

            // Weights read back at float precision, hence 0.4f.
            Assert.Equal(new Dictionary<int, double> { { 2, 0.4f }, { 99, double.NaN } }, results.Results.Values);
        }

        [Fact]
        public void UnknownPipeValueAtIsNaN()
        {
            IMainScoreResultsStorageElement results = MainScoreFile.Read(m_fileName, ScenarioID, request =>
            {
                // FieldType is left unset here, and an unknown pipe still gives NaN rather than an
                // error.
                request.GetValueType = GetValueReadType.GetValueAt;
                request.AspectTypeID = PipeAssetPlannerConstants.PipeBreakAspectID;
                request.ElementId = 99;
            });

            Assert.True(double.IsNaN(results.Results.ValueAt));
        }

        [Fact]
        public void HeaderGivesTheStatisticsStoredAtWrite()
        {
            // Even an empty callback reads the header, and IsRead shows that it was loaded.
            IMainScoreResultsHeader header = MainScoreFile.Read(m_fileName, ScenarioID, request => { }).Header;

            Assert.True(header.IsRead);
            // The minimum and maximum run over the pipes written, whose pipe break scores are 25
            // and 100.
            Assert.Equal(25, header.StatisticFor(PipeAssetPlannerConstants.PipeBreakAspectID, StatisticType.Minimum, FieldType.Score));
            Assert.Equal(100, header.StatisticFor(PipeAssetPlannerConstants.PipeBreakAspectID, StatisticType.Maximum, FieldType.Score));
            Assert.Equal(40, header.StatisticFor(PipeAssetPlannerConstants.TotalPipeScore, StatisticType.Maximum, FieldType.TotalScore));
            // No capacity scores were written, so the capacity statistic is NaN.
            Assert.True(double.IsNaN(header.StatisticFor(PipeAssetPlannerConstants.CapacityAspectID, StatisticType.Maximum, FieldType.Score)));
        }
    }

    public class ResultFileNameTests
    {
        [Fact]
        public void ResultFileLiesBesideTheModelWithoutItsExtension()
        {
            IDomainDataSet dataSet = ModelLoader.Load(Path.Combine("Models", "storage.json"));

            // The name is the model path without its extension, followed by _7_10 with scenario 10
            // last, then the extension.
            Assert.Equal(Path.Combine("Models", "storage_7_10.msr"), ResultFilenameLibrary.ResultFileName(dataSet, 10, StringLibrary.MainScoreFileExtension));
        }

        [Fact]
        public void ServerSourceIsKeptAsItIs()
        {
            // For SqlServer the source is kept whole, ".db" included; for Sqlite its extension is
            // dropped before the IDs are appended.
            Assert.Equal("server/planning.db_3_12.msr", ResultFilenameLibrary.GetFileName("server/planning.db", 3, 12, "msr", ConnectionType.SqlServer));
            Assert.Equal("data/planning_3_12.msr", ResultFilenameLibrary.GetFileName("data/planning.db", 3, 12, "msr", ConnectionType.Sqlite));
        }
    }
}
