using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Abstract base class for all files, the most basic unit of data in a file system.
  /// </summary>
  /// <remarks>
  /// Don't implement AbstractFile by yourself; derived from <see cref="DiskFile"/>,
  /// <see cref="MemoryFile"/>, 
  /// <see cref="ZipFileEntry"/> 
  /// and <see cref="HttpFile"/> or call GetFile on your own root folder to 
  /// get an instance of the correct type.
  /// </remarks>
  public abstract class AbstractFile : FileSystemItem
  {
    protected AbstractFile()
    {
    }

    #region Implementation of FileSystemItem

    // Copies this file onto the destination, replacing it if necessary.
    /// <summary>
    /// Copies the contents, attributes and timestamps of the current file onto the destination file.
    /// </summary>
    /// <param name="session">
    /// The file system event session to use.
    /// </param>
    /// <param name="destination">
    /// The destination file.
    /// </param>
    /// <param name="replaceExistingFiles">
    /// <b>true</b> to overwrite an existing destination file; <b>false</b> to throw an exception if the destination exists.
    /// </param>
    protected override void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
    {
      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      // This check must come before the existence and read-only checks. Opening the source for
      // reading and the same item for overwrite would erase the data before it could be read.
      if( this.IsSameAs( destination ) )
      {
        throw new FileSystemNotSupportedException( "Cannot copy a file onto itself.", this );
      }

      if( destination.Exists )
      {
        if( !replaceExistingFiles )
          throw new ItemAlreadyExistsException( destination );

        // The read-only check applies only when the destination exists and replacement is allowed.
        // A destination that does not exist yet has no attributes to test.
        if( ( destination.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( destination );
      }

      // The cast assumes the destination is a file. Any other item type throws
      // InvalidCastException here, after the checks above have already passed.
      AbstractFile d = ( AbstractFile )destination;
      session.Events.BeginSubOperation();
      try
      {
        // Properties are applied to the destination before any data is written, and again from
        // this file after the data is written. The call that comes first runs even when the
        // destination does not exist yet, so it must cope with an item that is about to be
        // created.
        d.ApplyPropertiesFrom( session.Events, session.UserData, this );
      }
      finally
      {
        session.Events.EndSubOperation();
      }

      bool destWasCreated = false;
      try
      {
        using( Stream inputStream = this.OpenRead( session.Events, session.UserData ) )
        {
          Stream outputStream = null;

          session.Events.BeginSubOperation();
          try
          {
            // The existence check is repeated on the destination after the property step. If it
            // now exists it is opened with overwrite set to true, which erases its content;
            // otherwise it is created and flagged so that a failure can remove it.
            if( d.Exists )
            {
              outputStream = d.OpenWrite( session.Events, session.UserData,  true  );
            }
            else
            {
              outputStream = d.CreateWrite( session.Events, session.UserData );
              destWasCreated = true;
            }
          }
          finally
          {
            session.Events.EndSubOperation();
          }

          try
          {
            // The copy moves data in 8192-byte blocks. Progress is reported once per block read,
            // so a 20000-byte file raises three byte events: 8192, 8192 and 3616.
            byte[] cache = new byte[8192];
            int bytesInCache = 0;
            while( ( bytesInCache = inputStream.Read( cache, 0, cache.Length ) ) > 0 )
            {
              // The loop condition already guarantees a positive count, so this test never fails.
              // Progress is reported before the write, which means a block counts as processed
              // even if the write then throws.
              if( bytesInCache > 0 )
                session.OnBytesProcessed( bytesInCache );

              outputStream.Write( cache, 0, bytesInCache );
            }
          }
          catch( IOException e )
          {
            // Only IOException is wrapped here. Other exceptions from the read or write loop pass
            // through unchanged to the cleanup below and on to the public caller.
            throw new FileSystemIOException( "An I/O exception occurred while copying the data from the item to its destination.", this, e );
          }
          finally
          {
            // Closing here rather than with a using block keeps the output stream open only while
            // bytes are copied; it is always closed before the partial-copy cleanup below runs its
            // Delete, so the destination is no longer held open when it is removed.
            outputStream.Close();
          }
        }
      }
      catch
      {
        // Only a destination this method created itself is deleted on failure. An existing
        // destination that was opened for overwrite is left as it is, because deleting it would
        // destroy a file the caller asked to replace, not one this copy added.
        if( destWasCreated )
        {
          // A failure while deleting the partial copy is swallowed so that the rethrow below
          // reports the original copy error instead of the cleanup error.
          try
          {
            d.Delete();
          }
          catch
          {
          }
        }

        throw;
      }

      session.Events.BeginSubOperation();
      try
      {
        // Attributes and timestamps are copied only after all the data is written and the stream
        // is closed. Closing the output could otherwise update the destination's timestamps again
        // and overwrite the copied values.
        this.ApplyPropertiesTo( session.Events, session.UserData, d );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }


    protected virtual Stream DoCreateWrite( FileSystemEventsSession session, FileShare share )
    {
      // Creating a file that already exists is refused. Callers that may replace an existing file
      // must use DoOpenWrite with overwrite set to true instead.
      if( this.Exists )
        throw new ItemAlreadyExistsException( this );

      session.Events.BeginSubOperation();
      try
      {
        // The file is created first and then opened for writing with overwrite set to true. Both
        // steps are nested as one sub-operation inside the session.
        DoCreate( session );
        return DoOpenWrite( session, true, share );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }


    // Adds itself to the list if necessary.
    /// <summary>
    /// Builds the list of file items that are affected by the move or copy target.
    /// </summary>
    /// <param name="session">
    /// The file system event session to use.
    /// </param>
    /// <param name="destination">
    /// The destination of the move or copy that will be performed on this item's list.
    /// </param>
    /// <param name="forward">
    /// Set to true if the list is built during a copy or move; otherwise, use false.
    /// The algorithms that build a list of file system items 
    /// (ie:ListCopyTo(),ListMoveTo() and ListDelete()) work in one of two ways:
    /// (1) To process the items immediately, items would be deleted, copied or
    /// moved as soon as they are added by the OnNewItemToProcess event. This
    /// mode is used (forward = false) for a normal list operation (ie: ListDelete()).
    /// (2) To build a list of items while the algorithm advances in the item list.
    /// This mode is used (forward = true) for ListCopyTo() and ListMoveTo().
    /// </param>
    /// <param name="recursive">
    /// If the item is a folder, specifies if the builder must also build
	/// the list of every sub-folders of items.
    /// </param>
    /// <param name="includeFolders">
    /// If the recursive and includeFolders arguments are set to true, the
    /// builder will also include folders in its list even if they are empty.
	/// This parameter is ignored if the recursive argument is false.
    /// </param>
    /// <param name="filters">
    /// The filters used to narrow down the list in a deep search.
    /// Use a null reference (Nothing in VB) to make the
    /// list include every files and don't filter anything.
    /// </param>
    protected internal override void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters )
    {
      // When the destination is a folder, the target becomes the file with this file's name inside
      // that folder. A copy into a folder therefore keeps the source name.
      if( destination is AbstractFolder )
        destination = ( ( AbstractFolder )destination ).GetFile( this.Name );

      // A null filters array means every file matches. A file that fails the filters is silently
      // left out of the list rather than raising an error.
      if( Filter.IsItemMatchingAll( this, filters ) )
        session.OnNewItemToProcess( this, destination );
    }


    #endregion Implementation of FileSystemItem

    #region Size Property

    /// <summary>
    /// Gets the actual size of the file on disk in bytes.
    /// </summary>
    public long Size
    {
      get
      {
        try
        {
          return this.DoSize;
        }
        catch( Exception except )
        {
          // Any error raised by a provider's size implementation reaches the caller in the same
          // prepared form as errors from the other public members.
          throw this.PrepareException( except );
        }
      }
    }

    /// <summary>
    /// Gets the actual size of the file on disk in bytes.
    /// </summary>
    protected abstract long DoSize { get; }

    #endregion Size Property

    #region OpenRead Methods

    /// <summary>
    /// Opens a read-only Stream on the current AbstractFile.
    /// </summary>
    /// <returns>
    /// A Stream object.
    /// </returns>
    public Stream OpenRead()
    {
      // The defaults for reading use FileShare.Read, so other readers may open the file at the
      // same time. The defaults for writing use FileShare.None.
      return this.OpenRead( FileSystemEvents.Empty, null, FileShare.Read );
    }


    /// <summary>
    /// Opens a read-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    public Stream OpenRead( FileShare share )
    {
      return this.OpenRead( FileSystemEvents.Empty, null, share );
    }


    /// <summary>
    /// Opens a read-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this read operation.
    /// </param>
    /// <param name="userData">
    /// A reference to users private data. This data can be the sender
    /// of the event arguments generated by this operation.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    public Stream OpenRead( FileSystemEvents events, Object userData )
    {
      return this.OpenRead( events, userData, FileShare.Read );

    }


    /// <summary>
    /// Opens a read-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this read operation.
    /// </param>
    /// <param name="userData">
    /// A reference to users private data. This data can be the sender
    /// of the event arguments generated by this operation.
    /// </param>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    public Stream OpenRead( FileSystemEvents events, Object userData, FileShare share )
    {
      // A null events object is rejected before the try block, so the ArgumentNullException is not
      // passed through PrepareException. FileSystemEvents.Empty is the value to pass when no
      // events are wanted.
      if(events == null)
        throw new ArgumentNullException( "events" );

      try
      {
        // The session's current item is set to this file before the provider call, so events
        // raised by DoOpenRead refer to this file.
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;
        return this.DoOpenRead( session, share );
      }
      catch( Exception except )
      {
        throw this.PrepareException( except );
      }
    }

    /// <summary>
    /// Opens a read-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="session">
    /// The file system event session to use if any, and the file system event handler
    /// for the events while this method is executing.
    /// </param>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    protected abstract Stream DoOpenRead( FileSystemEventsSession session, FileShare share );

    #endregion OpenRead Methods

    #region OpenWrite Methods

    /// <summary>
    /// Opens a write-only and non-shareable Stream on the current AbstractFile.
    /// </summary>
    /// <param name="overwrite">
    /// If set to true, erases all the content and the properties of
    /// the current file for overwrite.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    /// <seealso cref="FileShare.None"/>
    /// <seealso cref="CreateWrite()"/>
    public Stream OpenWrite( bool overwrite )
    {
      return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, FileShare.None );
    }


    /// <summary>
    /// Opens a write-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="overwrite">
    /// If set to true, erases all the content and the properties of
    /// the current file for overwrite.
    /// </param>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    /// <seealso cref="CreateWrite(FileShare)"/>
    public Stream OpenWrite( bool overwrite, FileShare share )
    {
      return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, share );

    }


    /// <summary>
    /// Opens a write-only and a non-shareable Stream on the current AbstractFile.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this write operation.
    /// </param>
    /// <param name="userData">
    /// A reference to users private data. This data can be the sender
    /// of the event arguments generated by this operation.
    /// </param>
    /// <param name="overwrite">
    /// If set to true, erases all the content and the properties of
    /// the current file for overwrite.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    /// <seealso cref="FileShare.None"/>
    /// <seealso cref="CreateWrite(FileSystemEvents, object)"/>
    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite )
    {
      return this.OpenWrite( events, userData, overwrite, FileShare.None );
    }


    /// <summary>
    /// Opens a write-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this write operation.
    /// </param>
    /// <param name="userData">
    /// A reference to users private data. This data can be the user argument
    /// of this operation and will be passed to the FileSystemMessage
    /// class and other events arguments sent by this FileSystem.
    /// </param>
    /// <param name="overwrite">
    /// If set to true, erases all the content and the properties of
    /// the current file for overwrite.
    /// </param>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    /// <seealso cref="CreateWrite(FileSystemEvents, object, FileShare)"/>
    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, System.IO.FileShare share )
    {
      if( events==null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;
        return this.DoOpenWrite( session, overwrite, share );
      }
      catch( Exception except )
      {
        throw this.PrepareException( except );
      }
    }

    /// <summary>
    /// Opens a write-only Stream on the current AbstractFile.
    /// </summary>
    /// <param name="session">
    /// The file system event session to use if any, and the file system event handler
    /// for the events while this method is executing.
    /// </param>
    /// <param name="overwrite">
    /// If set to true, erases all the content and the properties of
    /// the current file for overwrite.
    /// </param>
    /// <param name="share">
    /// The level of access that other file objects will have to the file and its contents.
    /// </param>
    /// <returns>
    /// A Stream object.
    /// </returns>
    protected abstract Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share );

    #endregion OpenWrite Methods

    #region CreateWrite Methods

    public Stream CreateWrite()
    {
      return this.CreateWrite( FileSystemEvents.Empty, null, FileShare.None );
    }


    public Stream CreateWrite( FileShare share )
    {
      return this.CreateWrite( FileSystemEvents.Empty, null, share );
    }


    public Stream CreateWrite( FileSystemEvents events, object userData )
    {
      return this.CreateWrite( events, userData, FileShare.None );
    }


    public Stream CreateWrite( FileSystemEvents events, object userData, FileShare share )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // The batch update is disposed when this method returns. This happens while the returned
        // stream is still open and before any data is written to it.
        using( AutoBatchUpdate update = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          // Null items are passed here, so this call signals that processing has started without
          // naming a source or destination pair.
          session.OnNewItemToProcess( null, null );
          AbstractFolder parent = this.ParentFolder;
          // Missing parent folders are created before the file itself, so creating a file deep
          // inside folders that do not exist yet still succeeds.
          if( !parent.Exists )
            parent.BuildAndListCreate( session );

          session.OnProcessingNewItem( this, null, false );

          try
          {
            return this.DoCreateWrite( session, share );
          }
          finally
          {
            // Completion is signalled even when DoCreateWrite throws. Event listeners always
            // receive a matching end for the start signalled above.
            session.OnCompletion();
          }
        }
      }
      catch( Exception except )
      {
        throw PrepareException( except );
      }
    }

    #endregion CreateWrite Methods

    #region CopyTo Methods

    /// <summary>
    /// Copies this item onto the destination, replacing it if necessary.
    /// </summary>
    /// <param name="destinationFile">
    /// The destination file.
    /// </param>
    /// <param name="replaceIfExists">
    /// <b>true</b> to overwrite an existing destination item; <b>false</b> to throw an exception if the destination exists.
    /// </param>
    /// <returns>
    /// The destination file.
    /// </returns>
    public FileSystemItem CopyTo( AbstractFile destinationFile, bool replaceIfExists )
    {
      return this.CopyTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists );
    }


    /// <summary>
    /// Copies this item onto the destination, replacing it if necessary.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this copy operation.
    /// </param>
    /// <param name="userData">
    /// A reference to users private data. This data can be the sender
    /// of the event arguments generated by this operation.
    /// </param>
    /// <param name="destinationFile">
    /// The destination file.
    /// </param>
    /// <param name="replaceIfExists">
    /// <b>true</b> to overwrite an existing destination file; <b>false</b> to throw an exception if the destination exists.
    /// </param>
    /// <returns>
    /// The destination file.
    /// </returns>
    public FileSystemItem CopyTo( FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceIfExists )
    {
      // The cast to object makes this a reference null check that ignores any overloaded equality
      // operator on the file types.
      if( ( object )destinationFile == null )
        throw new ArgumentNullException( "destinationFile" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      // The session is created outside the try block. Unlike MoveTo, an exception from
      // CreateSession here reaches the caller without passing through PrepareException.
      FileSystemEventsSession session = events.CreateSession( this, userData );

      try
      {
        using( AutoBatchUpdate update = new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, destinationFile );
          return this.ListCopyTo( session, replaceIfExists );
        }
      }
      catch( Exception except )
      {
        throw this.PrepareException( except );
      }
    }

    #endregion CopyTo Methods

    #region Move Methods

    /// <summary>
    /// Immediatly moves this item onto the destination, replacing it if necessary.
    /// </summary>
    /// <param name="destinationFile">
    /// The destination file where the item will be moved.
    /// </param>
    /// <param name="replaceIfExists">
    /// <b>true</b> to overwrite an existing destination item; <b>false</b> to throw an exception if the destination item exists.
    /// </param>
    /// <returns>
    /// The destination file.
    /// </returns>
    public FileSystemItem MoveTo( AbstractFile destinationFile, bool replaceIfExists )
    {
      return this.MoveTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists );
    }

    /// <summary>
    /// Immediatly moves this item onto the destination, replacing it if necessary.
    /// </summary>
    /// <param name="events">
    /// Specifies the file system event handlers for the events of this move operation.
    /// </param>
    /// <param name="userData">
    /// A reference to user data. This data can be the sender
    /// of the event arguments generated by this operation.
    /// </param>
    /// <param name="destinationFile">
    /// The destination file where the item will be moved.
    /// </param>
    /// <param name="replaceIfExists">
    /// <b>true</b> to overwrite an existing destination file; <b>false</b> to throw an exception if the destination exists.
    /// </param>
    /// <returns>
    /// The destination file.
    /// </returns>
    public FileSystemItem MoveTo( FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceIfExists )
    {
      if( ( object )destinationFile == null )
        throw new ArgumentNullException( "destinationFile" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // Batch updates are opened on both source and destination, because a move changes both
        // locations. They are disposed in reverse order, destination first.
        using( AutoBatchUpdate update1 = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        using( AutoBatchUpdate update2 = new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, destinationFile );
          return this.ListMoveTo( session, replaceIfExists );
        }
      }
      catch( Exception except )
      {
        throw this.PrepareException( except );
      }
    }

    #endregion Move Methods

    #region Private members

    /// <summary>
    /// A file system exception with no item is stamped with this file and returned as it is, while
    /// one that already names an item keeps it. Exceptions that the helper does not accept as
    /// public are wrapped in FileSystemInternalException.
    /// </summary>
    private Exception PrepareException( Exception except )
    {
      FileSystemException fsException = except as FileSystemException;
      if( fsException != null )
      {
        // The first item set on an exception is kept. An inner operation that fails on a different
        // item reports that item, not the outer file.
        if( fsException.Item == null )
          fsException.Item = this;
        return fsException;
      }

      if( ExceptionHelper.IsPublicException( except ) )
        return except;
      else
        return new FileSystemInternalException( this, except );
    }

    #endregion Private members
  }
}
