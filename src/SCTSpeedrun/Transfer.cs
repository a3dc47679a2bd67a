/*
 * Moves attempts between players as JSON files under RootDir. Export writes the chosen attempts
 * into an exports folder, and Import reads one file from the imports folder and merges its
 * attempts into Tracker.Data. Both fill in a missing player name and Steam id: on export from the
 * current Steam identity, on import from the file's header. Both end with Tracker.Save so these
 * changes persist. RootDir must be set before any of the paths are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SCTSpeedrun;

internal static class Transfer
{
    public static string RootDir;
    public static string ExportDir => Path.Combine(RootDir, "exports");
    public static string ImportDir => Path.Combine(RootDir, "imports");

    /// <summary>
    /// Attempts without a player are stamped in place with the current identity, so the change also
    /// appears in the local history and is saved below.
    /// </summary>
    public static string Export(IList<Attempt> attempts)
    {
        var player = PlayerIdentity.Name;
        ExportFile file = new()
        {
            modVersion = "2.4.1",
            exportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            player = player,
            steamId = PlayerIdentity.SteamId,
        };
        foreach (var attempt in attempts)
        {
            if (string.IsNullOrEmpty(attempt.player))
            {
                attempt.player = file.player;
                attempt.steamId = file.steamId;
            }
            file.attempts.Add(attempt);
        }

        Directory.CreateDirectory(ExportDir);
        // A single attempt is labelled by its mode and its total in the primary timing, with
        // colons and dots turned into dashes for the file name; several attempts are labelled by
        // their count. The timestamp separates exports made in different seconds.
        var label = attempts.Count == 1
            ? attempts[0].mode + "_" + Format.Time(attempts[0].Total(Plugin.PrimaryTiming.Value)).Replace(':', '-').Replace('.', '-')
            : $"{attempts.Count}-tentatives";
        var path = Path.Combine(ExportDir, $"{Sanitize(player)}_{label}_{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(file, Json.Options));
        Tracker.Save();
        return path;
    }

    public static string[] ImportFiles()
    {
        // Creating the folder means the first call returns an empty list and leaves a place to
        // drop files. Results are sorted by path.
        Directory.CreateDirectory(ImportDir);
        return Directory.GetFiles(ImportDir, "*.json").OrderBy(f => f).ToArray();
    }

    public static string Import(string path)
    {
        ExportFile file;
        try { file = JsonSerializer.Deserialize<ExportFile>(File.ReadAllText(path), Json.Options); }
        catch (Exception ex) { return "Fichier illisible : " + ex.Message; }

        if (file?.attempts == null || file.attempts.Count == 0)
            return "Aucune tentative dans ce fichier.";

        var added = 0;
        var skipped = 0;
        foreach (var attempt in file.attempts)
        {
            // Attempts with no id, or with an id already known, are skipped. This also catches a
            // duplicate within the same file, because each added attempt joins Data before the
            // next check.
            if (string.IsNullOrEmpty(attempt.id) || Tracker.Data.attempts.Any(a => a.id == attempt.id))
            {
                skipped++;
                continue;
            }
            // Imported attempts are flagged, which keeps Repair from changing them.
            attempt.imported = true;
            attempt.importedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (string.IsNullOrEmpty(attempt.player))
            {
                attempt.player = file.player;
                attempt.steamId = file.steamId;
            }
            Tracker.Data.attempts.Add(attempt);
            added++;
        }
        Tracker.Save();
        return $"{added} tentative(s) de {file.player} importée(s)" +
               (skipped > 0 ? $", {skipped} déjà présente(s)." : ".");
    }

    public static void OpenFolder(string dir)
    {
        // Created first so the explorer opens a folder that exists; a failed launch is only
        // logged.
        Directory.CreateDirectory(dir);
        try { Process.Start("explorer.exe", "\"" + dir + "\""); }
        catch (Exception ex) { Plugin.Logger.LogWarning($"Ouverture du dossier impossible : {ex.Message}"); }
    }

    /// <summary>
    /// Invalid file name characters and spaces become underscores; an empty name gives "joueur".
    /// </summary>
    private static string Sanitize(string value)
    {
        StringBuilder sb = new();
        foreach (var c in value)
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c);
        return sb.Length > 0 ? sb.ToString() : "joueur";
    }
}
