using EVTARA.FIT.DotNetCommons.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;

namespace EVTARA.FIT.SmartClassFiber
{
    public abstract class FITDeviceHostBase : INotifyPropertyChanged
    {
        protected ISCFBinaryMsgStream _binaryMsgStream;
        protected SCFStringMsgStream _stringMsgStream;
        protected SCFStringMsgSynchronizer _stringMsgSynchronizer;

        /// <summary>
        /// Shared with the synchronizer so a single Set can release every pending wait at once.
        /// </summary>
        protected ManualResetEvent _abortAllWaitHandle; // Pass this everywhere to support the device exception shutdown mechanism

        /// <summary>
        /// Members whose command needs to be exactly matched (CmdPartsMatchingMode of All)
        /// Key: complete command
        /// Value: Members that get notified when a command arrives.
        /// </summary>
        protected IDictionary<string, IList<IReceiveSCFStringMessage>> _matchingAllMembers;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public FITDeviceHostBase(ISCFBinaryMsgStream binaryMsgStream)
        {
            _binaryMsgStream = binaryMsgStream;
            // Handlers are attached before the string stream is built, so binary handling is
            // registered first.
            _binaryMsgStream.MessageReceived += (o, e) => OnBinaryMsgReceived(e);

            _abortAllWaitHandle = new ManualResetEvent(false);

            _stringMsgStream = new SCFStringMsgStream(_binaryMsgStream);
            _stringMsgStream.MessageReceived += (o, e) => OnStringMsgReceived(e);

            _stringMsgSynchronizer = new SCFStringMsgSynchronizer(_stringMsgStream, _abortAllWaitHandle);

            // Command keys match regardless of case, so a reply in a different letter case still
            // reaches its member.
            _matchingAllMembers = new Dictionary<string, IList<IReceiveSCFStringMessage>>(new CaseInsensitiveStringComparer());
        }

        #region Private/Protected Methods

        /// <summary>
        /// Only members in All mode are registered; any other mode is silently ignored here.
        /// </summary>
        protected void RegisterMember(IFITDeviceMember member)
        {
            // Add to one or more response queue
            CmdPartsMatching matchMode = member.CmdPartsMatchingMode;

            // Several members may share one command; all of them get each matching reply.
            if (matchMode == CmdPartsMatching.All)
            {
                // Key is command
                GetMembersList(_matchingAllMembers, member.Command).Add(member);
            }

        }

        private IList<IReceiveSCFStringMessage> GetMembersList(IDictionary<string, IList<IReceiveSCFStringMessage>> dictionary, string key)
        {
            IList<IReceiveSCFStringMessage> responseQueue;
            if (dictionary.ContainsKey(key))
            {
                // Member exists, use it
                responseQueue = dictionary[key];
            }
            else
            {
                // Member doesn't exist, create it
                responseQueue = new List<IReceiveSCFStringMessage>();
                dictionary[key] = responseQueue;
            }
            return responseQueue;
        }

        protected void RegisterAllMembers(Type currentType)
        {
            // DeclaredOnly means each level of the class hierarchy must call this with its own
            // type, and fields must already hold their members when it runs.
            foreach (var member in currentType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Fields that are null or not members are skipped.
                IFITDeviceMember fitdevMember = member.GetValue(this) as IFITDeviceMember;
                if (fitdevMember != null)
                {
                    RegisterMember(fitdevMember);
                }
            }
        }

        #endregion

        #region Protected Event Handlers

        /// <summary>
        /// Subclasses can override this, and then call back down to base implementation at end of override
        /// if they want automatic message delegation.
        /// </summary>
        protected virtual void OnBinaryMsgReceived(SCFBinaryMessage msg)
        {
        }

        /// <summary>
        /// Subclasses can override this, and then call back down to base implementation at end of override
        /// if they want automatic message delegation.
        /// </summary>
        protected virtual void OnStringMsgReceived(SCFStringMessage msg)
        {

            // Send to new queues that are based on exact command match of all characters
            IList<IReceiveSCFStringMessage> membersWithAllCmdPartsMatching;
            // Replies with no registered command are dropped without notice.
            if (_matchingAllMembers.TryGetValue(msg.Cmd, out membersWithAllCmdPartsMatching))
            {
                // Iterate through interested members directly (no extra collection allocation/copying occurs)
                int count = membersWithAllCmdPartsMatching.Count;
                // The count is read once, so members added to this list during dispatch are not
                // notified for this message.
                for (int i = 0; i < count; i++)
                    membersWithAllCmdPartsMatching[i].OnStringMsgReceived(msg);
            }
        }

        #endregion
    }
}
