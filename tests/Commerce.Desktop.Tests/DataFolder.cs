using System.Text.Json;

namespace Commerce.Desktop.Tests;

/// <summary>
/// Points the local application data at a new temporary folder through XDG_DATA_HOME, which .NET
/// reads on Linux, so that no real user folder is touched. Classes that use it share the
/// collection "data folder" and so never run at the same time.
/// </summary>
internal static class DataFolder
{
    public static void UseTemporary() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    public static void WriteGate(string origin, string userName, string password)
    {
        Directory.CreateDirectory(AppInfo.DataFolder);
        File.WriteAllText(Path.Combine(AppInfo.DataFolder, "gate.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { [origin] = new { UserName = userName, Password = password } }));
    }
}
