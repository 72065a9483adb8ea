// Stand-in for System.Management (WMI): a management scope and its connection options.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
            Options = new ConnectionOptions();
        }

        public string Path { get; private set; }

        public ConnectionOptions Options { get; private set; }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }
}
