namespace Xceed.Utils.Strings
{
  internal static class StringHelper
  {
    public static string ReplaceNull( string value )
    {
      return ( value == null ) ? string.Empty : value;
    }
  }

  /// <summary>
  /// The code page of the zip names and comments without the UTF-8 flag.
  /// </summary>
  internal static class Encoding
  {
    public static System.Text.Encoding OEMEncoding
    {
      get { return System.Text.Encoding.GetEncoding( 437 ); }
    }
  }
}
