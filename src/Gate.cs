using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Commerce.Desktop;

/// <summary>
/// The portal's Basic login, from gate.json in the data folder: a JSON object mapping a portal
/// origin such as "https://portal.example.com" to {"UserName": "...", "Password": "..."}.
/// </summary>
internal static class Gate
{
    private sealed record Login(string UserName, string Password);

    /// <summary>
    /// Reads the file on every call, so a changed login counts from the next update check. Null
    /// where the file is missing or has no entry for the server's origin.
    /// </summary>
    public static NetworkCredential? Current(Uri server)
    {
        var file = Path.Combine(AppInfo.DataFolder, "gate.json");
        if (!File.Exists(file)) return null;
        var logins = JsonSerializer.Deserialize<Dictionary<string, Login>>(File.ReadAllText(file)) ?? new();
        var login = logins.FirstOrDefault(entry => PortalAddress.IsSameOrigin(server, entry.Key)).Value;
        return login is null ? null : new NetworkCredential(login.UserName, login.Password);
    }
}
