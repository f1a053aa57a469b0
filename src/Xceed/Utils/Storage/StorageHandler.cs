using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  /// <summary>
  /// Keeps one handler per full name in a case-insensitive sorted list and counts users; the
  /// archive is rebuilt only when the last reference is released after a change.
  /// </summary>
  internal abstract class StorageHandler
  {
    // protected constructor
    protected StorageHandler( AbstractFile mainFile )
    {
      if( mainFile == null )
        throw new ArgumentNullException( "mainFile" );

      m_mainFile = mainFile;
    }

    #region Abstract methods

    /// <summary>
    /// Derived handlers supply the storage format, the item handlers and the root; the root is the
    /// only entry present after ResetContents.
    /// </summary>
    protected abstract Storage CreateStorage( AbstractFile file );
    protected abstract StorageItemHandler CreateItemHandler( StorageItem item );
    protected abstract StorageItemHandler CreateItemHandler( string fullName, bool exists );
    protected abstract StorageItemHandler CreateRootItemHandler();

    #endregion Abstract methods

    #region Public Methods

    /// <summary>
    /// A clash with a persistent item is resolved by OnDuplicateItem; a non-persistent (ghost) item
    /// only reserves a name and is replaced without asking.
    /// </summary>
    public virtual void AddItem( StorageItem item )
    {
      StorageItemHandler itemHandler = this.CreateItemHandler( item );
      string fullName = itemHandler.FullName;

      // Replace duplicates
      if( m_itemHandlers.ContainsKey( fullName ) )
      {
        // We don't want to add a ghost item, which was used just to refer its name later
        if( !( itemHandler.Persistent ) )
          return;

        // The old handler is removed and its children move to the new one, so nothing still points
        // at a handler that is no longer in the list.
        StorageItemHandler duplItemHandler = m_itemHandlers[ fullName ];
        // If duplItem is a ghost item, there's no need to show a dialog 
        // box; it will be replaced by the new item
        if( duplItemHandler.Persistent )
        {
          DuplicateItemAction action = this.OnDuplicateItem( duplItemHandler, itemHandler, false );

          switch( action )
          {
            case DuplicateItemAction.Replace :
              break;
            case DuplicateItemAction.Rename :
              // OnDuplicateItem has already forced a new name on the new handler, so the call is
              // repeated to check that name for clashes too.
              this.AddItem( item );
              return;
            case DuplicateItemAction.Skip :
              return;
            default:
              throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
          }
        }

        // replace by the new item
        m_itemHandlers.Remove( fullName );
        // give all the children to the new item, leaving the old one 
        // with no child
        itemHandler.ReplaceChildren( duplItemHandler );
      }

      // Change duplicate folders to files
      else if( itemHandler.IsFolder )
      {
        // Folder names end with the separator, so dropping the last character gives the file of
        // the same name, for example "a/b/" becomes "a/b".
        string fileFullName = fullName.Substring( 0, fullName.Length - 1 ); // Remove the DirectorySeparatorChar at the end (because it's a folder)
        if( m_itemHandlers.ContainsKey( fileFullName ) )
        {
          StorageItemHandler duplItemHandler = m_itemHandlers[ fileFullName ];
          if( duplItemHandler.Persistent )
          {
            // Passing true renames the existing file, so the folder keeps its name and Replace is
            // not valid here.
            DuplicateItemAction action = this.OnDuplicateItem( duplItemHandler, itemHandler, true );

            switch( action )
            {
              case DuplicateItemAction.Replace :
                throw new FileSystemInternalException( "Invalid operation on duplicate item." );
              case DuplicateItemAction.Rename :
                // The clashing file now has another name, so the folder is added under its own
                // name below.
                break;
              case DuplicateItemAction.Skip :
                return;
              default:
                throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
            }
          }
        }
      }

      // Change duplicate files to folders
      else
      {
        // A file whose name matches an existing folder plus separator is a clash too, for example
        // "a/b" against "a/b/".
        string folderFullName = fullName + Path.DirectorySeparatorChar.ToString();
        if( m_itemHandlers.ContainsKey( folderFullName ) )
        {
          StorageItemHandler duplItemHandler = m_itemHandlers[ folderFullName ];
          if( duplItemHandler.Persistent )
          {
          // Passing false renames the new file, and the call is repeated below to check that name.
          DuplicateItemAction action = this.OnDuplicateItem( duplItemHandler, itemHandler, false );

          switch( action )
          {
            case DuplicateItemAction.Replace :
              break;
            case DuplicateItemAction.Rename :
              this.AddItem( item );
              return;
            case DuplicateItemAction.Skip :
              return;
            default:
              throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
          }
          }
        }
      }

      // Add new item
      m_itemHandlers.Add( fullName, itemHandler );

      // Find the parent item and update its children
      StorageItemHandler parent = this.GetItem( itemHandler.ParentFullName, true );
      // GetItem creates any missing ancestors as non-existing handlers, recursing up to the root.
      parent.AddChild( itemHandler );
    }

    /// <summary>
    /// Returns the handler for the name, creating it and its missing ancestors when absent; the
    /// reference held during the lookup makes it throw while a rebuild is running.
    /// </summary>
    public virtual StorageItemHandler GetItem( string fullName, bool exists )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );
      if( fullName.Length == 0 )
        throw new ArgumentException( "The fullName cannot be empty.", "fullName" );

      AddReference();

      try
      {
        if( m_itemHandlers.ContainsKey( fullName ) )
          return m_itemHandlers[ fullName ];

        // Create new one
        StorageItemHandler newItem = this.CreateItemHandler( fullName, exists );
        m_itemHandlers.Add( fullName, newItem );

        // Find the parent item and update its children
        StorageItemHandler parent = this.GetItem( newItem.ParentFullName, exists );
        parent.AddChild( newItem );
        return newItem;
      }
      finally
      {
        ReleaseReference();
      }
    }

    public StorageItemHandler GetFirstItem()
    {
      if (m_mainStorage.FirstItem == null)
        return null;

      return this.GetItem( m_mainStorage.FirstItem.FullName, false );
    }

    /// <summary>
    /// A handler already holding the new name is dropped only when it does not exist; an existing
    /// one stops the rename with an exception.
    /// </summary>
    public virtual void RenameItem( StorageItemHandler itemHandler, string currentFullName, string newFullName )
    {
      if( m_itemHandlers.ContainsKey( newFullName ) )
      {
        StorageItemHandler storageItemHandler = m_itemHandlers[ newFullName ];
        if( storageItemHandler.Exists )
          throw new ItemAlreadyExistsException( "The new filename already exists.", null );

        m_itemHandlers.Remove( newFullName );
      }

      m_itemHandlers.Remove( currentFullName );
      m_itemHandlers.Add( newFullName, itemHandler );
    }

    public virtual void AddReference()
    {
      lock( m_lock )
      {
        CheckRebuilding();
        m_references++;
      }
    }

    public virtual void RequiresUpdate()
    {
      lock( m_lock )
        m_modified = true;
    }

    public virtual void ReleaseReference()
    {
      this.ReleaseReference( FileSystemEvents.Empty.CreateSession( this, null ) );
    }

    /// <summary>
    /// The last release calls FinalRelease and starts a rebuild if RequiresUpdate was called while
    /// references were held.
    /// </summary>
    public virtual void ReleaseReference( FileSystemEventsSession session )
    {
      bool rebuild = false;

      lock( m_lock )
      {
        if( --m_references == 0 )
        {
          m_mainStorage.FinalRelease();
          if( m_modified )
            rebuild = m_rebuilding = true;
        }
      }

      // Only the release that started the rebuild runs it; during the rebuild AddReference throws
      // through CheckRebuilding.
      if( rebuild )
      {
        bool forceRefresh = false;

        try
        {
          Rebuild( session );
        }
        catch
        {
          // A failed rebuild can leave the index out of step with the file, so it is reloaded from
          // disk before the exception goes on.
          forceRefresh = true;
          throw;
        }
        finally
        {
          lock( m_lock )
          {
            m_rebuilding = false;
            m_modified = false;
          }

          // An error from this refresh is swallowed so that it does not hide the rebuild exception
          // being rethrown.
          try
          {
            if( forceRefresh )
              this.Refresh( session, true );
          }
          catch
          {
          }
        }
      }
    }

    public virtual Storage CreateNewStorage()
    {
      AbstractFile tempFile = this.TempFolder.CreateTempFile();
      return this.CreateStorage( tempFile );
    }

    /// <summary>
    /// A name is unique only when neither the name nor the name plus separator is in use, so a file
    /// and a folder cannot share it.
    /// </summary>
    public virtual bool NewFileNameUnique( string fileName )
    {
      if( !( m_itemHandlers.ContainsKey( fileName ) ) )
      {
        fileName = fileName + Path.DirectorySeparatorChar.ToString();
        if( !( m_itemHandlers.ContainsKey( fileName ) ) )
          return true;
      }

      return false;
    }

    #endregion Public Methods

    #region Internal Methods

    public void Refresh( FileSystemEventsSession session )
    {
      this.Refresh( session, false );
    }

    /// <summary>
    /// Does nothing while references are held, because the index in memory may hold changes not yet
    /// rebuilt.
    /// </summary>
    public virtual void Refresh( FileSystemEventsSession session, bool forceRefresh )
    {
      lock( m_lock )
      {
        if( m_references > 0 )
          return;
      }

      //A refresh is required unless the last refresh found an empty or
      //missing file and no refresh was forced.
      bool refresh = ( m_refreshedSize != 0 ) || forceRefresh;

      //Check if file has changed
      try
      {
        // The file may still not exist
        if( m_mainFile.Exists )
        {
          // Refresh file infos
          m_mainFile.Refresh();

          // If the refresh isn't forced, check file info
          if( forceRefresh == false )
          {
            // When there is no write time, only a change of size triggers a reload.
            if( m_mainFile.HasLastWriteDateTime )
            {
              refresh = m_refreshedLastWriteDateTime != m_mainFile.LastWriteDateTime ||
                m_refreshedSize != m_mainFile.Size;
            }
            else
            {
              refresh = ( m_refreshedSize != m_mainFile.Size );
            }
          }
        }
      }
      catch
      {
        // Ignore those
      }
      // From here on the index is replaced, so handlers fetched earlier no longer belong to it.
      try
      {
        if( refresh )
        {
          //Reset
          ResetContents();
          m_mainStorage = this.CreateStorage( m_mainFile );

          //If a file is currently opened on top of the storage file
          //and the storage file is recreated, there is no need to throw any
          //exception.  Therefore, having any FileStreams left opened
          //when refreshing should never happen.  This happens when
          //the xceed archive information file is being written while the
          //main xceed archive is being recreated.
          Stream stream = null;
          // Read sharing is tried first; if the file system refuses it, an exclusive open is
          // tried.
          FileShare share = FileShare.Read;
          if( m_mainFile.Exists && m_mainFile.Size != 0 )
          {
            try
            {
              stream = m_mainFile.OpenRead( share );
            }
            catch( FileSystemNotSupportedException )
            {
              try
              {
                //If we can't open in Read mode, then Write or ReadWrite 
                //is supported by the underlining implementation, but not the whole FileSystem.
                //Therefore, we know we're allowed to change the FileShare mode.
                share = FileShare.None;
                stream = m_mainFile.OpenRead( share );
              }
              catch
              {
                //the file could be opened by another application
              }
            }
          }
          // Without a stream the index stays at the root only, and the size recorded is 0.
          if( stream == null )
          {
            //Invalidate refreshed size to send a create change notification instead of a change notification. This
            //avoids raising an exception in the FSW uppon the first ReadItems.
            m_refreshedSize = 0;
            if( m_mainFile.HasLastWriteDateTime )
              m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
          }
          else
          {
            stream = this.OnPreparingRefreshStream( session, share, stream );
            // ReadItems is given a seekable stream; a forward-only stream is wrapped.
            if( !( stream.CanSeek ) )
              stream = new ForwardSeekableStream( stream );

            try
            {
              m_mainStorage.ReadItems( session, stream );

              // Size and write time are recorded only after a good read, so a failed read causes a
              // full reload next time.
              m_refreshedSize = m_mainFile.Size;
              if( m_mainFile.HasLastWriteDateTime )
                m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
            }
            finally
            {
              stream.Close();
            }
          }
        }
      }
      catch( IOException e )
      {
        throw new FileSystemIOException( m_mainFile, e );
      }
    }

    /// <summary>
    /// Holds the lock until the token is disposed; it must be disposed on the same thread.
    /// </summary>
    public IDisposable AcquireLockToken()
    {
      return new LockToken( m_lock );
    }

    /// <summary>
    /// Reloads from disk only when no one holds a reference, then takes one; EndUpdate must follow
    /// to release it.
    /// </summary>
    public void BeginUpdate( FileSystemEventsSession session )
    {
      bool noReferences = false;
      lock( m_lock )
      {
        noReferences = ( m_references == 0 );
      }

      if( noReferences )
        this.Refresh( session );

      this.AddReference();
    }

    public void EndUpdate( FileSystemEventsSession session )
    {
      this.ReleaseReference( session );
    }

    #endregion Internal Methods

    #region Protected Methods

    protected virtual void ResetContents()
    {
      m_mainStorage = null;
      m_itemHandlers.Clear();

      StorageItemHandler root = this.CreateRootItemHandler();
      m_itemHandlers.Add( root.FullName, root );
    }

    protected virtual void Rebuild()
    {
      this.Rebuild( null );
    }

    protected virtual void Rebuild( FileSystemEventsSession session )
    {
      try
      {
        // Slave storages are cleaned up even when the update throws.
        m_mainStorage.Update( session );
      }
      finally
      {
        m_mainStorage.CleanUpSlaveStorages();
      }
    }

    protected void CheckRebuilding()
    {
      lock( m_lock )
      {
        if( m_rebuilding )
          throw new FileSystemInternalException( "Cannot read archive while it's being updated.", m_mainFile );
      }
    }

    /// <summary>
    /// Called when a duplicate item is detected.
    /// </summary>
    /// <param name="existingItemHandler">The item which used to exist prior to <paramref name="newItemHandler"/>.</param>
    /// <param name="newItemHandler">The item which clashes with <paramref name="existingItemHandler"/>.</param>
    /// <param name="replaceExisting">Indicates whether or not the new item is a folder (<see langword="true"/>), or if the <paramref name="existingItemHandler"/> is a folder (<see langword="false"/>).</param>
    /// <returns>The action to take for resolving the duplicate.</returns>
    protected virtual DuplicateItemAction OnDuplicateItem(
      StorageItemHandler existingItemHandler, StorageItemHandler newItemHandler, bool replaceExisting )
    {
      // Folders cannot be duplicate, by design (all duplicates become the same
      // folder, when possible).
      if( existingItemHandler.IsFolder && newItemHandler.IsFolder )
        return DuplicateItemAction.Replace;

      // Every duplicate item should have a fileName change to create distinct items.
      
      // If we must replace the existing one with the new one, the existing one is renamed
      string currentFullName;
      // With true the existing item is renamed and reindexed under its parent and in the list,
      // keeping its original name free for the new item.
      if( replaceExisting )
      {
        // Rename the existing item
        currentFullName = existingItemHandler.FullName;
        existingItemHandler.ForceFullName( existingItemHandler.GetNextUniqueFullName() );

        // Remove from the parent's children list, and re-add it
        StorageItemHandler parent = this.GetItem( existingItemHandler.ParentFullName, false );
        parent.RenameChild( existingItemHandler, currentFullName, existingItemHandler.FullName );

        // Rename the item handler in the collection
        this.RenameItem( existingItemHandler, currentFullName, existingItemHandler.FullName );

        // New item can then replace the existing one
        return DuplicateItemAction.Rename;
      }
      else
      {
        // set the new item handler to another name
        string newFullName = String.Empty;
        
        // if the new item is a folder, the name comes from the existing item
        if( newItemHandler.IsFolder )
          newFullName = existingItemHandler.GetNextUniqueFullName();

        // if the new item is a file, the name comes from the new item
        else
          newFullName = newItemHandler.GetNextUniqueFullName();

        // With false the new item takes a unique name, based on the existing item's name when the
        // new item is a folder.
        newItemHandler.ForceFullName( newFullName );
        return DuplicateItemAction.Rename;
      } // else
    } // protected virtual DuplicateItemAction OnDuplicateItem( 

    /// <summary>
    /// Allows a derived handler to prepare the stream read during a refresh.
    /// </summary>
    /// <param name="session">The <see cref="FileSystemEventsSession"/> of this operation.</param>
    /// <param name="share">The type of <see cref="FileShare"/> state of this operation.</param>
    /// <param name="stream">The <see cref="Stream"/> opened on the main file.</param>
    protected virtual Stream OnPreparingRefreshStream( FileSystemEventsSession session, FileShare share, Stream stream )
    {
      return stream;
    }
    #endregion Protected Methods

    #region Public Properties

    public static AbstractFolder DefaultTempFolder
    {
      get
      {
        return mg_defaultTempFolder;
      }

      set 
      {
        // Null resets to the system temp path, so the property never returns null.
        if( value == null )
          mg_defaultTempFolder = new DiskFolder( Path.GetTempPath() );
        else
          mg_defaultTempFolder = value;
      }
    }

    public AbstractFile MainFile
    {
      get
      {
        return m_mainFile;
      }
      set
      {
        m_mainFile = value;
      }
    }

    public Storage MainStorage
    {
      get
      {
        return m_mainStorage;
      }
    }

    public AbstractFolder TempFolder
    {
      get
      {
        return m_tempFolder;
      }
      set
      {
        // Null falls back to the shared default temp folder.
        if( value == null )
          m_tempFolder = mg_defaultTempFolder;
        else
          m_tempFolder = value;
      }
    }

    public IList<StorageItemHandler> ItemHandlers
    {
      get
      {
        return m_itemHandlers.Values;
      }
    }

    #endregion Public Properties

    #region Public Virtual Properties

    public virtual bool CanSplit
    {
      get { return false; }
    }

    #endregion Public Virtual Properties

    #region Private variables

    private static AbstractFolder mg_defaultTempFolder = new DiskFolder( Path.GetTempPath() );

    private AbstractFile m_mainFile = null;
    private Storage m_mainStorage = null;

    // The storage item handlers, sorted by full name
    private SortedList<string, StorageItemHandler> m_itemHandlers = new SortedList<string,StorageItemHandler>( StringComparer.OrdinalIgnoreCase );

    // Used to lock the public members of this class.
    private object m_lock = new object();
    private long m_references = 0;
    private bool m_modified = false;
    private bool m_rebuilding = false;
    /// <summary>
    /// MaxValue and -1 match no real file, so the first Refresh always reloads.
    /// </summary>
    private DateTime m_refreshedLastWriteDateTime = DateTime.MaxValue;
    private long m_refreshedSize = -1;

    // Default temp folder
    private AbstractFolder m_tempFolder = mg_defaultTempFolder;

    // Private class
    private class LockToken : IDisposable
    {
      public LockToken( object locked )
      {
        if( locked == null )
          throw new ArgumentNullException( "locked" );

        m_lock = locked;

        System.Threading.Monitor.Enter( locked );
      }

      #region IDisposable Members

      void IDisposable.Dispose()
      {
        System.Threading.Monitor.Exit( m_lock );
      }

      #endregion   // IDisposable Members

      private object m_lock = null;
    }
    #endregion Private variables
  }
}
