// Stand-in for Steamworks.NET and the game's SteamManager (the sign-in service): nobody is signed in
// unless a host sets Initialized and the identity; calls before that fail as Steamworks does.
using System;

public static class SteamManager
{
    public static bool Initialized { get; set; }
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamFriends
    {
        public static string PersonaName { get; set; } = "";
        public static string GetPersonaName() { SteamCheck.Ready(); return PersonaName; }
    }

    public static class SteamUser
    {
        public static ulong SteamId { get; set; }
        public static CSteamID GetSteamID() { SteamCheck.Ready(); return new CSteamID(SteamId); }
    }

    internal static class SteamCheck
    {
        internal static void Ready()
        {
            if (!SteamManager.Initialized) throw new InvalidOperationException("Steamworks is not initialized");
        }
    }
}
