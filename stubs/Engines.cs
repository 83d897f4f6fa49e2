// Stand-in for the host platform: its numerical engines. They solve nothing: the model file holds their results.
using System;
using System.Collections.Generic;
using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Syrofen.Support.User;

namespace Syrofen.Calculations.Support
{
    public enum ErrorCode { TransientModelError = 1 }

    public static class CalculationEngineID
    {
        public const int CriticalityScoreEngineID = 152;
    }

    public class CalculationUserNotification : IUserNotification
    {
        private readonly int m_sourceId;
        private readonly string m_messageKey;
        private readonly string m_context;
        private readonly int m_elementId;
        private readonly int m_scenarioId;
        private readonly object[] m_arguments;

        public CalculationUserNotification(int sourceId, NotificationLevel level, string messageKey, string context, int elementId)
            : this(sourceId, level, messageKey, context, elementId, string.Empty, 0)
        {
        }

        public CalculationUserNotification(int sourceId, NotificationLevel level, string messageKey, string context, int elementId, string label)
            : this(sourceId, level, messageKey, context, elementId, label, 0)
        {
        }

        public CalculationUserNotification(int sourceId, NotificationLevel level, string messageKey, string context, int elementId, string label, int scenarioId)
            : this(sourceId, level, messageKey, context, elementId, label, scenarioId, new object[0], new Unit[0], new string[0], -1)
        {
        }

        public CalculationUserNotification(int sourceId, NotificationLevel level, string messageKey, string context, int elementId, string label,
            int scenarioId, object[] arguments, Unit[] units, string[] formatterNames, int fieldId)
        {
            m_sourceId = sourceId;
            Level = level;
            m_messageKey = messageKey;
            m_context = context;
            m_elementId = elementId;
            m_scenarioId = scenarioId;
            m_arguments = arguments;
        }

        public NotificationLevel Level { get; }

        public override string ToString()
        {
            return string.Format("{0} {1} [{2}, source {3}, element {4}, scenario {5}] {6}", Level, m_messageKey, m_context, m_sourceId,
                m_elementId, m_scenarioId, string.Join(", ", m_arguments)).TrimEnd();
        }
    }

    public class EngineFatalErrorException : Exception
    {
        public EngineFatalErrorException(params IUserNotification[] userNotifications)
            : base(string.Join(Environment.NewLine, (object[])userNotifications))
        {
            UserNotifications = userNotifications;
        }

        public IUserNotification[] UserNotifications { get; }
    }

    public class EngineWarningsException : Exception
    {
        public EngineWarningsException(params IUserNotification[] userNotifications)
            : base(string.Join(Environment.NewLine, (object[])userNotifications))
        {
            UserNotifications = userNotifications;
        }

        public IUserNotification[] UserNotifications { get; }
    }

    public class CalculationStepProgressEventArgs : EventArgs { }

    public delegate void CalculationStepProgressEventHandler(object sender, CalculationStepProgressEventArgs e);

    /// <summary>Knows which IDs (scenarios or studies) an engine has results for.</summary>
    public class ResultDataConnection
    {
        private readonly HashSet<int> m_ids;

        public ResultDataConnection(IEnumerable<int> computedIds)
        {
            m_ids = new HashSet<int>(computedIds);
        }

        public bool HasResults(int id) { return m_ids.Contains(id); }

        internal void Add(int id) { m_ids.Add(id); }

        // The stand-in holds no open connection, so closing or deactivating keeps its results.
        public void Close(int id) { }

        public void Deactivate(int id) { }
    }

    public interface INumericalEngine
    {
        event CalculationStepProgressEventHandler CalculationStepProgress;
        ResultDataConnection ResultDataConnection { get; }
        void Run(ModelingElementCollection elements);
    }

    /// <summary>
    /// A run raises the engine's events and records results for the IDs it ran for; validation
    /// fails for the IDs in the model's "invalid" list for the engine.
    /// </summary>
    public abstract class NumericalEngineBase : INumericalEngine
    {
        private readonly string m_name;
        private readonly ICollection<int> m_invalidIds;

        protected NumericalEngineBase(DomainDataSet dataSet, string name, ResultDataConnection connection)
        {
            DataSet = dataSet;
            m_name = name;
            m_invalidIds = dataSet.EngineIDs("invalid", name);
            ResultDataConnection = connection;
        }

        public event CalculationStepProgressEventHandler CalculationStepProgress;

        public ResultDataConnection ResultDataConnection { get; }

        protected DomainDataSet DataSet { get; }

        public void Run(ModelingElementCollection elements)
        {
            OnRunStarted();
            if (CalculationStepProgress != null)
            {
                CalculationStepProgress(this, new CalculationStepProgressEventArgs());
            }
            foreach (int id in RunIDs(elements))
            {
                ResultDataConnection.Add(id);
            }
        }

        protected abstract IEnumerable<int> RunIDs(ModelingElementCollection elements);

        protected abstract void OnRunStarted();

        protected void Validate(int id)
        {
            if (m_invalidIds.Contains(id))
            {
                throw new EngineFatalErrorException(new CalculationUserNotification((int)ErrorCode.TransientModelError, NotificationLevel.Error,
                    m_name + "_Invalid", m_name, id));
            }
        }

