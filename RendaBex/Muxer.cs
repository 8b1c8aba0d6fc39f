/*
 * Writes encoded packets to a file or live output through a native muxer. It is opened either from
 * encoder handles, such as the values of VideoEncoder.Context and AudioEncoder.Context, or from a
 * path plus a JSON config. After that, PushPacket feeds it packets and Close releases it. Each
 * Open closes any earlier muxer first, so one instance holds at most one native muxer.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 媒体输出(文件或者直播)
    /// </summary>
    public class Muxer
    {
        /// <summary>
        /// 合并器上下文
        /// </summary>
        private IntPtr _Context = IntPtr.Zero;

        /// <summary>
        /// The encoder handles are plain IntPtr values here: this object does not store them, and
        /// Close destroys only the muxer.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Muxer_CreateFromEncoder", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_Muxer_CreateFromEncoder(string filePath, IntPtr videoEncoder, IntPtr audioEncoder);

        /// <summary>
        /// cfg goes across as JSON text together with the output path.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Muxer_CreateFromConfig", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_Muxer_CreateFromConfig(string filePath, string cfg);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Muxer_PushPkt", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Muxer_PushPkt(IntPtr ctx, int type, IntPtr data, int len, long timeStamp);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Muxer_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Muxer_Destroy(IntPtr muxer);

        /// <summary>
        /// 媒体输出构造
        /// </summary>
        public Muxer()
        {
        }

        /// <summary>
        /// 快速创建合并器
        /// </summary>
        public bool Open(string filePath, IntPtr videoEncoder, IntPtr audioEncoder)
        {
            Close();
            _Context = ML_Muxer_CreateFromEncoder(filePath, videoEncoder, audioEncoder);
            // A zero handle means creation failed; false is returned and _Context is left at zero.
            return (_Context != IntPtr.Zero);
        }

        /// <summary>
        /// 标准形式创建媒体合并器
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="cfg">合并器配置</param>
        /// <returns></returns>
        public bool Open(string filePath, JObject cfg)
        {
            Close();
            _Context = ML_Muxer_CreateFromConfig(filePath, cfg.ToString());
            return (_Context != IntPtr.Zero);
        }

        /// <summary>
        /// 压入数据
        /// </summary>
        /// <param name="type">数据包类型</param>
        /// <param name="data">数据指针</param>
        /// <param name="len">数据长度</param>
        /// <param name="timeStamp">时间戳</param>
        public void PushPacket(int type, IntPtr data, int len, long timeStamp)
        {
            // type, data, len and timeStamp are forwarded unchanged, and the native muxer decides
            // which packet types it accepts.
            ML_Muxer_PushPkt(_Context, type, data, len, timeStamp);
        }

        /// <summary>
        /// 关闭对象
        /// </summary>
        public void Close()
        {
            if (_Context != IntPtr.Zero)
            {
                ML_Muxer_Destroy(_Context);
                // Zeroing after destroy makes a repeat Close do nothing.
                _Context = IntPtr.Zero;
            }
        }
    }
}
