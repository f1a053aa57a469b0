using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The events of the file-system operations. This one carries no handler, so every operation
  /// run with it reports nothing and fails on the first error.
  /// </summary>
  public class FileSystemEvents
  {
    #region Static members

    public static FileSystemEvents Empty
    {
      get { return mg_empty; }
    }

    private static FileSystemEvents mg_empty = new FileSystemEvents();

    #endregion

    public virtual FileSystemEventsSession CreateSession( object sender, object userData )
    {
      return new FileSystemEventsSession( this, userData );
    }

    /// <summary>
    /// Brackets an operation nested in another one, such as the property copy of a file copy.
    /// </summary>
    public void BeginSubOperation()
    {
    }

    public void EndSubOperation()
    {
    }
  }

  /// <summary>
  /// The context of one operation: its events, the caller's user data, the current item, and the
  /// queue of (source, target) pairs that the operation processes in order.
  /// </summary>
  public class FileSystemEventsSession
  {
    public FileSystemEventsSession( FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      m_events = events;
      m_userData = userData;
    }

    #region Public properties

    public FileSystemEvents Events
    {
      get { return m_events; }
    }

    public object UserData
    {
      get { return m_userData; }
    }

    public FileSystemItem CurrentItem
    {
      get { return m_currentItem; }
      set { m_currentItem = value; }
    }

    public bool IsEmpty
    {
      get { return m_items.Count == 0; }
    }

    #endregion

    #region Item queue

    /// <summary>
    /// Queues a pair. A call without a source only marks the start of an operation and queues
    /// nothing.
    /// </summary>
    public void OnNewItemToProcess( FileSystemItem current, FileSystemItem target )
    {
      if( current == null )
        return;

      m_items.Enqueue( new ItemPair( current, target ) );
    }

    /// <summary>
    /// Takes the next pair in the order queued, or null when the queue is empty.
    /// </summary>
    public ItemPair GetNextItemPair( bool processing )
    {
      if( m_items.Count == 0 )
        return null;

      ItemPair pair = m_items.Dequeue();
      m_currentItem = pair.current;
      return pair;
    }

    #endregion

    #region Progress and errors

    // Progress is reported to the handlers of the events, and this one has none.

    public void OnProcessingNewItem( FileSystemItem current, FileSystemItem target, bool folder )
    {
      m_currentItem = current;
    }

    public void OnScanningFolder( AbstractFolder folder )
    {
    }

    public void OnBytesProcessed( long bytes )
    {
    }

    public void OnUndoBytesProcessed()
    {
    }

    public void OnBytesCompleted()
    {
    }

    public void OnCompletion()
    {
    }

    /// <summary>
    /// Returns true to retry the failed step and false to skip it. No handler can ask for either
    /// here, so the error is thrown on and the operation stops: a file that failed is never
    /// reported as done.
    /// </summary>
    public bool OnException( Exception exception )
    {
      ExceptionDispatchInfo.Capture( exception ).Throw();
      return false;
    }

    #endregion

    #region Private fields

    private FileSystemEvents m_events;
    private object m_userData;
    private FileSystemItem m_currentItem;
    private Queue<ItemPair> m_items = new Queue<ItemPair>();

    #endregion
  }

  /// <summary>
  /// One queued item and its destination, which may be null.
  /// </summary>
  public class ItemPair
  {
    public ItemPair( FileSystemItem current, FileSystemItem target )
    {
      this.current = current;
      this.target = target;
    }

    public FileSystemItem current;
    public FileSystemItem target;
  }
}
