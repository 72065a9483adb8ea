/*
 * Reflashes a meter over its firmware-update HID link. The host reboots the meter into update
 * mode, and the updater waits for the update device to appear. It then erases flash, writes each
 * Intel HEX record, and asks the meter for a checksum of the flash range to compare with one
 * computed locally. Each command starts with a one-byte opcode; the reply must pass its CRC and
 * echo that opcode. UpdateFirmware opens the stream that FinalReboot and Dispose use later.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.Logging;
    using EVTARA.FIT.Devices;
    using EVTARA.FIT.Communication;
    using EVTARA.FIT.Communication.Adapters;
    using System.Threading;

    public class V2OpmFirmwareUpdater : IDisposable
    {
        protected static readonly ILogger Logger = LoggingService.GetLogger(typeof (V2OpmFirmwareUpdater));

        // Flash addresses
        private const int FLASH_ADDRESS_BEGIN = 0x000010000;
        /// <summary>
        /// The verified flash range runs from 0x10000 up to, but not including, 0x100000: 0xF0000
        /// bytes, or 983,040.
        /// </summary>
        private const int FLASH_ADDRESS_END = 0x000100000;

        private OPMDeviceHost _opmDevHost;
        /// <summary>
        /// Opened by UpdateFirmware and kept after it returns, so FinalReboot can still use it;
        /// Dispose releases it.
        /// </summary>
        private V2OpmFwUpdStream _fwUpdStream;

        /// <summary>
        /// Leaves the host null, so a subclass using this constructor must override
        /// BootIntoV2FwUpdateMode.
        /// </summary>
        protected V2OpmFirmwareUpdater()
        {
        }

        public V2OpmFirmwareUpdater(OPMDeviceHost opmDevHost)
        {
            _opmDevHost = opmDevHost;
        }

        /// <summary>
        /// Returns at the first failed step with a result that names it; any exception is logged
        /// and reported as GeneralError. The stream is left open on every path, so callers still
        /// need to call Dispose.
        /// </summary>
        public V2OpmFwUpdateResult UpdateFirmware(Action<double?, V2OpmFwUpdateState> progressCallback)
        {
            try
            {
                // The firmware is parsed before the reboot, so bad firmware data throws while the
                // meter is still in normal mode.
                var hexRecords = GetFirmwareRecords();

                //note: progressCallback accepts values between 0-1, so we will use ratio val instead of percentage

                progressCallback(null, V2OpmFwUpdateState.BootingIntoFwUpdMode);
                BootIntoV2FwUpdateMode();
                // Polls for the update device for up to 60 s, checking every 2 s.
                _fwUpdStream = GetFwUpdStream(60000, 2000);

                if (_fwUpdStream == null)
                {
                    return V2OpmFwUpdateResult.BootIntoFwUpdModeFailed;
                }

                progressCallback(null, V2OpmFwUpdateState.ErasingFlash);
                if (!EraseFlash())
                {
                    return V2OpmFwUpdateResult.EraseFlashFailed;
                }

                progressCallback(null, V2OpmFwUpdateState.WritingFlash);
                if (!WriteFlash(hexRecords, progressCallback))
                {
                    return V2OpmFwUpdateResult.WriteFlashFailed;
                }

                // No state callback is made for verification; the caller last sees WritingFlash at
                // 1.
                if (!VerifyFlash(hexRecords))
                {
                    return V2OpmFwUpdateResult.VerifyFlashFailed;
                }

                return V2OpmFwUpdateResult.Success;
            }
            catch (Exception ex)
            {
                Logger.Error("", ex);
            }

            return V2OpmFwUpdateResult.GeneralError;
        }

        /// <summary>
        /// Sends reboot opcode 0x05 and waits 1 s for the reply; any failure is only logged. It
        /// needs the stream opened by UpdateFirmware, and with none it fails on a null reference.
        /// </summary>
        public void FinalReboot()
        {
            _fwUpdStream.Write(new byte[] {0x05});
            bool msgReceived, crcPassed;
            var msg = _fwUpdStream.Read(1000, out msgReceived, out crcPassed);
            if (msgReceived == false)
            {
                Logger.Warn("Timeout getting response from reboot cmd.");
            }
            else if (crcPassed == false)
            {
                Logger.Warn("Failed CRC check on response from reboot cmd.");
            }
            else if (msg[0] != 0x05)
            {
                Logger.Warn("Unexpected response from reboot cmd.");
            }
        }

        public void Dispose()
        {
            // Skips a stream that was never opened or is already disposed, so Dispose can be
            // called more than once.
            if (_fwUpdStream != null && _fwUpdStream.IsDisposed == false)
            {
                _fwUpdStream.Dispose();
            }
        }

        protected virtual void BootIntoV2FwUpdateMode()
        {
            Logger.Debug("Rebooting into firmware update mode...");
            _opmDevHost.BootIntoV2FwUpdateMode();
        }

        /// <summary>
        /// Scans serial ports with the matching hardware ID until one reports the requested serial
        /// number or the timeout passes. The matching stream is returned open and is owned by the
        /// caller; the others are disposed. An exception on any port disposes that port's stream
        /// and ends the search. The do-while makes at least one pass even with a zero timeout.
        /// </summary>
        private StringStream GetMatchingSCPIStream(string serNo, int timeoutMS, int sleepTimeMS)
        {
            HardwareID scpiDevHWID = new HardwareID(0x158E, 0x0805);
            using (USBCOMPortDiscovery scpiDiscovery = new USBCOMPortDiscovery(new HardwareID[] { scpiDevHWID }))
            {
                DateTime startTime = DateTime.Now;
                do
                {
                    foreach (COMPortInfo comPortInfo in scpiDiscovery.GetAvailableItems())
                    {
                        StringStream stringStream = null;
                        try
                        {
                            stringStream = new StringStream(new Communication.Streams.COMPortStream(comPortInfo.PortName));
                            stringStream.EndingTxChars = "\r";
                            stringStream.SplitRxOnLineBreaks = true;

                            if (GetSerNo(stringStream) == serNo)
                            {
                                return stringStream;
                            }

                            stringStream.Dispose();
                        }
                        catch
                        {
                            if (stringStream != null)
                            {
                                stringStream.Dispose();
                            }

                            throw;
                        }
                    }

                    System.Threading.Thread.Sleep(sleepTimeMS);
                } while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMS);
            }

            return null;
        }

        /// <summary>
        /// Opens the port, sends the serial-number query and waits 1 s for one line, returning null
        /// if the port fails to open or the wait times out. The queue is detached afterwards so it
        /// no longer collects from the stream.
        /// </summary>
        private string GetSerNo(StringStream stream)
        {
            if (!stream.Open())
            {
                Logger.Warn("Failed to open COM port " + stream.ConnectionString);
                return null;
            }

            MessageReceivedQueue<string> receiveQueue = new MessageReceivedQueue<string>(stream);
            stream.Send(":DEV:DATA:INST:SER:NUMB?");
            IReceivedMessage<string> response = receiveQueue.ReceiveNext(1000);
            receiveQueue.Detach(false);
            if (response.TimedOut)
            {
                Logger.Warn("Timed out getting serial number from " + stream.ConnectionString);
                return null;
            }

            return response.Message;
        }

        /// <summary>
        /// Takes the first device with the update hardware ID. If it fails to open, that stream is
        /// disposed and the search retries after the sleep. At least one check is made even with a
        /// zero timeout.
        /// </summary>
        private V2OpmFwUpdStream GetFwUpdStream(int timeoutMS, int sleepTimeMS)
        {
            HardwareID fwUpdDevHWID = new HardwareID(0x04D8, 0x3D);
            using (HIDHardwareDiscovery hidDisc = new HIDHardwareDiscovery(new HardwareID[] { fwUpdDevHWID }))
            {
                DateTime startTime = DateTime.Now;
                do
                {
                    var hidConnInfo = hidDisc.GetAvailableItems().FirstOrDefault();
                    if (hidConnInfo != null)
                    {
                        V2OpmFwUpdStream stream = new V2OpmFwUpdStream(hidConnInfo.HIDPath);
                        if (!stream.Open())
                        {
                            Logger.Warn("Failed to open FW Update HID stream.");
                            stream.Dispose();
                        }
                        else
                        {
                            return stream;
                        }
                    }

                    System.Threading.Thread.Sleep(sleepTimeMS);
                } while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMS);
            }

            return null;
        }

        /// <summary>
        /// Erasing can take a while, so the reply wait is 30 s. A timeout, a failed CRC or a reply
        /// that does not echo 0x02 all count as failure.
        /// </summary>
        protected bool EraseFlash()
        {
            Logger.Debug("Erasing flash...");
            _fwUpdStream.Write(new byte[] { 0x02 });
            bool msgReceived, crcPassed;
            var msg = _fwUpdStream.Read(30000, out msgReceived, out crcPassed);
            if (msgReceived == false)
            {
                Logger.Warn("Timed out getting rsp after Erase Flash cmd.");
                return false;
            }

            if (crcPassed == false)
            {
                Logger.Warn("CRC failed for rsp after Erase Flash cmd.");
                return false;
            }

            if (msg[0] != 0x02)
            {
                Logger.Warn("Unexpected rsp from Erase Flash cmd: " + MiscUtils.ToHexString(msg, null));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overridable so a subclass can supply other firmware; the default parses the built-in
        /// image.
        /// </summary>
        protected virtual IList<IntelHexRecord> GetFirmwareRecords()
        {
            return GetFirmwareRecords(OPMFirmware.V2MinnowFirmware.Firmware);
        }

        /// <summary>
        /// Reads the bytes as text in StreamReader's default encoding, one HEX record per line;
        /// every line, including a blank one, is passed to the parser.
        /// </summary>
        protected IList<IntelHexRecord> GetFirmwareRecords(byte[] hexBinary)
        {
            List<IntelHexRecord> records = new List<IntelHexRecord>();
            IntelHexParser ihp = new IntelHexParser();
            using (MemoryStream mem = new MemoryStream(hexBinary))
            {
                using (StreamReader sr = new StreamReader(mem))
                {
                    string line = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        records.Add(ihp.ParseRecord(line));
                    }
                }
            }

            return records;
        }

        private bool WriteFlash(IList<IntelHexRecord> hexRecords, Action<double?, V2OpmFwUpdateState> progressCallback)
        {
            Logger.Debug("Writing flash...");

            progressCallback(0, V2OpmFwUpdateState.WritingFlash);

            // Sends one program command per record: opcode 0x03 followed by the record's binary
            // form. Each command waits up to 30 s for its reply before the next is sent.
            for (int i = 0; i < hexRecords.Count; i++)
            {
                IntelHexRecord record = hexRecords[i];
                byte[] data = new byte[record.BinaryRecord.Length + 1];
                Array.Copy(record.BinaryRecord, 0, data, 1, record.BinaryRecord.Length);
                data[0] = 0x03;
                _fwUpdStream.Write(data);
                bool msgReceived, crcPassed;
                var msg = _fwUpdStream.Read(30000, out msgReceived, out crcPassed);
                if (msgReceived == false)
                {
                    Logger.Warn("Timed out getting rsp after Program Flash cmd on record " + i);
                    return false;
                }
                else if (crcPassed == false)
                {
                    Logger.Warn("CRC failed for rsp after Program Flash cmd on record " + i);
                    return false;
                }
                else if (msg[0] != 0x03)
                {
                    Logger.Warn("Unexpected rsp from Program Flash cmd on record " + i + ": " + MiscUtils.ToHexString(msg, null));
                    return false;
                }

                // Reported after each record as the count of records before it over the total.
                // With 4 records the values are 0 at the start, then 0, 0.25, 0.5 and 0.75, then 1
                // after the loop.
                progressCallback((double)i / hexRecords.Count, V2OpmFwUpdateState.WritingFlash);
            }

            progressCallback(1, V2OpmFwUpdateState.WritingFlash);

            return true;
        }

        private bool VerifyFlash(IList<IntelHexRecord> hexRecords)
        {
            // Nine-byte request: opcode 0x04, then the start address, then the length, each a
            // 4-byte int in BitConverter's byte order. Here the start is 0x10000 and the length is
            // 0xF0000.
            byte[] data = new byte[1 + 4 + 4];
            data[0] = 0x04;
            Array.Copy(BitConverter.GetBytes(FLASH_ADDRESS_BEGIN), 0, data, 1, 4);
            Array.Copy(BitConverter.GetBytes(FLASH_ADDRESS_END - FLASH_ADDRESS_BEGIN), 0, data, 5, 4);

            _fwUpdStream.Write(data);
            bool msgReceived, crcPassed;
            var msg = _fwUpdStream.Read(30000, out msgReceived, out crcPassed);
            if (msgReceived == false)
            {
                Logger.Warn("Timed out getting rsp from Get Checksum cmd.");
                return false;
            }
            else if (crcPassed == false)
            {
                Logger.Warn("CRC failed for rsp from Get Checksum cmd.");
                return false;
            }
            else if (msg[0] != 0x04)
            {
                Logger.Warn("Unexpected rsp from Get Checksum cmd: " + MiscUtils.ToHexString(msg, null));
                return false;
            }
            else
            {
                // The checksum is read from the two bytes after the echoed opcode.
                UInt16 flashCRC = BitConverter.ToUInt16(msg, 1);
                UInt16 expectedCRC = ComputeFlashCRC(hexRecords);
                if (flashCRC != expectedCRC)
                {
                    Logger.Warn("Verify flash CRC failed. Expected 0x{0:X2}, actual 0x{1:X2}", expectedCRC, flashCRC);
                }

                return flashCRC == expectedCRC;
            }
        }

        /// <summary>
        /// Rebuilds the expected flash image in a 16 MiB buffer. The buffer is first filled with
        /// 0xFF, then each DATA record is copied to its address, and the verify range is cut out
        /// and passed to the stream's CRC. Bytes that no record covers stay 0xFF, so they match
        /// only if the device's untouched flash also reads as 0xFF.
        /// </summary>
        private UInt16 ComputeFlashCRC(IList<IntelHexRecord> hexRecords)
        {
            byte[] rawflash = new byte[0x1000000];
            for (int i = 0; i < rawflash.Length; i++)
            {
                rawflash[i] = 0xFF;
            }

            foreach (IntelHexRecord record in hexRecords)
            {
                if (record.Type == RecordType.DATA)
                {
                    for (int i = 0; i < record.Length; i++)
                    {
                        rawflash[record.Address + i] = record.Data[i];
                    }
                }
            }

            byte[] flashArray = new byte[FLASH_ADDRESS_END - FLASH_ADDRESS_BEGIN];
            Array.Copy(rawflash, FLASH_ADDRESS_BEGIN, flashArray, 0, flashArray.Length);

            return V2OpmFwUpdStream.CalculateCRC(flashArray);
        }
    }
}
