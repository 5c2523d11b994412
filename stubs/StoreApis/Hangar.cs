// PLACEHOLDER: stand-in for the Hangar API, to be written.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class Hangar
	{
		public static void MapHangar(this WebApplication app, Func<JsonNode> catalogue)
		{
		}
	}
}
