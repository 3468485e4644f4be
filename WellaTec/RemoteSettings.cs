using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WellaTec
{
    // Starts the settings tool, which edits WellaTec.exe.config in its working folder.
    public static class RemoteSettings
    {
        public static void Show()
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var info = new ProcessStartInfo(Path.Combine(folder, "Talnotro.RemoteSettings.exe"));
            info.WorkingDirectory = folder;
            Process.Start(info);
        }
    }
}
