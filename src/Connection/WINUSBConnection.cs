/*
 * Opens a USB recorder by its device path and exposes its two bulk endpoints as one Stream, which
 * frames are sent and received over. Open creates the file handle with CreateFile, binds WinUSB to
 * it, and returns a PipeStream that reaches back into this object for the WinUSB handle on every
 * transfer. Close frees that handle and then the file handle. Because the stream holds no handle
 * of its own, a read after Close finds the handle zero and returns 0 without calling the driver.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// A recorder on USB through the WinUSB driver (Windows only); the connect string is the
    /// device path. Frames travel over the first bulk OUT and bulk IN pipes.
    /// </summary>
    public class WINUSBConnection : FrameConnection
    {
        /// <summary>
        /// USB endpoint addresses carry the direction in bit 7, so 0x01 is OUT endpoint 1 and 0x81
        /// is IN endpoint 1.
        /// </summary>
        private const byte BulkOutPipe = 0x01;
        private const byte BulkInPipe = 0x81;

        /// <summary>
        /// _device owns the Win32 file handle and _winUsb the WinUSB handle made from it; _winUsb
        /// is zero whenever no link is open.
        /// </summary>
        private SafeFileHandle _device;
        private IntPtr _winUsb = IntPtr.Zero;

        protected override Stream Open(string connectString)
        {
            // The Win32 values are GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ |
            // FILE_SHARE_WRITE, OPEN_EXISTING, and FILE_ATTRIBUTE_NORMAL with
            // FILE_FLAG_OVERLAPPED.
            _device = CreateFile(connectString, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000080, IntPtr.Zero);
            // The || short-circuits, so WinUSB is never bound to an invalid handle; either failure
            // becomes a NotConnectedException naming the path.
            if (_device.IsInvalid || !WinUsb_Initialize(_device, out _winUsb))
            {
                throw new NotConnectedException("Could not open USB device " + connectString);
            }
            return new PipeStream(this);
        }

        protected override void Close()
        {
            // The WinUSB handle is freed before the file handle it was made from is closed.
            // Zeroing it makes a second Close harmless and makes later reads return 0.
            if (_winUsb != IntPtr.Zero)
            {
                WinUsb_Free(_winUsb);
                _winUsb = IntPtr.Zero;
            }
            // The ?. covers a Close with no Open before it.
            _device?.Dispose();
            _device = null;
        }

        /// <summary>
        /// The two bulk pipes as one stream.
        /// </summary>
        private class PipeStream : Stream
        {
            private readonly WINUSBConnection _owner;

            public PipeStream(WINUSBConnection owner)
            {
                _owner = owner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The driver fills its array from index 0, so data lands in a temporary array and
                // only the bytes actually read are copied to offset. For example, offset 10, count
                // 64 and 20 bytes read fills buffer[10..29] and returns 20.
                byte[] chunk = new byte[count];
                uint read;
                // A closed link or a failed transfer returns 0, which Stream readers take as end
                // of stream; Write throws instead.
                if (_owner._winUsb == IntPtr.Zero || !WinUsb_ReadPipe(_owner._winUsb, BulkInPipe, chunk, (uint)count, out read, IntPtr.Zero))
                {
                    return 0;
                }
                Array.Copy(chunk, 0, buffer, offset, (int)read);
                return (int)read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // The slice at offset is copied out because the driver sends from the start of the
                // array it is given.
                byte[] chunk = new byte[count];
                Array.Copy(buffer, offset, chunk, 0, count);
                uint written;
                if (!WinUsb_WritePipe(_owner._winUsb, BulkOutPipe, chunk, (uint)count, out written, IntPtr.Zero))
                {
                    throw new IOException("USB write failed");
                }
            }

            /// <summary>
            /// The pipes have no length or position, so only Read and Write work; Flush does
            /// nothing because each Write goes to the driver at once.
            /// </summary>
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        #region winusb.dll

        /// <summary>
        /// CharSet.Auto selects CreateFileW on current Windows, so the device path is passed as
        /// UTF-16.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Initialize(SafeFileHandle device, out IntPtr handle);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Free(IntPtr handle);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_ReadPipe(IntPtr handle, byte pipe, byte[] buffer, uint length, out uint transferred, IntPtr overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_WritePipe(IntPtr handle, byte pipe, byte[] buffer, uint length, out uint transferred, IntPtr overlapped);

        #endregion
    }
}
