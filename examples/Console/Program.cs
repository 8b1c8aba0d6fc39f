/*
 * Records the screen into screen.mp4 for about a second, plays it back while counting displayed
 * frames, prints its MD5 and type, then shares it through a TCP server and prints the shared
 * directory tree. DaldeTix and VelreVio are initialized first and uninitialized in reverse order
 * at the end.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RendaBex;
using SharpNET;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Example
{
    /// <summary>
    /// 示例: 录屏约一秒, 播放录制的文件, 计算文件的MD5和类型, 再通过TCP服务共享该文件
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no folder argument the program prints usage and exits with code 1 before
            // initializing anything.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Example.exe <output folder>");
                Console.WriteLine("records the screen for about a second into the folder, plays the recording and shares it");
                return 1;
            }
            Directory.CreateDirectory(args[0]);
            string file = Path.GetFullPath(Path.Combine(args[0], "screen.mp4"));
            DaldeTix.ML_Initialize();
            VelreVio.VelreVio.Initialize();

            // 录屏
            var recorder = new ScreenRecorder();
            if (!recorder.Open(new JObject { ["fps"] = 10 }, file, null, IntPtr.Zero))
            {
                Console.WriteLine("cannot record the screen into " + file);
                return 1;
            }
            // This sleep sets the recording length, since capture runs from Open until Close.
            Thread.Sleep(1000);
            Console.WriteLine("recorded " + file + ": " + recorder.GetConfig().ToString(Formatting.None));
            recorder.Close();

            // 播放
            int frames = 0;
            var finished = new ManualResetEventSlim();
            var player = new MediaPlayer();
            // The handler only counts frames; Interlocked keeps the count correct if it runs off
            // the main thread.
            player.VideoDisplayHandler = (ptr, width, height, linesize, ud) => Interlocked.Increment(ref frames);
            player.MediaEventHandler = (ctx, ev, data, len, ud) =>
            {
                if (ev == (int)MediaEvent.MEV_Finished)
                    finished.Set();
            };
            player.Create();
            if (player.Open(file))
            {
                Console.WriteLine("duration: {0} ms", player.Duration / 1000);
                // Waits at most 10 seconds for the finished event, so playback that never reports
                // finishing still lets the program continue.
                finished.Wait(10000);
                player.Close();
            }
            player.Dispose();
            Console.WriteLine("frames shown: {0}", frames);

            // 文件信息
            Console.WriteLine("md5: " + VelreVio.VelreVio.GetFileMD5(file));
            Console.WriteLine("type: " + VelreVio.VelreVio.GetFileType(Path.GetExtension(file)));

            // 共享
            ValvoroNET_CallbackDelegate onNet = (ctx, from, cmd, json, data, len, ud) => { };
            IntPtr server = ValvoroNET.ValvoroNET_TcpServer_Create(9300, "{}", onNet, IntPtr.Zero);
            ValvoroNET.ValvoroNET_TcpServer_File_Append(server, file, "/recordings/" + Path.GetFileName(file));
            StringBuilder desc = new StringBuilder(4096);
            // A 4-byte integer holding the buffer capacity, 4096, is passed by pointer as the size
            // of desc.
            IntPtr ptrSize = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrSize, desc.Capacity);
            // A nonzero return is taken as success; otherwise nothing is printed.
            if (ValvoroNET.ValvoroNET_TcpServer_File_GetDirectory(server, "/", desc, ptrSize) != 0)
            {
                Console.WriteLine("shared:");
                PrintDirectory(FileDirectory.FromJson(JObject.Parse(desc.ToString())), "  ");
            }
            Marshal.FreeHGlobal(ptrSize);
            ValvoroNET.ValvoroNET_TcpServer_Destroy(server);
            // Keeps the callback delegate reachable until the server has been destroyed, so it is
            // not collected while native code may still hold it.
            GC.KeepAlive(onNet);

            VelreVio.VelreVio.Uninitialize();
            DaldeTix.ML_Uninitialize();
            return 0;
        }

        /// <summary>
        /// Prints the tree depth-first, each directory's subdirectories before its files, with two
        /// more spaces of indent per level.
        /// </summary>
        static void PrintDirectory(FileDirectory d, string indent)
        {
            Console.WriteLine(indent + d.fileName);
            foreach (FileDirectory sub in d.subDir)
                PrintDirectory(sub, indent + "  ");
            foreach (FileObject f in d.subFile)
                Console.WriteLine("{0}  {1}: {2} bytes, {3}, quick md5 {4}, owner {5}", indent, f.filePath, f.fileSize, f.fileType, f.qmd5, f.ownerId);
        }
    }
}
