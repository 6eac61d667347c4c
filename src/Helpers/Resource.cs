/*
 * Reads an application resource by key.
 */
using System.Windows;

namespace ZALNEVEL.Helpers
{
    public static class Resource
    {
        public static T Get<T>(string key) => Get<T>(key, default);

        /// <summary>Gives the default when there is no application or no resource of that type.</summary>
        public static T Get<T>(string key, T defaultValue)
            => Application.Current?.TryFindResource(key) is T value ? value : defaultValue;
    }
}
