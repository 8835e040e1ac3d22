// Stand-in for the Zeroconf library, which can't be had here: the adapter type named by the vendored
// INetworkInterface (src/Zeroconf); nothing reads its members.
namespace Zeroconf
{
    /// <summary>
    /// Network adapter that an announcement arrived on.
    /// </summary>
    public class AdapterInformation
    {
    }
}
