// Stand-in for the Steam Web API's Workshop calls (/steam/IPublishedFileService/): QueryFiles (popular or
// search, paged) and GetDetails, both refused without key=, and the items' files (/steam/ugc/), which the
// real API serves from its own file host.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Steam
	{
		public static void MapSteam(this WebApplication app, Func<JsonNode> catalogue)
		{
			var api = app.MapGroup("/steam");
			api.MapGet("/IPublishedFileService/QueryFiles/v1/", (HttpRequest req, string? key, string appid, int query_type, string? search_text, int page, int numperpage) =>
			{
				if (string.IsNullOrEmpty(key))
					return Results.StatusCode(403);
				var items = catalogue()["items"].Items().Where(i => i["consumer_appid"]!.ToString() == appid);
				// 9: most subscribed first; 12: text search over title and description.
				items = query_type switch
				{
					9 => items.OrderByDescending(i => (long)i["lifetime_subscriptions"]!),
					12 => items.Where(i => i["title"].Matches(search_text) || i["short_description"].Matches(search_text)),
					_ => null
				};
				if (items is null)
					return Results.BadRequest();
				var list = items.ToList();
				return Response(new() { ["total"] = list.Count, ["publishedfiledetails"] = Details(req, list.Page((page - 1) * numperpage, numperpage)) });
			});
			api.MapGet("/IPublishedFileService/GetDetails/v1/", (HttpRequest req, string? key) =>
			{
				if (string.IsNullOrEmpty(key))
					return Results.StatusCode(403);
				string? id = req.Query["publishedfileids[0]"];
				// As the real API does, an unknown id is answered with an item whose result is 9 (not found).
				var found = Find(catalogue(), id);
				var items = found is null ? new JsonArray(new JsonObject { ["publishedfileid"] = id, ["result"] = 9 }) : Details(req, new[] { found }.Page(0, 1));
				return Response(new() { ["publishedfiledetails"] = items });
			});
			api.MapGet("/ugc/{id}", (string id) => Find(catalogue(), id) is { } i && i["filename"] is { } name
				? StoreApiServer.Download(name.ToString(), i["title"]!.ToString(), i["time_updated"]!.ToString())
				: Results.NotFound());
		}

		private static JsonObject? Find(JsonNode catalogue, string? id) =>
			catalogue["items"].Items().FirstOrDefault(i => i["publishedfileid"]!.ToString() == id);

		/// <summary>Found items: result 1 (OK), and an absolute file_url back to this server for those with a file.</summary>
		private static JsonArray Details(HttpRequest req, JsonArray items)
		{
			foreach (var i in items)
			{
				i!["result"] = 1;
				if (i["filename"] is not null)
					i["file_url"] = $"{req.Origin()}/steam/ugc/{i["publishedfileid"]}";
			}
			return items;
		}

		private static IResult Response(JsonObject response) => Results.Json(new JsonObject { ["response"] = response });
	}
}
