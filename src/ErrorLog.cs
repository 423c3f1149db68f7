using System;
using System.IO;

namespace Commerce.Desktop;

/// <summary>
/// Appends time-stamped entries to error.log in the data folder.
/// </summary>
internal static class ErrorLog
{
    /// <summary>Its callers are catch blocks, so a failure to write the log is swallowed.</summary>
    public static void Write(string message)
    {
        try
        {
            var folder = Directory.CreateDirectory(AppInfo.DataFolder).FullName;
            File.AppendAllText(Path.Combine(folder, "error.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    /// <summary>Writes the exception's full text, stack trace and inner exceptions included.</summary>
    public static void Write(Exception ex) => Write(ex.ToString());
}
