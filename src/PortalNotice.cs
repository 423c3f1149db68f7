/*
 * Carries one notice as an immutable record compared by value.
 */
namespace Commerce.Desktop;

/// <summary>
/// Link is the only member declared nullable.
/// </summary>
internal sealed record PortalNotice(string Id, string Type, string Title, string Body, string? Link, DateTimeOffset CreatedAt);
