using System;

namespace Xceed.Compression
{
  /// <summary>
  /// The compressed data could not be decoded.
  /// </summary>
  public class CompressionException : Exception
  {
    public CompressionException( string message, Exception inner )
      : base( message, inner )
    {
    }
  }
}
