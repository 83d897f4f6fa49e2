/*
 * Gives each test its own copy of the example network model: it copies the model file into a
 * unique temporary folder and loads it. Tests then edit the main score's aspect rows and element
 * fields, run the engine runner on main score 100, and read stored fields back from the result
 * file written beside the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syrofen.Domain;
using Syrofen.Support.User;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;
using Syrofen.Water.PipeRenewalPlanner.Example;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Tests
{
    /// <summary>
    /// tests/Models/network.json loaded from a folder of its own, so that each test's result file
    /// lies beside its own copy. Main score 100, representative scenario 10.
    /// </summary>
    internal class TestModel
    {
        public const int MainScoreID = 100;
        public const int ScenarioID = 10;

        public TestModel()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pipe-renewal-planner-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            ModelFile = Path.Combine(folder, "network.json");
            // The source path is relative, so it resolves against the current directory.
            File.Copy(Path.Combine("Models", "network.json"), ModelFile);
            DataSet = ModelLoader.Load(ModelFile);
        }

        public string ModelFile { get; }

        public DomainDataSet DataSet { get; }

        public string ResultFileName
        {
            get { return ResultFilenameLibrary.ResultFileName(DataSet, ScenarioID, StringLibrary.MainScoreFileExtension); }
        }

        /// <summary>The main score's aspect summary rows: 0 pipe break, 1 criticality, 2 capacity, 3 hydraulic risk, 4 aspect 200.</summary>
        public List<Dictionary<string, object>> Rows
        {
            // The cast returns the list held inside the data set, not a copy, so edits through
            // Rows change what the runner sees.
            get { return (List<Dictionary<string, object>>)DataSet.Elements[MainScoreID].Fields["AspectSummaryCollection"]; }
        }

        public void UseOnly(params int[] rows)
        {
            for (int row = 0; row < Rows.Count; row++)
            {
                // Rows not listed are switched off, so UseOnly with no arguments turns every row
                // off.
                Rows[row]["AspectSummaryCollection_UseAspect"] = rows.Contains(row);
            }
        }

        public void Set(int elementID, string fieldName, object value)
        {
            DataSet.Elements[elementID].Fields[fieldName] = value;
        }

        public IList<IUserNotification> Run(bool isValidating)
        {
            // A new runner is created and disposed for each call.
            using (PipeAssetPlannerEngineRunner runner = new PipeAssetPlannerEngineRunner(DataSet))
            {
                return runner.Run(MainScoreID, isValidating, new NullProgressIndicator());
            }
        }

        /// <summary>One stored field of an aspect, by pipe.</summary>
        public IDictionary<int, double> Stored(int aspectTypeID, FieldType fieldType)
        {
            // This always reads scenario 10's result file, so call it only after a Run that wrote
            // one.
            return MainScoreFile.Values(ResultFileName, ScenarioID, aspectTypeID, fieldType);
        }

        public static bool Has(IEnumerable<IUserNotification> notifications, string messageKey)
        {
            // The message key is taken as the second space-separated word of each notification's
            // text.
            return notifications.Any(notification => notification.ToString().Split(' ')[1] == messageKey);
        }
    }
}
