/*
 * Provides the folder half of the file system model: each public method checks its arguments,
 * opens an events session and hands off to protected Do* members that concrete folders implement,
 * sending every failure through PrepareException. Relative names are resolved one segment at a
 * time by GetFileFromRelativeName and GetFolderFromRelativeName, which move through RootFolder,
 * ParentFolder and DoGetFolder before asking the last folder for the item. Listing goes through
 * GetItems, whose retry loop consults the session's exception handler, while DoGetFiles and
 * DoGetFolders recurse level by level so filters can prune subtrees. Copy and move first call
 * BuildList to queue work on the session, then run ListCopyTo or ListMoveTo inside batch updates.
 */
namespace Xceed.FileSystem
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Xceed.Utils.Exceptions;
	using Xceed.Utils.Strings;
	
	public abstract class AbstractFolder : FileSystemItem
	{
    /// <summary>
    /// Returned by the default DoIsRoot; being protected, derived folders can set it.
    /// </summary>
    protected Boolean m_isRoot;

    /// <summary>
    /// Must return only the direct children; DoGetItems adds any recursion on top of it.
    /// </summary>
    protected abstract FileSystemItem[] DoGetChildItems( FileSystemEventsSession session );
    /// <summary>
    /// Receives a single name with no directory part; CreateFile checks Exists on what GetFile
    /// returns, so the result may stand for a file that does not exist yet.
    /// </summary>
    protected abstract AbstractFile DoGetFile( FileSystemEventsSession session, String fileName );
    /// <summary>
    /// Receives one folder name without separators, both for intermediate segments of a path and
    /// for its last segment.
    /// </summary>
    protected abstract AbstractFolder DoGetFolder( FileSystemEventsSession session, String folderName );


		/// <summary>
		/// Any exception from DoIsRoot is rethrown through PrepareException, so it comes out tied
		/// to this folder or wrapped as an internal exception.
		/// </summary>
		public Boolean IsRoot
    {
      get
      {
        try
        {
          return DoIsRoot;
        }
        catch( Exception e )
        {
          throw PrepareException( e );
        }
      }
    }
    
          
    
    public AbstractFile CreateFile( String relativeName, Boolean replaceIfExists )
    {
      return CreateFile( FileSystemEvents.Empty, null, relativeName, replaceIfExists );
    }
    
    public AbstractFile CreateFile( FileSystemEvents events, Object userData, String relativeName, Boolean replaceIfExists )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
        
      // GetFile runs before the try, so its argument errors reach the caller directly.
      AbstractFile file = GetFile( relativeName );
      
      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;

        // The using block ends the batch update on every exit, including the null return and any
        // exception.
        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {          
          if( file.Exists == true )
          {
            // Without permission to replace, an existing file is an error, and the exception still
            // passes through PrepareException below.
            if( replaceIfExists == false )
              throw new ItemAlreadyExistsException( file );

            Boolean retry;

            // Deletion is retried for as long as the session's exception handler asks for it; once
            // the handler declines, CreateFile returns null and no file is created.
            do
            {
              try
              {
                file.DoDelete( session );
                retry = false;
              }
              catch( Exception e )
              {
                retry = session.OnException( e );

                if( retry == false )
                  return null;
              }
            }
            while( retry == true );
          }

          // Passing the session's events and user data reports the creation through the same
          // handlers as the rest of this call.
          file.Create( session.Events, session.UserData );          

          return file;
        }
      }
      catch( Exception e )
      {
        throw PrepareException( e );
      }
    }
    
    public AbstractFolder CreateFolder( String relativeName )
    {
      return CreateFolder( FileSystemEvents.Empty, null, relativeName );
    }
    
    public AbstractFolder CreateFolder( FileSystemEvents events, Object userData, String relativeName )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
        
      AbstractFolder folder = GetFolder( relativeName );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;

        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {          
          // An existing folder is returned as it is, so calling CreateFolder twice with the same
          // name is not an error.
          if( folder.Exists == true )
            return folder;

          folder.Create( session.Events, session.UserData );
          
          return folder;
        }
      }
      catch( Exception e )
      {
        throw PrepareException( e );
      }
    }
    
    public AbstractFile GetFile( String relativeName )
    {
      return GetFile( FileSystemEvents.Empty, null, relativeName );
    }
    
    public AbstractFile GetFile( FileSystemEvents events, Object userData, String relativeName )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
        
      // All these checks run before the try, so their exceptions reach the caller without going
      // through PrepareException.
      if( relativeName == null )
        throw new ArgumentNullException( "relativeName" );
        
      // Only trailing whitespace is removed: "docs\a.txt  " becomes "docs\a.txt", while leading
      // spaces stay part of the name.
      relativeName = relativeName.TrimEnd();

      if( relativeName.Length == 0 )
        throw new ArgumentException( "The relative name is empty or contains only whitespace.", "relativeName" );
      
      if( relativeName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The relative name contains invalid characters.", "relativeName" );

      // A trailing separator is rejected for files only; GetFolder accepts it because folder
      // resolution appends one anyway.
      if( relativeName.EndsWith( Path.DirectorySeparatorChar.ToString() ) == true )
        throw new ArgumentException( "The relative name specifies a folder without a file name.", "relativeName" );

      if( this.IsPathRooted( relativeName ) == true )
        throw new ArgumentException( "The relative name cannot be an absolute path.", "relativeName" );
        
      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;

        // Resolution starts at this folder, and the session is passed down so each folder scanned
        // on the way is reported through it.
        AbstractFile file = this.GetFileFromRelativeName( session, relativeName );

        return file;
      }
      catch( Exception e )
      {
        throw PrepareException( e );
      }
    }
    
    public AbstractFolder GetFolder( String relativeName )
    {
      return GetFolder( FileSystemEvents.Empty, null, relativeName );
    }
    
    public AbstractFolder GetFolder( FileSystemEvents events, Object userData, String relativeName )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
      
      if( relativeName == null )
        throw new ArgumentNullException( "relativeName" );
        
      relativeName = relativeName.TrimEnd();

      if( relativeName.Length == 0 )
        throw new ArgumentException( "The relative name is empty or contains only whitespace.", "relativeName" );
      
      if( relativeName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The relative name contains invalid characters.", "relativeName" );

      if( this.IsPathRooted( relativeName ) == true )
        throw new ArgumentException( "The relative name cannot be an absolute path.", "relativeName" );
        
      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        session.CurrentItem = this;

        AbstractFolder folder = this.GetFolderFromRelativeName( session, relativeName );
        
        return folder;
      }
      catch( Exception e )
      {
        throw PrepareException( e );
      }
    }
    
    public AbstractFile[] GetFiles( Boolean recursive, params Object[] filters )
    {
      return this.GetFiles( FileSystemEvents.Empty, null, recursive, filters );
    }

    public AbstractFile[] GetFiles( FileSystemEvents events, Object userData, Boolean recursive, params Object[] filters )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // The existence check sits before the try, so the ItemDoesNotExistException already names
      // this folder.
      if( this.Exists == false )
        throw new ItemDoesNotExistException( this );

      Filter[] filtersArray = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        return this.DoGetFiles( session, recursive, filtersArray );
      }
      catch( Exception e )
      {
        throw this.PrepareException( e );
      }
    }

    public AbstractFolder[] GetFolders( Boolean recursive, params Object[] filters )
    {
      return this.GetFolders( FileSystemEvents.Empty, null, recursive, filters );
    }

    public AbstractFolder[] GetFolders( FileSystemEvents events, Object userData, Boolean recursive, params Object[] filters )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // Same precondition as GetFiles: listing a missing folder fails at once, before any session
      // is created.
      if( this.Exists == false )
        throw new ItemDoesNotExistException( this );

      Filter[] filtersArray = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        return this.DoGetFolders( session, recursive, filtersArray );
      }
      catch( Exception e )
      {
        throw this.PrepareException( e );
      }
    }
    
		public FileSystemItem[] GetItems( Boolean recursive )
		{
			return GetItems( FileSystemEvents.Empty, null, recursive );
		}
		
		public FileSystemItem[] GetItems( FileSystemEvents events, Object userData, Boolean recursive )
		{
			if( events == null )
				throw new ArgumentNullException( "events" );

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );

				Boolean retry = false;

				// DoGetItems is retried while session.OnException returns true; when the handler
				// declines, the loop ends and an empty array is returned instead of an exception.
				do
				{
					retry = false;

					try
					{
						return DoGetItems( session, recursive );
					}
					catch( Exception e )
					{
						retry = session.OnException( e );
					}
				}
				while( retry == true );

				return new FileSystemItem[] {};
			}
			catch( Exception e )
			{
				throw PrepareException( e );
			}
		}
		
		public void CopyFilesTo( AbstractFolder destinationFolder, Boolean recursive, Boolean replaceExistingFiles, params Object[] filters )
		{
			CopyFilesTo( FileSystemEvents.Empty, null, destinationFolder, recursive, replaceExistingFiles, filters );
		}
		
		public void CopyFilesTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, Boolean recursive, Boolean replaceExistingFiles, params Object[] filters )
		{
			if( destinationFolder == null )
				throw new ArgumentNullException( "destinationFolder" );
				
			if( events == null )
				throw new ArgumentNullException( "events" );

			Filter[] filtersArray = Filter.GetFiltersFromParams( filters );
				
			try
			{
			  FileSystemEventsSession session = events.CreateSession( this, userData );

				// BuildList walks forward with includeFolders false, so no folders are queued by
				// this walk; each file is handed to its own BuildList, paired with the same-named
				// file under destinationFolder.
				BuildList( session, destinationFolder, true, recursive, false, filtersArray );

				// Only the destination gets a batch update, and it still begins and ends when the
				// queued list turns out empty.
				using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
				{
          if( session.IsEmpty == true )
            return;

					ListCopyTo( session, replaceExistingFiles );
				}
			}
			catch( Exception e )
			{
				throw PrepareException( e );
			}
		}
		
		public void MoveFilesTo( AbstractFolder destinationFolder, Boolean recursive, Boolean replaceExistingFiles, params Object[] filters )
		{
			MoveFilesTo( FileSystemEvents.Empty, null, destinationFolder, recursive, replaceExistingFiles, filters );
		}
		
		public void MoveFilesTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, Boolean recursive, Boolean replaceExistingFiles, params Object[] filters )
		{
			if( destinationFolder == null )
				throw new ArgumentNullException( "destinationFolder" );
				
			if( events == null )
				throw new ArgumentNullException( "events" );

			Filter[] filtersArray = Filter.GetFiltersFromParams( filters );

			try
			{
			  FileSystemEventsSession session = events.CreateSession( this, userData );

				// With forward false, each subfolder's contents are queued before the files of the
				// folder that holds it.
				BuildList( session, destinationFolder, false, recursive, false, filtersArray );
				
				// Source and destination are both batch-updated; the nested using blocks end the
				// destination's update before the source's.
				using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
				{
					using( AutoBatchUpdate autoBatchUpdate2 = new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
					{
            if( session.IsEmpty == true )
              return;

						ListMoveTo( session, replaceExistingFiles );
					}
				}
			}
			catch( Exception e )
			{
				throw PrepareException( e );
			}
		}
		
		
		public AbstractFile CreateTempFile()
		{
			// Names are a new GUID plus ".tmp", and the loop keeps drawing until GetFile reports a
			// name that does not exist.
			AbstractFile tmpFile = this.GetFile( Guid.NewGuid().ToString() + @".tmp" );

			while( tmpFile.Exists == true )
        tmpFile = this.GetFile( Guid.NewGuid().ToString() + @".tmp" );

			// Any failure of Create is rethrown as FileSystemInternalException with the original
			// exception attached.
			try
			{
			  tmpFile.Create();
			}
			catch( Exception e )
			{
        throw new FileSystemInternalException( @"Generated temporary filename was not unique.", tmpFile, e );
			}
			return tmpFile;
		}
		
		
		/// <summary>
		/// Copies only the folder itself: a missing destination is created and this folder's
		/// properties are applied to it, an existing destination is left untouched, and no child
		/// items are copied here.
		/// </summary>
		protected override void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, Boolean replaceExistingFiles )
		{
			if( this.Exists == false )
				throw new ItemDoesNotExistException( this );

      if( destination.Exists == false )
			{
        FileSystemEvents events = session.Events;

        // Each step runs in its own sub-operation, closed in finally so begin and end stay paired
        // even when Create or ApplyPropertiesTo throws.
        events.BeginSubOperation();

        try
        {
          destination.Create( events, session.UserData );
        }
        finally
        {
          events.EndSubOperation(); 
        }

        events.BeginSubOperation();

        try
        {
          this.ApplyPropertiesTo( session.Events, session.UserData, destination );
        }
        finally
        {
          events.EndSubOperation();
        }
			}
		}
    		
		protected virtual Boolean DoIsRoot
		{
			get
			{
				return m_isRoot;
			}
		}
		
		private AbstractFile GetFileFromRelativeName( FileSystemEventsSession session, String relativeName )
		{
			// Alternate separators are normalized first, so every later check only needs to look
			// for Path.DirectorySeparatorChar.
			relativeName = relativeName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			// A leading separator restarts resolution at RootFolder, and a leading "." segment is
			// dropped; ".." moves to ParentFolder and throws when there is none.
			if(relativeName.StartsWith(Path.DirectorySeparatorChar.ToString()))
			{
				return this.RootFolder.GetFileFromRelativeName( session, relativeName.Remove( 0, Path.DirectorySeparatorChar.ToString().Length ) );
			}
			else if(relativeName.StartsWith("."+ Path.DirectorySeparatorChar))
			{
				return this.GetFileFromRelativeName( session, relativeName.Remove( 0, ".".Length + Path.DirectorySeparatorChar.ToString().Length ) );
			}
			else if(relativeName.StartsWith(".."+ Path.DirectorySeparatorChar))
			{
				if(this.ParentFolder == null)
				{
          throw new FileSystemException( @"GetFile was called with a relative name refering to the folder's parent ("".."") on a folder that has no parent.", this );
				}
				else
				{
					return this.ParentFolder.GetFileFromRelativeName( session, relativeName.Remove( 0, "..".Length + Path.DirectorySeparatorChar.ToString().Length ) );
				}
			}

			String subfolder = string.Empty;
			
			try
			{
				// GetDirectoryName returns everything before the last separator, and an empty
				// result after ReplaceNull means the name has no folder part.
				subfolder = StringHelper.ReplaceNull( Path.GetDirectoryName( relativeName ) );
			}
			catch(PathTooLongException ptlex)
			{
        throw new FileSystemIOException( "The folder's full name is too long for relative name : " + relativeName, null, ptlex );
			}

			if(subfolder.Length != 0)
			{
				if(!subfolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
					subfolder = subfolder + Path.DirectorySeparatorChar;
				
				// Only the first segment is taken here: for "a\b\c.txt" the directory part is
				// "a\b", subFolderName is "a" and remainingName is "b\c.txt", which folder a
				// resolves in turn until "c.txt" reaches DoGetFile.
				String subFolderName = subfolder.Substring(0, subfolder.IndexOf(Path.DirectorySeparatorChar));
				String remainingName = relativeName.Remove(0, relativeName.IndexOf(Path.DirectorySeparatorChar) + 1);

				// When the rest of the name begins with ".." or a separator, this folder is only
				// passed through, so no scan of it is reported.
				if((!remainingName.StartsWith(".." + Path.DirectorySeparatorChar))
					&& (!remainingName.StartsWith(Path.DirectorySeparatorChar.ToString())))
				{
					session.OnScanningFolder( this );
				}

				AbstractFolder folder = this.DoGetFolder( session, subFolderName );

				return folder.GetFileFromRelativeName( session, remainingName );
			}

      // Reached only for a bare name: this folder holds the file, so it is reported as scanned
      // before DoGetFile resolves it.
      session.OnScanningFolder( this );

      return this.DoGetFile( session, relativeName );
		}
		
		private AbstractFolder GetFolderFromRelativeName( FileSystemEventsSession session, String relativeName )
		{
			relativeName = relativeName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			if(relativeName.StartsWith(Path.DirectorySeparatorChar.ToString()))
				return this.RootFolder.GetFolderFromRelativeName( session, relativeName.Remove( 0, Path.DirectorySeparatorChar.ToString().Length ) );
			else if(relativeName.StartsWith("."+ Path.DirectorySeparatorChar))
				return this.GetFolderFromRelativeName( session, relativeName.Remove( 0, ".".Length +  Path.DirectorySeparatorChar.ToString().Length ) );
			else if(relativeName.StartsWith(".."+ Path.DirectorySeparatorChar))
			{
				if(this.ParentFolder == null)
					throw new FileSystemException( "GetFolder was called with a relative name refering to the folder's parent (\"..\") on a folder that has no parent.", this);
				else
					return this.ParentFolder.GetFolderFromRelativeName( session, relativeName.Remove( 0, "..".Length + Path.DirectorySeparatorChar.ToString().Length ) );
			}

			// A separator is appended so the last segment is handled like the others: "a\b"
			// becomes "a\b\", "b\" is passed to folder a, and there the remaining name is empty.
			if(!relativeName.EndsWith(Path.DirectorySeparatorChar.ToString()))
				relativeName = relativeName + Path.DirectorySeparatorChar;


			String remainingName = relativeName.Remove(0, relativeName.IndexOf(Path.DirectorySeparatorChar) + 1 );
			if(remainingName.Length != 0)
			{
				String subFolderName = relativeName.Substring(0, relativeName.IndexOf(Path.DirectorySeparatorChar));
				
				if((!remainingName.StartsWith(".." + Path.DirectorySeparatorChar))
					&& (!remainingName.StartsWith(Path.DirectorySeparatorChar.ToString())))
				{
					session.OnScanningFolder( this );
				}

				AbstractFolder folder = this.DoGetFolder( session, subFolderName );

				return folder.GetFolderFromRelativeName( session, remainingName );
			}
			
			// The trailing separator added above is removed, so DoGetFolder receives "b" rather
			// than "b\".
			relativeName = relativeName.TrimEnd(Path.DirectorySeparatorChar);

      session.OnScanningFolder( this );

			return this.DoGetFolder( session, relativeName );
		}

		protected virtual AbstractFile[] DoGetFiles( FileSystemEventsSession session, Boolean recursive, Filter[] filters )
		{
			// Each level lists only its direct children through the public GetItems, which brings
			// its retry handling and a new session made from the same events and user data.
			FileSystemItem[] items = this.GetItems( session.Events, session.UserData, false );
			
			List<AbstractFile> files = new List<AbstractFile>();
			
      foreach( FileSystemItem item in items )
			{
        AbstractFile file = item as AbstractFile;
        
				if( file != null)
				{
					// A file must match every filter, while folders are never returned here; with
					// recursive true they are searched, and one that fails the Recurse-scope check
					// is not descended at all.
					if( Filter.IsItemMatchingAll( item, filters ) == true )
            files.Add( file );
				}
        else if( recursive == true )
				{
          AbstractFolder folder = item as AbstractFolder;
          
					if( Filter.IsItemMatchingAll( folder, FilterScope.Recurse, filters ) == true )
						files.AddRange( folder.DoGetFiles( session, true, filters ) );
				}
			}

			return files.ToArray();
		}
		
		protected virtual AbstractFolder[] DoGetFolders( FileSystemEventsSession session, Boolean recursive, Filter[] filters )
		{
			FileSystemItem[] items = this.GetItems( session.Events, session.UserData, false );

			List<AbstractFolder> folders = new List<AbstractFolder>();

      foreach( FileSystemItem item in items )
			{
        AbstractFolder folder = item as AbstractFolder;
				
				if( folder != null)
				{
					// Matching and descending are independent, so depending on the default and
					// Recurse scopes a folder can be returned without being searched, or searched
					// without being returned.
					if( Filter.IsItemMatchingAll( folder, filters ) == true )
          {
            folders.Add( folder );
          }
            
          if( recursive == true )
					{
						if( Filter.IsItemMatchingAll( folder, FilterScope.Recurse, filters ) == true )
							folders.AddRange( folder.DoGetFolders( session, true, filters ) );
					}
				}
			}

			return folders.ToArray();
		}
		
		protected virtual FileSystemItem[] DoGetItems( FileSystemEventsSession session, Boolean recursive )
		{
			// For a missing folder this throws; when reached through GetItems, the session's
			// exception handler then decides whether to retry.
			if( this.Exists == false )
				throw new ItemDoesNotExistException( this );

      session.OnScanningFolder( this );
      
			FileSystemItem[] items = DoGetChildItems( session );

			// Results list all direct children first, then each subfolder's descendants: a folder
			// holding file f and subfolder s with file g yields f, s, g. Subfolders use DoGetItems
			// directly, so a retry in GetItems restarts the whole walk.
			if( recursive == true )
			{
				List<FileSystemItem> combinedItems = new List<FileSystemItem>();

				combinedItems.AddRange( items );

        foreach( FileSystemItem item in items )
				{
          if( item is AbstractFolder == true )  
					  combinedItems.AddRange( ((AbstractFolder)item).DoGetItems( session, true ) );
				}
				
				return combinedItems.ToArray();
			}

			return items;
		}
		
		/// <summary>
		/// Queues work through session.OnNewItemToProcess, pairing each source item with the
		/// same-named item under destination, or with null when destination is null.
		/// </summary>
		protected internal override void BuildList( FileSystemEventsSession session, FileSystemItem destination, Boolean forward, Boolean recursive, Boolean includeFolders, Filter[] filters)
		{
		  FileSystemEvents events = session.Events;
		  Object userData = session.UserData;

			FileSystemItem[] items = this.GetItems(events, userData, false);
			// The cast needs destination to be a folder or null; a null destination stays null,
			// and every queued item is then paired with null.
			AbstractFolder destinationFolder = (AbstractFolder)destination;
			
			// Forward order queues this folder first, then hands off its files, then walks its
			// subfolders; the else branch walks subfolders first, then files, and queues this
			// folder last.
			if(forward == true)
 			{
  		  if( (includeFolders == true) && (Filter.IsItemMatchingAll(this, filters) == true) )
        	session.OnNewItemToProcess( this, destination );

				foreach(FileSystemItem item in items)
				{
          AbstractFile file = item as AbstractFile;
          
					if (file != null )
					{
						if(destination != null)
						{
							String fileName = item.Name;
							AbstractFile file2 = destinationFolder.GetFile(fileName);
							// Files are passed on with recursive and includeFolders false; what is
							// queued for them is left to the file's own BuildList.
							item.BuildList(session, file2, false, false, false, filters);
						}
						else
						{
							item.BuildList(session, null, false, false, false, filters);
						}
					}
				}

				foreach (FileSystemItem item in items)
				{
          AbstractFolder folder = item as AbstractFolder;

					if(folder != null)
					{
						// With recursive true, a subfolder is descended rather than queued here,
						// and it queues itself if includeFolders holds; with recursive false, it
						// is queued only when includeFolders is true and it matches the filters.
						if (recursive == true)
						{
							if (Filter.IsItemMatchingAll(item, FilterScope.Recurse, filters) == true)
							{
								if (destination != null)
								{
									String folderName = item.Name;
									AbstractFolder childFolder = destinationFolder.GetFolder(folderName);
									item.BuildList(session, childFolder, forward, recursive, includeFolders, filters);
								}
								else
								{
									item.BuildList(session, null, forward, recursive, includeFolders, filters);
								}
							}
						}
						else if ((includeFolders == true) && (Filter.IsItemMatchingAll(item, filters) == true))
						{
							if (destination != null)
							{
								String folderName = item.Name;
								session.OnNewItemToProcess( item, destinationFolder.GetFolder( folderName ) );
							}
							else
							{
								session.OnNewItemToProcess( item, null );
							}
						}
					}
				}
			}
			else
			{
				foreach (FileSystemItem item in items)
				{
          AbstractFolder folder = item as AbstractFolder;

					if(folder != null)
					{
						if (recursive == true)
						{
							// As in the forward branch, a subfolder is descended only when it
							// matches the filters under the Recurse scope.
							if (Filter.IsItemMatchingAll(item, FilterScope.Recurse, filters) == true)
							{
								if (destination != null)
								{
									String folderName = item.Name;
									AbstractFolder childFolder = destinationFolder.GetFolder(folderName);
									item.BuildList(session, childFolder, forward, recursive, includeFolders, filters);
								}
								else
									item.BuildList(session, null, forward, recursive, includeFolders, filters);
							}
						}
						else if ((includeFolders == true) && (Filter.IsItemMatchingAll(item, filters) == true))
						{
							if (destination != null)
							{
								String folderName = item.Name;
								AbstractFolder destinationItem = destinationFolder.GetFolder(folderName);
								session.OnNewItemToProcess( item, destinationItem );
							}
							else
							{
								session.OnNewItemToProcess( item, null );
							}
						}
					}
				}

				foreach( FileSystemItem item in items )
				{
          AbstractFile file = item as AbstractFile;
          
					if( file != null )
					{
						if (destination != null)
						{
							String fileName = item.Name;
							AbstractFile destinationItem = destinationFolder.GetFile(fileName);
							item.BuildList(session, destinationItem, false, false, false, filters);
						}
						else
						{
							item.BuildList(session, null, false, false, false, filters);
						}
					}
				}
				
				// Queuing this folder after everything inside it means a subfolder d holding
				// folder e, walked recursively with includeFolders, gives e, d, this; forward
				// order gives this, d, e.
				if( (includeFolders == true) && (Filter.IsItemMatchingAll(this, filters) == true) )
        	session.OnNewItemToProcess( this, destination );
			}
		}
		
		#region Private methods
		/// <summary>
		/// A FileSystemException is returned after a missing Item is filled in with this folder,
		/// exceptions accepted by ExceptionHelper.IsPublicException pass through unchanged, and
		/// anything else is wrapped in FileSystemInternalException with this folder.
		/// </summary>
		private Exception PrepareException(Exception except)
		{
			FileSystemException fsExcept = except as FileSystemException;
			if(fsExcept != null)
			{
				if(fsExcept.Item == null)
					fsExcept.Item = this;
				return fsExcept;
			}
			else if(ExceptionHelper.IsPublicException(except))
				return except;

			return new FileSystemInternalException(this, except);
		}
		#endregion
	}
}
