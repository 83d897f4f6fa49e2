using System;
using Syrofen.Support.Storage;
using Syrofen.Calculations.Support;
using Syrofen.Support.Support;
using Syrofen.Support.Library;
using Syrofen.Support.User;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Library;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Domain;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    /// <summary>
    /// Members are numbered 0, 1, 2 and then 4. The storage element's Read ignores GetStatistics.
    /// </summary>
    public enum GetValueReadType
    {
        GetValueAt,
        GetValuesAt,
        GetValuesForElementIDs,
        GetStatistics = 4
    }

    /// <summary>
    /// The integer values double as positions in each pipe's results list and as field block
    /// indexes in the stored layout, so reordering members changes both.
    /// </summary>
    public enum FieldType
    {
        RawScore,
        Weight,
        Score,
        TotalScore
    }

    public enum CapacityScoreType
    {
        Velocity,
        HeadlossGradient
    }

    /// <summary>
    /// Constants that are specific to building segment results and attribute matrix
    /// </summary>
    public struct PipeAssetPlannerConstants
    {
        //**************************** Aspect Type IDS *********************** 
        //These match the defintoin on the client side, they're an attempt 
        //to make the code base easier to understand.

        public const int PipeBreakAspectID = -1;
        public const int CriticalityAspectiD = -2;
        public const int CapacityAspectID = -3;
        public const int HydraulicRiskAspectID = -4;
        public const int TotalPipeScore = -5;
        public const int PredefinedAspectCount= 4;
        //******************************************************************
    }



    public enum MainScoreValidationkeys
    {
        AspectScenarioDoesNotExist,
        AspectScenarioNotSelected,
        Capacity_ScenarioNotFireFlow = 100,
        Capacity_InvalidFireFlowAuxResultsType = 101
    }

    public delegate IProgressIndicator ProgressIndicatorDelegate();
}
