using System;

namespace Bribelia.Common
{
 // An exception thrown for unexpected error responses.
 public class UnexpectedErrorException : Exception
 {
  /// <summary>
  /// Ends MainBaseModel's background loop for good, with status UnexpectedError.
  /// </summary>
  public UnexpectedErrorException(string message)
   : base(message)
  {
  }
 }
}
