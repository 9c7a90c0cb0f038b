namespace certman_service.Properties
{
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.2.0.0")]
    internal sealed partial class CmSettings : global::System.Configuration.ApplicationSettingsBase
    {
        
        private static CmSettings defaultInstance = ((CmSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new CmSettings())));
        
        public static CmSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("start-tomcat.ps1")]
        public string StartScript
        {
            get
            {
                return ((string)(this["StartScript"]));
            }
            set
            {
                this["StartScript"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("stop-tomcat.ps1")]
        public string StopScript
        {
            get
            {
                return ((string)(this["StopScript"]));
            }
            set
            {
                this["StopScript"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SOFTWARE\\Teltalin\\EzCert")]
        public string RegistryKeyName
        {
            get
            {
                return ((string)(this["RegistryKeyName"]));
            }
            set
            {
                this["RegistryKeyName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("InstallLocation")]
        public string RegistryValueName
        {
            get
            {
                return ((string)(this["RegistryValueName"]));
            }
            set
            {
                this["RegistryValueName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SOFTWARE\\WOW6432Node\\Teltalin\\EzCert")]
        public string AltRegistryKeyName
        {
            get
            {
                return ((string)(this["AltRegistryKeyName"]));
            }
            set
            {
                this["AltRegistryKeyName"] = value;
            }
        }
    }
}
