/*
 * Captures video from a device or window through a native video source, and lists what can be
 * captured. The static EnumVideoInputDevices and EnumWindows read native JSON text and return
 * device names or the parsed window array. Open creates a source from a JSON config and a frame
 * callback, closing any earlier source first. CaptureWindow reads or switches the captured window
 * on that source, and Close destroys it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 设备视频数据
    /// </summary>
    public class VideoSource
    {
        /// <summary>
        /// 视频源上下文
        /// </summary>
        private IntPtr _Context = IntPtr.Zero;

        /// <summary>
        /// 视频数据回调(原生库回调期间保留引用)
        /// </summary>
        private VideoDisplayDelegate _fnOutput;

        /// <summary>
        /// The callback passed here is kept in _fnOutput, so the collector does not reclaim it
        /// while frames may still arrive.
        /// </summary>
        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoSource_Create", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_VideoSource_Create(string cfg, VideoDisplayDelegate fnVideoDisplay, IntPtr userdata);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoSource_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoSource_Destroy(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_EnumVideoInputDevices", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_EnumVideoInputDevices();

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_EnumWindows", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_EnumWindows();

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoSource_GetCaptureWindow", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ML_VideoSource_GetCaptureWindow(IntPtr ctx);

        [DllImport(DaldeTix.dllName, EntryPoint = "ML_VideoSource_ResetWindow", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ML_VideoSource_ResetWindow(IntPtr ctx, IntPtr hWnd);

        /// <summary>
        /// 枚举视频录制设备
        /// </summary>
        /// <returns>视频设备名称数组</returns>
        public static List<string> EnumVideoInputDevices()
        {
            List<string> avDevName = new List<string>();
            // A null native pointer comes back as "", which yields an empty list.
            string avStr = DaldeTix.NativeToManaged(ML_EnumVideoInputDevices(), "utf16");
            if (avStr == "")
            {
                return avDevName;
            }
            try
            {
                JArray avCfg = JArray.Parse(avStr);
                foreach (JToken jt in avCfg)
                {
                    // The explicit string cast expects each element to be a JSON string: ["Cam
                    // A","Cam B"] gives two names, while an element that cannot be cast throws.
                    string strName = (string)jt;
                    avDevName.Add(strName);
                }
            }
            catch
            {
                // On any failure the names read before it are returned, so the list can be
                // partial.
                return avDevName;
            }
            return avDevName;
        }

        /// <summary>
        /// 列出所有窗口标题和位置
        /// </summary>
        public static JArray EnumWindows()
        {
            string wndStr = DaldeTix.NativeToManaged(ML_EnumWindows(), "utf16");
            // Unlike the list-returning enumerators, empty text or a parse failure here gives
            // null, so callers must check for null.
            if (wndStr == "")
            {
                return null;
            }
            try
            {
                // The array is returned as parsed, without checking the shape of its elements.
                return JArray.Parse(wndStr);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public VideoSource()
        {
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            if (_Context != IntPtr.Zero)
            {
                ML_VideoSource_Destroy(_Context);
                // Zeroing the handle makes a repeat Close do nothing.
                _Context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 捕获窗口
        /// </summary>
        public IntPtr CaptureWindow
        {
            // Both accessors pass the current handle to native code; the getter asks for the
            // captured window, and the setter switches it through the reset call.
            get { return ML_VideoSource_GetCaptureWindow(_Context); }
            set { ML_VideoSource_ResetWindow(_Context, value); }
        }

        /// <summary>
        /// 打开视频源
        /// </summary>
        /// <param name="cfg">视频数据源配置</param>
        /// <param name="fnOutput">视频数据回调</param>
        /// <param name="userdata">视频回调参数</param>
        /// <returns></returns>
        public bool Open(JObject cfg, VideoDisplayDelegate fnOutput, IntPtr userdata)
        {
            // The existing source is closed first, so a failed Open leaves this object with no
            // source.
            Close();
            _fnOutput = fnOutput;
            _Context = ML_VideoSource_Create(cfg.ToString(), fnOutput, userdata);
            // false means the native create call returned zero.
            return (_Context != IntPtr.Zero);
        }
    }
}
