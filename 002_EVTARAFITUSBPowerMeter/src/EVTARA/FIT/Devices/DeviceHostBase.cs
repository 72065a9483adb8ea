using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// The base of a device host: it takes the messages of its device interface and hands each to
    /// the members registered under the message's name.
    /// </summary>
    public abstract class DeviceHostBase : INotifyPropertyChanged
    {
        #region - Fields -

        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(DeviceHostBase));

        protected IDeviceInterface _deviceInterface;

        /// <summary>
        /// Given to members so that setting it ends all their waits at once (for example when the
        /// connection dies). The base class never sets it.
        /// </summary>
        protected ManualResetEvent _abortAllWaitingHandle = new ManualResetEvent(false);

        private readonly Dictionary<object, List<DeviceMember>> _membersByMessageType
            = new Dictionary<object, List<DeviceMember>>();

        #endregion

        #region - Constructors -

        protected DeviceHostBase(IDeviceInterface deviceInterface)
        {
            _deviceInterface = deviceInterface;
            _deviceInterface.InterfaceMessageReceived += deviceInterface_InterfaceMessageReceived;
        }

        #endregion

        #region - INotifyPropertyChanged -

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region - Members -

        /// <summary>
        /// Routes the member's messages to it, and passes a property's value changes on as this
        /// host's PropertyChanged under the property's Name.
        /// </summary>
        protected void RegisterMember(DeviceMember member)
        {
            RegisterInputHandler(member);
            member.AttachToHost(NotifyPropertyChanged);
        }

        /// <summary>
        /// Routes the member's messages to it.
        /// </summary>
        protected void RegisterInputHandler(DeviceMember member)
        {
            lock (_membersByMessageType)
            {
                foreach (object messageType in member.InputMessageTypes)
                {
                    List<DeviceMember> members;
                    if (!_membersByMessageType.TryGetValue(messageType, out members))
                    {
                        members = new List<DeviceMember>();
                        _membersByMessageType[messageType] = members;
                    }
                    members.Add(member);
                }
            }
        }

        /// <summary>
        /// Registers, with <see cref="RegisterMember"/>, every member held in an instance field
        /// that <paramref name="currentType"/> itself declares (not its base classes). Fields that
        /// are null are skipped, so call it after the members are created.
        /// </summary>
        protected void RegisterAllMembers(Type currentType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.DeclaredOnly;
            foreach (FieldInfo field in currentType.GetFields(flags))
            {
                DeviceMember member = field.GetValue(this) as DeviceMember;
                if (member != null)
                    RegisterMember(member);
            }
        }

        /// <summary>
        /// Hands the message to each member registered under its MessageType (compared with
        /// Equals), in the order they were registered. Called on the thread that delivered it.
        /// </summary>
        protected virtual void OnInputMessage(InterfaceMessage msg)
        {
            if (msg == null || msg.MessageType == null)
                return;

            DeviceMember[] members;
            lock (_membersByMessageType)
            {
                List<DeviceMember> list;
                if (!_membersByMessageType.TryGetValue(msg.MessageType, out list))
                {
                    Logger.Debug("No member takes {0}.", msg.MessageType);
                    return;
                }
                members = list.ToArray();
            }

            foreach (DeviceMember member in members)
                member.OnInputMessage(msg);
        }

        /// <summary>
        /// Stops taking the device interface's messages.
        /// </summary>
        protected void DetatchDeviceInterface()
        {
            _deviceInterface.InterfaceMessageReceived -= deviceInterface_InterfaceMessageReceived;
        }

        #endregion

        private void deviceInterface_InterfaceMessageReceived(object sender, InterfaceMessageEventArgs e)
        {
            OnInputMessage(e.Message);
        }
    }
}
