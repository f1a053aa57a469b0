using System;
using System.IO;

namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// The self-extractor written in front of an archive. No code of the project sets one, so
  /// none is ever made, and its writer is not there.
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
