using System;
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Utils.Storage
{
  internal enum StorageItemState
  {
    Unassigned,
    NeedUpdate,
    Discarded,
    // An item that holds its bytes unchanged is moved and laid out like an unassigned one.
    UpToDate = Unassigned
  }

  internal enum DuplicateItemAction
  {
    Replace,
    Rename,
    Skip
  }

  /// <summary>
  /// One record of a container file: where it lies (Location), its state, and how its header,
  /// data and footer are read and written.
  /// </summary>
  internal abstract class StorageItem
  {
    protected StorageItem()
      : this( new StorageKey() )
    {
    }

    protected StorageItem( StorageKey location )
    {
      if( location == null )
        throw new ArgumentNullException( "location" );

      m_location = location;
      m_state = StorageItemState.Unassigned;
    }

    #region Public properties

    public StorageKey Location
    {
      get { return m_location; }
    }

    public StorageItemState State
    {
      get { return m_state; }
      set { m_state = value; }
    }

    public abstract long CurrentHeaderSize { get; }

    public virtual long CurrentFooterSize
    {
      get { return 0; }
    }

    public abstract string FullName { get; set; }

    public abstract bool RequiresUpdateOnMove { get; }

    public virtual bool AllowsUpdateInPlace
    {
      get { return true; }
    }

    #endregion

    #region Reading

    public abstract long ReadHeader( Stream source );

    public abstract long SkipData( Stream source );

    public virtual uint DiskNumber()
    {
      return 0;
    }

    /// <summary>
    /// The size of the footer that follows the data. The source is not at the item when its
    /// directory entry is read, so nothing is read and no footer is counted: the sizes of the
    /// items then never overlap.
    /// </summary>
    public virtual long ReadFooter( Stream source )
    {
      return 0;
    }

    #endregion

    #region Writing

    public abstract long WriteHeader( Stream dest );

    /// <summary>
    /// Rewrites the header in the place of the old one, which must keep its size.
    /// </summary>
    public virtual void WriteHeader( Stream dest, long size )
    {
      if( this.WriteHeader( dest ) != size )
        throw new FileSystemInternalException( "The header of " + this.FullName + " changed its size." );
    }

    public virtual long WriteFooter( Stream dest )
    {
      return 0;
    }

    public virtual void WriteFooter( Stream dest, long size )
    {
      if( this.WriteFooter( dest ) != size )
        throw new FileSystemInternalException( "The footer of " + this.FullName + " changed its size." );
    }

    public virtual long WriteEmptyData( Stream dest )
    {
      return 0;
    }

    #endregion

    #region Private fields

    private StorageKey m_location;
    private StorageItemState m_state;

    #endregion
  }

  /// <summary>
  /// Keeps the place of an item that was removed or rewritten, so that its bytes stay
  /// accounted for until the storage is updated. It is never written.
  /// </summary>
  internal class DiscardedStorageItem : StorageItem
  {
    public DiscardedStorageItem( StorageItem item )
    {
      m_fullName = item.FullName;

      this.Location.DiskNumber = item.Location.DiskNumber;
      this.Location.Offset = item.Location.Offset;
      this.Location.HeaderSize = item.Location.HeaderSize;
      this.Location.DataSize = item.Location.DataSize;
      this.Location.FooterSize = item.Location.FooterSize;
      this.Location.Storage = item.Location.Storage;
      this.State = StorageItemState.Discarded;
    }

    public override long CurrentHeaderSize
    {
      get { return this.Location.HeaderSize; }
    }

    public override string FullName
    {
      get { return m_fullName; }
      set { m_fullName = value; }
    }

    public override bool RequiresUpdateOnMove
    {
      get { return false; }
    }

    public override long ReadHeader( Stream source )
    {
      throw new FileSystemInternalException( "A discarded item cannot be read." );
    }

    public override long SkipData( Stream source )
    {
      return this.Location.DataSize;
    }

    public override long WriteHeader( Stream dest )
    {
      throw new FileSystemInternalException( "A discarded item cannot be written." );
    }

    private string m_fullName;
  }
}
