using System.IO;
using System.Text.Json;

namespace PellaRen.App.Services;

/// <summary>
/// Small user-level preferences. The only persisted value so far is the pinned Wi‑Fi
/// adapter — losing it silently reverts PellaRen to auto-selection.
/// </summary>
public static class UserSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PellaRen",
        "settings.json");

    private sealed class Data
    {
        public string? AdapterId { get; set; }
    }

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all yield empty Data, so the adapter reads as
    /// unset.
    /// </summary>
    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* corrupt settings shouldn't brick startup */ }
        return new();
    }

    private static void Save(Data d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best effort */ }
    }

    /// <summary>The adapter last chosen as the fan radio (persisted).</summary>
    public static Guid? AdapterId
    {
        // The file is reread on every access. A stored string that isn't a GUID reads as null.
        get => Guid.TryParse(Load().AdapterId, out var g) ? g : null;
        // Setting null stores null, which reads back as no adapter. A failed save is dropped
        // without notice.
        set { var d = Load(); d.AdapterId = value?.ToString(); Save(d); }
    }
}
