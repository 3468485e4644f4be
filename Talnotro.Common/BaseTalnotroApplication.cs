using Bribelia.Common;

namespace Talnotro.Common
{
    public class BaseTalnotroApplication : BaseApplication
    {
        // The Aura skin's dictionary, shipped by the application.
        private const string AuraSkinSource = "Skins/Aura.xaml";

        protected void LoadCustomSkin()
        {
            if (BaseDeviceSettings.Instance.Skin == Skin.Aura)
            {
                AddMergedDictionary(AuraSkinSource);
            }
            else
            {
                RemoveMergedDictionary(AuraSkinSource);
            }
        }
    }
}
