// PLACEHOLDER: stand-in for the Steam API, to be written.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Steam
	{
		public static void MapSteam(this WebApplication app, Func<JsonNode> catalogue)
		{
		}
	}
}
