using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using Microsoft.Build.Utilities;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace TELVEVIO.TeamFoundation.Build.Tasks {
    /// <summary>
    /// MSBuild Custom task for managing Workspace template of a Continuous Build.
    /// </summary>
    public class WorkspaceTemplateManager : Task {
        private bool _sucessfullyExecuted = false;

        public string TeamFoundationServerUrl { get; set; }
        public string TeamProject { get; set; }
        public string BuildDefinitionName { get; set; }
        public string BuildProjectFilePath { get; set; }

        /// <summary>
        /// Any exception is logged as an error and turns into a false result. Saving happens only at the
        /// end, so a failure before that point leaves the definition on the server untouched.
        /// </summary>
        public override bool Execute() {
            try {
                List<string> allContinuousTargetsFiles = GetAllContinuousTargetsFiles();

                List<IBuildDefinition> selectedContinuousBuildDefinitions = RetriveBuildDefinitions(allContinuousTargetsFiles);

                IdentifyAndUpdateWorkspaceTemplate(selectedContinuousBuildDefinitions);

                _sucessfullyExecuted = true;
            } catch (Exception exception) {
                Log.LogErrorFromException(exception);
                _sucessfullyExecuted = false;
            }
            return _sucessfullyExecuted;
        }

        private void IdentifyAndUpdateWorkspaceTemplate(List<IBuildDefinition> selectedContinuousBuildDefinitions) {
            IBuildDefinition buildDefinition = GetBuildDefinitionByName(TeamFoundationServerUrl, TeamProject, BuildDefinitionName);
            // Reloads the definition from the server so the merge starts from its current mappings
            // rather than cached ones.
            buildDefinition.Refresh();
            IWorkspaceTemplate workspaceTemplate = buildDefinition.Workspace;
            foreach (IBuildDefinition selectedDefinition in selectedContinuousBuildDefinitions) {
                // For each mapping, respectfully update target build definition workspace template
                foreach (IWorkspaceMapping mappingToProcess in selectedDefinition.Workspace.Mappings) {
                    bool adding = true;
                    

                    foreach (IWorkspaceMapping existingMapping in workspaceTemplate.Mappings) {
                        // Server paths are compared ignoring letter case, as the server does, so two
                        // paths differing only in letter case count as the same item.
                        if (existingMapping.ServerItem.Equals(mappingToProcess.ServerItem, StringComparison.OrdinalIgnoreCase)) {
                            // If cloacking status changed
                            if (existingMapping.MappingType == WorkspaceMappingType.Cloak && mappingToProcess.MappingType == WorkspaceMappingType.Map) {
                                workspaceTemplate.RemoveMapping(existingMapping);
                                adding = true;
                            } else if (!String.IsNullOrEmpty(existingMapping.LocalItem) && !String.IsNullOrEmpty(mappingToProcess.LocalItem) && !existingMapping.LocalItem.Equals(mappingToProcess.LocalItem)) {
                                workspaceTemplate.RemoveMapping(existingMapping);
                                adding = true;
                            } else {
                                adding = false;
                            }
                            // At most one existing mapping per server item is considered; the loop
                            // stops once a match is found, which also keeps it from going on after
                            // RemoveMapping has changed the collection.
                            break;
                        }
                    }
                    // A fresh mapping is added when the server item is new, when a cloak is
                    // turning into a map, or when both local folders are set and differ. A cloak
                    // meeting an existing map, or an empty local folder on either side, leaves
                    // the existing entry unchanged.
                    if (adding) workspaceTemplate.AddMapping(mappingToProcess.ServerItem, mappingToProcess.LocalItem, mappingToProcess.MappingType, mappingToProcess.Depth);
                }
            }
            // Every change is made in memory and sent in one Save after all selected definitions
            // have been merged.
            buildDefinition.Save();
            buildDefinition.Refresh();
        }

        private List<IBuildDefinition> RetriveBuildDefinitions(List<string> targetsFiles) {
            TeamFoundationServer tfsServer = new TeamFoundationServer(TeamFoundationServerUrl);
            IBuildServer buildServer = tfsServer.GetService(typeof(IBuildServer)) as IBuildServer;
            VersionControlServer versionControlServer = tfsServer.GetService(typeof(VersionControlServer)) as VersionControlServer;

            IBuildDefinition[] buildDefinitionsList = buildServer.QueryBuildDefinitions(this.TeamProject);
            List<IBuildDefinition> selectedContinuousBuildDefinitions = new List<IBuildDefinition>();
            foreach (string projectFileName in targetsFiles) {
                foreach (IBuildDefinition buildDefinition in buildDefinitionsList) {
                    // Only the file name of each import is appended to the configuration folder. A
                    // definition holding two of the imported file names is added to the list
                    // twice, which is harmless because matching mappings are then skipped.
                    string continuousTargetsFile = buildDefinition.ConfigurationFolderPath + "/" + projectFileName;
                    bool exists = versionControlServer.ServerItemExists(continuousTargetsFile, ItemType.File);
                    if (!exists) continue;
                    selectedContinuousBuildDefinitions.Add(buildDefinition);
                }
            }
            return selectedContinuousBuildDefinitions;
        }

        private static IBuildDefinition GetBuildDefinitionByName(string teamFoundationServerUrl, string teamProjectName, string buildDefinitionName) {
            TeamFoundationServer tfsServer = new TeamFoundationServer(teamFoundationServerUrl);
            IBuildServer buildServer = tfsServer.GetService(typeof(IBuildServer)) as IBuildServer;

            IBuildDefinition buildDefinition = buildServer.GetBuildDefinition(teamProjectName, buildDefinitionName);
            return buildDefinition;
        }

        private List<string> GetAllContinuousTargetsFiles() {
            XmlNodeList importedProjects = GetImportedProjects();
            List<string> importedProjectsNames = new List<string>();

            foreach (XmlNode node in importedProjects) {
                string filename = GetProjectFileName(node);
                importedProjectsNames.Add(filename);
            }
            return importedProjectsNames;
        }

        private XmlNodeList GetImportedProjects() {
            XmlDocument document = new XmlDocument();
            // With no resolver, loading never fetches external DTDs or entities.
            document.XmlResolver = null;
            document.Load(BuildProjectFilePath);

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace("pr", "http://schemas.microsoft.com/developer/msbuild/2003");

            // Only Import elements directly under the root Project in the MSBuild namespace are
            // found; imports nested in ImportGroup or other elements are not.
            XmlNodeList importProjects = document.SelectNodes("pr:Project/pr:Import", namespaceManager);
            return importProjects;
        }

        private static string GetProjectFileName(XmlNode importedProject) {
            XmlAttribute projectNode = importedProject.Attributes["Project"];
            // An Import without a Project attribute makes projectNode null, so Execute returns
            // false.
            string fileName = Path.GetFileName(projectNode.Value);
            return fileName;
        }
    }
}
