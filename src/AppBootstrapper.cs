/*
 * Starts the program: configures logging, builds the container of the real classes, checks the
 * Atom SDK's Windows service, then shows the sign-in window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using LannoVio;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;
using ZALNEVEL.Services;
using ZALNEVEL.ViewModels;

namespace ZALNEVEL
{
    public class AppBootstrapper : BootstrapperBase
    {
        private readonly SimpleContainer _container = new SimpleContainer();

        public AppBootstrapper()
        {
            Initialize();
        }

        protected override void Configure()
        {
            Logger.Configure();
            ConventionManager.AddElementConvention<HandyControl.Controls.PasswordBox>(
                HandyControl.Controls.PasswordBox.PasswordProperty, "Password", "Loaded");

            _container.Singleton<IWindowManager, WindowManager>();
            _container.Singleton<IDialogManager, DialogManager>();
            _container.Singleton<ISDK, AtomSdk>();
            // MainViewModel casts the tabs by index: home, server, settings.
            _container.Singleton<IMainScreenTabItem, HomeViewModel>();
            _container.Singleton<IMainScreenTabItem, ServerViewModel>();
            _container.Singleton<IMainScreenTabItem, SettingsViewModel>();
            _container.Singleton<GeneralSettingsViewModel>();
            _container.Singleton<ConnectionSettingsViewModel>();
            _container.Singleton<DiagnosticsViewModel>();
            _container.Singleton<MainViewModel>();
            _container.PerRequest<LoginViewModel>();
        }

        protected override object GetInstance(Type service, string key) => _container.GetInstance(service, key);

        protected override IEnumerable<object> GetAllInstances(Type service) => _container.GetAllInstances(service);

        protected override void BuildUp(object instance) => _container.BuildUp(instance);

        /// <summary>The sign-in window opens only once the SDK and its service are ready.</summary>
        protected override async void OnStartup(object sender, StartupEventArgs e)
        {
            if (!await AtomSdkBootstrapper.EnsureInstalledAndRunningOnStartupAsync())
            {
                Application.Shutdown();
                return;
            }
            DisplayRootViewFor<LoginViewModel>();
        }
    }
}
