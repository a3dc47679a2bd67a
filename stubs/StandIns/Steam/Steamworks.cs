// Stand-in for Steamworks.NET and the game's SteamManager (the sign-in service): nobody is ever
// signed in here, and the calls fail as Steamworks does before it is initialised.
using System;

public static class SteamManager
{
    public static bool Initialized => false;
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => throw SteamCheck.NotReady();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => throw SteamCheck.NotReady();
    }

    internal static class SteamCheck
    {
        internal static Exception NotReady() => new InvalidOperationException("Steamworks is not initialized");
    }
}
