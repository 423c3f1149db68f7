namespace Commerce.Desktop;

/// <summary>
/// Which of the portal's two apps this is.
/// </summary>
internal enum TenantApp
{
    Verwaltung,
    /// <summary>
    /// The names are part of the code's vocabulary and are kept as they stand.
    /// </summary>
    Bestellen,
}
