// Stand-in for the SpiGet API (/spiget/v2/): categories, resource lists paged through X-* headers,
// search, one resource and its download.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Spiget
	{
		public static void MapSpiget(this WebApplication app, Func<JsonNode> catalogue)
		{
			var api = app.MapGroup("/spiget/v2");
			api.MapGet("/categories", () => Results.Json(catalogue()["categories"]));
			api.MapGet("/resources", (HttpResponse res, int page, int size, string? sort) =>
			{
				var all = catalogue()["resources"].Items();
				if (!string.IsNullOrEmpty(sort))
				{
					string field = sort.TrimStart('-');
					all = sort.StartsWith('-')
						? all.OrderByDescending(r => (double?)r[field] ?? 0)
						: all.OrderBy(r => (double?)r[field] ?? 0);
				}
				return Paged(res, all, page, size);
			});
			api.MapGet("/categories/{id}/resources", (HttpResponse res, string id, int page, int size) =>
				Paged(res, catalogue()["resources"].Items().Where(r => r["category"]?["id"]?.ToString() == id), page, size));
			api.MapGet("/search/resources/{term}", (HttpResponse res, string term, int page, int size) =>
				Paged(res, catalogue()["resources"].Items().Where(r => r["name"].Matches(term)), page, size));
			api.MapGet("/resources/{id}", (string id) => Find(catalogue(), id) is { } r ? Results.Json(r) : Results.NotFound());
			api.MapGet("/resources/{id}/download", (string id) => Find(catalogue(), id) is { } r
				? StoreApiServer.Download("download" + r["file"]!["type"], r["name"]!.ToString(), r["version"]!["uuid"]!.ToString())
				: Results.NotFound());
		}

		private static JsonObject? Find(JsonNode catalogue, string id) =>
			catalogue["resources"].Items().FirstOrDefault(r => r["id"]!.ToString() == id);

		private static IResult Paged(HttpResponse res, IEnumerable<JsonObject> all, int page, int size)
		{
			var list = all.ToList();
			res.Headers["X-Total"] = list.Count.ToString();
			res.Headers["X-Page-Size"] = size.ToString();
			res.Headers["X-Page-Index"] = page.ToString();
			return Results.Json(list.Page(page * size, size));
		}
	}
}
