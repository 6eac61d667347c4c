/*
 * Message boxes for the view models, and the event data that ServerViewModel raises for its
 * properties, each created once.
 */
using System.ComponentModel;
using System.Windows;

namespace LannoVio
{
    /// <summary>
    /// MessageBoxOptions has only one member, Ok.
    /// </summary>
    public enum MessageBoxOptions
    {
        Ok
    }

    /// <summary>
    /// AppBootstrapper registers this as a singleton, so every view model that asks for it shares
    /// one DialogManager.
    /// </summary>
    public interface IDialogManager
    {
        void ShowMessageBox(string message, string title, MessageBoxOptions options);
    }

    public sealed class DialogManager : IDialogManager
    {
        /// <summary>
        /// This shows a modal WPF message box with a single OK button and returns only after the
        /// user closes it.
        /// </summary>
        public void ShowMessageBox(string message, string title, MessageBoxOptions options)
            => MessageBox.Show(message, title, MessageBoxButton.OK);
    }

    /// <summary>
    /// These are cached event args, one per property name, so raising PropertyChanged for these
    /// names allocates nothing new. Each PropertyName comes from nameof of its own field, so
    /// renaming a field also renames the property it announces.
    /// </summary>
    public static class PropertyChangedArgs
    {
        public static readonly PropertyChangedEventArgs MainViewModel = new(nameof(MainViewModel));
        public static readonly PropertyChangedEventArgs DarkMode = new(nameof(DarkMode));
        public static readonly PropertyChangedEventArgs Colors = new(nameof(Colors));
        public static readonly PropertyChangedEventArgs ConnectedState = new(nameof(ConnectedState));
        public static readonly PropertyChangedEventArgs Locations = new(nameof(Locations));
        public static readonly PropertyChangedEventArgs LocationsGrouped = new(nameof(LocationsGrouped));
        public static readonly PropertyChangedEventArgs Cities = new(nameof(Cities));
        public static readonly PropertyChangedEventArgs IPAddress = new(nameof(IPAddress));
        /// <summary>
        /// The lower-case names are raised exactly as written, so the bound property must have this
        /// exact casing or the view will not refresh.
        /// </summary>
        public static readonly PropertyChangedEventArgs countryLists = new(nameof(countryLists));
        public static readonly PropertyChangedEventArgs cityLists = new(nameof(cityLists));
        public static readonly PropertyChangedEventArgs favouriteLists = new(nameof(favouriteLists));
        public static readonly PropertyChangedEventArgs SearchText = new(nameof(SearchText));
        public static readonly PropertyChangedEventArgs IsToggleButtonChecked = new(nameof(IsToggleButtonChecked));
        public static readonly PropertyChangedEventArgs VisibleLocation = new(nameof(VisibleLocation));
        public static readonly PropertyChangedEventArgs VisibleLocationFlag = new(nameof(VisibleLocationFlag));
        public static readonly PropertyChangedEventArgs Search = new(nameof(Search));
    }
}
