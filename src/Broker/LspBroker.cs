/*
 * Serves file operations to other processes through a named shared-memory block and four named
 * events. RunBroker creates the memory and events, then loops: it signals the live event, waits up
 * to two seconds for a request, passes any request to ProcessCommand, and closes idle streams.
 * Each request begins at offset 0 with an operation code, followed by a timestamp and a process id
 * that are hashed into a key. That key lets oFileHandles track each client's open stream across
 * calls. Replies overwrite the same memory from offset 0 and are announced on the response event,
 * after which the broker waits up to two seconds for the client's ack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using GLProtector.Helpers;
using GoldLimiterShared.Helpers;
using TimeSyncService;

namespace Broker
{
    internal class LspBroker
    {
        /// <summary>
        /// One block carries both requests and replies. Handlers read their fields in order after
        /// ProcessCommand seeks to the start.
        /// </summary>
        private SharedMemoryHelper MemHelper;
        /// <summary>
        /// Stop clears this from outside the loop. The loop only sees the change after its current
        /// wait of up to two seconds ends.
        /// </summary>
        private bool continueRunning;
        private const String SHARED_MEMORY_NAME = "Global\\AxiomLSPBroker";
        private const String MUTEX_NAME = @"LSPBrokerMutex";

        /// <summary>
        /// 102400 bytes is the whole block, and it bounds how much one read reply can carry.
        /// </summary>
        private const Int32 SHARED_MEM_SIZE = 102400; //100 kb shared memory

        private static LspBroker _instance;

        /// <summary>
        /// Lazily creates one broker on the first call and returns that same instance afterwards.
        /// </summary>
        public static LspBroker GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LspBroker();
            }

            return _instance;
        }

        /// <summary>
        /// The broker waits on memoryUpdated and brokerAck, and it sets responseUpdated and
        /// brokerLive.
        /// </summary>
        private EventWaitHandle memoryUpdatedHandle;
        private EventWaitHandle responseUpdatedHandle;
        private EventWaitHandle brokerLiveHandle;
        private EventWaitHandle brokerAckHandle;

        /// <summary>
        /// Holds open streams keyed by the hex MD5 of a client's timestamp and process id. Entries
        /// leave on close, on idle expiry or at shutdown.
        /// </summary>
        private Dictionary<string, BrokeredFile> oFileHandles;

        public LspBroker()
        {
            oFileHandles = new Dictionary<string, BrokeredFile>();
        }
       
        public void RunBroker()
        {
            Thread.Sleep(1000);
            Logger.LogNotice("StartBroker...");
            try
            {
                MemHelper = new SharedMemoryHelper(SHARED_MEMORY_NAME, SHARED_MEM_SIZE);
                MemHelper.Create();

                //==============================================================
                // Event Handles Security Creation
                //--------------------------------------------------------------

                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Gives every account (the World SID) Modify and Synchronize on the events, so
                // other processes can both set them and wait on them.
                var ev = new EventWaitHandleAccessRule(sid, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);

                var ehs = new EventWaitHandleSecurity();

                ehs.AddAccessRule(ev);

                Logger.LogNotice("About to create the synchronization event.");

                bool createdNew;

                try
                {
                    // Each event is opened if it already exists and is otherwise created with that
                    // rule. All four are auto-reset, so one Set releases one waiter and then
                    // clears.
                    memoryUpdatedHandle = EventWaitHandle.OpenExisting("LSPBrokerMemoryUpdated");
                }
                catch
                {
                    memoryUpdatedHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "LSPBrokerMemoryUpdated", out createdNew, ehs);
                }

                try
                {
                    responseUpdatedHandle = EventWaitHandle.OpenExisting("LSPBrokerResponseUpdated");
                }
                catch
                {
                    responseUpdatedHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "LSPBrokerResponseUpdated", out createdNew, ehs);
                }

                try
                {
                    brokerLiveHandle = EventWaitHandle.OpenExisting("LSPBrokerLive");
                }
                catch
                {
                    brokerLiveHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "LSPBrokerLive", out createdNew, ehs);
                }

                try
                {
                    brokerAckHandle = EventWaitHandle.OpenExisting("LSPBrokerAck");
                }
                catch
                {
                    brokerAckHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "LSPBrokerAck", out createdNew, ehs);
                }

                Logger.LogNotice("Memory Handles Openned");

                Logger.LogNotice("AddHandleAccessRule");
                // Applies the helper's extra access rule to each event handle, whether the event
                // was opened or created.
                SharedMemoryHelper.AddHandleAccessRule(memoryUpdatedHandle.SafeWaitHandle.DangerousGetHandle());
                SharedMemoryHelper.AddHandleAccessRule(responseUpdatedHandle.SafeWaitHandle.DangerousGetHandle());
                SharedMemoryHelper.AddHandleAccessRule(brokerLiveHandle.SafeWaitHandle.DangerousGetHandle());
                SharedMemoryHelper.AddHandleAccessRule(brokerAckHandle.SafeWaitHandle.DangerousGetHandle());

                Logger.LogNotice("Entering into loop");

                continueRunning = true;

                while (continueRunning)
                {
                    // Set on every pass, so a client can check that the broker is running by
                    // waiting on this event.
                    brokerLiveHandle.Set();

                    // The two-second timeout keeps the loop turning, so the live signal, the idle
                    // cleanup and the continueRunning check still happen when no requests arrive.
                    if (memoryUpdatedHandle.WaitOne(2000, false))
                    {
                        ProcessCommand();
                    }
            
                    CleanStreams();
                }

                // After Stop, every stream that is still open is closed before the memory and the
                // events are released.
                foreach (var hd in oFileHandles.Values)
                {
                    hd.Stream().Close();
                }
                oFileHandles.Clear();

                MemHelper.Close();

                memoryUpdatedHandle.Close();
                responseUpdatedHandle.Close();
                brokerLiveHandle.Close();
                brokerAckHandle.Close();

            }

            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Rethrows after logging, so the caller sees the failure and "Stopped" is not
                // logged.
                throw;
            }

            Logger.LogNotice("Stopped");
        }

        public void Stop()
        {
            continueRunning = false;
            Logger.LogNotice("continueRunning=false");
        }


        private void CleanStreams()
        {
            // Expired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its keys throws InvalidOperationException.
            var itemsToRemove = new List<string>();

            foreach (var k in oFileHandles.Keys)
            {
                var hd = oFileHandles[k];

                if (hd.IsExpired())
                {
                    hd.Stream().Close();

                    itemsToRemove.Add(k);
                }
            }

            foreach (var sk in itemsToRemove)
            {
                oFileHandles.Remove(sk);
            }

        }

        private void ProcessCommand()
        {
            MemHelper.SeekToBegin();

            // Every request starts at offset 0 with an int operation code, followed by the
            // handler's own fields.
            var command = (BrokerOperation)MemHelper.ReadInt();

            bool res = false;

            try
            {
                switch (command)
                {
                    case BrokerOperation.OpenFileStream:
                        res = OpenFileStream();
                        break;
                    case BrokerOperation.CloseFileStream:
                        res = CloseFileStream();
                        break;
                    case BrokerOperation.ReadFromFileStream:
                        res = ReadFromFileStream();
                        // The read handler has already written its own reply (status, size, bytes)
                        // and signalled responseUpdated. It therefore only waits for the ack here
                        // and returns, which skips the single-int status reply below.
                        brokerAckHandle.WaitOne(2000, false);
                        return;
                    case BrokerOperation.SeekFileStreamPos:
                        res = SeekFileStreamPos();
                        break;
                    case BrokerOperation.WriteToFileStream:
                        res = WriteToFileStream();
                        break;
                }
            }
            catch (Exception ex)
            {
                // If a handler throws, res stays false and the client receives status 0. An
                // unknown code matches no case and also replies 0.
                Logger.LogException(ex);
            }

            MemHelper.SeekToBegin();
            // The reply is one int at offset 0: 1 for success and 0 otherwise.
            MemHelper.Write(res ? 1 : 0);
            responseUpdatedHandle.Set();

            brokerAckHandle.WaitOne(2000, false);
        }

        /// <summary>
        /// Builds the dictionary key from the client's pair. For example, timestamp 1000 and
        /// process 42 give "Timestamp:1000 : ProcessId:42", whose MD5 is rendered as 32 lowercase
        /// hex characters. The same pair always yields the same key, which is how later requests
        /// find the stream that Open created.
        /// </summary>
        private string ComputeStreamKeyFromId(int timeStamp, int processId)
        {
            using (var md5Hash = MD5.Create())
            {
                string source = String.Format("Timestamp:{0} : ProcessId:{1}", timeStamp, processId);

                byte[] data = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(source));

                var sBuilder = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }
                return sBuilder.ToString();

            }

        }

        /// <summary>
        /// Consumes the timestamp and then the process id, which every request carries right after
        /// the operation code.
        /// </summary>
        private string ReadStreamKey()
        {
            int timeStamp = MemHelper.ReadInt();
            int processId = MemHelper.ReadInt();

            return ComputeStreamKeyFromId(timeStamp, processId);
        }

        /// <summary>
        /// After the key, the request holds the mode, access, share, idle timeout and name length,
        /// then the name itself. If the key already has a stream, the method returns false and
        /// leaves that stream untouched.
        /// </summary>
        private bool OpenFileStream()
        {
            string streamKey = ReadStreamKey();

            FileMode fileMode = (FileMode)MemHelper.ReadInt();
            FileAccess fileAccess = (FileAccess)MemHelper.ReadInt();
            FileShare fileShare = (FileShare)MemHelper.ReadInt();

            // This idle timeout is stored with the stream. A value of zero or less means
            // CleanStreams never closes it.
            int timeOut = MemHelper.ReadInt();

            int stringLen = MemHelper.ReadInt();
            string fileName = MemHelper.ReadString(stringLen);

            if (!oFileHandles.ContainsKey(streamKey))
            {
                FileStream fileS;

                try
                {
                    // Only files inside the program's folder are served.
                    string folder = FileHelper.ApplicationProgramDataFolder;
                    // GetFullPath resolves ".." segments, so "..\other.txt" lands outside the
                    // folder and fails the prefix check. If fileName is absolute, Path.Combine
                    // returns it unchanged and the check decides. Appending the separator stops a
                    // sibling folder such as "<folder>Backup\x" from passing as a prefix match.
                    fileName = Path.GetFullPath(Path.Combine(folder, fileName));
                    if (!fileName.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        Logger.LogError("Unable to open a file outside the program folder: {0}", fileName);

                        return false;
                    }

                    fileS = new FileStream(fileName, fileMode, fileAccess, fileShare);

                    // The constructor stamps the access time, so a new stream starts its idle
                    // period at once.
                    var hd = new BrokeredFile(fileS, timeOut);

                    oFileHandles.Add(streamKey, hd);

                    return true;

                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);

                    return false;

                }
            }

            Logger.LogError("Stream is already open");

            return false;

        }

        private bool CloseFileStream()
        {
            // A close request holds only the key. An unknown key returns false.
            string streamKey = ReadStreamKey();

            if (oFileHandles.ContainsKey(streamKey))
            {
                oFileHandles[streamKey].Stream().Close();

                oFileHandles.Remove(streamKey);

                return true;
            }

            Logger.LogError("Unable to close not-opened stream");

            return false;
        }

        private bool ReadFromFileStream()
        {
            string streamKey = ReadStreamKey();

            // The answer's status and size come before the bytes in the shared memory.
            Int32 sizeToRead = Math.Min(MemHelper.ReadInt(), SHARED_MEM_SIZE - 8);

            byte[] readBytes = new byte[sizeToRead];

            int size = 0;

            if (oFileHandles.ContainsKey(streamKey))
            {
                oFileHandles[streamKey].RefreshAccessTime();

                // Read can return fewer bytes than requested, and 0 at end of file. The client
                // gets this actual count and must use it instead of its requested length.
                size = oFileHandles[streamKey].Stream().Read(readBytes, 0, sizeToRead);

                MemHelper.SeekToBegin();
                MemHelper.Write(1);

                MemHelper.Write(size); //actual bytes read

                MemHelper.Write(readBytes, size); //actual bytes read

                responseUpdatedHandle.Set();

                return true;


            }

            Logger.LogError("Unable to read from a non-opened stream");

            MemHelper.SeekToBegin();
            // For an unknown key, the whole reply is status 0 with no size field.
            MemHelper.Write(0);

            responseUpdatedHandle.Set();


            return false;

        }

        private bool SeekFileStreamPos()
        {
            string streamKey = ReadStreamKey();

            // A seek request holds the key, an 8-byte offset, then the origin as an int SeekOrigin
            // value.
            var offset = MemHelper.ReadLong();
            var origin = (SeekOrigin)MemHelper.ReadInt();

            if (oFileHandles.ContainsKey(streamKey))
            {
                try
                {
                    oFileHandles[streamKey].RefreshAccessTime();

                    // Errors such as seeking before the start of the file are caught, logged and
                    // reported as false.
                    oFileHandles[streamKey].Stream().Seek(offset, origin);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);

                    return false;
                }

            }

            Logger.LogError("Unable to seekFileStreamPos a non-opened stream");

            return false;

        }

        private bool WriteToFileStream()
        {
            string streamKey = ReadStreamKey();

            // A write request holds the key, the byte count, then that many bytes. The payload is
            // consumed even when the key is unknown.
            Int32 bytesSize = MemHelper.ReadInt();
            Byte[] writeBytes = MemHelper.ReadBytes(bytesSize);

            if (oFileHandles.ContainsKey(streamKey))
            {
                try
                {
                    oFileHandles[streamKey].RefreshAccessTime();

                    oFileHandles[streamKey].Stream().Write(writeBytes, 0, bytesSize);
                    // The stream is flushed after each write, so the data reaches the file before
                    // success is reported.
                    oFileHandles[streamKey].Stream().Flush();

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);

                    return false;
                }

            }

            Logger.LogError("Unable to write to a non-opened stream");

            return false;

        }


        /// <summary>
        /// Pairs an open stream with its idle timeout and its last-access stamp taken from
        /// TimeTracker.
        /// </summary>
        private class BrokeredFile
        {
            private long previousStamp;
            private FileStream fs;
            private int timeOutInMs;

            public FileStream Stream()
            {
                return fs;
            }
            private void SetFileStream(FileStream _fs)
            {
                fs = _fs;
            }
            public int IdleTimeout()
            {
                return timeOutInMs;
            }
            private void SetTimeOut(int _timeOut)
            {
                timeOutInMs = _timeOut;
            }
            /// <summary>
            /// A stream is expired when the time since its last access exceeds the timeout, in
            /// TimeTracker's units. For example, timeout 5000, last stamp 10000 and now 15001 give
            /// 5001 &gt; 5000, so it is expired.
            /// </summary>
            public bool IsExpired()
            {
                if (IdleTimeout() > 0)
                {
                    long currentStamp = (long) TimeTracker.GetInstance().GetCurrentValue();

                    return (currentStamp - previousStamp) > IdleTimeout();
                }

                return false;
            }

            public BrokeredFile(FileStream _fs, int _timeOut)
            {
                SetFileStream(_fs);
                SetTimeOut(_timeOut);
                RefreshAccessTime();
            }

            public void RefreshAccessTime()
            {
                previousStamp = (long) TimeTracker.GetInstance().GetCurrentValue();

            }
        }

        /// <summary>
        /// These values are the codes clients write at offset 0.
        /// </summary>
        private enum BrokerOperation
        {
            OpenFileStream = 1,
            CloseFileStream = 2,
            WriteToFileStream = 3,
            SeekFileStreamPos = 4,
            ReadFromFileStream = 5
        }

    }
}
