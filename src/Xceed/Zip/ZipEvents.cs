using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  /// <summary>
  /// The events of the zip operations.
  /// </summary>
  public class ZipEvents : FileSystemEvents
  {
    /// <summary>
    /// True when a handler wants the progress of the bytes kept while an archive is rebuilt.
    /// </summary>
    public bool WantsGatheringZipContentByteProgression
    {
      get { return false; }
    }

    public override FileSystemEventsSession CreateSession( object sender, object userData )
    {
      return new ZipEventsSession( this, userData );
    }
  }

  public class ZipEventsSession : FileSystemEventsSession
  {
    public ZipEventsSession( ZipEvents events, object userData )
      : base( events, userData )
    {
    }

    public new ZipEvents Events
    {
      get { return ( ZipEvents )base.Events; }
    }

    // Progress and disk requests are reported to the handlers of the events, and these have none.

    public void InitializeTotalBytes( long totalBytes )
    {
    }

    public void InitializeTotalItems( long totalItems )
    {
    }

    public void OnBuildingZipItemCompletion()
    {
    }

    public void OnDiskRequired( DiskRequiredEventArgs args )
    {
    }
  }

  /// <summary>
  /// Asks for a part of a split archive.
  /// </summary>
  public class DiskRequiredEventArgs : EventArgs
  {
    public DiskRequiredEventArgs( DiskRequiredReason reason, AbstractFile zipFile, int diskNumber, long splitSize, DiskRequiredAction action )
    {
      m_reason = reason;
      m_zipFile = zipFile;
      m_diskNumber = diskNumber;
      m_splitSize = splitSize;
      m_action = action;
    }

    public DiskRequiredReason Reason
    {
      get { return m_reason; }
    }

    public int DiskNumber
    {
      get { return m_diskNumber; }
    }

    public AbstractFile ZipFile
    {
      get { return m_zipFile; }
      set { m_zipFile = value; }
    }

    public long SplitSize
    {
      get { return m_splitSize; }
      set { m_splitSize = value; }
    }

    public DiskRequiredAction Action
    {
      get { return m_action; }
      set { m_action = value; }
    }

    private DiskRequiredReason m_reason;
    private AbstractFile m_zipFile;
    private int m_diskNumber;
    private long m_splitSize;
    private DiskRequiredAction m_action;
  }
}
