/*
 * Plain holder for one firmware hex file's version, path, encryption scheme and MD5 hash.
 */
using System;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    class HexFileInfo
    {
        public Version Version;
        public string Path;
        public int EncryptionScheme;
        public string MD5Hash;
    }
}
