using System;
using System.IO;
using System.Text.Json;

namespace Commerce.Desktop;

/// <summary>
/// The portal that this installation belongs to: its origin, and its desktop update feed, which
/// must lie on that origin since PortalDownloader refuses anything else.
/// </summary>
internal sealed record TenantProfile(Uri Server, string UpdateUrl)
{
    /// <summary>Reads tenant.json beside the program.</summary>
    public static TenantProfile Load() =>
        JsonSerializer.Deserialize<TenantProfile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tenant.json")))!;
}
