// Stand-in for the Hangar API (/hangar/api/v1/): a platform's projects paged by limit and offset
// (most downloaded, by category, or searched), one project, its versions for a platform, and their downloads.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Hangar
	{
		public static void MapHangar(this WebApplication app, Func<JsonNode> catalogue)
		{
			var api = app.MapGroup("/hangar/api/v1");
			api.MapGet("/projects", (int limit, int offset, string platform, string? sort, string? category, string? q) =>
			{
				var c = catalogue();
				// As on Hangar, a project is listed for a platform only when it has a version for it.
				var all = c["projects"].Items().Where(p => Versions(c, Slug(p), platform).Any());
				if (category != null)
					all = all.Where(p => p["category"]?.ToString() == category);
				if (q != null)
					all = all.Where(p => p["name"].Matches(q));
				if (sort == "-downloads")
					all = all.OrderByDescending(p => (long)p["stats"]!["downloads"]!);
				return Paged(all, limit, offset);
			});
			api.MapGet("/projects/{slug}", (string slug) => Find(catalogue(), slug) is { } p ? Results.Json(p) : Results.NotFound());
			api.MapGet("/projects/{slug}/versions", (HttpRequest req, string slug, int limit, int offset, string platform) =>
			{
				var c = catalogue();
				return Find(c, slug) is null ? Results.NotFound() : Paged(Versions(c, slug, platform), limit, offset,
					v => v["downloads"]![platform]!["downloadUrl"] = $"{req.Origin()}/hangar/api/v1/projects/{Uri.EscapeDataString(slug)}/versions/{Uri.EscapeDataString(v["name"]!.ToString())}/{platform}/download");
			});
			api.MapGet("/projects/{slug}/versions/{name}/{platform}/download", (string slug, string name, string platform) =>
			{
				var c = catalogue();
				return Find(c, slug) is { } p && Versions(c, slug, platform).FirstOrDefault(v => v["name"]!.ToString() == name) is { } v
					? StoreApiServer.Download(v["downloads"]![platform]!["fileInfo"]!["name"]!.ToString(), p["name"]!.ToString(), name)
					: Results.NotFound();
			});
		}

		private static string Slug(JsonObject project) => project["namespace"]!["slug"]!.ToString();

		private static JsonObject? Find(JsonNode catalogue, string slug) =>
			catalogue["projects"].Items().FirstOrDefault(p => Slug(p) == slug);

		/// <summary>The project's versions with a download for the platform, newest first as the catalogue lists them.</summary>
		private static IEnumerable<JsonObject> Versions(JsonNode catalogue, string slug, string platform) =>
			catalogue["versions"]?[slug].Items().Where(v => v["downloads"]?[platform] != null) ?? [];

		/// <summary>One page with Hangar's pagination; fill completes each item of the page.</summary>
		private static IResult Paged(IEnumerable<JsonObject> all, int limit, int offset, Action<JsonObject>? fill = null)
		{
			var list = all.ToList();
			var page = list.Page(offset, limit);
			foreach (var item in page)
				fill?.Invoke(item!.AsObject());
			return Results.Json(new JsonObject
			{
				["pagination"] = new JsonObject { ["limit"] = limit, ["offset"] = offset, ["count"] = list.Count },
				["result"] = page
			});
		}
	}
}
