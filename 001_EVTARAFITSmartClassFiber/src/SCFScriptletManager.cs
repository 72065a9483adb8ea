/*
 * Finds scriptlet files in a folder and sends their commands to a device. GetInitScriptlets loads
 * every JSON file in ScriptletFolder as a SCFScriptlet and keeps those marked for init. Its
 * overload filters that list by device family and model. RunScriptlet then sends each command in
 * order, either as a framed binary message or through a device host.
 */
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SST;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFScriptletManager
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(SCFScriptletManager));
        public SCFScriptletManager()
        {
        }

        public string ScriptletFolder { get; set; }

        public IEnumerable<SCFScriptlet> GetInitScriptlets()
        {
            List<SCFScriptlet> scriptlets = new List<SCFScriptlet>();

            // An unreadable file is skipped; the scripts before and after it are still returned.
            try
            {
                // A missing or null folder gives an empty list. The outer catch covers a failure
                // while listing the folder and returns whatever was gathered.
                if (Directory.Exists(ScriptletFolder))
                {
                    string[] files = Directory.GetFiles(ScriptletFolder, "*.json");
                    foreach (string filePath in files)
                    {
                        try
                        {
                            SCFScriptlet scriptlet = new SCFScriptlet(filePath);
                            if (scriptlet.Schema > 0 && scriptlet.Usage.HasFlag(SCFScriptletUsage.OnInit))
                                scriptlets.Add(scriptlet);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Exception getting init scriptlets", ex);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error("Exception getting init scriptlets", ex);
            }

            return scriptlets;
        }

        public IEnumerable<SCFScriptlet> GetInitScriptlets(DeviceFamily deviceFamily, string model)
        {
            // Evaluated lazily, so the folder is read again each time the result is enumerated. A
            // scriptlet with a null Model or DeviceFamily matches any device. A set value must
            // equal the argument, and the model is compared ignoring case.
            foreach (SCFScriptlet scriptlet in GetInitScriptlets())
            {
                if (scriptlet.Model != null && !MiscUtils.EqualsIgnoreCase(model, scriptlet.Model))
                    continue;

                if (scriptlet.DeviceFamily != null && deviceFamily != scriptlet.DeviceFamily)
                    continue;

                yield return scriptlet;
            }
        }

        public void RunScriptlet(SCFScriptlet scriptlet, ISCFBinaryMsgStream stream)
        {
            Logger.Debug("Running scriptlet named \"{0}\"...", scriptlet.Name);
            foreach (string cmd in scriptlet.Cmds)
                stream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\r" + cmd + "\r")));
            Logger.Debug("Finished running scriptlet named \"{0}\"", scriptlet.Name);
        }

        public void RunScriptlet(SCFScriptlet scriptlet, SCFDeviceHostBase devHost)
        {
            Logger.Debug("Running scriptlet named \"{0}\"...", scriptlet.Name);
            foreach (string cmd in scriptlet.Cmds)
                devHost.SendCommand(cmd);
            Logger.Debug("Finished running scriptlet named \"{0}\"", scriptlet.Name);
        }
    }
}
