/*
 * Holds the application's identity, its running version trimmed to three parts, and the per-user
 * local data folder.
 */
using System.IO;

namespace Peldera.Windows;

public static class AppInfo
{
    public const string ApplicationId = "com.peldera.player.windows";

    public static Version CurrentVersion =>
        Normalize(typeof(AppInfo).Assembly.GetName().Version!);

    public static string VersionName => CurrentVersion.ToString(3);

    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), 0);

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyvaVio");
}
