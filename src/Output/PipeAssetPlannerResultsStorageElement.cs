using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using Syrofen.Support.Storage;
using Syrofen.Domain;
using Syrofen.Support.Support;
using Syrofen.Support.Library;
using Syrofen.Calculations.Support;
using System.Linq;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
    /// <summary>
    /// Stores the main score results of each pipe for each aspect type.
    /// </summary>
    public class PipeAssetPlannerResultsStorageElement : IMainScoreResultsStorageElement
    {
        #region Fields

        private int m_intAspectTypeID;
        private int m_intElementId;
        private GetValueReadType m_getValueReadType;
        private FieldType m_fieldType;
        IDomainDataSet m_domainDataSet;
        private IMainScoreResultsHeader m_header;
        private HmIDCollection m_elementIds;
        private IMainScoreReadResults m_results;
        private IDictionary<int,IDictionary<int,IList<IMainScoreResults>>> m_scoreMap;
        private int m_intID;
        private string m_stringName;
        private IList<int> m_listAspectTypeIDs;
        private const int EXPECTEDID = 6030;
        private const int ZEROOFFSET = 0;
        private const int MIN = 0;
        private const int MAX = 1;
        private const int STANDARDFIELDCOUNT = 3;
        private const int TOTALSCOREFIELDCOUNT = 1;
        private const int RAWSCORE = 0;
        private const int WEIGHT = 1;
        private const int SCORE = 2;

        #endregion

        #region Construction

        public PipeAssetPlannerResultsStorageElement(IDomainDataSet domainDataSet, int id, IMainScoreResultsHeader header)
        {
            //Initialize the ID and the Name to the appropriate values
            m_intID = id;
            this.m_stringName = "MainScoreResults";

            this.m_domainDataSet = domainDataSet;
            // A null header leaves Header unset, and every read, write or add then throws until
            // Header is assigned.
            if (header != null)
                Header = header; 
        }
        #endregion

        #region IStorageElement Members

        /// <summary>
        /// Prepare for storage, this is where we will run calculated the statistics on
        /// the results that are held in this storage element for storage.
        /// </summary>
        public void PrepareForWrite()
        {
            // Statistics are gathered per aspect across all pipes and all field types, and are
            // only recorded for aspects that have scores.
            for (int i = 0; i < Header.AspectTypeIDs.Count; i++)
            {
                int aspectType = Header.AspectTypeIDs[i];

                //Does the aspect type we have from the header exist in our score map
                if (AspectScoreMap.ContainsKey(aspectType))
                {
                    //Lets get the aspect score map to calculate the statistics
                    IDictionary<int, IList<IMainScoreResults>> asptMap = AspectScoreMap[aspectType];
                    // Index 0 holds the minimum and index 1 the maximum, matching the MIN and MAX
                    // constants.
                    IDictionary<FieldType,double[]> map = new Dictionary<FieldType, double[]>();
                    //Loop through the map and get our min/max values
                    foreach (KeyValuePair<int, IList<IMainScoreResults>> element in asptMap)
                    {
                        GetStatistics(aspectType, map, element);
                    }
                    //Now loop through our mapping and save off our statistics to the header
                    foreach (KeyValuePair<FieldType, double[]> element in map)
                    {
                        Header.AddStatistic(aspectType, element.Key, element.Value);
                    }
                }
            }
        }


        /// <summary>
        /// Write out the table using a write stream.  There are storage atom functions to determine where exactly to
        /// write the matrix in a given stream (if the writestream is seeking)
        /// </summary>
        /// <param name="astream"></param>
        public void Write(IStorageWriteStream astream)
        {
            IStorageBinaryWriteStream outStream = (IStorageBinaryWriteStream)astream;
            for (int i = 0; i < Header.AspectTypeIDs.Count; i++)
            {
                int aspectType = Header.AspectTypeIDs[i];

                //Does this aspect type exist in our score map?
                if (AspectScoreMap.ContainsKey(aspectType))
                {
                    IDictionary<int, IList<IMainScoreResults>> idMap = AspectScoreMap[aspectType];
                    // The total pipe score aspect writes one block of floats, while the other
                    // aspects write three blocks in RawScore, Weight, Score order.
                    // GetFieldTypeOffset relies on this layout.
                    if (aspectType == PipeAssetPlannerConstants.TotalPipeScore)
                    {
                         WriteScoreData(outStream, idMap, FieldType.TotalScore, aspectType);
                    }
                    else
                    {
                        //Write out our raw score data for each pipe
                        WriteScoreData(outStream, idMap, FieldType.RawScore, aspectType);
                        
                        //Now write out the weight score data for each pipe
                        WriteScoreData(outStream, idMap, FieldType.Weight, aspectType);

                        //Lastly write out the score for each pipe
                        WriteScoreData(outStream, idMap, FieldType.Score, aspectType);
                    }
                }
                
            }

        }

        /// <summary>
        /// Read in the value(s) from this storage element using a read stream.
        /// </summary>
        /// <param name="astream"></param>
        /// <param name="aiVersion"></param>
        public void Read(IStorageReadStream astream, int aiVersion)
        {
            IStorageBinaryReadStream reader = (IStorageBinaryReadStream)astream;

            //So, this class can support three potential types of reads at the same time:

            m_results = new PipeAssetPlannerReadResults();

            // The read mode and its inputs (AspectTypeID, FieldType, ElementId, ElementIds) must
            // be set before Read is called. Unlisted modes such as GetStatistics leave the results
            // empty.
            switch (GetValueType)
            {
                //In our input generator we require a means by which we can efficiently
                //seek a value in this table at a given index. 
                case GetValueReadType.GetValueAt:
                    Results.ValueAt = GetValue(reader, ElementId);
                    break;

                //Although a type of GetValue, this action returns a set
                //of values at a given token (require by the source trace completeness engine)
                case GetValueReadType.GetValuesAt:
                    GetValuesForAspectType(reader, AspectTypeIDs, Results);
                    break;

                //Finally return all results for a given set of element IDs, similar to get value at, but 
                //different in a subtle way that is annoying to explain.
                case GetValueReadType.GetValuesForElementIDs:
                    GetValuesForElementIds(reader, ElementIds, Results.Values);
                    break;

                default:
                    //do nothing;
                    break;
            }
        }

        /// <summary>
        /// Just overriding this because the results have already been added to the table
        /// during the read or GetValue operation.
        /// </summary>
        public void PostRead()
        {
        }

        #endregion

        #region IMainScoreResultsStorageElement Members

        public void AddScore(int aspectTypeID, int pipeID, IMainScoreResults results)
        {
            //Do we have this aspect type in our header?
            if (!AspectScoreMap.ContainsKey(aspectTypeID))
            {
                //Add the new type to our header and write tables
                Header.AspectTypeIDs.Add(aspectTypeID);
                AspectScoreMap.Add(aspectTypeID, new Dictionary<int, IList<IMainScoreResults>>());                        
            }

            //Just save off this id for writing
            IDictionary<int, IList<IMainScoreResults>> pipeMap = AspectScoreMap[aspectTypeID];

            //Do we have this pipe Id in our map?
            if (!pipeMap.ContainsKey(pipeID))
            {
                pipeMap.Add(pipeID, new List<IMainScoreResults>());
            }
            IList<IMainScoreResults> list = pipeMap[pipeID];

            //Add the results to the list
            list.Add(results);
        }

       
        /// <summary>
        /// Return a score element from our element map, which maps aspectTypeIDs to
        /// Pipe Ids 
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="pipeID"></param>
        /// <returns></returns>
        public IMainScoreResults GetScore(int aspectTypeID, int pipeID)
        {
            //Check that aspect has been mapped
            if (AspectScoreMap.ContainsKey(aspectTypeID))
            {
                //Check that the pipe ID has been mapped
                if (AspectScoreMap[aspectTypeID].ContainsKey(pipeID))
                {
                    //Return the score results
                    return AspectScoreMap[aspectTypeID][pipeID][(int)FieldType.Score];
                }                    
            }
            //Otherwise return null
            return null;
        }

        /// <summary>
        /// Returns the raw score, weight and score of a particular aspect type for a 
        /// given pipe ID. 
        /// </summary>
        /// <param name="aspectTypeID"></param>
        /// <param name="pipeID"></param>
        /// <returns></returns>
        public IDictionary<FieldType, double> GetPipeResults(int aspectTypeID, int pipeID)
        {
            IDictionary<FieldType, double>results = new Dictionary<FieldType, double>();
            results.Add(FieldType.RawScore, 0);
            results.Add(FieldType.Weight, 0);
            results.Add(FieldType.Score, 0);

            // Throws KeyNotFoundException when the aspect type was never added, unlike GetScore,
            // which returns null. A known aspect with an unknown pipe returns all three fields as
            // zero.
            IDictionary<int, IList<IMainScoreResults>> scoreMap = AspectScoreMap[aspectTypeID];
            if (scoreMap.ContainsKey(pipeID))
            {
                IList<IMainScoreResults> result = scoreMap[pipeID];
                // Uses positional indexes 0, 1 and 2, so the pipe's list must hold at least three
                // results in RawScore, Weight, Score order.
                results[FieldType.RawScore] = result[(int)FieldType.RawScore].Value;
                results[FieldType.Weight] = result[(int)FieldType.Weight].Value;
                results[FieldType.Score] = result[(int)FieldType.Score].Value;
            }
            return results;
        }

        #endregion

        #region Properties

        public int Id
        {
            get
            {
                return m_intID;
            }
        }

        public string Name
        {
            get
            {
                return m_stringName;
            }
        }

        public bool LazyRead
        {
            get
            {
                return false;
            }
        }

        public int Version
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Gets or sets AspectTypeID.
        /// </summary>
        public int AspectTypeID
        {
            get { return m_intAspectTypeID; }
            set { m_intAspectTypeID = value; }
        }

        /// <summary>
        /// Gets or sets the header.
        /// </summary>
        public IMainScoreResultsHeader Header
        {
            get { return m_header; }
            set { m_header = value; }
        }


        public IList<int> AspectTypeIDs
        {
            get
            {
                // This list is separate from Header.AspectTypeIDs. GetValuesAt reads the aspects
                // listed here.
                if(m_listAspectTypeIDs == null)
                {
                    m_listAspectTypeIDs = new List<int>();
                }
                return m_listAspectTypeIDs;
            }
        }

        /// <summary>
        /// Gets or sets the requested element
        /// </summary>
        public int ElementId
        {
            get { return m_intElementId; }
            set { m_intElementId = value; }
        }

        public HmIDCollection ElementIds
        {
            get { return m_elementIds; }
            set { m_elementIds = value; }
        }

        /// <summary>
        /// Gets or sets the way in which we would like to read from this storage element
        /// </summary>
        public GetValueReadType GetValueType
        {
            get { return m_getValueReadType; }
            set { m_getValueReadType = value; }
        }

        public FieldType FieldType
        {
            get { return m_fieldType; }
            set { m_fieldType = value; }
        }

        public IMainScoreReadResults Results
        {
            get { return m_results; }
        }

        #endregion

        #region Private methods

        private double GetValue(IStorageBinaryReadStream reader, int elementId)
        {
            // NaN is the result whenever the aspect or pipe is not in the header.
            double value = double.NaN;
            long offset = GetAspectTypeOffset();

            if (IsValid(offset))
            {
                offset += GetFieldTypeOffset(AspectTypeID);
                if (IsValid(offset))
                {
                    long valueOffset = GetElementIdOffset(AspectTypeID,elementId);
                    if (IsValid(valueOffset))
                    {
                        offset += valueOffset;
                        reader.Seek(offset);
                        value = reader.ReadFloat();
                    }
                }
            }
            return value;
        }

        private bool IsValid(long offset)
        {
            return offset >= 0 ? true : false;
        }

        private long GetAspectTypeOffset()
        {
            return GetAspectTypeOffset(AspectTypeID);
        }

        private long GetAspectTypeOffset(int aspectTypeID)
        {
            int aspectTypeIndex = this.Header.AspectTypeIDs.IndexOf(aspectTypeID);

            if (aspectTypeIndex == -1)
            {
                return -1;
            }
            //Scores are stored as floats, so each aspect type before this one holds 3 * "y" floats
            //for "y" pipe Ids, and the total pipe score holds 1 * "y"
            long offset = 0;
            for (int i = 0; i < aspectTypeIndex; i++)
            {
                int fieldCount = Header.AspectTypeIDs[i] == PipeAssetPlannerConstants.TotalPipeScore ? TOTALSCOREFIELDCOUNT : STANDARDFIELDCOUNT;
                offset += Header.PipeIDs.Count * fieldCount * StoredSize.OfFloat;
            }
            return offset;
        }

        private long GetFieldTypeOffset(int aspectTypeID)
        {
            //This is the total score field which has no field type offset
            if (aspectTypeID == PipeAssetPlannerConstants.TotalPipeScore)
            {
                return 0;
            }
            //Note: Field types are: raw score, weight and score (0-2)
            //we will use each integer value to determine the offset for a given
            //field type.  Offset of Raw = 0, Weight = 1 * pipeCount, Score is 2 * pipeCount
            return StoredSize.OfFloat * (int)this.FieldType * Header.PipeIDs.Count;
        }

        /// <summary>
        /// Return the offset using the pipe id index values
        /// that have been stored as header values
        /// </summary>
        /// <param name="elementId"></param>
        /// <returns></returns>
        private long GetElementIdOffset(int aspectTypeId, int elementId)
        {
            // An unknown pipe gives IndexOf -1, so the offset is -4. IsValid then rejects it and
            // GetValue returns NaN.
            return Header.PipeIDs.IndexOf(elementId) * StoredSize.OfFloat;
        }

        
        private void GetValuesForAspectType(IStorageBinaryReadStream reader, IList<int> aspectTypeIDs, IMainScoreReadResults results)
        {
            // All aspects write into the same Values dictionary keyed by pipe ID, so more than one
            // aspect in the list would collide on keys.
            for (int i = 0; i < aspectTypeIDs.Count; i++)
            {
                GetValuesForAspectType(reader, aspectTypeIDs[i], results.Values);
            }
        }

        private void GetValuesForAspectType(IStorageBinaryReadStream reader, int aspectTypeID, IDictionary<int, double> results)
        {
            long offset = 0;
            IList<int> pipeIDs = this.Header.PipeIDs;

            //Offset to our aspects score data
            offset += GetAspectTypeOffset(aspectTypeID);
            if (!IsValid(offset))
            {
                return;
            }

            //Get our field type offset so we know where to read
            offset += GetFieldTypeOffset(aspectTypeID);

            //Now seek into our stream to what we want to get
            reader.Seek(offset);
            for (int i = 0; i < pipeIDs.Count; i++)
            {
                float score = reader.ReadFloat();
                // Add throws on a duplicate key, so reading the same aspect twice into one
                // dictionary fails when both use the same pipe IDs.
                results.Add(pipeIDs[i], score);
            }         
        }

        private void GetValuesForElementIds(IStorageBinaryReadStream reader, HmIDCollection elementIds,IDictionary<int,double> values)
        {
            // The whole field block for AspectTypeID is read, because a block can only be
            // addressed from its start. The requested IDs are then picked out of it.
            IDictionary<int,double> results = DictionaryLibrary.NewDictionary<int, double>(this.Header.PipeIDs.Count);

            //We are interested in this entire page, start at 0 because weDONT know
            //the pipe Id so we don't know the offset to the cell we want to read from
            GetValuesForAspectType(reader, AspectTypeID, results);
                 
            for(int i = 0; i < elementIds.Count; i++)
            {
                double result = Double.NaN;
                if(results.ContainsKey(elementIds[i]))
                {
                    result = results[elementIds[i]];
                }
                // Requested IDs that are not in the header get NaN. A duplicate requested ID makes
                // Add throw.
                values.Add(elementIds[i], result);
            }
        }

        private void WriteScoreData(IStorageBinaryWriteStream writer, 
            IDictionary<int, IList<IMainScoreResults>> idMap, 
            FieldType fieldType,
            int aspectTypeID)
        {
            //Loop through and write out the score data of the field type
            for (int j = 0; j < Header.PipeIDs.Count; j++)
            {
                IList<IMainScoreResults> list = null;
                if (idMap.TryGetValue(Header.PipeIDs[j], out list))
                {
                    // Picks the entry by list position, so the order results were added per pipe
                    // has to match the FieldType enum values. For TotalScore, index 3 is used, so
                    // a total-score pipe needs four entries or this throws.
                    IMainScoreResults raw = list[(int)fieldType];
                    // The store holds 4-byte floats, so doubles lose precision here, and values
                    // beyond float range become infinity.
                    float rawScore = System.Convert.ToSingle(raw.Value);
                    writer.WriteFloat(rawScore);
                }
                else
                {
                    //Write zero for missing data
                    writer.WriteFloat(0f);
                }
                
            }
        }

        /// <summary>
        /// Return the field type stat min's / max for each pipe Id.
        /// </summary>
        /// <param name="idMap"></param>
        /// <returns></returns>
        private void GetStatistics(int aspectTypeID,
            IDictionary<FieldType, double[]> minMax, 
            KeyValuePair<int, IList<IMainScoreResults>> element)
        {
            //Loop through the list of items
            for (int i = 0; i < element.Value.Count; i++)
            {
                //Lets get our IMainScore out and compare its value
                IMainScoreResults results = element.Value[i];
                
                //Lets see if we need to add our field type existence in this dictionary
                if (!minMax.ContainsKey(results.FieldType))
                {
                    //Add our event with the large value and the small value
                    //Index 0 = minimum, Index 1 = maximum
                    minMax.Add(results.FieldType, new double[] { Double.MaxValue, Double.MinValue });
                }

                //Get our results stored as a double array
                double[] minMaxResult = minMax[results.FieldType];

                //Lets set our minimum and our maximum
                if (results.Value < minMaxResult[0])
                {
                    minMaxResult[0] = results.Value;
                }
                if (results.Value > minMaxResult[1])
                {
                    minMaxResult[1] = results.Value;
                }

                //Add it back to the min / max collection
                minMax[results.FieldType] = minMaxResult;
            }
        }

        private IDictionary<int,IDictionary<int,IList<IMainScoreResults>>> AspectScoreMap
        {
            get
            {
                if (m_scoreMap == null)
		        {
			        m_scoreMap = new Dictionary<int,IDictionary<int,IList<IMainScoreResults>>>();
		        }
		        return m_scoreMap;
            }
        }

        #endregion
    }
}
