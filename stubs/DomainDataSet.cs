// Stand-in for the host platform: the in-memory domain data set that a model file fills (see ModelLoader).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syrofen.Calculations.Ams.Domain;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Calculations.Segmentation.Domain;
using Syrofen.Calculations.Support;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Water.PipeBreak.Calculations.Domain;

namespace Syrofen.Domain
{
    /// <summary>
    /// Elements with named field values, engine results keyed by (field, context, element), the
    /// engines' computed and invalid IDs, and the result field types added to the schema.
    /// </summary>
    public class DomainDataSet : IDomainDataSet, IDomainDataSetManager, IDomainDataSetType
    {
        private readonly Dictionary<string, INumericalEngine> m_engines = new Dictionary<string, INumericalEngine>();
        private readonly Dictionary<string, ResultRecordType> m_resultRecordTypes = new Dictionary<string, ResultRecordType>();
        private readonly Dictionary<string, SchemaElementType> m_schemaElementTypes = new Dictionary<string, SchemaElementType>();
        private int m_lastFieldTypeId;

        public DomainDataSet(int id, string modelFile)
        {
            Id = id;
            DataSource = new DataSourceBase(modelFile, ConnectionType.Sqlite);
        }

        public int Id { get; }

        public object DataSource { get; }

        public int ActiveScenarioID { get; set; }

        public Dictionary<int, ModelElement> Elements { get; } = new Dictionary<int, ModelElement>();

        /// <summary>Result values by field name, context ID and element ID.</summary>
        public Dictionary<string, Dictionary<int, Dictionary<int, object>>> Results { get; } = new Dictionary<string, Dictionary<int, Dictionary<int, object>>>();

        /// <summary>The model's "computed" and "invalid" lists, by list and engine name.</summary>
        public Dictionary<string, HashSet<int>> EngineLists { get; } = new Dictionary<string, HashSet<int>>();

        public HashSet<string> TimeVariantFields { get; } = new HashSet<string>();

        public ICollection<int> EngineIDs(string list, string engineName)
        {
            HashSet<int> ids;
            if (!EngineLists.TryGetValue(list + "/" + engineName, out ids))
            {
                ids = new HashSet<int>();
                EngineLists.Add(list + "/" + engineName, ids);
            }
            return ids;
        }

        public object FieldValue(int id, string name)
        {
            ModelElement element;
            object value = null;
            if (Elements.TryGetValue(id, out element))
            {
                element.Fields.TryGetValue(name, out value);
            }
            return AsCollection(value);
        }

        public object ResultValue(string name, int contextId, int elementId)
        {
            Dictionary<int, Dictionary<int, object>> contexts;
            Dictionary<int, object> values;
            object value = null;
            if (Results.TryGetValue(name, out contexts) && contexts.TryGetValue(contextId, out values))
            {
                values.TryGetValue(elementId, out value);
            }
            return AsCollection(value);
        }

        /// <summary>The context that plain result reads use: the active fire flow node, else the active scenario.</summary>
        public int ResultContextID
        {
            get
            {
                int fireFlowID = ((WaterResultDataConnection)NumericalEngine(EpaNetNumericalEngine.Name).ResultDataConnection).ActiveFireFlowID;
                return fireFlowID != 0 ? fireFlowID : ActiveScenarioID;
            }
        }

        private static object AsCollection(object value)
        {
            List<Dictionary<string, object>> rows = value as List<Dictionary<string, object>>;
            return rows == null ? value : new CollectionFieldListManager(rows);
        }

        #region IDomainDataSet

        public IFieldManager FieldManager { get { return new ElementManager(this, null); } }

        public IScenarioManager ScenarioManager { get { return new ElementManager(this, "Scenario"); } }

        public ISelectionSetManager SelectionSetManager { get { return new ElementManager(this, "SelectionSet"); } }

        public IDomainDataSetManager DomainDataSetManager { get { return this; } }

        public ISupportElementManager SupportElementManager(string typeName) { return new ElementManager(this, typeName); }

        public ISupportElementManager SupportElementManager(int typeId) { return new ElementManager(this, typeId.ToString()); }

        public IDomainElementManager DomainElementManager(int typeId) { return new ElementManager(this, typeId.ToString()); }

        public IAlternativeManager AlternativeManager(string alternativeTypeName) { return new ElementManager(this, null); }

