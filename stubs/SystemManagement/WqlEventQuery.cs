// Stand-in for System.Management (WMI): an event query.
namespace System.Management
{
    public class WqlEventQuery
    {
        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }
    }
}
