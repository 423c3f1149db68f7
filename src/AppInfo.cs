using System;
using System.IO;

namespace Commerce.Desktop;

/// <summary>
/// The program's version and its data folder.
/// </summary>
internal static class AppInfo
{
    /// <summary>The assembly's version as the project file sets it, e.g. "1.0.0".</summary>
    public static string VersionText { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Bestellportal under the user's local application data, holding gate.json and error.log.
    /// It is looked up on every use.
    /// </summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bestellportal");
}
