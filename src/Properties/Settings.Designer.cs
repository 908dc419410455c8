namespace FaceRecognitionService.Properties
{
    /// <summary>
    /// User settings of the service (Settings.settings); the defaults give a first start that
    /// works. Lists are stored as XML.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono's settings provider writes a setting that was not read or set in this run as an
        /// empty value, so every setting is set to its own value before saving.
        /// </summary>
        public override void Save()
        {
            foreach (global::System.Configuration.SettingsProperty property in Properties)
            {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeNeeded
        {
            get { return ((bool)(this["UpgradeNeeded"])); }
            set { this["UpgradeNeeded"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public long UnknownSubjectCounter
        {
            get { return ((long)(this["UnknownSubjectCounter"])); }
            set { this["UnknownSubjectCounter"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("admin")]
        public string HttpUsername
        {
            get { return ((string)(this["HttpUsername"])); }
            set { this["HttpUsername"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("F0bVlN225s5yu5wIQdevVlWUSgSpyBkmjpxEJZWn9O0=")]
        public string HttpPassword
        {
            get { return ((string)(this["HttpPassword"])); }
            set { this["HttpPassword"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Ats
        {
            get { return ((string)(this["Ats"])); }
            set { this["Ats"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8080")]
        public ushort HttpPort
        {
            get { return ((ushort)(this["HttpPort"])); }
            set { this["HttpPort"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-US")]
        public string Language
        {
            get { return ((string)(this["Language"])); }
            set { this["Language"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsSerializeAs(global::System.Configuration.SettingsSerializeAs.Xml)]
        public global::System.Collections.Generic.List<global::FaceRecognitionService.ConfiguredServer> ConfiguredServers
        {
            get { return ((global::System.Collections.Generic.List<global::FaceRecognitionService.ConfiguredServer>)(this["ConfiguredServers"])); }
            set { this["ConfiguredServers"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Driver=SQLite3;Database=/usr/share/Ralsavel/Ralsavel Face Recognition/FaceRecognition.db")]
        public string ODBCConnectionString
        {
            get { return ((string)(this["ODBCConnectionString"])); }
            set { this["ODBCConnectionString"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("None")]
        public string LicenseType
        {
            get { return ((string)(this["LicenseType"])); }
            set { this["LicenseType"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TrialActivationRequestId
        {
            get { return ((string)(this["TrialActivationRequestId"])); }
            set { this["TrialActivationRequestId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TrialActivationId
        {
            get { return ((string)(this["TrialActivationId"])); }
            set { this["TrialActivationId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LicenseKey
        {
            get { return ((string)(this["LicenseKey"])); }
            set { this["LicenseKey"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10485760")]
        public uint MaximumExceptionLogSize
        {
            get { return ((uint)(this["MaximumExceptionLogSize"])); }
            set { this["MaximumExceptionLogSize"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LicenseData
        {
            get { return ((string)(this["LicenseData"])); }
            set { this["LicenseData"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FrameArchiveLocation
        {
            get { return ((string)(this["FrameArchiveLocation"])); }
            set { this["FrameArchiveLocation"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("90")]
        public byte FrameArchiveQuota
        {
            get { return ((byte)(this["FrameArchiveQuota"])); }
            set { this["FrameArchiveQuota"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsSerializeAs(global::System.Configuration.SettingsSerializeAs.Xml)]
        public global::System.Collections.Generic.List<global::FaceRecognitionService.Tag> Tags
        {
            get { return ((global::System.Collections.Generic.List<global::FaceRecognitionService.Tag>)(this["Tags"])); }
            set { this["Tags"] = value; }
        }
    }
}
