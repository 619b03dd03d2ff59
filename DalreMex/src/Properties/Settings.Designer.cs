namespace DalreMex.Properties {

    // Generated from Settings.settings (the SettingsSingleFileGenerator form); App.config holds the defaults.
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string GalronexApiBaseAddress {
            get {
                return ((string)(this["GalronexApiBaseAddress"]));
            }
            set {
                this["GalronexApiBaseAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string ArcadApiBaseAddress {
            get {
                return ((string)(this["ArcadApiBaseAddress"]));
            }
            set {
                this["ArcadApiBaseAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string ApiBaseAddress {
            get {
                return ((string)(this["ApiBaseAddress"]));
            }
            set {
                this["ApiBaseAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080")]
        public string ApiRootURL {
            get {
                return ((string)(this["ApiRootURL"]));
            }
            set {
                this["ApiRootURL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string QueueMessagesUrl {
            get {
                return ((string)(this["QueueMessagesUrl"]));
            }
            set {
                this["QueueMessagesUrl"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("emails")]
        public string QueueName {
            get {
                return ((string)(this["QueueName"]));
            }
            set {
                this["QueueName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080")]
        public string ValriTixApi {
            get {
                return ((string)(this["ValriTixApi"]));
            }
            set {
                this["ValriTixApi"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string VaultBaseAddress {
            get {
                return ((string)(this["VaultBaseAddress"]));
            }
            set {
                this["VaultBaseAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/")]
        public string PortalAddress {
            get {
                return ((string)(this["PortalAddress"]));
            }
            set {
                this["PortalAddress"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("UseDevelopmentStorage=true")]
        public string StorageConnectionString {
            get {
                return ((string)(this["StorageConnectionString"]));
            }
            set {
                this["StorageConnectionString"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:5080/updates/versions.txt")]
        public string UpdatesURL {
            get {
                return ((string)(this["UpdatesURL"]));
            }
            set {
                this["UpdatesURL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Testing {
            get {
                return ((bool)(this["Testing"]));
            }
            set {
                this["Testing"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public string TestVideoExport {
            get {
                return ((string)(this["TestVideoExport"]));
            }
            set {
                this["TestVideoExport"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int TestCaseID {
            get {
                return ((int)(this["TestCaseID"]));
            }
            set {
                this["TestCaseID"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Left")]
        public string MouseGesture {
            get {
                return ((string)(this["MouseGesture"]));
            }
            set {
                this["MouseGesture"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowTrimLine {
            get {
                return ((bool)(this["ShowTrimLine"]));
            }
            set {
                this["ShowTrimLine"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowRefPoints {
            get {
                return ((bool)(this["ShowRefPoints"]));
            }
            set {
                this["ShowRefPoints"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DisplayTrimLineHistory {
            get {
                return ((bool)(this["DisplayTrimLineHistory"]));
            }
            set {
                this["DisplayTrimLineHistory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public double DefaulCutBasePoint {
            get {
                return ((double)(this["DefaulCutBasePoint"]));
            }
            set {
                this["DefaulCutBasePoint"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12")]
        public int PatienNameTagMaxLength {
            get {
                return ((int)(this["PatienNameTagMaxLength"]));
            }
            set {
                this["PatienNameTagMaxLength"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CheckForUpdate {
            get {
                return ((bool)(this["CheckForUpdate"]));
            }
            set {
                this["CheckForUpdate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Europe {
            get {
                return ((bool)(this["Europe"]));
            }
            set {
                this["Europe"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Australia {
            get {
                return ((bool)(this["Australia"]));
            }
            set {
                this["Australia"] = value;
            }
        }
    }
}
