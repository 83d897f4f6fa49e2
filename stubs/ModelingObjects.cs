// Stand-in for the host platform: its modelling objects (data source, element type IDs, water model keys).
using System.IO;

namespace Syrofen.Domain.ModelingObjects
{
    public enum ConnectionType { Sqlite, SqlServer }

    public enum ConnectionProperty { DataSource, ConnectionType }

    public interface IDataSourceConnection
    {
        object GetConnectionProperty(ConnectionProperty property);
    }

    public static class ConnectionPropertyHelper
    {
        public static string GetFileNameWithNoDatabaseExtension(string fileName, ConnectionType connectionType)
        {
            return Path.ChangeExtension(fileName, null);
        }
    }

    /// <summary>The data source of a data set: here the model file, a file database.</summary>
    public class DataSourceBase : IDataSourceConnection
    {
        private readonly string m_fileName;
        private readonly ConnectionType m_connectionType;

        public DataSourceBase(string fileName, ConnectionType connectionType)
        {
            m_fileName = fileName;
            m_connectionType = connectionType;
        }

        public object GetConnectionProperty(ConnectionProperty property)
        {
            return property == ConnectionProperty.DataSource ? m_fileName : m_connectionType;
        }

        // The stand-in's schema (DomainDataSet) takes edits at any time, so these only mark the bracket.
        public void BeginSchemaEdit() { }

        public void EndSchemaEdit() { }
    }

    public static class ElementTypes
    {
        public const int CriticalityStudy = 64;
        /// <summary>Pipe length results are kept per pipe, so their manager enumerates the pipes.</summary>
        public const int IdahoPipeLengthResults = 69;
    }
}

namespace Syrofen.Domain.ModelingObjects.Water
{
    public enum NumericalEngineEnum { EpaNetEngine }

    public enum SupportElementType { MainScore = 151 }

    /// <summary>Junctions are the fire flow nodes of the hydraulic engine.</summary>
    public enum ElementType { Junction = 55, EpanetFireFlowNode = 55, EpanetPipe = 69 }

    public enum EpaNetElementType { FireFlow = 55 }

    public enum EpaNetEngine_OptionsField { CalculationType }

    public enum EpaNetEngine_CalculationTypeEnum { SingleRun = 1 }

    public enum FireFlow_FireFlowAuxiliaryResultsType { FailingFireFlowNodes = 1, AllFireFlowNodes = 2 }

    public enum SelectionSetFieldKeys { SelectionSetElementIDs }

    public enum MainScoreFieldName
    {
        MainScore_MinimumDiameter, CapacityScoreType, MainScore_UseCustomCapacityScale, MainScore_UseCustomCapacityGradientScale,
        MainScore_CapacityAboveRangeScore, MainScore_CapacityGradientAboveRangeScore, CapacityScoreCollection, CapacityGradientCollection
    }

    public enum FireFlowFieldName
    {
        FireFlowAuxiliaryResultsType, SystemFireFlowNodesSelectionSet,
        SystemFlowUseExtendedAuxiliaryOutputByPipeVelocityGreaterThan, SystemExtendedAuxiliaryOutputByPipeVelocityGreaterThan
    }

    public static class CapacityScoreCollectionTableInfo
    {
        public enum CompareTableFieldKeys { CapacityScoreCollection_Velocity, CapacityScoreCollection_Score }
    }

    public static class CapacityGradientCollectionTableInfo
    {
        public enum CompareTableFieldKeys { CapacityGradientCollection_HeadLossGradient, CapacityGradientCollection_Score }
    }
}

namespace Syrofen.Domain.Water
{
    /// <summary>Main scores score pipes.</summary>
    public enum DomainElementId { MainScoreDomainElement = 69 }

    public enum EpaNetEngine_TimeAnalysisTypeEnum { SteadyState, ExtendedPeriodSimulation }
}
