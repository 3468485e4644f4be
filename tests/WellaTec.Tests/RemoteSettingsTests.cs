using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Talnotro.RemoteSettings;
using Xunit;

namespace WellaTec.Tests
{
    // The settings tool reads WellaTec.exe.config from the working folder.
    [Collection("CurrentDirectory")]
    public class RemoteSettingsTests : IDisposable
    {
        readonly string previousDirectory = Environment.CurrentDirectory;
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public RemoteSettingsTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            WriteConfig("WellaTec.exe.config", "Cam A", "Jana Nová", "Petr Malý");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(folder, true);
        }

        static void WriteConfig(string path, string camera, params string[] assistants)
        {
            new XElement("configuration",
                new XElement("applicationSettings", new XElement("WellaTec.Properties.Settings",
                    new XElement("setting", new XAttribute("name", "ConferenceCameraName"), new XElement("value", camera)))),
                new XElement("assistantConfiguration", new XElement("assistants", assistants.Select((a, i) =>
                    new XElement("assistant", new XAttribute("id", i + 1),
                        new XAttribute("name", a.Split(' ')[0]), new XAttribute("lastname", a.Split(' ')[1]))))))
                .Save(path);
        }

        static string[] Assistants(MainWindowModel model)
        {
            return model.Assistants.Select(a => a.Id + " " + a).ToArray();
        }

        static MainWindowModel Open()
        {
            var model = new MainWindowModel(new MainModel());
            model.Initialize();
            return model;
        }

        [Fact]
        public void LoadingGivesCameraAndAssistants()
        {
            var model = Open();
            Assert.Equal("Cam A", model.Settings.CameraName);
            Assert.Equal(new[] { "1 Jana Nová", "2 Petr Malý" }, Assistants(model));
        }

        [Fact]
        public void AddsAndEditsAssistants()
        {
            var model = Open();
            model.AssistantName = "Eva";
            model.AssistantLastname = "Černá";
            model.AddEditAssistantCommand.Execute(null);
            Assert.Equal(new[] { "1 Jana Nová", "2 Petr Malý", "3 Eva Černá" }, Assistants(model));
            Assert.Equal("", model.AssistantName);

            model.SelectedAssistant = model.Assistants[1];
            model.StartEditAssistantCommand.Execute(null);
            Assert.True(model.IsEditAssistant);
            Assert.Equal("Petr", model.AssistantName);
            Assert.Equal("Malý", model.AssistantLastname);
            model.AssistantName = "Pavel";
            model.AddEditAssistantCommand.Execute(null);
            Assert.False(model.IsEditAssistant);
            Assert.Equal(new[] { "1 Jana Nová", "2 Pavel Malý", "3 Eva Černá" }, Assistants(model));

            model.SelectedAssistant = model.Assistants[0];
            model.StartEditAssistantCommand.Execute(null);
            model.AssistantName = "Hana";
            model.CancelEditAssistantCommand.Execute(null);
            Assert.False(model.IsEditAssistant);
            Assert.Equal("", model.AssistantName);
            Assert.Equal(new[] { "1 Jana Nová", "2 Pavel Malý", "3 Eva Černá" }, Assistants(model));
        }

        [Fact]
        public void DeleteRepairsIds()
        {
            var model = Open();
            model.SelectedAssistant = model.Assistants[0];
            model.StartEditAssistantCommand.Execute(null);
            model.DeleteAssistantCommand.Execute(null);
            Assert.Equal(new[] { "1 Petr Malý" }, Assistants(model));
            Assert.False(model.IsEditAssistant);
        }

        [Fact]
        public void BlankFirstOrLastNameAddsNothing()
        {
            var model = Open();
            model.AssistantName = "Eva";
            model.AssistantLastname = " ";
            model.AddEditAssistantCommand.Execute(null);
            model.AssistantName = "";
            model.AssistantLastname = "Černá";
            model.AddEditAssistantCommand.Execute(null);
            Assert.Equal(2, model.Assistants.Count);
        }

        [Fact]
        public void SaveWritesCameraAndAssistantsAndReportsSuccess()
        {
            var model = Open();
            bool succeeded = false;
            model.SaveSettingsSucceed += (s, e) => succeeded = true;
            model.Settings.CameraName = "Cam B";
            model.SelectedAssistant = model.Assistants[0];
            model.DeleteAssistantCommand.Execute(null);
            model.SaveCommand.Execute(null);

            Assert.True(succeeded);
            var config = XDocument.Load("WellaTec.exe.config");
            Assert.Equal("Cam B", config.XPathSelectElement(
                "/configuration/applicationSettings/WellaTec.Properties.Settings/setting[@name='ConferenceCameraName']/value").Value);
            var assistant = config.XPathSelectElements("/configuration/assistantConfiguration/assistants/assistant").Single();
            Assert.Equal(new[] { "1", "Petr", "Malý" }, assistant.Attributes().Select(a => a.Value));
        }

        [Fact]
        public void MergeTakesOtherFilesCameraAndAssistants()
        {
            WriteConfig("other.config", "Cam C", "Eva Černá");
            new MainModel().MergeSettings("other.config");

            var model = Open();
            Assert.Equal("Cam C", model.Settings.CameraName);
            Assert.Equal(new[] { "1 Eva Černá" }, Assistants(model));
        }
    }
}
