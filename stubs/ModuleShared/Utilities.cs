// Stand-in for the host panel's SDK (assembly ModuleShared): caches, list helpers and file, download
// and process utilities.
using System.Diagnostics;
using System.IO.Compression;

namespace ModuleShared
{
	/// <summary>A value loaded on demand and loaded again once it is older than its lifetime.</summary>
	public class CachedValue<T>(Func<Task<T>> loader, bool loadInBackground, TimeSpan lifetime)
	{
		private T value = default!;
		private DateTime loadedAt = DateTime.MinValue;

		public async Task PopulateAsync()
		{
			value = await loader();
			loadedAt = DateTime.UtcNow;
		}

		/// <summary>A stale value is reloaded before it is returned, unless it is loaded in the background.</summary>
		public T Value
		{
			get
			{
				if (DateTime.UtcNow - loadedAt <= lifetime) return value;
				if (loadInBackground && loadedAt != DateTime.MinValue) _ = PopulateAsync();
				else PopulateAsync().GetAwaiter().GetResult();
				return value;
			}
		}
	}

	/// <summary>A thread-safe map whose entries expire after a fixed lifetime.</summary>
	public class InMemoryCache<TKey, TValue>(TimeSpan lifetime) where TKey : notnull
	{
		private readonly Dictionary<TKey, (TValue Value, DateTime Added)> items = new();

		public TValue this[TKey key]
		{
			set { lock (items) items[key] = (value, DateTime.UtcNow); }
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			lock (items)
			{
				if (items.TryGetValue(key, out var item) && DateTime.UtcNow - item.Added <= lifetime)
				{
					value = item.Value;
					return true;
				}
				items.Remove(key);
				value = default!;
				return false;
			}
		}

		public void Clear()
		{
			lock (items) items.Clear();
		}
	}

	public static class ListExtensions
	{
		public static void AddIfNotContains<T>(this List<T> list, T item)
		{
			if (!list.Contains(item)) list.Add(item);
		}
	}

	public static class Utilities
	{
		private static readonly HttpClient http = new();

		/// <summary>Downloads url to path, sending headers as the User-Agent; false on any failure.</summary>
		public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask? task, string headers = "")
		{
			try
			{
				using var request = new HttpRequestMessage(HttpMethod.Get, url);
				request.Headers.TryAddWithoutValidation("User-Agent", headers);
				using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
				if (!response.IsSuccessStatusCode) return false;
				long total = response.Content.Headers.ContentLength ?? 0, done = 0;
				await using var source = await response.Content.ReadAsStreamAsync();
				await using var target = File.Create(path);
				var buffer = new byte[81920];
				for (int read; (read = await source.ReadAsync(buffer)) > 0;)
				{
					await target.WriteAsync(buffer.AsMemory(0, read));
					done += read;
					if (task != null && total > 0) task.ProgressPercent = (int)(done * 100 / total);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Extracts every file of the archive under dir and lists their paths relative to dir.</summary>
		public static Task ExtractZipArchiveAsync(string zip, string dir, bool convertToUnixDir, List<string> extractedFiles) => Task.Run(() =>
		{
			using var archive = ZipFile.OpenRead(zip);
			string root = Path.GetFullPath(dir);
			foreach (var entry in archive.Entries.Where(e => e.Name != ""))
			{
				string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
				Directory.CreateDirectory(Path.GetDirectoryName(target)!);
				entry.ExtractToFile(target, true);
				string relative = Path.GetRelativePath(root, target);
				extractedFiles.Add(convertToUnixDir ? relative.Replace('\\', '/') : relative);
			}
		});

		/// <summary>The full path of the named file in a folder on PATH, or null.</summary>
		public static string? GetEnvPathContaining(string name) =>
			(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
				.Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

		/// <summary>Runs the program in workingDir and returns its exit code.</summary>
		public static async Task<int> RunUtilityAsync(string path, string args, string workingDir)
		{
			var info = new ProcessStartInfo(path, args)
			{
				WorkingDirectory = workingDir,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			using var process = Process.Start(info)!;
			await Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync(), process.WaitForExitAsync());
			return process.ExitCode;
		}
	}
}
