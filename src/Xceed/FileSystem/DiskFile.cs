using System;
using System.IO;

namespace Xceed.FileSystem
{
  /// <summary>
  /// A file on a local or network disk.
  /// </summary>
  public class DiskFile : AbstractFile
  {
    public DiskFile( string fullName )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      // Relative paths resolve once, against the current directory at construction: "a.txt" under
      // C:\work becomes C:\work\a.txt.
      m_fullName = Path.GetFullPath( fullName );
    }

    #region FileSystemItem implementation

    /// <summary>
    /// Nothing is cached, so there is nothing to refresh: every property reads the disk on each
    /// call.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      // File.Create replaces an existing file with an empty one. The stream it returns is closed
      // at once so the file is not left open.
      File.Create( m_fullName ).Dispose();
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      File.Delete( m_fullName );
    }

    protected override string DoName
    {
      get { return Path.GetFileName( m_fullName ); }
      set
      {
        string newFullName = Path.Combine( Path.GetDirectoryName( m_fullName ), value );

        // A file that does not exist only takes the new name.
        if( File.Exists( m_fullName ) )
          File.Move( m_fullName, newFullName );
        // Reached only after File.Move returns, so a failed rename keeps the old name. File.Move
        // throws rather than overwrite an existing file.
        m_fullName = newFullName;
      }
    }

    protected override string DoFullName
    {
      get { return m_fullName; }
    }

    /// <summary>
    /// A file that does not exist yet has the Normal attribute, so that its properties can be
    /// set up before it is created.
    /// </summary>
    protected override FileAttributes DoAttributes
    {
      get { return File.Exists( m_fullName ) ? File.GetAttributes( m_fullName ) : FileAttributes.Normal; }
      set { File.SetAttributes( m_fullName, value ); }
    }

    protected override DateTime DoCreationDateTime
    {
      get { return File.GetCreationTime( m_fullName ); }
      set { File.SetCreationTime( m_fullName, value ); }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get { return File.GetLastWriteTime( m_fullName ); }
      set { File.SetLastWriteTime( m_fullName, value ); }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get { return File.GetLastAccessTime( m_fullName ); }
      set { File.SetLastAccessTime( m_fullName, value ); }
    }

    protected override bool DoExists
    {
      get { return File.Exists( m_fullName ); }
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      DiskFile file = target as DiskFile;

      // Paths that differ only in case count as the same file, and a DiskFolder never matches.
      return ( file != null ) && string.Equals( file.m_fullName, m_fullName, StringComparison.OrdinalIgnoreCase );
    }

    protected override AbstractFolder DoParentFolder
    {
      get { return new DiskFolder( Path.GetDirectoryName( m_fullName ) ); }
    }

    protected override AbstractFolder DoRootFolder
    {
      get { return new DiskFolder( Path.GetPathRoot( m_fullName ) ); }
    }

    protected override bool IsPathRooted( string path )
    {
      return Path.IsPathRooted( path );
    }

    #endregion

    #region AbstractFile implementation

    protected override long DoSize
    {
      get { return new FileInfo( m_fullName ).Length; }
    }

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share )
    {
      return new FileStream( m_fullName, FileMode.Open, FileAccess.Read, share );
    }

    /// <summary>
    /// With overwrite the file is emptied first; without it its content is kept.
    /// </summary>
    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share )
    {
      // OpenOrCreate writes from offset 0, so shorter new data leaves the old tail after it.
      return new FileStream( m_fullName, overwrite ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, share );
    }

    #endregion

    private string m_fullName;
  }
}
