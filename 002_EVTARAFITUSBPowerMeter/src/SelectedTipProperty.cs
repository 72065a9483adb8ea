/*
 * Tracks the selected tip index and turns the meter's yes/no reply to a set request into a
 * concrete index. Both set methods remember the requested index before handing off to the base.
 * FirstChanceHandler then rewrites the reply message so the base receives an integer.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    using EVTARA.FIT.Devices;

    internal class SelectedTipProperty : DeviceProperty<int>
    {
        public SelectedTipProperty(ISendInterfaceMessage msgSender)
            : base("SelectedTipIndex", "SelectedTipIndex", msgSender)
        {
        }

        #region override - setting property

        private int _userSetValue;

        public override void RequestSetValue(int value)
        {
            // Stored before the base call, so the value is already in place if the reply arrives
            // while the request is still in progress.
            _userSetValue = value;
            base.RequestSetValue(value);
        }

        public override bool SetValue(WaitTimeOut timeOut, int value)
        {
            _userSetValue = value;
            return base.SetValue(timeOut, value);
        }

        protected override void FirstChanceHandler(ref InterfaceMessage msg)
        {
            if (msg.MessageType is string && (string)msg.MessageType == "SelectedTipIndex")
            {
                // For example, after a request for 3, a true reply becomes index 3, and a false
                // reply becomes the last returned index, such as 1.
                if (msg.Data != null && msg.Data is bool)
                {
                    bool success = (bool)msg.Data;
                    if (success)
                    {
                        msg = new InterfaceMessage("SelectedTipIndex", _userSetValue);
                    }
                    else
                    {
                        msg = new InterfaceMessage("SelectedTipIndex", _returnedValue);
                    }
                }
            }
        }
        #endregion
    }
}
