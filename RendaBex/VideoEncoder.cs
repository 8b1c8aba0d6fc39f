/*
 * Wraps a native video encoder, with encoded data returning through the callback given to Open.
 * Open creates the encoder from a JSON config, PushFrame feeds raw frames with their size, stride
 * and timestamp, GenerateKeyFrame and IsPaused steer it, and Close destroys it. The Context
 * property exposes the handle, whose IntPtr fits the encoder parameters of Muxer.Open.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 视频编码器
    /// </summary>
    public class VideoEncoder
    {
        /// <summary>
        /// 上下文指针
        /// </summary>
        private IntPtr _Context = IntPtr.Zero;

        /// <summary>
        /// 输出回调(原生库回调期间保留引用)
        /// </summary>
        private MediaEncodeOutputDelegate _fnOutput;

        /// <summary>
        /// The callback is also kept in _fnOutput, so it is not collected while the encoder may
        /// call it.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoEncoder_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_VideoEncoder_Create(string cfg, MediaEncodeOutputDelegate fnOutput, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoEncoder_PushFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoEncoder_PushFrame(IntPtr ctx, int width, int height, int stride, IntPtr data, long timeStamp);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoEncoder_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoEncoder_Destroy(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoEncoder_GenerateKeyFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoEncoder_GenerateKeyFrame(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoEncoder_SetPause", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoEncoder_SetPause(IntPtr ctx, int bPause);

        /// <summary>
        /// 视频编码器构造函数
        /// </summary>
        public VideoEncoder()
        {
        }

        /// <summary>
        /// 打开视频编码器
        /// </summary>
        /// <param name="cfg">编码器配置</param>
        public bool Open(JObject cfg, MediaEncodeOutputDelegate fnOutput, IntPtr userdata)
        {
            // This has the same effect as Close: an encoder that is already open is destroyed
            // before a new one is created.
            if (_Context != IntPtr.Zero)
            {
                ML_VideoEncoder_Destroy(_Context);
                _Context = IntPtr.Zero;
            }
            _fnOutput = fnOutput;
            _Context = ML_VideoEncoder_Create(cfg.ToString(), fnOutput, userdata);
            // Zero from the native create call is the failure case and gives false.
            return (_Context != IntPtr.Zero);
        }

        /// <summary>
        /// 压入视频原始帧
        /// </summary>
        public void PushFrame(int width, int height, int stride, IntPtr data, long timeStamp)
        {
            // Stride is passed separately from width so rows can be described apart from their
            // visible size; all values go to native code unchanged.
            ML_VideoEncoder_PushFrame(_Context, width, height, stride, data, timeStamp);
        }

        /// <summary>
        /// 关闭视频编码器
        /// </summary>
        public void Close()
        {
            if (_Context != IntPtr.Zero)
            {
                ML_VideoEncoder_Destroy(_Context);
                // Zeroing the handle makes a repeat Close do nothing, and Context reads zero
                // afterward.
                _Context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 生成一个关键帧
        /// </summary>
        public void GenerateKeyFrame()
        {
            // Forwarded to native code with the current handle.
            ML_VideoEncoder_GenerateKeyFrame(_Context);
        }

        /// <summary>
        /// 视频编码器上下文
        /// </summary>
        public IntPtr Context
        {
            get
            {
                // This reads zero before a successful Open and after Close.
                return _Context;
            }
        }

        /// <summary>
        /// 设置是否暂停
        /// </summary>
        public bool IsPaused
        {
            set
            {
                // This property is set-only; true becomes 1 and false 0.
                ML_VideoEncoder_SetPause(_Context, value ? 1 : 0);
            }
        }
    }
}
