using System;
using Syrofen.Support.Storage;
using Syrofen.Water.PipeRenewalPlanner.Calculations;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;

namespace Syrofen.Water.PipeRenewalPlanner.Example
{
    /// <summary>
    /// Reads a main score result file as the platform does: a header and a results element
    /// built as the runner builds them, with the read asked for set on the results element.
    /// </summary>
    public static class MainScoreFile
    {
        public static IMainScoreResultsStorageElement Read(string fileName, int representativeScenarioID, Action<IMainScoreResultsStorageElement> request)
        {
            PipeAssetPlannerResultsHeaderStorageElement header = new PipeAssetPlannerResultsHeaderStorageElement(
                StringLibrary.MainScoreResultsHeader, Constants.DefaultStorageElementIDs.ResultsHeaderID);
            IMainScoreResultsStorageElement results = new PipeAssetPlannerResultsStorageElement(null, representativeScenarioID, header);
            request(results);
            PipeAssetPlannerOutputStorageManager manager = new PipeAssetPlannerOutputStorageManager(
                new BinaryStorageFileBase(StringLibrary.MainScoreStorageFile, fileName));
            manager.Register(header);
            manager.Register(results);
            try
            {
                manager.Read();
            }
            finally
            {
                manager.Close();
            }
            return results;
        }

        /// <summary>One field of one aspect for every pipe in the file.</summary>
        public static System.Collections.Generic.IDictionary<int, double> Values(string fileName, int representativeScenarioID, int aspectTypeID, FieldType fieldType)
        {
            return Read(fileName, representativeScenarioID, results =>
            {
                results.GetValueType = GetValueReadType.GetValuesAt;
                results.AspectTypeIDs.Add(aspectTypeID);
                results.FieldType = fieldType;
            }).Results.Values;
        }
    }
}
