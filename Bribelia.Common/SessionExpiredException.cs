using System;

namespace Bribelia.Common
{
 // An exception thrown when a session has expired and a reset
 // is needed.
 public class SessionExpiredException : Exception
 {
  /// <summary>
  /// The background loop resets the session and retries at once, without the usual delay.
  /// </summary>
  public SessionExpiredException()
  {
  }
 }
}
