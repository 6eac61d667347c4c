/*
 * The sign-in, connect and public-IP jobs through src/Services/AtomSdk.cs, called as the login
 * window and the tabs call it, with the Atom SDK stand-in and the account stand-in of stubs/. The
 * account stand-in runs in this process on a free port, which the resources name before
 * GalvaLixApi is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Xunit;
using ZALNEVEL.Extensions;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Properties;
using ZALNEVEL.Services;

namespace ZALNEVEL.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and calls Dispose after it, so each test gets its
    /// own AtomSdk and its own empty status lists.
    /// </summary>
    public class AtomSdkTests : IDisposable
    {
        private readonly AtomSdk _sdk;
        /// <summary>
        /// Every status that AtomSdk raises is appended in order, so tests can assert an exact
        /// sequence or just the last entry.
        /// </summary>
        private readonly List<AuthenticationStatus> _auth = new();
        private readonly List<ConnectionStatus> _connection = new();

        /// <summary>
        /// Runs once, before the first test instance, so the server and the resources exist before
        /// any AtomSdk is built.
        /// </summary>
        static AtomSdkTests()
        {
            // Binding port 0 makes the system pick a free port; the listener is stopped right
            // after reading it so the account server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The entry point waits for ever on the stand-in's async Main; Main itself returns once it listens.
            Assembly.Load("AccountApi").EntryPoint!.DeclaringType!.GetMethod("<Main>$", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { new[] { url + "/" } });
            Application.Current.Resources["AtomSecretKey"] = "test-secret";
            Application.Current.Resources["AtomApiURL"] = url;
            // The echo path is on the same loopback server, so the address it reports is the
            // test's own, which is why the last test expects IPAddress.Loopback.
            Application.Current.Resources["PublicIpURL"] = url + "/ip";
        }

        public AtomSdkTests()
        {
            _sdk = new AtomSdk();
            _sdk.AuthenticationStatusChanged += (_, state) => _auth.Add(state);
            // Only the third argument, the new status, is kept.
            _sdk.VpnConnectionStatusChanged += (_, _, current) => _connection.Add(current);
        }

        public void Dispose() => _sdk.Dispose();

        [Fact]
        public void Sign_in_accepts_the_account_and_saves_its_expiry()
        {
            // Clearing the saved expiry first shows that this Login wrote it, not an earlier test.
            Settings.Default.AccountExpiryText = "";

            _sdk.Login("alice", "alice-pass");

            Assert.Equal(new[] { AuthenticationStatus.InProgress, AuthenticationStatus.Authenticated }, _auth);
            Assert.Equal("01 Mar 2027", Settings.Default.AccountExpiryText);
        }

        [Fact]
        public void Sign_in_refuses_a_blank_password_a_wrong_one_and_an_unknown_account()
        {
            // A whitespace password throws before any status is raised, which the empty list below
            // confirms.
            Assert.Equal("Password is required.", Assert.Throws<ArgumentException>(() => _sdk.Login("alice", " ")).Message);
            Assert.Empty(_auth);

            // A wrong password does raise InProgress and then NotAuthenticated, and the list holds
            // exactly those two because the blank try added none.
            Assert.Equal("Invalid password.", Assert.Throws<InvalidOperationException>(() => _sdk.Login("alice", "bob-pass")).Message);
            Assert.Equal(new[] { AuthenticationStatus.InProgress, AuthenticationStatus.NotAuthenticated }, _auth);

            // The account that the check creates for an unknown name is deleted again, so a second
            // try is refused the same way.
            for (var i = 0; i < 2; i++)
                Assert.Equal("Account Not Found.", Assert.Throws<InvalidOperationException>(() => _sdk.Login("carol", "carol-pass")).Message);
        }

        [Fact]
        public async Task A_dial_needs_sign_in_then_reaches_the_chosen_location_and_the_recommended_one()
        {
            // The location list fills some time after construction, so this polls up to 100 times
            // at 50 ms, about 5 seconds in all.
            for (var i = 0; i < 100 && !_sdk.Locations.Any(); i++)
                await Task.Delay(50);
            var tokyo = _sdk.Locations.Single(x => x.City == "Tokyo");

            // Without a sign-in the dial is refused and the last status is Failed.
            await _sdk.InitiateConnection(tokyo, false);
            Assert.Equal(ConnectionStatus.Failed, _connection.Last());
            Assert.False(_sdk.IsConnected);

            _sdk.Login("alice", "alice-pass");
            _sdk.SetLocation(tokyo);
            // A null location dials the one set just before with SetLocation.
            await _sdk.InitiateConnection(null, false);
            Assert.Equal(ConnectionStatus.Connected, _connection.Last());
            Assert.Equal("Tokyo", _sdk.ActiveConnectionInformation.Location.City);

            await _sdk.Disconnect();
            Assert.False(_sdk.IsConnected);
            Assert.Null(_sdk.ActiveConnectionInformation);

            // True dials the recommended location; with AtomManager's inventory the United States
            // has three cities, the most, so this lands in New York.
            await _sdk.InitiateConnection(null, true);
            Assert.True(_sdk.IsConnected);
            Assert.Equal((await _sdk.GetRecommendedLocationAsILocationAsync()).City, _sdk.ActiveConnectionInformation.Location.City);
        }

        [Fact]
        public async Task While_connected_the_public_ip_is_the_address_the_echo_service_sees()
        {
            // Only the first report counts, because TrySetResult ignores later ones.
            var report = new TaskCompletionSource<(OperationStatus, IPAddress)>();
            // The location can be null on a failed lookup, hence the null-conditional access.
            _sdk.UserLocationStatusChanged += (_, status, geo) => report.TrySetResult((status, geo?.IPAddress));

            _sdk.Login("alice", "alice-pass");
            await _sdk.InitiateConnection(null, true);

            // The 15-second bound makes the test fail instead of hanging if no report arrives.
            Assert.Equal((OperationStatus.Succeeded, IPAddress.Loopback), await report.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        }
    }
}
