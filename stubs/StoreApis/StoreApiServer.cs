// Stand-in for the remote store APIs (SpiGet, Modrinth, Hangar, CurseForge, Steam Web API): one small
// web server with a path prefix per API, answering from a catalogue that is read on every request.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class StoreApiServer
	{
		public static WebApplication Create(string url, string cataloguePath)
		{
			var builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls(url);
			var app = builder.Build();
			JsonNode Catalogue(string api) => JsonNode.Parse(File.ReadAllText(cataloguePath))![api]!;
			app.MapSpiget(() => Catalogue("spiget"));
			app.MapModrinth(() => Catalogue("modrinth"));
			app.MapHangar(() => Catalogue("hangar"));
			app.MapCurseForge(() => Catalogue("curseforge"));
			app.MapSteam(() => Catalogue("steam"));
			return app;
		}

		/// <summary>The items of the array, as objects.</summary>
		public static IEnumerable<JsonObject> Items(this JsonNode? array) => array?.AsArray().Select(n => n!.AsObject()) ?? [];

		/// <summary>Case-insensitive substring match; an empty term matches nothing.</summary>
		public static bool Matches(this JsonNode? text, string? term) =>
			!string.IsNullOrEmpty(term) && text?.ToString().Contains(term, StringComparison.OrdinalIgnoreCase) == true;

		/// <summary>One page: a copy of the items from offset, at most limit of them.</summary>
		public static JsonArray Page(this IEnumerable<JsonObject> items, int offset, int limit) =>
			new(items.Skip(offset).Take(limit).Select(i => i.DeepClone()).ToArray());

		/// <summary>The address of this server as the request reached it, e.g. http://127.0.0.1:5080.</summary>
		public static string Origin(this HttpRequest request) => $"{request.Scheme}://{request.Host}";

		/// <summary>
		/// A download built from a catalogue entry: a jar is a zip holding a plugin.yml with the name and
		/// version; a zip holds such a jar, named after the entry, and a folder lib/ with a library jar
		/// that every zip carries.
		/// </summary>
		public static IResult Download(string fileName, string name, string version)
		{
			if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
				return Results.File(Jar(name, version), "application/java-archive", fileName);
			return Results.File(Archive(zip =>
			{
				Add(zip, name + ".jar", Jar(name, version));
				Add(zip, "lib/SharedLib.jar", Jar("SharedLib", "1.0"));
			}), "application/zip", fileName);
		}

		private static byte[] Jar(string name, string version) =>
			Archive(zip => Add(zip, "plugin.yml", Encoding.UTF8.GetBytes($"name: {name}\nversion: {version}\n")));

		private static byte[] Archive(Action<ZipArchive> fill)
		{
			var stream = new MemoryStream();
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) fill(zip);
			return stream.ToArray();
		}

		private static void Add(ZipArchive zip, string path, byte[] content)
		{
			using var entry = zip.CreateEntry(path).Open();
			entry.Write(content);
		}
	}
}
