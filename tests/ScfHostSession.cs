using System;
using System.Linq;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.SmartClassFiber;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A simulated SCF device and the chain a caller builds over it: its link (TCP to a port of
    /// this machine, or its USB serial port), the identified message streams, the microscope
    /// interface discovery of its family, and the host the caller makes on the interface found:
    /// a DolphinDeviceHost for a DolphinDevInterface or OrcaPCMDevInterface, a BTMDeviceHost for
    /// an OrcaBTMDevInterface. Handsets and BTM microscopes also get their OrcaHandsetDevHost.
    /// </summary>
    sealed class ScfHostSession : IDisposable
    {
        public SimulatedScfDevice Device;
        public IDiscovery<IMessageStream<byte[]>> Links;
        public IDiscovery<ISCFBinaryMsgStream> Streams;
        public DolphinDevInterfaceDiscovery Dolphins;
        public OrcaDevInterfaceDiscovery Orcas;
        public IMicroscopeDevInterface Interface;
        public DolphinDeviceHost Host;
        public OrcaHandsetDevHost Handset;

        public ScfHostSession(string model, HardwareID hardwareID, bool overUsb = false, string serialNumber = "SN00C0FFEE", string firmwareVersion = "3.1.4.15", bool merged = false)
            : this(new SimulatedScfDevice(model, serialNumber, firmwareVersion, hardwareID), overUsb, merged)
        {
        }

        /// <param name="merged">The links of each device are merged into one composite stream
        /// (SCFCompositeStreamDiscovery), which also runs the heartbeat on them.</param>
        public ScfHostSession(SimulatedScfDevice device, bool overUsb = false, bool merged = false)
        {
            Device = device;
            int port = ScfChain.FreePort();
            if (overUsb)
                Links = new COMPortStreamDiscovery(new[] { device.HardwareID });
            else
                Links = new TCPDeviceStreamDiscovery(port, "127.0.0.1");
            var streams = new SCFBinaryMsgStreamDiscovery(Links);
            IDiscovery<ISCFBinaryMsgStream> identified = streams;
            if (merged)
                identified = new SCFCompositeStreamDiscovery(streams);
            Streams = identified;
            IDiscovery<IMicroscopeDevInterface> microscopes;
            if (HardwareIDs.Dolphin.Contains(device.HardwareID))
                microscopes = Dolphins = new DolphinDevInterfaceDiscovery(identified);
            else
                microscopes = Orcas = new OrcaDevInterfaceDiscovery(identified);
            if (overUsb)
                device.AttachUsb();
            else
                device.ConnectTcp(port);

            // A handset arrives before the interfaces of its parts; one without a microscope has none.
            if (Orcas != null)
                Handset = MeterSession.WaitFor(() => ((IDiscovery<OrcaHandsetDevHost>)Orcas).GetAvailableItems().FirstOrDefault(), 15000);
            if (Handset == null || (Handset.DeviceType != SCFDeviceType.HD4i && Handset.DeviceType != SCFDeviceType.OLP_82))
                Interface = MeterSession.WaitFor(() => microscopes.GetAvailableItems().FirstOrDefault(), 15000);
            if (Interface is OrcaBTMDevInterface)
                Host = new BTMDeviceHost((OrcaBTMDevInterface)Interface);
            else if (Interface != null)
                Host = new DolphinDeviceHost((SCFDeviceInterfaceBase)Interface);
            if (Handset != null && Host != null)
            {
                Assert.Same(Handset, Orcas.TryFindHandset((IDeviceInterface)Interface));
                Handset.MicDeviceHost = Host;
            }
        }

        public BTMDeviceHost Btm
        {
            get { return (BTMDeviceHost)Host; }
        }

        public void Dispose()
        {
            if (Host != null) Host.Dispose();
            if (Handset != null) Handset.Dispose();
            if (Dolphins != null) Dolphins.Dispose();
            Device.Dispose();
            ((IDisposable)Links).Dispose();
        }
    }
}
