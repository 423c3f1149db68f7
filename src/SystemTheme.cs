using System.Windows;

namespace Commerce.Desktop;

/// <summary>
/// Windows' display settings as WPF reports them.
/// </summary>
internal static class SystemTheme
{
    /// <summary>Whether Windows' "show animations" setting is on.</summary>
    public static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;
}
