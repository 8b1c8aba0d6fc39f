/*
 * Drives the SharpNET bindings over loopback: native contexts are created as IntPtr handles, used
 * and destroyed, while Inbox objects record each callback so assertions can read what arrived.
 * Many checks read the inbox right after the sending call returns, so they expect delivery to be
 * done by then. The TCP and UDP tests each use their own ports, and the file tests work in a fresh
 * folder from ValvoroTests.NewDir that is deleted at the end. Share listings are parsed with
 * FileDirectory.FromJson, the same converter DirectoryListingFromJson checks on a fixed JSON tree.
 */
using Newtonsoft.Json.Linq;
using SharpNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using N = SharpNET.ValvoroNET;

namespace Tests
{
    public class SharpNETTests
    {
        [Fact]
        public void DirectoryListingFromJson()
        {
            // Entries marked directory true become subDir and the others subFile, whether
            // directory is false or missing, as for a.pdf.
            JObject jo = JObject.Parse(@"{""fileName"":""/"",""directory"":true,""children"":[
                {""fileName"":""docs"",""directory"":true,""children"":[
                    {""fileName"":""a.pdf"",""filePath"":""/docs/a.pdf"",""fileId"":""f1"",""fileSize"":12,""quickMd5"":""m1"",""ownerId"":""server"",""fileType"":""pdf""}]},
                {""fileName"":""empty"",""directory"":true},
                {""fileName"":""b.mp4"",""filePath"":""/b.mp4"",""fileId"":""f2"",""fileSize"":5000000000,""quickMd5"":""m2"",""ownerId"":""dev1"",""fileType"":""video"",""directory"":false}]}");
            FileDirectory root = FileDirectory.FromJson(jo);
            Assert.Equal("/", root.fileName);
            Assert.Equal(new[] { "docs", "empty" }, root.subDir.ConvertAll(d => d.fileName));
            // A directory without children still gets empty, non-null lists.
            Assert.Empty(root.subDir[1].subDir);
            Assert.Empty(root.subDir[1].subFile);

            FileObject a = root.subDir[0].subFile[0];
            // quickMd5 maps to qmd5; the other keys map to fields of the same name.
            Assert.Equal(("a.pdf", "/docs/a.pdf", "f1", 12L, "m1", "server", "pdf"),
                (a.fileName, a.filePath, a.fileId, a.fileSize, a.qmd5, a.ownerId, a.fileType));
            FileObject b = Assert.Single(root.subFile);
            // 5000000000 is past int range, so fileSize must be read as a long.
            Assert.Equal(5000000000L, b.fileSize);
            Assert.Equal("dev1", b.ownerId);
        }

        [Fact]
        public void LicenceIsRefused()
        {
            // Any key is refused: Initialize and both CheckLicense forms return 0, and the out
            // form gives an empty string.
            Assert.Equal(0, N.ValvoroNET_Initialize("trial", "ANY-KEY-1234"));
            Assert.Equal(0, N.ValvoroNET_CheckLicense("app", "mod"));
            Assert.Equal(0, N.ValvoroNET_CheckLicense("app", "mod", out string lic));
            Assert.Equal("", lic);
        }

        /// <summary>What a callback of ValvoroNET got: sender, command, JSON and data.</summary>
        class Inbox
        {
            /// <summary>
            /// The callback may run on network threads, so entries are added and read under a lock
            /// on Got.
            /// </summary>
            public readonly List<(string from, string cmd, string json, byte[] data)> Got = new List<(string, string, string, byte[])>();
            public readonly ValvoroNET_CallbackDelegate Callback;

            public Inbox()
            {
                Callback = (ctx, from, cmd, json, data, len, ud) =>
                {
                    byte[] b = new byte[len];
                    // Data is copied only when len is above 0, so an empty message gives an empty
                    // array whatever the pointer holds.
                    if (len > 0) Marshal.Copy(data, b, 0, len);
                    lock (Got) Got.Add((from, cmd, json, b));
                };
            }

            /// <summary>
            /// Last throws if nothing has arrived yet, which fails the test at that point.
            /// </summary>
            public (string from, string cmd, string json, byte[] data) Last { get { lock (Got) return Got.Last(); } }
            public string[] Commands { get { lock (Got) return Got.Select(g => g.cmd).ToArray(); } }
        }

