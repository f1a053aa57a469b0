/*
 * Wraps an underlying stream in a format layer. The first Read or Write lets the subclass consume
 * or emit a header through the HeaderFooterStream wrapper and return the stream that carries the
 * payload; later calls go straight to that stream. An instance is used in one direction only, and
 * mixing reads and writes throws. When a read reaches the end, the subclass checks the footer. On
 * dispose after writing, the payload stream is closed and then the subclass appends its footer.
 * Until a header is handled, the capability, Length and Position getters fall back to the wrapper,
 * and Flush, Seek and SetLength do nothing.
 */
using System;
using System.IO;

using Xceed.Utils.Streams;


namespace Xceed.Compression.Formats
{
  public abstract class FormattedCompressedStream : Stream
  {
    #region Private Fields

    private bool m_disposed;
    /// <summary>
    /// Wraps the caller's stream. Subclasses read and write header and footer bytes through it, and
    /// the payload stream they return is built on it too.
    /// </summary>
    private HeaderFooterStream m_headerFooterStream;
    /// <summary>
    /// Payload stream returned by ReadHeader or WriteHeader. It stays null until the first Read or
    /// Write, or until a subclass constructor forces the header, which is why most members test it
    /// before delegating.
    /// </summary>
    private Stream m_innerStream;

    #endregion Private Fields

    #region Protected Methods

    /// <summary>
    /// Each header method gets the wrapper, handles the header on it, and must return a non-null
    /// stream for the payload; a null return makes the first Read or Write throw.
    /// </summary>
    protected abstract Stream ReadHeader( Stream stream );
    protected abstract Stream WriteHeader( Stream stream );
    /// <summary>
    /// ReadFooter runs every time a Read returns 0 bytes, while WriteFooter runs once, on dispose,
    /// and only if writing began.
    /// </summary>
    protected abstract void ReadFooter( Stream stream );
    protected abstract void WriteFooter( Stream stream );

    #endregion Protected Methods

    #region Private Fields

    /// <summary>
    /// Direction flags: each is cleared by the first call in its direction and never reset, so at
    /// most one of them is ever false.
    /// </summary>
    private bool m_firstRead = true;
    private bool m_firstWrite = true;

    #endregion Private Fields

    internal FormattedCompressedStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_headerFooterStream = new HeaderFooterStream( inner );
    }

    #region CanRead Property

    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanRead;

        return m_headerFooterStream.CanRead;
      }
 }

    #endregion CanRead Property

    #region CanSeek Property

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanSeek;

        return m_headerFooterStream.CanSeek;
      }
    }

    #endregion CanSeek Property

    #region CanWrite Property

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.CanWrite;

        return m_headerFooterStream.CanWrite;
      }
    }

    #endregion CanWrite Property


    #region Length Getter

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.Length;

        return m_headerFooterStream.Length;
      }
    }

    #endregion Length Getter

    #region Position Property

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();

        if( m_innerStream != null )
          return m_innerStream.Position;

        return m_headerFooterStream.Position;
      }

      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    #endregion Position Property

    #region Transient

    public bool Transient
    {
      get
      {
        this.CheckIfDisposed();
        // Transient lives on the wrapper, so it can be set before or after the header is handled.
        return m_headerFooterStream.Transient;
      }

      set
      {
        this.CheckIfDisposed();
        m_headerFooterStream.Transient = value;
      }
    }

    #endregion Transient

    #region Public Methods

    public override void Flush()
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    public override Int64 Seek( Int64 offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        return m_innerStream.Seek( offset, origin );

      // With no payload stream yet there is nothing to position, so 0 is reported and nothing
      // moves.
      return 0;
    }

    public override void SetLength( Int64 value )
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.SetLength( value );
    }

    public override Int32 Read( byte[] buffer, Int32 offset, Int32 count )
    {
      this.CheckIfDisposed();
      // Handles the header on the first read, so the payload stream exists for the call below.
      this.CheckReadHeader();

      Int32 read = m_innerStream.Read( buffer, offset, count );

      // A 0-byte read marks the end of the payload; the footer check then runs, and any mismatch
      // the subclass detects surfaces as an exception from this Read.
      if( read == 0 )
      {
        this.ReadFooter( m_headerFooterStream );
      }

      return read;
    }

    #endregion Public Methods

    public override void Write( Byte[] buffer, Int32 offset, Int32 count )
    {
      this.CheckIfDisposed();
      this.CheckWriteHeader();

      m_innerStream.Write( buffer, offset, count );
    }

    #region Internal Properties

    internal Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }


    internal int FooterSize
    {
      get
      {
        return m_headerFooterStream.ReservedFooter;
      }
    }

    internal void SetReservedFooter( int reservedFooterSize )
    {
      m_headerFooterStream.ReservedFooter = reservedFooterSize;
    }

    internal int GetFooter( byte[] buffer, int index )
    {
      return m_headerFooterStream.GetFooter( buffer, index );
    }

    #endregion

    #region Internal Methods

    internal void CheckReadHeader()
    {
      // Once a write has happened the instance stays write-only, and the reverse holds in
      // CheckWriteHeader.
      if( m_firstWrite == false )
        throw new InvalidOperationException( "An attempt was made to both read and write on a FormattedCompressedStream." );

      if( m_firstRead == true )
      {
        m_firstRead = false;
        m_innerStream = this.ReadHeader( m_headerFooterStream );
      }

      // Catches a subclass that returned null from ReadHeader; the test repeats on every call, not
      // just the first.
      if( m_innerStream == null )
        throw new NullReferenceException( "The compressed stream was not provided by the formatted stream." );
    }

    internal void CheckWriteHeader()
    {
      if( m_firstRead == false )
        throw new InvalidOperationException( "An attempt was made to both read and write on a FormattedCompressedStream." );

      if( m_firstWrite == true )
      {
        m_firstWrite = false;
        m_innerStream = this.WriteHeader( m_headerFooterStream );
      }

      if( m_innerStream == null )
        throw new NullReferenceException( "The compressed stream was not provided by the formatted stream." );
    }

    #endregion Internal Methods

    #region Finalizer

    ~FormattedCompressedStream()
    {
      // The finalizer only drops references; closing streams and writing the footer happen only
      // through Dispose(true).
      this.Dispose( false );
    }

    #endregion Finalizer

    #region Dispose Methods

    protected override void Dispose( bool disposing )
    {
      if( m_disposed == false )
      {
        //If disposing equals true, dispose all managed and unmanaged resources
        if( disposing == true )
        {
          try
          {
            // The payload stream is closed before the footer is written so its remaining output
            // lands ahead of the footer.
            if( m_innerStream != null )
              m_innerStream.Close();

            // A stream used only for reading, or never used, gets no footer.
            if( m_firstWrite == false )
              this.WriteFooter( m_headerFooterStream );
          }
          finally
          {
            // The wrapper is closed even when closing the payload or writing the footer throws.
            m_headerFooterStream.Close();
          }
        }

        //Release unmanaged resources. If disposing is false, 
        //only the following code is executed.

        m_innerStream = null;
        m_headerFooterStream = null;

        // Note that this is not thread safe.
        // Another thread could start disposing the object
        // after the managed resources are disposed,
        // but before the disposed flag is set to true.
        // If thread safety is necessary, it must be
        // implemented by the client.
        m_disposed = true;
      }
    }
    #endregion Dispose Methods

    #region Private Methods

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
        throw new ObjectDisposedException( "FormattedCompressedStream", "Cannot access a stream once it has been closed." );
    }

    #endregion Private Methods
  }
}
