/*
 * Holds the message keys and the validation context used to build the runner's notifications. Each
 * error key's string equals its constant name, so a key can be found from either.
 */
namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Message keys and contexts of the runner's notifications.
    /// </summary>
    public static class MessageTokens
    {
        public static class ErrorID
        {
            public const string MainScoreRepresentativeScenarioNotAssigned = "MainScoreRepresentativeScenarioNotAssigned";
            public const string MainScoreRepresentativeScenarioDoesNotExist = "MainScoreRepresentativeScenarioDoesNotExist";
            public const string MainScoreMismatchedScenarios = "MainScoreMismatchedScenarios";
            public const string ScoreEngineAspectScenarioNoresults = "ScoreEngineAspectScenarioNoresults";
            public const string HydraulicRiskResultsNotAvailable = "HydraulicRiskResultsNotAvailable";
            public const string TotalWeightDoesNotEqualOne = "TotalWeightDoesNotEqualOne";
        }

        public static class Context
        {
            /// <summary>
            /// Groups the notifications raised while validating a main score.
            /// </summary>
            public const string MainScoreValidation = "MainScoreValidation";
        }
    }
}
