/*
 * Opens an address in the default browser.
 */
using System;
using System.Diagnostics;

namespace ZALNEVEL.Extensions
{
    public static class ProcessExtensions
    {
        public static void LaunchUrl(this Uri uri)
        {
            using (Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })) { }
        }
    }
}
