/*
 * A device TCP server stream that keeps HardwareID, DeviceFamily and StreamFormat in the base
 * stream's Properties dictionary, under keys of the same names. It can also delay each send by one
 * shared sleep value.
 */
using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Communication;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Provides a message stream interface for the TCP port.
	/// </summary>
	public class TCPDeviceStream : TCPServerStream
	{
		private static ILogger Logger = LoggingService.GetLogger(typeof(TCPDeviceStream));

		/// <summary>
		/// Static, so one value applies to every instance; zero or a negative value sends with no
		/// delay.
		/// </summary>
		public static int SendSleepMS { get; set; }

		public TCPDeviceStream(string ipAddress, int port)
			: base(ipAddress, port)
		{
		}

		public EVTARA.FIT.Devices.HardwareID HardwareID
		{
			get
			{
				// A missing key, or a stored value of another type, yields a new default
				// HardwareID.
				var hardwareID = new EVTARA.FIT.Devices.HardwareID();
				if ( Properties.ContainsKey("HardwareID") )
				{
					object val = Properties["HardwareID"];
					if ( val is EVTARA.FIT.Devices.HardwareID )
						hardwareID = (EVTARA.FIT.Devices.HardwareID)val;
				}
				return hardwareID;
			}
			internal set
			{
				Properties["HardwareID"] = value;
			}
		}

		public EVTARA.FIT.Devices.DeviceFamily DeviceFamily
		{
			get
			{
				// Falls back to the enum's default value when the key is absent or holds another
				// type.
				var deviceFamily = default(EVTARA.FIT.Devices.DeviceFamily);
				if ( Properties.ContainsKey("DeviceFamily") )
				{
					object val = Properties["DeviceFamily"];
					if ( val is EVTARA.FIT.Devices.DeviceFamily)
						deviceFamily = (EVTARA.FIT.Devices.DeviceFamily)val;
				}
				return deviceFamily;
			}
			internal set
			{
				Properties["DeviceFamily"] = value;
			}
		}

		public string StreamFormat
		{
			get
			{
				return Properties.ContainsKey("StreamFormat") ? Properties["StreamFormat"] as string : null;
			}
			internal set
			{
				Properties["StreamFormat"] = value;
			}
		}

		/// <summary>
		/// Overridden to introduce a delay on an as needed basis
		/// </summary>
		/// <param name="msg"></param>
		public override void Send(byte[] msg)
		{
			if ( SendSleepMS > 0 )
			{
				// Blocks the calling thread before every message is sent.
				System.Threading.Thread.Sleep(SendSleepMS);
			}

			base.Send(msg);
		}
	}
}
