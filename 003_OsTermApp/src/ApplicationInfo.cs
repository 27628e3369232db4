using System.Reflection;

namespace OsTerm.App;

/// <summary>The product's name and the version the update check compares against.</summary>
internal static class ApplicationInfo
{
    public const string Product = "OSTerm";

    public static Version Version { get; } =
        typeof(ApplicationInfo).Assembly.GetName().Version ?? new Version(1, 0);
}
