namespace Xceed.FileSystem
{
  /// <summary>
  /// A root that gathers several changes into one update, between BeginUpdate and EndUpdate.
  /// </summary>
  public interface IBatchUpdateable
  {
    void BeginUpdate();
    void BeginUpdate( FileSystemEvents events, object userData );
    void EndUpdate();
    void EndUpdate( FileSystemEvents events, object userData );
  }
}
