/*
 * Captures PCM audio from one AudioRecorder through a native audio source. Open turns the recorder
 * into a config with a fixed channel count and sample rate, closing any earlier source before
 * creating the new one. Start begins delivery through the callback, and Close releases the handle.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 设备音频数据
    /// </summary>
    public class AudioSource
    {
        /// <summary>
        /// 音源上下文
        /// </summary>
        private IntPtr _ctx = IntPtr.Zero;

        /// <summary>
        /// 音频数据回调(原生库回调期间保留引用)
        /// </summary>
        private AudioOutputDelegate _fnOutput;

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioSource_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_AudioSource_Create(string cfg, AudioOutputDelegate fnOutput, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioSource_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_AudioSource_Destroy(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_AudioSource_Start", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_AudioSource_Start(IntPtr ctx);

        /// <summary>
        /// 设备音频源构造函数
        /// </summary>
        public AudioSource()
        {
        }

        /// <summary>
        /// 打开音频源(音频PCM数据接口)
        /// </summary>
        /// <param name="ar">音频录制者</param>
        public bool Open(AudioRecorder ar, AudioOutputDelegate fnOutput, IntPtr userdata)
        {
            JObject jo = new JObject();
            // The resulting config looks like
            // {"channels":2,"sampleRate":44100,"device":{"type":0,"name":...,"devId":...}}, where
            // the device part comes from AudioRecorder.ToJson.
            jo["channels"] = 2; // 双声道
            jo["sampleRate"] = 44100; // 采样率
            jo["device"] = ar.ToJson();
            // The config is built before Close, so a null ar throws without touching the current
            // source.
            Close();
            // Keeping the delegate in a field stops it from being collected while the native
            // source can still call it.
            _fnOutput = fnOutput;
            _ctx = ML_AudioSource_Create(jo.ToString(), fnOutput, userdata);
            return _ctx != IntPtr.Zero;
        }

        /// <summary>
        /// 关闭音频源
        /// </summary>
        public void Close()
        {
            if (_ctx != IntPtr.Zero)
            {
                ML_AudioSource_Destroy(_ctx);
                _ctx = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 启动音频源
        /// </summary>
        public void Start()
        {
            // The handle goes to native code as it is, so Start needs a prior successful Open to
            // have a source to start.
            ML_AudioSource_Start(_ctx);
        }
    }
}
