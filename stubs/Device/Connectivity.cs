// Stand-in for Plugin.Connectivity: whether the phone's network is up, as the pages ask it.
// NuGet serves no build of it for this machine.
namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Network Current { get; } = new Network();
    }

    public class Network
    {
        public bool IsConnected { get; set; } = true;
    }
}
