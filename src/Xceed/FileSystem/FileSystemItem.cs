/*
 * Defines the abstract base for items of a file system: each public member checks its input,
 * delegates to a protected Do-prefixed member that a subclass implements, and routes failures from
 * that delegated work through PrepareException. Operations that may touch many items (refresh,
 * create, delete, copy, move, applying properties) create a FileSystemEventsSession, fill it with
 * ItemPair entries through OnNewItemToProcess or the abstract BuildList, then drain it with
 * GetNextItemPair until it returns null. Most writes run inside an AutoBatchUpdate built from the
 * root folder's IBatchUpdateable. Root folders are refused by rename, create, delete, copy, move
 * and property application, have no parent, and by default report no attributes or timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Xceed.FileSystem
{
  public abstract class FileSystemItem : MarshalByRefObject
  {
    protected FileSystemItem()
    {
      // Every item construction, including each folder or file object a subclass makes while
      // listing, runs this check before anything else.
      Licenser.VerifyLicense();
    }

    /// <summary>
    /// Builds a path that reaches through nested hosts: the host's own HostedFullName is used, so
    /// the recursion climbs every level. With a host whose HostedFullName is "C:\a.zip" and a
    /// FullName of "docs\x.txt", the separator is added and the result is "C:\a.zip\docs\x.txt".
    /// </summary>
    public virtual string HostedFullName
    {
      get
      {
        if( this.HostFile == null )
          return this.FullName;

        string value = this.FullName;

        // The separator is added only when missing, so a FullName that already starts with one is
        // not doubled.
        if( !value.StartsWith( FileSystemItem.FolderSeparator ) )
          value = FileSystemItem.FolderSeparator + value;

        return this.HostFile.HostedFullName + value;
      }
    }

    /// <summary>
    /// Null by default, which makes HostedFullName fall back to FullName; subclasses living inside
    /// another file return that file.
    /// </summary>
    public virtual AbstractFile HostFile
    {
      get{ return null; }
    }

    public string Name
    {
      get
      {
        string value;

        try
        {
			value = this.DoName;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }

      set
      {
        if( value == null )
          throw new ArgumentNullException();

		// Only trailing whitespace is removed, so "  a " becomes "  a" and leading spaces are kept
		// as part of the name.
		value = value.TrimEnd();

        if( value.Length == 0 )
          throw new ArgumentException( "The new name is empty or contains only whitespace." );

        // Both the primary and alternate separators are rejected, so the new value must be a
        // single name, not a relative path.
        if( value.IndexOfAny( new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar } ) != -1 )
          throw new ArgumentException( "The new name contains a path." );

        // Runs after the separator test, so a name holding a separator reports the path message
        // even when that character is also in InvalidChars.
        if( value.IndexOfAny( this.InvalidChars ) != -1 )
          throw new ArgumentException( "The new name contains invalid characters." );

        // Validation of the value comes first, so an invalid name on a root folder reports the
        // argument error rather than the root error.
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
          throw new ItemIsRootFolderException( this );

        try
        {
          // The batch scope is disposed before the catch runs, so it is closed even when the
          // rename fails.
          using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoName = value;
          }
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }
      }
    }

    public string FullName
    {
      get
      {
        string value;

        try
        {
			value = this.DoFullName;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public bool HasAttributes
    {
      get
      {
        bool value;

        try
        {
          value = this.DoHasAttributes;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public FileAttributes Attributes
    {
      get
      {
        // When attributes are unsupported a fixed value is returned instead of calling
        // DoAttributes: Directory for folders, Normal for anything else. The setters' read-only
        // checks therefore never see ReadOnly on such items.
        if( this.HasAttributes == false )
        {
          if( this is AbstractFolder )
            return FileAttributes.Directory;

          return FileAttributes.Normal;
        }

        FileAttributes value;

        try
        {
			value = this.DoAttributes;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }

      set
      {
        // Unlike the getter, the setter refuses outright when attributes are unsupported.
        if( this.HasAttributes == false )
          throw new FileSystemNotSupportedException( "This item does not support attributes.", this );

        try
        {
          using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoAttributes = value;
          }
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }
      }
    }

    public bool HasCreationDateTime
    {
      get
      {
        bool value;

        try
        {
          value = this.DoHasCreationDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        // DateTime.MinValue doubles as the "not supported" result, which DoApplyPropertiesTo
        // relies on to skip copying.
        if( this.HasCreationDateTime == false )
          return DateTime.MinValue;

        DateTime value;

        try
        {
			value = this.DoCreationDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }

      set
      {
        if( this.HasCreationDateTime == false )
          throw new FileSystemNotSupportedException( "This item does not support a creation date and time.", this );

        // Uses the public Attributes getter, so a failure there surfaces already prepared and
        // before the date is validated.
        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        // Order of checks is support, read-only, then the subclass date hook; the value is written
        // only if all three pass.
        this.EnsureDateIsValid( value );

        try
        {
          using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoCreationDateTime = value;
          }
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }
      }
    }

    public bool HasLastWriteDateTime
    {
      get
      {
        bool value;

        try
        {
          value = this.DoHasLastWriteDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public DateTime LastWriteDateTime
    {
      get
      {
        // Same MinValue sentinel as CreationDateTime when the item has no last write time.
        if( this.HasLastWriteDateTime == false )
          return DateTime.MinValue;

        DateTime value;

        try
        {
			value = this.DoLastWriteDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }

      set
      {
        if( this.HasLastWriteDateTime == false )
          throw new FileSystemNotSupportedException( "This item does not support a last write date and time.", this );

        // A read-only item refuses new timestamps; this is why DoApplyPropertiesTo writes
        // attributes after the dates.
        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        this.EnsureDateIsValid( value );

        try
        {
          using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastWriteDateTime = value;
          }
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }
      }
    }

    public bool HasLastAccessDateTime
    {
      get
      {
        bool value;

        try
        {
          value = this.DoHasLastAccessDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public DateTime LastAccessDateTime
    {
      get
      {
        // Same MinValue sentinel as the other timestamp getters.
        if( this.HasLastAccessDateTime == false )
          return DateTime.MinValue;

        DateTime value;

        try
        {
			value = this.DoLastAccessDateTime;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }

      set
      {
        if( this.HasLastAccessDateTime == false )
          throw new FileSystemNotSupportedException( "This item does not support a last access date and time.", this );

        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        this.EnsureDateIsValid( value );

        try
        {
          using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastAccessDateTime = value;
          }
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }
      }
    }

    public AbstractFolder ParentFolder
    {
      get 
      {
        // A root folder short-circuits to null without asking the subclass; BuildListForCreate
        // depends on never climbing past a root.
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot == true )
          return null;

        AbstractFolder value;
        
        try
        {
			value = this.DoParentFolder;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public AbstractFolder RootFolder
    {
      get 
      {
        // A root folder is its own root, so DoRootFolder is only asked for non-root items.
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot == true )
          return (AbstractFolder)this;

        AbstractFolder value;

        try
        {
			value = this.DoRootFolder;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public bool Exists
    {
      get
      {
        bool value;
        
        try
        {
          value = this.DoExists;
        }
        catch( Exception ex )
        {
          throw this.PrepareException( ex );
        }

        return value;
      }
    }

    public void Refresh()
    {
      // FileSystemEvents.Empty lets the parameterless overloads share the session-driven path of
      // the full ones.
      this.Refresh( FileSystemEvents.Empty, null );
    }

    public void Refresh( FileSystemEvents events, Object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        // The session starts with only this item queued; the loop then refreshes whatever pairs
        // the session hands out until it returns null.
        FileSystemEventsSession session = events.CreateSession( this, userData );

        session.OnNewItemToProcess( this, null );

        ItemPair currentItemPair;
        do
        {
          currentItemPair = session.GetNextItemPair( false );
          if( currentItemPair != null )
            currentItemPair.current.DoRefresh( session );
        }
        while( currentItemPair != null );
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    protected abstract void DoRefresh( FileSystemEventsSession session );

    public void Create()
    {
      this.Create( FileSystemEvents.Empty, null );
    }

    public void Create( FileSystemEvents events, Object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // The root check happens before any session exists, so no events are raised for a refused
      // create.
      if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        this.BuildAndListCreate( session );
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    protected internal abstract void DoCreate( FileSystemEventsSession session );

    /// <summary>
    /// Drains the queue built by BuildListForCreate; the pairs come out in the order they were
    /// queued, so parent folders are created before their children.
    /// </summary>
    protected virtual void ListCreate( FileSystemEventsSession session )
    {
      ItemPair currentItemPair;
      do
      {
        currentItemPair = session.GetNextItemPair( false );

        if( currentItemPair != null )
          this.ListCreateCore( session, currentItemPair );
      }
      while( currentItemPair != null );
    }

    /// <summary>
    /// The null test is redundant for calls from ListCreate, which only passes non-null pairs, but
    /// keeps the override point tolerant.
    /// </summary>
    protected virtual void ListCreateCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      if( currentItemPair != null )
        currentItemPair.current.DoCreate( session );
    }

    public void Delete()
    {
      this.Delete( FileSystemEvents.Empty, null );
    }

    public void Delete( FileSystemEvents events, Object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // The batch scope wraps both listing and deletion, so every DoDelete call for the tree
        // happens inside it.
        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          // Builds the full recursive list with no destination, with folders included and no
          // filters; forward is false here, as in MoveTo, whereas CopyTo passes true.
          this.BuildList( session, null, false, true, true, new Filter[ 0 ] );
          this.ListDelete( session );
        }
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    protected virtual void ListDelete( FileSystemEventsSession session )
    {
      ItemPair currentItemPair;
      do
      {
        currentItemPair = session.GetNextItemPair( false );

        if( currentItemPair != null )
          this.ListDeleteCore( session, currentItemPair );
      }
      while( currentItemPair != null );
    }

    /// <summary>
    /// Deletes one listed item, repeating the attempt only while session.OnException returns true.
    /// A folder that still reports items is left in place rather than deleted, so a folder is
    /// removed only once its contents are gone.
    /// </summary>
    protected virtual void ListDeleteCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      bool undo = false;
      do
      {
        try
        {
          bool del = true;
          if( currentItemPair.current is AbstractFolder )
          {
            AbstractFolder folder = (AbstractFolder)currentItemPair.current;
            if( folder.GetItems( false ).Length != 0 )
              del = false;
          }

          if( del == true )
            currentItemPair.current.DoDelete( session );
          // Reset after success so a previous retry request cannot loop the same item again.
          undo = false;
        }
        catch( Exception ex )
        {
          undo = session.OnException( ex );
        }
      } while( undo );
    }

    protected internal abstract void DoDelete( FileSystemEventsSession session );

    public FileSystemItem CopyTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.CopyTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    public FileSystemItem CopyTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );
      if( events == null )
        throw new ArgumentNullException( "events" );

		if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
			throw new ItemIsRootFolderException(this);

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // A copied folder lands inside the destination under its own name, while a copied file
        // targets the destination folder itself and keeps its name through the listed pair.
        FileSystemItem destination = ( this is AbstractFolder) ? destinationFolder.GetFolder( this.Name ) : destinationFolder;

        // The pairs are built before the batch scope opens, and the scope is taken on the
        // destination's root, which is where the writes go.
        this.BuildList( session, destination, true, true, true, new Filter[ 0 ] );

		using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
        {
		  return this.ListCopyTo( session, replaceExistingFiles );
        }
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    /// <summary>
    /// Returns the target of the first pair the session hands out, which is the copy of this item.
    /// If the session yields no pair at all, an internal exception is raised instead of returning
    /// null.
    /// </summary>
    protected virtual FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair firstItemPair = session.GetNextItemPair( true );
      ItemPair currentItemPair = firstItemPair;
      do
      {
        if( currentItemPair != null )
        {
          // The next pair is fetched only after the current one finishes, so the session can react
          // to what the copy did.
          this.ListCopyToCore( session, currentItemPair, replaceExistingFiles );
          currentItemPair = session.GetNextItemPair( true );
        }
      }
      while( currentItemPair != null );

      if( firstItemPair != null )
        return firstItemPair.target;

      throw new FileSystemInternalException( "The firstItemPair is null in ListCopyTo" );
    }

    /// <summary>
    /// Copies one pair with retries. After each failure OnUndoBytesProcessed is raised before
    /// OnException, so progress counted for the failed attempt is rolled back before a retry. For
    /// files OnBytesCompleted is raised once at the end, whether the copy succeeded or was
    /// abandoned.
    /// </summary>
    protected virtual void ListCopyToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
      bool undo = false;
      do
      {
        try
        {
          currentItemPair.current.DoCopyTo( session, currentItemPair.target,
            replaceExistingFiles );
          undo = false;
        }
        catch( Exception ex )
        {
          session.OnUndoBytesProcessed();
          undo = session.OnException( ex );
        }
      } while( undo );

      if( currentItemPair.current is AbstractFile )
        session.OnBytesCompleted();
    }

    protected abstract void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles );

    public FileSystemItem MoveTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.MoveTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    public FileSystemItem MoveTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // Destination is chosen as in CopyTo: a moved folder lands in a same-named subfolder of
        // destinationFolder.
        FileSystemItem destination = ( this is AbstractFolder ) ? destinationFolder.GetFolder( this.Name ) : destinationFolder;

        this.BuildList( session, destination, false, true, true, new Filter[ 0 ] );

		// Two nested batch scopes cover the source root, where deletions happen, and the
		// destination root, where copies are written; the inner one is closed first.
		using( AutoBatchUpdate autoBatchUpdate1 = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
		  using( AutoBatchUpdate autoBatchUpdate2 = new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
          {
		    return this.ListMoveTo( session, replaceExistingFiles );
          }
        }
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    /// <summary>
    /// Unlike ListCopyTo, this returns the target of the last pair processed, so the result depends
    /// on the order produced by BuildList with forward set to false.
    /// </summary>
    protected virtual FileSystemItem ListMoveTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair lastItemPair = null;

      ItemPair currentItemPair;
      do
      {
        currentItemPair = session.GetNextItemPair( true );

        if( currentItemPair != null )
        {
          lastItemPair = currentItemPair;
          this.ListMoveToCore( session, currentItemPair, replaceExistingFiles );
        }
      }
      while( currentItemPair != null );

      if( lastItemPair != null )
        return lastItemPair.target;

      throw new FileSystemInternalException( "The lastItemPair is null in ListMoveTo" );
    }

    /// <summary>
    /// A move is a copy followed by deleting the source. The delete phase runs only when the copy
    /// succeeded, so an abandoned copy never loses the source item.
    /// </summary>
    protected virtual void ListMoveToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
	  if( currentItemPair != null )
      {
        bool copyDone = false;
        // The same flag serves both retry loops; it is false whenever the copy loop exits, so the
        // delete loop starts clean.
        bool undo = false; 

		do
		{
		  try
		  {
			currentItemPair.current.DoCopyTo( session, currentItemPair.target, replaceExistingFiles );
			undo = false;
			copyDone = true;
		  }
		  catch( Exception ex )
		  {
			session.OnUndoBytesProcessed();
			undo = session.OnException( ex );
		  }
		} while( undo );

        // A source folder that still reports items after its children were processed is kept, as
        // in ListDeleteCore.
        if( copyDone )
        {
          do
          {
            try
            {
              bool del = true;
              if( currentItemPair.current is AbstractFolder )
              {
                AbstractFolder folder = (AbstractFolder)currentItemPair.current;
                if( folder.GetItems( false ).Length != 0 )
                  del = false;
              }

              if( del == true )
                currentItemPair.current.DoDelete( session );

              undo = false;
            }
            catch( Exception ex )
            {
              // don't bother telling the user if we can't delete the
              // source item after a move since it isn't a critical problem
              if( !( ex is ItemDoesNotExistException ) )
              {
                undo = session.OnException( ex );
              }
              else
              {
                undo = false;
              }
            }
          } while( undo );
        }

        // Raised for files whatever the outcome, matching ListCopyToCore so progress totals stay
        // consistent.
        if( currentItemPair.current is AbstractFile )
          session.OnBytesCompleted();
      }
    }

    public override string ToString()
    {
      // Reads the public FullName, so a failing subclass surfaces a prepared exception from
      // ToString too.
      return this.FullName;
    }

    internal void ApplyPropertiesFrom( FileSystemItem sourceItem )
    {
      this.ApplyPropertiesFrom( FileSystemEvents.Empty, null, sourceItem );
    }

    /// <summary>
    /// Mirror of ApplyPropertiesTo with this item as the target. The session is created around
    /// sourceItem and queued as the pair (sourceItem, this), so DoApplyPropertiesFrom runs on the
    /// target with the source passed in. The default DoApplyPropertiesFrom does nothing, so the
    /// copy only happens in subclasses that override it.
    /// </summary>
    internal void ApplyPropertiesFrom( FileSystemEvents events, Object userData, FileSystemItem sourceItem )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
      if( sourceItem == null )
        throw new ArgumentNullException( "sourceItem" );

      AbstractFolder folder = this as AbstractFolder;
      if( folder != null && folder.IsRoot )
        throw new ItemIsRootFolderException( this );

      folder = sourceItem as AbstractFolder;
      if( folder != null && folder.IsRoot )
        throw new ItemIsRootFolderException( sourceItem );

      // Checked before the session exists; a read-only target is refused outright rather than
      // partly updated.
      if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( sourceItem, userData );

        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( sourceItem, this );

          ItemPair currentItemPair;
          do
          {
            currentItemPair = session.GetNextItemPair( false );
            if( currentItemPair != null )
              currentItemPair.target.DoApplyPropertiesFrom( session, currentItemPair.current );
          }
          while( currentItemPair != null );
        }
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    public void ApplyPropertiesTo( FileSystemItem targetItem )
    {
      this.ApplyPropertiesTo( FileSystemEvents.Empty, null, targetItem );
    }

    /// <summary>
    /// Pushes this item's timestamps and attributes onto targetItem by queueing the single pair
    /// (this, targetItem) and calling DoApplyPropertiesTo on each pair the session returns.
    /// </summary>
    public void ApplyPropertiesTo( FileSystemEvents events, Object userData, FileSystemItem targetItem )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );
      if( targetItem == null )
        throw new ArgumentNullException( "targetItem" );

      if( this is AbstractFolder
        && ((AbstractFolder)this).IsRoot )
        throw new ItemIsRootFolderException( this );

      if( targetItem is AbstractFolder
        && ((AbstractFolder)targetItem).IsRoot )
        throw new ItemIsRootFolderException( targetItem );

      // Read-only targets are refused up front, since the timestamp setters would throw on them
      // anyway.
      if( ( targetItem.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( targetItem );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( targetItem.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, targetItem );

          ItemPair currentItemPair;
          do
          {
            currentItemPair = session.GetNextItemPair( false );
            if( currentItemPair != null )
              currentItemPair.current.DoApplyPropertiesTo( session, currentItemPair.target );
          }
          while( currentItemPair != null );
        }
      }
      catch( Exception ex )
      {
        throw this.PrepareException( ex );
      }
    }

    /// <summary>
    /// Built from the platform's directory separator, so on Windows this is a backslash and
    /// HostedFullName joins with it.
    /// </summary>
    public static readonly string FolderSeparator = Path.DirectorySeparatorChar.ToString();
    public static readonly string AltFolderSeparator = Path.AltDirectorySeparatorChar.ToString();

	/// <summary>
	/// Characters a new Name may not contain; subclasses override this when their storage allows or
	/// forbids other characters.
	/// </summary>
	protected virtual Char[] InvalidChars
	{
		get{ return Path.GetInvalidPathChars(); }
	}

    /// <summary>
    /// Batching is keyed on the root folder; the result is null when the root does not implement
    /// IBatchUpdateable, and every AutoBatchUpdate above receives that value as is.
    /// </summary>
    protected virtual IBatchUpdateable BatchUpdateable
    {
      get{ return this.RootFolder as IBatchUpdateable; }
    }

    protected abstract String DoName
    {
      get;
	  set;
    }

	protected abstract String DoFullName
    {
	  get;
    }

	/// <summary>
	/// The four DoHas members share one rule: false only for a root folder, true for everything
	/// else unless overridden.
	/// </summary>
	protected virtual bool DoHasAttributes
    {
      get
      {
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
          return false;

        return true;
      }
    }

    protected abstract FileAttributes DoAttributes
    {
	  get;
      set;
    }

	protected virtual bool DoHasCreationDateTime
    {
      get
      {
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
          return false;

        return true;
      }
    }

    protected abstract DateTime DoCreationDateTime
    {
	  get;
      set;
    }

	protected virtual bool DoHasLastWriteDateTime
    {
      get
      {
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
          return false;

        return true;
      }
    }

    protected abstract DateTime DoLastWriteDateTime
    {
      get;
      set;
    }

	protected virtual bool DoHasLastAccessDateTime
    {
      get
      {
        if( this is AbstractFolder && ((AbstractFolder)this).IsRoot )
          return false;

        return true;
      }
    }

    protected abstract DateTime DoLastAccessDateTime
    {
      get;
      set;
    }

    /// <summary>
    /// Hook that the timestamp setters call after the read-only check and before writing; empty by
    /// default, so every date is accepted.
    /// </summary>
    protected virtual void EnsureDateIsValid( DateTime value )
    {
    }

	protected virtual void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
    }

    /// <summary>
    /// Copies the three timestamps and then the attributes. Attributes go last because a source
    /// marked ReadOnly would otherwise make the target read-only and every later timestamp write
    /// throw ItemIsReadOnlyException. A MinValue timestamp is skipped since the getters use it for
    /// "unsupported".
    /// </summary>
    protected virtual void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem targetItem )
    {
      if( targetItem.HasCreationDateTime && this.HasCreationDateTime )
      {
        if( this.CreationDateTime != DateTime.MinValue )
        {
          try
          {
            targetItem.CreationDateTime = this.CreationDateTime;
          }
          catch( FileSystemNotSupportedException )
          {
          }
        }
      }

      if( targetItem.HasLastAccessDateTime && this.HasLastAccessDateTime )
      {
        if( this.LastAccessDateTime != DateTime.MinValue )
        {
          try
          {
            targetItem.LastAccessDateTime = this.LastAccessDateTime;
          }
          catch( FileSystemNotSupportedException )
          {
          }
        }
      }

      if( targetItem.HasLastWriteDateTime && this.HasLastWriteDateTime )
      {
        if( this.LastWriteDateTime != DateTime.MinValue )
        {
          try
          {
            targetItem.LastWriteDateTime = this.LastWriteDateTime;
          }
          catch( FileSystemNotSupportedException )
          {
          }
        }
      }

      if( targetItem.HasAttributes && this.HasAttributes )
      {
        try
        {
          targetItem.Attributes = this.Attributes;
        }
        catch( FileSystemNotSupportedException )
        {
        }
      }
    }

    protected abstract bool DoExists
    {
      get;
    }

    public abstract bool IsSameAs( FileSystemItem target );

    protected abstract AbstractFolder DoParentFolder
    {
      get;
    }

    protected abstract AbstractFolder DoRootFolder
    {
      get;
    }

    protected abstract bool IsPathRooted( String path );

    /// <summary>
    /// Fills the session with pairs for this item and, when recursive, its contents. The shown
    /// callers always pass recursive, includeFolders and an empty filter array; destination is null
    /// for deletes.
    /// </summary>
    protected internal abstract void BuildList( FileSystemEventsSession session, FileSystemItem destination,
      bool forward, bool recursive, bool includeFolders, Filter[] filters );

    /// <summary>
    /// Walks upward from this item, inserting each one at the front, until it meets an existing
    /// parent. For "C:\a\b\c" where only "C:\a" exists, the list becomes [b, c] and is queued in
    /// that order. This item is always added, even if it already exists.
    /// </summary>
    protected virtual void BuildListForCreate( FileSystemEventsSession session )
    {
      List<FileSystemItem> createItems = new List<FileSystemItem>();

      FileSystemItem currentItem = this;
      do
      {
        // Reaching a root that does not exist, such as an empty removable drive, ends the walk
        // with this exception instead of climbing further.
        if( currentItem is AbstractFolder
          && ((AbstractFolder)currentItem).IsRoot )
        {
          throw new ItemIsRootFolderException( "An attempt was made to create a root folder. If the root folder is a removable drive, make sure a disk is inserted.", currentItem );
        }

        createItems.Insert( 0, currentItem );

        // Safe from nulls here because a root is caught by the check above before its null
        // ParentFolder is ever read.
        currentItem = currentItem.ParentFolder;
      } 
      while( currentItem.Exists == false );

      foreach( FileSystemItem item in createItems )
      {
        session.OnNewItemToProcess( item, null );
      }
    }

    /// <summary>
    /// Listing and creation share one batch scope taken from the session's own events and user
    /// data.
    /// </summary>
    internal void BuildAndListCreate( FileSystemEventsSession session )
    {
      using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, session.Events, session.UserData ) )
      {
        this.BuildListForCreate( session );

        this.ListCreate( session );
      }
    }

    /// <summary>
    /// Normalises every failure: a FileSystemException is returned as the same object with its Item
    /// filled in when empty, so an inner item set deeper keeps priority. An exception the helper
    /// marks as public is returned unchanged; anything else is wrapped in
    /// FileSystemInternalException with this item and the original.
    /// </summary>
    private Exception PrepareException( Exception except )
    {
      FileSystemException fileSystemException = except as FileSystemException;
      if( fileSystemException != null )
      {
        if( fileSystemException.Item == null )
          fileSystemException.Item = this;

        return fileSystemException;
      }

      if( Xceed.Utils.Exceptions.ExceptionHelper.IsPublicException( except ) )
        return except;

      return new FileSystemInternalException( this, except );
    }
  }
}
