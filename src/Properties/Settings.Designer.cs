namespace OzLidarTemporalAnalyst.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TerminalAddress
        {
            get
            {
                return ((string)(this["TerminalAddress"]));
            }
            set
            {
                this["TerminalAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ozmatrix.example:40347")]
        public string CloudServer
        {
            get
            {
                return ((string)(this["CloudServer"]));
            }
            set
            {
                this["CloudServer"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Dignostic
        {
            get
            {
                return ((bool)(this["Dignostic"]));
            }
            set
            {
                this["Dignostic"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnabledAutoUpdate
        {
            get
            {
                return ((bool)(this["EnabledAutoUpdate"]));
            }
            set
            {
                this["EnabledAutoUpdate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool EnableSyncParams
        {
            get
            {
                return ((bool)(this["EnableSyncParams"]));
            }
            set
            {
                this["EnableSyncParams"] = value;
            }
        }
    }
}
