// Stand-in for the host platform: the domain data model's types (fields, managers, scenarios, schema).
using System.Collections;
using System.Collections.Generic;
using Syrofen.Calculations.Support;
using Syrofen.Support.Support;
using Syrofen.Support.Units;

namespace Syrofen.Domain
{
    public enum ModelingElementType { ModelingElement, Scenario, AlternativeScenario, Support }

    public enum ModelingElementFieldId { Label }

    public enum ComparisonOperator { Equal, GreaterThanOrEqual }

    /// <summary>The values are the alternative type IDs.</summary>
    public enum AlternativeType { Physical = 1, Operational = 2, FireFlow = 3 }

    public interface IField
    {
        object GetValue(int id);
        IDictionary GetValues(HmIDCollection ids);
    }

    public interface IEditField : IField { }

    public interface ISupportElementField : IField { }

    public interface IUnitizedField : IField
    {
        double GetDoubleValue(int id);
        UnitConversionManager.UnitIndex WorkingUnitIndex { get; set; }
    }

    public interface IResultField : IField
    {
        IDictionary GetValuesForElementIDs(HmIDCollection ids, int contextId);
    }

    public interface IResultNonTimeVariantField : IResultField
    {
        object GetValue(int elementId, int contextId);
    }

    public interface IResultTimeVariantField : IResultField { }

    public interface IResultFieldStatistics
    {
        double[] GetStatistics(params StatisticType[] statisticTypes);
    }

    public interface ICollectionFieldListManager
    {
        int Count { get; }
        IField Field(string name);
    }

    /// <summary>Gives the ID that the wrapped field refers to, 0 when it is empty.</summary>
    public class ReferenceField : IField
    {
        private readonly IEditField m_field;

        public ReferenceField(IEditField field)
        {
            m_field = field;
        }

        public object GetValue(int id)
        {
            return m_field.GetValue(id) ?? 0;
        }

        public IDictionary GetValues(HmIDCollection ids)
        {
            return m_field.GetValues(ids);
        }
    }

    public interface IModelingElement
    {
        int Id { get; }
    }

    public interface IEditLabeled
    {
        string Label { get; }
    }

    public interface IScenario : IModelingElement
    {
        int AlternativeID(int alternativeTypeId);
        int AlternativeID(string alternativeTypeName);
        int CalculationOptionsID(string engineName);
    }

    public class ModelingElementCollection : List<IModelingElement>
    {
        public ModelingElementCollection() { }
        public ModelingElementCollection(int capacity) : base(capacity) { }
    }

    public class SortContextCollection { }

    public class FilterContextCollection : List<FilterContext>
    {
        public HmIDCollection IdsToFilter { get; set; }

        public void Add(IField field, ComparisonOperator comparison, object value)
        {
            Add(new FilterContext(field, comparison, value));
        }
    }

    public record FilterContext(IField Field, ComparisonOperator Comparison, object Value);

    public interface IModelingElementManager
    {
        bool Exists(int id);
        IModelingElement Element(int id);
    }

    public interface IElementManager : IModelingElementManager
    {
        int Count { get; }
        HmIDCollection ElementIDs();
        HmIDCollection SelectElementIDs(SortContextCollection sorts, FilterContextCollection filters);
    }

    public interface ISupportElementManager : IElementManager
    {
        IField SupportElementField(string name);
    }

    public interface IDomainElementManager : IElementManager
    {
        IField DomainElementField(string name, string alternativeTypeName);
        IField ModelingElementField(string name);
        IField ResultField(string name, string recordName);
        IField ResultField(string name, string engineName, string recordName);
    }

    public interface IScenarioManager : IElementManager
    {
        int ActiveScenarioID { get; set; }
        IField ResultField(string name, string engineName);
        ICalculationOptionsManager CalculationOptionsManager(string engineName);
    }

    public interface ISelectionSetManager : IElementManager
    {
        IField SelectionSetField(string name);
    }

    public interface IAlternativeManager
    {
        IField SystemRecordField(string name);
    }

    public interface ICalculationOptionsManager
    {
        ISupportElementField CalculationOptionsField(string name);
    }

    public interface IFieldManager
    {
        IField ModelingElementField(string name, ModelingElementType elementType, int fieldId);
        IField SupportElementField(string name, string supportElementTypeName);
        IField ResultField(string name, string engineName, string recordName);
        IField SystemRecordField(string name, int alternativeTypeId);
    }

    public interface IDomainDataSetManager
    {
        object DataSource { get; }
    }

    public interface IAlternativeType
    {
        int Id { get; }
    }

    public class AlternativeTypeCollection : List<IAlternativeType> { }

    public interface ISupportElementType
    {
        int Id { get; }
    }

    public interface IResultFieldType
    {
        int Id { get; }
        string Category { get; set; }
        bool IsTimeVariant { get; set; }
        string Label { get; set; }
        string NumericFormatterName { get; set; }
        void StorageUnit(UnitConversionManager.UnitIndex unit);
    }

    public interface IResultRecordType
    {
        bool FieldTypeExists(string name);
        IResultFieldType AddFieldType(string name, FieldDataType dataType);
        IResultFieldType FieldType(string name);
    }

    public interface IDomainElementType
    {
        void AddResultFieldType(int fieldTypeId);
    }

    public interface INumericalEngineType
    {
        void AddResultFieldType(int fieldTypeId);
    }

    public interface IDomainDataSetType
    {
        object DataSource { get; }
        AlternativeTypeCollection AlternativeTypes();
        IAlternativeType AlternativeType(string name);
        ISupportElementType SupportElementType(string name);
        IResultRecordType ResultRecordType(string name);
        IDomainElementType DomainElementType(int id);
        INumericalEngineType NumericalEngineType(string name);
    }

    public interface IDomainDataSet
    {
        int Id { get; }
        IFieldManager FieldManager { get; }
        IScenarioManager ScenarioManager { get; }
        ISelectionSetManager SelectionSetManager { get; }
        IDomainDataSetManager DomainDataSetManager { get; }
        ISupportElementManager SupportElementManager(string typeName);
        ISupportElementManager SupportElementManager(int typeId);
        IDomainElementManager DomainElementManager(int typeId);
        IAlternativeManager AlternativeManager(string alternativeTypeName);
        IDomainDataSetType DomainDataSetType();
        INumericalEngine NumericalEngine(string name);
        bool Exists(int id);
        int DomainElementTypeID(int id);
    }
}
