// PLACEHOLDER: stand-in for the Modrinth API, to be written.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Modrinth
	{
		public static void MapModrinth(this WebApplication app, Func<JsonNode> catalogue)
		{
		}
	}
}
