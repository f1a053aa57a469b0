/*
 * Wraps an existing file so that writes go to a separate working file, which replaces the wrapped
 * file only when the write stream is closed. Reads, metadata, create and delete pass straight
 * through to the wrapped file. Opening for write calls AddWriteReference, which chooses one of two
 * places for the working file. If the wrapped file has no host file, it renames the wrapped file
 * aside and creates the working file under the old name in the same folder. Otherwise, or if that
 * attempt fails, it creates a temporary file in a working folder. Closing the returned stream
 * calls ReleaseWriteReference with commit set, while failures call it without commit. A lock and a
 * reference count allow one writer at a time.
 */
using System;
using System.IO;
using System.Reflection;

using Xceed.FileSystem;
using Xceed.Utils.Streams;


namespace Xceed.Utils.Storage
{
  internal class CommitFile : AbstractFile
  {
    /// <summary>
    /// The wrapped file that receives reads and metadata calls and that a commit replaces; never
    /// null after construction.
    /// </summary>
    private AbstractFile  m_matchingFile = null;
    /// <summary>
    /// Folder for the temporary working file when the same-folder approach is not taken.
    /// </summary>
    private AbstractFolder m_alternateWorkingFolder = null;

    /// <summary>
    /// Working file that receives writes; null when no write is open.
    /// </summary>
    private AbstractFile  m_writingFile = null;
    /// <summary>
    /// Outstanding write references; only the transition to zero in ReleaseWriteReference commits
    /// or discards.
    /// </summary>
    private int           m_writingRef = 0;
    private object        m_lock = new object();
    /// <summary>
    /// True when the working file sits beside the wrapped file under its old name, which selects
    /// rename-based commit and rollback instead of MoveTo.
    /// </summary>
    private bool          m_sameParent = false;
    /// <summary>
    /// Wrapped file's name before the ".original" suffix was added, kept so rollback can restore
    /// it, e.g. "data.bin" while the wrapped file is "data.bin.original".
    /// </summary>
    private string        m_originalName = string.Empty;


    public CommitFile( AbstractFile matchingFile ) : this( matchingFile, StorageHandler.DefaultTempFolder )
    {
    }


    public CommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      if( matchingFile == null )
        throw new ArgumentNullException( "matchingFile" );

      m_matchingFile = matchingFile;
      m_alternateWorkingFolder = alternateWorkingFolder;

      // Try getting the IBatchUpdateable instance from the AbstractFile or its
      // RootFolder. We need to catch exceptions because the member is private.
      try
      {
        // If the property does not exist, GetProperty returns null and the chained call throws,
        // which the empty catch swallows so the fallback below runs.
        MethodInfo getter = matchingFile.GetType().GetProperty( "BatchUpdateable", BindingFlags.Instance | BindingFlags.NonPublic ).GetGetMethod( true );

        if( getter != null )
          m_batchUpdateable = getter.Invoke( matchingFile, null ) as IBatchUpdateable;
      }
      catch
      {
      }

