using System;
using System.Collections.Generic;
using Bribelia.Common;

namespace Talnotro.RemoteSettings
{
  public class RemoteSettings
  {
    public RemoteSettings()
    {
      this.CameraName = String.Empty;
      this.Assistants = new List<Assistant>();
    }

    public String CameraName { get; set; }

    public List<Assistant> Assistants { get; set; }
  }

  public class Assistant
  {
    public Int32 Id { get; set; }
    public String Name { get; set; }
    public String Lastname { get; set; }

    public override String ToString()
    {
      return String.Format("{0} {1}", this.Name, this.Lastname);
    }
  }
}
