namespace Alvotra.FirmwareManager.Properties {
    /// <summary>
    /// Application settings read from App.config (FirmwareManager.exe.config beside the program).
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        ///   Text file whose first line is the newest manager version and whose second line, if
        ///   any, is its release time.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://update.alvotra.com/alretec/version.txt")]
        public string fwManagerLatestVersionUrl {
            get {
                return ((string)(this["fwManagerLatestVersionUrl"]));
            }
            set {
                this["fwManagerLatestVersionUrl"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://update.alvotra.com/alretec/AlreTecSetup.exe")]
        public string fwManagerUrl {
            get {
                return ((string)(this["fwManagerUrl"]));
            }
            set {
                this["fwManagerUrl"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://update.alvotra.com/alretec/products.json")]
        public string productsUrl {
            get {
                return ((string)(this["productsUrl"]));
            }
            set {
                this["productsUrl"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://update.alvotra.com/alretec/api/reportFailure")]
        public string reportFailureUrl {
            get {
                return ((string)(this["reportFailureUrl"]));
            }
            set {
                this["reportFailureUrl"] = value;
            }
        }
        
        /// <summary>
        ///   "test" also lists the test firmware builds.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("world")]
        public string fwManagerMode {
            get {
                return ((string)(this["fwManagerMode"]));
            }
            set {
                this["fwManagerMode"] = value;
            }
        }
    }
}