        protected static IEnumerable<int> ElementIDs(ModelingElementCollection elements)
        {
            foreach (IModelingElement element in elements)
            {
                yield return element.Id;
            }
        }
    }

    /// <summary>An engine that runs for one criticality study.</summary>
    public abstract class StudyNumericalEngine : NumericalEngineBase
    {
        protected StudyNumericalEngine(DomainDataSet dataSet, string name)
            : base(dataSet, name, new ResultDataConnection(dataSet.EngineIDs("computed", name)))
        {
        }

        public int CriticalityStudyId { get; set; }

        protected override IEnumerable<int> RunIDs(ModelingElementCollection elements)
        {
            return new int[] { CriticalityStudyId };
        }
    }
}

namespace Syrofen.Calculations.Pressure.Domain
{
    public class WaterResultDataConnection : ResultDataConnection
    {
        public WaterResultDataConnection(IEnumerable<int> computedIds) : base(computedIds) { }

        /// <summary>The fire flow node whose results are read; 0 for the scenario's own.</summary>
        public int ActiveFireFlowID { get; set; }
    }

    public interface IWaterNumericalEngine : INumericalEngine
    {
        event EventHandler EngineLoadFinished;
        int NumberOfFireFlowNodes { get; }
        void Validate(ModelingElementCollection scenarios);
    }

    /// <summary>The hydraulic and fire flow engine; it runs for the scenarios handed in.</summary>
    public class EpaNetNumericalEngine : NumericalEngineBase, IWaterNumericalEngine
    {
        public const string Name = nameof(NumericalEngineEnum.EpaNetEngine);

        public EpaNetNumericalEngine(DomainDataSet dataSet)
            : base(dataSet, Name, new WaterResultDataConnection(dataSet.EngineIDs("computed", Name)))
        {
        }

        public event EventHandler EngineLoadFinished;

        public int NumberOfFireFlowNodes
        {
            get { return DataSet.DomainElementManager((int)EpaNetElementType.FireFlow).Count; }
        }

        public void Validate(ModelingElementCollection scenarios)
        {
            foreach (int id in ElementIDs(scenarios))
            {
                Validate(id);
            }
        }

        protected override void OnRunStarted()
        {
            if (EngineLoadFinished != null)
            {
                EngineLoadFinished(this, EventArgs.Empty);
            }
        }

        protected override IEnumerable<int> RunIDs(ModelingElementCollection elements)
        {
            return ElementIDs(elements);
        }
    }
}

namespace Syrofen.Calculations.Segmentation.Domain
{
    public class SegmentationNumericalEngineBase : StudyNumericalEngine
    {
        public const string Name = "SegmentationEngine";

        public SegmentationNumericalEngineBase(DomainDataSet dataSet) : base(dataSet, Name) { }

        protected override void OnRunStarted() { }
    }
}

namespace Syrofen.Calculations.Ams.Domain
{
    public enum CriticalityStudyType { Segmentation, Criticality }

    public class CriticalityNumericalEngine : StudyNumericalEngine
    {
        public const string Name = "CriticalityNumericalEngine";

        public CriticalityNumericalEngine(DomainDataSet dataSet) : base(dataSet, Name) { }

        public event EventHandler CalculationStepStarted;

        /// <summary>The study's segment count in the active scenario, 0 when there is none.</summary>
        public int NumberOfCriticalitySegments
        {
            get
            {
                object count = DataSet.ResultValue("HmiScenarioResultRecord_CritNumberOfSegments", CriticalityStudyId, DataSet.ActiveScenarioID);
                return count is int ? (int)count : 0;
            }
        }

        protected override void OnRunStarted()
        {
            if (CalculationStepStarted != null)
            {
                CalculationStepStarted(this, EventArgs.Empty);
            }
        }
    }
}

namespace Syrofen.Water.PipeBreak.Calculations.Domain
{
    public interface IPipeBreakAnalysisNumericalEngine : INumericalEngine
    {
        void Initialize(Func<IProgressIndicator> progressIndicator, bool isValidating);
        void Validate(IModelingElement pipeBreakAnalysis);
    }

    /// <summary>The pipe break engine; it runs for the active scenario.</summary>
    public class PipeBreakNumericalEngine : NumericalEngineBase, IPipeBreakAnalysisNumericalEngine
    {
        public const string Name = "PipeBreakNumericalEngine";

        public PipeBreakNumericalEngine(DomainDataSet dataSet)
            : base(dataSet, Name, new ResultDataConnection(dataSet.EngineIDs("computed", Name)))
        {
        }

        // The stand-in reports no progress of its own, so it keeps no indicator.
        public void Initialize(Func<IProgressIndicator> progressIndicator, bool isValidating) { }

        public void Validate(IModelingElement pipeBreakAnalysis)
        {
            Validate(pipeBreakAnalysis.Id);
        }

        protected override void OnRunStarted() { }

        protected override IEnumerable<int> RunIDs(ModelingElementCollection elements)
        {
            return new int[] { DataSet.ActiveScenarioID };
        }
    }
}
