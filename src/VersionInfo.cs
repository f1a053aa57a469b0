/*
 * Holds the library's base and full version strings as compile-time constants.
 */
using System;

internal class VersionInfo
{
  public const String BaseVersion = "4.2";
  public const String Version     = "4.2.10308.15040";
  
  public VersionInfo()
  {
  }
}
