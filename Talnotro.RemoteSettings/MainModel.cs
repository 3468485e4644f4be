using System;
using System.Collections.Generic;
using System.Xml;
using Bribelia.Common;
using Talnotro.Common;

namespace Talnotro.RemoteSettings
{
  public class MainModel
  {
    private const String CONFIG_PATH = "WellaTec.exe.config";

    public List<String> GetConnectedCameras()
    {
      List<String> availableCameras = AudioVideoFactory.ListCameras();
      return availableCameras;
    }

    public RemoteSettings LoadSettings()
    {
      RemoteSettings settings = ReadSettings(CONFIG_PATH);

      return settings;
    }

    public Boolean SaveSettings(RemoteSettings settings)
    {
      return WriteSettings(settings, CONFIG_PATH);
    }

    public void MergeSettings(String sourceSettingsFile)
    {
      RemoteSettings sourceSettings = ReadSettings(sourceSettingsFile);

      if (sourceSettings != null)
      {
        WriteSettings(sourceSettings, CONFIG_PATH);
      }
    }

    private RemoteSettings ReadSettings(String path)
    {
      try
      {
        RemoteSettings settings = new RemoteSettings();
        XmlDocument doc = new XmlDocument();
        doc.Load(path);

        XmlNode node = doc.SelectSingleNode("/configuration/applicationSettings/WellaTec.Properties.Settings/setting[@name='ConferenceCameraName']");
        if (node != null)
        {
          settings.CameraName = node.SelectSingleNode("value").InnerText;
        }

        node = doc.SelectSingleNode("/configuration/assistantConfiguration/assistants");
        if (node != null)
        {
          XmlNodeList assistantNodes = node.SelectNodes("assistant");
          foreach (XmlNode assistantNode in assistantNodes)
          {
            settings.Assistants.Add(new Assistant() 
            {
              Id = Int32.Parse(assistantNode.Attributes["id"].Value),
              Name = assistantNode.Attributes["name"].Value,
              Lastname = assistantNode.Attributes["lastname"].Value
            });
          }
        }

        return settings;
      }
      catch (System.Exception ex)
      {
        Log.Write(ex);
      }

      return null;
    }

    private Boolean WriteSettings(RemoteSettings settings, String path)
    {
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);

        XmlNode node = doc.SelectSingleNode("/configuration/applicationSettings/WellaTec.Properties.Settings/setting[@name='ConferenceCameraName']");
        if (node != null)
        {
          node.SelectSingleNode("value").InnerText = settings.CameraName;
        }

        node = doc.SelectSingleNode("/configuration/assistantConfiguration/assistants");
        if (node != null)
        {
          if (node.HasChildNodes)
          {
            node.RemoveAll();
          }
          foreach (Assistant assistant in settings.Assistants)
          {
            XmlElement element = doc.CreateElement("assistant");
            element.SetAttribute("id", assistant.Id.ToString());
            element.SetAttribute("name", assistant.Name);
            element.SetAttribute("lastname", assistant.Lastname);
            node.AppendChild(element);
          }
        }

        doc.Save(path);

        return true;
      }
      catch (System.Exception ex)
      {
        Log.Write(ex);
      }

      return false;
    }
  }
}
