/*
 * Wraps a native audio encoder whose handle lives in _Context. Open builds the encoder from a JSON
 * config and an output callback, PushFrame feeds it raw data, the IsPaused setter toggles it, and
 * Close destroys it. Open closes any earlier encoder first. The handle is exposed through Context,
 * which is the kind of IntPtr a Muxer can be created from. The static EnumAudioRecorders turns the
 * native device list into AudioRecorder objects, which AudioSource.Open takes as input.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 音频会话类
    /// </summary>
    public class AudioEncoder
    {
        /// <summary>
        /// 音频编码器上下文
        /// </summary>
        private IntPtr _Context = IntPtr.Zero;

        /// <summary>
        /// 输出回调(原生库回调期间保留引用)
        /// </summary>
        private MediaEncodeOutputDelegate _fnOutput;

        /// <summary>
        /// The output delegate passed here is also stored in _fnOutput, which keeps it reachable by
        /// the garbage collector while native code may call it.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioEncoder_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_AudioEncoder_Create(string cfg, MediaEncodeOutputDelegate fnOutput, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioEncoder_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_AudioEncoder_Destroy(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioEncoder_PushFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_AudioEncoder_PushFrame(IntPtr ctx, IntPtr ptr, int len);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_EnumAudioInputDevices", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_EnumAudioInputDevices();

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioEncoder_SetPause", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_AudioEncoder_SetPause(IntPtr ctx, int bPause);

        /// <summary>
        /// 枚举音频输入设备
        /// </summary>
        public static List<AudioRecorder> EnumAudioRecorders()
        {
            List<AudioRecorder> avAr = new List<AudioRecorder>();
            // A null native pointer comes back as "", and the text is read as zero-terminated
            // UTF-16.
            string arStr = DaldeTix.NativeToManaged(ML_EnumAudioInputDevices(), "utf16");
            if (arStr == "")
            {
                return avAr;
            }
            try
            {
                JArray avArCfg = JArray.Parse(arStr);
                // Each element must be a JSON object; for any other element `jt as JObject` is
                // null, and the AudioRecorder constructor then throws.
                foreach (JToken jt in avArCfg)
                {
                    AudioRecorder ar = new AudioRecorder(jt as JObject);
                    avAr.Add(ar);
                }
            }
            catch
            {
                // On a parse error or a bad element, the devices read before the failure are
                // returned, so the list can be partial rather than empty.
                return avAr;
            }
            return avAr;
        }

        /// <summary>
        /// 音频编码器构造函数
        /// </summary>
        public AudioEncoder()
        {
        }

        /// <summary>
        /// 打开音频会话
        /// </summary>
        public bool Open(JObject cfg, MediaEncodeOutputDelegate fnOutput, IntPtr userdata)
        {
            // Calling Close first means reopening replaces the old native encoder rather than
            // keeping it alive.
            Close();
            _fnOutput = fnOutput;
            _Context = ML_AudioEncoder_Create(cfg.ToString(), fnOutput, userdata);
            // A zero handle from the native create call is the only failure signal, and _Context
            // then stays at zero.
            return (_Context != IntPtr.Zero);
        }

        /// <summary>
        /// 推入音频帧
        /// </summary>
        public void PushFrame(IntPtr ptr, int len)
        {
            // len is the byte count of the buffer at ptr; both go to the native encoder unchanged
            // with the current handle.
            ML_AudioEncoder_PushFrame(_Context, ptr, len);
        }

        /// <summary>
        /// 关闭音频会话
        /// </summary>
        public void Close()
        {
            if (_Context != IntPtr.Zero)
            {
                ML_AudioEncoder_Destroy(_Context);
                _Context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 音频编码器上下文
        /// </summary>
        public IntPtr Context { get { return _Context; } }

        /// <summary>
        /// 设置是否暂停
        /// </summary>
        public bool IsPaused
        {
            set
            {
                // This property is set-only: true maps to 1 and false to 0 for the native flag,
                // and the paused state cannot be read back here.
                ML_AudioEncoder_SetPause(_Context, value ? 1 : 0);
            }
        }
    }
}
