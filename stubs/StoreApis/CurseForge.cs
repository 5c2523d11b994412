// PLACEHOLDER: stand-in for the CurseForge API, to be written.
using System.Text.Json.Nodes;

namespace StoreApis
{
	public static class CurseForge
	{
		public static void MapCurseForge(this WebApplication app, Func<JsonNode> catalogue)
		{
		}
	}
}
