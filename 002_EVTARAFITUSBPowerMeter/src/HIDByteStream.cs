/*
 * Wraps a HID device path as a byte-message stream. Open creates an overlapped handle, reads the
 * report sizes from the device capabilities, wraps the handle in an asynchronous FileStream and
 * starts a read loop. Each completed read drops the leading byte, raises MessageReceived and
 * queues the next read, so one read is outstanding while the stream is open. Send pads a message
 * to a full output report and writes it. A read or write failure marks the stream closed and
 * disposes it, and Dispose closes the FileStream and the native handle separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication;

using Microsoft.Win32.SafeHandles;
using EVTARA.FIT.Devices;
using System.ComponentModel;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Implements a message stream abstraction over a HID connection
    /// to a EVTARA power meter.
    /// </summary>
    public class HIDByteStream : IMessageStream<byte[]>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(HIDByteStream));
        private string _hidPath;
        /// <summary>
        /// Raw handle from CreateFile; it is zero whenever no handle is held, which is what Dispose
        /// checks before closing it.
        /// </summary>
        private IntPtr _nativeHandle;
        /// <summary>
        /// Report sizes in bytes from HidP_GetCaps, set by Open; each read uses the input size and
        /// each written report is the output size.
        /// </summary>
        protected short _inputBufferLength;
        protected short _outputBufferLength;
        private FileStream _fileStream;
        private bool _isOpen;

        /// <summary>
        /// Set at the start of Dispose and never cleared; Send and the read completion check it so
        /// no I/O starts on a stream being torn down.
        /// </summary>
        private bool _disposing;

        private IDictionary<string, object> _properties;

        public HIDByteStream(string hidPath)
            : this(hidPath, DeviceFamily.Unknown, null)
        {
        }

        /// <summary>
        /// Stores the device family and, only when not null, the stream format in Properties for
        /// consumers that read them from there.
        /// </summary>
        public HIDByteStream(string hidPath, DeviceFamily family, string streamFormat)
        {
            _hidPath = hidPath;
            Properties.Add("DeviceFamily", family);
            if (streamFormat != null)
            {
                Properties.Add("StreamFormat", streamFormat);
            }
        }
        #region IMessageStream<byte[]> Members

        public string ConnectionString
        {
            get { return _hidPath; }
        }

        public ConnectionType ConnectionType
        {
            get { return ConnectionType.USB; }
        }

        /// <summary>
        /// Index in the outgoing report where the message starts; with 1, byte 0 stays zero, the
        /// report ID position of a Windows HID report.
        /// </summary>
        protected int _sendBufferOffset = 1;
        public bool Open()
        {
            // Opening twice is a no-op that reports success.
            if (_isOpen) return true;

            _nativeHandle = Win32Usb.CreateFile(_hidPath,
                (uint)(Win32Usb.EFileAccess.GenericRead | Win32Usb.EFileAccess.GenericWrite),
                0, IntPtr.Zero, (uint)Win32Usb.ECreationDisposition.FileOpenIfExisting,
                (uint)Win32Usb.EFileAttributes.Overlapped,
                IntPtr.Zero);

            // CreateFile signals failure with INVALID_HANDLE_VALUE, which is -1.
            if (_nativeHandle != new IntPtr(-1))
            {
                IntPtr preparsedData;
                if (Win32Usb.HidD_GetPreparsedData(_nativeHandle, out preparsedData))
                {
                    try
                    {
                        Win32Usb.HidCaps capabilities;
                        Win32Usb.HidP_GetCaps(preparsedData,
                            out capabilities);
                        _inputBufferLength = capabilities.InputReportByteLength;
                        _outputBufferLength = capabilities.OutputReportByteLength;

                        // The SafeFileHandle does not own the handle (false), so closing the
                        // FileStream leaves it open and Dispose closes it with CloseHandle itself.
                        _fileStream = new FileStream(
                            new SafeFileHandle(_nativeHandle, false),
                            FileAccess.ReadWrite, _outputBufferLength,
                            true);
                        _isOpen = true;
                    }
                    catch (Exception ex)
                    {
                        var errorCode = Marshal.GetLastWin32Error();
                        Logger.Warn(String.Format("Exception opening HID stream. Win32 error code: 0x{0:X8}", errorCode), ex);
                    }
                    finally
                    {
                        // The preparsed data is needed only to read the capabilities and is freed
                        // whether or not the stream was created.
                        Win32Usb.HidD_FreePreparsedData(ref preparsedData);
                    }
                }
                else
                {
                    var errorCode = Marshal.GetLastWin32Error();
                    Logger.Warn(String.Format("Failed to open HID stream. Win32 error code: 0x{0:X8}", errorCode));
                }

                // A handle that did not become an open stream is closed, so a later Open starts
                // afresh.
                if (!_isOpen)
                {
                    Win32Usb.CloseHandle(_nativeHandle);
                    _nativeHandle = IntPtr.Zero;
                }
            }
            else
            {
                _nativeHandle = IntPtr.Zero;
                var errorCode = Marshal.GetLastWin32Error();
                Logger.Warn(String.Format("Failed to create HID device file. Win32 error code: 0x{0:X8}",
                    errorCode));
            }
            // The read loop is started only once _isOpen is set, so a failed Open leaves nothing
            // reading.
            if (_isOpen)
            {
                BeginAsyncRead();
            }

            return _isOpen;
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public void Send(byte[] msg)
        {
            // Example: with a 65-byte output report and offset 1, a 10-byte message fills bytes 1
            // to 10 and the rest stays zero. A message longer than the report less the offset
            // makes Array.Copy throw here, outside the try, so that exception reaches the caller.
            var buffer = new byte[_outputBufferLength];
            Array.Copy(msg, 0, buffer, _sendBufferOffset, msg.Length);
            var sent = false;
            try
            {
                if (_fileStream != null && !_disposing)
                {
                    _fileStream.Write(buffer, 0, buffer.Length);
                    sent = true;
                }
            }
            catch (Exception ex)
            {
                // A failed write marks the stream closed and disposes it. MessageSent is raised
                // below only for a message written.
                Logger.Debug(ex.Message);
                _isOpen = false;
                this.Dispose();
            }

            if (sent && MessageSent != null)
            {
                MessageSent(this, msg);
            }
        }

        new public event EventHandler<byte[]> MessageReceived;

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Returns at once on repeat calls, since Send, ReadCompleted and outside callers can
            // each call it.
            if (_disposing || IsDisposed) return;
            _disposing = true;
            Logger.Debug("disposing");
            try
            {
                if (_fileStream != null)
                {
                    _fileStream.Close();
                    _fileStream = null;
                }
                if (_nativeHandle != IntPtr.Zero)
                {
                    Logger.Debug("Closing {0}", _nativeHandle.ToInt32());
                    Win32Usb.CloseHandle(_nativeHandle);
                    _nativeHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            // IsDisposed is set even if closing threw, and Disposed is raised only on the call
            // that did the work.
            IsDisposed = true;
            if (Disposed != null) Disposed(this, EventArgs.Empty);
        }

        public bool IsDisposed
        {
            get;
            private set;
        }
        public event EventHandler Disposed;
        #endregion

        #region ICommunicationPort Members

        public IDictionary<string, object> Properties
        {
            get {
                // Created on first use; the constructors add to it, so it already holds entries
                // once the object exists.
                if (_properties == null) _properties = new Dictionary<string, object>();
                return _properties;
            }
        }

        private void BeginAsyncRead()
        {
            // A fresh buffer per read is passed as the async state, so ReadCompleted gets the
            // exact buffer that was filled and the next read can't overwrite it.
            byte[] readBuffer = new byte[_inputBufferLength];

            if (_fileStream != null)
            {
                _fileStream.BeginRead(readBuffer, 0, _inputBufferLength,
                    ReadCompleted, readBuffer);
            }
        }

        protected void ReadCompleted(IAsyncResult iResult)
        {
            try
            {
                // Once disposing starts, a completing read is dropped and no new read is queued,
                // which ends the loop.
                if (_fileStream != null && !_disposing)
                {
                    // EndRead rethrows a failure of the read; an IOException is caught below,
                    // closing the stream and ending the loop.
                    _fileStream.EndRead(iResult);
                    try
                    {
                        byte[] result = iResult.AsyncState as byte[];
                        // Drops byte 0, the report ID position; with a 65-byte input report the
                        // handler gets 64 bytes. The whole buffer is passed on, whatever count
                        // EndRead returned.
                        var newResult = new byte[result.Length - 1];
                        Array.Copy(result, 1, newResult, 0, newResult.Length);
                        if (MessageReceived != null)
                            MessageReceived(this, newResult);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex.Message);
                    }
                    finally
                    {
                        // The next read is queued even if a handler threw, so one bad message
                        // doesn't stop reception.
                        BeginAsyncRead();
                    }
                }
            }
            catch (IOException ex)
            {
                _isOpen = false;
                Logger.Debug(ex.Message);
                    this.Dispose();
            }

        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        new public event EventHandler<byte[]> MessageSent;
        #endregion

    }
}
