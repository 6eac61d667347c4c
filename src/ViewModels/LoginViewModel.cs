/*
 * The sign-in window. It shows Views/Login/NotAuthenticated or Views/Login/InProgress for the
 * SDK's authentication status, runs ISDK.Login off the UI thread with the typed name and password,
 * shows a failure's message, and on success opens the main window and closes itself.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using ZALNEVEL.Extensions;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;

namespace ZALNEVEL.ViewModels
{
    public class LoginViewModel : Screen
    {
        private readonly ISDK _sdk;
        private readonly IWindowManager _windowManager;
        private AuthenticationStatus _status;
        private string _username;
        private string _password;
        private string _lblLogin;

        public LoginViewModel(ISDK sdk, IWindowManager windowManager)
        {
            _sdk = sdk;
            _windowManager = windowManager;
            // Authenticated has no view of its own: Login then closes this window.
            _sdk.AuthenticationStatusChanged += (sender, state) =>
            {
                if (state != AuthenticationStatus.Authenticated) Status = state;
            };
        }

        /// <summary>The view context: which of the Login views is shown.</summary>
        public AuthenticationStatus Status
        {
            get => _status;
            private set { _status = value; NotifyOfPropertyChange(() => Status); }
        }

        public string Username
        {
            get => _username;
            set { _username = value; NotifyOfPropertyChange(() => Username); }
        }

        public string Password
        {
            get => _password;
            set { _password = value; NotifyOfPropertyChange(() => Password); }
        }

        public string lblLogin
        {
            get => _lblLogin;
            set { _lblLogin = value; NotifyOfPropertyChange(() => lblLogin); }
        }

        public async Task Login()
        {
            lblLogin = string.Empty;
            try
            {
                await Task.Run(() => _sdk.Login(Username, Password));
            }
            catch (Exception ex)
            {
                lblLogin = ex.Message;
                return;
            }

            MainViewModel.LoginUserName = Username;
            _windowManager.ShowWindow(IoC.Get<MainViewModel>());
            TryClose();
        }

        public void ForgotPassword() => Resource.Get<Uri>("WebsiteUrl").LaunchUrl();

        public void subscribe() => Resource.Get<Uri>("WebsiteUrl").LaunchUrl();
    }
}
