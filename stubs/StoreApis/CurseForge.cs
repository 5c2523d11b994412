// Stand-in for the CurseForge API (/curseforge/v1/, keyed by x-api-key): a game's categories, mod search
// paged by item offset, one mod; and the CDN that serves the files (/curseforge/cdn/, no key).
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class CurseForge
	{
		public static void MapCurseForge(this WebApplication app, Func<JsonNode> catalogue)
		{
			// Like the real service: any non-empty key will do, a call without one is refused.
			var api = app.MapGroup("/curseforge/v1").AddEndpointFilter(async (ctx, next) =>
				string.IsNullOrEmpty(ctx.HttpContext.Request.Headers["x-api-key"]) ? Results.StatusCode(403) : await next(ctx));
			api.MapGet("/categories", (int gameId) =>
				Results.Json(new JsonObject { ["data"] = catalogue()["categories"].Items().Where(c => (int)c["gameId"]! == gameId).Page(0, int.MaxValue) }));
			api.MapGet("/mods/search", (HttpRequest req, int gameId, int index, int pageSize, string? categoryId, string? searchFilter, string? sortOrder) =>
			{
				var mods = Mods(catalogue(), req).Where(m => (int)m["gameId"]! == gameId
					&& (categoryId is null || m["categories"].Items().Any(c => c["id"]!.ToString() == categoryId))
					&& (searchFilter is null || m["name"].Matches(searchFilter)));
				// Popularity (sortField=2) is stood in for by the download count.
				var list = (sortOrder == "desc" ? mods.OrderByDescending(Downloads) : mods.OrderBy(Downloads)).ToList();
				var page = list.Page(index, pageSize);
				return Results.Json(new JsonObject
				{
					["data"] = page,
					["pagination"] = new JsonObject { ["index"] = index, ["pageSize"] = pageSize, ["resultCount"] = page.Count, ["totalCount"] = list.Count },
				});
			});
			api.MapGet("/mods/{id}", (HttpRequest req, string id) => Mods(catalogue(), req).FirstOrDefault(m => m["id"]!.ToString() == id) is { } m
				? Results.Json(new JsonObject { ["data"] = m.DeepClone() })
				: Results.NotFound());
			app.MapGet("/curseforge/cdn/{fileId}/{fileName}", (HttpRequest req, string fileId, string fileName) =>
				Mods(catalogue(), req).SelectMany(m => m["latestFiles"].Items().Select(f => (m, f)))
					.FirstOrDefault(x => x.f["id"]!.ToString() == fileId && x.f["fileName"]!.ToString() == fileName && x.f["downloadUrl"] is not null) is ({ } m, { } f)
				? StoreApiServer.Download(fileName, m["name"]!.ToString(), f["displayName"]!.ToString())
				: Results.NotFound());
		}

		private static double Downloads(JsonObject mod) => (double)mod["downloadCount"]!;

		/// <summary>
		/// The mods, each file given its download address here, unless the catalogue lists it with
		/// "downloadUrl": null (the author allows no third-party download).
		/// </summary>
		private static IEnumerable<JsonObject> Mods(JsonNode catalogue, HttpRequest req) =>
			catalogue["mods"].Items().Select(m =>
			{
				foreach (var f in m["latestFiles"].Items().Where(f => !f.ContainsKey("downloadUrl")))
					f["downloadUrl"] = $"{req.Origin()}/curseforge/cdn/{f["id"]}/{f["fileName"]}";
				return m;
			});
	}
}
