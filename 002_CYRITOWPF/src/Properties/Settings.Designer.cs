using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace NORNEZO.Properties
{
    [SettingsProvider(typeof(NORNEZO.Storage.UserDataSettingsProvider))]
    [CompilerGenerated()]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int TestedCount
        {
            get
            {
                return ((int)(this["TestedCount"]));
            }
            set
            {
                this["TestedCount"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentlyOpened
        {
            get
            {
                return ((string)(this["RecentlyOpened"]));
            }
            set
            {
                this["RecentlyOpened"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentlyEdited
        {
            get
            {
                return ((string)(this["RecentlyEdited"]));
            }
            set
            {
                this["RecentlyEdited"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentlyAdded
        {
            get
            {
                return ((string)(this["RecentlyAdded"]));
            }
            set
            {
                this["RecentlyAdded"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("save")]
        public string BackupFolder
        {
            get
            {
                return ((string)(this["BackupFolder"]));
            }
            set
            {
                this["BackupFolder"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("log")]
        public string LogFolder
        {
            get
            {
                return ((string)(this["LogFolder"]));
            }
            set
            {
                this["LogFolder"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("retain.json")]
        public string NastawConfFile
        {
            get
            {
                return ((string)(this["NastawConfFile"]));
            }
            set
            {
                this["NastawConfFile"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShouldAutoScanCOM
        {
            get
            {
                return ((bool)(this["ShouldAutoScanCOM"]));
            }
            set
            {
                this["ShouldAutoScanCOM"] = value;
            }
        }

        [UserScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("recorderLog")]
        public string RecorderLogFolder
        {
            get
            {
                return ((string)(this["RecorderLogFolder"]));
            }
            set
            {
                this["RecorderLogFolder"] = value;
            }
        }
    }
}
