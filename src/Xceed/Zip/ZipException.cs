/*
 * Exceptions for zip archive errors: ZipException keeps the zip file it concerns in a settable
 * property. Its I/O, damaged-structure and password subclasses pass their message, file and inner
 * exception down to its constructor, giving null where they take none. PasswordValidationException
 * and ZipReaderException derive straight from Exception and carry no zip file.
 */
using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  /// <summary>
  /// An error of a zip archive, with the zip file it concerns.
  /// </summary>
  public class ZipException : FileSystemException
  {
    /// <summary>
    /// zipFile may be null; the message-only constructors of the subclasses pass null for it.
    /// </summary>
    public ZipException( string message, AbstractFile zipFile, Exception inner )
      : base( message, null, inner )
    {
      m_zipFile = zipFile;
    }

    public AbstractFile ZipFile
    {
      get { return m_zipFile; }
      // Settable, so the file can be attached after the exception is made.
      set { m_zipFile = value; }
    }

    private AbstractFile m_zipFile;
  }

  public class ZipIOException : ZipException
  {
    public ZipIOException( string message )
      : base( message, null, null )
    {
    }

    /// <summary>
    /// The message is taken from inner, so inner must not be null.
    /// </summary>
    public ZipIOException( AbstractFile zipFile, Exception inner )
      : base( inner.Message, zipFile, inner )
    {
    }

    public ZipIOException( string message, AbstractFile zipFile, Exception inner )
      : base( message, zipFile, inner )
    {
    }
  }

  /// <summary>
  /// The zip file is damaged or is not a zip file.
  /// </summary>
  public class InvalidZipStructureException : ZipException
  {
    public InvalidZipStructureException( string message, AbstractFile zipFile )
      : base( message, zipFile, null )
    {
    }

    public InvalidZipStructureException( string message, AbstractFile zipFile, Exception inner )
      : base( message, zipFile, inner )
    {
    }
  }

  public class InvalidDecryptionPasswordException : ZipException
  {
    public InvalidDecryptionPasswordException( string message )
      : base( message, null, null )
    {
    }

    public InvalidDecryptionPasswordException( string message, AbstractFile zipFile )
      : base( message, zipFile, null )
    {
    }
  }

  internal class PasswordValidationException : Exception
  {
  }

  public class ZipReaderException : Exception
  {
    public ZipReaderException( string message )
      : base( message )
    {
    }
  }
}
