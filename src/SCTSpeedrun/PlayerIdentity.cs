using Steamworks;

namespace SCTSpeedrun;

/// <summary>
/// Who is running the game: the Steam persona name and Steam id, read only
/// once SteamManager.Initialized says Steamworks is running.
/// </summary>
internal static class PlayerIdentity
{
    private const string Unknown = "Joueur inconnu";

    public static string Name
    {
        get
        {
            // Any Steamworks error falls back to the placeholder name rather than failing the
            // caller.
            try { return SteamManager.Initialized ? SteamFriends.GetPersonaName() : Unknown; }
            catch (System.Exception) { return Unknown; }
        }
    }

    public static string SteamId
    {
        get
        {
            // An empty string stands for no SteamID when Steam is not initialised or the call
            // fails.
            try { return SteamManager.Initialized ? SteamUser.GetSteamID().m_SteamID.ToString() : ""; }
            catch (System.Exception) { return ""; }
        }
    }
}
