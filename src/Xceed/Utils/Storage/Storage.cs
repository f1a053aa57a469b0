/*
 * Keeps an ordered index of items stored one after another in a single storage file, and manages
 * the read, write and update streams opened over that file. ReadItems builds the index by parsing
 * headers until one reads as zero length. OpenRead and OpenWrite return wrapped streams; each
 * takes a handler reference that its close handler releases, and that handler returns the
 * underlying stream to a one-slot cache. Changes are recorded through RequiresUpdate, which tracks
 * whether the file can still be patched in place. Update then either rewrites headers and footers
 * where they stand, or copies every surviving item into a commit file. Writes the file cannot take
 * are redirected to slave storages, and during Update their items are appended to the destination.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

using Xceed;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  /// <summary>
  /// Abstract base; subclasses supply CreateItem and may override the hooks near the end, which by
  /// default return the stream or file they are given unchanged.
  /// </summary>
  internal abstract class Storage :
    IBatchUpdateable
  {
    /// <summary>
    /// Both arguments are required. The item index starts empty and in-place updating starts
    /// allowed.
    /// </summary>
    public Storage( StorageHandler handler, AbstractFile storageFile )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );
      if( storageFile == null )
        throw new ArgumentNullException( "storageFile" );

      m_items = new SortedList<StorageKey, StorageItem>( mg_keyComparer );
      m_canUpdateInPlace = true;
      m_slaveStorages = new Queue<Storage>();
      m_handler = handler;
      m_storageFile = storageFile;

      // When the file type has no such property, GetProperty yields null, the chained call throws,
      // and the catch below runs. A property that returns something other than an IBatchUpdateable
      // leaves m_storageBatch null, which turns the BeginUpdate and EndUpdate pass-throughs into
      // no-ops.
      try
      {
        // Here we try to get to the engine's underlying storage, and see if it's 
        // itself batch-updateable. 
        // If it is not, then we simply assume that the file's parent folder is
        // batch-updateable, which is the case most of the time.

        PropertyInfo storageProperty = storageFile.GetType()
          .GetProperty( "BatchUpdateable", BindingFlags.NonPublic | BindingFlags.Instance );

        m_storageBatch = 
          storageProperty.GetGetMethod( true ).Invoke( storageFile, null ) 
            as IBatchUpdateable;
      }
      catch
      {
        // Fallback batch target, taken from the file's RootFolder.
        m_storageBatch = storageFile.RootFolder as IBatchUpdateable;
      }
    }

    /// <summary>
    /// Supplies a blank item that ReadItem fills from the source stream.
    /// </summary>
    protected abstract StorageItem CreateItem();

    /// <summary>
    /// Live view of the indexed items, ordered by mg_keyComparer over their locations.
    /// </summary>
    public IList<StorageItem> Items
    {
      get { return m_items.Values; }
    }

    public IEnumerable<Storage> Slaves
    {
      get { return m_slaveStorages; }
    }

    public bool Slave
    {
      get { return m_slave; }
    }

    /// <summary>
    /// False while a write stream from OpenWrite or any read stream from OpenRead is still open;
    /// FindSlaveStorage only reuses slaves for which this is true.
    /// </summary>
    public bool Available
    {
      get { return ( m_busyWriteStream == null ) && ( m_busyReadStreams == 0 ); }
    }

    public bool CanUpdateInPlace
    {
      get { return m_canUpdateInPlace; }
    }

    /// <summary>
    /// Returns the first item in comparer order when its offset is zero or less, and null
    /// otherwise. Later items never replace it, because firstItem is only assigned once.
    /// </summary>
    public StorageItem FirstItem
    {
      get
      {
        StorageItem firstItem = null;

        foreach( StorageItem item in m_items.Values )
        {
          if( item.Location.Offset > 0 )
            break;
          if( firstItem == null )
            firstItem = item;
          if( item.Location.TotalSize > 0 )
            break;
        } // foreach( StorageItem item in m_items.Values )

        return firstItem;
      }
    }

    public StorageHandler Handler
    {
      get { return m_handler; }
    }

    /// <summary>
    /// Reads items one after another from source until ReadItem signals the end. Each item gets its
    /// disk number, data size and footer size by skipping over its data, and is then indexed here
    /// and registered with the handler.
    /// </summary>
    public virtual void ReadItems( FileSystemEventsSession session, Stream source )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );

      bool endOfStorage = false;
      while( !endOfStorage )
      {
        StorageItem item = this.ReadItem( session, source, ref endOfStorage );
        if( item != null )
        {
          // When ReadItem sets the end flag it returns null by default, so this skip only matters
          // for an override that returns an item together with the end flag; such an item is
          // indexed without data or footer sizes.
          if( !endOfStorage )
          {
            item.Location.DiskNumber = item.DiskNumber();
            item.Location.DataSize = item.SkipData( source );
            item.Location.FooterSize = item.ReadFooter( source );
          }

          item.Location.Storage = this;
          // SortedList.Add throws on a duplicate key, so two items whose locations compare equal
          // make reading fail.
          m_items.Add( item.Location, item );

          this.Handler.AddItem( item );
        } // if( item != null )
      } // while 
    }

    public Stream OpenRead( StorageItem item )
    {
      return OpenRead( null, item, null );
    }

    /// <summary>
    /// The item must already be indexed here. The handler reference taken below stays held after a
    /// successful return and is released by NotifyStream_ClosingReadStream when the caller closes
    /// the stream.
    /// </summary>
    public Stream OpenRead(
      FileSystemEventsSession session, StorageItem item, object context )
    {
      if( !m_items.ContainsKey( item.Location ) )
        throw new FileSystemInternalException( "Item not found." );
      // The data starts right after the header; for example, Offset 100 and HeaderSize 30 put the
      // data at 130.
      long itemOffset = item.Location.Offset + item.Location.HeaderSize;
      long itemSize = item.Location.DataSize;

      this.Handler.AddReference();
      // Any idle cached write stream is completed and closed before the file is opened for
      // reading.
      this.CloseCachedStreams( true );
      try
      {
        Stream rawReader = null;

        // acquire a new one in a thread-safe manner
        using( this.Handler.AcquireLockToken() )
        {
          // Counted under the lock so that Available and the close handler agree on how many read
          // streams are outstanding.
          ++m_busyReadStreams;

          if( m_cachedReadStream != null )
          {
            rawReader = m_cachedReadStream;
            m_cachedReadStream = null;

            // Close the cached read stream if we cannot use it.
            if( rawReader is ForwardSeekableStream )
            {
              // A ForwardSeekableStream cannot move backwards, so a cached reader already past the
              // item's data is closed and a fresh one is opened below.
              if( ( itemOffset < rawReader.Position ) )
              {
                rawReader.Close();
                rawReader = null;
              }
            }

          } // if( m_cachedReadStream != null )
        }

        if( rawReader == null )
          rawReader = this.OnOpenReadOpenStorageFile();

        try
        {
          rawReader = this.OnReadStreamOpened(
            session, item, rawReader, context );
          // Non-seekable readers are wrapped so the positioning below can still skip forward.
          if( !rawReader.CanSeek && !( rawReader is ForwardSeekableStream ) )
            rawReader = new ForwardSeekableStream( rawReader );

          rawReader = this.OnPreparingReadStream(
            session, item, rawReader, context );

          // Recomputed because the hooks above receive the item and may change its location.
          itemOffset = item.Location.Offset + item.Location.HeaderSize;
          itemSize = item.Location.DataSize;

          if( rawReader.Position != itemOffset )
          {
            // A forward-only stream that is still before the target can be advanced; one already
            // past it cannot be used.
            if( ( rawReader.CanSeek ) || ( rawReader.Position < itemOffset ) )
            {
              rawReader.Seek( itemOffset, SeekOrigin.Begin );
            }
            else
            {
              throw new FileSystemInternalException(
                "A non-seekable stream was open on a file, with a position already behind the target offset." );
            }
          }

          // OffsetStream limits the caller to the item's data window. The raw reader rides along
          // as user data so the close handler can cache it for the next OpenRead.
          NotifyStream notifier = 
            new NotifyStream( new OffsetStream( rawReader, itemOffset, itemSize ), rawReader );
          notifier.Transient = true;
          notifier.ClosingStream += new NotifyStreamClosingEventHandler( this.NotifyStream_ClosingReadStream );

          return notifier;
        }
        catch
        {
          // Failures after the raw reader was obtained close it here, then fall through to the
          // outer catch.
          rawReader.Close();
          throw;
        }
      }
      catch
      {
        // decrement busy read streams
        using( this.Handler.AcquireLockToken() )
        {
          --m_busyReadStreams;
        }
        this.Handler.ReleaseReference();
        throw;
      }
    }

    /// <summary>
    /// Asks for the widest sharing first and narrows to Read, then None, each time the file reports
    /// that mode as unsupported. Any other exception propagates.
    /// </summary>
    public Stream OnOpenReadOpenStorageFile()
    {
      Stream newRawReader = null;
      try
      {
        newRawReader = m_storageFile.OpenRead( FileShare.ReadWrite );
      }
      catch( FileSystemNotSupportedException )
      {
        try
        {
          newRawReader = m_storageFile.OpenRead( FileShare.Read );
        }
        catch( FileSystemNotSupportedException )
        {
          newRawReader = m_storageFile.OpenRead( FileShare.None );
        }
      }

      return newRawReader;
    }

    /// <summary>
    /// Records that item changed and marks the storage as needing an update, then notifies the
    /// handler. States other than NeedUpdate and Discarded only set the flag.
    /// </summary>
    public void RequiresUpdate( StorageItem item )
    {
      this.Handler.AddReference();
      try
      {
        m_requiresUpdate = true;

        switch( item.State )
        {
          case StorageItemState.NeedUpdate:
            {
              // An item not yet assigned to any storage is appended at the next free offset.
              if( item.Location.Storage == null )
                this.AddItem( item );

              // In-place patching stays possible only while every pending item allows it and keeps
              // a header of the same size. For example, a stored header of 30 bytes rewritten as
              // 34 would shift the data, so the flag drops to false.
              m_canUpdateInPlace = m_canUpdateInPlace && item.AllowsUpdateInPlace;
              m_canUpdateInPlace = m_canUpdateInPlace &&
                ( ( ( item.Location.HeaderSize == 0 ) ||
                    ( item.Location.HeaderSize == item.CurrentHeaderSize ) ) );
              break;
            } // case StorageItemState.NeedUpdate
          case StorageItemState.Discarded:
            {
              // Discarding an item that occupies bytes leaves a gap that only a full rewrite
              // removes.
              m_canUpdateInPlace &= ( item.Location.TotalSize == 0 );
              this.RemoveItem( item );
              break;
            } // case StorageItemState.Discarded
        } // switch( item.State )

        this.Handler.RequiresUpdate();
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    public virtual Stream OpenWrite( StorageItem item )
    {
      return this.OpenWrite( null, item, null );
    }

    /// <summary>
    /// Returns a stream positioned at the item's data. When this storage cannot take the write, the
    /// item is moved to a slave storage and that slave's stream is returned instead.
    /// </summary>
    public virtual Stream OpenWrite(
      FileSystemEventsSession session, StorageItem item, object context )
    {
      if( item.Location.Storage != this )
        throw new FileSystemInternalException( "Opening invalid storage for writing." );

      // Two references are taken on success: this one is released in the finally block, and the
      // one taken just before returning is held until NotifyStream_ClosingWriteStream.
      this.Handler.AddReference();
      try
      {
        Stream stream = null;

        Storage targetStorage = null;

        // remove the entry
        this.RemoveItem( item );

        if( m_canUpdateInPlace && ( m_busyWriteStream == null ) )
        {
          try
          {
            if( m_cachedWriteStream != null )
            {
              stream = m_cachedWriteStream;
              m_cachedWriteStream = null;
            }
            else
            {
              m_storageFile = this.OnOpenWriteOpeningStorageFile(
                item, m_storageFile, context );

              // A new file stream is opened only for a slave, or when the handler cannot split;
              // otherwise stream stays null and the write goes to a slave.
              if( this.Slave || ( !this.Handler.CanSplit ) )
              {
                stream = this.OnOpenWriteOpenStorageFile();

                if( stream != null )
                {
                  stream = OnOpenWriteStreamOpened(
                    session, item, stream, context );
                }
              }
            }
          }
          catch
          {
            // Any failure while obtaining a stream is absorbed, and the write falls back to a
            // slave storage.
            stream = null;
          }
        }

        if( stream == null )
        {
          // get a storage and queue the command there
          targetStorage = this.FindSlaveStorage();

          // The item is reset and re-queued on the slave. Since RemoveItem cleared its storage,
          // RequiresUpdate there appends it at the slave's next offset before OpenWrite runs on
          // the slave.
          item.Location.Clear();
          item.State = StorageItemState.NeedUpdate;
          targetStorage.RequiresUpdate( item );

          return targetStorage.OpenWrite( session, item, context );
        }
        else
        {
          // Captured before pending empty items are written, because those items are placed at
          // this offset first.
          uint diskNumber = this.NextDisk;
          long itemOffset = this.NextOffset;

          if( stream.CanSeek )
          {
            stream.Seek( itemOffset, SeekOrigin.Begin );
          }
          else if( stream is PositionedStream )
          {
            // A PositionedStream already tracks its position, so a mismatch means the write cannot
            // land at the expected offset.
            if( itemOffset != stream.Position )
              throw new FileSystemInternalException( "Invalid position while writing item to a non-seekable stream." );
          }
          else
          {
            stream = new PositionedStream( stream, itemOffset );
          }

          // Recorded as busy so Available reports false and a second OpenWrite cannot reuse the
          // stream until it is closed.
          m_busyWriteStream = stream;
          stream = new PassThroughStream( stream );

          // Pending items that have no bytes yet are written in front of this item; their combined
          // size moves its offset forward.
          IList<StorageItem> emptyItems = new List<StorageItem>();

          foreach( StorageItem it in m_items.Values )
          {
            if( ( it.State == StorageItemState.NeedUpdate ) && ( it.Location.TotalSize == 0 ) )
              emptyItems.Add( it );
          }

          itemOffset = this.UpdateEmptyItems( emptyItems, stream, itemOffset );

          item.Location.Clear();
          item.Location.DiskNumber = diskNumber;
          item.Location.Offset = itemOffset;
          // The header goes out now; the data size is derived from the final position when the
          // stream closes.
          item.Location.HeaderSize = item.WriteHeader( stream );

          stream = this.OnPreparingWriteStream( stream );

          NotifyStream notifier = new NotifyStream( stream, item );
          notifier.Transient = true;
          notifier.WritingToStream += new WritingToStreamEventHandler( this.NotifyStream_WritingToStream );
          notifier.ClosingStream += new NotifyStreamClosingEventHandler( this.NotifyStream_ClosingWriteStream );

          // This second reference outlives this method and is released when the returned stream is
          // closed.
          this.Handler.AddReference();
          return notifier;
        }
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Opens the storage file for writing. It returns null when an existing non-empty file needs an
    /// ending header but its stream cannot seek, which makes OpenWrite fall back to a slave.
    /// </summary>
    public Stream OnOpenWriteOpenStorageFile()
    {
      Stream newStream = null;
      if( m_storageFile.Exists && m_storageFile.Size != 0 )
      {
        newStream = m_storageFile.OpenWrite( false, FileShare.Read );

        if( this.HasEndingHeader && !newStream.CanSeek )
        {
          newStream.Close();
          newStream = null;
        }
      }
      else
      {
        // If we need to create the file, it is advantageous to defer the actual creation,
        // because we can control some folder batch changes.

        AutoBatchUpdate creationUpdate = new AutoBatchUpdate( m_storageBatch );
        using( creationUpdate )
        {
          // First, we make sure to do that batch update change by creating the file.
          if( !m_storageFile.Exists )
            m_storageFile.Create();

          // Read sharing is tried first unless the file has a HostFile, and a failure under Read
          // sharing is retried once with no sharing.
          FileShare shareMode =
            ( m_storageFile.HostFile != null ) ? FileShare.None : FileShare.Read;

          try
          {
            try
            {
              newStream = m_storageFile.OpenWrite( true, shareMode );
            }
            catch
            {
              if( shareMode == FileShare.None )
                throw;

              newStream = m_storageFile.OpenWrite( true, FileShare.None );
            }
          }
          finally
          {
            // Runs whether opening failed or threw, so a file created above is not left behind
            // without a stream.
            if( newStream == null )
            {
              try
              {
                // If the stream could not be opened for writing, then we delete the file.
                m_storageFile.Delete();
              }
              catch
              {
                // Ignore the exception, the file might already be read-only.
              }
            }
          }
        }
      }

      return newStream;
    }

    public void Update()
    {
      this.Update( null );
    }

    /// <summary>
    /// Writes all pending changes to the storage file. In-place patching is used when possible;
    /// otherwise every surviving item is copied into a commit file that takes the place of the
    /// storage file.
    /// </summary>
    public virtual void Update( FileSystemEventsSession session )
    {
      CommitFile commitFile = null;
      Stream stream = null;
      try
      {
        if( m_canUpdateInPlace )
        {
          // Slave storages always need a stream, because their items are appended to this file.
          bool useUpdateStream = m_slaveStorages.Count > 0;

          bool hasEmptyItems = false;
          // Any pending item requires a stream. hasEmptyItems is set, and the scan stops, at the
          // first pending item that already occupies bytes.
          foreach( StorageItem item in m_items.Values )
          {
            if( item.State == StorageItemState.NeedUpdate )
            {
              useUpdateStream = true;
              if( item.Location.TotalSize > 0 )
              {
                hasEmptyItems = true;
                break;
              }
            }
          }

          // Nothing to write: the cached write stream is only completed and closed.
          if( !useUpdateStream )
          {
            this.CloseCachedStreams( true );
            return;
          }

          if( m_cachedWriteStream != null )
          {
            stream = m_cachedWriteStream;
            m_cachedWriteStream = null;
          }
          else
          {
            long storageFileSize = 0;

            if( m_storageFile.Exists )
            {
              storageFileSize = m_storageFile.Size;

              try
              {
                stream = m_storageFile.OpenWrite( false );
              }
              catch
              {
                stream = null;
              }
            }
            else
            {
              stream = m_storageFile.CreateWrite();
            }

            if( stream != null )
              stream = this.OnUpdateStreamOpened( session, stream, null );

            if( stream != null && !stream.CanSeek )
            {
              // A size of -1, or an ending header on a non-empty file, cannot be handled by an
              // append-only stream, so the commit-file path below is used instead.
              if( ( storageFileSize == -1 ) ||
                ( ( storageFileSize > 0 ) && this.HasEndingHeader ) )
              {
                stream.Close();
                stream = null;
              }
              else
              {
                // Non-seekable streams are tracked as starting at the current file size, so
                // offsets stay consistent with existing items.
                stream = new PositionedStream( stream, storageFileSize );
              }
            } // if( stream != null && !stream.CanSeek )

          } // if( m_cachedWriteStream != null )

          // Patching items that already have bytes needs seeking back into the file.
          if( ( stream != null ) && !stream.CanSeek && ( hasEmptyItems ) )
          {
            stream.Close();
            stream = null;
          }
        } // if( m_canUpdateInPlace )

        if( stream == null )
        {
          // The commit path re-creates the whole file: cached writes are completed first, then the
          // hook may substitute the file before a CommitFile in the handler's temp folder is
          // opened over it.
          this.CloseCachedStreams( session, true );
          m_storageFile = this.OnUpdateCreatingCommitFile(
            session, m_storageFile, this.Handler.TempFolder );
          commitFile = new CommitFile( m_storageFile, this.Handler.TempFolder );
          stream = commitFile.OpenWrite( true );
          stream = this.OnUpdateStreamOpened( session, stream, commitFile );

          if( !stream.CanSeek )
            stream = new PositionedStream( stream );

          // Source and destination are both this storage, so surviving items are re-indexed here
          // at their new offsets.
          this.MoveItems( session, stream, this );
        }
        else
        {
          if( !stream.CanSeek && ( !(stream is PositionedStream) ) )
            stream = new PositionedStream( stream );

          this.UpdateItems( session, stream );
        }

        // Lets subclasses finish the file on the same stream before it is closed in the finally
        // block.
        this.Complete( session, stream );
      }
      finally
      {
        if( stream != null )
          stream.Close();

        // Reset even on failure, so the next round of changes starts from an in-place attempt.
        m_requiresUpdate = false;
        m_canUpdateInPlace = true;
      }
    }

    /// <summary>
    /// Closes this storage's cached read stream and recurses into every slave storage.
    /// </summary>
    public void FinalRelease()
    {
      if( m_cachedReadStream != null )
      {
        m_cachedReadStream.Close();
        m_cachedReadStream = null;
      }

      foreach( Storage slave in m_slaveStorages )
        slave.FinalRelease();
    }

    /// <summary>
    /// Empties the slave queue depth-first: each slave cleans up its own slaves, drops its cached
    /// streams without completing them, and has its file deleted.
    /// </summary>
    public void CleanUpSlaveStorages()
    {
      while( m_slaveStorages.Count > 0 )
      {
        Storage slave = m_slaveStorages.Dequeue();
        slave.CleanUpSlaveStorages();
        slave.CloseCachedStreams( false );
        slave.CloseCachedReadStreams();
        slave.m_storageFile.Delete();
      }
    }

    /// <summary>
    /// Switches to the file for the new disk. Cached read streams belong to the previous file, so
    /// they are closed.
    /// </summary>
    public virtual void DiskChanged( bool writing, uint diskNumber, AbstractFile storageFile )
    {
      m_storageFile = storageFile;

      m_currentDisk = diskNumber;
      this.CloseCachedReadStreams();
    }

    /// <summary>
    /// These four methods forward to the batch target chosen in the constructor and do nothing when
    /// there is none.
    /// </summary>
    public void BeginUpdate( Xceed.FileSystem.FileSystemEvents events, object userData )
    {
      if( m_storageBatch != null )
        m_storageBatch.BeginUpdate( events, userData );
    }

    public void BeginUpdate()
    {
      if( m_storageBatch != null )
        m_storageBatch.BeginUpdate();
    }

    public void EndUpdate( Xceed.FileSystem.FileSystemEvents events, object userData )
    {
      if( m_storageBatch != null )
        m_storageBatch.EndUpdate( events, userData );
    }

    public void EndUpdate()
    {
      if( m_storageBatch != null )
        m_storageBatch.EndUpdate();
    }

    protected virtual bool HasEndingHeader
    {
      get { return false; }
    }

    protected AbstractFile StorageFile
    {
      get { return m_storageFile; }
    }

    /// <summary>
    /// Appends item after the last indexed item, on its disk and at its end offset, and indexes it
    /// here.
    /// </summary>
    protected virtual void AddItem( StorageItem item )
    {
      this.Handler.AddReference();
      try
      {
        item.Location.Clear();
        // Computed from the current last entry before item is added, so it never counts itself.
        item.Location.DiskNumber = this.NextDisk;
        item.Location.Offset = this.NextOffset;
        item.Location.Storage = this;

        m_items.Add( item.Location, item );
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Drops item from the index. If it occupied bytes, a DiscardedStorageItem takes over its space
    /// and in-place updating is disabled, so only a full rewrite reclaims it.
    /// </summary>
    protected virtual void RemoveItem( StorageItem item )
    {
      this.Handler.AddReference();
      try
      {
        m_items.Remove( item.Location );

        if( item.Location.TotalSize > 0 )
        {
          DiscardedStorageItem discardedItem = new DiscardedStorageItem( item );

          m_items.Add( discardedItem.Location, discardedItem );
          m_canUpdateInPlace = false;
        }

        // The item is left unassigned; RequiresUpdate uses the null storage to decide whether to
        // re-add it.
        item.State = StorageItemState.Unassigned;
        item.Location.Storage = null;
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Reads one header at the current source position. A header size of zero marks the end of the
    /// storage and yields null.
    /// </summary>
    protected virtual StorageItem ReadItem(
      FileSystemEventsSession session, Stream source, ref bool endOfStorage )
    {
      StorageItem item = this.CreateItem();

      item.Location.Offset = source.Position;
      item.Location.HeaderSize = item.ReadHeader( source );

      if( item.Location.HeaderSize == 0 )
      {
        endOfStorage = true;
        return null;
      }

      return item;
    }

    /// <summary>
    /// Uses an events session from FileSystemEvents.Empty for callers that have none.
    /// </summary>
    protected virtual void CloseCachedStreams( bool complete )
    {
      FileSystemEventsSession noAccessSession =
        FileSystemEvents.Empty.CreateSession( null, null );
      this.CloseCachedStreams( noAccessSession, complete );
    }

    /// <summary>
    /// Under the handler lock, optionally runs Complete on the cached write stream, then closes it.
    /// The cached read stream is left alone.
    /// </summary>
    protected virtual void CloseCachedStreams( FileSystemEventsSession session, bool complete )
    {
      using( this.Handler.AcquireLockToken() )
      {
        if( m_cachedWriteStream != null )
        {
          if( complete )
            this.Complete( session, m_cachedWriteStream );

          m_cachedWriteStream.Close();
          m_cachedWriteStream = null;
        }
      }
    }

    protected virtual void CloseCachedReadStreams()
    {
      using( this.Handler.AcquireLockToken() )
      {
        if( m_cachedReadStream != null )
        {
          m_cachedReadStream.Close();
          m_cachedReadStream = null;
        }
      }
    }

    protected virtual void Complete( FileSystemEventsSession session, Stream stream )
    {
    }

    // This updates items carefully, since the items that are empty might be
    // not at the offset/disk, and overlapping another item.
    protected virtual long UpdateEmptyItems(
      IEnumerable<StorageItem> emptyItems, Stream destStream, long offset )
    {
      // Each item is removed before its location changes and re-added afterwards, so the index is
      // keyed on the new location.
      foreach( StorageItem item in emptyItems )
      {
        m_items.Remove( item.Location );
        if( item.State == StorageItemState.NeedUpdate )
        {
          item.Location.Offset = offset;
          item.Location.HeaderSize = item.WriteHeader( destStream );
          item.Location.DataSize = item.WriteEmptyData( destStream );
          item.Location.FooterSize = item.WriteFooter( destStream );
          // Items are laid out back to back; for example, starting at 500 with items of 20 and 15
          // bytes gives offsets 500 and 520 and returns 535.
          offset += item.Location.TotalSize;
          m_items.Add( item.Location, item );
        }
        else if( item.State != StorageItemState.Discarded )
        {
          throw new FileSystemInternalException( "Unexpected item state." );
        }
      } // foreach( StorageItem item in emptyItems )

      return offset;
    }

    /// <summary>
    /// Patches items in place: each pending item with bytes gets its header and footer rewritten at
    /// its current offset, leaving its data untouched. Pending empty items and discarded entries
    /// are then rewritten after the last occupied byte, and slave items are appended after them.
    /// </summary>
    protected virtual void UpdateItems( FileSystemEventsSession session, Stream destStream )
    {
      IList<StorageItem> emptyItems = new List<StorageItem>();
      long lastOffset = 0;
      foreach( StorageItem item in m_items.Values )
      {
        if( item.State == StorageItemState.NeedUpdate )
        {
          if( item.Location.TotalSize == 0 )
          {
            emptyItems.Add( item );
          }
          else
          {
            if( session != null )
            {
              this.OnPrepartingItemUpdate( session, item,
                item.Location.HeaderSize + item.Location.FooterSize, destStream );
            }

            // Rewrites using the stored header size, which RequiresUpdate required to match the
            // current one for in-place updates.
            destStream.Seek( item.Location.Offset, SeekOrigin.Begin );
            item.WriteHeader( destStream, item.Location.HeaderSize );

            if( session != null )
              this.OnUpdatingItem( session, item, item.Location.HeaderSize );

            if( item.Location.FooterSize > 0 )
            {
              // Skips over the unchanged data to reach the footer.
              destStream.Seek( item.Location.DataSize, SeekOrigin.Current );
              item.WriteFooter( destStream, item.Location.FooterSize );

              if( session != null )
                this.OnUpdatingItem( session, item, item.Location.FooterSize );
            }

            if( session != null )
              this.OnItemUpdated( session, item, destStream );
          }
        }
        else if( item.State == StorageItemState.Discarded )
        {
          emptyItems.Add( item );
        }

        // Tracks the end of the last occupied item in comparer order; for example, offset 200 with
        // a total of 80 gives 280.
        if( item.Location.TotalSize > 0 )
          lastOffset = item.Location.Offset + item.Location.TotalSize;
      }

      // When no item occupies bytes, lastOffset stays zero and the empty items are written
      // wherever the stream currently is.
      if( lastOffset > 0 )
      {
        if( destStream.CanSeek )
        {
          destStream.Seek( lastOffset, SeekOrigin.Begin );
        }
        else if( destStream.Position != lastOffset )
        {
          throw new FileSystemInternalException(
            "A non-seekable stream was used to update an archive in-place." );
        }
      }

      lastOffset = this.UpdateEmptyItems( emptyItems, destStream, lastOffset );
      this.MoveSlaveStorages( session, destStream, this );
    }

    /// <summary>
    /// Copies this storage's surviving items into destStream and indexes them in destStorage. Runs
    /// of unchanged neighbours are copied as a single block, changed items are re-emitted with
    /// fresh headers and footers, and any other item is dropped.
    /// </summary>
    protected virtual void MoveItems(
      FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      Stream sourceStream = m_storageFile.OpenRead( FileShare.Read );

      sourceStream = this.OnReadStreamOpened( session, null, sourceStream, session );
      try
      {
        if( !sourceStream.CanSeek )
          sourceStream = sourceStream = new ForwardSeekableStream( sourceStream );

        // The snapshot lets the index be cleared and refilled while still iterating the old
        // entries.
        SortedList<StorageKey, StorageItem> prevItems =
          new SortedList<StorageKey, StorageItem>( m_items, mg_keyComparer );
        m_items.Clear();
        long destOffset = 0;
        long sourceOffset = 0;
        long copySize = 0;

        // Unassigned items that need no update on move join the current run; every other item
        // first flushes that run.
        foreach( StorageItem item in prevItems.Values )
        {
          bool itemRequiresUpdateOnMove = item.RequiresUpdateOnMove;
          if( ( item.State == StorageItemState.Unassigned ) &&
            ( !itemRequiresUpdateOnMove ) )
          {
            if( session != null )
              this.OnPreparingItemMove( session, item, 0, destStream );

            // The first item of a run fixes where the run is read from and where it lands.
            if( copySize == 0 )
            {
              sourceOffset = item.Location.Offset;
              destOffset = destStream.Position;
            }
            // Items inside a run keep their spacing; for example, a run landing at 1000 puts a
            // second item of a run that already holds 120 bytes at 1120.
            item.Location.Offset = destOffset + copySize;
            item.Location.Storage = destStorage;
            destStorage.m_items.Add( item.Location, item );
            copySize += item.Location.TotalSize;

            if( session != null )
              this.OnItemMoved( session, item, destStream );
          }
          else
          {
            // Items not selected here are discarded entries, or have some other state, and are
            // never written.
            bool updateItem =
              ( item.State == StorageItemState.NeedUpdate ) ||
              ( ( item.State == StorageItemState.Unassigned ) && itemRequiresUpdateOnMove );

            if( session != null )
            {
              // The progress size includes the pending run, plus the rewritten item when there is
              // one.
              long itemSize = copySize;
              if( updateItem )
                itemSize += item.CurrentHeaderSize + item.CurrentFooterSize + item.Location.DataSize;

              this.OnPreparingItemMove( session, item, itemSize, destStream );
            }

            if( copySize != 0 )
            {
              // A run that starts at offset zero is read from the stream's current position
              // without seeking.
              if( sourceOffset != 0 )
                sourceStream.Seek( sourceOffset, SeekOrigin.Begin );

              if( session != null )
              {
                StreamCopy.Copy(
                  sourceStream, destStream, copySize, 65536,
                  delegate( long bytesWritten )
                  {
                    this.OnMovingItem( session, bytesWritten );
                  } );
              }
              else
              {
                StreamCopy.Copy( sourceStream, destStream, copySize, 65536 );
              }

              copySize = 0;
            } // if( copySize != 0 )

            if( updateItem )
            {
              if( item.Location.DataSize > 0 )
                this.OnMoveItemsSeekToData( session, sourceStream, item );

              // Moved items are stamped with the main storage's current disk, not with this
              // storage's disk.
              item.Location.DiskNumber = this.Handler.MainStorage.m_currentDisk;
              item.Location.Offset = destStream.Position;
              item.Location.HeaderSize = item.WriteHeader( destStream );

              if( session != null )
                this.OnMovingItem( session, item.Location.HeaderSize );

              if( item.Location.DataSize > 0 )
              {
                if( session != null )
                {
                  StreamCopy.Copy(
                    sourceStream, destStream, item.Location.DataSize, 65536,
                    delegate( long bytesWritten )
                    {
                      this.OnMovingItem( session, bytesWritten );
                    } );
                }
                else
                {
                  StreamCopy.Copy(
                    sourceStream, destStream, item.Location.DataSize );
                }
              }
              else
              {
                // With no data to copy, the item gets its format's empty data instead.
                item.Location.DataSize = item.WriteEmptyData( destStream );
              }

              item.Location.FooterSize = item.WriteFooter( destStream );

              if( session != null )
                this.OnMovingItem( session, item.Location.FooterSize );

              item.Location.Storage = destStorage;
              destStorage.m_items.Add( item.Location, item );

              if( session != null )
                this.OnItemMoved( session, item, destStream );
            } // if(updateItem)
          } // if( ( item.State == StorageItemState.Unassigned ) && ( !itemRequiresUpdateOnMove ) )
        } // foreach( StorageItem item in prevItems.Values )

        // Flushes a run still pending after the last item, without progress callbacks.
        if( copySize != 0 )
        {
          if( sourceOffset != 0 )
            sourceStream.Seek( sourceOffset, SeekOrigin.Begin );

          StreamCopy.Copy( sourceStream, destStream, copySize );
        }
      }
      finally
      {
        sourceStream.Close();
      }

      // Slave items are appended after this storage's items, in the same destination.
      this.MoveSlaveStorages( session, destStream, destStorage );
    }

    /// <summary>
    /// Reuses the first queued slave that is idle and still patchable in place; otherwise the
    /// handler creates a new one, marked as a slave and queued.
    /// </summary>
    protected virtual Storage FindSlaveStorage()
    {
      foreach( Storage slave in m_slaveStorages )
      {
        if( slave.Available && ( slave.CanUpdateInPlace ) )
          return slave;
      }

      Storage newSlave = this.Handler.CreateNewStorage();
      newSlave.m_slave = true;

      m_slaveStorages.Enqueue( newSlave );
      return newSlave;
    }

    /// <summary>
    /// Each slave's cached write stream is closed without being completed before its items are
    /// copied out of its file.
    /// </summary>
    protected virtual void MoveSlaveStorages(
      FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      foreach( Storage slave in m_slaveStorages )
      {
        slave.CloseCachedStreams( false );
        slave.MoveItems( session, destStream, destStorage );
      }
    }

    /// <summary>
    /// Hook that may wrap or replace a freshly opened read stream; MoveItems calls it with a null
    /// item.
    /// </summary>
    protected virtual Stream OnReadStreamOpened(
      FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return stream;
    }

    protected virtual Stream OnPreparingReadStream(
      FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return stream;
    }

    protected virtual AbstractFile OnOpenWriteOpeningStorageFile(
      StorageItem item, AbstractFile storageFile, object context )
    {
      return storageFile;
    }

    protected virtual Stream OnOpenWriteStreamOpened(
      FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return stream;
    }

    protected virtual Stream OnClosingReadStream( NotifyStream notifyStream, Stream stream )
    {
      return stream;
    }

    protected virtual Stream OnPreparingWriteStream( Stream stream )
    {
      return stream;
    }

    protected virtual void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
    {
    }

    protected virtual void OnClosingWriteStream(
      NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
    }

    protected virtual AbstractFile OnUpdateCreatingCommitFile(
      FileSystemEventsSession session, AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      return matchingFile;
    }

    protected virtual Stream OnUpdateStreamOpened(
      FileSystemEventsSession session, Stream stream, CommitFile commitFile )
    {
      return stream;
    }

    /// <summary>
    /// Positions the source at the item's data, just past its header.
    /// </summary>
    protected virtual long OnMoveItemsSeekToData(
      FileSystemEventsSession session, Stream sourceStream, StorageItem item )
    {
      return sourceStream.Seek( item.Location.Offset + item.Location.HeaderSize, SeekOrigin.Begin );
    }

    protected virtual void OnPreparingItemMove(
      FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
    }

    protected virtual void OnMovingItem( FileSystemEventsSession session, long bytesWritten )
    {
    }

    protected virtual void OnItemMoved(
      FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
    }

    protected virtual void OnPrepartingItemUpdate(
      FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
    }

    protected virtual void OnUpdatingItem(
      FileSystemEventsSession session, StorageItem item, long bytesWritten )
    {
    }

    protected virtual void OnItemUpdated(
      FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
    }

    /// <summary>
    /// End of the last of count items; for example, offset 300 plus a total size of 45 gives 345.
    /// </summary>
    protected virtual long OnGetNextOffset( IList<StorageItem> items, int count )
    {
      StorageItem itm = items[count - 1];
      return itm.Location.Offset + itm.Location.TotalSize;
    }

    /// <summary>
    /// Drops both cached streams, because they belong to the current disk's file.
    /// </summary>
    protected virtual void ChangeDisk(
      FileSystemEventsSession session, uint diskNumber, Stream stream, StorageItem item )
    {
      this.CloseCachedStreams( false );
      this.CloseCachedReadStreams();
    }

    /// <summary>
    /// Disk of the last indexed item in comparer order, or 0 when the index is empty.
    /// </summary>
    protected virtual uint NextDisk
    {
      get
      {
        IList<StorageItem> items = m_items.Values;
        int itemCount = items.Count;
        if( itemCount == 0 )
          return 0;

        StorageItem lastItem = items[itemCount - 1];
        return lastItem.Location.DiskNumber;
      }
    }

    /// <summary>
    /// End of the last indexed item as computed by OnGetNextOffset, or 0 when the index is empty.
    /// </summary>
    private long NextOffset
    {
      get
      {
        IList<StorageItem> items = m_items.Values;
        int itemCount = items.Count;
        if( itemCount == 0 )
          return 0;

        return this.OnGetNextOffset( items, itemCount );
      }
    }

    /// <summary>
    /// Runs when a stream from OpenRead closes. Under the lock, the raw reader fills the cache slot
    /// if it is empty and is closed otherwise, and the read count drops. The reference OpenRead
    /// kept is released even if this fails.
    /// </summary>
    private void NotifyStream_ClosingReadStream( Object sender, NotifyStreamArgs args )
    {
      Stream stream = args.UserData as Stream;

      stream = this.OnClosingReadStream( sender as NotifyStream, stream );
      try
      {
        using( this.Handler.AcquireLockToken() )
        {
          if( m_cachedReadStream == null )
          {
            m_cachedReadStream = stream;
            stream = null;
          }
          else
          {
            stream.Close();
          }

          --m_busyReadStreams;
        }
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    private void NotifyStream_WritingToStream( Object sender, DataNotifyStreamArgs args )
    {
      this.OnWritingToStream( sender as NotifyStream, args );
    }

    /// <summary>
    /// Runs when a stream from OpenWrite closes. The data size is derived from the end position,
    /// for example 1000 minus offset 100 minus a 30-byte header gives 870. The footer is then
    /// written and the item is indexed here.
    /// </summary>
    private void NotifyStream_ClosingWriteStream( Object sender, NotifyStreamArgs args )
    {
      try
      {
        NotifyStream notifyStream = sender as NotifyStream;
        Stream destStream = notifyStream.InnerStream;

        try
        {
          StorageItem item = args.UserData as StorageItem;
          item.Location.DataSize =
            destStream.Position - item.Location.Offset - item.Location.HeaderSize;

          this.OnClosingWriteStream( notifyStream, destStream, item );

          item.Location.FooterSize = item.WriteFooter( destStream );
          item.Location.Storage = this;
          m_items.Add( item.Location, item );
        }
        finally
        {
          destStream.Close();

          // The busy stream goes back to the cache slot, which makes the storage available again.
          m_cachedWriteStream = m_busyWriteStream;
          m_busyWriteStream = null;
        }
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    #region Fields

    /// <summary>
    /// Handler shared with sibling storages: it owns the lock, the references, the temp folder and
    /// the main storage.
    /// </summary>
    private StorageHandler m_handler;
    private AbstractFile m_storageFile;
    /// <summary>
    /// Batch target chosen in the constructor; it may be null.
    /// </summary>
    private IBatchUpdateable m_storageBatch;

    private Stream m_cachedReadStream;
    /// <summary>
    /// Number of streams from OpenRead that are not yet closed.
    /// </summary>
    private int m_busyReadStreams;

    private Stream m_cachedWriteStream;
    /// <summary>
    /// Underlying stream of the one write in progress, or null; it moves to m_cachedWriteStream
    /// when that write closes.
    /// </summary>
    private Stream m_busyWriteStream;

    /// <summary>
    /// Index of items keyed by their location objects; keys are removed before a location changes
    /// and re-added afterwards.
    /// </summary>
    private SortedList<StorageKey, StorageItem> m_items;
    bool m_requiresUpdate;
    /// <summary>
    /// Cleared by RemoveItem and RequiresUpdate when patching is no longer possible, and reset to
    /// true after each Update.
    /// </summary>
    bool m_canUpdateInPlace;
    /// <summary>
    /// Storages that took redirected writes, in creation order.
    /// </summary>
    private Queue<Storage> m_slaveStorages;
    /// <summary>
    /// Set by DiskChanged; MoveItems stamps moved items with the main storage's value.
    /// </summary>
    private uint m_currentDisk;
    bool m_slave;

    private static StorageKeyComparer mg_keyComparer = new StorageKeyComparer();

    #endregion
  } // class Storage
} // namespace Xceed.Utils.Storage
