using System.Configuration;

namespace NORNEZO.Properties
{
    [SettingsProvider(typeof(NORNEZO.Storage.UserDataSettingsProvider))]
    internal sealed class ParameterDisplaySettings : ApplicationSettingsBase
    {
        private static readonly ParameterDisplaySettings defaultInstance = ((ParameterDisplaySettings)(Synchronized(new ParameterDisplaySettings())));

        public static ParameterDisplaySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CategorizeParameters
        {
            get
            {
                return ((bool)(this["CategorizeParameters"]));
            }
            set
            {
                this["CategorizeParameters"] = value;
            }
        }
    }
}
