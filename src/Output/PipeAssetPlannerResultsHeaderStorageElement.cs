/*
 * Stores the header of the main score results: the pipe IDs and aspect type IDs covered and, for
 * each aspect type and FieldType, a minimum and a maximum statistic. Callers fill it through
 * AddPipeID and AddStatistic. Write serializes it to a binary stream, and Read rebuilds the same
 * structures and then marks IsRead. StatisticFor answers lookups and falls back to NaN when
 * nothing was recorded.
 */
using System;
using System.Collections.Generic;
using Syrofen.Domain;
using Syrofen.Support.Library;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
	public class PipeAssetPlannerResultsHeaderStorageElement : IMainScoreResultsHeader , IStorageElement
	{
		/// <summary>
		/// Maps aspect type ID to FieldType to a two-element array, where index MIN holds the
		/// minimum and index MAX the maximum.
		/// </summary>
		private IDictionary<int, IDictionary<FieldType, double[]>> m_statisticsMap;
		private int m_intID;
		private string m_stringName;
		private bool m_boolisRead;

		private IList<int> m_listPipeIDs;
		private IList<int> m_listAspectTypeIDs;
		/// <summary>
		/// Mirrors the pipe ID list so AddPipeID can check for duplicates in constant time, while
		/// the list keeps insertion order for Write.
		/// </summary>
		private IDictionary<int, bool> m_pipeIDMap;

		private const int MIN = 0;
		private const int MAX = 1;

		public PipeAssetPlannerResultsHeaderStorageElement( string name , int id )
		{
			m_intID = id;
			m_stringName = name;
		}


		#region IStorageElement Members

		#region IStorageAtom Members

        /// <summary>
        /// writes a binary representation of the results structure 
        /// pipeIDs definition but the float values for the summary
	    /// statistics.
        /// </summary>
        /// <param name="astream">the binary output stream.</param>
		public void Write( IStorageWriteStream astream )
		{
			// The layout is: pipe count, aspect count, all pipe IDs, then all aspect IDs. For each
			// aspect follow its ID and a flag saying whether statistics exist; if they do, the
			// entry count comes next, then a field type, min and max per entry. Read must consume
			// the values in exactly this order.
			IStorageBinaryWriteStream stream = ( IStorageBinaryWriteStream ) astream;
			stream.Write( PipeIDs.Count );
			stream.Write( AspectIDs.Count );
			WriteIDs( stream, PipeIDs );
			WriteIDs( stream, AspectIDs );

			for ( int i = 0; i < AspectIDs.Count; i++ )
			{
				int aspectTypeID = AspectIDs[ i ];
				stream.Write( aspectTypeID );
				stream.Write( StatisticsMap.ContainsKey( aspectTypeID ) );

				if ( StatisticsMap.ContainsKey( aspectTypeID ) )
				{
					IDictionary<FieldType, double[]> statisticMap = StatisticsMap[ aspectTypeID ];
					stream.Write( statisticMap.Count );

					foreach ( KeyValuePair<FieldType, double[]> kvp in statisticMap )
					{
						stream.Write( (int) kvp.Key );
						// Statistics are narrowed to float, so values read back carry only single
						// precision, and each stored array must hold at least two elements.
						stream.WriteFloat( (float) kvp.Value[ MIN ] );
						stream.WriteFloat( (float) kvp.Value[ MAX ] );
					}
				}
			}
		}

		/// <summary>
		/// Read the basic data structure
		/// </summary>
		/// <param name="astream"></param>
		/// <param name="aiVersion"></param>
		public void Read( IStorageReadStream astream, int aiVersion )
		{
			IStorageBinaryReadStream stream = (IStorageBinaryReadStream) astream;
			int pipeIDCount = stream.ReadInt();
			int aspectIDCount = stream.ReadInt();
			// The cast in the next statement holds because the AspectIDs getter always creates a
			// List<int>. The IDs read here are appended to whatever that list already contains.
			int[] pipeBreakIDArray = ReadIDs(stream, pipeIDCount);
			((List<int>) AspectIDs).AddRange(ReadIDs(stream, aspectIDCount));
			for ( int j = 0; j < pipeBreakIDArray.Length; ++j )
			{
				// Goes through AddPipeID so the lookup map stays in step with the list and
				// repeated IDs are dropped.
				AddPipeID( pipeBreakIDArray[ j ] );
			}

			StatisticsMap.Clear();
			for ( int i = 0; i < AspectIDs.Count; i++ )
			{
				// The aspect ID is taken from the stream rather than from the AspectIDs list, so
				// each statistics block is keyed by the ID that was written with it.
				int aspectTypeID = (int) stream.ReadInt();
				bool hasMap = stream.ReadBoolean();

				if ( hasMap )
				{
					int mapSize = (int) stream.ReadInt();
					StatisticsMap.Add( aspectTypeID, new Dictionary<FieldType, double[]>( mapSize ) );
					IDictionary<FieldType, double[]> statisticMap = StatisticsMap[ aspectTypeID ];

					for ( int j = 0; j < mapSize; j++ )
					{
						FieldType fieldType = ( FieldType ) stream.ReadInt();
						float min = stream.ReadFloat();
						float max = stream.ReadFloat();
						statisticMap.Add( fieldType, new double[] { min, max } );
					}
				}
			}
			// Set only after the whole structure has been read, so an exception part way through
			// leaves IsRead false.
			m_boolisRead = true;
		}

		#endregion

		#region INamable Members

		public int Id
		{
			get { return m_intID; }
		}

		public string Name
		{
			get { return m_stringName; }
		}

		#endregion

		#region IStorageElement Members

		public bool LazyRead
		{
			get { return true; }
		}

		public int Version
		{
			get { return 2; }
		}

	    /// <summary>
	    /// Returns NaN when the aspect type has no statistics, when the field type is absent, or
	    /// when statisticType is neither Minimum nor Maximum.
	    /// </summary>
	    public double StatisticFor( int aspectType, StatisticType statisticType, FieldType fieldType )
	    {
            if (StatisticsMap.ContainsKey( aspectType ))
            {
                IDictionary<FieldType, double[]> statistics = StatisticsMap[ aspectType ];
                if ( statistics.ContainsKey( fieldType ) )
                {
                    double[] result = statistics[ fieldType ];
                    if ( statisticType == StatisticType.Minimum )
                    {
                        return result[ MIN ];
                    }
                    else if ( statisticType == StatisticType.Maximum )
                    {
                        return result[ MAX ];
                    }
                }
            }
            return double.NaN;
	    }

	    public IList<int> AspectTypeIDs
		{
			get { return AspectIDs; }
		}

		public IList<int> PipeIDs
		{
			get
			{
				if ( m_listPipeIDs == null )
				{
					m_listPipeIDs = new List<int>();
				}
				return m_listPipeIDs;
			}
		}
		#endregion
		#endregion

		public bool IsRead
		{
			get
			{
				return m_boolisRead;
			}
		}

		/// <summary>
		/// Stores the caller's array itself rather than a copy and replaces any earlier entry for
		/// the same aspect and field type. Write later reads the array's first two elements.
		/// </summary>
		public void AddStatistic( int aspectType, FieldType fieldType, double[] statistics )
		{
			if ( !StatisticsMap.ContainsKey( aspectType ) )
			{
				StatisticsMap.Add( aspectType, new Dictionary<FieldType, double[]>() );
			}

			IDictionary<FieldType, double[]> aspectResults = StatisticsMap[ aspectType ];

			if ( !aspectResults.ContainsKey( fieldType ) )
			{
				aspectResults.Add( fieldType, new double[] { } );
			}

			aspectResults[ fieldType ] = statistics;
		}

		// Called after the file is ready and before the storage manager checks to close.
		public void PostRead()
		{
		}


		#region Helpers

		private void WriteIDs( IStorageBinaryWriteStream writer, IList<int> ids )
		{
			for ( int i = 0; i < ids.Count; ++i)
			{
				writer.Write(ids[i]);
			}			
		}

		private int[] ReadIDs( IStorageBinaryReadStream reader, int count )
		{
			int[] result = new int[ count ];
			for ( int i = 0; i < count; ++i )
			{
				result[i] = reader.ReadInt();
			}
			return result;
		}

		#endregion

		private IDictionary<int, IDictionary<FieldType, double[]>> StatisticsMap
		{
			get
			{
				if ( m_statisticsMap == null )
				{
					m_statisticsMap = new Dictionary<int, IDictionary<FieldType, double[]>>();
				}
				return m_statisticsMap;
			}
		}

		private IList<int> AspectIDs
		{
			get
			{
				if ( m_listAspectTypeIDs == null )
				{
					m_listAspectTypeIDs = new List<int>();
				}
				return m_listAspectTypeIDs;
			}
		}

		private IDictionary<int, bool> PipeIDMap
		{
			get
			{
				if ( m_pipeIDMap == null )
				{
					m_pipeIDMap = DictionaryLibrary.NewDictionary<int, bool>( ChunkyDictionary<int, bool>.LargeObjectHeapItemsThreshold + 1 );
				}
				return m_pipeIDMap;
			}
		}

		public bool HasPipeID( int pipeID )
		{
			return PipeIDMap.ContainsKey( pipeID );
		}

		/// <summary>
		/// Adding an ID that is already present does nothing, so IDs added through this method
		/// never appear twice in PipeIDs.
		/// </summary>
		public void AddPipeID( int pipeID )
		{
			if ( !HasPipeID( pipeID ) )
			{
				PipeIDMap.Add( pipeID, true );
				PipeIDs.Add( pipeID );
			}
		}
	}
}
