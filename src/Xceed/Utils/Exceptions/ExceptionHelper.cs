using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Threading;

namespace Xceed.Utils.Exceptions
{
  internal static class ExceptionHelper
  {
    /// <summary>
    /// True for the errors a caller is meant to handle as they are: bad arguments, I/O and access
    /// errors, unsupported or invalid operations, licensing. Any other error is a fault of the
    /// library, which the public members wrap.
    /// </summary>
    public static bool IsPublicException( this Exception exception )
    {
      return ( exception is ArgumentException )
        || ( exception is IOException )
        || ( exception is UnauthorizedAccessException )
        || ( exception is NotSupportedException )
        || ( exception is InvalidOperationException )
        || ( exception is LicenseException )
        || ( exception is SecurityException )
        || ( exception is OutOfMemoryException )
        || ( exception is ThreadAbortException );
    }
  }

  internal static class ExceptionThrower
  {
    public static void ThrowArgumentOutOfRangeException( string paramName, object actualValue, string message )
    {
      throw new ArgumentOutOfRangeException( paramName, actualValue, message );
    }

    public static void ThrowLicenseException( Type type, object instance, string message )
    {
      throw new LicenseException( type, instance, message );
    }
  }
}
