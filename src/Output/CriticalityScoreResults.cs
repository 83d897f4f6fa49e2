/*
 * Accumulates pipe length per segment and turns per-segment shortfalls into a single score. The
 * score is either the largest shortfall among the recorded segments or a length-weighted sum.
 * Lengths go in through AddSegment, AdjustTotalLength can reduce the total, and ComputeRawScore is
 * called last.
 */
using System;
using System.Collections.Generic;
using Syrofen.Support.Library;
using Syrofen.Support.Support;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
	public class CriticalityScoreResults : ICriticalityScoreResults
	{
		/// <summary>
		/// HashMap of segment IDs and the total length of missed pipes in the segment
		/// </summary>
		private IDictionary<int, double> m_segmentMap;

		private double m_doubleTotalLength;

		public CriticalityScoreResults( double length )
		{
			this.TotalLength = length;
		}

		public void AddSegment( int segmentID, double pipeLength )
		{
			if ( !SegmentLengths.ContainsKey( segmentID ) )
			{
				SegmentLengths.Add( segmentID, 0 );
			}
			SegmentLengths[ segmentID ] += pipeLength;
		}

		public void AdjustTotalLength( double length )
		{
			TotalLength -= length;
		}

		public double ComputeRawScore( IDictionary<int, double> shortfalls, int segmentType )
		{
			double newScore = 0;

			foreach ( KeyValuePair<int, double> kvp in SegmentLengths )
			{
				// Example: segment 1 has length 30 and segment 2 has length 70, TotalLength is
				// 100, and the shortfalls are 2 and 4. Type 2 gives the maximum, 4; any other type
				// gives 2*0.3 + 4*0.7 = 3.4. Every recorded segment ID must be a key in
				// shortfalls.
				if ( segmentType == 2 )
				{
					newScore = Math.Max( newScore, shortfalls[ kvp.Key ] );
				}
				else
				{
					newScore += shortfalls[ kvp.Key ] * ( kvp.Value / TotalLength );
				}
			}

			return newScore;
		}

		private IDictionary<int, double> SegmentLengths
		{
			get
			{
				if ( m_segmentMap == null )
				{
					m_segmentMap = DictionaryLibrary.NewDictionary<int, double>( ChunkyDictionary<int, double>.LargeObjectHeapItemsThreshold + 1 );
				}
				return m_segmentMap;
			}
		}

		private double TotalLength
		{
			get
			{
				return m_doubleTotalLength;
			}

			set
			{
				m_doubleTotalLength = value;
			}
		}
	}
}
