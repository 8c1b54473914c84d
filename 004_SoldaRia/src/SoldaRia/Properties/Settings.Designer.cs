namespace SoldaRia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LordedorTrayApp_Default.ico")]
        public string Einstellung {
            get {
                return ((string)(this["Einstellung"]));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Offline")]
        public string LastTtsModelMode {
            get {
                return ((string)(this["LastTtsModelMode"]));
            }
            set {
                this["LastTtsModelMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("United States")]
        public string LastOfflineCountry {
            get {
                return ((string)(this["LastOfflineCountry"]));
            }
            set {
                this["LastOfflineCountry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("af_bella")]
        public string LastOfflineVoiceId {
            get {
                return ((string)(this["LastOfflineVoiceId"]));
            }
            set {
                this["LastOfflineVoiceId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastOnlineLanguageId {
            get {
                return ((string)(this["LastOnlineLanguageId"]));
            }
            set {
                this["LastOnlineLanguageId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastOnlineVoiceId {
            get {
                return ((string)(this["LastOnlineVoiceId"]));
            }
            set {
                this["LastOnlineVoiceId"] = value;
            }
        }

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
    }
}
