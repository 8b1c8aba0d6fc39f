using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;
using V = VelreVio.VelreVio;

namespace Tests
{
    public class ValvoroTests
    {
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valvoro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void TimeAndScreenMetrics()
        {
            long t0 = V.GetTime(), k0 = V.Ticks;
            Thread.Sleep(120);
            Assert.InRange(V.GetTime() - t0, 100, 1000);
            Assert.True(V.Ticks > k0);
            var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            Assert.Equal(b.Width, V.ScreenWidth);
            Assert.Equal(b.Height, V.ScreenHeight);
            // Xvfb starts with the pointer in the middle of the screen
            var p = V.CursorPos;
            Assert.Equal(V.ScreenWidth / 2, (int)p.X);
            Assert.Equal(V.ScreenHeight / 2, (int)p.Y);
        }

        [Fact]
        public void NativeStringsInEachCoding()
        {
            string text = "Grüße 世界 ok";
            IntPtr p = V.ManagedToNative(text);
            Assert.Equal(text, V.NativeToManaged(p));
            Marshal.FreeHGlobal(p);

            p = Marshal.AllocHGlobal(256);
            V.ManagedToNative(p, text);
            Assert.Equal(text, V.NativeToManaged(p, "utf16"));
            V.ManagedToNative(p, text, "utf8");
            Assert.Equal(text, V.NativeToManaged(p, "utf8"));
            V.ManagedToNative(p, text, "ansi");
            Assert.Equal("Gr??e ?? ok", V.NativeToManaged(p, "ansi"));
            Marshal.FreeHGlobal(p);

            Assert.Equal("", V.NativeToManaged(IntPtr.Zero));
            byte[] bytes = { 1, 0, 255, 7 };
            p = V.ManagedToNative(bytes);
            Assert.Equal(bytes, V.NativeToManaged(p, 4));
            Assert.Null(V.NativeToManaged(p, 0));
            Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void RegistryValues()
        {
            string key = @"Software\ValvoroTests\" + Guid.NewGuid().ToString("N");
            Assert.Equal("none", V.GetRegStringValue(key, "name", "none"));
            Assert.Equal(7u, V.GetRegIntValue(key, "count", 7));

            Assert.True(V.SetRegStringValue(key, "name", "Ünïcode"));
            Assert.True(V.SetRegIntValue(key, "count", 123456u));
            Assert.Equal("Ünïcode", V.GetRegStringValue(key, "name"));
            Assert.Equal(123456u, V.GetRegIntValue(key, "count"));
            // a value of the other kind gives the default
            Assert.Equal(3u, V.GetRegIntValue(key, "name", 3));
            Assert.Equal("d", V.GetRegStringValue(key, "count", "d"));

            V.DeleteRegValue(key, "name");
            Assert.Equal("gone", V.GetRegStringValue(key, "name", "gone"));
            Assert.Equal(123456u, V.GetRegIntValue(key, "count"));
        }

        [Fact]
        public void JsonHelpers()
        {
            Assert.Null(V.ParseJson(null));
            Assert.Null(V.ParseJson(""));
            Assert.Null(V.ParseJson("[1,2]"));
            Assert.Null(V.ParseJson("{broken"));
            JObject jo = V.ParseJson("{\"s\":\"text\",\"n\":42,\"b\":true}");

            Assert.True(V.CheckJson(jo, "s"));
            Assert.False(V.CheckJson(jo, "x"));
            Assert.Equal(42, V.GetJsonValue<int>(jo, "n"));
            Assert.True(V.GetJsonValue(jo, "b", false));
            Assert.Equal("def", V.GetJsonValue(jo, "x", "def"));

            Assert.Equal("text", V.JSON_STR(jo, "s"));
            Assert.Equal("", V.JSON_STR(jo, "n"));
            Assert.Equal("", V.JSON_STR(jo, "x"));
            Assert.Equal(42, V.JSON_INT(jo, "n"));
            Assert.Equal(0, V.JSON_INT(jo, "s"));
        }

        [Fact]
        public void FileTypesAndNames()
        {
            Assert.Equal("image", V.GetFileType(".Jpeg"));
            Assert.Equal("powerpoint", V.GetFileType(".pptx"));
            Assert.Equal("excel", V.GetFileType(".xls"));
            Assert.Equal("word", V.GetFileType(".DOCX"));
            Assert.Equal("pdf", V.GetFileType(".pdf"));
            Assert.Equal("application", V.GetFileType(".exe"));
            Assert.Equal("video", V.GetFileType(".mkv"));
            Assert.Equal("audio", V.GetFileType(".flac"));
            Assert.Equal("other", V.GetFileType(".txt"));

            Assert.Equal("a？b：c《d》e-fgh x", V.ValidateFileName("a?b:c<d>e|f\\g/h *"));
        }

        [Fact]
        public void ClearDirectoryAndLoadTextFile()
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            File.WriteAllText(Path.Combine(dir, "top.txt"), "1");
            File.WriteAllText(Path.Combine(dir, "a", "b", "deep.txt"), "2");
            V.ClearDirectory(dir);
            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
            V.ClearDirectory(Path.Combine(dir, "missing"));

            string f = Path.Combine(dir, "t.txt");
            File.WriteAllText(f, "zeile 1\nÜber 世界", Encoding.UTF8);
            Assert.Equal("zeile 1\nÜber 世界", V.LoadTextFile(f));
            File.WriteAllText(f, "utf-16 ü", Encoding.Unicode);
            Assert.Equal("utf-16 ü", V.LoadTextFile(f));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GenRandomIsAPermutation()
        {
            int[] r = V.GenRandom(50);
            Assert.Equal(Enumerable.Range(0, 50), r.OrderBy(i => i));
            Assert.Empty(V.GenRandom(0));
        }
    }
}