        public IDomainDataSetType DomainDataSetType() { return this; }

        public INumericalEngine NumericalEngine(string name)
        {
            INumericalEngine engine;
            if (!m_engines.TryGetValue(name, out engine))
            {
                switch (name)
                {
                    case EpaNetNumericalEngine.Name: engine = new EpaNetNumericalEngine(this); break;
                    case PipeBreakNumericalEngine.Name: engine = new PipeBreakNumericalEngine(this); break;
                    case SegmentationNumericalEngineBase.Name: engine = new SegmentationNumericalEngineBase(this); break;
                    case CriticalityNumericalEngine.Name: engine = new CriticalityNumericalEngine(this); break;
                    default: throw new ArgumentException("No numerical engine named " + name, nameof(name));
                }
                m_engines.Add(name, engine);
            }
            return engine;
        }

        public bool Exists(int id) { return Elements.ContainsKey(id); }

        public int DomainElementTypeID(int id)
        {
            ModelElement element;
            int typeId;
            return Elements.TryGetValue(id, out element) && int.TryParse(element.Type, out typeId) ? typeId : 0;
        }

        #endregion

        #region IDomainDataSetType

        public AlternativeTypeCollection AlternativeTypes()
        {
            AlternativeTypeCollection types = new AlternativeTypeCollection();
            foreach (AlternativeType type in Enum.GetValues(typeof(AlternativeType)))
            {
                types.Add(new TypeID((int)type));
            }
            return types;
        }

        public IAlternativeType AlternativeType(string name)
        {
            return new TypeID((int)Enum.Parse(typeof(AlternativeType), name));
        }

        public ISupportElementType SupportElementType(string name)
        {
            return new TypeID((int)Enum.Parse(typeof(SupportElementType), name));
        }

        public IResultRecordType ResultRecordType(string name)
        {
            ResultRecordType recordType;
            if (!m_resultRecordTypes.TryGetValue(name, out recordType))
            {
                recordType = new ResultRecordType(this);
                m_resultRecordTypes.Add(name, recordType);
            }
            return recordType;
        }

        public IDomainElementType DomainElementType(int id) { return SchemaType("DomainElement/" + id); }

        public INumericalEngineType NumericalEngineType(string name) { return SchemaType("NumericalEngine/" + name); }

        private SchemaElementType SchemaType(string key)
        {
            SchemaElementType type;
            if (!m_schemaElementTypes.TryGetValue(key, out type))
            {
                type = new SchemaElementType();
                m_schemaElementTypes.Add(key, type);
            }
            return type;
        }

        internal int NextFieldTypeId() { return ++m_lastFieldTypeId; }

        #endregion
    }

    /// <summary>One element of the model: its ID, type (a type ID or a name) and field values.</summary>
    public class ModelElement : IScenario, IEditLabeled
    {
        public ModelElement(int id, string type)
        {
            Id = id;
            Type = type;
        }

        public int Id { get; }

        public string Type { get; }

        public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>();

        /// <summary>A scenario's alternative IDs by alternative type name.</summary>
        public Dictionary<string, int> Alternatives { get; } = new Dictionary<string, int>();

        /// <summary>A scenario's calculation options IDs by engine name.</summary>
        public Dictionary<string, int> CalculationOptions { get; } = new Dictionary<string, int>();

        public string Label { get { object label; return Fields.TryGetValue("Label", out label) ? (string)label : null; } }

        public int AlternativeID(int alternativeTypeId) { return AlternativeID(((AlternativeType)alternativeTypeId).ToString()); }

        public int AlternativeID(string alternativeTypeName)
        {
            int id;
            return Alternatives.TryGetValue(alternativeTypeName, out id) ? id : 0;
        }

        public int CalculationOptionsID(string engineName)
        {
            int id;
            return CalculationOptions.TryGetValue(engineName, out id) ? id : 0;
        }
    }

