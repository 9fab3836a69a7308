// Stand-in for the Team Foundation Server client: the server is one XML file on this machine, named
// by the URL (a path or a file: URL). Only the members that WorkspaceTemplateManager calls are here.
using System;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client {
    public class TeamFoundationServer {
        private readonly string _serverFile;

        public TeamFoundationServer(string url) {
            _serverFile = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
        }

        public object GetService(Type serviceType) {
            if (serviceType == typeof(IBuildServer)) return new BuildServer(_serverFile);
            if (serviceType == typeof(VersionControlServer)) return new VersionControlServer(_serverFile);
            return null;
        }
    }
}
