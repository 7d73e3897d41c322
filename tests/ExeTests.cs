/*
 * Reads the built exe as PE metadata, without loading it, and checks how it will start and what it
 * carries. The first test resolves the CLI entry-point token to FlowWrite.App.Main and lists the
 * keys of the WPF resource blob. The second matches the WebView2 assembly references against the
 * embedded .dll resources and checks each embedded file. Both tests pull embedded bytes through
 * Resource.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

namespace FlowWrite.Tests
{
	/// <summary>
	/// WPF does not run here, so these read the built exe without loading it.
	/// </summary>
	public class ExeTests
	{
		// The build of ../src hands its exe's path in (FlowWrite.Tests.csproj)
		private static readonly string ExePath = typeof(ExeTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "FlowWriteExe").Value;

		[Fact]
		public void StartsAtAppMainWithTheStartupPage()
		{
			using (var exe = new PEReader(File.OpenRead(ExePath)))
			{
				var metadata = exe.GetMetadataReader();
				// For a managed entry point, this header field holds a MethodDef token, which
				// MetadataTokens.Handle turns into a handle.
				var main = metadata.GetMethodDefinition((MethodDefinitionHandle)MetadataTokens.Handle(exe.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress));
				var app = metadata.GetTypeDefinition(main.GetDeclaringType());
				Assert.Equal("FlowWrite.App.Main", metadata.GetString(app.Namespace) + "." + metadata.GetString(app.Name) + "." + metadata.GetString(main.Name));

				var pages = new List<string>();
				// ResourceReader parses the extracted .resources bytes, and only the keys are
				// collected.
				var entries = new ResourceReader(new MemoryStream(Resource(exe, metadata, "FlowWrite.g.resources"))).GetEnumerator();
				while (entries.MoveNext())
				{
					pages.Add((string)entries.Key);
				}
				// App.xaml's StartupUri is MainWindow.xaml
				Assert.Contains("mainwindow.baml", pages);
			}
		}

		[Fact]
		public void CarriesTheWebView2PartsThatAppLoads()
		{
			using (var exe = new PEReader(File.OpenRead(ExePath)))
			{
				var metadata = exe.GetMetadataReader();
				// Only references whose names start with the WebView2 prefix are kept;
				// System.Runtime, for example, is dropped.
				var referenced = metadata.AssemblyReferences.Select(h => metadata.GetString(metadata.GetAssemblyReference(h).Name)).Where(n => n.StartsWith("Microsoft.Web.WebView2.")).ToList();
				Assert.Equal(new[] { "Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.Wpf" }, referenced.OrderBy(n => n));
				// Only what the exe references is embedded, under the name App.OnAssemblyResolve asks for
				var dlls = metadata.ManifestResources.Select(h => metadata.GetString(metadata.GetManifestResource(h).Name)).Where(n => n.EndsWith(".dll"));
				// The expected set is the two referenced names with .dll added, plus the loader,
				// three in all. Sorting both sides ignores order, and any extra .dll resource
				// fails the test.
				Assert.Equal(referenced.Select(n => n + ".dll").Append("WebView2Loader.dll").OrderBy(n => n), dlls.OrderBy(n => n));
				foreach (var name in referenced)
				{
					using (var embedded = new PEReader(new MemoryStream(Resource(exe, metadata, name + ".dll"))))
					{
						var embeddedMetadata = embedded.GetMetadataReader();
						Assert.Equal(name, embeddedMetadata.GetString(embeddedMetadata.GetAssemblyDefinition().Name));
					}
				}
				// App extracts one loader, which must suit the process that loads it
				using (var loader = new PEReader(new MemoryStream(Resource(exe, metadata, "WebView2Loader.dll"))))
				{
					// An x64 exe, for example, needs an x64 loader.
					Assert.Equal(exe.PEHeaders.CoffHeader.Machine, loader.PEHeaders.CoffHeader.Machine);
				}
			}
			// At run time these come from the exe alone
			Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ExePath), "*WebView2*", SearchOption.AllDirectories));
		}

		private static byte[] Resource(PEReader exe, MetadataReader metadata, string name)
		{
			// Single throws if the name is missing or appears twice.
			var resource = metadata.GetManifestResource(metadata.ManifestResources.Single(h => metadata.GetString(metadata.GetManifestResource(h).Name) == name));
			// The resource offset is relative to the CLI resources directory, so that directory's
			// RVA is added to it.
			var data = exe.GetSectionData(exe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress + (int)resource.Offset).GetReader();
			// Each resource starts with a 4-byte length, followed by that many bytes.
			return data.ReadBytes(data.ReadInt32());
		}
	}
}
