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
				var main = metadata.GetMethodDefinition((MethodDefinitionHandle)MetadataTokens.Handle(exe.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress));
				var app = metadata.GetTypeDefinition(main.GetDeclaringType());
				Assert.Equal("FlowWrite.App.Main", metadata.GetString(app.Namespace) + "." + metadata.GetString(app.Name) + "." + metadata.GetString(main.Name));

				var pages = new List<string>();
				var entries = new ResourceReader(new MemoryStream(Resource(exe, metadata, "FlowWrite.g.resources"))).GetEnumerator();
				while (entries.MoveNext())
				{
					pages.Add((string)entries.Key);
				}
				// App.xaml's StartupUri is MainWindow.xaml
				Assert.Contains("mainwindow.baml", pages);
			}
		}

		private static byte[] Resource(PEReader exe, MetadataReader metadata, string name)
		{
			var resource = metadata.GetManifestResource(metadata.ManifestResources.Single(h => metadata.GetString(metadata.GetManifestResource(h).Name) == name));
			var data = exe.GetSectionData(exe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress + (int)resource.Offset).GetReader();
			return data.ReadBytes(data.ReadInt32());
		}
	}
}
