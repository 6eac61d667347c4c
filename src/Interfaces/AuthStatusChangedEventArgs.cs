/*
 * Event data with a single IsAuthenticated flag, set in the constructor and read-only afterwards.
 */
using System;

namespace ZALNEVEL.Interfaces
{
    public class AuthStatusChangedEventArgs : EventArgs
    {
        public AuthStatusChangedEventArgs(bool isAuthenticated)
        {
            IsAuthenticated = isAuthenticated;
        }

        public bool IsAuthenticated { get; }
    }
}
