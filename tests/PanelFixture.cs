/*
 * Starts the panel server once for the Panel collection and removes its releases folder when the
 * collection ends. The server listens at the URL from ServiceConfiguration.Load, serves packages
 * under Packages, and is given the key in panel-key.pem.
 */
using Microsoft.AspNetCore.Builder;
using Peldera.Stubs.Panel;
using Peldera.Windows;

namespace CyvaVio.Tests;

/// <summary>The panel stand-in on the url of service.json, with a releases folder of the tests.</summary>
public sealed class PanelFixture : IAsyncLifetime
{
    public const string Packages = "https://localhost:5181";
    /// <summary>
    /// UpdateTests writes release zips straight into this folder.
    /// </summary>
    public string Releases { get; } = Directory.CreateTempSubdirectory().FullName;
    private readonly WebApplication app;

    public PanelFixture() => app = PanelServer.Create(ServiceConfiguration.Load().Url, Packages, Releases, Path.Combine(AppContext.BaseDirectory, "panel-key.pem"));

    public Task InitializeAsync() => app.StartAsync();
    public async Task DisposeAsync() { await app.DisposeAsync(); Directory.Delete(Releases, true); }
}

[CollectionDefinition("Panel")]
public sealed class PanelCollection : ICollectionFixture<PanelFixture>;
