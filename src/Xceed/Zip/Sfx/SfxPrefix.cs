using System;
using System.IO;

namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// The self-extractor written in front of an archive. Writing archives is not supported yet,
  /// so none is ever made.
  /// </summary>
  internal class SfxPrefix : INotifyChanges
  {
    public event ChangedEventHandler Changed;

    public void WriteSfxPrefix( Stream stream )
    {
      throw new NotSupportedException( "Self-extracting archives are not supported yet." );
    }
  }
}
