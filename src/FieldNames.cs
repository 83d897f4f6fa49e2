/*
 * Holds the string names under which the runner asks the host for domain fields: main score
 * fields, the columns of its aspect summary collection, the element label and pipe topology
 * fields.
 */
namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Names of the domain fields the runner reads.
    /// </summary>
    public static class FieldNames
    {
        public static class MainScore
        {
            /// <summary>
            /// Names the collection field whose rows are read through the AspectSummary column
            /// names below.
            /// </summary>
            public const string AspectSummaryCollection = "AspectSummaryCollection";
            /// <summary>
            /// The example program reads this field to find which scenario's result file to open.
            /// </summary>
            public const string RepresentativeScenarioID = "MainScore_RepresentativeScenarioID";
        }

        /// <summary>
        /// Columns of the main score's aspect summary collection.
        /// </summary>
        public static class AspectSummary
        {
            public const string UseAspect = "AspectSummaryCollection_UseAspect";
            public const string AspectID = "AspectSummaryCollection_AspectID";
            public const string Weight = "AspectSummaryCollection_Weight";
            public const string SelectionSetID = "AspectSummaryCollection_SelectionSetID";
            public const string ComputeScenario = "AspectSummaryCollection_ComputeScenario";
            public const string ScenarioID = "AspectSummaryCollection_ScenarioID";
        }

        public static class Element
        {
            public const string Label = "Label";
        }

        public static class Pipe
        {
            /// <summary>
            /// The constant's name and its string differ; only the string reaches the host's
            /// lookup.
            /// </summary>
            public const string HtaIsActive = "HMIActiveTopologyIsActive";
            public const string HmiActiveTopologyName = "HMIActiveTopology";
        }
    }
}
