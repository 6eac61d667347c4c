/*
 * Event data carrying a ConnectionStatus value, set in the constructor and read-only afterwards.
 */
using System;

namespace ZALNEVEL.Interfaces
{
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatusChangedEventArgs(ConnectionStatus status)
        {
            Status = status;
        }

        public ConnectionStatus Status { get; }
    }
}
