/*
 * Keeps one model name per AI provider in a small text file named after the provider, under local
 * application data unless a folder is passed; Load returns an empty string for anything missing or
 * invalid, and Save replaces the file through a temporary copy.
 */
namespace CommunicationSimulator;

/// <summary>Persists the exact user-selected per-provider model string for later sessions.</summary>
public static class AiModelPreferences
{
    private static string FilePath(AiProvider provider, string? folder) => Path.Combine(folder ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommunicationSimulatorSuite", "AIModels"),
        provider.ToString() + ".txt");

    public static string Load(AiProvider provider, string? folder = null)
    {
        string path = FilePath(provider, folder);
        // Files over 1000 bytes are never read, and a trimmed value over 200 characters or
        // containing control characters also gives an empty string, matching what Save accepts.
        if (!File.Exists(path) || new FileInfo(path).Length > 1000) return "";
        string value = File.ReadAllText(path).Trim();
        return value.Length <= 200 && !value.Any(char.IsControl) ? value : "";
    }

    public static void Save(AiProvider provider, string? value, string? folder = null)
    {
        value = value?.Trim();
        // Reject invalid candidates without clearing the last accepted value.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Any(char.IsControl)) return;
        string path = FilePath(provider, folder);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The old file is replaced only after the new text is fully written, and finally removes
        // the temp file if writing or moving fails.
        try { File.WriteAllText(temp, value); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
