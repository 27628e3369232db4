namespace OsTerm.App;

/// <summary>The version shown in About and compared by the update check.</summary>
internal static class ApplicationInfo
{
    public static Version Version { get; } =
        typeof(ApplicationInfo).Assembly.GetName().Version ?? new Version(1, 0);
}
