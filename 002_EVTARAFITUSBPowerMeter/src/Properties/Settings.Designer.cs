namespace EVTARA.FIT.USBPowerMeter.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3." +
            "org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <s" +
            "tring>780</string>\r\n  <string>820</string>\r\n  <string>850</string>\r\n  <string>9" +
            "80</string>\r\n  <string>1300</string>\r\n  <string>1310</string>\r\n  <string>1480</" +
            "string>\r\n  <string>1490</string>\r\n  <string>1550</string>\r\n  <string>1625</strin" +
            "g>\r\n  <string>1271</string>\r\n  <string>1291</string>\r\n  <string>1311</string>\r\n  <" +
            "string>1331</string>\r\n  <string>1351</string>\r\n  <string>1371</string>\r\n  <string" +
            ">1391</string>\r\n  <string>1411</string>\r\n  <string>1431</string>\r\n  <string>1451</" +
            "string>\r\n  <string>1471</string>\r\n  <string>1491</string>\r\n  <string>1511</string" +
            ">\r\n  <string>1531</string>\r\n  <string>1551</string>\r\n  <string>1571</string>\r\n  <" +
            "string>1591</string>\r\n  <string>1611</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection GlobalWavelengths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["GlobalWavelengths"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3." +
            "org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <s" +
            "tring>0</string>\r\n  <string>270</string>\r\n  <string>1000</string>\r\n  <string>200" +
            "0</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection DisplayableFrequencies {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["DisplayableFrequencies"]));
            }
        }
    }
}
