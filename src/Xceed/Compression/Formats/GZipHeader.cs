/*
 * Holds the optional gzip header fields that GZipCompressedStream writes, or fills in when
 * reading. Every setter throws once the stream has locked the object, and the constructor and
 * setters store empty values instead of null.
 */
using System;


namespace Xceed.Compression.Formats
{
  public class GZipHeader
  {
    #region Private Fields

    bool m_isTextFile;
    bool m_hasHeaderChecksum;
    /// <summary>
    /// Defaults to the moment of construction, so a default header records when it was created.
    /// </summary>
    DateTime m_lastWriteDateTime = DateTime.Now;
    /// <summary>
    /// Never null, because the constructor and setters replace null with empty values; the writer
    /// relies on this when testing lengths.
    /// </summary>
    byte[] m_extraHeader = new byte[ 0 ];
    string m_fileName = string.Empty;
    string m_comment = string.Empty;

    /// <summary>
    /// Set by Lock and never cleared.
    /// </summary>
    bool m_lock = false;

    #endregion

    public GZipHeader()
    {
    }

    public GZipHeader( bool isTextFile, bool hasHeaderChecksum, DateTime lastWriteDateTime, byte[] extraHeader, string fileName, string comment )
    {
      m_isTextFile = isTextFile;
      m_hasHeaderChecksum = hasHeaderChecksum;
      m_lastWriteDateTime = lastWriteDateTime;
      
      if( extraHeader != null )
        m_extraHeader = extraHeader;
      if( fileName != null )
        m_fileName = fileName;
      if( comment != null )
        m_comment = comment;
    }

    /// <summary>
    /// Copies the field values but not the lock, so a header taken from a read stream can be copied
    /// and edited for writing; the extra-field array is shared, not duplicated.
    /// </summary>
    public GZipHeader( GZipHeader template )
      : this( template.IsTextFile, template.HasHeaderChecksum, template.LastWriteDateTime, template.ExtraHeader, template.FileName, template.Comment )
    {
    }


    #region IsTextFile Property

    public bool IsTextFile
    {
      get
      {
        return m_isTextFile;
      }

      set
      {
        this.CheckIfLocked();

        m_isTextFile = value;
      }
    }

    #endregion IsTextFile Property

    #region HasHeaderChecksum Property

    public bool HasHeaderChecksum
    {
      get
      {
        return m_hasHeaderChecksum;
      }

      set
      {
        this.CheckIfLocked();

        m_hasHeaderChecksum = value;
      }
    }

    #endregion HasHeaderChecksum Property

    #region LastWriteDateTime Property

    public System.DateTime LastWriteDateTime
    {
      get
      {
        return m_lastWriteDateTime;
      }

      set
      {
        this.CheckIfLocked();

        m_lastWriteDateTime = value;
      }
    }

    #endregion LastWriteDateTime Property

    #region ExtraHeader Property

    public byte[] ExtraHeader
    {
      get
      {
        return m_extraHeader;
      }

      set
      {
        this.CheckIfLocked();

        if( value == null )
          m_extraHeader = new byte[ 0 ];
        else
          m_extraHeader = value;
      }
    }

    #endregion ExtraHeader Property

    #region FileName Property
    public string FileName
    {
      get
      {
        return m_fileName;
      }

      set
      {
        this.CheckIfLocked();

        if( value == null )
          m_fileName = string.Empty;
        else
          m_fileName = value;
      }
    }

    #endregion FileName Property

    #region Comment Property

    public string Comment
    {
      get
      {
        return m_comment;
      }

      set
      {
        this.CheckIfLocked();

        if( value == null )
          m_comment = string.Empty;
        else
          m_comment = value;
      }
    }

    #endregion Comment Property

    #region Internal Methods

    /// <summary>
    /// Called by GZipCompressedStream after it handles the header; every setter call after that
    /// throws.
    /// </summary>
    internal void Lock()
    {
      m_lock = true;
    } // Lock() 

    #endregion Internal Methods

    #region Private Methods

    private void CheckIfLocked()
    {
      if( m_lock == true )
        throw new InvalidOperationException( "An attempt was made to modify the header. Once data is written to the GZipCompressedStream, the header cannot be modified." );
    } // CheckIfLocked() 

    #endregion Private Methods
  } // GZipHeader 
} // namespace Xceed.Compression.Formats 
