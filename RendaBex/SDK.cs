using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace RendaBex
{
    #region MediaPlayer

    ///<summary>Media event enum.</summary>
    public enum MediaEvent : int
    {
        ///<summary>Finished</summary>
        MEV_Finished,
        ///<summary>Playback position changed.</summary>
        MEV_PosChanged,
        ///<summary>Player closed</summary>
        MEV_PlayerClosed,
        ///<summary>Transcode start</summary>
        MEV_TranscodeStart,
    };

    /// <summary>
    /// Audio output callback.
    /// </summary>
    /// <param name="ptrData">Audio raw data buffer. The format is 16-bit interleaved PCM data.</param>
    /// <param name="bytes">The number of bytes in the audio buffer.</param>
    /// <param name="channels">The number of channels in the audio buffer.</param>
    /// <param name="sampleRate">Audio sample rate.</param>
    /// <param name="userdata">Output context</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AudioOutputDelegate(IntPtr ptrData, Int32 bytes, Int32 channels, Int32 sampleRate, IntPtr userdata);

    /// <summary>Video output callback. This callback is raised when the video frame is available.</summary>
    /// <param name="ptrData">A raw video buffer.</param>
    /// <param name="width">Video width</param>
    /// <param name="height">Video height</param>
    /// <param name="linesize">Video stride</param>
    /// <param name="userdata">Output Context</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VideoDisplayDelegate(IntPtr ptrData, Int32 width, Int32 height, int linesize, IntPtr userdata);

    /// <summary>Media event notifification callback.</summary>
    /// <param name="ptrCtx">[out] Media player context which is used to control video playback.</param>
    /// <param name="ev">[out] Event parameter</param>
    /// <param name="ptrData">[out] Pointer to the buffer holding additional event data.</param>
    /// <param name="len">[out] The size of the data buffer in bytes.</param>
    /// <param name="userdata">User data.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MediaEventDelegate(IntPtr ptrCtx, int ev, IntPtr ptrData, int len, IntPtr userdata);


    /// <summary>Media Player Output context</summary>
    public struct MediaPlayerOutputContext
    {
        /// <summary>Video output callback.</summary>
        public VideoDisplayDelegate fnVideoDisplay;
        /// <summary>Audio output callback.</summary>
        public AudioOutputDelegate fnAudioOutput;
        /// <summary>Media event notification callback.</summary>
        public MediaEventDelegate fnMediaEvent;
        /// <summary>Userdata.</summary>
        public IntPtr userdata;
        /// <summary>Mute audio.</summary>
        public Int32 muteAudio;
    }

    #endregion MediaPlayer


    #region FileIO SEEKABLE

    /// <summary>Read data callback.</summary>
    /// <param name="userdata">[in] Userdata</param>
    /// <param name="buff">[in] File read buffer.</param>
    /// <param name="buf_size">[in] Read buffer size.</param>
    /// <returns>When successful, it returns the number of bytes read. In case of an error, it returns a negative value.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ReadDelegate(IntPtr userdata, IntPtr buff, int buf_size);

    /// <summary>
    /// Set the file position
    /// </summary>
    /// <param name="userdata">[in] Userdata</param>
    /// <param name="offset">[in] Offset</param>
    /// <param name="whence">[in] Set the file position relative to the origin value. (SEEK_SET, SEEK_CUR, SEEK_END, AVSEEK_SIZE, AVSEEK_FORCE) </param>
    /// <returns>Upon successful completion, the resulting offset location as measured in bytes from the beginning of the file is returned. When using SEEK_SET, the return value is equivalent to the value of the input parameter 'offset'. When file size is requested AVSEEK_SIZE passed through whence, file size in bytes is retured. In case of an error value -1 is returned.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate Int64 SeekDelegate(IntPtr userdata, Int64 offset, int whence);
    #endregion

    #region FileIO NONSEEKABLE
    /// <summary>Write data callback.</summary>
    /// <param name="ctx">Muxer</param>
    /// <param name="type">Stream type</param>
    /// <param name="data">Data to write.</param>
    /// <param name="len">The number of bytes to write.</param>
    /// <param name="flags">Flag for the media sample. (Audio)0 (Video)keyframe=2, P-Frame=1</param>
    /// <param name="timeStamp">Time in millisecond.</param>
    /// <param name="userdata">Userdata</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MediaEncodeOutputDelegate(IntPtr ctx, Int32 type, IntPtr data, Int32 len, Int32 flags, Int64 timeStamp, IntPtr userdata);

    #endregion
}
