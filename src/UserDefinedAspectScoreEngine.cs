/*
 * Computes a score for pipes from a user-chosen aspect field, looked up through the
 * MainScoreAspect support element. Validate and ComputeImpl both first reject a missing or unknown
 * aspect ID; Validate also checks the scenario and runs the EpaNetEngine validation. ComputeImpl
 * flags which pipes are in the selection set, resolves the aspect's field and unit, and picks the
 * score collection that matches the field's data type. It then hands everything to
 * ComputeScaledScore and registers RawScore, Weight and Score result fields for the aspect.
 * ComputeAspectScenarioImpl runs the EpaNetEngine for one scenario and reports whether it finished
 * without a fatal engine error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Support.User;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Domain.Water;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
	public class UserDefinedAspectScoreEngine : ScoreEngineBase
	{
		public UserDefinedAspectScoreEngine( int mainScoreID, IDomainDataSet domainDataSet, IProgressIndicator progressIndicator )
			: base( mainScoreID, domainDataSet, progressIndicator )
		{
		}

		/// <summary>
		/// Only asks the EpaNetEngine's result connection whether the scenario already has results;
		/// nothing is computed here.
		/// </summary>
		public override bool HasResults( int scenarioID )
		{
            INumericalEngine numericalEngine = DomainDataSet.NumericalEngine( "EpaNetEngine" );
			return ( numericalEngine.ResultDataConnection.HasResults( scenarioID ) );
		}

        public override void Dispose()
        {
        }
		
		public override IList<IUserNotification> Validate(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID)
		{
			IUserNotification userNotification = null;

			// The checks run in order and only the first failure produces a notification. Zero
			// means no aspect is assigned, a positive ID must exist in the data set, and a
			// negative ID skips the existence check. The same pattern then applies to scenarioID.
			if ( aspectID == 0 )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"ScoreEngineAspectIDNotAssigned",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}
			else if ( aspectID > 0 && !DomainDataSet.Exists( aspectID ) )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"ScoreEngineAspectDoesNotExists",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}
			else if (scenarioID == 0 )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"AspectScenarioNotSelected",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}
			else if ( scenarioID > 0 && !DomainDataSet.Exists( scenarioID ) )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"AspectScenarioDoesNotExist",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}

			// The engine-level scenario validation runs only when every ID check passed. Its
			// errors are appended to UserNotifications and are not assigned to userNotification.
			if ( userNotification != null )
			{
				UserNotifications.Add( userNotification );
			}
			else
			{
				ValidateScenario( scenarioID, true );
			}

			// Because userNotification tracks only the ID checks, this field lookup and the
			// time-variant check still run when ValidateScenario has reported errors.
			if ( userNotification == null )
			{
				ISupportElementManager aspectManager = DomainDataSet.SupportElementManager( "MainScoreAspect" );
				IField aspectManagerField = aspectManager.SupportElementField( "MainScoreAspect_FieldName" );
				IField aspectManagerAlternativeField = aspectManager.SupportElementField( "MainScoreAspect_AlternativeTypeName" );
				IField aspectManagerResultField = aspectManager.SupportElementField( "MainScoreAspect_ResultRecordTypeName" );

				IField aspectField = GetField( aspectID, 
					aspectManagerField,
					aspectManagerAlternativeField,
					aspectManagerResultField );
				ValidateAspectFieldScenarioCalculationType(scenarioID, aspectID, aspectField);
			}
			// Returns the same UserNotifications list that the checks above added to, not a copy.
			return UserNotifications;
		}

		protected override bool ComputeAspectScenarioImpl( int aspectID, int scenarioID, string scenarioLabel )
		{
			bool recordTimeSeries = false;

			// One task with a single step, and the step is counted only after Run returns
			// normally.
			ProgressIndicator.AddTask( TextManager.Current[ "ScoreEngine_ComputingScenario", new string[] { scenarioLabel } ] );
			ProgressIndicator.IncrementTask();

			ProgressIndicator.BeginTask( 1 );

            ActiveNumericalEngine = DomainDataSet.NumericalEngine("EpaNetEngine") as IWaterNumericalEngine;

			ModelingElementCollection modelingElementCollection = new ModelingElementCollection();
			modelingElementCollection.Add(DomainDataSet.ScenarioManager.Element(scenarioID));

			// Handlers are attached only for this run. The finally block detaches them, closes the
			// scenario's result connection, clears ActiveNumericalEngine and ends the task,
			// whether the run succeeded, hit a fatal engine error or threw anything else.
			try
			{
                ((IWaterNumericalEngine)ActiveNumericalEngine).EngineLoadFinished += new EventHandler(ActiveNumericalEngine_EngineLoadFinished);
				ActiveNumericalEngine.CalculationStepProgress += new CalculationStepProgressEventHandler( ActiveNumericalEngine_CalculationStepProgress );

				ActiveNumericalEngine.Run( modelingElementCollection );

				ProgressIndicator.IncrementStep();

				recordTimeSeries = true;
			}
			catch ( EngineFatalErrorException )
			{
				// A fatal engine error is absorbed and reported as false; any other exception
				// propagates once the finally block has run.
				recordTimeSeries = false;
			}
			finally
			{
                ((IWaterNumericalEngine)ActiveNumericalEngine).EngineLoadFinished -= new EventHandler(ActiveNumericalEngine_EngineLoadFinished);
				// Detaching with a new delegate instance works because delegates compare equal
				// when they refer to the same method on the same object.
				ActiveNumericalEngine.CalculationStepProgress -= new CalculationStepProgressEventHandler( ActiveNumericalEngine_CalculationStepProgress );

				ActiveNumericalEngine.ResultDataConnection.Close( scenarioID );

				ActiveNumericalEngine = null;

				ProgressIndicator.EndTask();
			}

			return recordTimeSeries;
		}

		protected override void ComputeImpl(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario , int scenarioID, IMainScoreResultsStorageElement output)
		{
			IUserNotification userNotification = null;

			// These are the same aspect checks as in Validate, but a failure aborts the
			// computation by throwing instead of adding a notification. The scenario ID is not
			// checked here.
			if ( aspectID == 0 )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"ScoreEngineAspectIDNotAssigned",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}
			else if ( aspectID > 0 && !DomainDataSet.Exists( aspectID ) )
			{
				userNotification = new CalculationUserNotification( 151,
					NotificationLevel.Error,
					"ScoreEngineAspectDoesNotExists",
					"MainScoreValidation",
					base.MainScoreID,
					string.Empty,
					scenarioID );
			}

			if ( userNotification != null )
			{
				throw new EngineFatalErrorException( userNotification );
			}

			// The map starts with every pipe GetPipeIDs returns for selection set 0, each set to
			// false, and then the pipes of the chosen selection set are flagged true. For pipes
			// 10, 11 and 12 with selection {11}, the map ends as 10 false, 11 true, 12 false. The
			// indexer assignment also adds any selection pipe missing from the first list.
			HmIDCollection pipesCollection = GetPipeIDs( scenarioID, 0, false, double.NaN );
			IDictionary<int, bool> isSelectionSetMap = DictionaryLibrary.NewDictionary<int, bool>( pipesCollection.Count );
			for ( int i = 0; i < pipesCollection.Count; ++i )
			{
				isSelectionSetMap.Add( pipesCollection[ i ], false );
			}
			HmIDCollection selectionPipesCollection = GetPipeIDs( scenarioID, selectionSetID, false, double.NaN );
			for ( int i = 0; i < selectionPipesCollection.Count; ++i )
			{
				isSelectionSetMap[ selectionPipesCollection[ i ] ] = true;
			}

			// Both ID collections are disposed in the finally block once scoring has finished or
			// failed.
			try
			{
				ISupportElementManager aspectManager = DomainDataSet.SupportElementManager( "MainScoreAspect" );
				IField aspectManagerField = aspectManager.SupportElementField( "MainScoreAspect_FieldName" );
				IField aspectManagerAlternativeField = aspectManager.SupportElementField( "MainScoreAspect_AlternativeTypeName" );
				IField aspectManagerResultField = aspectManager.SupportElementField( "MainScoreAspect_ResultRecordTypeName" );

				IField aspectField = GetField(aspectID, 
					aspectManagerField,
					aspectManagerAlternativeField,
					aspectManagerResultField );

				IField storageUnitIndex = aspectManager.SupportElementField( "MainScoreAspect_FieldStorageUnitIndex" );
				IField aspectProvidedField = aspectManager.SupportElementField( "MainScoreAspect_FieldDataType" );
				// For unitized aspects the field is switched to the aspect's stored unit, so its
				// values are read in that unit.
				int providedFieldDataType = (int)aspectProvidedField.GetValue( aspectID );
				if ( providedFieldDataType == (int) FieldDataType.Unitized )
				{
					( (IUnitizedField) aspectField ).WorkingUnitIndex = (UnitConversionManager.UnitIndex) storageUnitIndex.GetValue(
						aspectID );
				}

				IUnitizedField aboveRangeScoreProvidedField = DomainDataSet.FieldManager.SupportElementField(
					"MainScoreAspect_AboveRangeScore", "MainScoreAspect" ) as IUnitizedField;
				// The above-range score and the collection score field are both read in
				// integerUnit, which is also the unit passed to ComputeScaledScore.
				aboveRangeScoreProvidedField.WorkingUnitIndex = (UnitConversionManager.UnitIndex) UnitConversionManager.Index.integerUnit;


				string scoreCollectionValueField = string.Empty;
				string scoreCollectionAspectField = string.Empty;
				string scoreCollectionScoreField = string.Empty;

				// Picks the score collection that matches the field's data type, with Text and
				// Memo sharing one collection. A data type not listed here leaves all three names
				// empty.
				switch ( (FieldDataType) aspectProvidedField.GetValue( aspectID ) )
				{
					case FieldDataType.Boolean:
						scoreCollectionAspectField = "BooleanScoreCollection";
						scoreCollectionValueField = "BooleanScoreCollection_Value";
						scoreCollectionScoreField = "BooleanScoreCollection_Score";
						break;
					case FieldDataType.Date:
						scoreCollectionAspectField = "DateTimeScoreCollection";
						scoreCollectionValueField = "DateTimeScoreCollection_Value";
						scoreCollectionScoreField = "DateTimeScoreCollection_Score";
						break;
					case FieldDataType.Enumerated:
						scoreCollectionAspectField = "EnumeratedScoreCollection";
						scoreCollectionValueField = "EnumeratedScoreCollection_Value";
						scoreCollectionScoreField = "EnumeratedScoreCollection_Score";
						break;
					case FieldDataType.Integer:
						scoreCollectionAspectField = "IntegerScoreCollection";
						scoreCollectionValueField = "IntegerScoreCollection_Value";
						scoreCollectionScoreField = "IntegerScoreCollection_Score";
						break;
					case FieldDataType.Unitized:
						scoreCollectionAspectField = "UnitizedScoreCollection";
						scoreCollectionValueField = "UnitizedScoreCollection_Value";
						scoreCollectionScoreField = "UnitizedScoreCollection_Score";
						break;
					case FieldDataType.Text:
					case FieldDataType.Memo:
						scoreCollectionAspectField = "TextScoreCollection";
						scoreCollectionValueField = "TextScoreCollection_Value";
						scoreCollectionScoreField = "TextScoreCollection_Score";
						break;
					case FieldDataType.Reference:
						scoreCollectionAspectField = "ReferenceScoreCollection";
						scoreCollectionValueField = "ReferenceScoreCollection_Value";
						scoreCollectionScoreField = "ReferenceScoreCollection_Score";
						break;
				}

				IField aspectCollection = DomainDataSet.FieldManager.SupportElementField( scoreCollectionAspectField , "MainScoreAspect" );
				ICollectionFieldListManager aspectCollectionField = (ICollectionFieldListManager) aspectCollection.GetValue( aspectID );

				// Despite its name, this handle is the collection's score field, and it is read in
				// integerUnit.
				IUnitizedField aspectCollectionValueField = aspectCollectionField.Field( scoreCollectionScoreField ) as IUnitizedField;
				aspectCollectionValueField.WorkingUnitIndex = (UnitConversionManager.UnitIndex) UnitConversionManager.Index.integerUnit;

				// Aspect values are fetched only for pipes in the selection set.
				// ComputeScaledScore still receives the full pipe collection together with the
				// selection flags.
				IDictionary providedValuesMap = aspectField.GetValues( selectionPipesCollection );
				ValidateAspectFieldScenarioCalculationType(scenarioID, aspectID, aspectField);
				ComputeScaledScore(aspectID, weight, 
					pipesCollection, 
					providedValuesMap, 
					output, 
					(FieldDataType) aspectProvidedField.GetValue( aspectID ), 
					aboveRangeScoreProvidedField, 
					aspectCollectionField, 
					scoreCollectionValueField, 
					scoreCollectionScoreField, 
					(UnitConversionManager.UnitIndex) UnitConversionManager.Index.integerUnit , 
					isSelectionSetMap);

				// Result fields are registered only after scoring returns, so if
				// ComputeScaledScore throws, none are added.
				CreateUserDefinedAspectResultFields(aspectID, aspectField);

			}
			finally
			{
				Syrofen.Support.Library.DisposeLibrary.SafeDispose<HmIDCollection>( ref selectionPipesCollection );
				Syrofen.Support.Library.DisposeLibrary.SafeDispose<HmIDCollection>( ref pipesCollection );
			}
		}
		private void ValidateAspectFieldScenarioCalculationType(int scenarioID, int aspectID, IField aspectField)
		{
			// Applies only to time-variant result fields with an existing positive scenario. For
			// an extended period simulation it adds an information notice, keyed by aspectID
			// rather than MainScoreID, without stopping the run.
			if (aspectField is IResultTimeVariantField
				&& scenarioID > 0 && DomainDataSet.Exists(scenarioID))
			{
				ICalculationOptionsManager calcOptionsMgr = DomainDataSet.ScenarioManager.CalculationOptionsManager( "EpaNetEngine" );
				IScenario scenario = DomainDataSet.ScenarioManager.Element(scenarioID) as IScenario;
				int calcOptionsID = scenario.CalculationOptionsID("EpaNetEngine");
				IField calcOptionsTimeAnalysisField = calcOptionsMgr.CalculationOptionsField("TimeAnalysisType");
				EpaNetEngine_TimeAnalysisTypeEnum calcType = (EpaNetEngine_TimeAnalysisTypeEnum)calcOptionsTimeAnalysisField.GetValue(calcOptionsID);
				if (calcType == EpaNetEngine_TimeAnalysisTypeEnum.ExtendedPeriodSimulation)
				{
					IUserNotification userNotification = new CalculationUserNotification(150,
						NotificationLevel.Information,
						"userDefinedScoreEngine_EPSScenarioTimeVariantFieldInfo",
						"MainScoreValidation",
						aspectID,
						string.Empty,
						scenarioID);
					this.UserNotifications.Add(userNotification);
				}
			}
		}

		private void CreateUserDefinedAspectResultFields(int aspectID, IField aspectField)
		{
			 // All three field additions happen inside one schema edit, and EndSchemaEdit sits in
			 // the finally block so the edit is closed even if an addition throws.
			 try
			{
				 ((Syrofen.Domain.ModelingObjects.DataSourceBase) DomainDataSet.DomainDataSetType().DataSource).BeginSchemaEdit();
				 IDomainDataSetType dataSetType = DomainDataSet.DomainDataSetType();
				 INumericalEngineType numericalEngineType = dataSetType.NumericalEngineType("MainScoreNumericalEngine");
				 IResultRecordType mainScoreResultRecordType = dataSetType.ResultRecordType("MainScoreResults");

				 // The aspect's Label value supplies the aspect text shown in each result field's
				 // label.
				 IField labelField = DomainDataSet.FieldManager.ModelingElementField("Label", ModelingElementType.ModelingElement, (int)ModelingElementFieldId.Label);

				 // Raw Score
				 string fieldName = "MainScoreResults_CustomAspect_" + aspectID.ToString() + "_RawScore";
				 AddAspectResultField( mainScoreResultRecordType, 
					 fieldName, 
					 "scoreformatter", 
					 ( UnitConversionManager.UnitIndex ) UnitConversionManager.Index.integerUnit, 
					 (string) labelField.GetValue( aspectID ), 
					 "CustomAspectRawScore" );

				 // Weight
				 fieldName = "MainScoreResults_CustomAspect_" + aspectID.ToString() + "_Weight";
				 AddAspectResultField( mainScoreResultRecordType, 
					 fieldName, 
					 "weightformatter", 
					 ( UnitConversionManager.UnitIndex ) UnitConversionManager.Index.integerUnit, 
					 (string) labelField.GetValue( aspectID ), 
					 "CustomAspectWeight" );

				 // Score
				 fieldName = "MainScoreResults_CustomAspect_" + aspectID.ToString() + "_Score";
				 AddAspectResultField( mainScoreResultRecordType, 
					 fieldName, 
					 "scoreformatter", 
					 ( UnitConversionManager.UnitIndex ) UnitConversionManager.Index.integerUnit, 
					 (string) labelField.GetValue( aspectID ), 
					 "CustomAspectScore" );
			}
			finally
			 {
				((Syrofen.Domain.ModelingObjects.DataSourceBase) DomainDataSet.DomainDataSetType().DataSource).EndSchemaEdit();
			}
		}

		/// <summary>
		/// Validate aSpecificScenarioID with model calculation engine.
		/// Scores can't expect results (exception).
		/// </summary>
		protected override bool  ValidateScenario(int scenarioID, bool isValidating)
		{
			// Outside validation this returns true without consulting the engine.
			if (!isValidating)
			{
				return true;
			}

			bool reportErrors = false;

            IWaterNumericalEngine model = DomainDataSet.NumericalEngine("EpaNetEngine") as IWaterNumericalEngine;

			ModelingElementCollection modelingElementCollection = new ModelingElementCollection();
			modelingElementCollection.Add(DomainDataSet.ScenarioManager.Element(scenarioID));

			try
			{
				// Success is signalled by returning true. A fatal validation error copies the
				// engine's notifications into UserNotifications and returns false, and that copy
				// relies on UserNotifications being a List<IUserNotification>.
				model.Validate(modelingElementCollection);
				reportErrors = true;
			}
			catch (EngineFatalErrorException e)
			{
                ((List<IUserNotification>) this.UserNotifications).AddRange(e.UserNotifications);
				reportErrors = false;
			}
			return reportErrors;
		}


		private void AddAspectResultField(IResultRecordType mainScoreResultRecordType, string fieldName, string formatterName,
			UnitConversionManager.UnitIndex storageUnit, string aspectLabel, string prefix)
		{
			// A new field is created as unitized and not time-variant and is given its formatter
			// and storage unit. It is then registered with both the MainScoreDomainElement type
			// and the MainScoreNumericalEngine type.
			if (!mainScoreResultRecordType.FieldTypeExists(fieldName))
			{
				IResultFieldType fieldType = (IResultFieldType) mainScoreResultRecordType.AddFieldType( fieldName, FieldDataType.Unitized);
				fieldType.Category = TextManager.Current[ "MainScoreResults" ];
				fieldType.IsTimeVariant = false;

				// The label is the CustomAspectLabel text, filled with the localized prefix text
				// and the aspect label as its two arguments.
				fieldType.Label = TextManager.Current["CustomAspectLabel", new string[]{ TextManager.Current[prefix], aspectLabel }];
				fieldType.NumericFormatterName = formatterName;
				fieldType.StorageUnit(storageUnit);
				fieldType.NumericFormatterName = formatterName;
				IDomainElementType domainElementType = DomainDataSet.DomainDataSetType().DomainElementType((int)DomainElementId.MainScoreDomainElement);
				domainElementType.AddResultFieldType( fieldType.Id );
				INumericalEngineType numericalEngineType = DomainDataSet.DomainDataSetType().NumericalEngineType("MainScoreNumericalEngine");
				numericalEngineType.AddResultFieldType(fieldType.Id);
			}
			else
			{
				// For an existing field only the category and label are refreshed, so a renamed
				// aspect updates its labels while the formatter, storage unit and registrations
				// stay as first created.
				IResultFieldType fieldType = (IResultFieldType) mainScoreResultRecordType.FieldType( fieldName );
				fieldType.Category = TextManager.Current[ "MainScoreResults" ];
				fieldType.Label = TextManager.Current[ "CustomAspectLabel", new string[]{ TextManager.Current[ prefix ], aspectLabel } ];
			}
		}

		/// <summary>
		/// Resolves the aspect's field from three stored strings. A non-empty alternative type name
		/// selects a domain element field of that alternative; otherwise a non-empty result record
		/// name selects a result field; otherwise a plain modeling element field is used. Null and
		/// empty strings are treated alike.
		/// </summary>
		private IField GetField( int aspectID, IField fieldNameField, IField alternativeTypeNameField, IField resultRecordNameField )
		{
			string fieldName = (string) fieldNameField.GetValue( aspectID );
			string alternativeTypeName = (string) alternativeTypeNameField.GetValue( aspectID );
			string resultRecordName = (string) resultRecordNameField.GetValue( aspectID );

			IDomainElementManager domainElementManager = DomainDataSet.DomainElementManager( (int) DomainElementId.MainScoreDomainElement ) ;
			IField field = null;
			if ( alternativeTypeName != null && alternativeTypeName != string.Empty )
			{
				field = domainElementManager.DomainElementField( fieldName, alternativeTypeName );
			}
			else if ( alternativeTypeName == null || alternativeTypeName == string.Empty )
			{
				if ( resultRecordName != null && resultRecordName != string.Empty )
				{
					field = domainElementManager.ResultField( fieldName, resultRecordName );
				}
				else
				{
					field = domainElementManager.ModelingElementField( fieldName );
				}
			}
			return field;
		}
	}
}
