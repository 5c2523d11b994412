using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using ModuleShared;
using StoreApis;
using Unity;

namespace StorePlugin.Tests;

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>
/// The stand-in API server on 127.0.0.1, started once for every test, reading a copy of the
/// catalogue that tests may edit; the stores are pointed at it and given keys.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
	public string CataloguePath { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "catalogue.json");
	private WebApplication server = null!;

	public async Task InitializeAsync()
	{
		File.Copy(Path.Combine(AppContext.BaseDirectory, "catalogue.json"), CataloguePath);
		server = StoreApiServer.Create("http://127.0.0.1:0", CataloguePath);
		await server.StartAsync();
		string origin = server.Urls.First();
		Environment.SetEnvironmentVariable("SPIGET_API_URL", origin + "/spiget/v2/");
		Environment.SetEnvironmentVariable("MODRINTH_API_URL", origin + "/modrinth/v2/");
		Environment.SetEnvironmentVariable("HANGAR_API_URL", origin + "/hangar/api/v1/");
		Environment.SetEnvironmentVariable("CURSEFORGE_API_URL", origin + "/curseforge/v1/");
		Environment.SetEnvironmentVariable("STEAM_API_URL", origin + "/steam/");
		Environment.SetEnvironmentVariable("CURSEFORGE_API_KEY", "test-key");
		Environment.SetEnvironmentVariable("STEAM_WEB_API_KEY", "test-key");
	}

	public Task DisposeAsync() => server.StopAsync();

	/// <summary>Edits the catalogue, e.g. to publish a new version, until the result is disposed.</summary>
	public IDisposable Edit(Action<JsonNode> edit)
	{
		string before = File.ReadAllText(CataloguePath);
		var catalogue = JsonNode.Parse(before)!;
		edit(catalogue);
		File.WriteAllText(CataloguePath, catalogue.ToJsonString());
		return new Restore(() => File.WriteAllText(CataloguePath, before));
	}

	private sealed class Restore(Action restore) : IDisposable
	{
		public void Dispose() => restore();
	}

	/// <summary>Does the host's part: builds its container in a new folder, resolves PluginMain and starts it.</summary>
	internal async Task<TestHost> StartAsync(bool controller = false)
	{
		string dir = Directory.CreateTempSubdirectory().FullName;
		IApplicationWrapper app = controller ? new CompositeServerStatus(dir) : new GameInstanceApplication(dir);
		var container = Host.CreateContainer(app);
		var plugin = container.Resolve<PluginMain>();
		var web = (WebMethods)await plugin.InitAsync();
		await plugin.PostInitAsync();
		return new TestHost(dir, plugin, web, (RunningTasksManager)container.Resolve<IRunningTasksManager>(),
			(FeatureManager)container.Resolve<IFeatureManager>());
	}
}

internal sealed record TestHost(string Dir, PluginMain Plugin, WebMethods Web, RunningTasksManager Tasks, FeatureManager Features)
{
	/// <summary>Waits for the task and every other task started meanwhile to end.</summary>
	public async Task<RunningTask> Ended(Task<RunningTask> started)
	{
		var task = await started;
		await Tasks.WaitForAllAsync();
		return task;
	}

	public bool Has(params string[] path) => File.Exists(Path.Combine([Dir, .. path]));
}
