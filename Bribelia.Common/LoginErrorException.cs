using System;

namespace Bribelia.Common
{
 // An exception thrown for handled login errors.
 public class LoginErrorException : Exception
 {
  // Need to know whether the client application should
  // delete the device token.
  bool unknownDevice;

  /// <summary>
  /// When unknownDevice is true, the background loop cleans up all files before its next attempt.
  /// </summary>
  public LoginErrorException(string message, bool unknownDevice)
   : base(message)
  {
   this.unknownDevice = unknownDevice;
  }

  // Indicates whether the device is unknown by the server.
  public bool UnknownDevice
  {
   get
   {
    return unknownDevice;
   }
  }
 }
}
