/*
 * Gathers static helpers for a WPF desktop program: timing, screen metrics and capture, cursor
 * position, QR codes, image loading and saving, moving strings and bytes across native memory,
 * string and integer values under HKEY_CURRENT_USER in the registry, JSON access, file and process
 * helpers, and random permutations. Many methods are thin wrappers over imports from
 * ValvoroLib.dll that pass a StringBuilder of fixed capacity and use the integer return code to
 * choose between its text and null. Timing depends on the counter frequency read once in the
 * static constructor. Both CaptureScreen overloads share one core routine that crops to a monitor
 * and can rescale. Many helpers catch exceptions and return null, false or a default value.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using ZXing.QrCode;

namespace VelreVio
{
    public class VelreVio
    {
        /// <summary>
        /// Counts per second of the performance counter, filled once by the static constructor;
        /// GetTime divides by it to turn raw ticks into milliseconds.
        /// </summary>
        private static long cpuFreq;
        /// <summary>
        /// The static constructor runs before any static member is first used, so cpuFreq is set
        /// before GetTime can read it.
        /// </summary>
        static VelreVio()
        {
            QueryPerformanceFrequency(out cpuFreq);
        }

        /// <summary>
        /// Two 32-bit integers in the same order as the Win32 POINT structure, so GetCursorPos can
        /// fill it directly through the out parameter.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                this.X = x;
                this.Y = y;
            }
        }
        #region IMPORT DLL FUNCTION

        [DllImport("Kernel32.dll")]
        static extern private bool QueryPerformanceCounter(out long performanceCount);

        [DllImport("Kernel32.dll")]
        static extern private bool QueryPerformanceFrequency(out long frequency);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int p);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetCursorPos(out POINT pt);

        /// <summary>
        /// Copies size bytes from src at byte offset sof to dst at byte offset dof; CopyMemory
        /// calls it once per block or once per row.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void CopyMem(IntPtr src, int sof, IntPtr dst, int dof, int size);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void InitializeGDIPlus();

        /// <summary>
        /// Private import; the public GetFileMD5 overload further down supplies the 64-character
        /// buffer and turns a zero return into null.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern int GetFileMD5(string filePath, long offset, long size, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder strMd5);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetProcessByName(string filePath);

        /// <summary>
        /// Private import; the public wrapper passes IntPtr.Zero for ptrSize and turns a zero
        /// return into null.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern int GetQuickFileMD5(string filePath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder strMd5, IntPtr ptrSize);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr RunProcess(string filePath, string arg);

        [DllImport("kernel32.dll")]
        public static extern int CloseHandle(IntPtr hProcess);

        /// <summary>
        /// The return code is tested against zero, and on a nonzero result filePath holds the path
        /// the caller reads back; GetHttpFile passes no callback.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int DownloadFileFromUrl(string url, string savePath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder filePath, PostProgDelegate fnCallback, IntPtr ud);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern void UrlDecode(string url, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder decUrl);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern void UrlEncode(string url, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder encUrl);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern void GetFileNameFromUrl(string url, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder fname);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetWindowFront(IntPtr wnd);

        /// <summary>
        /// Takes the show and block flags as ints, 1 or 0; the public bool overload converts them.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern void RunApplication(string file, string arg, string dir, int bShow, int bBlock);

        /// <summary>
        /// The json argument is a serialized JObject or null, and ret receives text that the
        /// wrapper returns only when the call returns nonzero.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern int PostFile(string url, string filePath, string formName, string json, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ret, PostProgDelegate fnCallback, IntPtr ud);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetScreenResolution(int pixelWidth, int pixelHeight, int scale);

        /// <summary>
        /// Writes widths into pw and heights into ph as 32-bit integers and returns how many pairs
        /// it wrote; GetScreenResolutions reads them back.
        /// </summary>
        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static private extern int EnumScreenResolutions(IntPtr pw, IntPtr ph);

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Initialize();

        [DllImport("ValvoroLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Uninitialize();
        #endregion
        #region COMMON FUNCTION
        /// <summary>
        /// Width of the primary screen from GetSystemMetrics, in the pixel units Windows reports to
        /// this process, which depend on its DPI awareness.
        /// </summary>
        static public int ScreenWidth
        {
            get
            {
                return GetSystemMetrics(SM_CXSCREEN);
            }
        }

        static public int ScreenHeight
        {
            get
            {
                return GetSystemMetrics(SM_CYSCREEN);
            }
        }

        /// <summary>
        /// Reads the cursor in screen pixel coordinates and copies them into a WPF Point without
        /// converting them to device-independent units; the return value of GetCursorPos is not
        /// checked.
        /// </summary>
        static public System.Windows.Point CursorPos
        {
            get
            {
                POINT vPoint;
                GetCursorPos(out vPoint);
                return  new System.Windows.Point(vPoint.X, vPoint.Y);
            }
        }

        /// <summary>
        /// Ratio of the screen width in pixels to the WPF width in device-independent units; the
        /// int is promoted to double, so the result keeps its fraction. Example: 1920 pixels
        /// against 1536 units gives 1.25.
        /// </summary>
        static public double ScaleF
        {
            get
            {
                return ScreenWidth / SystemParameters.PrimaryScreenWidth;
            }
        }
        /// <summary>
        /// Builds a QR code whose side is the requested WPF width converted to pixels, so it stays
        /// sharp under display scaling. Example: w = 200 with ScaleF = 1.25 gives a 250 by 250
        /// pixel code with a 2-module margin, encoded as UTF-8 with ECI disabled.
        /// </summary>
        static public System.Windows.Media.Imaging.BitmapSource CreateQR(string str, double w)
        {
            var w2 = (int)(w * ScaleF);
            ZXing.Presentation.BarcodeWriter qrCodeWriter = new ZXing.Presentation.BarcodeWriter();
            qrCodeWriter.Format = ZXing.BarcodeFormat.QR_CODE;
            QrCodeEncodingOptions qrCodeEncodingOptions = new QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = w2,
                Height = w2,
                Margin = 2
            };
            qrCodeWriter.Options = qrCodeEncodingOptions;
            return qrCodeWriter.Write(str);
        }

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// Current counter value converted to milliseconds: ticks times 1000, divided by the
        /// frequency. Example: 25,000,000 ticks at 10,000,000 per second gives 2500.
        /// </summary>
        static public long GetTime()
        {
            long curTicks;
            QueryPerformanceCounter(out curTicks);
            return curTicks * 1000 / cpuFreq;
        }

        /// <summary>
        /// Raw counter value with no conversion; divide differences by the counter frequency to get
        /// seconds.
        /// </summary>
        static public long Ticks
        {
            get
            {
                long curTicks;
                QueryPerformanceCounter(out curTicks);
                return curTicks;
            }
        }
        /// <summary>
        /// Returns null for a null or empty path, a path that does not exist, or any decode error.
        /// The whole file is read into memory first so the decoder never holds the file open.
        /// Decode size is applied only when both DWidth and DHeight are positive; otherwise the
        /// image keeps its native size.
        /// </summary>
        static public BitmapImage LoadImage(string filePath, int DWidth = 0, int DHeight = 0)
        {
            BitmapImage bi = null;
            if (string.IsNullOrEmpty(filePath))
                return bi;
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    using (System.IO.Stream s = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(filePath)))
                    {
                        bi = new BitmapImage();
                        // BitmapImage.StreamSource must be in a BeginInit/EndInit block
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad; //图片缓存出来之后，图片文件被释放，可修改原图；默认为BitmapCacheOption.Default，图片被修改不生效
                        if (DWidth > 0 && DHeight > 0)
                        {
                            bi.DecodePixelWidth = DWidth;
                            bi.DecodePixelHeight = DHeight;
                        }
                        bi.StreamSource = s;
                        bi.EndInit();
                        bi.Freeze(); //使BitmapImage变成可交叉访问，即线程间资源共享
                        s.Close();
                    }
                }
            }
            catch
            {
                bi = null;
            }
            return bi;
        }
        /// <summary>
        /// Decodes from a MemoryStream over the given array. No cache option or Freeze is set here,
        /// so the stream stays the image's source and the image stays bound to the thread that
        /// created it. Any exception, including a null array, returns null.
        /// </summary>
        static public BitmapImage LoadImageFromMemory(byte[] data)
        {
            try
            {
                MemoryStream stream = new MemoryStream(data);
                stream.Seek(0, SeekOrigin.Begin);
                // Create image.
                // Image file content
                BitmapImage myBitmapImage = new BitmapImage();

                // Begin initialization.
                myBitmapImage.BeginInit();
                // Set properties.
                myBitmapImage.StreamSource = stream;

                // End initialization.
                myBitmapImage.EndInit();

                return myBitmapImage;
            }
            catch { return null; }
        }
        /// <summary>
        /// Fetches the URL synchronously and decodes the response body. OnLoad makes EndInit finish
        /// decoding before the response is closed on the next lines. Network failures, HTTP error
        /// statuses that throw, and decode errors all return null.
        /// </summary>
        static public BitmapImage LoadImageFromWeb(string fileUrl)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fileUrl);
                WebResponse rep = req.GetResponse();
                // Create image.
                // Image file content
                BitmapImage myBitmapImage = new BitmapImage();

                // Begin initialization.
                myBitmapImage.BeginInit();

                // Set properties.
                myBitmapImage.StreamSource = rep.GetResponseStream();
                // OnLoad set inside the BeginInit/EndInit block forces full decoding in EndInit,
                // which must happen before rep.Close.
                myBitmapImage.CacheOption = BitmapCacheOption.OnLoad;

                // End initialization.
                myBitmapImage.EndInit();
                rep.Close();

                return myBitmapImage;
            }
            catch { return null; }
        }
        /// <summary>
        /// Reads a zero-terminated string from native memory: UTF-8 byte by byte, UTF-16 two bytes
        /// at a time, or ANSI for any other coding value. A zero pointer gives an empty string. The
        /// loops have no length limit and stop only at the terminator.
        /// </summary>
        static public string NativeToManaged(IntPtr ptr, string coding = "utf8")
        {
            if (ptr == IntPtr.Zero)
                return "";
            List<byte> byteList = new List<byte>();
            if (coding == "utf8")
            {
                for (int i = 0; ; i++)
                {
                    byte b;
                    b = Marshal.ReadByte(ptr, i);
                    if (b == 0x00) //字符串结尾
                        break;
                    byteList.Add(b);
                }
                return Encoding.UTF8.GetString(byteList.ToArray(), 0, byteList.Count);
            }
            else if (coding == "utf16")
            {
                // Each 16-bit unit is split back into bytes with BitConverter, which uses the
                // machine's byte order; on little-endian Windows that matches Encoding.Unicode
                // (UTF-16LE).
                for (int i = 0; ; i += 2)
                {
                    short wb = Marshal.ReadInt16(ptr, i);
                    if (wb == 0x00) //字符串结尾
                        break;
                    byteList.AddRange(BitConverter.GetBytes(wb));
                }
                return Encoding.Unicode.GetString(byteList.ToArray(), 0, byteList.Count);
            }
            else
            {
                return Marshal.PtrToStringAnsi(ptr);
            }
        }
        /// <summary>
        /// Copies exactly len bytes from ptr into a new array; a len of zero or less returns null
        /// without touching the pointer.
        /// </summary>
        static public byte[] NativeToManaged(IntPtr ptr, int len)
        {
            if (len <= 0)
                return null;

            byte[] res = new byte[len];
            Marshal.Copy(ptr, res, 0, len);
            return res;
        }
        /// <summary>
        /// Allocates len + 1 bytes of unmanaged memory, copies the UTF-8 bytes and writes a zero
        /// terminator at the end. The caller owns the block and must free it with
        /// Marshal.FreeHGlobal. Example: "abc" takes 4 bytes, with the zero at offset 3.
        /// </summary>
        static public IntPtr ManagedToNative(string str)
        {
            byte[] bs = Encoding.UTF8.GetBytes(str);
            IntPtr res = Marshal.AllocHGlobal(bs.Length + 1);
            Marshal.WriteByte(res, bs.Length, 0x00);
            Marshal.Copy(bs, 0, res, bs.Length);
            return res;
        }
        /// <summary>
        /// Copies the array into a new unmanaged block of the same size with no terminator; the
        /// caller frees it with Marshal.FreeHGlobal.
        /// </summary>
        static public IntPtr ManagedToNative(byte[] bs)
        {
            IntPtr res = Marshal.AllocHGlobal(bs.Length);
            Marshal.Copy(bs, 0, res, bs.Length);
            return res;
        }
        /// <summary>
        /// Writes into a buffer the caller already owns, so that buffer must hold the encoded text
        /// plus the terminator. For UTF-16 that is (Length + 1) * 2 bytes, 8 for "abc". The default
        /// coding here is utf16, while the string-returning overload uses UTF-8.
        /// </summary>
        static public void ManagedToNative(IntPtr ptr, string str, string coding = "utf16")
        {
            int i;
            if (coding == "utf8")
            {
                byte[] bs = Encoding.UTF8.GetBytes(str);
                Marshal.Copy(bs, 0, ptr, bs.Length);
                Marshal.WriteByte(ptr, bs.Length, 0x00);
            }
            else if (coding == "utf16")
            {
                for (i = 0; i < str.Length; i++)
                {
                    // Each char is written as one 16-bit unit at byte offset i * 2, so surrogate
                    // pairs are copied unchanged as two units.
                    Marshal.WriteInt16(ptr, i * 2, str[i]);
                }
                Marshal.WriteInt16(ptr, str.Length * 2, 0x00);
            }
            else
            {
                // Encoding.ASCII replaces characters above 127 with '?', so those characters are
                // lost in this branch.
                byte[] bs = Encoding.ASCII.GetBytes(str);
                Marshal.Copy(bs, 0, ptr, bs.Length);
                Marshal.WriteByte(ptr, bs.Length, 0x00);
            }
        }
        /// <summary>
        /// Returns strDefault when the key path is missing, since OpenSubKey then gives null and
        /// the exception is caught. It also returns strDefault when the value is absent or is not
        /// of kind String.
        /// </summary>
        static public string GetRegStringValue(string regPath, string strKey, string strDefault = "")
        {
            string strRes = strDefault;
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(regPath);
                if (rk.GetValue(strKey) != null && rk.GetValueKind(strKey) == RegistryValueKind.String)
                {
                    strRes = rk.GetValue(strKey) as string;
                }
                rk.Close();
            }
            catch { }
            return strRes;
        }
        static public bool SetRegStringValue(string regPath, string strKey, string strValue)
        {
            try
            {
                // CreateSubKey opens the key or creates the whole path under HKEY_CURRENT_USER
                // when it is absent; any failure returns false.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(regPath);
                rk.SetValue(strKey, strValue, RegistryValueKind.String);
                rk.Close();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Only DWord values are read; other kinds and missing keys give defaultValue. The boxed
        /// int is unboxed as int and then reinterpreted as uint, so a stored -1 reads back as
        /// 4294967295.
        /// </summary>
        static public uint GetRegIntValue(string regPath, string strKey, uint defaultValue = 0)
        {
            uint nRes = defaultValue;
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(regPath);
                if (rk.GetValue(strKey) != null && rk.GetValueKind(strKey) == RegistryValueKind.DWord)
                {
                    nRes = (uint)(int)rk.GetValue(strKey);
                }
                rk.Close();
            }
            catch { }
            return nRes;
        }
        static public bool SetRegIntValue(string regPath, string strKey, uint nValue)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(regPath);
                // DWord values are stored as signed ints, so unchecked maps values above
                // int.MaxValue to negatives; for example 4294967295 is stored as -1, and
                // GetRegIntValue maps it back.
                rk.SetValue(strKey, unchecked((int)nValue), RegistryValueKind.DWord);
                rk.Close();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Uses CreateSubKey, so a missing key path is created even though only a value is removed.
        /// A missing value makes DeleteValue throw, and that exception is ignored.
        /// </summary>
        static public void DeleteRegValue(string regPath, string strKey)
        {
            try
            {
                RegistryKey hkey = Registry.CurrentUser.CreateSubKey(regPath);
                hkey.DeleteValue(strKey);
                hkey.Close();
            }
            catch { }
        }
        /// <summary>
        /// Accepts only text whose first character is '{', so arrays and text with leading
        /// whitespace return null without parsing. Parse errors also return null.
        /// </summary>
        static public JObject ParseJson(string str)
        {
            if (str == null || str == "") return null;
            if (str[0] != '{') return null;
            JObject obj = null;
            try
            {
                obj = JObject.Parse(str);
            }
            catch { }
            return obj;
        }

        /// <summary>
        /// Copies height rows of pixel data between buffers whose row strides can differ. Equal
        /// strides allow one block copy; otherwise each row copies the shorter of the two strides.
        /// Example: height 3, source stride 12, destination stride 16 copies 12 bytes from source
        /// offsets 0, 12 and 24 to destination offsets 0, 16 and 32.
        /// </summary>
        static public void CopyMemory(IntPtr src, IntPtr dst, int height, int slinesize, int dlinesize)
        {
            if (slinesize == dlinesize)
            {
                CopyMem(src, 0, dst, 0, slinesize * height);
                return;
            }
            for (int i = 0; i < height; i++)
            {
                CopyMem(src, slinesize * i, dst, dlinesize * i, Math.Min(slinesize, dlinesize));
            }
        }
        #endregion

        #region CAPTURE SCREEN
        /// <summary>
        /// An out-of-range index falls back to screen 0. Bounds of screens other than the first are
        /// divided by ScaleF before copying. Example: a bound 2560 wide with ScaleF 1.25 captures
        /// 2048 pixels. With scaleWidth set, the height keeps the aspect ratio: 1920 by 1080 at
        /// scaleWidth 960 gives 960 by 540. The caller owns and disposes the returned bitmap. Any
        /// failure returns null.
        /// </summary>
        static Bitmap CaptureScreenCore(int index = 0, int scaleWidth = 0)
        {
            try
            {
                Screen[] screens = Screen.AllScreens;
                if (index >= screens.Length || index < 0)
                    index = 0;
                double local = index == 0 ? 1 : ScaleF;
                int left = (int)(screens[index].Bounds.Left / local);
                int top = (int)(screens[index].Bounds.Top / local);
                int width = (int)(screens[index].Bounds.Width / local);
                int height = (int)(screens[index].Bounds.Height / local);

                Bitmap recImage = new Bitmap(width, height);
                Graphics gc = Graphics.FromImage(recImage);     //截图图片的来源
                gc.CopyFromScreen(new System.Drawing.Point(left, top), new System.Drawing.Point(0, 0), new System.Drawing.Size(width, height));
                gc.Dispose();
                Bitmap scaleImage = recImage;
                if (scaleWidth > 0)
                {
                    scaleImage = new Bitmap(scaleWidth, scaleWidth * height / width);
                    Graphics gc2 = Graphics.FromImage(scaleImage);
                    gc2.DrawImage(recImage, new Rectangle(0, 0, scaleImage.Width, scaleImage.Height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
                    gc2.Dispose();
                    // The unscaled capture is disposed only when a scaled copy replaced it;
                    // otherwise it is the bitmap that gets returned.
                    recImage.Dispose();
                }
                return scaleImage;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Converts the capture to a WPF image by encoding it as PNG into a memory stream. The GDI+
        /// bitmap is disposed in the finally block on both success and failure, and an encoding
        /// error returns null.
        /// </summary>
        static public System.Windows.Media.Imaging.BitmapImage CaptureScreen(int index = 0, int scaleWidth = 0)
        {
            Bitmap scaleImage = CaptureScreenCore(index, scaleWidth);
            if (scaleImage == null)
                return null;
            try
            {
                System.Windows.Media.Imaging.BitmapImage bimg = new System.Windows.Media.Imaging.BitmapImage();
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    scaleImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Seek(0, SeekOrigin.Begin);

                    // Begin initialization.
                    bimg.BeginInit();
                    // Set properties.
                    bimg.StreamSource = stream;

                    // End initialization.
                    bimg.CacheOption = BitmapCacheOption.OnLoad; //图片缓存出来之后，图片文件被释放，可修改原图；默认为BitmapCacheOption.Default，图片被修改不生效
                    bimg.EndInit();
                    bimg.Freeze();
                }
                return bimg;
            }
            catch { }
            finally
            {
                scaleImage.Dispose();
            }
            return null;
        }

        /// 保存图像至文件中。
        /// <param name="fpath">存储路径名。如果后缀为.jpg, .png，则存储为JPEG或者PNG格式，否则按默认格式存储。</param>
        /// <param name="index">指定屏幕的序号，如果为0，则直接调用；否则图像会放大</param>
        /// <param name="scaleWidth">指定输出的图像宽度，如果为0，则使用原始尺寸。多屏幕应用中需使用此参数，以确保所有屏幕的图像保存时为同一种缩放比。</param>
        static public bool CaptureScreen(string fpath, int index = 0, int scaleWidth = 0)
        {
            // The format comes from the text after the last '.', compared without regard to case.
            // A path with no '.' makes Substring throw, and that returns false. Other extensions
            // use Bitmap.Save with no format given.
            Bitmap scaleImage = CaptureScreenCore(index, scaleWidth);
            if (scaleImage == null)
                return false;
            try
            {
                string suffix = fpath.Substring(fpath.LastIndexOf('.')).ToUpper();
                if (suffix == ".JPG")
                    scaleImage.Save(fpath, System.Drawing.Imaging.ImageFormat.Jpeg);
                else if (suffix == ".PNG")
                    scaleImage.Save(fpath, System.Drawing.Imaging.ImageFormat.Png);
                else
                    scaleImage.Save(fpath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                scaleImage.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// The 64-character buffer receives the hash text from the native call; a zero return gives
        /// null. With the default arguments the hash is meant to cover the whole file, and
        /// CompareFile passes offset and size to hash 2 MiB slices.
        /// </summary>
        static public string GetFileMD5(string filePath, long offset = 0, long size = long.MaxValue)
        {
            StringBuilder md5 = new StringBuilder(64);
            if (GetFileMD5(filePath, offset, size, md5) != 0)
                return md5.ToString();
            return null;
        }

        static public string GetQuickFileMD5(string filePath)
        {
            StringBuilder md5 = new StringBuilder(64);
            if (GetQuickFileMD5(filePath, md5, IntPtr.Zero) != 0)
                return md5.ToString();
            return null;
        }

        /// <summary>
        /// With show set, the shell launches the target, so documents open in their associated
        /// program. Otherwise the path must be an executable and no console window is created.
        /// Close frees only the Process object and does not stop or wait for the started program.
        /// </summary>
        static public void OpenFile(string filePath, bool show = true, string args = null, string dir = null)
        {
            Process pstart = new Process();
            pstart.StartInfo.FileName = filePath;
            pstart.StartInfo.Arguments = args;
            pstart.StartInfo.WorkingDirectory = dir;
            if (show)
            {
                pstart.StartInfo.UseShellExecute = true;
                pstart.StartInfo.CreateNoWindow = false;
            }
            else
            {
                pstart.StartInfo.UseShellExecute = false;
                pstart.StartInfo.CreateNoWindow = true;
            }
            pstart.Start();
            pstart.Close();
        }
        /// <summary>
        /// The result is whatever the native call writes into a 2048-character buffer.
        /// </summary>
        static public string UrlDecode(string url)
        {
            StringBuilder dec = new StringBuilder(2048);
            UrlDecode(url, dec);
            return dec.ToString();
        }

        static public string UrlEncode(string url)
        {
            StringBuilder enc = new StringBuilder(2048);
            UrlEncode(url, enc);
            return enc.ToString();
        }

        /// <summary>
        /// The result is whatever the native call writes into a 1024-character buffer.
        /// </summary>
        static public string GetFileNameFromUrl(string url)
        {
            StringBuilder fname = new StringBuilder(1024);
            GetFileNameFromUrl(url, fname);
            return fname.ToString();
        }

        static public void RunApplication(string file, string arg, string dir, bool bShow, bool bBlock)
        {
            RunApplication(file, arg, dir, bShow ? 1 : 0, bBlock ? 1 : 0);
        }

        /// <summary>
        /// Downloads with no progress callback and returns the path written into the 512-character
        /// buffer, or null when the native call returns zero.
        /// </summary>
        static public string GetHttpFile(string url, string savePath)
        {
            StringBuilder strFPath = new StringBuilder(512);
            if (DownloadFileFromUrl(url, savePath, strFPath, null, IntPtr.Zero) != 0)
                return strFPath.ToString();
            return null;
        }

        /// <summary>
        /// Gets the native handle of the WPF window and ignores any exception from
        /// WindowInteropHelper or the native call.
        /// </summary>
        static public void SetWindowFront(System.Windows.Window w)
        {
            try
            {
                SetWindowFront((new WindowInteropHelper(w)).Handle);
            }
            catch (System.Exception)
            {
                return;
            }
        }
        /// <summary>
        /// Looks for a property with exactly this name and converts it to T; a missing key returns
        /// def. A failed conversion throws, and a null jo throws NullReferenceException.
        /// </summary>
        static public T GetJsonValue<T>(JObject jo, string strKey, T def = default(T))
        {
            var c = jo.Properties().Any(p => p.Name == strKey);
            if (c) return jo[strKey].ToObject<T>();
            return def;
        }
        static public bool CheckJson(JObject jo, string strKey)
        {
            var c = jo.Properties().Any(p => p.Name == strKey);
            return c;
        }
        /// <summary>
        /// Groups a file extension into a category name. The match ignores case but needs the
        /// leading dot: ".Mp4" becomes ".MP4" and gives "video", while "mp4" gives "other". A null
        /// argument throws at ToUpper.
        /// </summary>
        static public string GetFileType(string _strExt)
        {
            string[] VideoExts = new string[]{
                ".MP4",".MKV",".FLV",".F4V",".RM",".RMVB",".WMV",".AVI",".TS",".VOB",".WEBM",".MTS"
            };
            string[] AudioExts = new string[]{
                ".AAC",".MP3",".WAV",".OGG",".WMA",".AC3",".FLAC"
            };
            var ext = _strExt.ToUpper();
            if (ext == ".JPG" || ext == ".JPEG" || ext == ".PNG" || ext == ".BMP")
            {
                return "image";
            }
            else if (ext == ".PPT" || ext == ".PPTX")
            {
                return "powerpoint";
            }
            else if (ext == ".XLS" || ext == ".XLSX")
            {
                return "excel";
            }
            else if (ext == ".DOC" || ext == ".DOCX")
            {
                return "word";
            }
            else if (ext == ".PDF")
            {
                return "pdf";
            }
            else if (ext == ".EXE")
            {
                return "application";
            }
            else if (VideoExts.Contains<string>(ext))
            {
                return "video";
            }
            else if (AudioExts.Contains<string>(ext))
            {
                return "audio";
            }
            else
            {
                return "other";
            }
        }

        /// <summary>
        /// 检查是否有指定的进程已经启动
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static public bool CheckProcess(string name)
        {
            // ProcessName has no ".exe" suffix, so "notepad" matches while "notepad.exe" does not;
            // the comparison ignores case through ToUpper.
            Process[] myproc = System.Diagnostics.Process.GetProcesses();
            foreach (Process item in myproc)
            {
                if (item.ProcessName.ToUpper() == name.ToUpper())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One shared generator for the class, so calls made in quick succession do not reuse the
        /// same time-based seed.
        /// </summary>
        static private Random m_Random = new Random();

        /// <summary>
        /// 产生一个0到m-1的随机排序
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        static public int[] GenRandom(int m)
        {
            // Fisher–Yates shuffle: position i swaps with a random j in [i, m), so every order is
            // equally likely. Example for m = 3: i = 0 picks j from {0, 1, 2}, then i = 1 picks
            // from {1, 2}, and the last step swaps position 2 with itself. m = 0 returns an empty
            // array, and a negative m throws.
            int[] res = new int[m];
            int i, j;
            for (i = 0; i < m; i++) res[i] = i;
            for (i = 0; i < m; i++)
            {
                j = m_Random.Next(i, m);
                int t = res[i];
                res[i] = res[j];
                res[j] = t;
            }
            return res;
        }
        /// <summary>
        /// 清除指定的目录
        /// </summary>
        /// <param name="strDir"></param>
        static public void ClearDirectory(string strDir)
        {
            // Empties the directory but keeps strDir itself. It works depth first: files first,
            // then each subdirectory is emptied and removed. Items that cannot be deleted are
            // skipped, and a subdirectory that still holds such an item fails to delete and is
            // skipped as well.
            if (!System.IO.Directory.Exists(strDir)) return;
            var files = System.IO.Directory.EnumerateFiles(strDir);
            foreach (string s in files)
            {
                try
                {
                    System.IO.File.Delete(s);
                }
                catch { continue; }
            }
            var dirs = System.IO.Directory.EnumerateDirectories(strDir);
            foreach (string s in dirs)
            {
                ClearDirectory(s);
                try
                {
                    System.IO.Directory.Delete(s);
                }
                catch { continue; }
            }
        }
        /// <summary>
        /// 比较两个文件是否相同
        /// </summary>
        /// <param name="f1"></param>
        /// <param name="f2"></param>
        /// <returns></returns>
        static public bool CompareFile(string f1, string f2)
        {
            // A missing file gives false, and two paths that resolve to the same full name give
            // true without reading either file. Different lengths give false.
            if (!System.IO.File.Exists(f1)) return false;
            if (!System.IO.File.Exists(f2)) return false;
            System.IO.FileInfo fi1 = new System.IO.FileInfo(f1);
            System.IO.FileInfo fi2 = new System.IO.FileInfo(f2);
            if (fi1.FullName == fi2.FullName)
                return true;
            if (fi1.Length != fi2.Length)
                return false;
            // Files up to 4 MiB are hashed in full. Larger files hash only the first and last 2
            // MiB: for two 10 MiB files, bytes 0 to 2 MiB and 8 to 10 MiB are compared.
            if (fi1.Length <= 4 * 1024 * 1024)
                return GetFileMD5(f1) == GetFileMD5(f2);
            return GetFileMD5(f1, 0, 2 * 1024 * 1024) == GetFileMD5(f2, 0, 2 * 1024 * 1024) &&
                   GetFileMD5(f1, fi1.Length - 2 * 1024 * 1024, 2 * 1024 * 1024) == GetFileMD5(f2, fi2.Length - 2 * 1024 * 1024, 2 * 1024 * 1024);
        }
        /// <summary>
        /// The encoder is chosen by extension, compared in lower case: .png, .jpg or .jpeg,
        /// otherwise BMP. FileMode.Create truncates an existing file. A path with no '.' makes
        /// Substring throw, and that returns false. The finally block closes the stream on every
        /// path.
        /// </summary>
        static public bool SaveImage(System.Windows.Media.Imaging.BitmapFrame bf, string filePath)
        {
            System.IO.FileStream fileStream = null;
            try
            {
                fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create);
                BitmapEncoder encoder = null;
                string ext = filePath.Substring(filePath.LastIndexOf('.')).ToLower();
                if (ext == ".png")
                    encoder = new PngBitmapEncoder();
                else if (ext == ".jpg" || ext == ".jpeg")
                    encoder = new JpegBitmapEncoder();
                else
                    encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(bf);
                encoder.Save(fileStream);
                fileStream.Close();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            finally
            {
                fileStream?.Close();
            }

        }

        /// <summary>
        /// The JObject is serialized with ToString, or passed as null. The callback and user data
        /// go straight to the native call. A zero return gives null; otherwise the reply text from
        /// the 2048-character buffer is returned.
        /// </summary>
        static public string PostFile(string url, string filePath, string formName, JObject dict, PostProgDelegate fnCallback, IntPtr ud)
        {
            StringBuilder strRet = new StringBuilder(2048);
            if (PostFile(url, filePath, formName, dict?.ToString(), strRet, fnCallback, ud) == 0)
                return null;
            return strRet.ToString();
        }

        static public string LoadTextFile(string filePath)
        {
            // A byte order mark at the start of the file overrides Encoding.Default, because BOM
            // detection is turned on; files with no mark are read with the default encoding.
            StreamReader sr = new StreamReader(filePath, Encoding.Default, true);
            string htmlStr = sr.ReadToEnd();
            sr.Close();
            return htmlStr;
        }

        /// <summary>
        /// Replaces characters that Windows forbids in file names: '?', ':', '&lt;' and '&gt;'
        /// become full-width lookalikes, '|' becomes '-', '*' becomes 'x', and slashes are removed.
        /// Example: "a:b?c" becomes "a：b？c".
        /// </summary>
        static public string ValidateFileName(string fname)
        {
            fname = fname.Replace('?', '？');
            fname = fname.Replace(':', '：');
            fname = fname.Replace('>', '》');
            fname = fname.Replace('<', '《');
            fname = fname.Replace('|', '-');
            fname = fname.Replace("\\", "");
            fname = fname.Replace("/", "");
            fname = fname.Replace('*', 'x');
            return fname;
        }

        static public List<Tuple<int, int>> GetScreenResolutions()
        {
            List<Tuple<int, int>> resolutions = new List<Tuple<int, int>>();
            IntPtr pw, ph;
            // Each 512-byte buffer holds 128 32-bit integers; pair i is read at byte offset i * 4
            // from both buffers, and both buffers are freed before returning.
            pw = Marshal.AllocHGlobal(512);
            ph = Marshal.AllocHGlobal(512);
            int num = EnumScreenResolutions(pw, ph);
            for (int i = 0; i < num; i++)
            {
                int cx = Marshal.ReadInt32(pw, i * 4);
                int cy = Marshal.ReadInt32(ph, i * 4);
                System.Tuple<int, int> tp = new Tuple<int, int>(cx, cy);
                resolutions.Add(tp);
            }
            Marshal.FreeHGlobal(pw);
            Marshal.FreeHGlobal(ph);
            return resolutions;
        }

        /// <summary>
        /// Returns the value only when the key exists and holds a JSON string; numbers, nulls and
        /// missing keys give an empty string.
        /// </summary>
        static public string JSON_STR(JObject jo, string key)
        {
            if (jo.ContainsKey(key) && jo[key].Type == JTokenType.String)
                return jo[key].ToObject<string>();
            return "";
        }

        /// <summary>
        /// Only tokens of type Integer count, so a missing key, a string like "5" or a float like
        /// 5.0 all give 0.
        /// </summary>
        static public long JSON_INT(JObject jo, string key)
        {
            if (jo.ContainsKey(key) && jo[key].Type == JTokenType.Integer)
                return jo[key].ToObject<long>();
            return 0;
        }

    }
    #region DELEGATE DEFINE
    /// <summary>
    /// Cdecl matches the calling convention declared on the native imports that take this callback;
    /// the parameters are cur, fsize and the user data pointer passed through unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int PostProgDelegate(long cur, long fsize, IntPtr userdata);

    #endregion
}
