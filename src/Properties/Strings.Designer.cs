/*
 * Typed access to the texts of Strings.resx. Written by hand beside the .resx, since no resource
 * generator runs on Linux.
 */
using System.Resources;

namespace ZALNEVEL.Properties
{
    internal static class Strings
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("ZALNEVEL.Properties.Strings", typeof(Strings).Assembly);

        internal static string Updating => ResourceManager.GetString(nameof(Updating));
        internal static string ProgressSuffix => ResourceManager.GetString(nameof(ProgressSuffix));
    }
}
