/*
 * Controls a native screen recorder built from a JSON config, an output file path and an
 * encoded-output callback. Open closes any earlier recorder before creating a new one. The handle
 * it keeps is used by GetConfig, GenerateKeyFrame and SetPause until Close destroys it. GetConfig
 * reads the native side's settings back as JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RendaBex
{
    /// <summary>
    /// 录制客户端
    /// </summary>
    public class ScreenRecorder
    {
        /// <summary>
        /// 对象上下文指针
        /// </summary>
        private IntPtr _Context = IntPtr.Zero;

        /// <summary>
        /// 输出回调(原生库回调期间保留引用)
        /// </summary>
        private MediaEncodeOutputDelegate _fnOutput;

        /// <summary>
        /// The callback passed here is also kept in _fnOutput, so the collector cannot reclaim it
        /// while native code may call it.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_ScreenRecorder_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_ScreenRecorder_Create(string cfg, string filePath, MediaEncodeOutputDelegate fnOutput, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_ScreenRecorder_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_ScreenRecorder_Destroy(IntPtr ctx);

        /// <summary>
        /// 获取录制配置
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_ScreenRecorder_GetConfig", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ML_ScreenRecorder_GetConfig(IntPtr ctx, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder cfg);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_ScreenRecorder_GenerateKeyFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_ScreenRecorder_GenerateKeyFrame(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_ScreenRecorder_SetPause", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_ScreenRecorder_SetPause(IntPtr ctx, int bp);

        /// <summary>
        /// 构造函数
        /// </summary>
        public ScreenRecorder()
        {
        }

        /// <summary>
        /// 获取配置
        /// </summary>
        public JObject GetConfig()
        {
            JObject jsonCfg = null;
            StringBuilder cfg = new StringBuilder(1024);
            // The native call writes into a UTF-16 buffer with a capacity of 1024 characters; a
            // zero result means no config was written, and null is returned.
            if (ML_ScreenRecorder_GetConfig(_Context, cfg) != 0)
            {
                // JObject.Parse throws if the text is not a JSON object, and that exception is not
                // caught here.
                jsonCfg = JObject.Parse(cfg.ToString());
            }
            return jsonCfg;
        }

        /// <summary>
        /// 打开录屏客户端
        /// </summary>
        public bool Open(JObject cfg, string filePath, MediaEncodeOutputDelegate fnOutput, IntPtr userdata)
        {
            // Close runs before the create call, so an earlier recorder is destroyed even if the
            // new one fails to open.
            Close();
            _fnOutput = fnOutput;
            // filePath is passed alongside the config's JSON text.
            _Context = ML_ScreenRecorder_Create(cfg.ToString(), filePath, fnOutput, userdata);
            return (_Context != IntPtr.Zero);
        }

        /// <summary>
        /// 关闭录屏客户端
        /// </summary>
        public void Close()
        {
            if (_Context != IntPtr.Zero)
            {
                ML_ScreenRecorder_Destroy(_Context);
                // Zeroing the handle makes a repeat Close do nothing.
                _Context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 强制生成一个关键帧
        /// </summary>
        public void GenerateKeyFrame()
        {
            // Asks the native side for a key frame; ML_IsKeyFrame in DaldeTix can test a packet
            // for one.
            ML_ScreenRecorder_GenerateKeyFrame(_Context);
        }

        /// <summary>
        /// 设置是否暂停录制
        /// </summary>
        public void SetPause(bool bp)
        {
            // true becomes 1 and false 0 for the native flag.
            ML_ScreenRecorder_SetPause(_Context, bp ? 1 : 0);
        }
    }
}
