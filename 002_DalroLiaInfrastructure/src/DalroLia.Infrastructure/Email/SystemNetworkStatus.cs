using System.Net.NetworkInformation;
using DalroLia.Core.Email.Push;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Systemweite Netzwerkverfügbarkeit; meldet Wechsel zwischen online und offline.
/// </summary>
public sealed class SystemNetworkStatus : INetworkStatus, IDisposable
{
    public SystemNetworkStatus()
    {
        // NetworkChange's event is static. Without the unsubscribe in Dispose, this instance stays
        // referenced.
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
    }

    public bool IsOnline
    {
        get
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return true; // conservative: assume online rather than blocking the push loop
            }
        }
    }

    public event EventHandler<bool>? Changed;

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
    }

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Reports the system's new availability value. IsOnline is not read again here.
        Changed?.Invoke(this, e.IsAvailable);
    }
}
