using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.FileSystem
{
  /// <summary>
  /// A file held in memory, such as the seekable copy of a zip file that can only be read
  /// forward. Its parent is the temporary folder, where it never appears.
  /// </summary>
  public class MemoryFile : AbstractFile
  {
    public MemoryFile()
    {
      // The "N" format gives 32 hex digits with no dashes, so each instance has its own name under
      // the temporary folder.
      m_name = "MemoryFile-" + Guid.NewGuid().ToString( "N" );
      m_data = new byte[ 0 ];
    }

    #region FileSystemItem implementation

    protected override void DoRefresh( FileSystemEventsSession session )
    {
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      m_data = new byte[ 0 ];
      // Creating again empties any content the file held.
      m_creationDateTime = m_lastWriteDateTime = m_lastAccessDateTime = DateTime.Now;
      m_exists = true;
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      m_data = new byte[ 0 ];
      m_exists = false;
    }

    protected override string DoName
    {
      get { return m_name; }
      set { m_name = value; }
    }

    protected override string DoFullName
    {
      // The path is only a name under the temporary folder; nothing is written there.
      get { return Path.Combine( this.DoParentFolder.FullName, m_name ); }
    }

    protected override FileAttributes DoAttributes
    {
      get { return FileAttributes.Normal; }
      // Always Normal; values set are dropped.
      set { }
    }

    protected override DateTime DoCreationDateTime
    {
      get { return m_creationDateTime; }
      set { m_creationDateTime = value; }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get { return m_lastWriteDateTime; }
      set { m_lastWriteDateTime = value; }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get { return m_lastAccessDateTime; }
      set { m_lastAccessDateTime = value; }
    }

    protected override bool DoExists
    {
      get { return m_exists; }
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      // No two instances share a name, so only the same object is the same file.
      return object.ReferenceEquals( target, this );
    }

    protected override AbstractFolder DoParentFolder
    {
      // A new DiskFolder is made on each call.
      get { return new DiskFolder( Path.GetTempPath() ); }
    }

    protected override AbstractFolder DoRootFolder
    {
      get { return this.DoParentFolder.RootFolder; }
    }

    protected override bool IsPathRooted( string path )
    {
      // Every path given is taken as relative.
      return false;
    }

    #endregion

    #region AbstractFile implementation

    protected override long DoSize
    {
      get { return m_data.Length; }
    }

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share )
    {
      if( !m_exists )
        throw new ItemDoesNotExistException( this );

      // The stream is read-only over the current array. A later write replaces the array, so an
      // open reader keeps the old content.
      return new MemoryStream( m_data, false );
    }

    /// <summary>
    /// The bytes written become the file's content when the stream is closed.
    /// </summary>
    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share )
    {
      MemoryStream content = new MemoryStream();
      // Without overwrite the stream starts after the old bytes, so writes add to the end.
      if( !overwrite )
        content.Write( m_data, 0, m_data.Length );

      // The file counts as existing from the moment it is opened, though its content changes only
      // on close.
      m_exists = true;

      // The MemoryStream is also passed as user data; ContentClosing reads it back from there.
      NotifyStream stream = new NotifyStream( content, content );
      stream.ClosingStream += new NotifyStreamClosingEventHandler( this.ContentClosing );
      return stream;
    }

    #endregion

    private void ContentClosing( object sender, NotifyStreamArgs args )
    {
      // ToArray copies all written bytes, whatever the stream's position.
      m_data = ( ( MemoryStream )args.UserData ).ToArray();
      m_lastWriteDateTime = DateTime.Now;
    }

    private string m_name;
    private byte[] m_data;
    private bool m_exists;
    private DateTime m_creationDateTime;
    private DateTime m_lastWriteDateTime;
    private DateTime m_lastAccessDateTime;
  }
}
