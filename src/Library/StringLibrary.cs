namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Library
{
    /// <summary>
    /// Names the runner hands to the host: support element type, storage names, and text keys
    /// for the host's TextManager (each key is its own name).
    /// </summary>
    public static class StringLibrary
    {
        public const string MainScoreManager = "MainScore";
        public const string MainScoreStorageFile = "MainScoreStorageFile";
        public const string MainScoreResultsHeader = "MainScoreResultsHeader";
        // Without a leading dot: ResultFilenameLibrary adds it.
        public const string MainScoreFileExtension = "msr";

        public const string noneWithBrackets = "noneWithBrackets";
        public const string PipeBreakMainScore = "PipeBreakMainScore";
        public const string CriticalityMainScore = "CriticalityMainScore";
        public const string CapacityMainScore = "CapacityMainScore";
        public const string HydraulicMainScore = "HydraulicMainScore";
        public const string ScoreEngineProcessingActivePipes = "ScoreEngineProcessingActivePipes";
        public const string ScoreEngineValidating = "ScoreEngineValidating";
        public const string ScoreEngineValidatingPhysicalActiveTopologyAlternatives = "ScoreEngineValidatingPhysicalActiveTopologyAlternatives";
    }
}
