/*
 * Test helper, not program code: stands in for WPF's Application, which does not run on Linux, as
 * AtomSdk and Helpers.Resource use it: Current, the resources the tests set, and a Dispatcher whose
 * BeginInvoke runs the call at once.
 */
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
    public sealed class Application
    {
        public static Application Current { get; } = new();
        public Dictionary<object, object> Resources { get; } = new();
        public Dispatcher Dispatcher { get; } = new();
        public object TryFindResource(object key) => Resources.TryGetValue(key, out var value) ? value : null;
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public object BeginInvoke(Delegate method) => method.DynamicInvoke();
    }
}
