/*
 * Holds the shared enums used across the wrapper classes, plus the DaldeTix helper. DaldeTix names
 * the native library that every P/Invoke in the namespace binds to, and converts native strings
 * and buffers into managed values. The device and window enumerators in AudioEncoder and
 * VideoSource read their native JSON text through NativeToManaged with "utf16". ML_Initialize,
 * ML_Uninitialize and ML_IsKeyFrame are exposed as public static native calls.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RendaBex
{
    /// <summary>
    /// 解析设备
    /// </summary>
    public enum MachineType
    {
        /// <summary>
        /// 智能电视
        /// </summary>
        TV = 0,

        /// <summary>
        /// 移动解析
        /// </summary>
        MOBILE,

        /// <summary>
        /// 桌面解析
        /// </summary>
        PC,
    };

    /// <summary>
    /// 视频编码类型
    /// </summary>
    public enum VideoEncType
    {
        /// <summary>
        /// GPUH264
        /// </summary>
        GPUH264 = 0,

        /// <summary>
        /// 英伟达NVENC编码
        /// </summary>
        NVENC,

        /// <summary>
        /// Intel的QSV编码
        /// </summary>
        QSV,

        /// <summary>
        /// AMF的AVC编码
        /// </summary>
        AVC,

        /// <summary>
        /// x264
        /// </summary>
        X264,

        /// <summary>
        /// 使用OpenH264
        /// </summary>
        OpenH264,
    };

    /// <summary>
    /// Codes are grouped by range: 1 and up for IO, 50 for status, 100 and up for curl, 200 for
    /// WebSocket and 999 for unknown. Implicit members count up, so DNSError is 2 and SocketFailed
    /// through RecvFailed are 101 to 104.
    /// </summary>
    public enum NetworkErrcode
    {
        OK = 0,
        // IO errors
        HTTPError = 1,
        DNSError,
        // Status errors
        StatusError = 50,
        // CURL Errors
        CurlFailed = 100,
        SocketFailed,
        ConnectFailed,
        SendFailed,
        RecvFailed,
        // Websocket Errors
        WebSocketParseFailed = 200,
        // Unknown errors
        UnknownError = 999,
    };

    /// <summary>
    /// 音频录制者类型
    /// </summary>
    public enum AudioRecorderType
    {
        /// <summary>
        /// 音频输入设备
        /// </summary>
        AudioInputDevice = 0,

        /// <summary>
        /// 系统声音
        /// </summary>
        SystemSound,
    };

    /// <summary>
    /// Three plain int fields; the Serializable attribute lets the struct take part in .NET
    /// serialization.
    /// </summary>
    [Serializable]
    public struct downloadProgress
    {
        public int progress;
        public int size;
        public int total;
    }

    /// <summary>
    /// 激活返回值类型
    /// </summary>
    public enum ActivationRet
    {
        /// <summary>
        /// 未就绪
        /// </summary>
        Unready = -1,

        /// <summary>
        /// 网络未连接
        /// </summary>
        NotInternet = -2,

        /// <summary>
        /// 文件没有数据
        /// </summary>
        NotData = -3,

        /// <summary>
        /// 激活失败
        /// </summary>
        Failed = 0,

        /// <summary>
        /// 激活成功
        /// </summary>
        OK = 1,
    };

    /// <summary>
    /// 媒体解码器类型
    /// </summary>
    public enum MediaDecType
    {
        /// <summary>
        /// 自动选择
        /// </summary>
        None,

        /// <summary>
        /// 强制使用软解码器
        /// </summary>
        Soft,

        /// <summary>
        /// 强制使用硬解码器
        /// </summary>
        Hard,
    };

    public class DaldeTix
    {
        /// <summary>
        /// Every DllImport in these files uses this name with Cdecl and CharSet.Unicode, so string
        /// arguments reach native code as UTF-16.
        /// </summary>
        internal const string dllName = @"MediaLib.dll";

        [DllImport(dllName, EntryPoint = "ML_Initialize", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ML_Initialize();

        [DllImport(dllName, EntryPoint = "ML_Uninitialize", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ML_Uninitialize();

        /// <summary>
        /// 判断是否是关键帧
        /// </summary>
        /// <param name="ptrData">数据指针</param>
        /// <param name="len">数据长度</param>
        /// <returns>1:是关键帧</returns>
        [DllImport(dllName, EntryPoint = "ML_IsKeyFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ML_IsKeyFrame(IntPtr ptrData, int len);

        internal static string NativeToManaged(IntPtr ptr, string coding = "utf8")
        {
            // A null pointer gives "" rather than null, and callers test for that with == "".
            if (ptr == IntPtr.Zero)
            {
                return "";
            }
            List<byte> listBytes = new List<byte>();
            // Any coding other than "utf8" or "utf16" falls through to ANSI decoding.
            if (coding == "utf8")
            {
                int i = 0;
                while (true)
                {
                    // Reads one byte at a time up to the first zero byte, which is not kept; for
                    // the bytes 41 42 00 the result is "AB".
                    byte ch = Marshal.ReadByte(ptr, i);
                    if (ch == 0)
                    {
                        break;
                    }
                    listBytes.Add(ch);
                    ++i;
                }

                // 返回UTF8
                return Encoding.UTF8.GetString(listBytes.ToArray(), 0, listBytes.Count);
            }
            else if (coding == "utf16")
            {
                int i = 0;
                while (true)
                {
                    // Reads 2-byte units at offsets 0, 2, 4 and so on until a zero unit. Each
                    // unit's bytes are appended in the machine's byte order and then decoded as
                    // little-endian UTF-16, so the unit 0x0041 gives "A".
                    Int16 ch = Marshal.ReadInt16(ptr, i);
                    if (ch == 0)
                    {
                        break;
                    }
                    listBytes.AddRange(BitConverter.GetBytes(ch));
                    i += 2;
                }

                // 返回UTF16
                return Encoding.Unicode.GetString(listBytes.ToArray(), 0, listBytes.Count);
            }
            else
            {
                // 返回ANSI
                return Marshal.PtrToStringAnsi(ptr);
            }
        }

        internal static byte[] NativeToManaged(IntPtr ptr, int len)
        {
            // A zero or negative length yields null, not an empty array; otherwise exactly len
            // bytes are copied from ptr.
            if (len <= 0)
            {
                return null;
            }
            byte[] array = new byte[len];
            Marshal.Copy(ptr, array, 0, len);
            return array;
        }
    }
}
