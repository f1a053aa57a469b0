/*
 * Opens a batch update in its constructor and closes it on Dispose, for use in a using block; when
 * the object does not implement IBatchUpdateable, both steps do nothing.
 */
namespace Xceed.FileSystem
{
	using System;

	public class AutoBatchUpdate : MarshalByRefObject, IDisposable
	{
		private IBatchUpdateable m_batchUpdateable = null;
    private FileSystemEvents m_events = null;
    private Object m_userData = null;

		public AutoBatchUpdate( Object batchUpdateable )
		{
			m_batchUpdateable = batchUpdateable as IBatchUpdateable;
			
			if(m_batchUpdateable != null)
				m_batchUpdateable.BeginUpdate();
		}
		
		public AutoBatchUpdate( Object batchUpdateable, FileSystemEvents events, Object userData )
		{
      if( events == null )
        throw new ArgumentNullException( "events" );

			m_batchUpdateable = batchUpdateable as IBatchUpdateable;
      m_events = events;
      m_userData = userData;

			if(m_batchUpdateable != null)
				m_batchUpdateable.BeginUpdate( events, userData );
		}

		void IDisposable.Dispose()
		{
			if(m_batchUpdateable != null)
      {
        // Uses the EndUpdate overload that matches the constructor called, since only the
        // one-argument constructor leaves m_events null.
        if( m_events == null )
          m_batchUpdateable.EndUpdate();
        else
          m_batchUpdateable.EndUpdate( m_events, m_userData );
      }
		}
	}
}
