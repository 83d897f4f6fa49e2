/*
 * Acts as the host for one main score: it loads the model file through ModelLoader, builds a
 * runner over the data set, and runs the main score twice. Exit code 2 means bad arguments and 1
 * means a fatal engine error. Otherwise it reads the main score's representative scenario ID and
 * derives the result file name from the data set and that ID. PrintResults then reads the file's
 * header once and reads each column separately through MainScoreFile, before printing per-pipe
 * rows and per-aspect statistics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;
using Syrofen.Support.User;
using Syrofen.Water.PipeRenewalPlanner.Calculations;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;

namespace Syrofen.Water.PipeRenewalPlanner.Example
{
    /// <summary>
    /// Plays the modelling platform's part: opens a model, validates and computes a main score,
    /// and prints what the result file holds.
    /// Usage: dotnet run --project example -- &lt;model.json&gt; &lt;mainScoreID&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are accepted; anything else stops here with exit code 2,
            // before the model is loaded.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <model.json> <mainScoreID>");
                return 2;
            }
            // The invariant culture makes the ID parse the same on every machine; a non-numeric ID
            // throws here, since no handler covers this line.
            int mainScoreID = int.Parse(args[1], CultureInfo.InvariantCulture);
            IDomainDataSet dataSet = ModelLoader.Load(args[0]);

            // The using block disposes the runner before the result file is read further down.
            using (PipeAssetPlannerEngineRunner runner = new PipeAssetPlannerEngineRunner(dataSet))
            {
                try
                {
                    // Both calls run the same main score ID, the one passed true printed as
                    // validation and the one passed false as computation. Only an
                    // EngineFatalErrorException, caught below, stops the program before the
                    // results are read.
                    Print("Validation", runner.Run(mainScoreID, true, new NullProgressIndicator()));
                    Print("Computation", runner.Run(mainScoreID, false, new NullProgressIndicator()));
                }
                catch (EngineFatalErrorException exception)
                {
                    // A fatal error prints the exception's notifications and returns 1, so no
                    // result file is opened.
                    Print("Fatal", exception.UserNotifications);
                    return 1;
                }
            }

            // The representative scenario is a field of the main score support element, read
            // through a ReferenceField, whose constructor needs the field as IEditField.
            ReferenceField representativeScenarioField = new ReferenceField((IEditField)dataSet.SupportElementManager(StringLibrary.MainScoreManager)
                .SupportElementField(FieldNames.MainScore.RepresentativeScenarioID));
            // The unboxing cast throws InvalidCastException if the field gives a boxed value that
            // is not an int.
            int scenarioID = (int)representativeScenarioField.GetValue(mainScoreID);
            // The result file is named per data set and representative scenario, so the same
            // scenario ID must be passed to MainScoreFile when reading.
            string fileName = ResultFilenameLibrary.ResultFileName(dataSet, scenarioID, StringLibrary.MainScoreFileExtension);
            PrintResults(fileName, scenarioID);
            return 0;
        }

        /// <summary>
        /// Prints the count first, then each notification by its ToString on its own line, indented
        /// by two spaces; an empty list prints only the count line.
        /// </summary>
        private static void Print(string title, IList<IUserNotification> notifications)
        {
            Console.WriteLine("{0} notifications: {1}", title, notifications.Count);
            foreach (IUserNotification notification in notifications)
            {
                Console.WriteLine("  " + notification);
            }
        }

        private static void PrintResults(string fileName, int scenarioID)
        {
            // The request sets nothing, so this read is used only for its header: the pipe IDs,
            // the aspect type IDs and the statistics printed below.
            IMainScoreResultsHeader header = MainScoreFile.Read(fileName, scenarioID, results => { }).Header;
            Console.WriteLine("Results in {0}", fileName);
            // The widths 6, 7, 10, 8 and 9 match the data rows below, so the columns line up.
            Console.WriteLine("{0,6} {1,7} {2,10} {3,8} {4,9}", "pipe", "aspect", "raw score", "weight", "score");

            // One read per aspect and field, as the platform reads a column of the results.
            Dictionary<string, IDictionary<int, double>> columns = new Dictionary<string, IDictionary<int, double>>();
            // Every aspect is read for every FieldType member, one file read each. For instance, 3
            // aspects and 4 field types give 12 reads.
            foreach (int aspectTypeID in header.AspectTypeIDs)
            {
                foreach (FieldType fieldType in Enum.GetValues(typeof(FieldType)))
                {
                    // Columns are keyed by aspect ID and field type name, for example aspect 5
                    // with Score gives the key "5/Score".
                    columns[aspectTypeID + "/" + fieldType] = MainScoreFile.Values(fileName, scenarioID, aspectTypeID, fieldType);
                }
            }
            foreach (int pipeID in header.PipeIDs)
            {
                foreach (int aspectTypeID in header.AspectTypeIDs)
                {
                    // The total aspect has only a TotalScore column, so its row leaves the raw
                    // score and weight cells blank.
                    if (aspectTypeID == PipeAssetPlannerConstants.TotalPipeScore)
                    {
                        // The dictionary indexer throws KeyNotFoundException when a pipe has no
                        // value in that column.
                        Console.WriteLine("{0,6} {1,7} {2,10} {3,8} {4,9:0.###}", pipeID, "total", "", "",
                            columns[aspectTypeID + "/" + FieldType.TotalScore][pipeID]);
                        continue;
                    }
                    // Every other aspect prints its raw score, weight and score, each with at most
                    // three decimals.
                    Console.WriteLine("{0,6} {1,7} {2,10:0.###} {3,8:0.###} {4,9:0.###}", pipeID, aspectTypeID,
                        columns[aspectTypeID + "/" + FieldType.RawScore][pipeID], columns[aspectTypeID + "/" + FieldType.Weight][pipeID],
                        columns[aspectTypeID + "/" + FieldType.Score][pipeID]);
                }
            }

            Console.WriteLine("Score statistics");
            foreach (int aspectTypeID in header.AspectTypeIDs)
            {
                // The statistic uses the same field the table prints for that aspect: TotalScore
                // for the total and Score for the others.
                FieldType fieldType = aspectTypeID == PipeAssetPlannerConstants.TotalPipeScore ? FieldType.TotalScore : FieldType.Score;
                // The total aspect is labelled "total", and every other aspect is shown by its
                // numeric ID.
                Console.WriteLine("{0,7} min {1:0.###} max {2:0.###}", aspectTypeID == PipeAssetPlannerConstants.TotalPipeScore ? "total" : aspectTypeID.ToString(),
                    header.StatisticFor(aspectTypeID, StatisticType.Minimum, fieldType), header.StatisticFor(aspectTypeID, StatisticType.Maximum, fieldType));
            }
        }
    }
}
