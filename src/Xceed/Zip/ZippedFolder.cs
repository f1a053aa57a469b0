/*
 * Represents one folder inside a zip archive as an AbstractFolder. The folder is keyed by a path
 * that starts and ends with the directory separator, and the one-character path is the archive
 * root. Both constructors get a ZipHandler through ZipHandler.GetZipHandler, and the parent, root
 * and child items this folder creates are built from that same handler. Most members borrow a
 * ZipItemHandlerToken for the stored path inside a using block, read or change its item handler,
 * and release the token. Most failures pass through PrepareException, which either returns a
 * replacement exception to throw or returns null so the original is rethrown.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Collections.Generic;
using Xceed.FileSystem;
using Xceed.Utils;
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  public class ZippedFolder : AbstractFolder
  {
    /// <summary>
    /// Normalized path inside the archive, for example "\a\b\" on Windows. The value "\" alone
    /// marks the root, and every path built by appending to it relies on the trailing separator.
    /// </summary>
    internal string m_fullName = String.Empty;
    /// <summary>
    /// Shared archive handler that every token, child and parent item is obtained from. The
    /// finalizer hands it back through RemoveZipHandler.
    /// </summary>
    internal ZipHandler m_zipHandler;

    #region Constructors
    /// <summary>
    /// Convenience overload that uses the empty event set and no user data.
    /// </summary>
    public ZippedFolder( AbstractFile zipFile, string folderName )
      : this( FileSystemEvents.Empty, null, zipFile, folderName )
    {
    }

    /// <summary>
    /// Validates and normalizes the folder name before touching the archive. As an example, "a/b"
    /// becomes "\a\b\", and "/" becomes "\", which is the root.
    /// </summary>
    public ZippedFolder( FileSystemEvents events, object userData, AbstractFile zipFile, string folderName )
    {
      Licenser.VerifyLicense();

      #region InitialVerification
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );

      if( folderName == null )
        throw new ArgumentNullException( "folderName" );

      // Only trailing whitespace is removed, so a name of spaces alone is rejected just below,
      // while leading spaces stay part of the name.
      folderName = folderName.TrimEnd();

      if( folderName.Length == 0 )
        throw new ArgumentException( "The folder name is empty or contains only whitespace.", "folderName" );

      if( folderName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The folder name contains invalid characters.", "folderName" );
      #endregion

      // Replace any '/' with '\\'
      folderName = folderName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // Adds the leading separator when it is missing, so stored paths never depend on how the
      // caller wrote them.
      if( !folderName.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        folderName = Path.DirectorySeparatorChar.ToString() + folderName;

      // Adds the trailing separator, which DoGetFile and DoGetFolder need because they append
      // child names directly to m_fullName.
      if( !folderName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
        folderName = folderName + Path.DirectorySeparatorChar.ToString();

      try
      {
        // The session ties the handler's events to this folder and the caller's userData.
        FileSystemEventsSession session = events.CreateSession( this, userData );
        m_zipHandler = ZipHandler.GetZipHandler( session, zipFile );
      }
      catch( Exception originalException )
      {
        // Uses the overload that takes zipFile explicitly, because m_zipHandler is not assigned
        // yet and the one-argument overload reads m_zipHandler.LastZipFile.
        Exception exception = this.PrepareException( originalException, zipFile );

        // A null result means the original exception is rethrown with a bare throw, which keeps
        // its stack trace. Every catch block below follows this pattern.
        if( exception != null )
          throw exception;
        else
          throw;
      }

      // The path and root flag are set only after the handler was obtained, so a failed
      // constructor leaves neither set.
      m_fullName = folderName;
      m_isRoot = ( folderName.Length == 1 );
    }
    #endregion
    
    #region Public Properties

    /// <summary>
    /// The root folder reads and writes the archive-wide comment. Any other folder uses the comment
    /// stored on its own entry.
    /// </summary>
    public virtual string Comment
    {
      get
      {
        string result;

        try
        {
          if( m_isRoot )
          {
            result = m_zipHandler.ZipComment;
          }
          else
          {
            // The token is disposed even when reading the comment throws.
            using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
            {
              result = token.ZipItemHandler.FileComment;
            }
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          if( m_isRoot )
          {
            m_zipHandler.ZipComment = value;
          }
          else
          {
            using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
            {
              token.ZipItemHandler.FileComment = value;
            }
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Converts the handler's zero-based disk index into a one-based number and returns 0 when the
    /// handler reports uint.MaxValue. The root uses the archive's last disk number, and other
    /// folders use their own entry's disk.
    /// </summary>
    public virtual int DiskNumber
    {
      get
      {
        int result;
        uint uintResult;

        try
        {
          if( m_isRoot )
          {
            uintResult = m_zipHandler.LastDiskNumber;

            // The sentinel is checked before the cast and increment, so it yields 0 rather than
            // passing through the +1 conversion.
            if( uintResult == uint.MaxValue )
              return 0;

            // For example, a stored disk index of 2 is returned as 3.
            result = (int)uintResult + 1;
          }
          else
          {
            using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
            {
              uintResult = token.ZipItemHandler.DiskNumber;
            }

            if( uintResult == uint.MaxValue )
              return 0;

            result = (int)uintResult + 1;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    /// <summary>
    /// Maps the entry's extra headers to ExtraHeaders flags by signature. Signatures not listed are
    /// ignored. Unlike most members here, this property does not pass failures through
    /// PrepareException.
    /// </summary>
    public ExtraHeaders ExtraHeaders
    {
      get
      {
        // Starts from None, so an entry without recognized headers reports None.
        ExtraHeaders result = Xceed.Zip.ExtraHeaders.None;

        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          foreach( ExtraHeader header in token.ZipItemHandler.ExtraHeaders )
          {
            switch( header.Signature )
            {
              case 0x000A:
                result = result | Xceed.Zip.ExtraHeaders.FileTimes;
                break;

              case 0x5455:
                result = result | Xceed.Zip.ExtraHeaders.ExtendedTimeStamp;
                break;

              case 0x554e:
                result = result | Xceed.Zip.ExtraHeaders.Unicode;
                break;

              default:
                break;
            }
          }
        }

        return result;
      }

      // Makes the entry's headers match the requested flags. A missing header is added when its
      // flag is set, and a present header is removed when its flag is clear. Dirty is set only
      // when something actually changes.
      set
      {
        // Rejects any bit outside the three supported flags before changing anything. For example,
        // a value with an extra unknown bit fails the equality test here.
        if( ( value & ( ExtraHeaders.Unicode
                      | ExtraHeaders.FileTimes
                      | ExtraHeaders.ExtendedTimeStamp ) ) != value )
        {
          throw new ArgumentException( "Unknown extra header flag.", "DefaultExtraHeaders" );
        }

        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          try
          {
            ZipItemHandler itemHandler = token.ZipItemHandler;

            // Each header type is looked up again after the previous add or remove, so every Find
            // sees the current list.
            ExtraHeader header = itemHandler.ExtraHeaders.Find( 0x554e );

            // As an example, if value is Unicode|FileTimes and the entry holds only an extended
            // timestamp header, the Unicode and file times headers are added and the timestamp
            // header is removed.
            if( ( value & ExtraHeaders.Unicode ) == ExtraHeaders.Unicode )
            {
              if( header == null )
              {
                itemHandler.ExtraHeaders.Add( new UnicodeExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                itemHandler.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }

            header = itemHandler.ExtraHeaders.Find( 0x000a );

            if( ( value & ExtraHeaders.FileTimes ) == ExtraHeaders.FileTimes )
            {
              if( header == null )
              {
                itemHandler.ExtraHeaders.Add( new FileTimesExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                itemHandler.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }

            header = itemHandler.ExtraHeaders.Find( 0x5455 );

            if( ( value & ExtraHeaders.ExtendedTimeStamp ) == ExtraHeaders.ExtendedTimeStamp )
            {
              if( header == null )
              {
                itemHandler.ExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                itemHandler.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
          }
          finally
          {
            // RequiresUpdate runs in the finally block, so the handler is told about the change
            // even when an add or remove throws partway through.
            m_zipHandler.RequiresUpdate();
          }
        }
      }
    }

    /// <summary>
    /// Returns the archive file the shared handler last worked with.
    /// </summary>
    public override AbstractFile HostFile
    {
      get
      {
        return m_zipHandler.LastZipFile;
      }
    }

    /// <summary>
    /// Reports Unicode when the entry's LanguageEncoding flag is set, and Default otherwise.
    /// </summary>
    public virtual TextEncoding TextEncoding
    {
      get
      {
        TextEncoding result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.LanguageEncoding ? TextEncoding.Unicode : TextEncoding.Default;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    /// <summary>
    /// Reports NonASCIIOnly when the entry's UnicodeOnNonASCIIOnly flag is set, and Always
    /// otherwise.
    /// </summary>
    public virtual UnicodeUsagePolicy UnicodeUsagePolicy
    {
      get
      {
        UnicodeUsagePolicy result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.UnicodeOnNonASCIIOnly ? UnicodeUsagePolicy.NonASCIIOnly : UnicodeUsagePolicy.Always;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }
    #endregion

    #region Contructors (Internal)
    /// <summary>
    /// Used for items derived from an existing handler. Unlike the public constructor, it does not
    /// normalize or validate fullName, so callers must pass a path that already has its leading and
    /// trailing separators.
    /// </summary>
    internal ZippedFolder( ZipHandler handler, string fullName )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );


      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      // Takes its own handle on the shared handler, which the finalizer later passes to
      // RemoveZipHandler.
      m_zipHandler = ZipHandler.GetZipHandler( handler );
      m_fullName = fullName;
      m_isRoot = ( fullName.Length == 1 );
    }
    #endregion

    #region Destructors

    /// <summary>
    /// Releases the handle on the shared handler when this object is collected.
    /// </summary>
    ~ZippedFolder()
    {
      // The null check covers constructors that threw before m_zipHandler was assigned, for
      // example on a null argument.
      if( m_zipHandler != null )
        ZipHandler.RemoveZipHandler( m_zipHandler );
    }

    #endregion

    #region AbstractItem Overrides

    #region Name

    /// <summary>
    /// The getter derives the name from the stored path, and the setter renames the entry inside
    /// the archive.
    /// </summary>
    protected override string DoName
    {
      get
      {
        string result;

        try
        {
          // The trailing separator is trimmed first so GetFileName returns the last segment. For
          // example, "\a\b\" becomes "\a\b", which gives "b". The root "\" trims to an empty
          // string.
          result = Xceed.Utils.Strings.StringHelper.ReplaceNull( Path.GetFileName( m_fullName.TrimEnd( Path.DirectorySeparatorChar ) ) );
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // The concatenation relies on ParentFullName ending with a separator. For example,
            // parent "\a\" and value "c" give "\a\c\".
            string newFullName = token.ItemHandler.ParentFullName + value + Path.DirectorySeparatorChar;

            token.ItemHandler.RenameTo( newFullName );

            // The stored path changes only after RenameTo returns, so a failed rename leaves this
            // object pointing at the old name.
            m_fullName = newFullName;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }
    }

    #endregion

    /// <summary>
    /// Returns the normalized stored path, with leading and trailing separators.
    /// </summary>
    protected override string DoFullName
    {
      get
      {
        string result;

        try
        {
          result = m_fullName;
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    #region Attributes

    /// <summary>
    /// Passes the attributes straight through to and from the entry's item handler.
    /// </summary>
    protected override FileAttributes DoAttributes
    {
      get
      {
        FileAttributes result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.FileAttributes;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            token.ZipItemHandler.FileAttributes = value;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }
    }

    #endregion

    #region DateTimes

    /// <summary>
    /// The root has no entry of its own to carry a creation time, so it reports none.
    /// </summary>
    protected override bool DoHasCreationDateTime
    {
      get
      {
        if( this.DoIsRoot )
          return false;
        else
          return true;
      }
    }

    /// <summary>
    /// Reads and writes the creation time kept on this folder's entry.
    /// </summary>
    protected override DateTime DoCreationDateTime
    {
      get
      {
        DateTime result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.CreationDateTime;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            token.ZipItemHandler.CreationDateTime = value;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Reads and writes the entry's last modified time.
    /// </summary>
    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        DateTime result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.LastModifiedDateTime;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // A value of DateTime.MinValue is skipped, so the entry keeps its current time.
            if( value != DateTime.MinValue )
              token.ZipItemHandler.LastModifiedDateTime = value;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }

    }

    /// <summary>
    /// As with the creation time, the root reports no last access time.
    /// </summary>
    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        if( this.DoIsRoot )
          return false;
        else
          return true;
      }
    }

    /// <summary>
    /// Reads and writes the last access time kept on this folder's entry.
    /// </summary>
    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        DateTime result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ZipItemHandler.LastAccessDateTime;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }

      set
      {
        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            token.ZipItemHandler.LastAccessDateTime = value;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }
      }
    }

    #endregion

    /// <summary>
    /// Returns null for the root. A parent at the root is wrapped as a ZipArchive, and any other
    /// parent as a ZippedFolder, both on the same handler.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      {
        AbstractFolder result;

        try
        {
          if( this.IsRoot )
          {
            result = null;
          }
          else
          {
            string parentFullName = ZipHandler.GetParentFullName( m_fullName );

            // A parent name of length 1 is the root path. For example, "\a\" has parent "\", which
            // becomes a ZipArchive, while "\a\b\" gives a ZippedFolder for "\a\".
            if( parentFullName.Length == 1 )
              result = new ZipArchive( m_zipHandler );
            else
              result = new ZippedFolder( m_zipHandler, parentFullName );
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    /// <summary>
    /// Builds a new ZipArchive over the shared handler on each call, rather than caching one.
    /// </summary>
    protected override AbstractFolder DoRootFolder
    {
      get
      {
        AbstractFolder result;

        try
        {
          result = new ZipArchive( m_zipHandler );
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    #endregion

    #region Exists

    /// <summary>
    /// Asks the item handler whether this path is present in the archive. Only constructing the
    /// object does not create the entry.
    /// </summary>
    protected override bool DoExists
    {
      get
      {
        bool result;

        try
        {
          using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
          {
            result = token.ItemHandler.Exists;
          }
        }
        catch( Exception originalException )
        {
          Exception exception = this.PrepareException( originalException );

          if( exception != null )
            throw exception;
          else
            throw;
        }

        return result;
      }
    }

    #endregion

    #region Item Navigation

    /// <summary>
    /// Wraps each child entry as a ZippedFolder or a ZippedFile on the same handler. New wrappers
    /// are created on every call, which is why IsSameAs compares paths rather than references.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      FileSystemItem[] result;

      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          List<StorageItemHandler> childItems = new List<StorageItemHandler>();
          // Fills childItems with this entry's children. The meaning of the boolean argument is
          // defined by GetChildItems.
          token.ZipItemHandler.GetChildItems( childItems, true );

          List<FileSystemItem> items = new List<FileSystemItem>( childItems.Count );

          // The foreach casts every collected StorageItemHandler to ZipItemHandler.
          foreach( ZipItemHandler childItem in childItems )
          {
            if( childItem.IsFolder )
              items.Add( new ZippedFolder( m_zipHandler, childItem.FullName ) );
            else
              items.Add( new ZippedFile( m_zipHandler, childItem.FullName ) );
          }

          result = items.ToArray();
        }
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }

      return result;
    }

    /// <summary>
    /// Appends fileName directly to the stored path, which already ends with a separator. No entry
    /// is created or checked here.
    /// </summary>
    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      AbstractFile result;

      try
      {
        result = new ZippedFile( m_zipHandler, m_fullName + fileName );
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }

      return result;
    }

    /// <summary>
    /// An empty name returns a new object for this same folder. Any other name is appended and
    /// given its own trailing separator.
    /// </summary>
    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      AbstractFolder result;

      try
      {
        string newfullName;

        if( folderName.Length == 0 )
          newfullName = m_fullName;
        else
          newfullName = m_fullName + folderName + Path.DirectorySeparatorChar;

        result = new ZippedFolder( m_zipHandler, newfullName );
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }

      return result;
    }

    #endregion

    #region Creation

    /// <summary>
    /// Creates the entry only when it is absent and its parent folder exists. The existence check
    /// runs first, so an existing folder reports ItemAlreadyExistsException rather than the parent
    /// error.
    /// </summary>
    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( token.ItemHandler.Exists )
            throw new ItemAlreadyExistsException( this );

          // This rule is checked while this folder's token is still held.
          if( !this.ParentFolder.Exists )
            throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

          token.ItemHandler.Create();
        }
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }
    }

    #endregion

    #region Deletion

    /// <summary>
    /// Deleting an entry that is absent raises ItemDoesNotExistException instead of doing nothing.
    /// </summary>
    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( !token.ItemHandler.Exists )
            throw new ItemDoesNotExistException( this );

          token.ItemHandler.Delete();
        }
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }
    }

    #endregion

    #region Content-based operations

    /// <summary>
    /// Refreshes the whole shared handler, not just this entry, so every item built on it sees the
    /// reloaded state.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      try
      {
        m_zipHandler.Refresh( session );
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }
    }

    /// <summary>
    /// Holds a stream reference on the handler for the whole base copy. The reference is released
    /// in the finally block, even when the copy fails.
    /// </summary>
    protected override FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      m_zipHandler.AddRefStream( session );

      FileSystemItem result;

      try
      {
        result = base.ListCopyTo( session, replaceExistingFiles );
      }
      finally
      {
        m_zipHandler.ReleaseStream( session, null );
      }

      return result;
    }

    /// <summary>
    /// The empty override skips the base class's date check for this item.
    /// </summary>
    protected override void EnsureDateIsValid( DateTime value )
    {
      // No formats supported by ZippedFilesystemItem yields
      // error when writing DateTimes that are smaller than DateTimeHelpers.DosBaseDateTime
      // or greater than DateTimeHelpers.HighestValidDosDateTime.
    }
    #endregion

    /// <summary>
    /// Two folders match only when they use the same handler instance and have equal stored paths,
    /// compared with string equality. Null and objects that are not ZippedFolder instances return
    /// false.
    /// </summary>
    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      ZippedFolder folder = target as ZippedFolder;
      if( folder != null )
      {
        if( m_zipHandler == folder.m_zipHandler )
          return m_fullName == folder.m_fullName;

        return false;
      }

      return false;
    }

    /// <summary>
    /// Reports no path as rooted, whatever its form.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    // The provider's specific part of the deep copy or the move operation.
    protected override void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem targetItem )
    {
      try
      {
        // Copies this folder's comment to the target when the target is a zipped folder or a
        // zipped file.
        ZippedFolder zippedFolder = targetItem as ZippedFolder;

        if( zippedFolder != null )
        {
          try
          {
            // A FileSystemException while copying the comment is swallowed, so a failed comment
            // copy does not stop the copy or move.
            zippedFolder.Comment = this.Comment;
          }
          catch( FileSystemException )
          {
          }
        }
        else
        {
          ZippedFile zippedFile = targetItem as ZippedFile;

          if( zippedFile != null )
          {
            try
            {
              zippedFile.Comment = this.Comment;
            }
            catch( FileSystemException )
            {
            }
          }
        }
      }
      catch( Exception originalException )
      {
        Exception exception = this.PrepareException( originalException );

        if( exception != null )
          throw exception;
        else
          throw;
      }

      // The base properties are applied outside the try block, after the comment, so their
      // failures are not passed through PrepareException here.
      base.DoApplyPropertiesTo( session, targetItem );
    }

    /// <summary>
    /// Uses the handler's last archive file as context, so it needs m_zipHandler to be assigned.
    /// </summary>
    private Exception PrepareException( Exception exception )
    {
      return ZipHandler.PrepareException( exception, this, m_zipHandler.LastZipFile );
    }

    /// <summary>
    /// Takes the archive file explicitly, for the constructor path where m_zipHandler does not
    /// exist yet.
    /// </summary>
    private Exception PrepareException( Exception exception, AbstractFile zipFile )
    {
      return ZipHandler.PrepareException( exception, this, zipFile );
    }
  }
}
