using System;
using System.Net.NetworkInformation;

namespace WebsocketConnection
{
    /// <summary>
    /// Tracks whether a network is available and raises NetworkChangedEvent with the new state.
    /// </summary>
    class NetworkEventHelper
    {
        private static readonly Lazy<NetworkEventHelper> LazyInstance = new Lazy<NetworkEventHelper>(() => new NetworkEventHelper());
        public static NetworkEventHelper Instance => LazyInstance.Value;

        public event EventHandler<bool> NetworkChangedEvent;
        public bool IsAvailable { get; private set; }

        private NetworkEventHelper()
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) => NetworkChecker(false);
            NetworkChange.NetworkAddressChanged += (s, e) => NetworkChecker(false);
        }

        /// <summary>
        /// Reads the current availability; the event is raised when it changed, or always when
        /// notifyAlways is set.
        /// </summary>
        public void NetworkChecker(bool notifyAlways)
        {
            bool available = NetworkInterface.GetIsNetworkAvailable();
            if (available == IsAvailable && !notifyAlways)
                return;

            IsAvailable = available;
            NetworkChangedEvent?.Invoke(this, available);
        }
    }
}