    /// <summary>
    /// Every manager: it enumerates the elements of its type, and hands out fields by name,
    /// which read the same values whichever manager gave them.
    /// </summary>
    public class ElementManager : ISupportElementManager, IDomainElementManager, IScenarioManager, ISelectionSetManager,
        IAlternativeManager, ICalculationOptionsManager, IFieldManager
    {
        private readonly DomainDataSet m_dataSet;
        private readonly string m_type;

        public ElementManager(DomainDataSet dataSet, string type)
        {
            m_dataSet = dataSet;
            m_type = type;
        }

        public int Count { get { return ElementIDs().Count; } }

        public int ActiveScenarioID
        {
            get { return m_dataSet.ActiveScenarioID; }
            set { m_dataSet.ActiveScenarioID = value; }
        }

        public HmIDCollection ElementIDs()
        {
            HmIDCollection ids = new HmIDCollection();
            ids.AddRange(m_dataSet.Elements.Values.Where(element => element.Type == m_type).Select(element => element.Id));
            return ids;
        }

        public bool Exists(int id)
        {
            ModelElement element;
            return m_dataSet.Elements.TryGetValue(id, out element) && element.Type == m_type;
        }

        /// <summary>The element, or null when there is none with that ID.</summary>
        public IModelingElement Element(int id)
        {
            ModelElement element;
            return m_dataSet.Elements.TryGetValue(id, out element) ? element : null;
        }

        /// <summary>The elements (or the given IDs of this type, in their order) for which every filter holds.</summary>
        public HmIDCollection SelectElementIDs(SortContextCollection sorts, FilterContextCollection filters)
        {
            IEnumerable<int> candidates = filters.IdsToFilter == null ? ElementIDs() : filters.IdsToFilter.Where(Exists);
            HmIDCollection ids = new HmIDCollection();
            ids.AddRange(candidates.Where(id => filters.All(filter => Holds(filter, filter.Field.GetValue(id)))));
            return ids;
        }

        private static bool Holds(FilterContext filter, object value)
        {
            if (value == null)
            {
                return false;
            }
            bool numbers = IsNumber(value) && IsNumber(filter.Value);
            if (filter.Comparison == ComparisonOperator.Equal)
            {
                return numbers ? Convert.ToDouble(value) == Convert.ToDouble(filter.Value) : value.Equals(filter.Value);
            }
            return numbers && Convert.ToDouble(value) >= Convert.ToDouble(filter.Value);
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is double || value is float || value.GetType().IsEnum;
        }

        public IField SupportElementField(string name) { return new Field(m_dataSet, name); }

        public IField DomainElementField(string name, string alternativeTypeName) { return new Field(m_dataSet, name); }

        public IField ModelingElementField(string name) { return new Field(m_dataSet, name); }

        public IField SelectionSetField(string name) { return new Field(m_dataSet, name); }

        public IField SystemRecordField(string name) { return new Field(m_dataSet, name); }

        public ISupportElementField CalculationOptionsField(string name) { return new Field(m_dataSet, name); }

        public IField ModelingElementField(string name, ModelingElementType elementType, int fieldId) { return new Field(m_dataSet, name); }

        public IField SupportElementField(string name, string supportElementTypeName) { return new Field(m_dataSet, name); }

        public IField SystemRecordField(string name, int alternativeTypeId) { return new Field(m_dataSet, name); }

        public IField ResultField(string name, string recordName) { return ResultField(m_dataSet, name); }

        public IField ResultField(string name, string engineName, string recordName) { return ResultField(m_dataSet, name); }

        public ICalculationOptionsManager CalculationOptionsManager(string engineName) { return new ElementManager(m_dataSet, null); }

        private static IField ResultField(DomainDataSet dataSet, string name)
        {
            return dataSet.TimeVariantFields.Contains(name) ? new TimeVariantResultField(dataSet, name) : new ResultField(dataSet, name);
        }
    }

    /// <summary>A field found by its name: the value stored under that name on an element.</summary>
    public class Field : IEditField, ISupportElementField, IUnitizedField
    {
        public Field(DomainDataSet dataSet, string name)
        {
            DataSet = dataSet;
            Name = name;
        }

        protected DomainDataSet DataSet { get; }

        protected string Name { get; }

        /// <summary>Kept only: the model states its values in the units the code asks for.</summary>
        public UnitConversionManager.UnitIndex WorkingUnitIndex { get; set; }

        public virtual object GetValue(int id) { return DataSet.FieldValue(id, Name); }

        public IDictionary GetValues(HmIDCollection ids) { return ValueMap(ids, GetValue); }

        public double GetDoubleValue(int id)
        {
            object value = GetValue(id);
            return value == null ? double.NaN : Convert.ToDouble(value);
        }

