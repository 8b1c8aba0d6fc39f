/*
 * Drives a native media player whose handle is _playerContext. Callers fill the public handler
 * fields, Userdata and MuteAudio, then call Create, which copies them into a
 * MediaPlayerOutputContext and builds the native player; video, audio and events then come back
 * through those delegates. After Create, SetTranscode (before opening), the three Open overloads,
 * PushPacket, Pause, Position and SetOutput all pass that same handle through. Close returns the
 * native result but keeps the handle; only Create and Dispose destroy it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 媒体播放器
    /// </summary>
    public class MediaPlayer : IDisposable
    {
        /// <summary>
        /// 播放器的上下文指针
        /// </summary>
        private IntPtr _playerContext = IntPtr.Zero;

        /// <summary>
        /// IO读取回调(原生库回调期间保留引用)
        /// </summary>
        private ReadDelegate _fnRead;

        /// <summary>
        /// IO定位回调(原生库回调期间保留引用)
        /// </summary>
        private SeekDelegate _fnSeek;

        /// <summary>
        /// 视频回调
        /// </summary>
        public VideoDisplayDelegate VideoDisplayHandler;

        /// <summary>
        /// 音频回调
        /// </summary>
        public AudioOutputDelegate AudioOutputHandler;

        /// <summary>
        /// 媒体事件回调
        /// </summary>
        public MediaEventDelegate MediaEventHandler;

        /// <summary>
        /// 转码回调(仅在启动时设置)
        /// </summary>
        public MediaEncodeOutputDelegate TranscodeOutputHandler;

        /// <summary>
        /// GL控件句柄
        /// </summary>
        public IntPtr HWnd = IntPtr.Zero;

        /// <summary>
        /// 用户数据
        /// </summary>
        public IntPtr Userdata = IntPtr.Zero;

        /// <summary>
        /// The output struct is passed by reference and is filled from this object's fields at the
        /// moment Create runs.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_Player_Create(ref MediaPlayerOutputContext output);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_OpenFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ML_Player_OpenFile(IntPtr ctx, string filePath);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_OpenConfig", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ML_Player_OpenConfig(IntPtr ctx, string cfg);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_OpenIO", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ML_Player_OpenIO(IntPtr ctx, ReadDelegate fnRead, SeekDelegate fnSeek, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_Close", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ML_Player_Close(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_Destroy(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_GetDuration", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern long ML_Player_GetDuration(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_Seek", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_Seek(IntPtr ctx, long seekTo);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_Pause", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_Pause(IntPtr ctx, int bp);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_PushPacket", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_PushPacket(IntPtr ctx, int type, IntPtr data, int len, long timeStamp);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_SetOutput", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_SetOutput(IntPtr ctx, int width, int height, int den);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_Player_SetTranscode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_Player_SetTranscode(IntPtr ctx, MediaEncodeOutputDelegate fnEncode, int dstWidth, int dstHeight);

        /// <summary>
        /// 媒体播放器构造函数
        /// </summary>
        public MediaPlayer()
        {
        }

        public void Create()
        {
            // A second Create destroys the earlier native player before building a new one, so
            // media opened on the old player goes with it.
            if (_playerContext != IntPtr.Zero)
            {
                ML_Player_Destroy(_playerContext);
                _playerContext = IntPtr.Zero;
            }
            MediaPlayerOutputContext output = new MediaPlayerOutputContext();
            // The delegates are read now, so assigning a handler field after Create does not
            // change what this struct carried. The public fields still hold the delegates, which
            // keeps them reachable for the collector.
            output.fnVideoDisplay = this.VideoDisplayHandler;
            output.fnAudioOutput = this.AudioOutputHandler;
            output.fnMediaEvent = this.MediaEventHandler;
            output.userdata = this.Userdata;
            // MuteAudio only takes effect if it is set before Create; true becomes 1.
            output.muteAudio = this.MuteAudio ? 1 : 0;
            _playerContext = ML_Player_Create(ref output);
        }

        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public bool Open(string filePath)
        {
            // A nonzero native result means success and maps to true; the other two Open overloads
            // follow the same rule.
            return ML_Player_OpenFile(_playerContext, filePath) != 0;
        }

        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="cfg">播放配置</param>
        public bool Open(JObject cfg)
        {
            // The config is sent as the JSON text produced by JObject.ToString.
            return ML_Player_OpenConfig(_playerContext, cfg.ToString()) != 0;
        }

        /// <summary>
        /// 打开(通过IO接口)
        /// </summary>
        /// <param name="fnRead">读取回调</param>
        /// <param name="fnSeek">定位回调</param>
        public bool Open(ReadDelegate fnRead, SeekDelegate fnSeek, IntPtr userdata)
        {
            // Both IO delegates are stored before the call so they stay reachable while native
            // code reads and seeks through them.
            _fnRead = fnRead;
            _fnSeek = fnSeek;
            return ML_Player_OpenIO(_playerContext, fnRead, fnSeek, userdata) != 0;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public bool Close()
        {
            // Only the native close runs here; _playerContext is kept, not destroyed or zeroed.
            return ML_Player_Close(_playerContext) != 0;
        }

        /// <summary>
        /// 获取时长(microsecond)
        /// </summary>
        public long Duration
        {
            get
            {
                // The value is in microseconds, so a 90-second file would read 90,000,000.
                return ML_Player_GetDuration(_playerContext);
            }
        }

        /// <summary>
        /// 设置位置(microsecond)
        /// </summary>
        public long Position
        {
            set
            {
                // This property is set-only, and the value uses the same microsecond unit as
                // Duration, so seeking to 30 s means 30,000,000.
                ML_Player_Seek(_playerContext, value);
            }
        }

        /// <summary>
        /// 设置暂停
        /// </summary>
        public bool Pause
        {
            set
            {
                // true maps to 1 and false to 0, and no getter reports the current state.
                ML_Player_Pause(_playerContext, value ? 1 : 0);
            }
        }

        /// <summary>
        /// 设置转码(在Open之前使用)
        /// </summary>
        /// <param name="dstWidth">转码宽度</param>
        /// <param name="dstHeight">转码高度</param>
        public void SetTranscode(int dstWidth, int dstHeight)
        {
            // TranscodeOutputHandler is read at this call, so it must be assigned before
            // SetTranscode, and Create must already have run.
            ML_Player_SetTranscode(_playerContext, this.TranscodeOutputHandler, dstWidth, dstHeight);
        }

        /// <summary>
        /// 压缩数据流(通过回调到OutputHandler)
        /// </summary>
        /// <param name="type">数据类型</param>
        /// <param name="pkt">数据包</param>
        /// <param name="timeStamp">时间戳</param>
        public void PushPacket(int type, IntPtr pkt, int len, long timeStamp)
        {
            // type, pkt, len and timeStamp go to the native player unchanged.
            ML_Player_PushPacket(_playerContext, type, pkt, len, timeStamp);
        }

        /// <summary>
        /// 全局静音设置
        /// </summary>
        public bool MuteAudio { get; set; }

        /// <summary>
        /// 设置输出大小和亮度
        /// </summary>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <param name="den">亮度(范围 -100~100)</param>
        public void SetOutput(int width, int height, int den)
        {
            // width, height and den are passed to native code unchanged.
            ML_Player_SetOutput(_playerContext, width, height, den);
        }

        /// <summary>
        /// 对象释放
        /// </summary>
        public void Dispose()
        {
            // This is the same teardown as in Create; zeroing the handle makes a second Dispose do
            // nothing.
            if (_playerContext != IntPtr.Zero)
            {
                ML_Player_Destroy(_playerContext);
                _playerContext = IntPtr.Zero;
            }
        }
    }
}
