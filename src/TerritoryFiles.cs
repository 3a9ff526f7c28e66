/*
 * Reads territory definitions from one-section .cfg files and writes changed keys back into them.
 * Load parses each file into a Land, moves enabled territories that are too large into Skipped,
 * and rejects duplicate IDs or too many territories. Save edits only the named keys in the file's
 * existing text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Territory;

internal static class TerritoryFiles {
  /// <summary>Largest affected side in metres.</summary>
  internal static float MaxTerritorySize = 500f;

  internal static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "Territory");

  internal static readonly List<string> Skipped = new();

  /// <param name="directory">Where to look; null = <c>Folder</c>.</param>
  internal static List<Land> Load(string? directory = null) {
    string folder = directory ?? Folder;
    Directory.CreateDirectory(folder);
    List<Land> lands = new();
    // Skipped is shared and reset on each call, so it holds messages from the latest load only.
    Skipped.Clear();
    // Ordinal sorting keeps the load order independent of filesystem and culture.
    foreach (string path in Directory.GetFiles(folder, "*.cfg").OrderBy(p => p, StringComparer.Ordinal)) {
      Land land = Parse(path);
      // Disabled territories are kept whatever their size, and skipped files are never checked for
      // duplicate IDs.
      if (land.Enabled && land.AffectedSide > MaxTerritorySize) {
        Skipped.Add($"{path}: territory ignored, affected area side {Meters(land.AffectedSide)} m exceeds " +
                    $"MaxTerritorySize {Meters(MaxTerritorySize)} m (Size + 2 x the larger of " +
                    $"ProtectionBorderWidth and GroundSlopeWidth).");
        continue;
      }
      if (lands.Any(t => t.ID == land.ID))
        throw new FormatException($"Duplicate territory ID: {land.ID}");
      lands.Add(land);
    }
    // Counted after skipping, so only loaded territories count toward the limit.
    if (lands.Count > Schema.MaxTerritories)
      throw new FormatException($"Maximum {Schema.MaxTerritories} territories supported.");
    return lands;
  }

  /// <summary>Throws instead of guessing: a silently wrong region is worse than none.</summary>
  private static Land Parse(string path) {
    Land land = new Land { FilePath = path };
    int line = 0;
    foreach (string raw in File.ReadAllLines(path)) {
      line++;
      string text = raw.Trim();
      if (text.Length == 0 || text.StartsWith("#") || text.StartsWith(";")) continue;
      if (text.StartsWith("[") && text.EndsWith("]")) {
        // An empty header [] leaves ID empty, so every following key fails as an invalid entry.
        if (land.ID.Length > 0) throw new FormatException($"{path}: exactly one territory section is allowed.");
        land.ID = text.Substring(1, text.Length - 2);
        continue;
      }
      int at = text.IndexOf('=');
      // Rejects keys before the section, lines without '=', and lines with an empty key such as
      // =5.
      if (land.ID.Length == 0 || at <= 0) throw new FormatException($"{path}:{line}: invalid entry.");
      string key = text.Substring(0, at).Trim();
      if (land.Values.ContainsKey(key)) throw new FormatException($"{path}:{line}: duplicate {key}");
      land.Values.Add(key, text.Substring(at + 1).Trim());
    }
    try { land.Validate(); }
    catch (Exception error) { throw new FormatException($"{path}: {error.Message}", error); }
    return land;
  }

  private static string Meters(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

  /// <summary>Rewrites keys in place via temp file + atomic replace; comments, spacing and order are kept.</summary>
  internal static void Save(Land land, params string[] keys) {
    string text = File.ReadAllText(land.FilePath);
    foreach (string key in keys.Distinct(StringComparer.Ordinal)) {
      // Matches every line assigning this key at any indentation, so all copies are rewritten and
      // line endings are left unchanged.
      Regex entry = new($@"(?m)^[ \t]*{Regex.Escape(key)}[ \t]*=[^\r\n]*");
      string replacement = $"{key} = {land.Values[key]}";
      // A missing key is appended at the end after trailing whitespace is trimmed.
      text = entry.IsMatch(text)
        ? entry.Replace(text, _ => replacement)
        : text.TrimEnd(Array.Empty<char>()) + Environment.NewLine + replacement + Environment.NewLine;
    }
    string temp = land.FilePath + ".tmp";
    File.WriteAllText(temp, text, new UTF8Encoding(false));
    File.Replace(temp, land.FilePath, null);
  }
}
