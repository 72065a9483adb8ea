/*
 * Holds a named list of device commands, with optional device-family, model and usage filters,
 * that is loaded from and saved to a JSON property map. The file constructor reads the JSON and
 * fills the properties through PopulateFrom. It then takes Name from the file name, because the
 * JSON carries no name. Cmds always holds the decoded text, whatever CmdFormat the commands were
 * stored in, and Save picks the encoding again when it writes.
 */
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.SST;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFScriptlet
    {
        /// <summary>
        /// Starts with Schema 1 and an empty command list, so a scriptlet built in code is usable
        /// without a map; the other constructors chain here first.
        /// </summary>
        public SCFScriptlet()
        {
            Cmds = new List<string>();
            Schema = 1;
        }

        public SCFScriptlet(IPropertyMap scriptData)
            : this()
        {
            PopulateFrom(scriptData);
        }

        public SCFScriptlet(string jsonFile)
            : this()
        {
            IPropertyMap scriptData = new PropertyMap();
            SSTUtils.ReadJSON(jsonFile, scriptData);
            PopulateFrom(scriptData);
            Name = Path.GetFileNameWithoutExtension(jsonFile);
        }

        private void PopulateFrom(IPropertyMap scriptData)
        {
            Schema = scriptData.GetInt("Schema");
            // A schema below 1 stops loading here and leaves family, model, usage and commands at
            // their defaults; the manager skips such scriptlets.
            if (Schema < 1)
                return;

            string deviceFamily = scriptData.GetString("DeviceFamily");
            if (!string.IsNullOrEmpty(deviceFamily))
                DeviceFamily = MiscUtils.TryParseEnum<DeviceFamily>(deviceFamily, true);

            string model = scriptData.GetString("Model");
            if (!string.IsNullOrWhiteSpace(model))
                Model = model;

            string usage = scriptData.GetString("Usage");
            if (!MiscUtils.IsNullOrWhiteSpace(usage))
            {
                // Usage may join several flags with '|'. Each trimmed token is OR'd in, so "OnInit
                // | X" is read as the tokens "OnInit" and "X".
                string[] usages = usage.Split('|');
                foreach (string us in usages)
                    Usage |= MiscUtils.TryParseEnum<SCFScriptletUsage>(us.Trim(), true);
            }

            CmdFormat = scriptData.GetInt("CmdFormat");
            // A CmdFormat other than 0 or 1 matches no case and leaves Cmds empty.
            switch(CmdFormat)
            {
                case 0: // plain-text
                    Cmds.AddRange(scriptData.GetPropertyList("Cmds").AsStringList());
                    break;
                case 1: // base64
                    foreach (string data in scriptData.GetPropertyList("Cmds").AsStringList())
                        Cmds.Add(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
                    break;
            }
        }

        public void Save(string filePath, int format)
        {
            PropertyMap scriptData = new PropertyMap();
            // Writes schema 1 and the format passed in, not the values read at load time; Name is
            // not written.
            scriptData.SetInt("Schema", 1);
            if (DeviceFamily != null) scriptData.SetString("DeviceFamily", DeviceFamily.Value.ToString());
            if (Model != null) scriptData.SetString("Model", Model);

            List<string> usageList = new List<string>();
            // OnInit is the only flag turned back into text, and the Usage key is left out when
            // that flag is not set.
            if (Usage.HasFlag(SCFScriptletUsage.OnInit))
                usageList.Add("OnInit");

            if (usageList.Count > 0)
                scriptData.SetString("Usage", string.Join("|", usageList));

            scriptData.SetInt("CmdFormat", format);
            IPropertyList cmds = scriptData.SetNewPropertyList("Cmds");
            foreach (string cmd in Cmds)
            {
                switch (format)
                {
                    case 0:
                        cmds.AddString(cmd);
                        break;
                    case 1:
                        cmds.AddString(Convert.ToBase64String(Encoding.UTF8.GetBytes(cmd)));
                        break;
                }
            }

            SSTUtils.WriteJSON(scriptData, filePath);
        }
        
        public string Name { get; set; }
        public int Schema { get; private set; }
        public DeviceFamily? DeviceFamily { get; set; }
        public string Model { get; set; }
        public SCFScriptletUsage Usage { get; set; }
        public int CmdFormat { get; set; }
        public IList<string> Cmds { get; private set; }        
    }
}
