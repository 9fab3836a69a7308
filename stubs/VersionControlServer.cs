// Stand-in for the Team Foundation Server version control client: an item exists where the server
// XML file holds an <Item Path="..."/> of exactly that path.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client {
    public enum ItemType { File }

    public class VersionControlServer {
        private readonly string _serverFile;

        internal VersionControlServer(string serverFile) {
            _serverFile = serverFile;
        }

        public bool ServerItemExists(string path, ItemType itemType) {
            return XDocument.Load(_serverFile).Root.Elements("Item").Any(item => (string)item.Attribute("Path") == path);
        }
    }
}
