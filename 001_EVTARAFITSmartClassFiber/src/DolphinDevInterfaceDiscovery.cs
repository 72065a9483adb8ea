/*
 * Builds microscope device interfaces for the Dolphin family from lower-level stream discoveries
 * and keeps them keyed by the connection of their stream. One constructor follows a discovery of
 * raw byte streams and the other a discovery of binary message streams. Each adds the streams
 * already present, then reacts to arrival and removal events. A USB connection must first pass
 * speed negotiation, which can reset the device to full or high speed and reject it, leaving it to
 * arrive again. The process environment variable p5kForceFS is shared across instances: once it is
 * "true", later negotiations keep devices at full speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.FiberChek.Microscopes;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Items in the base class are keyed by the interface's ConnectionPathID, but add and remove
    /// look them up by the stream's ConnectionString, so the code relies on these two being the
    /// same value.
    /// </summary>
    public class DolphinDevInterfaceDiscovery : DiscoveryBase<IMicroscopeDevInterface, string>, IDisposable
    {
        private static ILogger Logger = LoggingService.GetLogger(typeof(DolphinDevInterfaceDiscovery));
        /// <summary>
        /// Only one of the two discovery fields is set, depending on which constructor ran; the
        /// other stays null, and Dispose checks both.
        /// </summary>
        private IDiscovery<IMessageStream<byte[]>> _streamDisco;
        private IDiscovery<ISCFBinaryMsgStream> _streamDisco2;

        /// <summary>
        /// Raised when a newly seen device does not answer, either while its device info is read or
        /// during speed negotiation; no interface is created for that device.
        /// </summary>
        public event EventHandler UnresponsiveDeviceConnected;

        /// <summary>
        /// Accepts only the Dolphin, Bufeo, Boto and Chum device types, through the message-stream
        /// AddDeviceImpl overload; streams already known are added before the arrival and removal
        /// handlers are attached.
        /// </summary>
        public DolphinDevInterfaceDiscovery(IDiscovery<ISCFBinaryMsgStream> binMsgStreamDisco)
            : base(mdi => (string)MiscUtils.Cast<SCFDeviceInterfaceBase>(mdi).ConnectionPathID)
        {
            _streamDisco2 = binMsgStreamDisco;

            foreach (ISCFBinaryMsgStream bms in _streamDisco2.GetAvailableItems())
            {
                AddDeviceImpl(bms);
            }

            _streamDisco2.ItemArrived += new EventHandler<ISCFBinaryMsgStream>(streamDisco2_ItemArrived);
            _streamDisco2.ItemRemoved += new EventHandler<ISCFBinaryMsgStream>(streamDisco2_ItemRemoved);
        }

        public DolphinDevInterfaceDiscovery(IDiscovery<IMessageStream<byte[]>> streamDisco, EventHandler unresponsiveDeviceHandler = null)
            : base(mdi => (string)MiscUtils.Cast<SCFDeviceInterfaceBase>(mdi).ConnectionPathID)
        {
            // The optional handler is attached before any existing stream is probed, so it also
            // hears about unresponsive devices found during construction.
            if (unresponsiveDeviceHandler != null)
            {
                this.UnresponsiveDeviceConnected += unresponsiveDeviceHandler;
            }

            _streamDisco = streamDisco;

            foreach (IMessageStream<byte[]> stream in streamDisco.GetAvailableItems())
            {
                AddDeviceImpl(stream);
            }

            streamDisco.ItemArrived += new EventHandler<IMessageStream<byte[]>>(streamDisco_ItemArrived);
            streamDisco.ItemRemoved += new EventHandler<IMessageStream<byte[]>>(streamDisco_ItemRemoved);
        }
        
        private void streamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
        {
            AddDeviceImpl(e);
        }

        private void streamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
        {
            RemoveDeviceImpl(e);
        }

        /// <summary>
        /// Wraps the byte stream in a binary message stream and reads its device info to decide
        /// whether to keep it. A connection string already in Items is ignored, so a repeated
        /// arrival does not create a second interface. Unlike the message-stream overload, this
        /// path applies no device type filter.
        /// </summary>
        private void AddDeviceImpl(IMessageStream<byte[]> byteStream)
        {
            if (!Items.ContainsKey(byteStream.ConnectionString))
            {
                SCFBinaryMsgStream msgStream = SCFBinaryMsgStream.Get(byteStream);
                SCFUtils.PopulateDeviceInfo(msgStream);

                // The unresponsive device is reported and its message stream disposed; nothing is
                // added, so a later arrival on the same port is probed again.
                if (msgStream.IsNotResponding)
                {
                    if (UnresponsiveDeviceConnected != null)
                    {
                        UnresponsiveDeviceConnected.Invoke(this, EventArgs.Empty);
                    }

                    msgStream.Dispose();

                    return;
                }

                if (this.NegotiateUSBSpeed(msgStream))
                {
                    Logger.Debug("Creating new DolphinDevInterface on \"{0}\"", byteStream.ConnectionString);
                    // The kept interface is built on the byte stream rather than on msgStream;
                    // when negotiation rejects the device, only msgStream is disposed.
                    var devInt = new DolphinDevInterface(byteStream);
                    this.AddItem(devInt);
                }
                else
                {
                    msgStream.Dispose();
                }
            }
        }

        private void streamDisco2_ItemArrived(object sender, ISCFBinaryMsgStream e)
        {
            AddDeviceImpl(e);
        }

        private void streamDisco2_ItemRemoved(object sender, ISCFBinaryMsgStream e)
        {
            RemoveDeviceImpl(e);
        }
        

        /// <summary>
        /// A stream of any other device type is ignored and left open. A matching stream that fails
        /// negotiation is disposed here, so its owner must not expect to reuse it.
        /// </summary>
        private void AddDeviceImpl(ISCFBinaryMsgStream msgStream)
        {
            SCFDeviceType devType = msgStream.DeviceType;

            if (devType == SCFDeviceType.Dolphin
                || devType == SCFDeviceType.Bufeo
                || devType == SCFDeviceType.Boto
                || devType == SCFDeviceType.Chum)
            {
                if (!this.Items.ContainsKey(msgStream.ConnectionString))
                {
                    if (NegotiateUSBSpeed(msgStream))
                    {
                        Logger.Debug("Creating new DolphinDevInterface on \"{0}\"", msgStream.ConnectionString);
                        var devInt = new DolphinDevInterface(msgStream);
                        this.AddItem(devInt);
                    }
                    else
                    {
                        msgStream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the device may be added now. Non-USB connections pass straight
        /// through. For USB, a temporary interface and device host probe the device, and the mode
        /// it reports selects the path. FULL accepts the device as it is, and AUTO defers to
        /// AutoNegotiateSpeed. HIGH tries an unlock and forces full speed if the unlock fails.
        /// Returns false for an unresponsive device and whenever a USB reset was issued.
        /// </summary>
        private bool NegotiateUSBSpeed(ISCFBinaryMsgStream stream)
        {
            if (stream.ConnectionType != ConnectionType.USB)
                return true;

            bool ret = true;

            Logger.Trace("=========================NEGOTIATING USB SPEED=====================================");

            try
            {
                DolphinDevInterface devInt = new DolphinDevInterface(stream);
                DolphinDeviceHost deviceHost = new DolphinDeviceHost(devInt);
                if (deviceHost.IsNotResponding)
                {
                    if (this.UnresponsiveDeviceConnected != null)
                    {
                        this.UnresponsiveDeviceConnected.Invoke(this, EventArgs.Empty);
                    }

                    ret = false;
                }
                else
                {
                    // A device without the mode setting is treated as AUTO. A device that supports
                    // the setting but reports no value is treated as FULL, which accepts it
                    // without any reset.
                    USBConnectMode? connectMode;
                    if (deviceHost.IsUSBConnectModeSupported)
                    {
                        connectMode = deviceHost.USBConnectMode;
                        Logger.Trace("USBConnectMode = " + connectMode.ToString());
                    }
                    else
                    {
                        connectMode = USBConnectMode.AUTO;
                        Logger.Trace("USBConnectMode not supported. Defaulting to AUTO.");
                    }

                    if (!connectMode.HasValue)
                        connectMode = USBConnectMode.FULL;

                    if (connectMode.HasValue)
                    {
                        switch (connectMode.Value)
                        {
                            case USBConnectMode.FULL:
                                break;
                            case USBConnectMode.AUTO:
                                ret = this.AutoNegotiateSpeed(deviceHost);
                                break;
                            case USBConnectMode.HIGH:
                                // In HIGH mode a successful unlock accepts the device at its
                                // current speed; a failed unlock drops it to full speed and
                                // rejects it.
                                if (!deviceHost.TryUnlock())
                                {
                                    ret = this.ForceFullSpeed(deviceHost);
                                }
                                break;
                        }
                    }
                }

                // The probe objects are detached before returning; an exception from the probe
                // skips this step and reaches the caller after the closing trace in the finally
                // block.
                devInt.Detach(false);
                deviceHost.Detach();
            }
            finally
            {
                Logger.Trace("====================FINISHED NEGOTIATING USB SPEED===================================");
            }

            return ret;
        }

        /// <summary>
        /// Returns true to accept the device at its current speed and false after resetting its USB
        /// link. Firmware older than MinRSUVersion is accepted unchanged. Otherwise the current
        /// speed is read. With the force flag set, a high-speed device is reset to full speed and
        /// any other device is accepted. Without the flag, the device must unlock and report both
        /// its high-speed failure flag and its reset count, or it is forced to full speed.
        /// </summary>
        private bool AutoNegotiateSpeed(DolphinDeviceHost deviceHost)
        {
            Version firmwareVersion = deviceHost.FirmwareVersion;
            USBSpeed curSpeed = USBSpeed.FS;
            USBSpeed reqSpeed = USBSpeed.FS;

            //QDevice force projectOxygen release scenario we are loading and using old drivers, but it will be
            //in use by newer version of software first, due to UCs with OCs available as a field upgrade
            string forceFSEnvVar = "p5kForceFS";
            // The comparison ignores case, so "TRUE" also sets the flag; an unset variable or any
            // other text leaves it false.
            bool forceFSpeed = (string.Compare(Environment.GetEnvironmentVariable(forceFSEnvVar), "true", true) == 0);

            //QDevice does this version of firmware understand high speed?
            if (firmwareVersion >= DolphinDeviceHost.MinRSUVersion)
            {
                // This point is reached only when the firmware is at least MinRSUVersion. Older
                // firmware falls through and returns true with no change.
                deviceHost.GetSpeed(out curSpeed);

                if (forceFSpeed)
                {
                    if (curSpeed == USBSpeed.HS)
                    {
                        return this.ForceFullSpeed(deviceHost);
                    }
                }
                else
                {
                    int resetCount = 0;
                    bool highSpeedFailure = false;

                    if (deviceHost.TryUnlock())
                    {
                        if (!deviceHost.GetHighSpeedFailure(out highSpeedFailure))
                        {
                            Logger.Error("Unable to get high speed failure count from device");
                            return this.ForceFullSpeed(deviceHost);
                        }

                        if (!deviceHost.GetResetCount(out resetCount))
                        {
                            Logger.Error("Unable to get reset count from device");
                            return this.ForceFullSpeed(deviceHost);
                        }

                        //QDevice reset count (or high speed failure) means we should be at full speed, always
                        //this will only happen the first time because the failure and reset count will be stored on the device.
                        if(resetCount > 0 | highSpeedFailure == true)
                        {
                            System.Environment.SetEnvironmentVariable(forceFSEnvVar, "true");
                        }

                        // Worked cases: at FS with count 0 and no failure, HS is requested and the
                        // device is reset and rejected. At HS with count 0 the speed is kept and
                        // the device accepted. At FS with count 1 the speed is kept, but the flag
                        // was just set for later devices.
                        if (curSpeed == USBSpeed.FS && resetCount == 0 && highSpeedFailure == false)
                        {
                            reqSpeed = USBSpeed.HS;
                        }
                        else
                        {
                            reqSpeed = curSpeed;
                        }

                    }
                    else
                    {
                        return this.ForceFullSpeed(deviceHost);
                    }

                    //QDevice either reset us back to FS or we need to hop onto High Skeed...
                    if (reqSpeed != curSpeed)
                    {
                        Logger.Trace("Resetting device to {0}", reqSpeed.ToString());

                        // The requested speed is passed to the device by its enum name.
                        deviceHost.ResetUSB(reqSpeed.ToString());
                        // Returning to FS also sets the force flag, so the device's next arrival
                        // takes the forced branch and is accepted at full speed.
                        if (reqSpeed == USBSpeed.FS)
                        {
                            System.Environment.SetEnvironmentVariable(forceFSEnvVar, "true");
                        }
                        //QDevice return false so this device is not added
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the same flag that AutoNegotiateSpeed reads, resets the link to full speed and
        /// always returns false, so callers reject the device until it arrives again.
        /// </summary>
        private bool ForceFullSpeed(DolphinDeviceHost deviceHost)
        {
            System.Environment.SetEnvironmentVariable("p5kForceFS", "true");
            deviceHost.ResetUSB(USBSpeed.FS.ToString());
            return false;
        }

        /// <summary>
        /// Disposes and removes the interface registered for this connection string. An unknown
        /// connection string, such as that of a device rejected during negotiation, is ignored.
        /// </summary>
        private void RemoveDeviceImpl(IMessageStream<byte[]> byteStream)
        {
            if (this.Items.ContainsKey(byteStream.ConnectionString))
            {
                var devInt = (DolphinDevInterface)Items[byteStream.ConnectionString];

                devInt.Dispose();
                Logger.Debug("Removing DolphinDevInterface on COM port \"{0}\"", byteStream.ConnectionString);
                RemoveItem(devInt);
            }
        }

        /// <summary>
        /// Applies the same four-type filter as the add path, so removal events for streams of
        /// other types never touch Items.
        /// </summary>
        private void RemoveDeviceImpl(ISCFBinaryMsgStream msgStream)
        {
            SCFDeviceType devType = msgStream.DeviceType;

            if (devType == SCFDeviceType.Dolphin
                || devType == SCFDeviceType.Bufeo
                || devType == SCFDeviceType.Boto
                || devType == SCFDeviceType.Chum)
            {
                if (this.Items.ContainsKey(msgStream.ConnectionString))
                {
                    var devInt = (DolphinDevInterface)Items[msgStream.ConnectionString];

                    devInt.Dispose();
                    Logger.Debug("Removing DolphinDevInterface on \"{0}\"", msgStream.ConnectionString);
                    RemoveItem(devInt);
                }
            }
        }

        /// <summary>
        /// Stops following the stream discovery, disposes every interface still held and then
        /// empties the collection.
        /// </summary>
        public void Dispose()
        {
            // Detaching with a newly created delegate works because delegates compare equal by
            // target and method.
            if (_streamDisco != null)
            {
                _streamDisco.ItemArrived -= new EventHandler<IMessageStream<byte[]>>(streamDisco_ItemArrived);
                _streamDisco.ItemRemoved -= new EventHandler<IMessageStream<byte[]>>(streamDisco_ItemRemoved);
            }

            if (_streamDisco2 != null)
            {
                _streamDisco2.ItemArrived -= new EventHandler<ISCFBinaryMsgStream>(streamDisco2_ItemArrived);
                _streamDisco2.ItemRemoved -= new EventHandler<ISCFBinaryMsgStream>(streamDisco2_ItemRemoved);
            }

            // A DolphinDevInterface monitors the underlying msg stream when it is arrived and
            // in general assumes that the owner is taking care of disposing the msg stream.
            // In this class, however, the byte and msg streams aren't held onto by the 
            // parent, so to prevent a leak, we must dispose the msg streams here.
            foreach (IDisposable devInt in Items.Values.OfType<IDisposable>().ToList())
            {
                // The ToList copy lets the loop finish even if disposing an interface changes
                // Items.
                devInt.Dispose();
            }

            Items.Clear();
        }
    }
}
