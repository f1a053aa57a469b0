using System;
using System.IO;

namespace Xceed.Utils.Storage
{
  internal enum StorageItemState
  {
    Unassigned,
    NeedUpdate,
    UpToDate,
    Discarded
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

    public virtual void WriteHeader( Stream dest, long size )
    {
      throw new NotSupportedException( "Writing items is not supported yet." );
    }

    public virtual long WriteFooter( Stream dest )
    {
      return 0;
    }

    public virtual void WriteFooter( Stream dest, long size )
    {
      throw new NotSupportedException( "Writing items is not supported yet." );
    }

    public virtual long WriteEmptyData( Stream dest )
    {
      throw new NotSupportedException( "Writing items is not supported yet." );
    }

    #endregion

    #region Private fields

    private StorageKey m_location;
    private StorageItemState m_state;

    #endregion
  }

  /// <summary>
  /// Keeps the place of an item that was removed or rewritten, so that its bytes stay
  /// accounted for until the storage is updated. It is only made when an archive is changed.
  /// </summary>
  internal class DiscardedStorageItem : StorageItem
  {
    public DiscardedStorageItem( StorageItem item )
    {
      throw new NotSupportedException( "Changing archives is not supported yet." );
    }

    public override long CurrentHeaderSize { get { throw new NotSupportedException(); } }
    public override string FullName { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override bool RequiresUpdateOnMove { get { throw new NotSupportedException(); } }
    public override long ReadHeader( Stream source ) { throw new NotSupportedException(); }
    public override long SkipData( Stream source ) { throw new NotSupportedException(); }
    public override long WriteHeader( Stream dest ) { throw new NotSupportedException(); }
  }
}