      // The field can still stay null if the root folder does not implement IBatchUpdateable.
      if( m_batchUpdateable == null )
        m_batchUpdateable = matchingFile.RootFolder as IBatchUpdateable;
    }


    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return m_batchUpdateable;
      }
    }


    /// <summary>
    /// This and the following overrides forward to the wrapped file, so attributes, dates, name and
    /// size never reflect an open working file.
    /// </summary>
    protected override bool DoHasAttributes
    {
      get
      {
        return m_matchingFile.HasAttributes;
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        return m_matchingFile.Attributes;
      }
      set
      {
        m_matchingFile.Attributes = value;
      }
    }

    protected override bool DoHasLastWriteDateTime
    {
      get
      {
        return m_matchingFile.HasLastWriteDateTime;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        return m_matchingFile.LastWriteDateTime;
      }
      set
      {
        m_matchingFile.LastWriteDateTime = value;
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return m_matchingFile.HasLastAccessDateTime;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        return m_matchingFile.LastAccessDateTime;
      }
      set
      {
        m_matchingFile.LastAccessDateTime = value;
      }
    }

    protected override bool DoHasCreationDateTime
    {
      get
      {
        return m_matchingFile.HasCreationDateTime;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        return m_matchingFile.CreationDateTime;
      }
      set
      {
        m_matchingFile.CreationDateTime = value;
      }
    }

    protected override bool DoExists
    {
      get
      {
        return m_matchingFile.Exists;
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_matchingFile.FullName;
      }
    }

    protected override string DoName
    {
      get
      {
        return m_matchingFile.Name;
      }
      set
      {
        m_matchingFile.Name = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        return m_matchingFile.ParentFolder;
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return m_matchingFile.RootFolder;
      }
    }

    protected override long DoSize
    {
      get
      {
        return m_matchingFile.Size;
      }
    }


    /// <summary>
    /// Each pass-through runs inside a sub-operation of the caller's session, and finally ends it
    /// even when the inner call throws.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      session.Events.BeginSubOperation();

      try
      {
        m_matchingFile.Refresh( session.Events, session.UserData );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }

    protected override internal void DoCreate( FileSystemEventsSession session )
    {
      session.Events.BeginSubOperation();

      try
      {
        m_matchingFile.Create( session.Events, session.UserData );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }

    protected override internal void DoDelete( FileSystemEventsSession session )
    {
      session.Events.BeginSubOperation();

      try
      {
        m_matchingFile.Delete( session.Events, session.UserData );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }


    /// <summary>
    /// Invokes the target's own public IsSameAs with the wrapped file as argument, so a target
    /// equal to the wrapped file counts as the same; false if no such method is found.
    /// </summary>
    public override bool IsSameAs( FileSystemItem target )
    {
      MethodInfo isSameAs = target.GetType().GetMethod( "IsSameAs", BindingFlags.Instance | BindingFlags.Public );

      if( isSameAs == null )
        return false;

      return (bool)isSameAs.Invoke( target, new object[] { m_matchingFile } );
    }

    /// <summary>
    /// Reflects onto the wrapped file's non-public IsPathRooted, returning false when it cannot be
    /// found.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      MethodInfo isPathRooted = m_matchingFile.GetType().GetMethod( "IsPathRooted", BindingFlags.Instance | BindingFlags.NonPublic );

      if( isPathRooted == null )
        return false;

      return (bool)isPathRooted.Invoke( m_matchingFile, new object[] { path } );
    }



    /// <summary>
    /// Reads come from the wrapped file, so they see the last committed content rather than data in
    /// an open working file.
    /// </summary>
    protected override System.IO.Stream DoOpenRead( FileSystemEventsSession session, FileShare share )
    {
      try
      {
        session.Events.BeginSubOperation();

        return m_matchingFile.OpenRead( session.Events, session.UserData, share );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }


    private IBatchUpdateable m_batchUpdateable;
    protected override System.IO.Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share )
    {
      // Only full overwrite is supported because the working file always starts new.
      if( !overwrite )
        throw new FileSystemNotSupportedException( "Cannot open a CommitFile for appending.", null );

      // Share modes allowing another writer are rejected, since each CommitFile has a single
      // working file.
      if( ( share & FileShare.Write ) == FileShare.Write )
        throw new FileSystemNotSupportedException( "Cannot open a CommitFile more than once for writing.", null );

      // Throws if a write is already open.
      Stream writeStream = AddWriteReference();

      try
      {
        NotifyStream notify = new NotifyStream( writeStream, null );
        // Closing the wrapper is what triggers the commit.
        notify.ClosingStream += new NotifyStreamClosingEventHandler( NotifyStream_ClosingWriteStream );

        return notify;
      }
      catch
      {
        // Releases without commit, so the working file is deleted and the wrapped file's name
        // restored.
        writeStream.Close();
        ReleaseWriteReference( false );
        throw;
      }
    }


    private Stream AddWriteReference()
    {
      lock( m_lock )
      {
        // Incremented before any check so the catch can always undo it; a second open raises the
        // count to 2, throws at the end, and the catch brings it back to 1 without touching the
        // first writer's file.
        ++m_writingRef;

        try
        {
          Stream writeStream;

          if( m_writingFile == null )
          {
            // Keep the file in the same location as the matching one unless there is 
            // an immediate host file on which we can do copies to commit changes.
            if( m_matchingFile.HostFile == null )
            {
              // Rename the matching file and use its old name to create
              // the writing file.
              m_originalName = m_matchingFile.Name;
              // Frees the name, e.g. "data.bin" becomes "data.bin.original" and the working file
              // is then created as "data.bin".
              m_matchingFile.Name += ".original";
              m_writingFile = m_matchingFile.ParentFolder.GetFile( m_originalName );
              m_sameParent = true;

              // We need to make sure that writing can go through by making sure
              // that no other file with the same name exists.
              if( m_writingFile.Exists )
                throw new ItemAlreadyExistsException( "The output file already exists.", m_writingFile );

              try
              {
                writeStream = m_writingFile.CreateWrite( FileShare.None );
                return writeStream;
              }
              catch
              {
                // Attempt a rollback...
                if( m_writingFile.Exists )
                  m_writingFile.Delete();

                // Revert the changes to the matching file...
                m_matchingFile.Name = m_originalName;

                // Clearing this state sends execution to the temporary-folder path below, so a
                // failed same-folder create is not reported to the caller.
                m_originalName = string.Empty;
                m_writingFile = null;
                m_sameParent = false;
              }
            }

            if( m_writingFile == null )
            {
              // Use the supplied temporary folder to create an external (faster)
              // temporary file on which to work and which will be copied back
              // to the matching file later.
              m_writingFile = m_alternateWorkingFolder.CreateTempFile();
              writeStream = m_writingFile.OpenWrite( true, FileShare.None );
              return writeStream;
            }
          }

          // Reached only when a working file already exists, meaning a write is still open.
          throw new FileSystemInternalException( "A CommitFile cannot be open for writing more than once.", this );
        }
        catch
        {
          // Undoes this call's increment; if that brings the count to zero, the non-commit cleanup
          // runs on whatever m_writingFile holds.
          ReleaseWriteReference( false );
          throw;
        }
      }
    }


    /// <summary>
    /// On reaching zero, commits when commit is true and discards otherwise; the finally always
    /// clears m_writingFile.
    /// </summary>
    private void ReleaseWriteReference( bool commit )
    {
      lock( m_lock )
      {
        if( --m_writingRef == 0 )
        {
          try
          {
            if( m_writingFile != null )
            {
              if( commit )
              {
                // The working file already carries the final name, so committing means deleting
                // the renamed original.
                if( m_sameParent )
                {
                  // Commit files which were kept in the same parent by deletion
                  // of the original file and renaming of the temporary to the original's name.
                  try
                  {
                    // Delete the original file.
                    if( m_matchingFile.Exists )
                      m_matchingFile.Delete();

                    // Rename the temporary copy to the proper name since the original has been deleted.
                    m_matchingFile.Name = m_writingFile.Name;
                  }
                  catch( Exception exIO )
                  {
                    // m_writingFile is still cleared by the finally below.
                    throw new FileSystemIOException( "The original file could not be replaced by the temporary file.", m_writingFile, exIO );
                  }
                }
                else
                {
                  // Else, commit files which were kept in a different directory by copying
                  // the temporary over the original.
                  try
                  {
                    // Different-folder case: the temporary file is moved onto the wrapped file,
                    // replacing it.
                    m_writingFile.MoveTo( m_matchingFile, true );
                  }
                  catch( Exception exIO )
                  {
                    FileSystemException exFileSys = exIO as FileSystemException;

                    // A failed delete is reported on its own only when the move's error concerned
                    // the temporary file itself; otherwise the general message below is thrown.
                    try
                    {
                      // Since a temporary file which couldn't be moved over the original
                      // won't be reopened via another path than the one directly accessing
                      // its HostFile, delete it so that it doesn't appear if a user tries
                      // to remove the compound file.
                      m_writingFile.Delete();
                    }
                    catch
                    {
                      if( exFileSys != null && exFileSys.Item == m_writingFile )
                        throw new FileSystemIOException( "Though the changes may have been committed, the temporary file could not be deleted.", m_writingFile, exIO );
                    }

                    throw new FileSystemIOException( "The temporary file could not be copied over its destination file.", m_writingFile, exIO );
                  }
                }
              }
              else
              {
                // Some error occured, just delete our temporary file.
                // Make sure we don't remove the original file.
                try
                {
                  // Only the working file is removed, so the wrapped file's content stays as it
                  // was.
                  m_writingFile.Delete();

                  if( m_sameParent )
                  {
                    m_matchingFile.Name = m_originalName;
                    m_originalName = string.Empty;
                  }
                }
                catch( Exception exIO )
                {
                  // Without a shared folder the first message always applies; with one it applies
                  // only if the recovery below succeeds.
                  bool throwException = !m_sameParent;

                  try
                  {
                    if( m_sameParent )
                    {
                      // Moves the undeletable working file aside so its name is free again for the
                      // wrapped file.
                      m_writingFile.Name += ".discarded";
                      m_matchingFile.Name = m_originalName;
                      throwException = true;
                    }
                  }
                  catch
                  {
                  }

                  // The second message means the wrapped file may still carry its ".original"
                  // suffix.
                  if( throwException )
                    throw new FileSystemIOException( "Could not delete the temporary file while reverting changes.", m_writingFile, exIO );
                  else
                    throw new FileSystemIOException( "Could not delete the temporary file while reverting changes. The original file could not be renamed to its original name.", m_writingFile, exIO );
                }
              }
            }
          }
          finally
          {
            // Cleared even when commit or rollback throws, so a later write creates a new working
            // file instead of hitting the single-writer check.
            m_writingFile = null;
          }
        }
      }
    }


    /// <summary>
    /// Attached in DoOpenWrite; closing the write stream signals a commit.
    /// </summary>
    private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args )
    {
      ReleaseWriteReference( true );
    }
  }
}
