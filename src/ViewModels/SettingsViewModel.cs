/*
 * Conducts the settings tab and keeps exactly one of three injected pages (general, connection,
 * diagnostics) active, while exposing dark-mode and current-view state for binding. The
 * constructor stores the pages, points each page's ParentViewModel back at this conductor, loads
 * the saved dark-mode flag and opens the general page. UpdateUi re-reads that flag and then asks
 * the connection page, the main window model and the diagnostics page to refresh.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Caliburn.Micro;
using ZALNEVEL.Helpers;
using ZALNEVEL.Interfaces;

namespace ZALNEVEL.ViewModels
{
    /// <summary>
    /// Being a OneActive collection conductor, activating one page deactivates whichever page was
    /// active before.
    /// </summary>
    public class SettingsViewModel : Conductor<IScreen>.Collection.OneActive, IMainScreenTabItem
    {
        public Style Icon => Resource.Get<Style>("SettingsIcon", null);

        public string IconPath => "pack://application:,,,/Resources/Icons/SettingIcon.png";
        public string IconPathSelected => "pack://application:,,,/Resources/menu2.png";

        private bool _darkMode;

        public bool DarkMode
        {
            get => _darkMode;
            set
            {
                // Assigning the current value returns early, so no change notification is raised.
                if (_darkMode == value) return;
                _darkMode = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DarkMode)));
            }
        }

        public string Title => "Menu";
        private string _currentView = "GeneralSettings";
        public string CurrentView
        {
            get => _currentView;
            set
            {
                // The comparison is ordinal and case-sensitive, so "generalsettings" counts as a
                // new value and raises a notification.
                if (string.Equals(_currentView, value, System.StringComparison.Ordinal)) return;
                _currentView = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentView)));
            }
        }

        private MainViewModel _mainViewModel;

        public MainViewModel mainViewModel
        {
            get => _mainViewModel;
            set
            {
                if (Equals(_mainViewModel, value)) return;
                _mainViewModel = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(mainViewModel)));
            }
        }

        public ConnectionSettingsViewModel ConnectionSettingsViewModel { get; }

        public GeneralSettingsViewModel GeneralSettingsViewModel { get; }

        public DiagnosticsViewModel DiagnosticsViewModel { get; }

        public SettingsViewModel(ConnectionSettingsViewModel connectionSettingsViewModel,
            GeneralSettingsViewModel generalSettingsViewModel, DiagnosticsViewModel diagnosticsViewModel)
        {
            CurrentView = "GeneralSettings";

            ConnectionSettingsViewModel = connectionSettingsViewModel;
            GeneralSettingsViewModel = generalSettingsViewModel;
            DiagnosticsViewModel = diagnosticsViewModel;
            mainViewModel = (MainViewModel)Parent;
            DarkMode = ZALNEVEL.Properties.Settings.Default.DarkMode;
            // The chained assignment gives all three pages the same parent, this conductor, which
            // lets them reach back to it.
            this.ConnectionSettingsViewModel.ParentViewModel =
                this.GeneralSettingsViewModel.ParentViewModel =
                    this.DiagnosticsViewModel.ParentViewModel = this;

            // The general page is activated last, after the pages and their parent links are set,
            // so it is the page shown first.
            ShowGeneralSettings();
        }

        public void ShowConnectionSettings()
        {
            ActivateItem(ConnectionSettingsViewModel);
        }

        public void ShowGeneralSettings()
        {
            ActivateItem(GeneralSettingsViewModel);
        }

        public void ShowDiagnosticsSettings()
        {
            ActivateItem(DiagnosticsViewModel);
        }

        public void UpdateUi()
        {
            // The saved setting is read again so that DarkMode matches it before the other views
            // refresh.
            DarkMode = ZALNEVEL.Properties.Settings.Default.DarkMode;
            ConnectionSettingsViewModel.UpdateUi();
            mainViewModel.UpdateUi();
            DiagnosticsViewModel.UpdateUi();
        }
    }
}
