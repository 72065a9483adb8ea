/*
 * Turns the text stream into request/response calls. A MessageSynchronizer matches each reply to
 * its command ignoring case, and the results are copied into SCFCmdResponse objects. Some commands
 * have replies that can't be matched one to one. For these, accumulators keyed by command prefix
 * collect every matching incoming message while SendAndReceiveMultiPart runs, and an echo command
 * marks when the device is done. The accumulators are shared with the stream event handler and
 * guarded by _lock.
 */
using EVTARA.FIT.Communication;
using EVTARA.FIT.DotNetCommons.Collections;
using System;
using EVTARA.FIT.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFStringMsgSynchronizer : IDetachable, IDisposable
    {
        private MessageSynchronizer<SCFStringMessage, string, string> _synchronizer;
        private SCFStringMsgStream _stream;
        private IDictionary<string, IList<SCFStringMessage>> _accumulators;
        private object _lock;

        public SCFStringMsgSynchronizer(SCFStringMsgStream stream)
            : this(stream, null)
        { }

        public SCFStringMsgSynchronizer(SCFStringMsgStream stream, EventWaitHandle abortAllWaitHandle)
        {
            _lock = new object();
            // Subscribed before the synchronizer, so a reply is gathered (or not) before it wakes
            // the caller waiting for it, not into an accumulator the caller adds next.
            _stream = stream;
            _stream.MessageReceived += stream_MessageReceived;
            _synchronizer = new MessageSynchronizer<SCFStringMessage, string, string>(stream, new CaseInsensitiveStringComparer());
            _synchronizer.AbortAllWaitHandle = abortAllWaitHandle;
        }

        private void stream_MessageReceived(object sender, SCFStringMessage e)
        {
            // The null check runs outside the lock because the dictionary, once created, is never
            // set back to null.
            if (_accumulators != null)
            {
                lock (_lock)
                {
                    if (_accumulators.Count == 0)
                        return;

                    // A message goes to each accumulator whose key begins its command, so an
                    // accumulator for "NET" also takes "NETX". The match is case-sensitive against
                    // keys stored in upper case, which fits the commands Parse upper-cases.
                    foreach (string cmd in _accumulators.Keys.Where(s => e.Cmd.StartsWith(s)))
                        _accumulators[cmd].Add(e);
                }
            }
        }

        public SCFCmdResponse SendAndReceive(string cmd, string arg, int timeout = -1)
        {
            SCFStringMessage msg = new SCFStringMessage(cmd, arg);
            IReceivedMessage<SCFStringMessage> recMsg = _synchronizer.SendAndReceive(msg, true, timeout);
            SCFCmdResponse cmdResponse = new SCFCmdResponse();
            cmdResponse.Cmd = cmd;
            cmdResponse.Arg = arg;
            cmdResponse.TimedOut = recMsg.TimedOut;
            cmdResponse.TimeOut = timeout;

            // When no message arrived, CmdError and Response stay at their defaults.
            if (recMsg.Message != null)
            {
                cmdResponse.CmdError = recMsg.Message.CmdError;
                cmdResponse.Response = recMsg.Message.Response;
            }

            return cmdResponse;
        }

        public SCFCmdResponse SendAndReceive(string cmd, int timeout = -1)
        {
            return SendAndReceive(cmd, null, timeout);
        }

        public SCFCmdResponse Receive(string cmd, int timeout = -1)
        {
            IReceivedMessage<SCFStringMessage> recMsg = _synchronizer.Receive(cmd, false, timeout);
            SCFCmdResponse cmdResponse = new SCFCmdResponse();
            cmdResponse.Cmd = cmd;
            cmdResponse.TimedOut = recMsg.TimedOut;
            cmdResponse.TimeOut = timeout;

            if (recMsg.Message != null)
            {
                cmdResponse.CmdError = recMsg.Message.CmdError;
                cmdResponse.Response = recMsg.Message.Response;
            }

            return cmdResponse;
        }

        public SCFMultiPartResponse SendAndReceiveMultiPart(string sendCmd, string receiveCmd, string completionEcho, int timeout = -1)
        {
            //The synchronizer alone doesnt work for some commands such as NET, in which case all the repsonses are collected,
            //and are only available once the command completes. This is because the synchronizer expects FIFO incoming messages, once a command
            //completes then is to sit and wait for another response.
            //For this case, we have to use the accumulator instead, where all commands are captured.
            IList<SCFStringMessage> accumulator = AddAccumulator(receiveCmd);
            // The accumulator is registered before sending, so no early reply is missed. The
            // command is sent raw without waiting, and then the ECH round trip blocks until its
            // echo returns.
            _stream.Send(sendCmd);
            SCFCmdResponse echoResponse = SendAndReceive("ECH", completionEcho, timeout);
            // Removing the accumulator stops further collection, but the returned list is the same
            // object and stays with the caller. After a timeout it may hold only part of the
            // replies.
            RemoveAccumulator(receiveCmd);
            return new SCFMultiPartResponse()
            {
                SendCmd = sendCmd,
                ReceiveCmd = receiveCmd,
                CompletionEcho = completionEcho,
                TimeOut = timeout,
                TimedOut = echoResponse.TimedOut,
                Responses = accumulator
            };
        }

        private IList<SCFStringMessage> AddAccumulator(string command)
        {
            IList<SCFStringMessage> accumulator;

            lock (_lock)
            {
                if (_accumulators == null)
                    _accumulators = new Dictionary<string, IList<SCFStringMessage>>(new CaseInsensitiveStringComparer());

                // The lookup ignores case, so a second add for the same command returns the
                // existing list and both callers share it.
                if (_accumulators.ContainsKey(command))
                {
                    accumulator = _accumulators[command];
                }
                else
                {
                    List<SCFStringMessage> list = new List<SCFStringMessage>();
                    // Keys are stored in upper case to match the upper-cased commands that Parse
                    // produces.
                    _accumulators.Add(command.ToUpperInvariant(), list);
                    accumulator = list;
                }
            }

            return accumulator;
        }

        private void RemoveAccumulator(string command)
        {
            lock (_lock)
            {
                if (_accumulators != null)
                {
                    _accumulators.Remove(command);
                }
            }
        }

        #region IDetachable Members
        public EventWaitHandle AbortAllWaitHandle
        {
            get
            {
                return _synchronizer.AbortAllWaitHandle;
            }
            set
            {
                _synchronizer.AbortAllWaitHandle = value;
            }
        }
        /// <summary>
        /// Unsubscribes the accumulator handler before detaching the synchronizer; Dispose does the
        /// same and then disposes the synchronizer.
        /// </summary>
        public void Detach(bool recursive = true)
        {
            _stream.MessageReceived -= stream_MessageReceived;
            _synchronizer.Detach(recursive);
        }

        public void Dispose()
        {
            _stream.MessageReceived -= stream_MessageReceived;
            _synchronizer.Dispose();
        }
        #endregion
    }
}
