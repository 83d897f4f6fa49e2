namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Storage constants of the main score results file.
    /// </summary>
    public static class Constants
    {
        public static class DefaultStorageElementIDs
        {
            // The storage manager writes elements in ascending ID order and keys them by ID, so
            // the header sorts before, and differs from, the results element's scenario ID.
            public const int ResultsHeaderID = int.MinValue;
        }

        public static class Count
        {
            // The results header and the results element.
            public const int MainScoreElementCount = 2;
        }

        public static class Version
        {
            public const int Major = 1;
            public const int Minor = 0;
            public const int Revision = 0;
            public const int Build = 0;
        }
    }
}
