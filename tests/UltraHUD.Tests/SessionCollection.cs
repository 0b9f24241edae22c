using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

/// <summary>
/// Tests that change Session or the local data folder run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SessionCollection
{
    public const string Name = "Session";
}

/// <summary>
/// Points the user's local application data at an empty folder and resets Session.
/// </summary>
public sealed class TempDataHome : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempDataHome()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Session.Token = "";
        Session.License = 0;
        Session.UserId = 0;
        Session.LicenseValidUntil = "";
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("ultrahud-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Session.License = 0;
        Session.LicenseValidUntil = "";
        Directory.Delete(Folder, true);
    }
}
