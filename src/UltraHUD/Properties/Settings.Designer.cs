namespace UltraHUD.Properties;

[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.4.0.0")]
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

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("https://api.open-meteo.com/v1/forecast")]
    public string WeatherForecastUrl
    {
        get
        {
            return ((string)(this["WeatherForecastUrl"]));
        }
        set
        {
            this["WeatherForecastUrl"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("https://geocoding-api.open-meteo.com/v1/search")]
    public string WeatherGeocodingUrl
    {
        get
        {
            return ((string)(this["WeatherGeocodingUrl"]));
        }
        set
        {
            this["WeatherGeocodingUrl"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("100")]
    public double WindowLeft
    {
        get
        {
            return ((double)(this["WindowLeft"]));
        }
        set
        {
            this["WindowLeft"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("100")]
    public double WindowTop
    {
        get
        {
            return ((double)(this["WindowTop"]));
        }
        set
        {
            this["WindowTop"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool PositionLocked
    {
        get
        {
            return ((bool)(this["PositionLocked"]));
        }
        set
        {
            this["PositionLocked"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool AutostartOpenLayout
    {
        get
        {
            return ((bool)(this["AutostartOpenLayout"]));
        }
        set
        {
            this["AutostartOpenLayout"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool AutostartStartInTray
    {
        get
        {
            return ((bool)(this["AutostartStartInTray"]));
        }
        set
        {
            this["AutostartStartInTray"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool UseCustomLayout
    {
        get
        {
            return ((bool)(this["UseCustomLayout"]));
        }
        set
        {
            this["UseCustomLayout"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string ActiveLayoutPath
    {
        get
        {
            return ((string)(this["ActiveLayoutPath"]));
        }
        set
        {
            this["ActiveLayoutPath"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string LastBuilderLayoutPath
    {
        get
        {
            return ((string)(this["LastBuilderLayoutPath"]));
        }
        set
        {
            this["LastBuilderLayoutPath"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1000")]
    public int TrackerUpdateIntervalMs
    {
        get
        {
            return ((int)(this["TrackerUpdateIntervalMs"]));
        }
        set
        {
            this["TrackerUpdateIntervalMs"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1000")]
    public int SensorPanelRefreshIntervalMs
    {
        get
        {
            return ((int)(this["SensorPanelRefreshIntervalMs"]));
        }
        set
        {
            this["SensorPanelRefreshIntervalMs"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool IncludeGeneratedFrames
    {
        get
        {
            return ((bool)(this["IncludeGeneratedFrames"]));
        }
        set
        {
            this["IncludeGeneratedFrames"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("16")]
    public int SpikeThresholdMs
    {
        get
        {
            return ((int)(this["SpikeThresholdMs"]));
        }
        set
        {
            this["SpikeThresholdMs"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("175")]
    public int SpikeRelativeThresholdPercent
    {
        get
        {
            return ((int)(this["SpikeRelativeThresholdPercent"]));
        }
        set
        {
            this["SpikeRelativeThresholdPercent"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("True")]
    public bool SpikeDetectionEnabled
    {
        get
        {
            return ((bool)(this["SpikeDetectionEnabled"]));
        }
        set
        {
            this["SpikeDetectionEnabled"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string CustomGameProcesses
    {
        get
        {
            return ((string)(this["CustomGameProcesses"]));
        }
        set
        {
            this["CustomGameProcesses"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string CustomSystemProcesses
    {
        get
        {
            return ((string)(this["CustomSystemProcesses"]));
        }
        set
        {
            this["CustomSystemProcesses"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string CustomIgnoredProcesses
    {
        get
        {
            return ((string)(this["CustomIgnoredProcesses"]));
        }
        set
        {
            this["CustomIgnoredProcesses"] = value;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string PrimaryGpuId
    {
        get
        {
            return ((string)(this["PrimaryGpuId"]));
        }
        set
        {
            this["PrimaryGpuId"] = value;
        }
    }
}