        protected static HmIDValueMap ValueMap(IEnumerable<int> ids, Func<int, object> read)
        {
            HmIDValueMap values = new HmIDValueMap();
            foreach (int id in ids)
            {
                object value = read(id);
                if (value != null)
                {
                    values[id] = value;
                }
            }
            return values;
        }
    }

    /// <summary>A result field: values keyed by context (scenario, study or fire flow node) and element.</summary>
    public class ResultField : Field, IResultNonTimeVariantField, IResultFieldStatistics
    {
        public ResultField(DomainDataSet dataSet, string name) : base(dataSet, name) { }

        public override object GetValue(int id) { return GetValue(id, DataSet.ResultContextID); }

        public object GetValue(int elementId, int contextId) { return DataSet.ResultValue(Name, contextId, elementId); }

        public IDictionary GetValuesForElementIDs(HmIDCollection ids, int contextId)
        {
            return ValueMap(ids, id => GetValue(id, contextId));
        }

        public double[] GetStatistics(params StatisticType[] statisticTypes)
        {
            Dictionary<int, Dictionary<int, object>> contexts;
            Dictionary<int, object> values;
            List<double> numbers = new List<double>();
            if (DataSet.Results.TryGetValue(Name, out contexts) && contexts.TryGetValue(DataSet.ResultContextID, out values))
            {
                numbers.AddRange(values.Values.Select(Convert.ToDouble));
            }
            return statisticTypes.Select(type => numbers.Count == 0 ? double.NaN
                : type == StatisticType.Minimum ? numbers.Min() : numbers.Max()).ToArray();
        }
    }

    public class TimeVariantResultField : ResultField, IResultTimeVariantField
    {
        public TimeVariantResultField(DomainDataSet dataSet, string name) : base(dataSet, name) { }
    }

    /// <summary>The rows of a collection field; a row field reads its value by row index.</summary>
    public class CollectionFieldListManager : ICollectionFieldListManager
    {
        private readonly List<Dictionary<string, object>> m_rows;

        public CollectionFieldListManager(List<Dictionary<string, object>> rows)
        {
            m_rows = rows;
        }

        public int Count { get { return m_rows.Count; } }

        public IField Field(string name) { return new RowField(m_rows, name); }

        private class RowField : Field
        {
            private readonly List<Dictionary<string, object>> m_rows;

            public RowField(List<Dictionary<string, object>> rows, string name) : base(null, name)
            {
                m_rows = rows;
            }

            public override object GetValue(int row)
            {
                object value;
                return m_rows[row].TryGetValue(Name, out value) ? value : null;
            }
        }
    }

    public class TypeID : IAlternativeType, ISupportElementType
    {
        public TypeID(int id) { Id = id; }

        public int Id { get; }
    }

    /// <summary>The result field types added to a result record type.</summary>
    public class ResultRecordType : IResultRecordType
    {
        private readonly DomainDataSet m_dataSet;
        private readonly Dictionary<string, IResultFieldType> m_fieldTypes = new Dictionary<string, IResultFieldType>();

        public ResultRecordType(DomainDataSet dataSet) { m_dataSet = dataSet; }

        public bool FieldTypeExists(string name) { return m_fieldTypes.ContainsKey(name); }

        public IResultFieldType AddFieldType(string name, FieldDataType dataType)
        {
            IResultFieldType fieldType = new ResultFieldType(m_dataSet.NextFieldTypeId());
            m_fieldTypes.Add(name, fieldType);
            return fieldType;
        }

        public IResultFieldType FieldType(string name) { return m_fieldTypes[name]; }
    }

    public class ResultFieldType : IResultFieldType
    {
        public ResultFieldType(int id) { Id = id; }

        public int Id { get; }
        public string Category { get; set; }
        public bool IsTimeVariant { get; set; }
        public string Label { get; set; }
        public string NumericFormatterName { get; set; }
        public UnitConversionManager.UnitIndex Unit { get; private set; }

        public void StorageUnit(UnitConversionManager.UnitIndex unit) { Unit = unit; }
    }

    /// <summary>A domain element or engine type: the IDs of the result field types added to it.</summary>
    public class SchemaElementType : IDomainElementType, INumericalEngineType
    {
        public List<int> ResultFieldTypeIDs { get; } = new List<int>();

        public void AddResultFieldType(int fieldTypeId) { ResultFieldTypeIDs.Add(fieldTypeId); }
    }
}