        static void Send(IntPtr dev, string df, string cmd, byte[] data = null)
        {
            // Without data, IntPtr.Zero and length 0 are passed; the JSON sent is always {"n":1}.
            IntPtr p = data == null ? IntPtr.Zero : VelreVio.VelreVio.ManagedToNative(data);
            N.ValvoroNET_TcpSocket_Send(dev, df, cmd, "{\"n\":1}", p, data?.Length ?? 0);
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void ServerAndDevices()
        {
            var server = new Inbox();
            var dev1 = new Inbox();
            var dev2 = new Inbox();
            IntPtr srv = N.ValvoroNET_TcpServer_Create(19301, "{}", server.Callback, IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, srv);
            // A second server on a port already in use gives IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, N.ValvoroNET_TcpServer_Create(19301, "{}", server.Callback, IntPtr.Zero));
            IntPtr d1 = N.ValvoroNET_TcpSocket_Create(dev1.Callback, IntPtr.Zero);
            IntPtr d2 = N.ValvoroNET_TcpSocket_Create(dev2.Callback, IntPtr.Zero);

            // Connecting to a port with no server returns 0; a successful connect returns 1, and
            // the server sees connect from the devId in the JSON, with that JSON unchanged.
            Assert.Equal(0, N.ValvoroNET_TcpSocket_Connect(d1, "127.0.0.1", 19302, "{\"devId\":\"A\"}"));
            Assert.Equal(1, N.ValvoroNET_TcpSocket_Connect(d1, "127.0.0.1", 19301, "{\"devId\":\"A\",\"name\":\"first\"}"));
            Assert.Equal(("A", "connect", "{\"devId\":\"A\",\"name\":\"first\"}"), (server.Last.from, server.Last.cmd, server.Last.json));
            IntPtr hello = VelreVio.VelreVio.ManagedToNative(new byte[] { 9, 8 });
            // Connect2 takes a host name and also carries the two bytes of hello, which reach the
            // server as the connect message's data.
            Assert.Equal(1, N.ValvoroNET_TcpSocket_Connect2(d2, "localhost", 19301, "{\"devId\":\"B\"}", 1, hello, 2));
            Assert.Equal(("B", "connect"), (server.Last.from, server.Last.cmd));
            Assert.Equal(new byte[] { 9, 8 }, server.Last.data);

            // 300 bytes, so (byte)i wraps after 255 and the payload runs 0..255 then 0..43; it
            // must arrive whole.
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // An empty df sends to the server, which reports the sender by devId.
            Send(d1, "", "hello", payload);
            Assert.Equal(("A", "hello", "{\"n\":1}"), (server.Last.from, server.Last.cmd, server.Last.json));
            Assert.Equal(payload, server.Last.data);

            IntPtr p = VelreVio.VelreVio.ManagedToNative(new byte[] { 1, 2, 3 });
            // A server send reaches every connected device, with sender server.
            N.ValvoroNET_TcpServer_Send(srv, "all", "{}", p, 3);
            Assert.Equal(("server", "all"), (dev1.Last.from, dev1.Last.cmd));
            Assert.Equal(new byte[] { 1, 2, 3 }, dev1.Last.data);
            Assert.Equal("all", dev2.Last.cmd);
            // Send_To takes a devId or a group name: toB reaches only B, and toG1 reaches only A
            // once A is assigned to G1.
            N.ValvoroNET_TcpServer_Send_To(srv, "B", "toB", "{}", IntPtr.Zero, 0);
            N.ValvoroNET_TcpServer_AssignGroup(srv, "A", "G1");
            N.ValvoroNET_TcpServer_Send_To(srv, "G1", "toG1", "{}", IntPtr.Zero, 0);
            // After B sends join on df flow, the flow message given A as sender reaches B alone,
            // with from set to A; dev1 gets nothing from it.
            Send(d2, "flow", "join");
            N.ValvoroNET_TcpServer_Send_To_DataFlow(srv, "flow", "A", "inFlow", "{}", p, 3);
            Assert.Equal(new[] { "all", "toG1" }, dev1.Commands);
            Assert.Equal(new[] { "all", "toB", "inFlow" }, dev2.Commands);
            Assert.Equal("A", dev2.Last.from);

            // The server drops B, which gets a disconnect from server, and the broadcast after it
            // no longer reaches B.
            N.ValvoroNET_TcpServer_Disconnect(srv, "B");
            Assert.Equal(("server", "disconnect"), (dev2.Last.from, dev2.Last.cmd));
            N.ValvoroNET_TcpServer_Send(srv, "after", "{}", IntPtr.Zero, 0);
            Assert.Equal("disconnect", dev2.Last.cmd);
            // Closing a device makes the server see a disconnect from its devId.
            N.ValvoroNET_TcpSocket_Close(d1);
            Assert.Equal(("A", "disconnect"), (server.Last.from, server.Last.cmd));

            N.ValvoroNET_TcpServer_Config(srv, "{\"x\":1}");
            N.ValvoroNET_TcpSocket_Destroy(d1);
            N.ValvoroNET_TcpSocket_Destroy(d2);
            N.ValvoroNET_TcpServer_Destroy(srv);
            Marshal.FreeHGlobal(p);
            Marshal.FreeHGlobal(hello);
        }

        [Fact]
        public void UdpMessages()
        {
            var a = new Inbox();
            var b = new Inbox();
            // Each UDP socket listens on its own port; messages carry cmd and JSON, and the
            // receiver sees the sender as address:port.
            IntPtr ua = N.ValvoroNET_UdpSocket_Create(19311, "{}", a.Callback, IntPtr.Zero);
            IntPtr ub = N.ValvoroNET_UdpSocket_Create(19312, "{}", b.Callback, IntPtr.Zero);
            N.ValvoroNET_UdpSocket_Send(ua, "127.0.0.1", 19312, "ping", "{\"t\":1}");
            Assert.Equal(("127.0.0.1:19311", "ping", "{\"t\":1}"), (b.Last.from, b.Last.cmd, b.Last.json));
            IntPtr raw = VelreVio.VelreVio.ManagedToNative(new byte[] { 0, 255, 7 });
            // Send_Raw passes bytes only; the receiver gets them as data, with the sender named by
            // its bound port.
            N.ValvoroNET_UdpSocket_Send_Raw(ub, "127.0.0.1", 19311, raw, 3);
            Assert.Equal("127.0.0.1:19312", a.Last.from);
            Assert.Equal(new byte[] { 0, 255, 7 }, a.Last.data);
            Marshal.FreeHGlobal(raw);
            N.ValvoroNET_UdpSocket_Destroy(ua);
            N.ValvoroNET_UdpSocket_Destroy(ub);
        }

        /// <summary>
        /// The size slot is in and out: it holds the buffer capacity going in and, on success, the
        /// written length, which must equal the StringBuilder's length. A nonzero result means
        /// success and the text is parsed as JSON; 0 leaves listing null.
        /// </summary>
        static int GetDirectory(IntPtr ctx, string link, int capacity, out JObject listing, bool device = false)
        {
            var sb = new StringBuilder(capacity);
            IntPtr size = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(size, capacity);
            int r = device ? N.ValvoroNET_TcpSocket_File_GetDirectory(ctx, link, sb, size)
                           : N.ValvoroNET_TcpServer_File_GetDirectory(ctx, link, sb, size);
            listing = r != 0 ? JObject.Parse(sb.ToString()) : null;
            if (r != 0) Assert.Equal(sb.Length, Marshal.ReadInt32(size));
            Marshal.FreeHGlobal(size);
            return r;
        }

        [Fact]
        public void FileShare()
        {
            string dir = ValvoroTests.NewDir();
            string pdf = Path.Combine(dir, "a.pdf"), mp4 = Path.Combine(dir, "b.mp4"), own = Path.Combine(dir, "mine.png");
            File.WriteAllText(pdf, "pdf bytes");
            File.WriteAllBytes(mp4, new byte[5 * 1024 * 1024]);
            File.WriteAllText(own, "png");
            var notified = new List<string>();
            // Server and device both report into this one list; the checks below expect each
            // change twice in a row.
            FileShareNotify_CallbackDelegate onChange = (ctx, link, ud) => notified.Add(link);
            var inbox = new Inbox();
            IntPtr srv = N.ValvoroNET_TcpServer_Create(19321, "{}", inbox.Callback, IntPtr.Zero);
            IntPtr dev = N.ValvoroNET_TcpSocket_Create(inbox.Callback, IntPtr.Zero);
            N.ValvoroNET_TcpSocket_Connect(dev, "127.0.0.1", 19321, "{\"devId\":\"D1\"}");
            N.ValvoroNET_TcpServer_File_SetNotify(srv, onChange, IntPtr.Zero);
            N.ValvoroNET_TcpSocket_File_SetNotify(dev, onChange, IntPtr.Zero);

            // Server appends get owner server and the device append gets the device's devId, as
            // the listing shows.
            N.ValvoroNET_TcpServer_File_Append(srv, pdf, "/docs/a.pdf");
            N.ValvoroNET_TcpServer_File_Append(srv, mp4, "/docs/b.mp4");
            N.ValvoroNET_TcpServer_File_CreateDirectory(srv, "/empty");
            N.ValvoroNET_TcpSocket_File_Append(dev, own, "/mine.png", 1);
            // Even entries give each changed link in order and odd entries repeat them, so every
            // link appears twice in a row.
            Assert.Equal(new[] { "/docs/a.pdf", "/docs/b.mp4", "/empty", "/mine.png" }, notified.Where((s, i) => i % 2 == 0));
            Assert.Equal(notified.Where((s, i) => i % 2 == 0), notified.Where((s, i) => i % 2 == 1));

            // The device asks for the whole tree; appending files under /docs makes a docs
            // directory without a separate create.
            Assert.Equal(1, GetDirectory(dev, "/", 4096, out JObject listing, device: true));
            FileDirectory root = FileDirectory.FromJson(listing);
            Assert.Equal(new[] { "docs", "empty" }, root.subDir.ConvertAll(d => d.fileName));
            FileObject mine = Assert.Single(root.subFile);
            // Size is the real file size, 3 bytes for png; fileType is image for .png, pdf for
            // .pdf and video for .mp4 in these checks.
            Assert.Equal(("mine.png", "/mine.png", 3L, "D1", "image"), (mine.fileName, mine.filePath, mine.fileSize, mine.ownerId, mine.fileType));
            var docs = root.subDir[0].subFile;
            Assert.Equal(("a.pdf", 9L, "pdf", "server"), (docs[0].fileName, docs[0].fileSize, docs[0].fileType, docs[0].ownerId));
            Assert.Equal(("b.mp4", 5L * 1024 * 1024, "video"), (docs[1].fileName, docs[1].fileSize, docs[1].fileType));
            // qmd5 matches VelreVio.GetQuickFileMD5 on the source file, and each file gets its own
            // fileId.
            Assert.Equal(VelreVio.VelreVio.GetQuickFileMD5(mp4), docs[1].qmd5);
            Assert.NotEqual(docs[0].fileId, docs[1].fileId);

            Assert.Equal(1, GetDirectory(srv, "/docs", 4096, out listing));
            Assert.Equal(2, FileDirectory.FromJson(listing).subFile.Count);
            // Each of these returns 0: a 20-character buffer too small for the listing, a path not
            // in the share, and a path that names a file.
            Assert.Equal(0, GetDirectory(srv, "/docs", 20, out listing));
            Assert.Equal(0, GetDirectory(srv, "/nothing", 4096, out listing));
            Assert.Equal(0, GetDirectory(srv, "/docs/a.pdf", 4096, out listing));

            notified.Clear();
            // Removing /docs drops both files in it; after Sync the notices come as /docs,
            // /mine.png and / each twice, and only the empty directory is left.
            N.ValvoroNET_TcpServer_File_Remove(srv, "/docs");
            N.ValvoroNET_TcpSocket_File_Remove(dev, "/mine.png");
            N.ValvoroNET_TcpServer_File_Sync(srv);
            Assert.Equal(new[] { "/docs", "/docs", "/mine.png", "/mine.png", "/", "/" }, notified);
            GetDirectory(srv, "/", 4096, out listing);
            root = FileDirectory.FromJson(listing);
            Assert.Equal(("empty", 0), (root.subDir.Single().fileName, root.subFile.Count));

            N.ValvoroNET_TcpSocket_Destroy(dev);
            N.ValvoroNET_TcpServer_Destroy(srv);
            GC.KeepAlive(onChange);
            GC.KeepAlive(inbox);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MoveFiles()
        {
            string dir = ValvoroTests.NewDir();
            string file = Path.Combine(dir, "data.bin");
            byte[] bytes = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, bytes);
            var inbox = new Inbox();
            // The server config names the folder where files sent to the server land; the device
            // gets its own through File_Config.
            IntPtr srv = N.ValvoroNET_TcpServer_Create(19331, "{\"dir\":\"" + Path.Combine(dir, "server") + "\"}", inbox.Callback, IntPtr.Zero);
            IntPtr dev = N.ValvoroNET_TcpSocket_Create(inbox.Callback, IntPtr.Zero);
            N.ValvoroNET_TcpSocket_Connect(dev, "127.0.0.1", 19331, "{\"devId\":\"D\"}");
            N.ValvoroNET_TcpSocket_File_Config(dev, Path.Combine(dir, "device"), "fc", "fs");
            IntPtr srvMgr = N.ValvoroNET_TcpServer_File_GetManager(srv), devMgr = N.ValvoroNET_TcpSocket_File_GetManager(dev);

            long last = 0, total = 0;
            // Returning 0 lets a transfer go on, and the last call reports 200000 of 200000 once
            // the file is done; cancel returns 1 to stop it.
            FileProgressNotify_CallbackDelegate progress = (cur, tot, ud) => { last = cur; total = tot; return 0; };
            FileProgressNotify_CallbackDelegate cancel = (cur, tot, ud) => 1;
            // Sending to D with folder in stores the file under the device folder's in subfolder
            // and returns that path.
            string sent = N.SendFile(srvMgr, 1, "D", file, "in", progress, IntPtr.Zero);
            Assert.Equal(Path.Combine(dir, "device", "in", "data.bin"), sent);
            Assert.Equal(bytes, File.ReadAllBytes(sent));
            Assert.Equal((200000L, 200000L), (last, total));
            // A cancelled send returns null and leaves no file at the server.
            Assert.Null(N.SendFile(devMgr, 2, "server", file, "", cancel, IntPtr.Zero));
            Assert.False(File.Exists(Path.Combine(dir, "server", "data.bin")));
            // An unknown target also gives null.
            Assert.Null(N.SendFile(srvMgr, 3, "nobody", file, "", progress, IntPtr.Zero));

            N.ValvoroNET_TcpServer_File_Append(srv, file, "/share/data.bin");
            last = 0;
            // GetFile fetches a shared path by its share name into the device folder root, with
            // the same bytes.
            string got = N.GetFile(devMgr, 4, "server", "/share/data.bin", progress, IntPtr.Zero);
            Assert.Equal(Path.Combine(dir, "device", "data.bin"), got);
            Assert.Equal(bytes, File.ReadAllBytes(got));
            Assert.Equal(200000L, last);
            Assert.Null(N.GetFile(devMgr, 5, "server", "/share/none.bin", progress, IntPtr.Zero));

            // The number after the manager ties calls together: Open with 7 returns the file size
            // and the later Read, Seek and Close calls use 7; a missing file gives -1.
            Assert.Equal(-1, N.FileStream_Open(devMgr, 6, "server", "/share/none.bin"));
            Assert.Equal(200000, N.FileStream_Open(devMgr, 7, "server", "/share/data.bin"));
            Assert.Equal(bytes.Take(65536), N.FileStream_Read(devMgr, 7, 65536));
            // whence 2 counts from the end: 200000 - 1000 = 199000.
            Assert.Equal(199000, N.FileStream_Seek(devMgr, 7, -1000, 2));
            // 0x10000 returns the size and leaves the position at 199000, as the next read shows.
            Assert.Equal(200000, N.FileStream_Seek(devMgr, 7, 0, 0x10000));
            // Asking 4096 at 199000 returns only the last 1000 bytes; at the end Read gives null.
            Assert.Equal(bytes.Skip(199000), N.FileStream_Read(devMgr, 7, 4096));
            Assert.Null(N.FileStream_Read(devMgr, 7, 4096));
            // whence 0 sets the position and 1 adds to it: 100, then 150, and ten bytes are read
            // from there.
            Assert.Equal(100, N.FileStream_Seek(devMgr, 7, 100, 0));
            Assert.Equal(150, N.FileStream_Seek(devMgr, 7, 50, 1));
            Assert.Equal(bytes.Skip(150).Take(10), N.FileStream_Read(devMgr, 7, 10));
            N.FileStream_Close(devMgr, 7);
            // After Close, reads on stream number 7 give null.
            Assert.Null(N.FileStream_Read(devMgr, 7, 10));

            N.ValvoroNET_TcpSocket_Destroy(dev);
            N.ValvoroNET_TcpServer_Destroy(srv);
            GC.KeepAlive(progress);
            GC.KeepAlive(cancel);
            GC.KeepAlive(inbox);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SimpleTcpServerLines()
        {
            // A blocking queue lets the test wait for each callback with a timeout instead of
            // sleeping.
            var got = new System.Collections.Concurrent.BlockingCollection<(int fd, string cmd, string json)>();
            // The hold command keeps the callback busy for 400 ms, long enough for the second
            // batch of socket events to pile up.
            VALVORO_SIMPLE_NET_CALLBACK onNet = (ctx, fd, cmd, json, ud) => { got.Add((fd, cmd, json)); if (cmd == "hold") System.Threading.Thread.Sleep(400); };
            int port = ValvoroTests.TestHttpServer.FreePort();
            IntPtr srv = N.ValvoroNET_SimpleTcpServer_Create(port, onNet, IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, srv);
            // A second server on the same port gives IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, N.ValvoroNET_SimpleTcpServer_Create(port, onNet, IntPtr.Zero));
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                Assert.True(got.TryTake(out var connect, 3000));
                Assert.Equal("connect", connect.cmd);
                // A line is a command, a space and JSON, ended by a newline; the non-ASCII
                // character checks that UTF-8 text comes through intact.
                byte[] line = Encoding.UTF8.GetBytes("hello {\"a\":\"ü\"}\n");
                stream.Write(line, 0, line.Length);
                Assert.True(got.TryTake(out var msg, 3000));
                Assert.Equal((connect.fd, "hello", "{\"a\":\"ü\"}"), msg);

                // Send writes the same form back to the client fd: command, space, JSON and a
                // newline.
                N.ValvoroNET_SimpleTcpServer_Send(srv, connect.fd, "welcome", "{\"b\":2}");
                var reader = new StreamReader(stream, Encoding.UTF8);
                Assert.Equal("welcome {\"b\":2}", reader.ReadLine());
            }
            // Leaving the using block closes the client, which the server reports as disconnect.
            Assert.True(got.TryTake(out var bye, 3000));
            Assert.Equal("disconnect", bye.cmd);

            // while the callback is busy, client 1 leaves and client 2 writes: both reach it in one poll round
            var three = Enumerable.Range(0, 3).Select(i => new TcpClient("127.0.0.1", port)).ToArray();
            // Each new client raises one connect event; its fd is kept, or -1 if none arrives
            // within three seconds.
            int[] fds = three.Select(c => got.TryTake(out var e, 3000) ? e.fd : -1).ToArray();
            // The byte counts match the strings: 8 for the hold line here, 15 for the erase line
            // below.
            three[2].GetStream().Write(Encoding.UTF8.GetBytes("hold {}\n"), 0, 8);
            Assert.True(got.TryTake(out _, 3000));
            three[0].Close();
            three[1].GetStream().Write(Encoding.UTF8.GetBytes("erase {\"id\":7}\n"), 0, 15);
            // The disconnect of client 0 must come before client 1's erase line, both queued
            // during the hold.
            Assert.True(got.TryTake(out var left, 3000));
            Assert.Equal((fds[0], "disconnect"), (left.fd, left.cmd));
            // The result is taken before the clients are closed and asserted after, so all three
            // close even if no erase arrives.
            bool erased = got.TryTake(out var erase, 3000);
            foreach (var c in three) c.Close();
            Assert.True(erased);
            Assert.Equal((fds[1], "erase", "{\"id\":7}"), erase);
            N.ValvoroNET_SimpleTcpServer_Destroy(srv);
            GC.KeepAlive(onNet);
        }

        [Fact]
        public void EnumIpV4HoldsLoopback()
        {
            // The list of IPv4 addresses must include loopback.
            Assert.Contains("127.0.0.1", N.ValvoroNET_EnumIpV4());
        }

        [Fact]
        public void Hotspot()
        {
            string ssid = "", key = "";
            // With empty values the call fills in an SSID and an eight-digit key, and both queries
            // then return that SSID.
            Assert.True(N.VAP_OpenVirutalAP(ref ssid, ref key));
            Assert.NotEqual("", ssid);
            Assert.Matches("^[0-9]{8}$", key);
            Assert.Equal(ssid, N.VAP_QueryVirtualAP());
            Assert.Equal(ssid, N.VAP_GetCurrentSSID());

            string mine = "Klasse 5b", myKey = "geheim123";
            // Given values are kept unchanged and become the current SSID.
            Assert.True(N.VAP_OpenVirutalAP(ref mine, ref myKey));
            Assert.Equal(("Klasse 5b", "geheim123"), (mine, myKey));
            Assert.Equal("Klasse 5b", N.VAP_GetCurrentSSID());
            // After closing, both queries return null.
            N.VAP_CloseVirtualAP();
            Assert.Null(N.VAP_QueryVirtualAP());
            Assert.Null(N.VAP_GetCurrentSSID());
        }
    }
}
