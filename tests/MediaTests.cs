/*
 * Exercises the media wrappers end to end: device and window listing, capture sources, encoders, a
 * muxer, a player and a screen recorder, each driven through its public calls while native
 * callbacks collect frames, PCM blocks, packets and events into locked lists. The static
 * constructor fixes the device lists in environment variables before the library is initialized,
 * so device enumeration sees these entries. Encoder and muxer tests write a small clip whose fill
 * bytes and timestamps are known, so playback checks can compare pixel values, sizes and positions
 * against them. Delegates handed to native code are kept alive with GC.KeepAlive, or passed inside
 * OpenThenCollect to check that the wrapper holds them itself.
 */
using Newtonsoft.Json.Linq;
using RendaBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The media wrappers through the MediaLib stand-in; one class, so that the device
    /// lists in the environment stay as each test sets them.</summary>
    public class MediaTests
    {
        /// <summary>
        /// The ID goes into the device list in upper case, while the checks compare against this
        /// lower-case form, so the entry must be parsed as a Guid and written back by ToJson in
        /// Guid's default lower-case format.
        /// </summary>
        const string MicId = "4c6e3f0a-1b2d-4e5f-8a9b-0c1d2e3f4a5b";

        /// <summary>
        /// Sets both device lists and then initializes the library; the audio list holds two
        /// entries, type 0 with a devId and type 1 marked mic without one, which DevicesAndWindows
        /// checks field by field.
        /// </summary>
        static MediaTests()
        {
            Environment.SetEnvironmentVariable("MEDIALIB_AUDIO_DEVICES",
                "[{\"name\":\"Mic\",\"type\":0,\"devId\":\"" + MicId.ToUpper() + "\"},{\"name\":\"Speakers\",\"type\":1,\"mic\":true}]");
            Environment.SetEnvironmentVariable("MEDIALIB_VIDEO_DEVICES", "[\"Cam A\",\"Cam B\"]");
            DaldeTix.ML_Initialize();
        }

        /// <summary>
        /// Polls done every 20 ms for at most ms/20 rounds, so the default 3000 gives 150 rounds,
        /// about three seconds; the call after the loop lets a condition that became true during
        /// the last sleep still count, and any ms below 20 means a single check with no wait.
        /// </summary>
        static bool WaitFor(Func<bool> done, int ms = 3000)
        {
            for (int i = 0; i < ms / 20 && !done(); i++) Thread.Sleep(20);
            return done();
        }

        /// <summary>Opens in a frame of its own, then collects: the callbacks handed to open are
        /// held by nothing but the object opened.</summary>
        static void OpenThenCollect(Func<bool> open)
        {
            Assert.True(open());
            // Five rounds of sleep, collection and finalizers give the opened object every chance
            // to lose a delegate it does not hold itself; the caller then waits for callbacks
            // through that delegate, which only arrive if the wrapper kept it.
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(20);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>A WinForms window shown under Xvfb on a thread of its own.</summary>
        sealed class ShownForm : IDisposable
        {
            /// <summary>
            /// Created on the test thread but run by Application.Run on the thread started in the
            /// constructor, so later calls on it go through Invoke.
            /// </summary>
            public readonly System.Windows.Forms.Form Form = new System.Windows.Forms.Form();

            public ShownForm(string title, int width, int height)
            {
                var shown = new ManualResetEventSlim();
                Form.Text = title;
                // No border, so the bounds set below are the exact size that EnumWindows and
                // window capture are expected to report, 200x150 and 120x90 in the tests.
                Form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                Form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                Form.SetBounds(10, 10, width, height);
                Form.Shown += (s, e) => shown.Set();
                // A background thread, so a form left open cannot keep the test process alive; the
                // constructor goes on after five seconds even if Shown has not fired.
                new Thread(() => System.Windows.Forms.Application.Run(Form)) { IsBackground = true }.Start();
                shown.Wait(5000);
            }

            /// <summary>
            /// Close has to run on the form's own thread, hence Invoke; closing the form ends
            /// Application.Run, so that thread finishes.
            /// </summary>
            public void Dispose() { Form.Invoke(new Action(Form.Close)); }
        }

        [Fact]
        public void DevicesAndWindows()
        {
            // Both entries come from the list set in the static constructor, in the same order.
            List<AudioRecorder> ars = AudioEncoder.EnumAudioRecorders();
            Assert.Equal(2, ars.Count);
            Assert.Equal(("Mic", AudioRecorderType.AudioInputDevice, Guid.Parse(MicId)), (ars[0].Name, ars[0].DevType, ars[0].ID));
            Assert.Equal(("Speakers", AudioRecorderType.SystemSound, true), (ars[1].Name, ars[1].DevType, ars[1].Mic));
            // ToJson writes the devId back as a lower-case Guid string and leaves the key out for
            // the entry that had none; type is written as the number 1 for SystemSound.
            Assert.Equal(MicId, ars[0].ToJson()["devId"].ToString());
            Assert.False(ars[1].ToJson().ContainsKey("devId"));
            Assert.Equal(1, ars[1].ToJson()["type"].ToObject<int>());

            string list = Environment.GetEnvironmentVariable("MEDIALIB_AUDIO_DEVICES");
            // A cut-off JSON array makes enumeration return an empty list instead of throwing; the
            // list is put back at once because AudioSourceGivesPcmOfListedDevice opens its first
            // entry.
            Environment.SetEnvironmentVariable("MEDIALIB_AUDIO_DEVICES", "[{\"name\":");
            Assert.Empty(AudioEncoder.EnumAudioRecorders());
            Environment.SetEnvironmentVariable("MEDIALIB_AUDIO_DEVICES", list);

            Assert.Equal(new[] { "Cam A", "Cam B" }, VideoSource.EnumVideoInputDevices());

            using (new ShownForm("Media test window", 200, 150))
            {
                // The shown form is found by title among the listed windows; each entry carries
                // title, width and height, and hwnd as the capture test uses it.
                JArray wnds = VideoSource.EnumWindows();
                JToken w = wnds.First(t => (string)t["title"] == "Media test window");
                Assert.Equal((200, 150), ((int)w["width"], (int)w["height"]));
            }
        }

        [Fact]
        public void VideoSourceCapturesScreenWindowAndDevice()
        {
            var sizes = new List<(int, int)>();
            // Frames arrive on a capture thread, so each size is added and looked up under the
            // same lock; the test only checks that a frame of the expected size showed up, not how
            // many.
            VideoDisplayDelegate onFrame = (ptr, w, h, linesize, ud) => { lock (sizes) sizes.Add((w, h)); };
            Func<(int, int), bool> got = size => { lock (sizes) return sizes.Contains(size); };
            var vs = new VideoSource();

            // Screen capture sends frames of the full screen size while CaptureWindow stays
            // IntPtr.Zero.
            Assert.True(vs.Open(new JObject { ["type"] = "screen", ["fps"] = 20 }, onFrame, IntPtr.Zero));
            Assert.True(WaitFor(() => got((VelreVio.VelreVio.ScreenWidth, VelreVio.VelreVio.ScreenHeight))));
            Assert.Equal(IntPtr.Zero, vs.CaptureWindow);
            using (new ShownForm("Capture me", 120, 90))
            {
                // The hwnd from EnumWindows is a number in JSON and is turned back into a handle;
                // assigning it switches the open source to that window without reopening, after
                // which 120x90 frames must appear.
                var hwnd = new IntPtr((long)VideoSource.EnumWindows().First(t => (string)t["title"] == "Capture me")["hwnd"]);
                vs.CaptureWindow = hwnd;
                Assert.Equal(hwnd, vs.CaptureWindow);
                Assert.True(WaitFor(() => got((120, 90))));
            }
            vs.Close();

            // A device source takes its size from width and height in the config, here 64x48 for
            // the listed Cam B.
            Assert.True(vs.Open(new JObject { ["type"] = "device", ["device"] = "Cam B", ["width"] = 64, ["height"] = 48 }, onFrame, IntPtr.Zero));
            Assert.True(WaitFor(() => got((64, 48))));
            // Opens again without a Close after the Cam B source and with only width given; the
            // next check expects a height of 240 for Cam A.
            OpenThenCollect(() => vs.Open(new JObject { ["type"] = "device", ["device"] = "Cam A", ["width"] = 32 }, new VideoDisplayDelegate(onFrame), IntPtr.Zero));
            Assert.True(WaitFor(() => got((32, 240))));
            vs.Close();
            // A name that is not in the video device list makes Open return false.
            Assert.False(vs.Open(new JObject { ["type"] = "device", ["device"] = "No Cam" }, onFrame, IntPtr.Zero));
            // onFrame was handed to native code by the Open calls above; KeepAlive stops it being
            // collected before the test ends.
            GC.KeepAlive(onFrame);
        }

        [Fact]
        public void AudioSourceGivesPcmOfListedDevice()
        {
            var got = new List<(int bytes, int channels, int rate, short peak)>();
            AudioOutputDelegate onPcm = (ptr, bytes, channels, rate, ud) =>
            {
                // bytes/2 16-bit samples are copied out of the native buffer, and the largest is
                // kept as the block's peak.
                short[] s = new short[bytes / 2];
                Marshal.Copy(ptr, s, 0, s.Length);
                lock (got) got.Add((bytes, channels, rate, s.Max()));
            };
            List<AudioRecorder> ars = AudioEncoder.EnumAudioRecorders();
            var src = new AudioSource();
            // Open alone delivers nothing: the list must still be empty after 100 ms, until Start
            // is called.
            Assert.True(src.Open(ars[0], onPcm, IntPtr.Zero));
            Thread.Sleep(100);
            lock (got) Assert.Empty(got);
            src.Start();
            Assert.True(WaitFor(() => { lock (got) return got.Count >= 3; }));
            src.Close();
            // Every block is 20 ms of 16-bit stereo at 44100 Hz: 44100/50 = 882 frames, times 2
            // channels times 2 bytes = 3528 bytes.
            lock (got) Assert.All(got, g => Assert.Equal((44100 / 50 * 4, 2, 44100), (g.bytes, g.channels, g.rate)));
            // A peak above 1000 shows the first block carries a signal rather than silence.
            lock (got) Assert.True(got[0].peak > 1000);
            int count = got.Count;
            // After Close the same source opens again, now with a delegate only the source can
            // hold, and Start must yield at least three more blocks.
            OpenThenCollect(() => src.Open(ars[0], new AudioOutputDelegate(onPcm), IntPtr.Zero));
            src.Start();
            Assert.True(WaitFor(() => { lock (got) return got.Count >= count + 3; }));
            src.Close();

            // The ID is changed on the listed entry itself, so a new source given an ID that
            // matches no device must fail to open.
            ars[0].ID = Guid.NewGuid();
            Assert.False(new AudioSource().Open(ars[0], onPcm, IntPtr.Zero));
            GC.KeepAlive(onPcm);
        }

        class Packets
        {
            /// <summary>
            /// Each entry keeps the stream type, a managed copy of the bytes, the flags and the
            /// timestamp of one packet; the list is its own lock because packets can arrive from
            /// other threads, as the screen recorder's do while the test sleeps.
            /// </summary>
            public readonly List<(int type, byte[] data, int flags, long ts)> List = new List<(int, byte[], int, long)>();
            public readonly MediaEncodeOutputDelegate Output;

            public Packets()
            {
                // The bytes are copied during the call, so the list never points into native
                // memory.
                Output = (ctx, type, data, len, flags, ts, ud) =>
                {
                    byte[] b = new byte[len];
                    Marshal.Copy(data, b, 0, len);
                    lock (List) List.Add((type, b, flags, ts));
                };
            }

            public int Count { get { lock (List) return List.Count; } }
        }

        static int KeyFrame(byte[] pkt)
        {
            // The packet is put into native memory for ML_IsKeyFrame, which the checks below
            // expect to give 1 for a key frame and 0 otherwise, and the copy is freed with
            // FreeHGlobal.
            IntPtr p = VelreVio.VelreVio.ManagedToNative(pkt);
            int r = DaldeTix.ML_IsKeyFrame(p, pkt.Length);
            Marshal.FreeHGlobal(p);
            return r;
        }

        static void PushFrames(VideoEncoder enc, int count, int w, int h, long ts0 = 0)
        {
            // One buffer of 4 bytes per pixel is reused for every frame and freed at the end.
            IntPtr frame = Marshal.AllocHGlobal(w * h * 4);
            for (int i = 0; i < count; i++)
            {
                // Every byte of frame i is i*10+50, so frames read back 50, 60, 70 and so on;
                // frame 8 is 130, which the seek check expects, and the cast wraps once i reaches
                // 21.
                for (int j = 0; j < w * h * 4; j++) Marshal.WriteByte(frame, j, (byte)(i * 10 + 50));
                // Row stride is w*4 and timestamps step 40 ms from ts0, matching 25 fps; the ten
                // frames of WriteMediaFile span 0 to 360 ms.
                enc.PushFrame(w, h, w * 4, frame, ts0 + i * 40);
            }
            Marshal.FreeHGlobal(frame);
        }

        [Fact]
        public void VideoEncoderKeyFrames()
        {
            var pk = new Packets();
            var enc = new VideoEncoder();
            // With gop 3, frames 0 and 3 of the first four become key frames; GenerateKeyFrame
            // then forces the frame at 160 ms to be one too, and the two frames pushed while
            // paused give no packets, five packets in all.
            Assert.True(enc.Open(new JObject { ["width"] = 8, ["height"] = 4, ["fps"] = 25, ["gop"] = 3 }, pk.Output, IntPtr.Zero));
            PushFrames(enc, 4, 8, 4);
            enc.GenerateKeyFrame();
            PushFrames(enc, 1, 8, 4, 160);
            enc.IsPaused = true;
            PushFrames(enc, 2, 8, 4);
            enc.IsPaused = false;
            enc.Close();

            // Flag 2 goes with key frames and 1 with other video frames, as the KeyFrame check on
            // the same packets confirms; type 0 marks video.
            Assert.Equal(new[] { 2, 1, 1, 2, 2 }, pk.List.Select(p => p.flags));
            Assert.Equal(new[] { 1, 0, 0, 1, 1 }, pk.List.Select(p => KeyFrame(p.data)));
            Assert.Equal(new long[] { 0, 40, 80, 120, 160 }, pk.List.Select(p => p.ts));
            Assert.All(pk.List, p => Assert.Equal(0, p.type));

            // Reopening after Close with only width and height adds one packet per pushed frame: 5
            // + 2 = 7.
            OpenThenCollect(() => enc.Open(new JObject { ["width"] = 8, ["height"] = 4 }, new MediaEncodeOutputDelegate(pk.Output), IntPtr.Zero));
            PushFrames(enc, 2, 8, 4);
            enc.Close();
            Assert.Equal(7, pk.Count);
        }

        [Fact]
        public void AudioEncoderTimeStampsFollowSamples()
        {
            var pk = new Packets();
            var enc = new AudioEncoder();
            Assert.True(enc.Open(new JObject { ["channels"] = 2, ["sampleRate"] = 8000 }, pk.Output, IntPtr.Zero));
            // Only the lengths of these PCM pushes matter here; the buffer content is not set.
            IntPtr pcm = Marshal.AllocHGlobal(1600);
            enc.PushFrame(pcm, 1600);   // 400 samples of 2 channels: 50 ms
            // 800 bytes is 200 stereo 16-bit samples, 25 ms at 8000 Hz.
            enc.PushFrame(pcm, 800);
            // The paused push gives no packet and does not move the clock: the push after it gets
            // 75 ms, not 100.
            enc.IsPaused = true;
            enc.PushFrame(pcm, 800);
            enc.IsPaused = false;
            enc.PushFrame(pcm, 800);
            enc.Close();
            Assert.Equal(new long[] { 0, 50, 75 }, pk.List.Select(p => p.ts));
            Assert.Equal(new[] { 1600, 800, 800 }, pk.List.Select(p => p.data.Length));
            // Audio packets have type 1 and flags 0, and each is as long as the push it came from.
            Assert.All(pk.List, p => Assert.Equal((1, 0), (p.type, p.flags)));

            // Reopening adds one packet for the single push: 3 + 1 = 4.
            OpenThenCollect(() => enc.Open(new JObject { ["channels"] = 2, ["sampleRate"] = 8000 }, new MediaEncodeOutputDelegate(pk.Output), IntPtr.Zero));
            enc.PushFrame(pcm, 800);
            enc.Close();
            Marshal.FreeHGlobal(pcm);
            Assert.Equal(4, pk.Count);
        }

        /// <summary>Writes 10 frames of 16x8 (0..360 ms) and 400 ms of audio through a Muxer.</summary>
        static string WriteMediaFile(string dir)
        {
            string file = Path.Combine(dir, "clip.mls");
            var venc = new VideoEncoder();
            var aenc = new AudioEncoder();
            // No output delegate: packets reach the file because the muxer is opened on both
            // encoder contexts.
            venc.Open(new JObject { ["width"] = 16, ["height"] = 8, ["fps"] = 25, ["gop"] = 5 }, null, IntPtr.Zero);
            // Mono at 8000 Hz, so each 800-byte push below is 400 samples, 50 ms; eight pushes
            // make 400 ms.
            aenc.Open(new JObject { ["channels"] = 1, ["sampleRate"] = 8000 }, null, IntPtr.Zero);
            var mux = new Muxer();
            // The muxer takes the encoder contexts, so it is opened after both encoders and closed
            // after them.
            Assert.True(mux.Open(file, venc.Context, aenc.Context));
            PushFrames(venc, 10, 16, 8);
            IntPtr pcm = Marshal.AllocHGlobal(800);
            for (int i = 0; i < 8; i++) aenc.PushFrame(pcm, 800);
            Marshal.FreeHGlobal(pcm);
            venc.Close();
            aenc.Close();
            mux.Close();
            return file;
        }

        class PlayerEvents
        {
            /// <summary>
            /// Each frame keeps its size and first byte, which is the fill value PushFrames gave
            /// the source frame.
            /// </summary>
            public readonly List<(int w, int h, byte px)> Frames = new List<(int, int, byte)>();
            public readonly List<int> Events = new List<int>();
            public readonly List<long> Positions = new List<long>();
            public int AudioCalls;
            public readonly MediaPlayer Player = new MediaPlayer();

            public PlayerEvents(bool mute = false)
            {
                // All three handlers and MuteAudio are set before Create; the handlers may run on
                // other threads, hence the locks and Interlocked.
                Player.VideoDisplayHandler = (ptr, w, h, ls, ud) => { lock (Frames) Frames.Add((w, h, Marshal.ReadByte(ptr))); };
                Player.AudioOutputHandler = (ptr, bytes, ch, rate, ud) => Interlocked.Increment(ref AudioCalls);
                Player.MediaEventHandler = (ctx, ev, data, len, ud) =>
                {
                    lock (Events)
                    {
                        Events.Add(ev);
                        // For position events the data pointer holds a 64-bit position, read while
                        // the event lock is held so Positions stays in step with Events.
                        if (ev == (int)MediaEvent.MEV_PosChanged) Positions.Add(Marshal.ReadInt64(data));
                    }
                };
                Player.MuteAudio = mute;
                Player.Create();
            }

            public bool Has(MediaEvent ev) { lock (Events) return Events.Contains((int)ev); }
            public int FrameCount { get { lock (Frames) return Frames.Count; } }
        }

        [Fact]
        public void MuxedFilePlaysBack()
        {
            string dir = ValvoroTests.NewDir();
            string file = WriteMediaFile(dir);
            var pe = new PlayerEvents();
            Assert.True(pe.Player.Open(file));
            // Duration is 360000 for a last frame at 360 ms, so player times are 1000 times finer
            // than the encoder timestamps.
            Assert.Equal(360000, pe.Player.Duration);
            Assert.True(WaitFor(() => pe.Has(MediaEvent.MEV_Finished)));
            Assert.Equal(10, pe.FrameCount);
            // One audio callback per muxed audio packet, the eight 50 ms pushes.
            Assert.Equal(8, pe.AudioCalls);
            // The first frame is 16x8 with fill byte 50, frame 0 of PushFrames.
            lock (pe.Frames) Assert.Equal((16, 8, (byte)50), pe.Frames[0]);
            lock (pe.Events) Assert.Equal(360000, pe.Positions.Max());

            // seek near the end, paused: nothing comes until Pause is lifted
            pe.Player.SetOutput(8, 4, 0);
            // SetOutput above makes the frames of this reopened file arrive at 8x4; the same
            // player object opens the file again after it finished.
            Assert.True(pe.Player.Open(file));
            pe.Player.Pause = true;
            // 320000 is 320 ms, frame 8 with fill 130; from there only frames 8 and 9 remain, so
            // two frames arrive once Pause is lifted.
            pe.Player.Position = 320000;
            Thread.Sleep(100); // a frame that the player took before the pause lands first
            lock (pe.Frames) pe.Frames.Clear();
            Thread.Sleep(200);
            Assert.Equal(0, pe.FrameCount);
            pe.Player.Pause = false;
            Assert.True(WaitFor(() => pe.FrameCount == 2));
            lock (pe.Frames) Assert.Equal((8, 4, (byte)130), pe.Frames[0]);
            // Close returns true for an open player and raises MEV_PlayerClosed.
            Assert.True(pe.Player.Close());
            Assert.True(pe.Has(MediaEvent.MEV_PlayerClosed));

            File.WriteAllText(Path.Combine(dir, "not.mls"), "just text");
            // A file that is not a media file makes Open return false; Dispose then releases the
            // player.
            Assert.False(pe.Player.Open(Path.Combine(dir, "not.mls")));
            pe.Player.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PlayerOpensByConfigAndByIO()
        {
            string dir = ValvoroTests.NewDir();
            string file = WriteMediaFile(dir);
            var pe = new PlayerEvents(mute: true);
            // Opening by config with a file key plays the same clip; with MuteAudio set, no audio
            // callback runs.
            Assert.True(pe.Player.Open(new JObject { ["file"] = file }));
            Assert.True(WaitFor(() => pe.Has(MediaEvent.MEV_Finished)));
            Assert.Equal(10, pe.FrameCount);
            Assert.Equal(0, pe.AudioCalls);

            var stream = new FileStream(file, FileMode.Open, FileAccess.Read);
            // Reads up to size bytes from the stream into the player's buffer and returns the
            // count, 0 at the end.
            ReadDelegate read = (ud, buff, size) =>
            {
                byte[] b = new byte[size];
                int n = stream.Read(b, 0, size);
                Marshal.Copy(b, 0, buff, n);
                return n;
            };
            // Whence 0x10000 is answered with stream.Length without moving; other values are cast
            // to SeekOrigin, where 0, 1 and 2 are Begin, Current and End.
            SeekDelegate seek = (ud, offset, whence) => whence == 0x10000 ? stream.Length : stream.Seek(offset, (SeekOrigin)whence);
            // Both lists are cleared under their locks so the second playback's frames and
            // MEV_Finished are counted afresh.
            lock (pe.Frames) pe.Frames.Clear();
            lock (pe.Events) pe.Events.Clear();
            Assert.True(pe.Player.Open(read, seek, IntPtr.Zero));
            Assert.True(WaitFor(() => pe.Has(MediaEvent.MEV_Finished)));
            Assert.Equal(10, pe.FrameCount);
            stream.Close();
            pe.Player.Dispose();
            // The stream delegates are held only by native code during playback, so they are kept
            // alive to the end.
            GC.KeepAlive(read);
            GC.KeepAlive(seek);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TranscodeLivePacketsAndMuxerFromConfig()
        {
            string dir = ValvoroTests.NewDir();
            string file = WriteMediaFile(dir);
            var pk = new Packets();
            var pe = new PlayerEvents();
            // Transcoded packets go to pk.Output while the player plays; SetTranscode sets their
            // size to 4x2.
            pe.Player.TranscodeOutputHandler = pk.Output;
            pe.Player.SetTranscode(4, 2);
            Assert.True(pe.Player.Open(file));
            Assert.True(WaitFor(() => pe.Has(MediaEvent.MEV_Finished)));
            Assert.True(pe.Has(MediaEvent.MEV_TranscodeStart));
            Assert.Equal(10, pk.Count);
            // Bytes 5 and 7 of every transcoded packet are expected to equal the requested 4 and
            // 2, and key frames come at packets 0 and 5.
            Assert.All(pk.List, p => Assert.Equal((4, 2), (p.data[5], p.data[7])));
            Assert.Equal(new[] { 2, 1, 1, 1, 1, 2 }, pk.List.Take(6).Select(p => p.flags));
            pe.Player.Dispose();

            // a muxer from a config takes the transcoded packets; a live player shows pushed ones at once
            string live = Path.Combine(dir, "live.mls");
            var mux = new Muxer();
            // The muxer is opened from a JSON config holding only a 4x2 video stream, then fed the
            // transcoded packets on stream 0 with their own timestamps.
            Assert.True(mux.Open(live, JObject.Parse("{\"video\":{\"width\":4,\"height\":2}}")));
            foreach (var p in pk.List)
            {
                IntPtr d = VelreVio.VelreVio.ManagedToNative(p.data);
                mux.PushPacket(0, d, p.data.Length, p.ts);
                Marshal.FreeHGlobal(d);
            }
            mux.Close();
            var pe2 = new PlayerEvents();
            Assert.True(pe2.Player.Open(live));
            // The rebuilt file keeps the 0 to 360 ms timestamps, so it again reports 360000, and
            // its tenth frame is 4x2.
            Assert.Equal(360000, pe2.Player.Duration);
            Assert.True(WaitFor(() => pe2.Has(MediaEvent.MEV_Finished)));
            lock (pe2.Frames) Assert.Equal((4, 2), (pe2.Frames[9].w, pe2.Frames[9].h));

            // A live player has no file; the check right after PushPacket, with no wait, expects
            // the frame to be shown before the call returns.
            Assert.True(pe2.Player.Open(new JObject { ["live"] = true }));
            lock (pe2.Frames) pe2.Frames.Clear();
            IntPtr pkt = VelreVio.VelreVio.ManagedToNative(pk.List[3].data);
            pe2.Player.PushPacket(0, pkt, pk.List[3].data.Length, 0);
            Marshal.FreeHGlobal(pkt);
            // Packet 3 came from source frame 3, fill 3*10+50 = 80.
            lock (pe2.Frames) Assert.Equal((4, 2, (byte)80), pe2.Frames.Single());
            pe2.Player.Dispose();
            // A muxer path in a missing directory fails to open.
            Assert.False(new Muxer().Open(Path.Combine(dir, "no", "such", "dir.mls"), new JObject()));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ScreenRecorderWritesAPlayableFile()
        {
            string dir = ValvoroTests.NewDir();
            string file = Path.Combine(dir, "screen.mls");
            var pk = new Packets();
            var rec = new ScreenRecorder();
            // At 10 fps with gop 100, the only key frames in this short run are the first one and
            // the one forced by GenerateKeyFrame.
            Assert.True(rec.Open(new JObject { ["fps"] = 10, ["width"] = 160, ["gop"] = 100 }, file, pk.Output, IntPtr.Zero));
            JObject cfg = rec.GetConfig();
            // The config reports the given fps and width, and a height equal to the full screen
            // height since none was given.
            Assert.Equal((10, 160, VelreVio.VelreVio.ScreenHeight), ((int)cfg["fps"], (int)cfg["width"], (int)cfg["height"]));
            // About 1.4 s of recording at 10 fps comes before the pause; the 8 to 16 range below
            // leaves room for timing jitter.
            Thread.Sleep(1000);
            rec.GenerateKeyFrame();
            Thread.Sleep(250);
            rec.SetPause(true);
            // After a 150 ms settle the count is taken, and 300 ms more must add nothing while
            // paused.
            Thread.Sleep(150);
            int count = pk.Count;
            Thread.Sleep(300);
            Assert.Equal(count, pk.Count);
            rec.Close();
            Assert.InRange(count, 8, 16);
            lock (pk.List) Assert.Equal(2, pk.List[0].flags);
            lock (pk.List) Assert.Equal(2, pk.List.Count(p => p.flags == 2));

            var pe = new PlayerEvents();
            Assert.True(pe.Player.Open(file));
            Assert.True(WaitFor(() => pe.Has(MediaEvent.MEV_Finished)));
            // The file gets the same packets as the callback, so playback shows exactly count
            // frames.
            Assert.Equal(count, pe.FrameCount);
            lock (pe.Frames) Assert.Equal((160, VelreVio.VelreVio.ScreenHeight), (pe.Frames[0].w, pe.Frames[0].h));
            pe.Player.Dispose();
            // Reopening with only width 32 and a delegate only the recorder holds must still
            // deliver at least three more packets.
            OpenThenCollect(() => rec.Open(new JObject { ["width"] = 32 }, Path.Combine(dir, "again.mls"), new MediaEncodeOutputDelegate(pk.Output), IntPtr.Zero));
            Assert.True(WaitFor(() => pk.Count >= count + 3));
            rec.Close();
            // A path in a missing directory makes Open fail.
            Assert.False(rec.Open(new JObject(), Path.Combine(dir, "no", "dir", "x.mls"), pk.Output, IntPtr.Zero));
            Directory.Delete(dir, true);
        }
    }
}
