/*
 * Describes one audio capture device as parsed from a native JSON object, and turns it back into
 * the device part of a capture config; a round trip keeps type and name, keeps devId only for
 * AudioInputDevice, and drops mic.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RendaBex
{
    /// <summary>
    /// 音频录制者
    /// </summary>
    public class AudioRecorder
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 设备类型
        /// </summary>
        public AudioRecorderType DevType;

        /// <summary>
        /// 设备ID(仅音频输入设备)
        /// </summary>
        public Guid ID;

        /// <summary>
        /// 是否麦克风(仅系统声音)
        /// </summary>
        public bool Mic;

        /// <summary>
        /// 构造音频录制者
        /// </summary>
        public AudioRecorder(JObject jo)
        {
            // "name" and "type" are required, because a missing key gives a null token and the
            // call throws; "type" is cast by number, 0 for AudioInputDevice and 1 for SystemSound.
            this.Name = jo["name"].ToObject<string>();
            this.DevType = (AudioRecorderType)jo["type"].ToObject<int>();
            if (jo.Properties().Any(p => p.Name == "devId"))
            {
                // Guid.Parse throws on text that is not a GUID; when devId is absent, ID stays
                // Guid.Empty.
                this.ID = Guid.Parse(jo["devId"].ToString());
            }
            if (jo.Properties().Any(p => p.Name == "mic"))
            {
                this.Mic = jo["mic"].ToObject<bool>();
            }
        }

        /// <summary>
        /// 转换音频录制者为JSON的设备配置
        /// </summary>
        public JObject ToJson()
        {
            JObject jo = new JObject();
            jo["type"] = (int)this.DevType;
            jo["name"] = this.Name;
            // Example: {"name":"Mic","type":1,"mic":true} becomes {"type":1,"name":"Mic"}, with no
            // devId and no mic.
            if (this.DevType == AudioRecorderType.AudioInputDevice)
            {
                jo["devId"] = this.ID.ToString();
            }
            return jo;
        }
    }
}
