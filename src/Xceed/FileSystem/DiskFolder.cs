using System;
using System.Collections.Generic;
using System.IO;

namespace Xceed.FileSystem
{
  /// <summary>
  /// A folder on a local or network disk.
  /// </summary>
  public class DiskFolder : AbstractFolder
  {
    public DiskFolder( string fullName )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      m_fullName = Path.GetFullPath( fullName );

      // Example: C:\ equals its own root, while C:\dir\ is not a root and becomes C:\dir.
      string root = Path.GetPathRoot( m_fullName );
      m_isRoot = string.Equals( root, m_fullName, StringComparison.OrdinalIgnoreCase );

      // A root keeps its trailing separator, because trimming C:\ would leave C:, which names the
      // drive's current directory rather than its root.
      if( !m_isRoot )
        m_fullName = m_fullName.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
    }

    #region FileSystemItem implementation

    protected override void DoRefresh( FileSystemEventsSession session )
    {
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      Directory.CreateDirectory( m_fullName );
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      // This is not recursive, so it throws on a folder that still holds items. That is why
      // deletion lists children first.
      Directory.Delete( m_fullName, false );
    }

    protected override string DoName
    {
      // Path.GetFileName of a root returns an empty string, so a root is named by its full path.
      get { return m_isRoot ? m_fullName : Path.GetFileName( m_fullName ); }
      set
      {
        string newFullName = Path.Combine( Path.GetDirectoryName( m_fullName ), value );

        // A folder that does not exist only takes the new name.
        if( Directory.Exists( m_fullName ) )
          Directory.Move( m_fullName, newFullName );
        // As for files, the new name is kept only after Directory.Move returns.
        m_fullName = newFullName;
      }
    }

    protected override string DoFullName
    {
      get { return m_fullName; }
    }

    protected override FileAttributes DoAttributes
    {
      // File.GetAttributes also reads folders. A folder that does not exist reports Directory.
      get { return Directory.Exists( m_fullName ) ? File.GetAttributes( m_fullName ) : FileAttributes.Directory; }
      // The Directory flag is always kept on a folder, whatever the caller passes.
      set { File.SetAttributes( m_fullName, value | FileAttributes.Directory ); }
    }

    protected override DateTime DoCreationDateTime
    {
      get { return Directory.GetCreationTime( m_fullName ); }
      set { Directory.SetCreationTime( m_fullName, value ); }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get { return Directory.GetLastWriteTime( m_fullName ); }
      set { Directory.SetLastWriteTime( m_fullName, value ); }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get { return Directory.GetLastAccessTime( m_fullName ); }
      set { Directory.SetLastAccessTime( m_fullName, value ); }
    }

    protected override bool DoExists
    {
      get { return Directory.Exists( m_fullName ); }
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      DiskFolder folder = target as DiskFolder;

      return ( folder != null ) && string.Equals( folder.m_fullName, m_fullName, StringComparison.OrdinalIgnoreCase );
    }

    protected override AbstractFolder DoParentFolder
    {
      get { return m_isRoot ? null : new DiskFolder( Path.GetDirectoryName( m_fullName ) ); }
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

    #region AbstractFolder implementation

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      List<FileSystemItem> items = new List<FileSystemItem>();

      // Folders come before files in the result. Within each group the order is that of the disk
      // listing.
      foreach( string folder in Directory.GetDirectories( m_fullName ) )
        items.Add( new DiskFolder( folder ) );

      foreach( string file in Directory.GetFiles( m_fullName ) )
        items.Add( new DiskFile( file ) );

      return items.ToArray();
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      // Path.Combine returns a rooted fileName unchanged and ignores this folder.
      return new DiskFile( Path.Combine( m_fullName, fileName ) );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return new DiskFolder( Path.Combine( m_fullName, folderName ) );
    }

    #endregion

    private string m_fullName;
  }
}
