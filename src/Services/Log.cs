namespace Daltedor.Revit.Services;

/// <summary>
/// Appends one timestamped line per message to daltedor.log in the add-in's data folder.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message, Exception exception) => Write(LogLevel.Error, $"{message}: {exception}");

    private static void Write(LogLevel level, string message)
    {
        var line = $"{DateTimeOffset.UtcNow:O} [{level}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(PreferencesManager.DataFolder);
                File.AppendAllText(Path.Combine(PreferencesManager.DataFolder, "daltedor.log"), line);
            }
            catch (IOException)
            {
                // Another Revit session holds the file; the line is dropped rather than failing the caller.
            }
        }
    }
}
