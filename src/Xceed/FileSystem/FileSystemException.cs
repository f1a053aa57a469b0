using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// An error of a file-system operation, with the item it concerns.
  /// </summary>
  public class FileSystemException : Exception
  {
    public FileSystemException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    public FileSystemException( string message, FileSystemItem item, Exception inner )
      : base( message, inner )
    {
      // Item may be null here. PrepareException later fills it with the item whose member threw.
      m_item = item;
    }

    public FileSystemItem Item
    {
      get { return m_item; }
      // Settable so that the item can be attached after the exception has been created.
      set { m_item = value; }
    }

    private FileSystemItem m_item;
  }

  public class FileSystemIOException : FileSystemException
  {
    /// <summary>
    /// inner must not be null, since its Message becomes this exception's message.
    /// </summary>
    public FileSystemIOException( FileSystemItem item, Exception inner )
      : this( inner.Message, item, inner )
    {
    }

    public FileSystemIOException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }

  public class FileSystemInternalException : FileSystemException
  {
    /// <summary>
    /// With no item, Item is filled in by PrepareException when the exception leaves a public
    /// member.
    /// </summary>
    public FileSystemInternalException( string message )
      : this( message, null, null )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    /// <summary>
    /// inner must not be null, since its Message is read.
    /// </summary>
    public FileSystemInternalException( FileSystemItem item, Exception inner )
      : this( inner.Message, item, inner )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }

  public class FileSystemNotSupportedException : FileSystemException
  {
    public FileSystemNotSupportedException( FileSystemItem item )
      : this( "The operation is not supported by this item.", item )
    {
    }

    public FileSystemNotSupportedException( string message, FileSystemItem item )
      : base( message, item )
    {
    }

    /// <summary>
    /// inner must not be null, since its Message is read.
    /// </summary>
    public FileSystemNotSupportedException( FileSystemItem item, Exception inner )
      : base( inner.Message, item, inner )
    {
    }
  }

  public class ItemAlreadyExistsException : FileSystemException
  {
    public ItemAlreadyExistsException( FileSystemItem item )
      : this( "The item already exists.", item )
    {
    }

    public ItemAlreadyExistsException( string message, FileSystemItem item )
      : base( message, item )
    {
    }
  }

  public class ItemDoesNotExistException : FileSystemException
  {
    public ItemDoesNotExistException( FileSystemItem item )
      : base( "The item does not exist.", item )
    {
    }
  }

  public class ItemIsReadOnlyException : FileSystemException
  {
    public ItemIsReadOnlyException( FileSystemItem item )
      : base( "The item is read-only.", item )
    {
    }
  }

  public class ItemIsRootFolderException : FileSystemException
  {
    public ItemIsRootFolderException( FileSystemItem item )
      : this( "The operation cannot be done on a root folder.", item )
    {
    }

    public ItemIsRootFolderException( string message, FileSystemItem item )
      : base( message, item )
    {
    }
  }
}
