using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Carries the XML report of an inspection run as its Value.
    /// </summary>
    public class InspectionReportEventArgs : EventArgs<string>
    {
        public InspectionReportEventArgs(string reportXml)
            : base(reportXml)
        {
        }
    }
}
