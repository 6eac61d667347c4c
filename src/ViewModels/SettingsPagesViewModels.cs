/*
 * The three pages of the settings tab. The general page holds the plan link, the protocol choice
 * that AtomSdk dials with, and the dark mode switch; the connection and diagnostics pages keep
 * their choices in their views.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using ZALNEVEL.Enums;
using ZALNEVEL.Extensions;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Properties;

namespace ZALNEVEL.ViewModels
{
    public class GeneralSettingsViewModel : Screen
    {
        private readonly ISDK _sdk;
        private bool _protocol1;
        private List<ProtocolChoice> _protocols = new List<ProtocolChoice>();

        public GeneralSettingsViewModel(ISDK sdk)
        {
            _sdk = sdk;
        }

        public SettingsViewModel ParentViewModel { get; set; }

        public void ChangePlan2() => Resource.Get<System.Uri>("WebsiteUrl").LaunchUrl();

        /// <summary>Whether the protocol panel is open.</summary>
        public bool Protocol1
        {
            get => _protocol1;
            set { _protocol1 = value; NotifyOfPropertyChange(() => Protocol1); }
        }

        /// <summary>
        /// Opens or closes the protocol panel; opening it lists the protocols the SDK offers now.
        /// </summary>
        public void protocolbtn()
        {
            if (!Protocol1)
            {
                var available = _sdk.AvailableProtocols;
                Protocols = ProtocolChoice.All.Where(x => available.TryGetValue(x.Type, out var offered) && offered).ToList();
            }
            Protocol1 = !Protocol1;
        }

        public List<ProtocolChoice> Protocols
        {
            get => _protocols;
            private set
            {
                _protocols = value;
                NotifyOfPropertyChange(() => Protocols);
                NotifyOfPropertyChange(() => SelectedProtocol);
            }
        }

        /// <summary>The saved choice, written to the settings that BuildProtocolPlan reads.</summary>
        public ProtocolChoice SelectedProtocol
        {
            get => Protocols.FirstOrDefault(x => x.Type == Settings.Default.ConnectionProtocol &&
                (x.Type != NetworkConnectionType.OpenVPN || x.Transport == Settings.Default.OpenVpnProtocol));
            set
            {
                if (value == null) return;
                Settings.Default.ConnectionProtocol = value.Type;
                if (value.Type == NetworkConnectionType.OpenVPN)
                    Settings.Default.OpenVpnProtocol = value.Transport;
                Settings.Default.Save();
                NotifyOfPropertyChange(() => SelectedProtocol);
            }
        }

        public bool DarkModeSwitch
        {
            get => Settings.Default.DarkMode;
            set
            {
                Settings.Default.DarkMode = value;
                ParentViewModel.UpdateUi();
            }
        }
    }

    /// <summary>A protocol, with the OpenVPN transport where it has one, as the list shows it.</summary>
    public sealed class ProtocolChoice
    {
        public static readonly ProtocolChoice[] All =
        {
            new ProtocolChoice(NetworkConnectionType.Automatic, NetworkProtocolType.UDP, "Automatic"),
            new ProtocolChoice(NetworkConnectionType.WireGuard, NetworkProtocolType.UDP, "WireGuard"),
            new ProtocolChoice(NetworkConnectionType.OpenVPN, NetworkProtocolType.UDP, "OpenVPN (UDP)"),
            new ProtocolChoice(NetworkConnectionType.OpenVPN, NetworkProtocolType.TCP, "OpenVPN (TCP)"),
            new ProtocolChoice(NetworkConnectionType.IKEv2, NetworkProtocolType.UDP, "IKEv2"),
        };

        private ProtocolChoice(NetworkConnectionType type, NetworkProtocolType transport, string name)
        {
            Type = type;
            Transport = transport;
            Name = name;
        }

        public NetworkConnectionType Type { get; }
        public NetworkProtocolType Transport { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }

    public class ConnectionSettingsViewModel : Screen
    {
        public SettingsViewModel ParentViewModel { get; set; }

        /// <summary>Has the view read its bindings again.</summary>
        public void UpdateUi() => Refresh();
    }

    public class DiagnosticsViewModel : Screen
    {
        public SettingsViewModel ParentViewModel { get; set; }

        /// <summary>Has the view read its bindings again.</summary>
        public void UpdateUi() => Refresh();
    }
}
