// Stand-in for the game's save data and save files (plain; not the real game).
// progress.json keeps the progress between runs, game.json the run in progress.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic;

public struct UpgradeTier { public UpgradeType upgradeType; public int tier; }

public struct StoredResource { public ResourceType resourceType; public int quantity; }

/// <summary>A value type: callers copy it, change the copy and assign it back.</summary>
public struct PersistentSaveData
{
    public int RunCount, Tier, CurrentQuotaTarget, CurrentQuotaProgress, DataPoints, TotalDataPoints;
    public bool HasCompletedDemo;
    public Il2List.List<UpgradeTier> UpgradeTiers;
    public Il2List.List<StoredResource> MainContainerOutputStorage;
}

/// <summary>The run in progress, written while it lasts and deleted by the Computer's results.</summary>
internal class GameFile
{
    public int seed;
    public float timer;
    public bool ended;
    public int[] dug = new int[0];            // x0, y0, x1, y1, ... of the broken tiles
    public List<StoredResource> inventory = new();
    public int level = 1;
    public float xp;
    public float x, y;
}

public static class SaveSystem
{
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(), new ListConverter<UpgradeTier>(), new ListConverter<StoredResource>() },
    };

    private static string PathOf(string file) => Path.Combine(Application.persistentDataPath ?? "", file);
    private static string ProgressPath => PathOf("progress.json");
    private static string GamePath => PathOf("game.json");

    public static bool ExistGameFile() => File.Exists(GamePath);
    public static bool HasSavedProgress() => File.Exists(ProgressPath);

    /// <summary>The saved progress, or a new game (tier 1, no run yet) when there is none.</summary>
    public static PersistentSaveData LoadProgress()
    {
        var data = HasSavedProgress()
            ? JsonSerializer.Deserialize<PersistentSaveData>(File.ReadAllText(ProgressPath), Options)
            : new PersistentSaveData { Tier = 1 };
        // Files written by others (practice saves) may leave parts out: fill them in.
        if (data.Tier < 1) data.Tier = 1;
        if (data.CurrentQuotaTarget <= 0) data.CurrentQuotaTarget = ComputerManager.QuotaFor(data.Tier);
        data.MainContainerOutputStorage ??= new Il2List.List<StoredResource>();
        data.UpgradeTiers ??= new Il2List.List<UpgradeTier>();
        foreach (var type in (UpgradeType[])System.Enum.GetValues(typeof(UpgradeType)))
            if (!data.UpgradeTiers.Any(t => t.upgradeType == type))
                data.UpgradeTiers.Add(new UpgradeTier { upgradeType = type });
        return data;
    }

    public static void SaveProgress(PersistentSaveData data) => Write(ProgressPath, JsonSerializer.Serialize(data, Options));

    public static void DeleteAll()
    {
        File.Delete(ProgressPath);
        File.Delete(GamePath);
    }

    internal static GameFile LoadGameFile() =>
        ExistGameFile() ? JsonSerializer.Deserialize<GameFile>(File.ReadAllText(GamePath), Options) : null;

    internal static void SaveGameFile(GameFile file) => Write(GamePath, JsonSerializer.Serialize(file, Options));

    internal static void DeleteGameFile() => File.Delete(GamePath);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, text);
    }

    // The Il2Cpp list is not a collection System.Text.Json knows: it goes through an array.
    private sealed class ListConverter<T> : JsonConverter<Il2List.List<T>>
    {
        public override Il2List.List<T> Read(ref Utf8JsonReader reader, System.Type type, JsonSerializerOptions options)
        {
            var list = new Il2List.List<T>();
            foreach (var item in JsonSerializer.Deserialize<T[]>(ref reader, options) ?? new T[0]) list.Add(item);
            return list;
        }

        public override void Write(Utf8JsonWriter writer, Il2List.List<T> value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value.ToArray(), options);
    }
}
