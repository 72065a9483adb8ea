namespace EVTARA.FIT.USBPowerMeter {
	/// <summary>
	/// Constants for the valid Record Types that we can be passed from the meter.
	/// </summary>
	public enum RecordType {
		DATA					= 0,
		END_OF_FILE			    = 1,
		EXTENDED_SEGMENT_ADDRESS= 2,
		START_SEGMENT_ADDRESS	= 3,
		EXTENDED_LINEAR_ADDRESS	= 4,
		START_LINEAR_ADDRESS	= 5
	}
}
