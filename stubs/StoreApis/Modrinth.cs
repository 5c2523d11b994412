// Stand-in for the Modrinth API (/modrinth/v2/): tag lists, search with facets, one project, its
// versions filtered by loader and game version, and the version files' downloads.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Modrinth
	{
		public static void MapModrinth(this WebApplication app, Func<JsonNode> catalogue)
		{
			var api = app.MapGroup("/modrinth/v2");
			api.MapGet("/tag/category", () => Results.Json(catalogue()["categories"]));
			api.MapGet("/tag/game_version", () => Results.Json(catalogue()["game_versions"]));
			api.MapGet("/tag/loader", () => Results.Json(catalogue()["loaders"]));
			api.MapGet("/search", (string? query, string facets, string index, int offset, int limit) =>
			{
				// Each inner array of "key:value" facets needs one of its facets to match, and every
				// inner array must.
				var all = catalogue()["projects"].Items()
					.Where(p => string.IsNullOrEmpty(query) || p["title"].Matches(query) || p["description"].Matches(query))
					.Where(p => JsonSerializer.Deserialize<string[][]>(facets)!.All(any => any.Any(f => Facet(p, f.Split(':', 2)))));
				if (index == "downloads")
					all = all.OrderByDescending(p => (long)p["downloads"]!);
				var list = all.Select(Hit).ToList();
				return Results.Json(new JsonObject { ["hits"] = list.Page(offset, limit), ["offset"] = offset, ["limit"] = limit, ["total_hits"] = list.Count });
			});
			api.MapGet("/project/{id}", (string id) =>
			{
				if (Find(catalogue(), id)?.DeepClone() is not JsonObject project)
					return Results.NotFound();
				project.Remove("versions");
				return Results.Json(project);
			});
			api.MapGet("/project/{id}/version", (HttpRequest req, string id, string? loaders, string? game_versions) =>
			{
				if (Find(catalogue(), id) is not { } project)
					return Results.NotFound();
				string[]? acceptedLoaders = loaders is null ? null : JsonSerializer.Deserialize<string[]>(loaders);
				string[]? acceptedVersions = game_versions is null ? null : JsonSerializer.Deserialize<string[]>(game_versions);
				var versions = project["versions"].Items()
					.Where(v => Accepts(v["loaders"], acceptedLoaders) && Accepts(v["game_versions"], acceptedVersions))
					.Select(v => v.DeepClone().AsObject()).ToArray();
				foreach (var v in versions)
					foreach (var file in v["files"].Items())
						file["url"] = $"{req.Origin()}/modrinth/cdn/data/{id}/versions/{v["id"]}/{file["filename"]}";
				return Results.Json(new JsonArray(versions));
			});
			app.MapGet("/modrinth/cdn/data/{id}/versions/{version}/{file}", (string id, string version, string file) =>
				Find(catalogue(), id) is { } project
				&& project["versions"].Items().FirstOrDefault(v => v["id"]!.ToString() == version) is { } v
				&& v["files"].Items().Any(f => f["filename"]!.ToString() == file)
					? StoreApiServer.Download(file, project["title"]!.ToString(), v["version_number"]!.ToString())
					: Results.NotFound());
		}

		private static JsonObject? Find(JsonNode catalogue, string id) =>
			catalogue["projects"].Items().FirstOrDefault(p => p["id"]!.ToString() == id);

		private static IEnumerable<string> Strings(this JsonNode? array) => array?.AsArray().Select(n => n!.ToString()) ?? [];

		/// <summary>An absent list of accepted values accepts every version.</summary>
		private static bool Accepts(JsonNode? values, string[]? accepted) => accepted is null || values.Strings().Intersect(accepted).Any();

		/// <summary>Whether the project has the facet's value; as on Modrinth, categories include its versions' loaders.</summary>
		private static bool Facet(JsonObject p, string[] facet) => (facet[0] switch
		{
			"categories" => p["categories"].Strings().Concat(p["versions"].Items().SelectMany(v => v["loaders"].Strings())),
			"versions" => p["versions"].Items().SelectMany(v => v["game_versions"].Strings()),
			_ => [p[facet[0]]?.ToString() ?? ""]
		}).Contains(facet[1]);

		/// <summary>A project as search lists it: the id named project_id.</summary>
		private static JsonObject Hit(JsonObject p)
		{
			var hit = new JsonObject { ["project_id"] = p["id"]!.ToString() };
			foreach (string key in new[] { "slug", "title", "description", "author", "categories", "downloads", "icon_url" })
				hit[key] = p[key]?.DeepClone();
			return hit;
		}
	}
}
