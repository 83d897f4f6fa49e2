using System;
using System.Collections.Generic;


using Syrofen.Calculations.Support;
using Syrofen.Domain;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;
using Syrofen.Support.User;
namespace Syrofen.Water.PipeRenewalPlanner.Calculations
{
    public interface ICriticalityScoreResults
    {
        double ComputeRawScore(IDictionary<int, double> shortfalls, int segmentType);
        void AddSegment(int segmentID, double pipeLength);
        void AdjustTotalLength(double adjustment);
    }



    /// <summary>
    /// Main score results is a gentle facade over a Storage Element containing pipe score
    /// results for a given aspect type.
    /// </summary>
    public interface IMainScoreResultsStorageElement : IStorageElement
    {
        /// <summary>
        /// Tells our storage element that we are going to store data.  Since we are storing
        /// a repository of multiple aspect types, we need to define our aspect type header
        /// which defines the different types of aspect type data that we are storing in this
        /// paginated storage element
        /// </summary>
        void PrepareForWrite();

        /// <summary>
        /// Adds the score results for a given pipe and aspect type to our storage element.  A new aspect type
        /// or pipe gets its own entry, otherwise the results are added to the existing list of that pipe.
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="pipeID"></param>
        /// <param name="results"></param>
        void AddScore(int aspectTypeID, int pipeID, IMainScoreResults results);

        /// <summary>
        /// A wrapper around our storage element that allows us to retrieve a given pipe score
        /// from the database.
        /// </summary>
        /// <param name="pipeID"></param>
        /// <returns></returns>
        IMainScoreResults GetScore(int aspectTypeID, int pipeID);

        /// <summary>
        /// Returns a dictionary of all of the results for a given pipe for a given aspectTypeID
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="pipeID"></param>
        /// <returns></returns>
        IDictionary<FieldType,double> GetPipeResults(int aspectTypeID, int pipeID);

        /// <summary>
        /// Gets the header from this storage element.
        /// </summary>
        IMainScoreResultsHeader Header { get; }

        int AspectTypeID { get; set; }

        /// <summary>
        /// Gets the collection of aspect types.  The implementation 
        /// matters as this may result in a read
        /// </summary>
        IList<int> AspectTypeIDs { get; }

        /// <summary>
        /// Gets or sets the requested element (required for reads)
        /// </summary>
        int ElementId { get; set; }

        /// <summary>
        /// Gets or sets the requested elements (required for reads)
        /// </summary>
        HmIDCollection ElementIds { get; set; }

        /// <summary>
        /// Gets or sets the way in which storage elements should be read
        /// </summary>
        GetValueReadType GetValueType { get; set; }

        /// <summary>
        /// Gets the type of field type we wish to read from storage
        /// </summary>
        FieldType FieldType { get; set; }

        /// <summary>
        /// Gets the results of any read operations
        /// </summary>
        IMainScoreReadResults Results { get; }
    }


    /// <summary>
    /// Main score results are used in a single record row of the ScenarioSiteResults,
    /// for use in calculation metrics and will be read by userspace for display purposes
    /// </summary>
    public interface IMainScoreResults
    {
        FieldType FieldType { get; }

        double Value { get; }
    }

    public interface IMainScoreReadResults
    {
        double ValueAt { get; set; }

        //Return a dictionary of pipe Ids with corresponding values
        IDictionary<int, double> Values { get; }

    }


    /// <summary>
    /// The main score results header defines what the entire table is going to look
    /// like.  Note that by virtue of being an IStorageElement.
    /// </summary>
    public interface IMainScoreResultsHeader : IStorageElement
    {
        /// <summary>
        /// Returns true if the pipe ID specified is already known to this
        /// storage element (including paginated storage elements within).
        /// </summary>
        /// <param name="pipeID"></param>
        /// <returns></returns>
        bool HasPipeID(int pipeID);

        /// <summary>
        /// Add the pipe ID to our aspect type header
        /// </summary>
        /// <param name="pipeID"></param>
        void AddPipeID(int pipeID);

        /// <summary>
        /// Gets a list of pipe IDs in the exact order that they were
        /// stored in the score results storage element.
        /// </summary>
        IList<int> PipeIDs { get; }

        /// <summary>
        /// Gets a list of all aspect type IDs in the order that they were
        /// stored, so when we are reading data from our storage element, we can
        /// make sure that we are seaching for aspect types in the correct order
        /// </summary>
        IList<int> AspectTypeIDs { get; }

        /// <summary>
        /// Returns true if this storage element was read by the read task
        /// and has information for each component.
        /// </summary>
        bool IsRead { get; }

        /// <summary>
        /// Add statistics relating to a given aspect type
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="fieldType"></param>
        /// <param name="statistics"></param>
        void AddStatistic(int aspectTypeID, FieldType fieldType, double[] statistics);

        /// <summary>
        /// Return the statistic requested for a given aspect type of the 
        /// given statistic type
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="statisticType"></param>
        /// <returns></returns>
        double StatisticFor(int aspectTypeID, StatisticType statisticType, FieldType fieldType);
        
    }


    public interface IScoreEngine : IDisposable
    {
        bool HasResults(int scenarioID);

        bool ComputeAspectScenario(int aspectID, int scenarioID, string scenarioLabel);
        
        void ComputeAspectScore(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID, IMainScoreResultsStorageElement output);
        
        IList<IUserNotification> UserNotifications { get; }
        
        IList<IUserNotification> Validate(int aspectID, int representativeScenarioID, int selectionSetID, double weight, bool computeScenario, int scenarioID);
        
    }

}
