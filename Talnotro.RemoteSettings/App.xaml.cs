using System.Windows;
using Bribelia.Common;

namespace Talnotro.RemoteSettings
{
  public partial class App : BaseApplication
  {
    // Without arguments shows the settings; with the path of another config file merges it into WellaTec.exe.config and ends.
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);

      MainModel model = new MainModel();
      if (e.Args.Length == 1)
      {
        model.MergeSettings(e.Args[0]);
        Shutdown();
      }
      else
      {
        new MainWindow(new MainWindowModel(model)).Show();
      }
    }
  }
}
