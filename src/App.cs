using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace FlowWrite
{
	public partial class App : Application
	{
		private static readonly Dictionary<string, Assembly> _cache = new Dictionary<string, Assembly>();
		private static FileStream _nativeLoaderHandle;

		/// <summary>
		/// The static constructor runs before the App type is first used, so the resolver and DLL
		/// search folder are in place before the window creates any WebView2 types.
		/// </summary>
		static App()
		{
			// Ensure that our embedded DLLs can be located at run-time
			AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
			ExtractNativeLoader();
		}

		private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Only the simple name is used, so a request for any version, culture or key resolves
			// to the single embedded copy.
			var resourceName = new AssemblyName(args.Name).Name + ".dll";
			// Assembly.Load(byte[]) creates a new assembly on every call, so the cache keeps later
			// requests on the same instance and its types.
			if (_cache.TryGetValue(resourceName, out var assembly))
			{
				// We have already loaded this assembly, return it
				return assembly;
			}
			using (Stream dllStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				// Returning null lets other resolvers or the normal load failure handle names that
				// are not embedded.
				if (dllStream == null)
				{
					// No such resource exists in this assembly
					return null;
				}

				var data = new byte[dllStream.Length];
				dllStream.Read(data, 0, data.Length);
				assembly = Assembly.Load(data);
				_cache[resourceName] = assembly;
				return assembly;
			}
		}

		private static void ExtractNativeLoader()
		{
			// We embed WebView2Loader, but we need to extract it to disk for NativeMethods.LoadLibrary (or as a dependent DLL) to load it.
			// We extract it to a version-specific directory, so that different versions of our app can peacefully coexist (with different dependencies, maybe)
			var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			var folderPath = Path.Combine(Path.GetTempPath(), "FlowWrite", version);
			Directory.CreateDirectory(folderPath);
			var dllPath = Path.Combine(folderPath, "WebView2Loader.dll");
			using (Stream dllStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll"))
			{
				if (dllStream != null)
				{
					byte[] expected;
					using (var buffer = new MemoryStream())
					{
						dllStream.CopyTo(buffer);
						expected = buffer.ToArray();
					}
					// Try to avoid writing the file if it already exists and is the same. We'll verify by comparing the full contents.
					bool upToDate = false;
					if (File.Exists(dllPath))
					{
						using (var existing = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							upToDate = StreamMatches(existing, expected);
						}
					}
					if (!upToDate)
					{
						// Looks like we need to extract it
						using (Stream destStream = File.Create(dllPath))
						{
							destStream.Write(expected, 0, expected.Length);
						}
					}
					// Keep the file open without write or delete sharing so that it stays as verified until Windows loads it
					_nativeLoaderHandle = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read);
					// Compare through the held handle, because the file could change between
					// writing it and opening it here.
					if (!StreamMatches(_nativeLoaderHandle, expected))
					{
						throw new InvalidOperationException("WebView2Loader.dll on disk does not match the embedded copy.");
					}
				}
			}
			// This will cause Windows to look in our version-specific folder when searching for DLLs (after looking in our app folder)
			SetDllDirectory(folderPath);
		}

		private static bool StreamMatches(Stream stream, byte[] expected)
		{
			if (stream.Length != expected.Length)
			{
				return false;
			}
			var actual = new byte[expected.Length];
			int offset = 0;
			// Read may return fewer bytes than asked for, so keep reading until the buffer is
			// full.
			while (offset < actual.Length)
			{
				int read = stream.Read(actual, offset, actual.Length - offset);
				if (read <= 0)
				{
					return false;
				}
				offset += read;
			}
			for (int i = 0; i < expected.Length; i++)
			{
				if (actual[i] != expected[i])
				{
					return false;
				}
			}
			return true;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetDllDirectory(string lpPathName);
	}
}
