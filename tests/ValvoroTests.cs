/*
 * Exercises the static helpers of VelreVio, reached through the alias V, with one xUnit fact per
 * area: clock and screen metrics, native string and byte marshalling, registry values, JSON
 * access, file naming and hashing, URL coding, HTTP download and multipart upload, process
 * control, screen modes and line-wise memory copies. Tests that touch the file system each get
 * their own folder from NewDir and delete it at the end. The HTTP test runs its own loopback
 * server through TestHttpServer and calls V.Initialize and V.InitializeGDIPlus before its requests
 * and V.Uninitialize after them. The process test depends on /bin/sh, /bin/sleep and /bin/true
 * being present.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Xunit;
using V = VelreVio.VelreVio;

namespace Tests
{
    public class ValvoroTests
    {
        internal static string NewDir()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so each call gets a fresh
            // folder and tests running side by side never share files.
            string dir = Path.Combine(Path.GetTempPath(), "valvoro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void TimeAndScreenMetrics()
        {
            // After a 120 ms sleep the difference must fall between 100 and 1000, so GetTime has
            // to count in milliseconds. Ticks only has to grow.
            long t0 = V.GetTime(), k0 = V.Ticks;
            Thread.Sleep(120);
            Assert.InRange(V.GetTime() - t0, 100, 1000);
            Assert.True(V.Ticks > k0);
            // The WinForms primary screen bounds are the reference that ScreenWidth and
            // ScreenHeight must match.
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
            // The returned block is released with Marshal.FreeHGlobal, so ManagedToNative has to
            // allocate from the HGlobal heap.
            IntPtr p = V.ManagedToNative(text);
            Assert.Equal(text, V.NativeToManaged(p));
            Marshal.FreeHGlobal(p);

            // 256 bytes is ample: the 11-character text needs 24 bytes as UTF-16 with its
            // terminator and 18 bytes as UTF-8.
            p = Marshal.AllocHGlobal(256);
            V.ManagedToNative(p, text);
            // The overload without a coding writes UTF-16, since the text reads back only when
            // "utf16" is named.
            Assert.Equal(text, V.NativeToManaged(p, "utf16"));
            V.ManagedToNative(p, text, "utf8");
            Assert.Equal(text, V.NativeToManaged(p, "utf8"));
            V.ManagedToNative(p, text, "ansi");
            // The ANSI code page in use holds none of ü, ß or the two CJK characters, so each of
            // those four comes back as '?'.
            Assert.Equal("Gr??e ?? ok", V.NativeToManaged(p, "ansi"));
            Marshal.FreeHGlobal(p);

            // A null pointer gives an empty string rather than null.
            Assert.Equal("", V.NativeToManaged(IntPtr.Zero));
            byte[] bytes = { 1, 0, 255, 7 };
            // With raw bytes the caller passes the length, because the 0 inside the data would end
            // a string read. A count of 0 yields null, not an empty array.
            p = V.ManagedToNative(bytes);
            Assert.Equal(bytes, V.NativeToManaged(p, 4));
            Assert.Null(V.NativeToManaged(p, 0));
            Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void RegistryValues()
        {
            // A GUID subkey keeps each run's values apart from earlier runs.
            string key = @"Software\ValvoroTests\" + Guid.NewGuid().ToString("N");
            // When the key or value is missing, both getters return the default the caller
            // supplies.
            Assert.Equal("none", V.GetRegStringValue(key, "name", "none"));
            Assert.Equal(7u, V.GetRegIntValue(key, "count", 7));

            Assert.True(V.SetRegStringValue(key, "name", "Ünïcode"));
            Assert.True(V.SetRegIntValue(key, "count", 123456u));
            Assert.Equal("Ünïcode", V.GetRegStringValue(key, "name"));
            Assert.Equal(123456u, V.GetRegIntValue(key, "count"));
            // a value of the other kind gives the default
            Assert.Equal(3u, V.GetRegIntValue(key, "name", 3));
            Assert.Equal("d", V.GetRegStringValue(key, "count", "d"));

            // Deleting one value leaves its sibling "count" in place.
            V.DeleteRegValue(key, "name");
            Assert.Equal("gone", V.GetRegStringValue(key, "name", "gone"));
            Assert.Equal(123456u, V.GetRegIntValue(key, "count"));
        }

        [Fact]
        public void JsonHelpers()
        {
            // ParseJson returns a JObject only for well-formed text whose top level is an object.
            // Null, empty, array and malformed input all give null.
            Assert.Null(V.ParseJson(null));
            Assert.Null(V.ParseJson(""));
            Assert.Null(V.ParseJson("[1,2]"));
            Assert.Null(V.ParseJson("{broken"));
            JObject jo = V.ParseJson("{\"s\":\"text\",\"n\":42,\"b\":true}");

            Assert.True(V.CheckJson(jo, "s"));
            Assert.False(V.CheckJson(jo, "x"));
            // GetJsonValue converts to the requested type. When a default is given, it is returned
            // for a missing key.
            Assert.Equal(42, V.GetJsonValue<int>(jo, "n"));
            Assert.True(V.GetJsonValue(jo, "b", false));
            Assert.Equal("def", V.GetJsonValue(jo, "x", "def"));

            // JSON_STR gives "" for a non-string value such as 42 and for a missing key. JSON_INT
            // gives 0 for a string value.
            Assert.Equal("text", V.JSON_STR(jo, "s"));
            Assert.Equal("", V.JSON_STR(jo, "n"));
            Assert.Equal("", V.JSON_STR(jo, "x"));
            Assert.Equal(42, V.JSON_INT(jo, "n"));
            Assert.Equal(0, V.JSON_INT(jo, "s"));
        }

        [Fact]
        public void FileTypesAndNames()
        {
            // Extensions match without regard to case (".Jpeg", ".DOCX"), and an extension not in
            // any group maps to "other".
            Assert.Equal("image", V.GetFileType(".Jpeg"));
            Assert.Equal("powerpoint", V.GetFileType(".pptx"));
            Assert.Equal("excel", V.GetFileType(".xls"));
            Assert.Equal("word", V.GetFileType(".DOCX"));
            Assert.Equal("pdf", V.GetFileType(".pdf"));
            Assert.Equal("application", V.GetFileType(".exe"));
            Assert.Equal("video", V.GetFileType(".mkv"));
            Assert.Equal("audio", V.GetFileType(".flac"));
            Assert.Equal("other", V.GetFileType(".txt"));

            // Traced: '?' and ':' become their full-width forms, '<' and '>' become 《 and 》, '|'
            // becomes '-', '\' and '/' are removed, and '*' becomes 'x'. So "e|f\g/h *" turns into
            // "e-fgh x".
            Assert.Equal("a？b：c《d》e-fgh x", V.ValidateFileName("a?b:c<d>e|f\\g/h *"));
        }

        [Fact]
        public void ClearDirectoryAndLoadTextFile()
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            File.WriteAllText(Path.Combine(dir, "top.txt"), "1");
            File.WriteAllText(Path.Combine(dir, "a", "b", "deep.txt"), "2");
            // Files and nested subfolders are removed but the folder itself stays. A folder that
            // does not exist raises no exception.
            V.ClearDirectory(dir);
            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
            V.ClearDirectory(Path.Combine(dir, "missing"));

            string f = Path.Combine(dir, "t.txt");
            // File.WriteAllText with Encoding.UTF8 writes a byte-order mark, and Encoding.Unicode
            // writes a UTF-16 LE mark. LoadTextFile must decode both files to the same string.
            File.WriteAllText(f, "zeile 1\nÜber 世界", Encoding.UTF8);
            Assert.Equal("zeile 1\nÜber 世界", V.LoadTextFile(f));
            File.WriteAllText(f, "utf-16 ü", Encoding.Unicode);
            Assert.Equal("utf-16 ü", V.LoadTextFile(f));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GenRandomIsAPermutation()
        {
            // Sorting the result must give exactly 0..49, so GenRandom(n) returns a permutation of
            // 0..n-1, and n = 0 gives an empty array.
            int[] r = V.GenRandom(50);
            Assert.Equal(Enumerable.Range(0, 50), r.OrderBy(i => i));
            Assert.Empty(V.GenRandom(0));
        }
        /// <summary>
        /// Builds the reference hash of data[offset..offset+count) as lowercase hex without dashes,
        /// the string form the V hash functions are compared against.
        /// </summary>
        static string Md5(byte[] data, int offset, int count)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data, offset, count)).Replace("-", "").ToLower();
        }

        [Fact]
        public void FileMd5AndCompare()
        {
            string dir = NewDir();
            // A fixed seed makes the random file contents repeatable from run to run.
            var rnd = new Random(5);
            byte[] small = new byte[100000], big = new byte[5 * 1024 * 1024];
            rnd.NextBytes(small);
            rnd.NextBytes(big);
            string a = Path.Combine(dir, "a.bin"), a2 = Path.Combine(dir, "a2.bin"), b = Path.Combine(dir, "b.bin");
            string big1 = Path.Combine(dir, "big1.bin"), big2 = Path.Combine(dir, "big2.bin");
            File.WriteAllBytes(a, small);
            File.WriteAllBytes(a2, small);
            File.WriteAllBytes(big1, big);
            // The lowest bit is flipped after the first copy is written. big2 differs from big1
            // only at the tenth byte from the end, and b differs from a only at byte 500.
            big[big.Length - 10] ^= 1;
            File.WriteAllBytes(big2, big);
            small[500] ^= 1;
            File.WriteAllBytes(b, small);

            Assert.Equal(Md5(File.ReadAllBytes(a), 0, 100000), V.GetFileMD5(a));
            // The ranged overload hashes count bytes starting at offset, here bytes 1000 through
            // 2999.
            Assert.Equal(Md5(File.ReadAllBytes(a), 1000, 2000), V.GetFileMD5(a, 1000, 2000));
            // For the 100000-byte file the quick hash equals the full hash. For the 5 MiB file it
            // is the MD5 of the first 2 MiB followed by the last 2 MiB, skipping the middle 1 MiB.
            // `ends` is built after the flip, so it matches big2.
            Assert.Equal(V.GetFileMD5(a), V.GetQuickFileMD5(a));
            int mb2 = 2 * 1024 * 1024;
            byte[] ends = big.Take(mb2).Concat(big.Skip(big.Length - mb2)).ToArray();
            Assert.Equal(Md5(ends, 0, ends.Length), V.GetQuickFileMD5(big2));
            Assert.Null(V.GetFileMD5(Path.Combine(dir, "missing")));
            Assert.Null(V.GetQuickFileMD5(Path.Combine(dir, "missing")));

            // CompareFile is true for equal content in two files and for a path compared with
            // itself. It is false for a one-bit change, for different sizes, and when a file is
            // missing. big1 and big2 differ only near the end, so the comparison must read to the
            // last bytes.
            Assert.True(V.CompareFile(a, a2));
            Assert.True(V.CompareFile(a, a));
            Assert.False(V.CompareFile(a, b));
            Assert.False(V.CompareFile(a, big1));
            Assert.False(V.CompareFile(big1, big2));
            Assert.False(V.CompareFile(a, Path.Combine(dir, "missing")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UrlCoding()
        {
            string url = "http://host/a b/ü.txt?q=1&r=x y#top";
            string enc = V.UrlEncode(url);
            // Spaces and non-ASCII characters are percent-encoded as UTF-8 (ü becomes %C3%BC). The
            // URL delimiters : / ? & = # stay as they are, so decoding restores the input.
            Assert.Equal("http://host/a%20b/%C3%BC.txt?q=1&r=x%20y#top", enc);
            Assert.Equal(url, V.UrlDecode(enc));
            // The query and fragment are dropped before the last path segment is taken, so the '/'
            // inside the token does not count. The segment is then percent-decoded.
            Assert.Equal("ü x.pdf", V.GetFileNameFromUrl("http://host/dir/%C3%BC%20x.pdf?token=a/b#frag"));
        }

        /// <summary>Serves requests on 127.0.0.1 with handle until disposed.</summary>
        internal sealed class TestHttpServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;

            public TestHttpServer(Action<HttpListenerContext> handle)
            {
                // FreePort supplies a port the OS reported as unused, and the listener prefix must
                // end in '/'.
                Url = "http://127.0.0.1:" + FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // GetContext blocks until a request arrives. The response is closed after each
                // handler call, so the client gets an answer even when the handler writes nothing.
                // Dispose closes the listener, GetContext then throws, and the empty catch ends
                // the thread. IsBackground keeps the thread from holding the test process open.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = listener.GetContext();
                            handle(ctx);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            public static int FreePort()
            {
                // Port 0 asks the OS to pick a free port, which is read back before the listener
                // is stopped.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                return port;
            }

            public void Dispose() { listener.Close(); }
        }

        [Fact]
        public void HttpDownloadAndPost()
        {
            V.Initialize();
            V.InitializeGDIPlus();
            string dir = NewDir();
            string posted = null;
            using (var server = new TestHttpServer(ctx =>
            {
                // A POST gets 200 with {"ok":1} only if the body has a file part named "upload"
                // carrying up.txt and its text, plus form fields title=hello and n=3. Otherwise it
                // gets 400. A GET for a .txt path echoes the path, and any other path gets 404.
                if (ctx.Request.HttpMethod == "POST")
                {
                    posted = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    bool ok = posted.Contains("name=\"upload\"; filename=\"up.txt\"") && posted.Contains("file body")
                        && posted.Contains("name=\"title\"\r\n\r\nhello") && posted.Contains("name=\"n\"\r\n\r\n3");
                    ctx.Response.StatusCode = ok ? 200 : 400;
                    byte[] answer = Encoding.UTF8.GetBytes(ok ? "{\"ok\":1}" : "bad");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                else if (ctx.Request.Url.AbsolutePath.EndsWith(".txt"))
                {
                    byte[] body = Encoding.UTF8.GetBytes("content of " + ctx.Request.Url.AbsolutePath);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
            }))
            {
                // The saved name is the last path segment without its query, so "sub/two.txt?x=1"
                // is stored as dir/two.txt. The full path is returned.
                string f1 = V.GetHttpFile(server.Url + "one.txt", dir);
                string f2 = V.GetHttpFile(server.Url + "sub/two.txt?x=1", dir);
                Assert.Equal(Path.Combine(dir, "one.txt"), f1);
                Assert.Equal("content of /one.txt", File.ReadAllText(f1));
                Assert.Equal("content of /sub/two.txt", File.ReadAllText(Path.Combine(dir, "two.txt")));
                // A 404 gives null and leaves no file behind.
                Assert.Null(V.GetHttpFile(server.Url + "missing.bin", dir));
                Assert.False(File.Exists(Path.Combine(dir, "missing.bin")));

                string up = Path.Combine(dir, "up.txt");
                File.WriteAllText(up, "file body");
                // Each JObject property is sent as a form field. The integer 3 arrives as the text
                // "3".
                var fields = new JObject { ["title"] = "hello", ["n"] = 3 };
                Assert.Equal("{\"ok\":1}", V.PostFile(server.Url + "upload", up, "upload", fields, null, IntPtr.Zero));
                // With the wrong part name the server answers 400 with "bad", and PostFile returns
                // null instead of that body.
                Assert.Null(V.PostFile(server.Url + "upload", up, "other", fields, null, IntPtr.Zero));
            }
            // No server listens on this freshly picked port, so the connection fails and PostFile
            // returns null.
            Assert.Null(V.PostFile("http://127.0.0.1:" + TestHttpServer.FreePort() + "/", Path.Combine(dir, "up.txt"), "f", null, null, IntPtr.Zero));
            Directory.Delete(dir, true);
            V.Uninitialize();
        }

        [Fact]
        public void Processes()
        {
            string dir = NewDir();
            string script = Path.Combine(dir, "write.sh");
            // The script sleeps before writing. out.txt existing straight after RunApplication
            // therefore shows the call with its last argument true waits for the process to exit.
            // 'two words' reaches the script as one argument, and the relative out.txt resolves in
            // dir.
            File.WriteAllText(script, "#!/bin/sh\nsleep 0.2\necho \"$1\" > \"$2\"\n");
            V.RunApplication("/bin/sh", script + " 'two words' out.txt", dir, false, true);
            Assert.Equal("two words\n", File.ReadAllText(Path.Combine(dir, "out.txt")));

            // The returned handle is the process id, as the cast in GetProcessById shows.
            // GetProcessByName ignores case and a ".exe" suffix.
            IntPtr h = V.RunProcess("sleep", "5");
            Assert.NotEqual(IntPtr.Zero, h);
            Assert.Equal(h, V.GetProcessByName("SLEEP.exe"));
            Assert.True(V.CheckProcess("sleep"));
            // CloseHandle returns 1 and leaves the process running, so it is killed explicitly
            // afterwards.
            Assert.Equal(1, V.CloseHandle(h));
            Process.GetProcessById((int)h).Kill();
            Assert.Equal(IntPtr.Zero, V.GetProcessByName("no-such-process-here"));
            Assert.Equal(IntPtr.Zero, V.RunProcess("no-such-program-here", ""));
            Assert.False(V.CheckProcess("no-such-process-here"));
            // a name longer than the kernel's 15-character comm, and a program that has ended
            File.Copy("/bin/sleep", Path.Combine(dir, "ClassroomRecorder"));
            File.Copy("/bin/true", Path.Combine(dir, "endedjob"));
            // "ClassroomRecorder" is 17 characters, so the lookup must match names longer than the
            // kernel's comm. "endedjob" exits at once and must no longer be found after 500 ms.
            h = V.RunProcess(Path.Combine(dir, "ClassroomRecorder"), "2");
            Assert.Equal(h, V.GetProcessByName("ClassroomRecorder.exe"));
            V.RunApplication(Path.Combine(dir, "endedjob"), "", dir, false, false);
            Thread.Sleep(500);
            Assert.Equal(IntPtr.Zero, V.GetProcessByName("endedjob"));
            Process.GetProcessById((int)h).Kill();

            // OpenFile does not wait. The loop polls up to 50 × 50 ms, 2.5 s in all, for the file
            // the shell creates in dir.
            V.OpenFile("/bin/sh", false, "-c \"touch opened\"", dir);
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "opened")); i++) Thread.Sleep(50);
            Assert.True(File.Exists(Path.Combine(dir, "opened")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ScreenModes()
        {
            int w = V.ScreenWidth, h = V.ScreenHeight;
            // The list of modes must contain the current size, and setting that same size leaves
            // ScreenWidth and ScreenHeight unchanged.
            Assert.Contains(Tuple.Create(w, h), V.GetScreenResolutions());
            V.SetScreenResolution(w, h, 100);
            Assert.Equal((w, h), (V.ScreenWidth, V.ScreenHeight));
        }

        [Fact]
        public void CopyMemoryByLines()
        {
            byte[] src = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
            IntPtr s = V.ManagedToNative(src), d = V.ManagedToNative(new byte[12]);
            // The arguments are the line count, the source line length and the destination line
            // length. With both lengths at 4, all 12 bytes are copied unchanged.
            V.CopyMemory(s, d, 3, 4, 4);
            Assert.Equal(src, V.NativeToManaged(d, 12));
            // 3 lines of 4 bytes into lines of 3: each line is cut to 3
            V.CopyMemory(s, d, 3, 4, 3);
            // Traced: line i is read from source offset 4i and its first 3 bytes are written at
            // 3i, giving {1,2,3}, {5,6,7} and {9,10,11}.
            Assert.Equal(new byte[] { 1, 2, 3, 5, 6, 7, 9, 10, 11 }, V.NativeToManaged(d, 9));
            // Both blocks came from ManagedToNative and so are released with FreeHGlobal.
            Marshal.FreeHGlobal(s);
            Marshal.FreeHGlobal(d);
        }
    }
}
