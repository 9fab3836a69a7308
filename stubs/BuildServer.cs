// Stand-in for the Team Foundation Server build client: build definitions are the <BuildDefinition>
// elements of the server XML file, read anew for every answer, and Save writes one back in place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Build.Client {
    public enum WorkspaceMappingType { Map, Cloak }

    public enum WorkspaceMappingDepth { OneLevel, Full }

    public interface IWorkspaceMapping {
        string ServerItem { get; }
        string LocalItem { get; }
        WorkspaceMappingType MappingType { get; }
        WorkspaceMappingDepth Depth { get; }
    }

    public interface IWorkspaceTemplate {
        List<IWorkspaceMapping> Mappings { get; }
        void AddMapping(string serverItem, string localItem, WorkspaceMappingType mappingType, WorkspaceMappingDepth depth);
        void RemoveMapping(IWorkspaceMapping mapping);
    }

    public interface IBuildDefinition {
        string ConfigurationFolderPath { get; }
        IWorkspaceTemplate Workspace { get; }
        void Refresh();
        void Save();
    }

    public interface IBuildServer {
        IBuildDefinition[] QueryBuildDefinitions(string teamProject);
        IBuildDefinition GetBuildDefinition(string teamProject, string name);
    }

    internal class BuildServer : IBuildServer {
        private readonly string _serverFile;

        internal BuildServer(string serverFile) {
            _serverFile = serverFile;
        }

        public IBuildDefinition[] QueryBuildDefinitions(string teamProject) {
            return XDocument.Load(_serverFile).Root.Elements("BuildDefinition")
                .Where(element => (string)element.Attribute("TeamProject") == teamProject)
                .Select(element => new BuildDefinition(_serverFile, element)).ToArray();
        }

        public IBuildDefinition GetBuildDefinition(string teamProject, string name) {
            // In this stub an unknown name, or a project with no definitions, ends in the
            // InvalidOperationException that First throws, while the real build server throws
            // BuildDefinitionNotFoundException.
            return QueryBuildDefinitions(teamProject).Cast<BuildDefinition>().First(definition => definition.Name == name);
        }
    }

    internal class BuildDefinition : IBuildDefinition, IWorkspaceTemplate {
        private readonly string _serverFile;
        private readonly string _teamProject;

        internal BuildDefinition(string serverFile, XElement element) {
            _serverFile = serverFile;
            _teamProject = (string)element.Attribute("TeamProject");
            Name = (string)element.Attribute("Name");
            ConfigurationFolderPath = (string)element.Attribute("ConfigurationFolderPath");
            ReadMappings(element);
        }

        internal string Name { get; }
        public string ConfigurationFolderPath { get; }
        public IWorkspaceTemplate Workspace => this;
        public List<IWorkspaceMapping> Mappings { get; } = new List<IWorkspaceMapping>();

        public void AddMapping(string serverItem, string localItem, WorkspaceMappingType mappingType, WorkspaceMappingDepth depth) {
            Mappings.Add(new WorkspaceMapping { ServerItem = serverItem, LocalItem = localItem, MappingType = mappingType, Depth = depth });
        }

        public void RemoveMapping(IWorkspaceMapping mapping) {
            Mappings.Remove(mapping);
        }

        public void Refresh() {
            ReadMappings(FindElement(XDocument.Load(_serverFile)));
        }

        public void Save() {
            XDocument document = XDocument.Load(_serverFile);
            XElement element = FindElement(document);
            element.Elements("Mapping").Remove();
            element.Add(Mappings.Select(mapping => new XElement("Mapping",
                new XAttribute("ServerItem", mapping.ServerItem),
                String.IsNullOrEmpty(mapping.LocalItem) ? null : new XAttribute("LocalItem", mapping.LocalItem),
                new XAttribute("MappingType", mapping.MappingType),
                new XAttribute("Depth", mapping.Depth))));
            // Written as read: declaration kept, two-space indent, no byte order mark, final newline.
            string declaration = document.Declaration == null ? "" : document.Declaration + Environment.NewLine;
            File.WriteAllText(_serverFile, declaration + document + Environment.NewLine);
        }

        private XElement FindElement(XDocument document) {
            return document.Root.Elements("BuildDefinition")
                .First(element => (string)element.Attribute("TeamProject") == _teamProject && (string)element.Attribute("Name") == Name);
        }

        private void ReadMappings(XElement element) {
            Mappings.Clear();
            foreach (XElement mapping in element.Elements("Mapping")) {
                AddMapping((string)mapping.Attribute("ServerItem"), (string)mapping.Attribute("LocalItem"),
                    (WorkspaceMappingType)Enum.Parse(typeof(WorkspaceMappingType), (string)mapping.Attribute("MappingType")),
                    (WorkspaceMappingDepth)Enum.Parse(typeof(WorkspaceMappingDepth), (string)mapping.Attribute("Depth")));
            }
        }
    }

    internal class WorkspaceMapping : IWorkspaceMapping {
        public string ServerItem { get; set; }
        public string LocalItem { get; set; }
        public WorkspaceMappingType MappingType { get; set; }
        public WorkspaceMappingDepth Depth { get; set; }
    }
}
