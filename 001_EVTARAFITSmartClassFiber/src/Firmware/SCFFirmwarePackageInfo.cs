/*
 * Reads a firmware package's JSON description into per-model hex file records and a sorted list of
 * language packs, then answers version queries from them. PopulateFrom runs the base population
 * first and then branches on SchemaVersion. Schema 1 reads HexFiles as a map keyed by model;
 * schema 2 reads a list whose entries carry their own Model; any other schema leaves the map
 * empty. Version, GetVersion and the internal HexFileMap all read that one dictionary, while
 * V2OpmFirmwareVersion is parsed from the JSON on first access and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.SST;
using EVTARA.FIT.DotNetCommons;
using System.Collections.ObjectModel;
using System.Globalization;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    public class SCFFirmwarePackageInfo : FirmwarePackageInfoBase, ISCFFirmwarePackageInfo, IP5000iFirmwarePackageInfo, IOrcaFrimwarePackageInfo
    {
        #region construction

        /// <summary>
        /// Field initializers run before the base constructor, so this map already exists if
        /// PopulateFrom runs during base construction. Keys are model names, and Add throws on a
        /// repeated key.
        /// </summary>
        readonly IDictionary<string, HexFileInfo> _hexFileMap = new Dictionary<string, HexFileInfo>();
        Version _v2OpmFirmwareVersion;

        public SCFFirmwarePackageInfo(IPropertyMap packageInfoJson) : base(packageInfoJson)
        { }

        protected override void PopulateFrom(IPropertyMap packageInfoJson)
        {
            base.PopulateFrom(packageInfoJson);

            if (SchemaVersion == 1)  // Grandfathered, P5000i's original format
            {
                // hex files: note that even though there's only a single hex file node, we still represent it as a map in the .json
                // because we reserve the right to add more node-specific info later (including binary locked vs. hand-held)
                var hexFilePropertyMap = packageInfoJson.GetPropertyMap("HexFiles");
                if (hexFilePropertyMap != null)
                {
                    foreach (var model in hexFilePropertyMap.PropertyNames)
                    {
                        var hexFileProperties = hexFilePropertyMap.GetPropertyMap(model);
                        HexFileInfo hexFileInfo = new HexFileInfo();
                        hexFileInfo.Version = MiscUtils.TryParseVersion(hexFileProperties.GetString("Version"));
                        hexFileInfo.Path = hexFileProperties.GetString("Path");
                        hexFileInfo.EncryptionScheme = hexFileProperties.GetInt("EncryptionScheme");
                        hexFileInfo.MD5Hash = hexFileProperties.GetString("MD5Hash");
                        _hexFileMap.Add(model, hexFileInfo);
                    }
                }
            }
            else if(SchemaVersion == 2)  // Orca's original format:  here, hex files are now a list of 1:1 entries.
            {
                var hexFilesPropertyList = packageInfoJson.GetPropertyList("HexFiles");
                if (hexFilesPropertyList != null)
                {
                    for (int i = 0; i < hexFilesPropertyList.Count; i++)
                    {
                        var hexFileProperties = hexFilesPropertyList.GetPropertyMap(i);
                        HexFileInfo hexFileInfo = new HexFileInfo();
                        hexFileInfo.Version = MiscUtils.TryParseVersion(hexFileProperties.GetString("Version"));
                        hexFileInfo.Path = hexFileProperties.GetString("Path");
                        hexFileInfo.EncryptionScheme = hexFileProperties.GetInt("EncryptionScheme");
                        hexFileInfo.MD5Hash = hexFileProperties.GetString("MD5Hash");
                        // A schema 2 entry without Model is stored under the empty key. A second
                        // such entry, or any repeated model, makes Add throw ArgumentException and
                        // stops population.
                        var model = hexFileProperties.GetString("Model") ?? "";
                        _hexFileMap.Add(model, hexFileInfo);
                    }
                }
            }

            // language packs
            var tempSet = new HashSet<string>();
            var languagePacksList = packageInfoJson.GetPropertyList("LanguagePacks");
            if (languagePacksList != null)
            {
                for (int i=0;i<languagePacksList.Count;i++)
                {
                    tempSet.Add(languagePacksList.GetString(i));
                }
            }
            // The set removes duplicate names and the names are sorted before conversion, so fr,
            // de, fr becomes de, fr. A missing list still yields an empty collection, and a name
            // CultureInfo does not recognise throws CultureNotFoundException.
            AvailableLanguagePacks = new ReadOnlyCollection<CultureInfo>(tempSet.OrderBy(s => s).Select(s => new CultureInfo(s)).ToList());
        }

        #endregion construction

        #region ISCFFirmwarePackageInfo

        public Version Version
        {
            get
            {
                // Returns the version of the first entry the dictionary enumerates, or null when
                // no hex file was read, for example under a schema other than 1 or 2.
                var hexFileInfo = _hexFileMap.Values.FirstOrDefault();
                if (hexFileInfo != null)
                {
                    return hexFileInfo.Version;
                }
                return null;
            }
        }

        public Version GetVersion(string model, Version currentVersion)
        {
            // Looks up the exact model key; an unknown model gives null.
            HexFileInfo hexFileInfo = _hexFileMap.Get(model);
            if (hexFileInfo != null)
            {
               
                return hexFileInfo.Version;
            }
            return null;
        }

        public ReadOnlyCollection<CultureInfo> AvailableLanguagePacks
        {
            get;
            private set;
        }

        #endregion IP5000iFirmwarePackageInfo

        internal IDictionary<string, HexFileInfo> HexFileMap
        {
            get { return _hexFileMap; }
        }

        #region IOrca
        public Version V2OpmFirmwareVersion
        {
            get
            {
                // Parsed from the stored JSON once, with an empty Version as the fallback
                // argument, and the result is reused on later calls.
                if (_v2OpmFirmwareVersion == null)
                {
                    _v2OpmFirmwareVersion = MiscUtils.TryParseVersion(_packageInfoJson.GetString("V2OpmFirmwareVersion"), new Version());
                }
                return _v2OpmFirmwareVersion;
            }
        }
        #endregion
    }
}
