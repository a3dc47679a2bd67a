using System;
using System.IO;
using System.Text.Json;

namespace SCTSpeedrun;

/// <summary>The attempt history: one JSON file in the plug-in's folder under BepInEx/config.</summary>
internal static class SpeedrunStorage
{
    public const string FileName = "historique.json";

    public static string FilePath => Path.Combine(Transfer.RootDir, FileName);

    public static SpeedrunSave Load()
    {
        string path = FilePath;
        if (!File.Exists(path)) return new SpeedrunSave();
        try
        {
            return JsonSerializer.Deserialize<SpeedrunSave>(File.ReadAllText(path), Json.Options)
                ?? throw new JsonException("fichier vide");
        }
        catch (Exception ex)
        {
            // The next Save would overwrite the unreadable file and lose every record in it, so it
            // is moved aside first, under a name no later failure reuses.
            string aside = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
            try { File.Move(path, aside); }
            catch (Exception moveEx) { aside = $"(non déplacé : {moveEx.Message})"; }
            Plugin.Logger.LogError($"Historique illisible ({ex.Message}) : mis de côté dans {aside}, nouvel historique.");
            return new SpeedrunSave();
        }
    }

    public static void Save(SpeedrunSave data)
    {
        try
        {
            Directory.CreateDirectory(Transfer.RootDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, Json.Options));
        }
        catch (Exception ex)
        {
            // Play goes on; the records stay in memory and the next autosave tries again.
            Plugin.Logger.LogWarning($"{FileName} : écriture impossible ({ex.Message})");
        }
    }
}
