/*
 * Holds results read back for a score: a single ValueAt number and an integer-keyed map of values
 * that is created on first use, sized just above ChunkyDictionary's large-object-heap item
 * threshold.
 */
using System.Collections.Generic;
using Syrofen.Support.Library;
using Syrofen.Support.Support;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
	public class PipeAssetPlannerReadResults : IMainScoreReadResults
	{
		private IDictionary<int, double> m_values;
		private double m_value;

		public PipeAssetPlannerReadResults()
		{
		}

		public double ValueAt
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}

		public IDictionary<int, double> Values
		{
			get
			{
				if ( m_values == null )
				{
					m_values = DictionaryLibrary.NewDictionary<int, double>( ChunkyDictionary<int, double>.LargeObjectHeapItemsThreshold + 1 );
				}
				return m_values;
			}
		}
	}
}
