// Stand-in for Steamworks.NET (the Steam client API): the Steam client is not running here, so nothing can be linked or bought.
namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool IsSteamRunning() => false;
    }
}
