using System;
using System.Collections;
using Syrofen.Support.Storage;
using Syrofen.Support.Support;
using Syrofen.Support.User;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
	/// <summary>
	/// This storage manager belongs to the dat file associated with the main score results.
	/// </summary>
	public class PipeAssetPlannerOutputStorageManager : IStorageManager
	{
		#region Private Data Members

		/// <summary>
		/// Elements are keyed by ID. Registering the same ID again replaces the earlier element.
		/// </summary>
		private Hashtable m_hashtable;
		private IStorageFile m_istoragefile;
		private IProgressIndicator m_progressIndicator;

		#endregion


		#region Construction

		/// <summary>
		/// Construct a PipeAssetPlannerOutputStorageManager.
		/// </summary>
		/// <param name="storageFile">the storage file.</param>
		public PipeAssetPlannerOutputStorageManager( IStorageFile storageFile )
			: this( storageFile, -1 )
		{
		}

		/// <summary>
		/// Construct a PipeAssetPlannerOutputStorageManager with a default capacity.
		/// </summary>
		/// <param name="storageFile">the storage file.</param>
		/// <param name="capacity">the initial cache capacity.</param>
		public PipeAssetPlannerOutputStorageManager( IStorageFile storageFile, int capacity )
		{
			m_hashtable = capacity > 0 ? new Hashtable( capacity ) : new Hashtable();
			m_istoragefile = storageFile;
		}

		#endregion


		#region Support Code

		private IDictionary ElementMap
		{
			get
			{
				return m_hashtable;
			}
		}

		private ICollection Elements
		{
			get
			{
				return ElementMap.Values;
			}
		}

		private void InvalidateLazyRequested()
		{
		}

		private IStorageFile StorageFile
		{
			get
			{
				return m_istoragefile;
			}
		}

		#endregion


		#region IStorageManager members

		public int Count
		{
			get
			{
				return ElementMap.Count;
			}
		}

		public void Close()
		{
			StorageFile.Close();
		}

		public void Register( IStorageElement aelement )
		{
			ElementMap[ aelement.Id ] = aelement;
			InvalidateLazyRequested();
		}

		/// <summary>
		/// Stop managing the given element.
		/// </summary>
		/// <param name="aelement">the element to close.</param>
		public void Unregister( IStorageElement aelement )
		{
			ElementMap.Remove( aelement.Id );
			InvalidateLazyRequested();
		}

		/// <summary>
		/// Get an element from the storage file.
		/// </summary>
		/// <param name="aelement"></param>
		public void Read( IStorageElement aelement )
		{
			// A single element is read only when it asks for lazy reading and something is
			// registered. The file is opened on demand and left open.
			if ( ( 0 < Count ) && aelement.LazyRead )
			{
				if ( !StorageFile.IsOpen )
				{
					StorageFile.OpenRead();
				}
				StorageFile.Read( aelement );
				aelement.PostRead();
			}
		}

		/// <summary>
		/// Read all the elements managed by this storage manager from the storage file.
		/// </summary>
		public void Read()
		{
			if ( 0 < Count )
			{
				if ( !StorageFile.IsOpen )
				{
					StorageFile.OpenRead();
				}
				StorageFile.ReadUsing( ElementMap );
				foreach ( IStorageElement element in Elements )
				{
					element.PostRead();
				}
			}
		}

		/// <summary>
		/// Write all the elements managed by this storage manager.
		/// </summary>
		/// <param name="acontext"></param>
		public void Write( IStorageWriteContext acontext )
		{
			StorageFile.OpenWrite( acontext );
			try
			{
				// Elements are written in ascending ID order, so the file layout does not depend
				// on hash order.
				ArrayList keys = new ArrayList( ElementMap.Keys );
				keys.Sort();

				if ( null != ProgressIndicator )
				{
					ProgressIndicator.AddTask( TextManager.Current[ "hssWritingElements" ] );
					ProgressIndicator.IncrementTask();

					ProgressIndicator.BeginTask( keys.Count );
				}

				foreach ( int key in keys )
				{
					StorageFile.Write( (IStorageElement) ElementMap[ key ] );
					if ( null != ProgressIndicator )
					{
						ProgressIndicator.IncrementStep();
						if ( ProgressIndicator.IsAborted )
						{
							// An abort stops writing part way, but the finally block still closes
							// the file and ends the progress task.
							return;
						}
					}
				}
			}
			finally
			{
				StorageFile.Close();
				if ( null != ProgressIndicator )
				{
					ProgressIndicator.EndTask();
				}
			}
		}

		public IProgressIndicator ProgressIndicator
		{
			get
			{
				return m_progressIndicator;
			}
			set
			{
				m_progressIndicator = value;
			}
		}

		#endregion
	}
}
