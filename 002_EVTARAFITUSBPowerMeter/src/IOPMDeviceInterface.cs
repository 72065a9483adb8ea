using System;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Power Meter Device interface. This is the common device type for
    /// USB devices that are power meters.
    /// </summary>
    public interface IOPMDeviceInterface : IDeviceInterface
    {
        /// <summary>
        /// Is the unlock needed to complete any action?
        /// </summary>
        bool PerformUnlock { get; }

        /// <summary>
        /// Is the device an orca? If so, set this to true.
        /// </summary>
        bool IsORCA { get; }

        /// <summary>
        /// Is the device an olp87? If so, set this to true.
        /// </summary>
        bool IsOLP87 { get; }

        /// <summary>
        /// The serial number of the device.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// This event is raised after a reconnected attempt has been succesful.
        /// You should wait for this event after the reconnected attempt to return
        /// and then make any calls that you would normally do your first device
        /// interaction.
        /// </summary>
        event EventHandler Reconnected;

        /// <summary>
        /// This event is raised when the input stream processing catches an
        /// exception somewhere in the processing.
        /// </summary>
        event EventHandler<ExceptionEventArgs> InputProcException;

        /// <summary>
        /// This event is raised when the output stream processing catches an
        /// exception somewhre in the processing.
        /// </summary>
        event EventHandler<ExceptionEventArgs> OutputProcException;

        /// <summary>
        /// Causes the device to attempt to reconnect a new stream.
        /// </summary>
        /// <param name="ioStream">The stream to reconnect on.</param>
        void Reconnect(IDeviceIOStream ioStream);
    }
}
