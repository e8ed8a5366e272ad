/*
 * Wraps a named memory-mapped region of fixed size in one view stream, so the BinaryReader and
 * BinaryWriter over it share a single position: each read or write starts where the last one
 * ended, and SeekToBegin moves it back to offset 0. Create must run before any read or write,
 * because it builds the view, the reader and the writer. Close releases the view and the mapping.
 * ReadString decodes raw UTF-16 bytes rather than the reader's length-prefixed strings.
 * AddHandleAccessRule is static and changes access on whatever kernel object handle it is given.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using GoldLimiterShared.Helpers;

namespace GLProtector.Helpers
{
    /// <summary>
    /// A named shared memory block with one position that reads and writes move on.
    /// Values are little-endian, as the Windows clients write them.
    /// </summary>
    public class SharedMemoryHelper
    {
        /// <summary>
        /// These are the Windows SE_OBJECT_TYPE value for kernel objects and the flag that selects
        /// the DACL.
        /// </summary>
        private const int SE_KERNEL_OBJECT = 6;
        private const int DACL_SECURITY_INFORMATION = 4;

        private readonly string name;
        private readonly int size;
        private MemoryMappedFile memoryFile;
        private MemoryMappedViewStream view;
        private BinaryReader reader;
        private BinaryWriter writer;

        public SharedMemoryHelper(string name, int size)
        {
            this.name = name;
            this.size = size;
        }

        public void Create()
        {
            // CreateOrOpen attaches to an existing mapping of this name, so another party can
            // create it first and both see the same bytes.
            memoryFile = MemoryMappedFile.CreateOrOpen(name, size);
            view = memoryFile.CreateViewStream(0, size);
            // The reader and writer wrap the same view, so reading after writing continues past
            // the written bytes unless SeekToBegin runs first.
            reader = new BinaryReader(view, Encoding.Unicode);
            writer = new BinaryWriter(view, Encoding.Unicode);
        }

        public void Close()
        {
            view.Dispose();
            memoryFile.Dispose();
        }

        public void SeekToBegin()
        {
            view.Position = 0;
        }

        public int ReadInt()
        {
            return reader.ReadInt32();
        }

        public long ReadLong()
        {
            return reader.ReadInt64();
        }

        public byte[] ReadBytes(int count)
        {
            return reader.ReadBytes(count);
        }

        /// <summary>
        /// Reads length UTF-16 characters, as the clients write wide strings.
        /// </summary>
        public string ReadString(int length)
        {
            // Two bytes per character are read, so a length of 5 consumes 10 bytes.
            return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        public void Write(int value)
        {
            writer.Write(value);
        }

        public void Write(long value)
        {
            writer.Write(value);
        }

        public void Write(byte[] bytes, int count)
        {
            // Only the first count bytes are written, starting at index 0 of the array.
            writer.Write(bytes, 0, count);
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint SetSecurityInfo(IntPtr handle, int objectType, int securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

        /// <summary>
        /// Gives the kernel object a null DACL, so every user's processes can open it.
        /// </summary>
        public static void AddHandleAccessRule(IntPtr handle)
        {
            try
            {
                // The result is a Win32 error code, where 0 means success.
                uint result = SetSecurityInfo(handle, SE_KERNEL_OBJECT, DACL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (result != 0)
                {
                    // A failure is only logged, and the caller goes on.
                    Logger.LogError("SetSecurityInfo failed with error {0}", result);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
