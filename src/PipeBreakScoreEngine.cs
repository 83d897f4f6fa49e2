/*
 * Scores pipes by the weighted break rate that the pipe break numerical engine produces, and is
 * one of the score engines built on the shared base class. Validation looks for the single type
 * 153 support element whose representative scenario field equals the scenario, then asks the
 * engine to validate that element. Once validation has run, a flag makes later calls skip the
 * check. Computing runs the engine on that element while the scenario is temporarily made active.
 * Scoring then reads the maximum weighted break rate and either scales each pipe's rate against it
 * or passes the rates to the base class's class-break scoring when the main score uses a custom
 * scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syrofen.Domain;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Support.User;
using Syrofen.Water.PipeBreak.Calculations;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;
using Syrofen.Calculations.Support;
using Syrofen.Water.PipeBreak.Calculations.Domain;
using Syrofen.Support.Library;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
   /// <summary>
   /// This class computes the Main Score based on pipe break results.
   /// </summary>
   public class PipeBreakScoreEngine:ScoreEngineBase
   {
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="mainScoreID">ID of the main score the engine is computing</param>
      /// <param name="domainDataSet">Domain data used in the calculations</param>
      /// <param name="progressIndicator">Used to update UI when calculations are running</param>
      public PipeBreakScoreEngine( int mainScoreID, Syrofen.Domain.IDomainDataSet domainDataSet,
                                   Syrofen.Support.User.IProgressIndicator progressIndicator )
         : base( mainScoreID, domainDataSet, progressIndicator )
      {
      }

      /// <summary>
      /// Holds nothing to release; the ID collections this engine selects are disposed in the
      /// methods that create them.
      /// </summary>
      public override void Dispose()
      {
      }

      public override bool HasResults( int scenarioID )
      {
         // The engine is looked up by name, and its result data connection answers whether this
         // scenario has stored results.
         INumericalEngine engine = DomainDataSet.NumericalEngine( "PipeBreakNumericalEngine" );
         return engine.ResultDataConnection.HasResults( scenarioID );
      }

      public override IList<IUserNotification> Validate( int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID )
      {
         // Only scenarioID is used; passing true makes a missing analysis queue an error instead
         // of throwing. The returned list is shared and may already hold notifications from
         // earlier calls.
         ValidateScenario( scenarioID, true );
         return UserNotifications;
      }

      protected override bool ScenarioHasResults( int scenarioID )
      {
         // Overrides the base default, which checks the EpaNetEngine, so ComputeImpl tests for
         // pipe break results instead.
         return HasResults( scenarioID );
      }

      protected override bool ValidateScenario( int scenarioID, bool isValidating )
      {
         // After a completed validation this returns true whatever the earlier outcome was, so
         // ComputeAspectScenario and ComputeAspectScore do not repeat engine validation.
         if ( ScenarioValidated == true )
         {
            return true;
         }

         bool boolIsValid = false;

         // Selects the type 153 support elements whose representative scenario field equals
         // scenarioID.
         ISupportElementManager manager = DomainDataSet.SupportElementManager( 153 );
         IField field = manager.SupportElementField( "PipeBreakAnalysis_RepresentativeScenarioID" );
         FilterContextCollection filterCollection = new FilterContextCollection();
         filterCollection.Add( field, ComparisonOperator.Equal, scenarioID );
         HmIDCollection ids = null;
         try
         {
            ids = ( HmIDCollection ) manager.SelectElementIDs( new SortContextCollection(), filterCollection );
            // Zero matches and more than one match both take the else branch and are reported as
            // an invalid scenario.
            if ( ids.Count == 1 )
            {
               IPipeBreakAnalysisNumericalEngine engine = ( IPipeBreakAnalysisNumericalEngine ) DomainDataSet.NumericalEngine( "PipeBreakNumericalEngine" );
               // The engine receives a delegate that returns this engine's progress indicator.
               engine.Initialize( GetProgressIndicator, false );

               try
               {
                  IModelingElement element = manager.Element( ids[0] );
                  // A problem surfaces as EngineFatalErrorException; reaching the next line means
                  // the element passed.
                  engine.Validate( element );
                  boolIsValid = true;
               }
               catch ( EngineFatalErrorException engineFatalErrorException )
               {
                  ( ( List<IUserNotification> ) UserNotifications ).AddRange( engineFatalErrorException.UserNotifications );

                  // All notifications are kept, but only Error-level ones make the scenario
                  // invalid; for example, two warnings and no errors leave count at 0 and the
                  // result valid.
                  int count = 0;
                  for ( int i = 0; i < engineFatalErrorException.UserNotifications.Length; i++ )
                  {
                     if ( engineFatalErrorException.UserNotifications[i].Level == NotificationLevel.Error )
                     {
                        count++;
                     }
                  }
                  boolIsValid = ( count == 0 );
               }
            }
            else
            {
               IUserNotification notification = new CalculationUserNotification( 151, NotificationLevel.Error,
                                                            "MainScorePIpeBreakInvalidScenario", "MainScoreValidation", MainScoreID,
                                                            string.Empty, scenarioID );

               boolIsValid = false;
               // In validation mode the error is queued; otherwise it is thrown, so
               // ComputeAspectScenario and ComputeAspectScore stop with this notification.
               if ( isValidating == true )
               {
                  UserNotifications.Add( notification );
               }
               else
               {
                  throw new EngineFatalErrorException( new IUserNotification[] { notification } );
               }
            }
         }
         finally
         {
            // The selected IDs are disposed on every path, including the throw above.
            DisposeLibrary.SafeDispose( ref ids );
         }

         // Not reached when the else branch throws, so the flag stays false in that case and the
         // next call validates again.
         ScenarioValidated = true;
         return boolIsValid;
      }

      protected override bool ComputeAspectScenarioImpl( int aspectID, int scenarioID, string scenarioLabel )
      {
         ISupportElementManager manager = DomainDataSet.SupportElementManager( 153 );
         IField field = manager.SupportElementField( "PipeBreakAnalysis_RepresentativeScenarioID" );
         FilterContextCollection filterCollection = new FilterContextCollection();
         filterCollection.Add( field, ComparisonOperator.Equal, scenarioID );
         HmIDCollection ids = null;
         bool returnValue = false;

         IPipeBreakAnalysisNumericalEngine engine = DomainDataSet.NumericalEngine( "PipeBreakNumericalEngine" ) as IPipeBreakAnalysisNumericalEngine;
         engine.Initialize( GetProgressIndicator, false );

         // The active scenario is switched to scenarioID for the run and restored in the finally
         // block, even if Run throws.
         int currentActiveScenarioID = DomainDataSet.ScenarioManager.ActiveScenarioID;
         try
         {
            DomainDataSet.ScenarioManager.ActiveScenarioID = scenarioID;
            ids = ( HmIDCollection ) manager.SelectElementIDs( new SortContextCollection(), filterCollection );
            // With no single matching analysis, false is returned and the base
            // ComputeAspectScenario then raises the failed-aspect error.
            if ( ids.Count == 1 )
            {
               ModelingElementCollection selectionSet = new ModelingElementCollection();
               selectionSet.Add( manager.Element( ids[0] ) );
               engine.Run( selectionSet );
               returnValue = true;
            }
         }
         catch ( EngineWarningsException engineWarningsException )
         {
            ( ( List<IUserNotification> ) UserNotifications ).AddRange( engineWarningsException.UserNotifications );

            // Warnings are kept in the notification list, but the run still counts as successful;
            // other exceptions propagate after the finally block.
            returnValue = true;

         }
         finally
         {
            DomainDataSet.ScenarioManager.ActiveScenarioID = currentActiveScenarioID;
            DisposeLibrary.SafeDispose( ref ids );
         }

         return returnValue;
      }

      protected override void ComputeImpl( int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID, IMainScoreResultsStorageElement output )
      {
         // Without stored results nothing is written to output.
         if ( ScenarioHasResults( scenarioID ) == true )
         {
            HmIDCollection allPipeIDs = null;
            HmIDCollection activePipeIDs = null;

            INumericalEngine engine = DomainDataSet.NumericalEngine( "PipeBreakNumericalEngine" );
            // Two progress tasks are registered up front; only the first is begun and stepped in
            // this method.
            ProgressIndicator.AddTask( TextManager.Current["PipeBreakScoreEngine_GetPipeIDs"] );
            ProgressIndicator.AddTask( TextManager.Current["PipeBreakScoreEngine_ProcessPipeBreakResults"] );
            try
            {
               ProgressIndicator.IncrementTask();
               ProgressIndicator.BeginTask( 1 );
               // The pipes come from the selection set (0 means the whole network), restricted to
               // active topology, with no diameter limit because NaN is passed.
               activePipeIDs = GetPipeIDs( scenarioID, selectionSetID, false, Double.NaN );
               ProgressIndicator.IncrementStep();
               ProgressIndicator.EndTask();

               IDomainElementManager manager = DomainDataSet.DomainElementManager( 69 );
               IResultNonTimeVariantField field = manager.ResultField( "PipeBreakResults_WeightedBreakRate",
                                                                            "PipeBreakNumericalEngine",
                                                                            "PipeBreakResults" ) as IResultNonTimeVariantField;
               IResultFieldStatistics statistics = field as IResultFieldStatistics;
               double[] values = statistics.GetStatistics(StatisticType.Minimum,StatisticType.Maximum);
               // Statistics come back in the order requested, so index 1 is the maximum. It is
               // taken from the field statistics, not from activePipeIDs.
               double maximum = values[1];

               IField useCustomScale = DomainDataSet.FieldManager.SupportElementField( "MainScore_UseCustomPipeBreakScale", "MainScore" );
               if ( ( bool ) useCustomScale.GetValue( MainScoreID ) == false )
               {
                  // With the default scale every active pipe in the network gets rows, and pipes
                  // outside the selection set receive NaN values.
                  allPipeIDs = GetPipeIDs( scenarioID, 0, false, Double.NaN );
                  ComputePipeBreakScore( weight, output, activePipeIDs, allPipeIDs, maximum );
               }
               else
               {
                  ComputeScaledPipeBreakScore( weight, output, activePipeIDs, maximum );
               }
            }
            finally
            {
               // The result connection is closed and both ID collections are disposed even if
               // scoring throws.
               engine.ResultDataConnection.Close( scenarioID );
               DisposeLibrary.SafeDispose( ref allPipeIDs );
               DisposeLibrary.SafeDispose( ref activePipeIDs );
            }
         }

      }

      private void ComputePipeBreakScore( double weight, IMainScoreResultsStorageElement output, 
                                          HmIDCollection activePipeIDs, HmIDCollection allPipeIDs, 
                                          double maximumBreakRate )
      {
         IResultNonTimeVariantField field = DomainDataSet.FieldManager.ResultField( "PipeBreakResults_WeightedBreakRate",
                                                                                          "PipeBreakNumericalEngine",
                                                                                          "PipeBreakResults" ) as IResultNonTimeVariantField;
         // Values are fetched only for the selected pipes, so only those pipes are found in
         // dataMap.
         IHmIDToDoubleDictionary dataMap = ( IHmIDToDoubleDictionary ) field.GetValues( activePipeIDs );
         for ( int i = 0; i < allPipeIDs.Count; i++ )
         {
            int pipeID = allPipeIDs[i];
            double rawScore = Double.NaN;
            double score = Double.NaN;
            double weightUsed = Double.NaN;
            // A pipe scores as a percentage of the largest rate; for example, with a maximum of
            // 4.0, a rate of 1.0 gives 25 and the pipe at the maximum gives 100. Unselected pipes
            // keep NaN for all three values.
            if ( dataMap.Contains( pipeID ) == true )
            {
               rawScore = dataMap[pipeID];
               score = ( 100.0 * ( rawScore / maximumBreakRate ) );
               weightUsed = weight;
            }

            // Aspect -1 is used for this main score, and each pipe receives three entries: raw
            // score, weight and score.
            output.AddScore( -1,
                              pipeID,
                              new PipeAssetPlannerResults( FieldType.RawScore, rawScore ) );
            output.AddScore( -1,
                              pipeID,
                              new PipeAssetPlannerResults( FieldType.Weight, weightUsed ) );
            output.AddScore( -1,
                              pipeID,
                              new PipeAssetPlannerResults( FieldType.Score, score ) );
         }
      }

      /// <summary>
      /// Passed to engine.Initialize so the numerical engine reports through this engine's
      /// indicator.
      /// </summary>
      private IProgressIndicator GetProgressIndicator()
      {
         return ProgressIndicator;
      }

      private void ComputeScaledPipeBreakScore( double weight, IMainScoreResultsStorageElement output, 
                                                HmIDCollection pipeIDs, double maximumBreakRate )
      {
         // The above-range score is read unitless for pipes whose rate matches no class row.
         IUnitizedField aboveRangeScoreField = DomainDataSet.FieldManager.SupportElementField( "MainScore_PipeBreakAboveRangeScore", "MainScore" ) as IUnitizedField;
         aboveRangeScoreField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Unitless;

         IField scoreCollectionField = DomainDataSet.FieldManager.SupportElementField( "PipeBreakScoreCollection", "MainScore" );
         ICollectionFieldListManager scoreCollectionManager = ( ICollectionFieldListManager ) scoreCollectionField.GetValue( MainScoreID );
         IUnitizedField compareValueField = scoreCollectionManager.Field( "PipeBreakScoreCollection_BreakRate" ) as IUnitizedField;
         IUnitizedField scoreField = scoreCollectionManager.Field( "PipeBreakScoreCollection_Score" ) as IUnitizedField;
         // The class-break rates are read per year, the same unit passed for comparison with the
         // results below.
         compareValueField.WorkingUnitIndex = UnitConversionManager.UnitIndex.PerTime_PerYear;
         scoreField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Unitless;

         IResultNonTimeVariantField field = DomainDataSet.FieldManager.ResultField( "PipeBreakResults_WeightedBreakRate",
                                                                                          "PipeBreakNumericalEngine",
                                                                                          "PipeBreakResults" ) as IResultNonTimeVariantField;
         IDictionary pipeBreakResultsMap = field.GetValues( pipeIDs );
         // Each pipe takes the first row whose break rate exceeds its own rate by more than a 1e-6
         // relative margin. With rows 1.0→20 and 2.0→60, a rate of 1.5 scores 60, while 2.5
         // matches no row and takes the above-range score. Because aspect -1 is negative, the raw
         // score is the rate itself, and the null map means every pipe is scored.
         ComputeScaledScore( -1, weight, pipeIDs, pipeBreakResultsMap,
                             output, FieldDataType.Double, aboveRangeScoreField,
                             scoreCollectionManager, 
                             "PipeBreakScoreCollection_BreakRate",
                             "PipeBreakScoreCollection_Score", 
                             UnitConversionManager.UnitIndex.PerTime_PerYear, null );
      }

      //When the engine is validating we need to validate only one scenario
      //We use this flag so that the scenario is only validated once even if the ComputeAspectScenario and
      //ComputeAspectScore are called.
      private bool ScenarioValidated
      {
         get
         {
            return m_boolScenarioValidated;
         }
         set
         {
            m_boolScenarioValidated = value;
         }
      }

      /// <summary>
      /// Stays false until ValidateScenario finishes without throwing; nothing in this class clears
      /// it.
      /// </summary>
      private bool m_boolScenarioValidated;
   }
}
