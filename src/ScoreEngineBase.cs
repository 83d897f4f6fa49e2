using System;
using System.Collections;
using System.Collections.Generic;
using Syrofen.Domain;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Water.PipeRenewalPlanner.Calculations.Output;
using Syrofen.Support.User;
using Syrofen.Calculations.Support;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
   /// <summary>
   /// This abstract class provides the scoring logic used by all the score engines.
   /// </summary>
   public abstract class ScoreEngineBase : IScoreEngine, IDisposable
   {
      /// <summary>
      /// Checks if the computations have been performed for the given scenario.
      /// </summary>
      /// <param name="scenarioID">The scenario ide to be checked.</param>
      /// <returns>true if the computations have been performed.false otherwise.</returns>
      public abstract bool HasResults( int scenarioID );

      /// <summary>
      /// Releases all resources and memory associated with this instance.
      /// </summary>
      public abstract void Dispose();

      /// <summary>
      /// Validates the score engine to ensure that it is ready to computer.  An IList<IUserNotification> of all messages 
      /// is returned from this method.
      /// </summary>
      /// <param name="aspectID">ID of the aspect being computed.</param>
      /// <param name="representativeScenarioID">The representative Scenario ID of the main score being computed.</param>
      /// <param name="selectionSetID">
      /// The selection set ID of the main score being computed. If any element in this set is not
      /// supported by the this score engine, a warning is generated.
      /// </param>
      /// <param name="weight">The weight of the main score being computed.</param>
      /// <param name="computeScenario">The MainScore "ComputeScenario" field value.</param>
      /// <param name="scenarioID">The scenario ID being computed.</param>
      /// <returns> An IList<IUserNotification> of all messages.</returns>
      public abstract IList<IUserNotification> Validate( int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID );

      /// <summary>
      /// Computes the engine output for the particular aspect and a scenario.
      /// </summary>
      /// <param name="aspectID">The aspect ID for the engine being computed.</param>
      /// <param name="scenarioID">The scenario ID to compute.</param>
      /// <param name="scenarioLabel">The scenario label of scenario ID to compute.</param>
      /// <returns>true if the computation was successful, false otherwise.</returns>
      public bool ComputeAspectScenario( int aspectID, int scenarioID, string scenarioLabel )
      {
         // Returns false only when validation fails; a failed compute throws from
         // CreateFailedComputeAspectUserNotification instead of returning.
         bool bComputed = false;
         try
         {
            // The false flag makes a missing scenario throw rather than queue a message.
            if ( ValidateScenario( scenarioID, false ) == true )
            {
               if ( ComputeAspectScenarioImpl( aspectID, scenarioID, scenarioLabel ) == false )
               {
                  CreateFailedComputeAspectUserNotification( aspectID, scenarioID );
               }
               bComputed = true;
            }
         }
         finally
         {
            // The active engine reference is cleared on every exit, including exceptions.
            ActiveNumericalEngine = null;
         }

         return bComputed;

      }

      /// <summary>
      /// Computes the engine output for the given aspect for the representative scenario based on the scneario ID passed in
      /// </summary>
      /// <param name="aspectID">The score aspect being computed.</param>
      /// <param name="representativeScenarioID">The Representative scenario ID of the main score being computed.</param>
      /// <param name="selectionSetID">
      /// The selection set ID of the main score being computed. If any element in this set is not
      /// supported by the score engine being computed, a warning is generated.
      /// </param>
      /// <param name="weight">The weight of the main score being computed.</param>
      /// <param name="computeScenario">The MainScore "ComputeScenario" field value.</param>
      /// <param name="scenarioID">
      /// The scenario the results should be computed for. This is normally the same as the representative
      /// scenario ID unless the main score is configured to compute individual scenario values.
      /// </param>
      /// <param name="output">IPipeRenewalPlannerResults output from the computation, will contain 
      /// the raw score, weight and score for each pipe for the given aspect ID.</param>
      public void ComputeAspectScore( int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID, IMainScoreResultsStorageElement output )
      {
         // Validation with false throws on a missing analysis, so ComputeImpl only runs for a
         // scenario that passed or was already marked validated.
         if ( ValidateScenario( scenarioID, false ) == true )
         {
            ComputeImpl( aspectID, representativeScenarioID, selectionSetID, weight, computeScenario, scenarioID, output );
         }
      }

      public IList<IUserNotification> UserNotifications
      {
         get
         {
            // The list is created lazily and always as a List, which derived classes depend on
            // when they cast it to add ranges.
            if ( m_listUserNotifications == null )
            {
               m_listUserNotifications = new List<IUserNotification>();
            }

            return m_listUserNotifications;
         }
      }

      #region Constructor
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="mainScoreID">ID of the main score the engine is computing</param>
      /// <param name="domainDataSet">Domain data used in the calculations</param>
      /// <param name="progressIndicator">Used to update UI when calculations are running</param>
      public ScoreEngineBase(int mainScoreID, IDomainDataSet domainDataSet, IProgressIndicator progressIndicator)
      {
         m_intMainScoreID = mainScoreID;
         m_domainDataSet = domainDataSet;
         m_progressIndicator = progressIndicator;
      }
      #endregion

      #region Implementation
      /// <summary>
      /// Creates a message stating that the Aspect scenario calculation failed.
      /// </summary>
      /// <param name="aspectID">Aspect that failed to compute.</param>
      /// <param name="scenarioID">Scenario ID that failed to compute.</param>
      protected virtual void CreateFailedComputeAspectUserNotification( int aspectID, int scenarioID )
      {
         // Negative IDs map to the built-in main score labels; other IDs are read as support
         // element labels.
         string aspect = GetAspectLabel( aspectID );

         IUserNotification message = new CalculationUserNotification(  2,
                                                                      NotificationLevel.Error,
                                                                      "AspectScenarioFailedToCompute",
                                                                      "ScoreEngine",
                                                                      scenarioID,
                                                                      string.Empty,
                                                                      scenarioID,
                                                                      new object[] { aspect },
                                                                      new Unit[] { Unit.None },
                                                                      new string[] { string.Empty },
                                                                      -1 );
         // This method always throws, so the caller never goes past it.
         throw new EngineFatalErrorException( new IUserNotification[] { message } );
      }

      protected abstract bool ComputeAspectScenarioImpl( int aspectID, int scenarioID, string scenarioLabel );

      protected virtual bool ScenarioHasResults( int scenarioID )
      {
         INumericalEngine engine = DomainDataSet.NumericalEngine( "EpaNetEngine" );
         return engine.ResultDataConnection.HasResults( scenarioID );
      }

      /// <summary>
      /// Checks if the engine configuration is valid.
      /// </summary>
      /// <param name="scenarioID">Scenario ID being computed.</param>
      /// <param name="isValidating"> flag to indicate if messages should be displayed.
      /// True if messages should be added to the message queue,
      /// False if messages should be displayed immediately.</param>
      /// <returns>true if the engine is valid, false otherwise.</returns>
      protected abstract bool ValidateScenario( int scenarioID, bool isValidating );

      /// <summary>
      /// Computes the pipe score given a weight.
      /// </summary>
      /// <param name="aspectID">ID of the aspect to call</param>
      /// <param name="representativeScenarioID">Representative Scenario ID</param>
      /// <param name="selectionSetID">Selection Set ID</param>
      /// <param name="weight">Weight to use</param>
      /// <param name="computeScenario">True if the Scenario should be computed.</param>
      /// <param name="scenarioID">Scenario ID to use</param>
      /// <param name="output">Output interface to store the results.</param>
      protected abstract void ComputeImpl( int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID, IMainScoreResultsStorageElement output );

      /// <summary>
      /// Computes the score of the pipes that have been scaled to a custom scale for the class breaks defined by the user.
      /// </summary>
      /// <param name="aspectTypeID">Aspect Type</param>
      /// <param name="weight">Weight of the aspect(set by the user: 0 - 100)</param>
      /// <param name="pipeIDs">Ids of pipes that are to be scored</param>
      /// <param name="pipeResultsMap">Map containing the pipe ID's and the compare value such as Flow, Demand, PressureHead, or ImpactLevel</param>
      /// <param name="output">IPipeRenewalPlannerResults storage interface</param>
      /// <param name="fieldDataType">FieldDataType of the compare value</param>
      /// <param name="aboveRangeScoreField">Score Field if the compare value does not match any of the user defined class break value</param>
      /// <param name="scoreCollection">Collection field name,  example: MainScore_FlowScoreCollection</param>
      /// <param name="compareValueFieldName">Example: FlowScoreCollection_FlowMaximum, ImpactLevelScoreCollection_ImpactLevel</param>
      /// <param name="scoreFieldName">Example: FlowScoreCollection_Score, DemandScoreCollection_Score</param>
      /// <param name="compareValueWorkingUnit">Workign Unit of the compareValueField</param>
      /// <param name="pipeIDMap">Map to determine if a given pipe should be scored.  If null, all pipes will be scored.</param>
      protected void ComputeScaledScore( int aspectTypeID, double weight, HmIDCollection pipeIDs, IDictionary pipeResultsMap,
                                         IMainScoreResultsStorageElement output, FieldDataType fieldDataType, IUnitizedField aboveRangeScoreField,
                                         ICollectionFieldListManager scoreCollection, string compareValueFieldName, 
                                         string scoreFieldName, UnitConversionManager.UnitIndex compareValueWorkingUnit,
                                         IDictionary<int,bool> pipeIDMap )
      {
         // Working units are set on the scale fields before reading, so the class break values and
         // scores come back in the units the caller compares against.
         IField compareValueField = scoreCollection.Field( compareValueFieldName );
         IUnitizedField scoreField = scoreCollection.Field( scoreFieldName ) as IUnitizedField;
         scoreField.WorkingUnitIndex = UnitConversionManager.UnitIndex.Unitless;
         if ( compareValueField is IUnitizedField )
         {
            ( ( IUnitizedField ) compareValueField ).WorkingUnitIndex = compareValueWorkingUnit;
         }

         ProgressIndicator.AddTask( TextManager.Current["ScoreEngine_ComputingCustomScale"] );
         ProgressIndicator.IncrementTask();
         ProgressIndicator.BeginTask( pipeIDs.Count );
         try
         {
            for ( int i = 0; i < pipeIDs.Count; i++ )
            {

               int pipeID = pipeIDs[i];

               //Increment progress indicator
               object compareValue = pipeResultsMap[pipeID];
               // Step once per pipe; BeginTask above was sized to pipeIDs.Count.
               ProgressIndicator.IncrementStep();

               bool isFound = false;
               bool isIDMapped = true;

               // if the pipeID is not in the pipeIDMap or if it is false, then we should not score the pipe.
               // this occurs when the pipe does not have enough data available to be scored.
               if ( pipeIDMap != null )
               {
                  // A pipe missing from the map, or mapped to false, gets NaN rows instead of a
                  // score.
                  if ( pipeIDMap.ContainsKey( pipeID ) == false )
                  {
                     isIDMapped = false;
                  }
                  else if ( pipeIDMap[pipeID] == false )
                  {
                     isIDMapped = false;
                  }
               }

               if ( isIDMapped )
               {
                  // Scale rows are checked in stored order and the first match wins, so rows
                  // should rise in value for a double scale.
                  for ( int j = 0; j < scoreCollection.Count; j++ )
                  {
                     object val = compareValueField.GetValue( j );

                     //Compute the score based on user defined criteria for the scale.  
                     //the fieldDataType determines how to interpret the values as the
                     //user may have provided a value in a time field, a boolean field, etc.
                     if ( IsCorrectMapping( fieldDataType, compareValue, val ) )
                     {
                        double score = scoreField.GetDoubleValue( j );
                        // For the built-in aspects (negative IDs) a double value is kept as the
                        // raw score; the scale only decides the score.
                        if ( ( compareValue is double ) && ( aspectTypeID < 0 ) )
                        {
                           score = ( double ) compareValue;
                        }
                        output.AddScore( aspectTypeID,
                                          pipeID,
                                          new PipeAssetPlannerResults( FieldType.RawScore, score ) );
                        output.AddScore( aspectTypeID,
                                          pipeID,
                                          new PipeAssetPlannerResults( FieldType.Weight, weight ) );
                        output.AddScore( aspectTypeID,
                                          pipeID,
                                          new PipeAssetPlannerResults( FieldType.Score, scoreField.GetDoubleValue( j ) ) );
                        isFound = true;
                        break;
                     }
                  }

                  // A value above every row, or one that matches none, takes the above-range score
                  // of this main score, or of the user-defined aspect (a positive ID) on its own field.
                  if ( isFound == false )
                  {
                     //If the above criteria fails to determine the score for a pipe,
                     //we will assign the score for the "Any" value.  
                     double anyScore = aboveRangeScoreField.GetDoubleValue( aspectTypeID > 0 ? aspectTypeID : MainScoreID );
                     if ( ( compareValue is double ) && ( aspectTypeID < 0 ) )
                     {
                        anyScore = ( double ) compareValue;
                     }
                     output.AddScore( aspectTypeID,
                                       pipeID,
                                       new PipeAssetPlannerResults( FieldType.RawScore,
                                                                     anyScore ) );
                     output.AddScore( aspectTypeID,
                                       pipeID,
                                       new PipeAssetPlannerResults( FieldType.Weight, weight ) );
                     output.AddScore( aspectTypeID,
                                       pipeID,
                                       new PipeAssetPlannerResults( FieldType.Score,
                                                                     aboveRangeScoreField.GetDoubleValue( aspectTypeID > 0 ? aspectTypeID : MainScoreID ) ) );
                  }
               }
               else //Set Calculation to NaN
               {
                  output.AddScore( aspectTypeID,
                                    pipeID,
                                    new PipeAssetPlannerResults( FieldType.RawScore,
                                                                  Double.NaN ) );
                  output.AddScore( aspectTypeID,
                                    pipeID,
                                    new PipeAssetPlannerResults( FieldType.Weight, Double.NaN ) );
                  output.AddScore( aspectTypeID,
                                    pipeID,
                                    new PipeAssetPlannerResults( FieldType.Score, Double.NaN ) );
               }
            } // End of the for each loop on pipeIDs
         }
         finally
         {
            // The task is ended even if scoring throws, so the progress display stays balanced.
            ProgressIndicator.EndTask();
         }
      }

      /// <summary>
      /// Checks if the user defined value of the scale has been exceeded or not.
      /// </summary>
      /// <param name="fieldDataType">FieldDataType of the value and compareValue</param>
      /// <param name="value">Input value to be compared</param>
      /// <param name="compareValue">Value of the compare object</param>
      /// <returns>True if the value falls within the defined region of the range</returns>
      protected bool IsCorrectMapping( FieldDataType fieldDataType, object value, object compareValue )
      {
         switch ( fieldDataType )
         {
            case FieldDataType.DateTime:
               System.DateTime time = Convert.ToDateTime( value );
               System.DateTime compareTo = Convert.ToDateTime( compareValue );
               return ( time.ToOADate() <= compareTo.ToOADate() );
            case FieldDataType.Double:
               // A tolerance of a millionth of the break value makes a value equal to the break
               // fall into the next row. For example, against 10 the limit is 9.99999, so 10
               // itself does not match.
               return ( ( double ) value <= ( ( double ) compareValue - Math.Abs( ( double ) compareValue ) * 0.000001 ) );
            case FieldDataType.Boolean:
               // A value of the wrong type never matches and falls out of the switch to false.
               if ( value is bool )
               {
                  return ( ( bool ) value == ( bool ) compareValue );
               }
               break;
            case FieldDataType.String:
            case FieldDataType.ElementName:
               if ( value is string )
               {
                  return ( ( string ) value == ( string ) compareValue );
               }
               break;
            case FieldDataType.Integer:
            case FieldDataType.ElementID:
            case FieldDataType.AlternativeID:
               if ( value is int )
               {
                  return ( ( int ) value == ( int ) compareValue );
               }
               break;
         }
         return false;
      }

      /// <summary>
      /// Returns the PipeIds that need to be scored based on the selection set
      /// </summary>
      /// <param name="scenarioID">Scenario ID to compute</param>
      /// <param name="selectionSetID">Selection Set ID to use</param>
      /// <param name="isValidating">Flag to denote if we are only validating the selection.</param>
      /// <param name="minimumDiameter">Minimum pipe diameter in millimetres, or NaN to use all diameters.</param>
      /// <returns>HmIDCollection of the pipes that need to be scored.</returns>
      protected HmIDCollection GetPipeIDs( int scenarioID, int selectionSetID, bool isValidating, double minimumDiameter )
      {
         IDomainElementManager pipeElementManager = DomainDataSet.DomainElementManager( 69 );

         //If we're doing the whole network
         if ( selectionSetID == 0 )
         {
            return FilterPipeIDs( pipeElementManager.ElementIDs(), minimumDiameter );
         }

         //If we are using a set
         ISelectionSetManager selectionSetManager = DomainDataSet.SelectionSetManager;
         HmIDCollection pipeIDs = null;
         // Negative IDs and deleted sets fall back to the whole network.
         if ( ( selectionSetID > 0 ) && selectionSetManager.Exists( selectionSetID ) == true )
         {
            IField field = selectionSetManager.SelectionSetField( "SelectionSetElementIDs" );
            HmIDCollection selectionSetIds = (HmIDCollection) field.GetValue( selectionSetID );
            pipeIDs = new HmIDCollection( selectionSetIds.Count );
            for ( int i = 0; i < selectionSetIds.Count; i++ )
            {
               // Only elements of type 69 are kept, since a selection set can hold other kinds of
               // element.
               if ( DomainDataSet.DomainElementTypeID( selectionSetIds[i] ) == 69 )
               {
                  pipeIDs.Add( selectionSetIds[i] );
               }
            }
            pipeIDs = FilterPipeIDs( pipeIDs, minimumDiameter );
         }
         //Selection Set does not exist, add a warning and use the whole network
         else
         {
            // The warning is added once per selection set ID so that repeated calls do not
            // duplicate it.
            if ( UserNotificationMap.ContainsKey(  selectionSetID ) == false )
            {
               IUserNotification notification = new CalculationUserNotification(  151,
                                                                                  NotificationLevel.Warning,
                                                                                  "ScoreEngineDeletedSelectionSetAllElementsUsed",
                                                                                  "MainScoreValidation",
                                                                                  MainScoreID,
                                                                                  string.Empty,
                                                                                  scenarioID );

               UserNotifications.Add( notification );
               UserNotificationMap.Add(  selectionSetID, notification );

            }
            pipeIDs = FilterPipeIDs( pipeElementManager.ElementIDs(), minimumDiameter );
         }

         return pipeIDs;
      }

      protected HmIDCollection FilterPipeIDs( HmIDCollection pipeIDs, double minimumDiameter )
      {
         IDomainElementManager pipeElementManager = DomainDataSet.DomainElementManager( 69 );
         FilterContextCollection filterCollection = new FilterContextCollection();
         IField activeTopologyField = pipeElementManager.DomainElementField( "HMIActiveTopologyIsActive",
                                                                              "HMIActiveTopology" );
         // Pipes that are not active in the topology are always dropped.
         filterCollection.Add( activeTopologyField, ComparisonOperator.Equal, true );

         if ( double.IsNaN( minimumDiameter ) == false )
         {
            IField physicalPipeDiameterField = pipeElementManager.DomainElementField( "Physical_PipeDiameter",
                                                                                       "Physical" );
            ( ( IUnitizedField ) physicalPipeDiameterField ).WorkingUnitIndex = UnitConversionManager.UnitIndex.Length_MM;
            filterCollection.Add( physicalPipeDiameterField, ComparisonOperator.GreaterThanOrEqual, minimumDiameter );
         }


         // The filter is limited to the given IDs and does not search the whole table.
         filterCollection.IdsToFilter = pipeIDs;
         return ( HmIDCollection ) pipeElementManager.SelectElementIDs( new SortContextCollection(), filterCollection );
      }

      /// <summary>
      /// Gets a mapping between all pipe IDs and active pipe IDs.
      /// </summary>
      /// <param name="allPipeIDs">All pipe IDs</param>
      /// <param name="pipeIDs">Active pipe IDs</param>
      /// <returns>Mapping between all pipe IDs and active pipe IDs</returns>
      protected IDictionary<int, bool> GetPipeIDMap( HmIDCollection allPipeIDs, HmIDCollection pipeIDs )
      {
         // Active pipes are added first as true, so a pipe in both lists stays true; other pipes
         // become false.
         IDictionary<int, bool> map = DictionaryLibrary.NewDictionary<int, bool>( allPipeIDs.Count );

         for ( int i = 0; i < pipeIDs.Count; i++ )
         {
            map.Add( pipeIDs[i], true );
         }

         for ( int i = 0; i < allPipeIDs.Count; i++ )
         {
            if ( map.ContainsKey( allPipeIDs[i] ) == false )
            {
               map.Add( allPipeIDs[i], false );
            }
         }

         return map;

      }

      protected object GetSystemRecordValue( IScenario scenario, string alternativeTypeName, string fieldName )
      {
         int alternativeTypeID = DomainDataSet.DomainDataSetType().AlternativeType( alternativeTypeName ).Id;
         int alternativeID = scenario.AlternativeID( alternativeTypeID );
         IField field = DomainDataSet.FieldManager.SystemRecordField( fieldName, alternativeTypeID );
         return field.GetValue( alternativeID );
      }

      /// <summary>
      /// Gets a collection of warning and error related to the engine.
      /// </summary>
      private IList<IUserNotification> m_listUserNotifications;

      protected IProgressIndicator ProgressIndicator
      {
         get
         {
            return m_progressIndicator;
         }
      }

      /// <summary>
      /// Active numerical engine
      /// </summary>
      protected INumericalEngine ActiveNumericalEngine
      {
         get
         {
            return m_engineActive;
         }
         set
         {
            m_engineActive = value;
         }
      }

      protected string GetAspectLabel( int aspectID )
      {
         string aspect;
         switch ( aspectID )
         {
            case -1:
               aspect = TextManager.Current["PipeBreakMainScore"];
               break;
            case -2:
               aspect = TextManager.Current["CriticalityMainScore"];
               break;
            case -3:
               aspect = TextManager.Current["CapacityMainScore"];
               break;
            case -4:
               aspect = TextManager.Current["HydraulicMainScore"];
               break;
            default:
               IField labelField = DomainDataSet.FieldManager.ModelingElementField( "Label", ModelingElementType.Support, 0 );
               aspect = ( string ) labelField.GetValue( aspectID );
               break;
         }
         return ( aspect );
      }

      private IDictionary<int, IUserNotification> UserNotificationMap
      {
         get
         {
            if ( m_userNotificationMap == null )
            {
               m_userNotificationMap = new Dictionary<int, IUserNotification>();
            }

            return m_userNotificationMap;
         }
      }


      protected IDomainDataSet DomainDataSet
      {
         get
         {
            return m_domainDataSet;
         }
      }

      protected int MainScoreID
      {
         get
         {
            return m_intMainScoreID;
         }
      }
      #endregion

      #region Delegates/Events
      /// <summary>
      /// Delegate used to update the progress indicator
      /// </summary>
      protected void ActiveNumericalEngine_EngineLoadFinished( Object sender, EventArgs e )
      {
         //This event is defined on all hydraulic engines, so it is important that we do not tamper with the progress on other engines.
         if ( ActiveNumericalEngine is IWaterNumericalEngine )
         {
            ProgressIndicator.BeginTask( ( ( IWaterNumericalEngine ) ActiveNumericalEngine ).NumberOfFireFlowNodes );
         }
      }

      /// <summary>
      /// Delegate used to update the progress indicator
      /// </summary>
      protected void ActiveNumericalEngine_CalculationStepProgress( Object sender, CalculationStepProgressEventArgs e )
      {
         ProgressIndicator.IncrementStep();
      }
      #endregion

      #region Fields
      private IDomainDataSet m_domainDataSet;
      private IDictionary<int, IUserNotification> m_userNotificationMap;

      /// <summary>
      /// Id of the Main Score being calculated
      /// </summary>
      private int m_intMainScoreID;
      private IProgressIndicator m_progressIndicator;
      private INumericalEngine m_engineActive;
      #endregion
   }
}
