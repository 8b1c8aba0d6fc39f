/*
 * Maps JSON file-share listings into managed objects and declares P/Invoke bindings into two
 * native libraries for TCP and UDP messaging, file sharing, file transfer, licensing and a virtual
 * access point. FileDirectory.FromJson walks a JSON tree recursively. It feeds each child flagged
 * as a directory back through itself and turns every other child into a FileObject. The ValvoroNET
 * class pairs raw native entry points with wrappers that allocate a string or byte buffer, call
 * the native function, convert the output and release unmanaged memory. Handles returned by the
 * Create functions are passed back as ctx to later calls on the same object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace SharpNET
{
    /// <summary>
    /// One file entry from a listing; every field is set once by the constructor and stays publicly
    /// writable afterwards.
    /// </summary>
    public class FileObject
    {
        public string fileName;
        public string filePath;
        public string fileId;
        public long fileSize;
        public string qmd5;
        public string ownerId;
        public string fileType;

        /// <summary>
        /// Each field is read with the indexer, which yields null for an absent key, so calling
        /// ToObject on it throws NullReferenceException; every key read here must be present in the
        /// JSON.
        /// </summary>
        public FileObject(JObject jo)
        {
            fileName = jo["fileName"].ToObject<string>();
            filePath = jo["filePath"].ToObject<string>();
            fileId = jo["fileId"].ToObject<string>();
            fileSize = jo["fileSize"].ToObject<long>();
            // The JSON key and the field name differ here, so renaming either one must keep this
            // mapping.
            qmd5 = jo["quickMd5"].ToObject<string>();
            ownerId = jo["ownerId"].ToObject<string>();
            fileType = jo["fileType"].ToObject<string>();
        }
    }

    /// <summary>
    /// Tree node of a listing; subDir and subFile are created with the object, so a directory
    /// without children still has empty, non-null lists.
    /// </summary>
    public class FileDirectory
    {
        public string fileName;
        public List<FileDirectory> subDir = new List<FileDirectory>();
        public List<FileObject> subFile = new List<FileObject>();

        /// <summary>
        /// Private so that instances come only from FromJson.
        /// </summary>
        private FileDirectory()
        { }

        /// <summary>
        /// Recurses once per nesting level. Example:
        /// {"fileName":"a","children":[{"fileName":"b","directory":true},{file keys...}]} gives a
        /// node "a" with one entry in subDir ("b", itself with empty lists) and one FileObject in
        /// subFile, in input order.
        /// </summary>
        public static FileDirectory FromJson(JObject jo)
        {
            FileDirectory d = new FileDirectory();
            d.fileName = jo["fileName"].ToObject<string>();
            // When this yields null, the loop is skipped and the node is returned with only its
            // name set.
            JArray children = VelreVio.VelreVio.GetJsonValue<JArray>(jo, "children", null);
            if (children != null)
            {
                foreach(var child in children)
                {
                    // The cast throws InvalidCastException if an array element is not a JSON
                    // object.
                    JObject item = (JObject)child;
                    // A child whose flag yields false is parsed as a file, so it must carry every
                    // key the FileObject constructor reads.
                    bool b = VelreVio.VelreVio.GetJsonValue(item, "directory", false);
                    if (b)
                    {
                        // The subtree is fully built before it is added, so the parent's lists
                        // always hold complete children.
                        FileDirectory subdir = FromJson(item);
                        d.subDir.Add(subdir);
                    }
                    else
                    {
                        FileObject f = new FileObject(item);
                        d.subFile.Add(f);
                    }
                }
            }

            return d;
        }
    }

    /// <summary>
    /// Static bindings; every import uses Cdecl and CharSet.Unicode, so string arguments cross as
    /// UTF-16. Some raw imports are private and reached only through same-named managed wrappers
    /// further down.
    /// </summary>
    public class ValvoroNET
    {
        /// <summary>
        /// The returned handle is the ctx for the other TcpServer calls. If native code calls
        /// fnCallback after Create returns, the caller must keep a reference to the delegate so the
        /// garbage collector does not reclaim it.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_TcpServer_Create(int port, string cfg, ValvoroNET_CallbackDelegate fnCallback, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Destroy(IntPtr ctx);

        /// <summary>
        /// data and len pass a raw buffer pointer and its byte count alongside the cmd and json
        /// strings.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Send(IntPtr ctx, string cmd, string json, IntPtr data, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Send_To(IntPtr ctx, string target, string cmd, string json, IntPtr data, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Send_To_DataFlow(IntPtr ctx, string df, string exec, string cmd, string json, IntPtr data, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Config(IntPtr ctx, string cfg);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_Disconnect(IntPtr ctx, string devId);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_AssignGroup(IntPtr ctx, string devId, string groupId);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_File_Append(IntPtr ctx, string filePath, string linkPath);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_File_Remove(IntPtr ctx, string linkPath);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_File_CreateDirectory(IntPtr ctx, string linkPath);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_File_SetNotify(IntPtr ctx, FileShareNotify_CallbackDelegate fnCallback, IntPtr userdata);

        /// <summary>
        /// The native code writes into desc, whose capacity is set by the caller; no wrapper in
        /// this class calls it.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_TcpServer_File_GetDirectory(IntPtr ctx, string linkPath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder desc, IntPtr ptrSize);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpServer_File_Sync(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_TcpServer_File_GetManager(IntPtr ctx);

        /// <summary>
        /// Same callback type as the TCP server, so one handler signature serves both.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_UdpSocket_Create(int port, string cfg, ValvoroNET_CallbackDelegate fnCallback, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_UdpSocket_Destroy(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_UdpSocket_Send(IntPtr ctx, string dest_ip, UInt16 dest_port, string cmd, string json);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_UdpSocket_Send_Raw(IntPtr ctx, string dest_ip, UInt16 dest_port, IntPtr data, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_UdpSocket_Config(IntPtr ctx, string cfg);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_Uninitialize();

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_Initialize(string licType, string lic);

        /// <summary>
        /// Returns only a status code; CheckLicense2 also fills a text buffer.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_CheckLicense(string appId, string modId);

        /// <summary>
        /// Raw form wrapped by the three-argument overload with an out string.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_CheckLicense2(string appId, string modId, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lic);

        /// <summary>
        /// Private; the public overload with the same name parses the text it writes.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ValvoroNET_EnumIpV4([MarshalAs(UnmanagedType.LPWStr)] StringBuilder ips);

        /// <summary>
        /// Takes raw pointers rather than strings: the wrapper fills them with UTF-8 text and reads
        /// them back after the call.
        /// </summary>
        [DllImport("VirtualAP.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int VAP_OpenVirutalAP(IntPtr ptrSsid, IntPtr ptrKey);

        [DllImport("VirtualAP.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void VAP_CloseVirtualAP();

        [DllImport("VirtualAP.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int VAP_GetCurrentSSID([MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbSSID, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbName);

        [DllImport("VirtualAP.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int VAP_QueryVirtualAP([MarshalAs(UnmanagedType.LPWStr)] StringBuilder cfg);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_Send(IntPtr ctx, string df, string cmd, string json, IntPtr data, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_Close(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_TcpSocket_Create(ValvoroNET_CallbackDelegate fnCallback, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_TcpSocket_Connect(IntPtr ctx, string ip, int port, string cinfo);

        /// <summary>
        /// Like Connect but also passes newStyle and a data buffer with its length.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_TcpSocket_Connect2(IntPtr ctx, string ip, int port, string cinfo, int newStyle, IntPtr ptrData, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_Destroy(IntPtr ctx);

        /// <summary>
        /// session is a 64-bit value that the caller passes through.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_File_Append(IntPtr ctx, string remotePath, string linkPath, Int64 session);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_File_Remove(IntPtr ctx, string linkPath);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_File_SetNotify(IntPtr ctx, FileShareNotify_CallbackDelegate fnCallback, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_TcpSocket_File_GetDirectory(IntPtr ctx, string linkPath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder desc, IntPtr ptrSize);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_File_Sync(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_TcpSocket_File_GetManager(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_TcpSocket_File_Config(IntPtr ctx, string dir, string fcId, string fsId);

        /// <summary>
        /// remotePath is an output buffer; the SendFile wrapper sizes it and turns it into a
        /// string.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_SendFile(IntPtr ctx, Int64 session, string target, string filePath, string dir, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder remotePath, FileProgressNotify_CallbackDelegate fnNotify, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ValvoroNET_GetFile(IntPtr ctx, Int64 session, string remoteId, string remotefile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder localfile, FileProgressNotify_CallbackDelegate fnNotify, IntPtr userdata);

        /// <summary>
        /// The returned Int64 is passed back unchanged by FileStream_Open; later Read, Seek and
        /// Close calls take a session argument.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 ValvoroNET_FileStream_Open(IntPtr ctx, Int64 session, string remoteId, string remotefile);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 ValvoroNET_FileStream_Read(IntPtr ctx, Int64 session, IntPtr buff, int len);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 ValvoroNET_FileStream_Seek(IntPtr ctx, Int64 session, Int64 offset, int whence);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_FileStream_Close(IntPtr ctx, Int64 session);

        /// <summary>
        /// Uses its own callback type, which reports an int fd instead of a sender string and
        /// carries no binary payload.
        /// </summary>
        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ValvoroNET_SimpleTcpServer_Create(int port, VALVORO_SIMPLE_NET_CALLBACK fnNet, IntPtr userdata);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_SimpleTcpServer_Destroy(IntPtr ctx);

        [DllImport("ValvoroNET.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ValvoroNET_SimpleTcpServer_Send(IntPtr ctx, int fd, string cmd, string json);

        /// <summary>
        /// Fills a 1024-character buffer through CheckLicense2. lic is assigned whatever the buffer
        /// holds whatever r is, and r is returned unchanged for the caller to judge.
        /// </summary>
        public static int ValvoroNET_CheckLicense(string appId, string modId, out string lic)
        {
            StringBuilder sb = new StringBuilder(1024);

            int r = ValvoroNET.ValvoroNET_CheckLicense2(appId, modId, sb);
            lic = sb.ToString();

            return r;
        }

        public static string[] ValvoroNET_EnumIpV4()
        {
            StringBuilder sb = new StringBuilder(1024);
            // The native call writes JSON text into sb, read below as an array.
            ValvoroNET_EnumIpV4(sb);

            try
            {
                string[] ips = JArray.Parse(sb.ToString()).Select(s => s.ToString()).ToArray();
                return ips;
            }
            catch
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// Both ref arguments are input and output: on a nonzero native result they are replaced by
        /// the text read back from the buffers, otherwise they keep their passed-in values and
        /// false is returned.
        /// </summary>
        public static bool VAP_OpenVirutalAP(ref string ssid, ref string key)
        {
            // Each buffer is 1024 bytes of unmanaged memory, written and read as UTF-8.
            IntPtr ptrSSID = Marshal.AllocHGlobal(1024);
            IntPtr ptrKey = Marshal.AllocHGlobal(1024);

            VelreVio.VelreVio.ManagedToNative(ptrSSID, ssid, "utf8");
            VelreVio.VelreVio.ManagedToNative(ptrKey, key, "utf8");

            bool b = false;

            if (VAP_OpenVirutalAP(ptrSSID, ptrKey) != 0)
            {
                ssid = VelreVio.VelreVio.NativeToManaged(ptrSSID, "utf8");
                key = VelreVio.VelreVio.NativeToManaged(ptrKey, "utf8");
                b = true;
            }

            // Reached on both the success and failure paths, so neither leaves the buffers
            // allocated.
            Marshal.FreeHGlobal(ptrSSID);
            Marshal.FreeHGlobal(ptrKey);

            return b;
        }

        /// <summary>
        /// Returns the SSID on a nonzero native result and null otherwise; sbName is filled but
        /// discarded.
        /// </summary>
        public static string VAP_GetCurrentSSID()
        {
            StringBuilder sbSSID = new StringBuilder(1024);
            StringBuilder sbName = new StringBuilder(1024);

            if (VAP_GetCurrentSSID(sbSSID, sbName) != 0)
            {
                return sbSSID.ToString();
            }

            return null;
        }

        /// <summary>
        /// On a nonzero native result the buffer is parsed as a JSON object, and its ssid is
        /// returned only when enable is true; any other case returns null. A missing enable key
        /// makes ToObject throw.
        /// </summary>
        public static string VAP_QueryVirtualAP()
        {
            StringBuilder sb = new StringBuilder(1024);

            if (VAP_QueryVirtualAP(sb) != 0)
            {
                JObject o = JObject.Parse(sb.ToString());
                if (o["enable"].ToObject<bool>())
                {
                    return o["ssid"].ToObject<string>();
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// A nonzero native result returns the text written to the 512-character buffer; zero
        /// returns null. fnNotify is handed to native code for the duration of the transfer.
        /// </summary>
        public static string SendFile(IntPtr ctx, Int64 session, string target, string localfile, string dir, FileProgressNotify_CallbackDelegate fnNotify, IntPtr userdata)
        {
            StringBuilder sb = new StringBuilder(512);

            if (ValvoroNET_SendFile(ctx, session, target, localfile, dir, sb, fnNotify, userdata) != 0)
            {
                return sb.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Mirrors SendFile: a nonzero result returns the path written to the 512-character buffer,
        /// zero returns null.
        /// </summary>
        public static string GetFile(IntPtr ctx, Int64 session, string remoteId, string remotefile, FileProgressNotify_CallbackDelegate fnNotify, IntPtr userdata)
        {
            StringBuilder sb = new StringBuilder(512);
            if (ValvoroNET_GetFile(ctx, session, remoteId, remotefile, sb, fnNotify, userdata) != 0)
            {
                return sb.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Pass-through; the session value is returned as is.
        /// </summary>
        public static Int64 FileStream_Open(IntPtr ctx, Int64 session, string remoteId, string remotefile)
        {
            return ValvoroNET_FileStream_Open(ctx, session, remoteId, remotefile);
        }


        /// <summary>
        /// Reads up to len bytes. Example: len 4096 and a native result of 1000 copies 1000 bytes
        /// and returns a new 1000-byte array; a result of 4096 returns the full array directly.
        /// Zero and negative results both return null.
        /// </summary>
        public static byte[] FileStream_Read(IntPtr ctx, Int64 session, int len)
        {
            byte[] data = new byte[len];
            // Unmanaged scratch buffer of len bytes; each branch frees it before returning.
            IntPtr buff = Marshal.AllocHGlobal(len);

            Int64 r = ValvoroNET_FileStream_Read(ctx, session, buff, len);
            if (r > 0)
            {
                int n = (int)r;
                Marshal.Copy(buff, data, 0, n);
                Marshal.FreeHGlobal(buff);

                if (n == len)
                {
                    return data;
                }
                else
                {
                    // Take copies only the first n bytes, so the returned array's Length equals
                    // the byte count read.
                    return data.Take(n).ToArray();
                }
            }
            else
            {
                Marshal.FreeHGlobal(buff);
                return null;
            }
        }

        /// <summary>
        /// offset and whence are passed through unchanged, and the native result is returned as is.
        /// </summary>
        public static Int64 FileStream_Seek(IntPtr ctx, Int64 session, Int64 offset, int whence)
        {
            return ValvoroNET_FileStream_Seek(ctx, session, offset, whence);
        }

        public static void FileStream_Close(IntPtr ctx, Int64 session)
        {
            ValvoroNET_FileStream_Close(ctx, session);
        }
    }
    #region DELEGATE DEFINE
    /// <summary>
    /// Declared Cdecl to match the imports that accept it. The string parameters arrive as UTF-16,
    /// while data is a raw pointer with len bytes and not a managed copy.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void ValvoroNET_CallbackDelegate(IntPtr ctx, string from, string cmd, string json, IntPtr data, int len, IntPtr userdata);

    /// <summary>
    /// Reports a link path together with the userdata pointer registered through File_SetNotify.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void FileShareNotify_CallbackDelegate(IntPtr ctx, string linkPath, IntPtr userdata);

    /// <summary>
    /// No CharSet because no strings are passed. The int result goes back to the native transfer
    /// code, and cur and total are the two 64-bit counters it reports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FileProgressNotify_CallbackDelegate(long cur, long total, IntPtr userdata);

    /// <summary>
    /// fd is the same kind of value SimpleTcpServer_Send takes, so a handler can answer on the
    /// connection that invoked it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void VALVORO_SIMPLE_NET_CALLBACK(IntPtr ctx, int fd, string cmd, string json, IntPtr userdata);

    #endregion
}
