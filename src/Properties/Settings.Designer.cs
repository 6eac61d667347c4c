/*
 * Typed access to the user settings of Settings.settings, saved by Save(). Written by hand beside
 * the .settings file, since no settings generator runs on Linux.
 */
using System.Configuration;

namespace ZALNEVEL.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedCity
        {
            get => (string)this[nameof(SelectedCity)];
            set => this[nameof(SelectedCity)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedCountry
        {
            get => (string)this[nameof(SelectedCountry)];
            set => this[nameof(SelectedCountry)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AccountRawStatus
        {
            get => (string)this[nameof(AccountRawStatus)];
            set => this[nameof(AccountRawStatus)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AccountExpiryText
        {
            get => (string)this[nameof(AccountExpiryText)];
            set => this[nameof(AccountExpiryText)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public long AccountExpiryEpoch
        {
            get => (long)this[nameof(AccountExpiryEpoch)];
            set => this[nameof(AccountExpiryEpoch)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool KillSwitch
        {
            get => (bool)this[nameof(KillSwitch)];
            set => this[nameof(KillSwitch)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockLANTraffic
        {
            get => (bool)this[nameof(BlockLANTraffic)];
            set => this[nameof(BlockLANTraffic)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DarkMode
        {
            get => (bool)this[nameof(DarkMode)];
            set => this[nameof(DarkMode)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisableDNSLeakProtection
        {
            get => (bool)this[nameof(DisableDNSLeakProtection)];
            set => this[nameof(DisableDNSLeakProtection)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisableIPv6LeakProtection
        {
            get => (bool)this[nameof(DisableIPv6LeakProtection)];
            set => this[nameof(DisableIPv6LeakProtection)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("NoAction")]
        public ZALNEVEL.Enums.StartupType StartupType
        {
            get => (ZALNEVEL.Enums.StartupType)this[nameof(StartupType)];
            set => this[nameof(StartupType)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Automatic")]
        public ZALNEVEL.Enums.NetworkConnectionType ConnectionProtocol
        {
            get => (ZALNEVEL.Enums.NetworkConnectionType)this[nameof(ConnectionProtocol)];
            set => this[nameof(ConnectionProtocol)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("UDP")]
        public ZALNEVEL.Enums.NetworkProtocolType OpenVpnProtocol
        {
            get => (ZALNEVEL.Enums.NetworkProtocolType)this[nameof(OpenVpnProtocol)];
            set => this[nameof(OpenVpnProtocol)] = value;
        }
    }
}
