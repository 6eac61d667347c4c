/*
 * Holds the Atom SDK location of a connection in one settable property.
 */
using Atom.Core.Models;

namespace ZALNEVEL.Interfaces
{
    public sealed class ConnectionInformation
    {
        public ILocation Location { get; set; }
    }
}
