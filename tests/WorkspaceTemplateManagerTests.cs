/*
 * Runs the WorkspaceTemplateManager task against a temporary folder holding a server XML file,
 * read through the stub server classes, and a build project whose imports choose definitions.
 * Execute writes both files and runs the task. SavedMappingsOfT reads back the mappings now stored
 * for definition T. Errors the task logs are kept by the proxy engine, which the failure test
 * counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using TELVEVIO.TeamFoundation.Build.Tasks;
using Xunit;

// The build engine that MSBuild hands the task: it keeps the errors logged.
public class ErrorRecordingEngine : DispatchProxy {
    /// <summary>
    /// Holds the message of each BuildErrorEventArgs that arrives as the first argument of an
    /// engine call.
    /// </summary>
    public readonly List<string> Errors = new List<string>();

    protected override object Invoke(MethodInfo method, object[] args) {
        if (args.FirstOrDefault() is BuildErrorEventArgs error) Errors.Add(error.Message);
        // Members returning int get 0, all others null.
        return method.ReturnType == typeof(int) ? 0 : null;
    }
}

public class WorkspaceTemplateManagerTests : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test and then calls Dispose, so every test gets its own
    /// empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The proxy's concrete type is ErrorRecordingEngine, which lets the failure test cast back to
    /// it.
    /// </summary>
    private readonly IBuildEngine _engine = DispatchProxy.Create<IBuildEngine, ErrorRecordingEngine>();

    public void Dispose() => Directory.Delete(_folder, true);

    // A definition "Name" with mappings "ServerItem|LocalItem|MappingType", its configuration folder $/P/Name.
    private static string Definition(string name, params string[] mappings) {
        // For example, "$/P/X||Cloak" gives a Mapping with ServerItem $/P/X, no LocalItem
        // attribute and MappingType Cloak; every mapping gets Depth Full.
        return $"<BuildDefinition TeamProject=\"P\" Name=\"{name}\" ConfigurationFolderPath=\"$/P/{name}\">"
            + string.Concat(mappings.Select(m => m.Split('|')).Select(m =>
                $"<Mapping ServerItem=\"{m[0]}\" {(m[1] == "" ? "" : $"LocalItem=\"{m[1]}\"")} MappingType=\"{m[2]}\" Depth=\"Full\" />"))
            + "</BuildDefinition>";
    }

    private bool Execute(string imports, string definitionName, params string[] definitions) {
        string server = Path.Combine(_folder, "server.xml"), project = Path.Combine(_folder, "build.proj");
        // Items exist only for $/P/A/A.targets and $/P/B/B.targets, each in the configuration
        // folder of the definition with the same name.
        File.WriteAllText(server, "<Server><Item Path=\"$/P/A/A.targets\" /><Item Path=\"$/P/B/B.targets\" />" + string.Concat(definitions) + "</Server>");
        File.WriteAllText(project, $"<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">{imports}</Project>");
        return new WorkspaceTemplateManager {
            TeamFoundationServerUrl = server, TeamProject = "P", BuildDefinitionName = definitionName, BuildProjectFilePath = project, BuildEngine = _engine
        }.Execute();
    }

    private string[] SavedMappingsOfT() {
        // A missing LocalItem reads as null and prints as empty, so the output has the same format
        // that Definition takes.
        return XDocument.Load(Path.Combine(_folder, "server.xml")).Root.Elements("BuildDefinition")
            .Single(d => (string)d.Attribute("Name") == "T").Elements("Mapping")
            .Select(m => $"{m.Attribute("ServerItem").Value}|{(string)m.Attribute("LocalItem")}|{m.Attribute("MappingType").Value}").ToArray();
    }

    [Fact]
    public void MergesMappingsOfSelectedDefinitionsIntoTheNamedOneAndSavesThem() {
        // Only A.targets is imported, so B stays out, and T's own mapping comes before A's two.
        Assert.True(Execute("<Import Project=\"A.targets\" />", "T",
            Definition("T", "$/P/T|t|Map"), Definition("A", "$/P/A|a|Map", "$/P/X||Cloak"), Definition("B", "$/P/B|b|Map")));
        Assert.Equal(new[] { "$/P/T|t|Map", "$/P/A|a|Map", "$/P/X||Cloak" }, SavedMappingsOfT());
    }

    [Fact]
    public void ReplacesCloaksAndMovedFoldersKeepsTheRest() {
        Assert.True(Execute("<Import Project=\"A.targets\" />", "T",
            Definition("T", "$/P/Cloak||Cloak", "$/P/Moved|old|Map", "$/P/NoLocal||Map", "$/P/Kept|k|Map", "$/P/Case|c|Map"),
            Definition("A", "$/P/Cloak|c|Map", "$/P/Moved|new|Map", "$/P/NoLocal|n|Map", "$/P/Kept||Map", "$/P/CASE|c|Map")));
        // Cloak and Moved are replaced by A's mappings, which go to the end. NoLocal, Kept and
        // Case keep T's versions, and $/P/CASE counts as the same path as $/P/Case.
        Assert.Equal(new[] { "$/P/NoLocal||Map", "$/P/Kept|k|Map", "$/P/Case|c|Map", "$/P/Cloak|c|Map", "$/P/Moved|new|Map" },
            SavedMappingsOfT());
    }

    [Fact]
    public void UsesOnlyFileNamesOfImportsDirectlyUnderTheProject() {
        // The import under a folder still matches A by its file name, while the import inside
        // ImportGroup is not used.
        Assert.True(Execute("<Import Project=\"some/folder/A.targets\" /><ImportGroup><Import Project=\"B.targets\" /></ImportGroup>", "T",
            Definition("T"), Definition("A", "$/P/A|a|Map"), Definition("B", "$/P/B|b|Map")));
        Assert.Equal(new[] { "$/P/A|a|Map" }, SavedMappingsOfT());
    }

    [Theory]
    [InlineData("<Import />", "T")]
    [InlineData("<Import Project=\"A.targets\" />", "Unknown")]
    public void FailsAndLeavesTheServerFileUnchanged(string imports, string definitionName) {
        Assert.False(Execute(imports, definitionName, Definition("T", "$/P/T|t|Map"), Definition("A", "$/P/A|a|Map")));
        // T keeps the mappings it was written with.
        Assert.Equal(new[] { "$/P/T|t|Map" }, SavedMappingsOfT());
        Assert.Single(((ErrorRecordingEngine)_engine).Errors);
    }
}
