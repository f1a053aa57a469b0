using System;

namespace Xceed.Utils.Dates
{
  /// <summary>
  /// MS-DOS dates and times, as the zip headers store them: the date in bits year-1980 (7),
  /// month (4), day (5); the time in hours (5), minutes (6), seconds / 2 (5).
  /// </summary>
  internal static class Dates
  {
    public static DateTime FromDosDateTime( ushort dosDate, ushort dosTime )
    {
      return new DateTime( 1980 + ( dosDate >> 9 ), ( dosDate >> 5 ) & 0x0F, dosDate & 0x1F,
        dosTime >> 11, ( dosTime >> 5 ) & 0x3F, ( dosTime & 0x1F ) * 2 );
    }

    public static void ToDosDateTime( DateTime value, out ushort dosDate, out ushort dosTime )
    {
      if( value.Year < 1980 )
        value = new DateTime( 1980, 1, 1 );

      dosDate = ( ushort )( ( ( value.Year - 1980 ) << 9 ) | ( value.Month << 5 ) | value.Day );
      dosTime = ( ushort )( ( value.Hour << 11 ) | ( value.Minute << 5 ) | ( value.Second / 2 ) );
    }
  }
}
