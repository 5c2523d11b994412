/*
 * Holds the plugin's saved configuration. The store section lists the active stores as enum
 * values, and ActiveStoreTypes maps each one to the store class that PluginMain creates. The
 * section also holds an install option and filter selections keyed by string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
	public class Settings : SettingStore
	{
		[WriteAsString]
		public enum AvailableStore
		{
			None,
			Minecraft_SpiGet,
			Minecraft_Modrinth,
			Minecraft_Hangar,
			CurseForge,
			Steam_Workshop,
			AmpThemesStore
		}

		[Description("External Services")]
		[System.Configuration.SettingsGroupName("Store (Beta):shopping_bag")]
		public new class StoreSettings : SettingSectionStore
		{
			public bool ShutdownAppBeforeInstall = false;

			/// <summary>
			/// Evaluated lazily on each enumeration. A None entry throws only when it is reached,
			/// so [Minecraft_Modrinth, None] yields ModrinthStore and then throws.
			/// </summary>
			internal IEnumerable<Type> ActiveStoreTypes => ActiveStores
				.Select(store => store switch
				{
					AvailableStore.Minecraft_SpiGet 		=>  typeof(Stores.SpigetStore),
					AvailableStore.Minecraft_Modrinth 		=>  typeof(Stores.ModrinthStore),
					AvailableStore.Minecraft_Hangar 		=>  typeof(Stores.PaperHangarStore),
					AvailableStore.CurseForge 				=>  typeof(Stores.CurseForgeStore),
					AvailableStore.AmpThemesStore 			=> 	typeof(Stores.AmpThemesStore),
					AvailableStore.Steam_Workshop 			=>  typeof(Stores.SteamWorkshopStore),
					AvailableStore.None 					=> throw new NotImplementedException(),
					_ => throw new InvalidOperationException()
				})
				.Where(type => type != null);



			public List<AvailableStore> ActiveStores = new List<AvailableStore>();

			public class StoreEntryFilterSelections
			{
				public Dictionary<string, string> Selected = new();
			}

			public Dictionary<string, StoreEntryFilterSelections> StoreFilterSelections = new();
		}

		public StoreSettings Stores = new StoreSettings();
		
	}
}
