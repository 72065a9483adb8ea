using System;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Carries the XML report of an inspection run.
    /// </summary>
    public class InspectionReportEventArgs : EventArgs
    {
        public InspectionReportEventArgs(string reportXml)
        {
            ReportXml = reportXml;
        }

        public string ReportXml { get; private set; }
    }
}
