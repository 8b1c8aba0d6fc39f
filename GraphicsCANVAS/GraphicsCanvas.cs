/*
 * Implements a WPF ink surface that builds strokes itself from stylus and mouse input, places
 * images, emoji and dragged shapes as child elements, and adds selection, transforms, erasing, a
 * fading laser pointer, snapshots and timed playback. Each pointer event is dispatched by Mode:
 * the pen modes feed HandleStrokeDown, HandleStrokeMove and HandleStrokeUp, which track
 * in-progress strokes in _TouchStrokes keyed by device id, and the touch handlers read the same
 * dictionary to detect a palm or five-finger eraser gesture. Edits that should persist call
 * OnSceneChanged, which pushes a GraphicsScene of the current strokes and items to Page, while
 * Undo, Redo and a page switch load a scene back through the Scene setter. A background thread
 * drives the laser fade by marshalling ticks onto the dispatcher, and Close, also hooked to
 * dispatcher shutdown, stops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelreVio;
using static VelreVio.VelreVio;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace GraphicsCANVAS
{
	/// <summary>
	/// EditingMode is set to None in the constructor, so InkCanvas collects no ink by itself; every
	/// stroke, erase and selection here is produced by the overrides and handlers below.
	/// </summary>
	public class GraphicsCanvas : InkCanvas
	{
        /// <summary>
        /// Eraser footprints in device-independent units: the big pair is used when a touch gesture
        /// is detected, the small pair when the mouse presses in eraser mode.
        /// </summary>
        private const int BIGERASER_WIDTH = 72;
        private const int BIGERASER_HEIGHT = 96;
        private const int SMALLERASER_WIDTH = 36;
        private const int SMALLERASER_HEIGHT = 48;
        /// <summary>
        /// The value of pi; OnLaserTimerTick multiplies it by _LaserCounter / 20, so the laser
        /// alpha runs one full cosine cycle every 40 ticks.
        /// </summary>
        private const double laser_delta = 3.1415926;

        private GraphicsPage _Page;
        private Cursor _Cursor;
        /// <summary>
        /// Timestamp of the stroke down that took _TouchStrokes to one entry; both eraser detectors
        /// accept a touch only within 300 of it.
        /// </summary>
        private int _TouchClock;
        private EraserPad _EraserPad;
        private System.Windows.Shapes.Rectangle HotBox;
        private DispatcherTimer _EraserDetectorTimer;
        /// <summary>
        /// Set on laser stroke up and cleared on the next laser stroke down or when the fade ends;
        /// LaserProc reads it from its own thread to decide whether to tick.
        /// </summary>
        private bool _laserTimer;
        private Thread _LaserThread;
        private Stroke _LaserStroke;
        private Color _LaserColor;
        /// <summary>
        /// Counts fade ticks since the laser stroke was lifted; it stays at zero while the stroke
        /// is drawn because ticks run only when _laserTimer is set.
        /// </summary>
        private int _LaserCounter;
        private long _LaserStart;
        private FrameworkElement ShapeElement;
        private ImageSource _EmojiImage;
        /// <summary>
        /// Becomes true on the first touch and is never reset, so from then on the mouse handlers
        /// stop building strokes and the stylus overrides alone do it.
        /// </summary>
        private bool _Touchable;
        /// <summary>
        /// Press position shared by the selection rubber band, shape sizing and the
        /// click-versus-drag test in HandleSelect.
        /// </summary>
        private Point _DownPoint;
        private Point _MovePoint;
        /// <summary>
        /// True from a successful gesture detection until EraserDetectorTimer_Tick ends the eraser;
        /// while set, new pen strokes are tracked but not added to Strokes and TouchMove moves the
        /// eraser.
        /// </summary>
        private bool _EraserDetected;
        /// <summary>
        /// Records whether the current eraser pass removed or split any stroke, so EndEraser pushes
        /// a scene only when something changed.
        /// </summary>
        private bool _EraseAny;
        private IncrementalStrokeHitTester _EraserHitTester;
        /// <summary>
        /// Switches to contact-size detection once any touch reports a nonzero size and stays on
        /// for the life of the canvas; until then the five-finger test is used.
        /// </summary>
        private bool _AreaEraserDetect;

        /// <summary>
        /// Static, so the setting is shared by every canvas; the Language getter maps the long
        /// names to culture codes.
        /// </summary>
        private static string _Language = "zh-CN";
        private static int _UIStyle = 1;
        /// <summary>
        /// Multiplier applied to SDP, and so to every eraser-detection threshold, for all canvases
        /// at once.
        /// </summary>
        private static double _Correcting = 1;

        public static RoutedEvent ModeChangedEvent = EventManager.RegisterRoutedEvent(
            "ModeChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GraphicsCanvas));

		[Category("Behavior")]
	    public event RoutedEventHandler ModeChanged
	    {
	        add { AddHandler(ModeChangedEvent, value); }
	        remove { RemoveHandler(ModeChangedEvent, value); }
	    }
	    
		private GraphicsCanvasMode _Mode = GraphicsCanvasMode.Mode_Pencil;
		public GraphicsCanvasMode Mode
		{
		    get { return _Mode; }
		    set
		    {
		        // ModeChanged is raised only on a real change, but the laser-thread check below
		        // runs on every assignment.
		        if (_Mode != value)
		        {
		            _Mode = value;

		            // Leaving cursor mode hides any selection; entering cursor mode keeps it,
		            // which is why InsertImage can show a selection and then switch to cursor
		            // mode.
		            if (SelectBox != null && _Mode != GraphicsCanvasMode.Mode_Cursor)
		                SelectBox.Show(false);
                    RaiseEvent(new RoutedEventArgs(ModeChangedEvent));
		        }

		        // The thread is created only while _LaserThread is null, so one laser thread
		        // serves the canvas; Close clears _keepRunning and joins it before clearing the
		        // field.
		        if(_Mode == GraphicsCanvasMode.Mode_Laser && _LaserThread == null)
		        {
		            _LaserThread = new Thread(LaserProc);
		            _LaserThread.Start(this);
		            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
		        }
		    }
		}
		
		private string _ShapeType = "rectangle";
	    /// <summary>
	    /// InsertShape recognizes "line", "rectangle" and "ellipse"; any other value creates no
	    /// shape, leaving ShapeElement null so mouse move and up do nothing.
	    /// </summary>
	    public String ShapeType
	    {
            get { return _ShapeType; }
            set
            {
                if (_ShapeType != value)
                    _ShapeType = value;
            }
        }

		/// <summary>
		/// Width and height are set together so the pen tip keeps equal sides; the getter reports
		/// only the width.
		/// </summary>
		public double StrokeSize
		{
		    get { return DefaultDrawingAttributes.Width; }
		    set{DefaultDrawingAttributes.Width = DefaultDrawingAttributes.Height = value;}
		}
		
		private Color _StrokeColor;
		public Color StrokeColor
		{
		    get { return _StrokeColor; }
		    // Writes the same color to the backing field and to DefaultDrawingAttributes, so new
		    // strokes and new shapes both pick it up.
		    set { _StrokeColor = DefaultDrawingAttributes.Color = value; }
		}
		
		/// <summary>
		/// Write-only: rebuilds the canvas contents from a scene, adding the scene's own stroke and
		/// element objects; a null scene leaves an empty canvas.
		/// </summary>
		private GraphicsScene Scene
		{
			set
			{
			    // Children.Clear also removes the eraser pad and selection rectangle, so they are
			    // added back before the scene's elements or later code using them would act on
			    // detached objects.
			    Strokes.Clear();
			    Children.Clear();
                Children.Add(_EraserPad);
                Children.Add(HotBox);

                if (value != null)
				{
					foreach (Stroke s in value.Strokes)
						Strokes.Add(s);

					foreach (FrameworkElement e in value.Items)
						Children.Add(e);
				}
			}
		}

        public static string Language
        {
            // Maps "English", "ChineseTraditional" and "ChineseSimplified" to culture codes; any
            // other stored value, such as the default "zh-CN", is returned unchanged.
            get
            {
                string ret = _Language;
                if (ret == "English")
                    ret = "en-US";
                else if (ret == "ChineseTraditional")
                    ret = "zh-TW";
                else if (ret == "ChineseSimplified")
                    ret = "zh-CN";
                return ret;
            }
            set
            {
                _Language = value;
            }
        }

        public static int UIStyle
        {
            get { return _UIStyle; }
            set{ _UIStyle = value; }
        }

        public GraphicsPage Page
		{
			get
			{
				return _Page;
			}

			set
			{
			    // CreateThumbnail runs before _Page changes, so the snapshot and cached images
			    // belong to the page being left; setting null still saves the old page, then
			    // empties the canvas.
			    if (_Page != value)
                {
                    CreateThumbnail();
                    _Page = value;
                    Scene = _Page?.CurrentScene;
                }
			}
		}

        /// <summary>
        /// Builds a new list on each call from Children minus the eraser pad and HotBox, so callers
        /// may remove children while looping over it.
        /// </summary>
        List<FrameworkElement> Items
        {
            get
            {
                List<FrameworkElement> ret = new List<FrameworkElement>();
                foreach(FrameworkElement fe in Children)
                {
                    if (fe != _EraserPad && fe != HotBox)
                        ret.Add(fe);
                }
                return ret;
            }
        }

        /// <summary>
        /// Rejects Rect.Empty and any rectangle with zero width or height, such as a
        /// default-constructed Rect.
        /// </summary>
        private static bool IsValidRect(Rect rc)
        {
            if (rc.IsEmpty)
                return false;
            if (rc.Width <= 0 || rc.Height <= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Unlike Rect.Union, treats zero-area rectangles as absent, so a default Rect works as a
        /// starting accumulator: UnionRect(new Rect(), (10,10,5,5)) gives (10,10,5,5), whereas
        /// Rect.Union would stretch to (0,0,15,15); two invalid inputs give Rect.Empty.
        /// </summary>
        private static Rect UnionRect(Rect rc1, Rect rc2)
        {
            if (!IsValidRect(rc1) && IsValidRect(rc2))
                return rc2;
            if (IsValidRect(rc1) && !IsValidRect(rc2))
                return rc1;
            if (!IsValidRect(rc1) && !IsValidRect(rc2))
                return Rect.Empty;

            double left = Math.Min(rc1.Left, rc2.Left);
            double top = Math.Min(rc1.Top, rc2.Top);
            double right = Math.Max(rc1.Right, rc2.Right);
            double bottom = Math.Max(rc1.Bottom, rc2.Bottom);
            return new Rect(left, top, right - left, bottom - top);
        }


        /// <summary>
        /// Set from outside and may be null; Close detaches it by clearing its GCanv reference.
        /// </summary>
        public SelectBox SelectBox { private get; set; }

	    private double _SDP = -1;
		/// <summary>
		/// Computed once from the primary screen width divided by the GetDeviceCaps result for the
		/// display device context, using -1 as the not-yet-computed marker, then scaled by
		/// Correcting on each read.
		/// </summary>
		private double SDP { get
            {
                if(_SDP < 0)
                {
                    IntPtr hDC = CreateDC("DISPLAY", null, IntPtr.Zero, IntPtr.Zero);
                    int pX = GetDeviceCaps(hDC, 4);
                    DeleteDC(hDC);
                    _SDP = SystemParameters.PrimaryScreenWidth / pX;
                }
                return _SDP * _Correcting;
            }
        }

        /// <summary>
        /// Same -1 sentinel as _SDP; filled lazily by the DPI property.
        /// </summary>
        private double _DPI = -1;

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateDC")]
        private static extern IntPtr CreateDC(string driv, string dev, IntPtr ptrOut, IntPtr ptrInit);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr ptrDC, int caps);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern int DeleteDC(IntPtr ptrDC);

        public static double Correcting
        {
            get { return _Correcting; }
            set
            {
                if (_Correcting != value)
                    _Correcting = value;
            }
        }

        /// <summary>
        /// Per-user temp folder holding full-size page snapshots and thumbnails, named by page id.
        /// </summary>
        private static readonly string snapCachePath = System.IO.Path.GetTempPath() + "\\inkcanv";

        public static void ClearCache()
        {
            // Static, so this clears the cache for every canvas and page.
            VelreVio.VelreVio.ClearDirectory(snapCachePath);
        }

        public GraphicsCanvas()
		{
            // Directory creation errors are swallowed; later saves into this folder then go
            // through SaveImage, whose result is checked in SaveSnapshot and CreateThumbnail.
            try
            {
                System.IO.Directory.CreateDirectory(snapCachePath);
            }
            catch { }
			
			_EraserPad = new EraserPad();
			Children.Add(_EraserPad);
			_EraserPad.Visibility = Visibility.Hidden;

			// Created stopped; HandleStrokeUp starts it when the last contact of a gesture eraser
			// lifts, and TouchDown stops it, so a touch within 250 ms keeps the eraser alive.
			_EraserDetectorTimer = new DispatcherTimer();
			_EraserDetectorTimer.Interval = TimeSpan.FromMilliseconds(250);
			_EraserDetectorTimer.Tick += EraserDetectorTimer_Tick;

            StrokeSize = 3;

            TouchDown += GraphicsCanvas_TouchDown;
            TouchUp += GraphicsCanvas_TouchUp;
            TouchMove += GraphicsCanvas_TouchMove;
            TouchEnter += GraphicsCanvas_TouchEnter;
            TouchLeave += GraphicsCanvas_TouchLeave;

            // None disables InkCanvas's own ink collection so strokes come only from
            // HandleStrokeDown.
            EditingMode = InkCanvasEditingMode.None;

            HotBox = new System.Windows.Shapes.Rectangle();
            HotBox.Visibility = Visibility.Hidden;
            // Z-index 1 keeps the rubber band above strokes and elements at the default index.
            System.Windows.Controls.Panel.SetZIndex(HotBox, 1);
            HotBox.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff4080ff"));
            HotBox.StrokeThickness = 1;
            HotBox.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#204080ff"));
            Children.Add(HotBox);
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            Close();
        }

        public void Close()
        {
            // Nulling the timer means any later HandleStrokeUp or TouchDown that reaches it would
            // find null.
            _EraserDetectorTimer?.Stop();
            _EraserDetectorTimer = null;

            if (_keepRunning)
            {
                // The flag ends the LaserProc loop within one 25 ms sleep, and Join waits for that
                // before the reference is cleared.
                _keepRunning = false;
                if (_LaserThread != null)
                {
                    _LaserThread.Join();
                    _LaserThread = null;
                }
            }

            // Clear pushes an empty scene to Page when anything was on the canvas.
            Clear();

            if (SelectBox != null)
            {
                SelectBox.GCanv = null;
                SelectBox = null;
            }
        }

        private bool _keepRunning = true;
        /// <summary>
        /// Runs on a foreground thread, so the process cannot exit until _keepRunning is cleared;
        /// the fade state belongs to the UI thread, so each tick is invoked on the dispatcher with
        /// a 100 ms timeout.
        /// </summary>
        private void LaserProc(object o)
        {
            GraphicsCanvas gc = o as GraphicsCanvas;
            while(gc._keepRunning)
            {
                Thread.Sleep(25);
                if (gc._laserTimer)
                {
                    gc.Dispatcher.Invoke(() =>
                    {
                        gc.OnLaserTimerTick();
                    }, DispatcherPriority.Normal, CancellationToken.None, TimeSpan.FromMilliseconds(100));
                }
            }
        }

        private void OnLaserTimerTick()
        {
            // The fade ends only when the elapsed GetTime difference exceeds 2000 and the counter
            // sits on an odd multiple of 20 (20, 60, 100 ...), which is exactly where the alpha
            // below reaches zero, so the stroke never vanishes mid-brightness.
            long interval = GetTime() - _LaserStart;
            int timesPassed = -1;
            if ((_LaserCounter % 20) == 0)
                timesPassed = _LaserCounter / 20;

            if (interval > 2000 && timesPassed > 0 && (timesPassed % 2) != 0)
            {
                _laserTimer = false;
                RemoveLaser();
                return;
            }

            // alpha = 255 * (cos(pi * n / 20) + 1) / 2: n = 0 gives 255, n = 10 gives 127, n = 20
            // gives 0, and n = 40 is back at 255, so the stroke pulses until removed.
            byte alpha = (byte)(255 * (Math.Cos(laser_delta * _LaserCounter / 20) + 1) / 2);

            if(_LaserStroke != null)
                _LaserStroke.DrawingAttributes.Color = Color.FromArgb(alpha, _LaserColor.R, _LaserColor.G, _LaserColor.B);
            ++_LaserCounter;
        }

        private void EraserDetectorTimer_Tick(object sender, EventArgs e)
        {
            // Ends a gesture eraser 250 ms after its last contact lifted; the timer is stopped
            // either way so it fires once per start.
            if (_EraserDetected)
            {
                EndEraser();
                _EraserDetected = false;
            }
            _EraserDetectorTimer.Stop();
        }

        /// <summary>
        /// Bounding box of the latest point of each non-empty tracked stroke, used for the
        /// five-finger spread test and as the eraser centre.
        /// </summary>
        private Rect GetTouchRect()
        {
            double x0 = Double.MaxValue;
            double y0 = Double.MaxValue;
            double x1 = Double.MinValue;
            double y1 = Double.MinValue;

            foreach (var str in _TouchStrokes)
            {
                TouchStroke ts = str.Value;
                if (ts.Empty)
                    continue;

                StylusPoint sp = ts.StylusPoints.Last();
                x0 = Math.Min(x0, sp.X);
                y0 = Math.Min(y0, sp.Y);
                x1 = Math.Max(x1, sp.X);
                y1 = Math.Max(y1, sp.Y);
            }

            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        private Point GetCenterPoint()
        {
            Rect rc = GetTouchRect();
            return new Point((rc.Left + rc.Right) / 2, (rc.Top + rc.Bottom) / 2);
        }

        /// <summary>
        /// In-progress strokes keyed by device id: mouse input uses 0, stylus and touch use
        /// StylusDevice.Id; entries are removed on up or by ClearTimeoutStrokes.
        /// </summary>
        private Dictionary<int, TouchStroke> _TouchStrokes = new Dictionary<int, TouchStroke>();
        
        private void GraphicsCanvas_TouchLeave(object sender, System.Windows.Input.TouchEventArgs e)
        {
        }

        private void GraphicsCanvas_TouchEnter(object sender, System.Windows.Input.TouchEventArgs e)
        {
        }

        /// <summary>
        /// Only a detected gesture eraser follows touch movement; ordinary ink is extended by the
        /// stylus overrides.
        /// </summary>
        private void GraphicsCanvas_TouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (_EraserDetected)
            {
                MoveEraser(GetCenterPoint());
            }
        }

        private void GraphicsCanvas_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
        }

        private void GraphicsCanvas_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // The first touch hides the cursor for good and sets _Touchable, so the mouse path
            // stops building strokes from then on.
            if (_Cursor == null)
            {
                _Cursor = Cursors.None;
                Cursor = _Cursor;
                ForceCursor = true;
                _Touchable = true;
            }

            // In explicit eraser mode the mouse handlers run the eraser, so gesture detection is
            // skipped.
            if (Mode == GraphicsCanvasMode.Mode_Eraser)
                return;

            TouchPoint tp = e.GetTouchPoint(this);
            // A new contact cancels any pending end of a gesture eraser.
            _EraserDetectorTimer.Stop();

            if (!_AreaEraserDetect)
            {
                if (tp.Size.Width > 0 && tp.Size.Height > 0)
                    _AreaEraserDetect = true;
            }

            // Both detectors start the big eraser at this contact's position; their checks of
            // _EraserDetected keep the eraser from being restarted while it is active.
            if (_AreaEraserDetect)
            {
                if (AreaDetectEraser(tp, e))
                {
                    StartEraser(tp.Position, BIGERASER_WIDTH, BIGERASER_HEIGHT);
                }
            }
            else
            {
                if (FiveTouchDetectEraser(e))
                {
                    StartEraser(tp.Position, BIGERASER_WIDTH, BIGERASER_HEIGHT);
                }
            }
        }

        protected override void OnStylusDown(StylusDownEventArgs e)
		{
            // Capturing the stylus keeps moves and the up event coming here if the pen leaves the
            // canvas; the base call runs after the stroke handling.
            e.StylusDevice.Capture(this);
            if(Mode == GraphicsCanvasMode.Mode_Pencil || Mode == GraphicsCanvasMode.Mode_Marker || Mode == GraphicsCanvasMode.Mode_Laser)
                HandleStrokeDown(e, null);
            base.OnStylusDown(e);
		}

		protected override void OnStylusUp(StylusEventArgs e)
		{
            if (Mode == GraphicsCanvasMode.Mode_Pencil || Mode == GraphicsCanvasMode.Mode_Marker || Mode == GraphicsCanvasMode.Mode_Laser)
                HandleStrokeUp(e, null);
            e.StylusDevice.Capture(null);
            base.OnStylusUp(e);
		}

        protected override void OnStylusMove(StylusEventArgs e)
        {
            if (Mode == GraphicsCanvasMode.Mode_Pencil || Mode == GraphicsCanvasMode.Mode_Marker || Mode == GraphicsCanvasMode.Mode_Laser)
                HandleStrokeMove(e, null);
            base.OnStylusMove(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Mouse capture keeps move and up routed here during a drag; it is released in
            // OnMouseLeftButtonUp.
            e.MouseDevice.Capture(this);
            Point pos = e.GetPosition(this);
            _DownPoint = _MovePoint = pos;
            switch (Mode)
            {
                case GraphicsCanvasMode.Mode_Cursor:
                    // The rubber band starts at 1 x 1; OnMouseMove sets its position and size.
                    HotBox.Width = 1;
                    HotBox.Height = 1;
                    HotBox.Visibility = Visibility.Visible;
                    if (SelectBox != null)
                        SelectBox.Show(false);
                    break;
                case GraphicsCanvasMode.Mode_Pencil:
                case GraphicsCanvasMode.Mode_Marker:
                case GraphicsCanvasMode.Mode_Laser:
                    // After any touch, promoted mouse events are ignored here and the stylus
                    // overrides build the stroke.
                    if (!_Touchable)
                        HandleStrokeDown(null, e);
                    break;
                case GraphicsCanvasMode.Mode_Eraser:
                    StartEraser(pos, SMALLERASER_WIDTH, SMALLERASER_HEIGHT);
                    break;
                case GraphicsCanvasMode.Mode_Emoji:
                    // Without an image from SetEmoji the click does nothing and base is not
                    // called.
                    if (_EmojiImage == null)
                        return;

                    Image img = new Image();
                    img.Source = _EmojiImage;
                    img.Stretch = Stretch.Fill;

                    // Fits the emoji into a 128 x 128 box centred on the click while keeping its
                    // aspect: a 256 x 128 source becomes 128 x 64 with its top left at (pos.X -
                    // 64, pos.Y - 32).
                    Rect rc = PutCenter(new Rect(pos.X - 64, pos.Y - 64, 128, 128),
                        img.Source.Width, img.Source.Height);

                    System.Windows.Controls.InkCanvas.SetLeft(img, rc.Left);
                    System.Windows.Controls.InkCanvas.SetTop(img, rc.Top);
                    img.Width = rc.Width;
                    img.Height = rc.Height;
                    img.Visibility = Visibility.Visible;
                    img.IsManipulationEnabled = false;
                    Children.Add(img);
                    OnSceneChanged();

                    // Emoji placement is one-shot: the image is consumed and the mode returns to
                    // pencil.
                    _EmojiImage = null;
                    Mode = GraphicsCanvasMode.Mode_Pencil;
                    break;
                case GraphicsCanvasMode.Mode_Shape:
                    InsertShape(pos);
                    break;
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.MouseDevice.Capture(null);
            switch (Mode)
            {
                case GraphicsCanvasMode.Mode_Cursor:
                    // Selection is resolved on release, when both the press and last move points
                    // are known.
                    HandleSelect();
                    break;
                case GraphicsCanvasMode.Mode_Pencil:
                case GraphicsCanvasMode.Mode_Marker:
                case GraphicsCanvasMode.Mode_Laser:
                    if(!_Touchable)
                        HandleStrokeUp(null, e);
                    break;
                case GraphicsCanvasMode.Mode_Eraser:
                    EndEraser();
                    break;
                case GraphicsCanvasMode.Mode_Shape:
                    // Shapes with both sides under 48 are discarded; a line's element includes 8
                    // units of margin per side, so a line is dropped only if its drag is under 32
                    // in both directions.
                    if (ShapeElement != null)
                    {
                        bool keep = true;
                        if ((ShapeElement.Width < 48) && (ShapeElement.Height < 48))
                        {
                            Children.Remove(ShapeElement);
                            keep = false;
                        }
                        if (keep)
                        {
                            // Marks the shape finished before the scene is pushed.
                            if (ShapeElement is GraphicsEllipse)
                                (ShapeElement as GraphicsEllipse).IsDone = true;
                            else if (ShapeElement is GraphicsPolygon)
                                (ShapeElement as GraphicsPolygon).IsDone = true;
                            OnSceneChanged();
                        }
                        ShapeElement = null;
                    }
                    break;
            }
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point pos = e.GetPosition(this);
            _MovePoint = pos;
            switch (Mode)
            {
                case GraphicsCanvasMode.Mode_Cursor:
                    // Rect from two points normalizes the drag direction, so dragging up or left
                    // still gives a positive size.
                    Rect rc = new Rect(_DownPoint, _MovePoint);
                    HotBox.Width = rc.Width;
                    HotBox.Height = rc.Height;
                    System.Windows.Controls.InkCanvas.SetLeft(HotBox, rc.Left);
                    System.Windows.Controls.InkCanvas.SetTop(HotBox, rc.Top);
                    break;
                case GraphicsCanvasMode.Mode_Pencil:
                case GraphicsCanvasMode.Mode_Marker:
                case GraphicsCanvasMode.Mode_Laser:
                    if (!_Touchable)
                        HandleStrokeMove(null, e);
                    break;
                case GraphicsCanvasMode.Mode_Eraser:
                    MoveEraser(pos);
                    break;
                case GraphicsCanvasMode.Mode_Shape:
                    if (ShapeElement != null)
                    {
                        // The shape element spans the drag rectangle and its points are local to
                        // that rectangle's top-left.
                        Rect shapeRc = new Rect(_DownPoint, _MovePoint);

                        if (ShapeElement is GraphicsPolygon)
                        {
                            GraphicsPolygon polygon = ShapeElement as GraphicsPolygon;
                            PointCollection pc = new PointCollection();

                            switch (ShapeType)
                            {
                                case "line":
                                    // A line gets 8 units of margin so its endpoints sit inside
                                    // the element; press (100,100) and move (200,150) give element
                                    // (92,92,116,66) and local points (8,8) and (108,58).
                                    shapeRc.Inflate(8, 8);
                                    Vector offs = new Vector(-shapeRc.Left, -shapeRc.Top);
                                    pc.Add(_DownPoint + offs);
                                    pc.Add(_MovePoint + offs);
                                    break;
                                case "rectangle":
	                                // Rectangle corners in local coordinates, going down, across,
	                                // and up.
	                                pc.Add(new Point(0, 0));
	                                pc.Add(new Point(0, shapeRc.Height));
	                                pc.Add(new Point(shapeRc.Width, shapeRc.Height));
	                                pc.Add(new Point(shapeRc.Width, 0));
	                                break;
                            }
                            polygon.Points = pc;
                        }

                        // Ellipses only need this resize; polygons also get the point list built
                        // above.
                        System.Windows.Controls.InkCanvas.SetLeft(ShapeElement, shapeRc.Left);
                        System.Windows.Controls.InkCanvas.SetTop(ShapeElement, shapeRc.Top);
                        ShapeElement.Width = shapeRc.Width;
                        ShapeElement.Height = shapeRc.Height;
                    }
                    break;
                default:
                    break;
            }
            base.OnMouseMove(e);
        }

        private Rect GetHotboxPos()
        {
            // Reads the rubber band's last drawn position; it is only valid after OnMouseMove has
            // run for this drag.
            double x = System.Windows.Controls.InkCanvas.GetLeft(HotBox);
            double y = System.Windows.Controls.InkCanvas.GetTop(HotBox);
            return new Rect(x, y, HotBox.Width, HotBox.Height);
        }

        private void HandleSelect()
        {
            bool bHit = false;
            Rect rcHit = new Rect();
            ArrayList selected = new ArrayList();

            Vector vec = Point.Subtract(_DownPoint, _MovePoint);
            // A drag shorter than 6 units is treated as a click: the first stroke under the press
            // point wins, and only if none is hit are elements tested.
            if (vec.Length < 6)
            {
                foreach (Stroke s in Strokes)
                {
                    if (s.HitTest(_DownPoint))
                    {
                        Rect rc = s.GetBounds();

                        rcHit = new Rect(rc.TopLeft, rc.Size);
                        selected.Add(s);
                        bHit = true;
                        break;
                    }
                }
                if (!bHit)
                {
                    // reverse order to match the visual order
                    for(var i=Items.Count - 1; i>=0; i--)
                    {
                        var item = Items[i];
                        var rc = GetItemBoundingRect(item);
                        if (rc.Contains(_DownPoint))
                        {
                            rcHit = rc;
                            selected.Add(item);
                            bHit = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // For a real drag, every stroke and element touching the rubber band is collected,
                // and rcHit grows through UnionRect from a default Rect.
                Rect rc = GetHotboxPos();
                foreach (Stroke s in Strokes)
                {
                    // A percentage of 1 selects a stroke when at least 1 percent of its points lie
                    // inside the rectangle.
                    if (s.HitTest(rc, 1))
                    {
                        Rect r = s.GetBounds();
                        rcHit = UnionRect(rcHit, r);
                        selected.Add(s);
                        bHit = true;
                    }
                }

                foreach (FrameworkElement item in Items)
                {
                    Rect r = GetItemBoundingRect(item);
                    // Elements with zero, NaN or infinite width are skipped, such as those without
                    // a canvas position, whose bounding rect comes out NaN.
                    if (r.Width != 0 && !Double.IsNaN(r.Width) && !Double.IsInfinity(r.Width))
                    {
                        if (r.IntersectsWith(rc))
                        {
                            rcHit = UnionRect(rcHit, r);
                            selected.Add(item);
                            bHit = true;
                        }
                    }
                }
            }

            if (bHit)
            {
                if (SelectBox != null)
                    SelectBox.Show(rcHit, selected);
            }
            else
            {
                if (SelectBox != null)
                    SelectBox.Show(false);
            }
            // The rubber band is hidden whether or not anything was selected.
            HotBox.Visibility = Visibility.Hidden;
        }

        private void RemoveLaser()
        {
            if (_LaserStroke != null)
            {
                // The laser stroke is found again by its TouchGUID property value, and the first
                // stroke with a matching value is removed.
                string token = _LaserStroke.GetPropertyData(TouchStroke.TouchGUID) as string;
                if (!String.IsNullOrEmpty(token))
                {
                    for (int i = 0; i < Strokes.Count; i++)
                    {
                        string s = Strokes[i].GetPropertyData(TouchStroke.TouchGUID) as string;
                        if (!String.IsNullOrEmpty(s) && s == token)
                        {
                            Strokes.RemoveAt(i);
                            break;
                        }
                    }
                }
                _LaserStroke = null;
            }
            // Resetting the counter restarts the fade at full brightness for the next laser
            // stroke.
            _LaserCounter = 0;
        }

        private void HandleStrokeDown(StylusEventArgs se, MouseEventArgs me)
        {
            // A clone keeps later changes to the default pen from altering a stroke already being
            // drawn.
            DrawingAttributes newDA = DefaultDrawingAttributes.Clone();
            newDA.FitToCurve = false;
            string strokeType = "pencil";
            if (Mode == GraphicsCanvasMode.Mode_Marker)
            {
                // Marker strokes use a fixed 6 x 24 highlighter tip regardless of StrokeSize.
                newDA.Width = 6;
                newDA.Height = 24;
                newDA.FitToCurve = false;
                newDA.IsHighlighter = true;
                strokeType = "marker";
            }
            else if (Mode == GraphicsCanvasMode.Mode_Laser)
            {
                strokeType = "laser";
                // A new laser stroke stops the fade and removes the previous laser stroke at once.
                _laserTimer = false;
                RemoveLaser();
            }

            int timestamp = (se == null) ? me.Timestamp : se.Timestamp;

            int id;
            TouchStroke ts = new TouchStroke(newDA, timestamp, strokeType);
            if (se == null)
            {
                // All mouse input shares id 0, so a second mouse stroke replaces the first entry.
                id = 0;
                ts.Append(me.GetPosition(this), timestamp);
            }
            else
            {
                id = se.StylusDevice.Id;
                // Points are requested in the stroke's own description so appended packets match
                // its layout.
                ts.Append(se.GetStylusPoints(this, ts.StylusPoints.Description), timestamp);
            }

            _TouchStrokes[id] = ts;
            // The laser stroke is shown but no scene is pushed, so it does not become a separate
            // undo step.
            if(Mode == GraphicsCanvasMode.Mode_Laser)
            {
                _LaserStroke = ts.Stroke;
                _LaserColor = _LaserStroke.DrawingAttributes.Color;
                _LaserCounter = 0;
                Strokes.Add(ts.Stroke);
            }
            else if (!_EraserDetected)
            {
                Strokes.Add(ts.Stroke);
                OnSceneChanged();
            }

            // The clock restarts only when this is the sole tracked stroke, marking the start of a
            // multi-touch gesture.
            if (_TouchStrokes.Count == 1)
            {
                // first touch, clock start
                _TouchClock = timestamp;
            }
        }

        private void HandleStrokeUp(StylusEventArgs se, MouseEventArgs me)
        {
            int id;
            int timestamp;
            if (se == null)
            {
                id = 0;
                timestamp = me.Timestamp;
                if(_TouchStrokes.ContainsKey(id))
                    _TouchStrokes[id].Append(me.GetPosition(this), timestamp);
            }
            else
            {
                id = se.StylusDevice.Id;
                timestamp = se.Timestamp;
                if (_TouchStrokes.ContainsKey(id))
                {
                    TouchStroke ts = _TouchStrokes[id];
                    ts.Append(se.GetStylusPoints(this, ts.StylusPoints.Description), timestamp);
                }
            }

            // Removing the entry stops further moves from extending the stroke.
            if (_TouchStrokes.ContainsKey(id))
                _TouchStrokes.Remove(id);
            // Cleans up entries whose up event never arrived, using this up's timestamp as the
            // present time.
            ClearTimeoutStrokes(timestamp);

            // Once the last contact of an eraser gesture lifts, the 250 ms timer ends the eraser
            // unless another touch arrives first.
            if (_EraserDetected && _TouchStrokes.Count == 0)
            {
                _EraserDetectorTimer.Start();
            }

            if(Mode == GraphicsCanvasMode.Mode_Laser)
            {
                // The fade begins when the laser stroke is lifted; LaserProc starts ticking on its
                // next loop.
                _LaserStart = VelreVio.VelreVio.GetTime();
                _laserTimer = true;
            }
        }

        /// <summary>
        /// Extends the tracked stroke for this device; ids not being tracked, such as after a
        /// timeout removal, are ignored.
        /// </summary>
        private void HandleStrokeMove(StylusEventArgs se, MouseEventArgs me)
        {
            int id;
            int timestamp;
            if (se == null)
            {
                id = 0;
                timestamp = me.Timestamp;
                if (_TouchStrokes.ContainsKey(id))
                    _TouchStrokes[id].Append(me.GetPosition(this), timestamp);
            }
            else
            {
                id = se.StylusDevice.Id;
                timestamp = se.Timestamp;
                if (_TouchStrokes.ContainsKey(id))
                {
                    TouchStroke ts = _TouchStrokes[id];
                    ts.Append(se.GetStylusPoints(this, ts.StylusPoints.Description), timestamp);
                }
            }
        }

        private void ClearTimeoutStrokes(int Timestamp)
        {
            // any stroke dosent acitive within 2 seconds should be clear
            bool bRetry;
            // Each removal restarts the scan because a Dictionary cannot be changed during
            // enumeration.
            do
            {
                bRetry = false;
                foreach (var it in _TouchStrokes)
                {
                    if ((Timestamp - it.Value.Active) > 2000)
                    {
                        _TouchStrokes.Remove(it.Key);
                        bRetry = true;
                        break;
                    }
                }
            }
            while (bRetry);
        }

        private bool AreaDetectEraser(TouchPoint tp, TouchEventArgs e)
        {
            // Laser mode and an already active eraser both block detection.
            if (Mode == GraphicsCanvasMode.Mode_Laser)
                return false;

            if (_EraserDetected)
                return false;

            // make sure they touch the screen within 300ms
            if((e.Timestamp - _TouchClock) < 300)
            {
                // Both contact dimensions must exceed 30 * SDP; with SDP = 1, a 40 x 35 contact
                // starts the eraser while a 40 x 20 finger does not.
                if (tp.Size.Width > (SDP * 30) && tp.Size.Height > (SDP * 30))
                {
                    _EraserDetected = true;
                    return true;
                }
            }
            return false;
        }

        private bool FiveTouchDetectEraser(TouchEventArgs e)
        {
            if (Mode == GraphicsCanvasMode.Mode_Laser)
                return false;

            if (_EraserDetected)
                return false;

            // Exactly five tracked contacts within 300 of the first, whose latest points span
            // between 30 and 200 times SDP on each axis; with SDP = 1, a 120 x 90 spread qualifies
            // and a 250 x 90 spread does not.
            if (_TouchStrokes.Count == 5 && (e.Timestamp - _TouchClock) < 300)
            {
                Rect rcTouched = GetTouchRect();
                if ((rcTouched.Width < (SDP * 200)) &&
                    (rcTouched.Height < (SDP * 200)) &&
                    (rcTouched.Width > (SDP * 30)) &&
                    (rcTouched.Height > (SDP * 30)))
                {
                    _EraserDetected = true;
                    return true;
                }
            }
            return false;
        }

        public delegate void TouchEraserProcessDelegate(bool bStart);
        /// <summary>
        /// Called with true when an eraser starts and false when it ends; the default is an empty
        /// lambda.
        /// </summary>
        public TouchEraserProcessDelegate OnTouchEraserProcess = new TouchEraserProcessDelegate((bool bStart) => { });

        public void StartEraser(Point pt, int ew, int eh, bool rectShape = true)
        {
            _EraseAny = false;
            // The stylus shape sets the erase footprint; a rectangle is the default.
            _EraserHitTester = rectShape ?
                Strokes.GetIncrementalStrokeHitTester(new RectangleStylusShape(ew, eh)) :
                Strokes.GetIncrementalStrokeHitTester(new EllipseStylusShape(ew, eh));

            _EraserHitTester.StrokeHit += EraserHitTester_StrokeHit;
            // The first point erases under the starting position at once.
            _EraserHitTester.AddPoints(new StylusPointCollection(new[] { pt }));

            _EraserPad.Width = ew;
            _EraserPad.Height = eh;
            _EraserPad.Visibility = Visibility.Visible;
            // Centres the pad on the point; the integer halves are exact for both eraser sizes
            // here.
            System.Windows.Controls.InkCanvas.SetLeft(_EraserPad, pt.X - (ew / 2));
            System.Windows.Controls.InkCanvas.SetTop(_EraserPad, pt.Y - (eh / 2));
            Panel.SetZIndex(_EraserPad, 1);
            OnTouchEraserProcess(true);
        }

        /// <summary>
        /// Does nothing without an active hit tester, so mouse moves in eraser mode with the button
        /// up have no effect.
        /// </summary>
        public void MoveEraser(Point pt)
        {
            if (_EraserHitTester != null && _EraserHitTester.IsValid)
            {
                _EraserHitTester.AddPoints(new StylusPointCollection(new[] { pt }));
                System.Windows.Controls.InkCanvas.SetLeft(_EraserPad, pt.X - (_EraserPad.Width / 2));
                System.Windows.Controls.InkCanvas.SetTop(_EraserPad, pt.Y - (_EraserPad.Height / 2));
            }
        }

        public void EndEraser()
        {
            // Unsubscribing before EndHitTesting keeps stale hits out of Strokes.
            if (_EraserHitTester != null && _EraserHitTester.IsValid)
            {
                _EraserHitTester.StrokeHit -= EraserHitTester_StrokeHit;
                _EraserHitTester.EndHitTesting();
                _EraserHitTester = null;
            }

            // Only an eraser pass that changed strokes pushes a scene.
            if (_EraseAny)
            {
                OnSceneChanged();
            }

            _EraserPad.Visibility = Visibility.Hidden;
            OnTouchEraserProcess(false);
        }

        private void EraserHitTester_StrokeHit(object sender, StrokeHitEventArgs e)
        {
            // The point-erase results are the parts of the hit stroke left outside the eraser;
            // they replace it, or the stroke is removed when nothing remains.
            StrokeCollection scReplacement = e.GetPointEraseResults();
            StrokeCollection hitStrokes = new StrokeCollection();
            hitStrokes.Add(e.HitStroke);

            if (scReplacement.Count > 0)
                Strokes.Replace(hitStrokes, scReplacement);
            else
                Strokes.Remove(hitStrokes);

            _EraseAny = true;
        }

        private Point GetItemPos(Object o)
        {
            FrameworkElement fe = o as FrameworkElement;
            double x = System.Windows.Controls.InkCanvas.GetLeft(fe);
            double y = System.Windows.Controls.InkCanvas.GetTop(fe);
            return new Point(x, y);
        }

        /// <summary>
        /// Takes the rendered ActualWidth x ActualHeight box centred in the element's Width x
        /// Height slot, maps its four corners through RenderTransform, and offsets them by the
        /// canvas Left and Top: Width 200, Height 100, ActualHeight 50, identity transform and
        /// position (10,20) give (10,45,200,50).
        /// </summary>
        private Rect GetItemBoundingRect(Object o)
        {
            if (!(o is FrameworkElement))
                return new Rect();

            FrameworkElement fe = o as FrameworkElement;
            double x = System.Windows.Controls.InkCanvas.GetLeft(fe);
            double y = System.Windows.Controls.InkCanvas.GetTop(fe);

            Point p1 = new Point((fe.Width - fe.ActualWidth)/2, (fe.Height - fe.ActualHeight)/2);
            Point p2 = new Point((fe.Width + fe.ActualWidth) / 2, (fe.Height - fe.ActualHeight) / 2);
            Point p3 = new Point((fe.Width - fe.ActualWidth) / 2, (fe.Height + fe.ActualHeight) / 2);
            Point p4 = new Point((fe.Width + fe.ActualWidth) / 2, (fe.Height + fe.ActualHeight) / 2);

            Point[] pts = { p1, p2, p3, p4 };
	        Matrix mx = fe.RenderTransform.Value;

            double minx = Double.MaxValue;
            double miny = Double.MaxValue;
            double maxx = Double.MinValue;
            double maxy = Double.MinValue;

            for (int i = 0; i<4; i++)
            {
                pts[i] = Point.Multiply(pts[i], mx) + new Vector(x, y);
                minx = Math.Min(minx, pts[i].X);
                miny = Math.Min(miny, pts[i].Y);
                maxx = Math.Max(maxx, pts[i].X);
                maxy = Math.Max(maxy, pts[i].Y);
            }

            // A degenerate transformed box falls back to the untransformed layout slot.
            if(maxx > minx && maxy > miny)
                return new Rect(minx, miny, maxx - minx, maxy - miny);

            return new Rect(x, y, fe.Width, fe.Height);
        }

        /// <summary>
        /// Strokes are transformed in place; elements append the translation to their render
        /// transform, which moves them by the same canvas distance because Left and Top are added
        /// after the transform.
        /// </summary>
        public void Translate(ArrayList a, double dx, double dy)
        {
            Matrix mx = new Matrix();
            mx.Translate(dx, dy);
            foreach (Object o in a)
            {
                if (Strokes.Contains(o))
                {
                    (o as Stroke).Transform(mx, true);
                }
                else if (Items.Contains(o))
                {
                    MultiplyItemMatrix(o, mx);
                }
            }
        }

        /// <summary>
        /// The element's current transform is applied first and m after it, and the result replaces
        /// RenderTransform as a MatrixTransform.
        /// </summary>
        private void MultiplyItemMatrix(Object o, Matrix m)
        {
            FrameworkElement fe = o as FrameworkElement;
            Matrix Origin = fe.RenderTransform.Value;
            Matrix mxResult = Matrix.Multiply(Origin, m);
            fe.RenderTransform = new MatrixTransform(mxResult);
        }

        public void Scale(ArrayList a, Point pt, double sx, double sy)
        {
            Matrix mxStroke = new Matrix();
            mxStroke.ScaleAt(sx, sy, pt.X, pt.Y);
            foreach (Object o in a)
            {
                if (Strokes.Contains(o))
                {
                    (o as Stroke).Transform(mxStroke, true);
                }
                else if (Items.Contains(o))
                {
                    Matrix mx = new Matrix();
                    Point pos = GetItemPos(o); 
                    // Element transforms work in coordinates relative to the element's Left and
                    // Top, so the centre is converted to local coordinates first.
                    mx.ScaleAt(sx, sy, pt.X - pos.X, pt.Y - pos.Y);
                    MultiplyItemMatrix(o, mx);
                }
            }
        }

        public void Rotate(ArrayList a, Point pt, double ang)
        {
            Matrix mxStroke = new Matrix();
            mxStroke.RotateAt(ang, pt.X, pt.Y);
            foreach (Object o in a)
            {
                if (Strokes.Contains(o))
                {
                    (o as Stroke).Transform(mxStroke, true);
                }
                else if (Items.Contains(o))
                {
                    Matrix mx = new Matrix();
                    Point pos = GetItemPos(o);
                    // Same local-centre conversion as Scale, so strokes and elements rotate about
                    // the same canvas point.
                    mx.RotateAt(ang, pt.X - pos.X, pt.Y - pos.Y);
                    MultiplyItemMatrix(o, mx);
                }
            }
        }

        /// <summary>
        /// Objects that are neither a current stroke nor an element are skipped; an empty list
        /// returns a default Rect at the origin.
        /// </summary>
        public Rect GetBounds(ArrayList a)
        {
            Rect result = new Rect();
            foreach (Object o in a)
            {
                Rect rc = new Rect();
                if (Strokes.Contains(o))
                {
                    rc = (o as Stroke).GetBounds();
                }
                else if (Items.Contains(o))
                {
                    rc = GetItemBoundingRect(o);
                }

                if (!rc.IsEmpty)
                {
                    result = UnionRect(result, rc);
                }
            }
            return result;
        }

        /// <summary>
        /// A scene is pushed even if none of the objects belonged to the canvas.
        /// </summary>
        public void DeleteItems(ArrayList a)
        {
            foreach(Object o in a)
            {
                if(Strokes.Contains(o))
                {
                    Strokes.Remove(o as Stroke);
                }
                else if(Items.Contains(o))
                {
                    Children.Remove(o as FrameworkElement);
                }
            }
            OnSceneChanged();
        }

        /// <summary>
        /// Strokes-only half of a mixed transform; elements are handled by ItemsAppendMatrix with a
        /// centre and offset.
        /// </summary>
        public void StrokesAppendMatrix(ArrayList a, Matrix m)
        {
            foreach (Object o in a)
            {
                if (Strokes.Contains(o))
                {
                    (o as Stroke).Transform(m, true);
                }
            }
        }

        public void ItemsAppendMatrix(ArrayList a, Point pt, double scalarX, double scalarY, double deltaX, double deletaY)
        {
            foreach (Object o in a)
            {
                if (Items.Contains(o))
                {
                    Matrix mx = new Matrix();
                    Point pos = GetItemPos(o);
                    // Scales about the centre converted to local coordinates, then translates, so
                    // the offset itself is not scaled.
                    mx.ScaleAt(scalarX, scalarY, pt.X - pos.X, pt.Y - pos.Y);
                    mx.Translate(deltaX, deletaY);
                    MultiplyItemMatrix(o, mx);
                }
            }
        }

        public ArrayList CloneItems(ArrayList a)
        {
            ArrayList arr = new ArrayList();
            foreach (Object o in a)
            {
                if (Strokes.Contains(o))
                {
                    // Clones are added to the canvas at the same place as the originals and
                    // returned for selection.
                    Stroke s = (o as Stroke).Clone();
                    arr.Add(s);
                    Strokes.Add(s);
                }
                else if (Items.Contains(o))
                {
                    // Only elements whose exact type is Image are copied, sharing the same Source;
                    // shapes and other elements are left out of the result.
                    if (o.GetType() == typeof(Image))
                    {
                        Image img = o as Image;
                        Image newImg = new Image();
                        newImg.Source = img.Source;
                        newImg.Width = img.Width;
                        newImg.Height = img.Height;
                        System.Windows.Controls.InkCanvas.SetLeft(newImg, System.Windows.Controls.InkCanvas.GetLeft(img));
                        System.Windows.Controls.InkCanvas.SetTop(newImg, System.Windows.Controls.InkCanvas.GetTop(img));
                        newImg.RenderTransform = img.RenderTransform.Clone();
                        Children.Add(newImg);
                        arr.Add(newImg);
                    }
                }
            }
            OnSceneChanged();
            return arr;
        }

        public void Clear()
        {
            bool changed = false;
            // The flag limits the scene push to a real change; Items is a fresh list, so removing
            // children inside the loop is allowed.
            if (Strokes.Any())
            {
                Strokes.Clear();
                changed = true;
            }

            foreach (var item in Items)
            {
                if (Children.Contains(item))
                {
                    Children.Remove(item);
                    changed = true;
                }
            }

            if (changed)
                OnSceneChanged();
        }

        /// <summary>
        /// Pushes a scene even when there were no strokes.
        /// </summary>
        public void ClearStrokes()
        {
            Strokes.Clear();
            OnSceneChanged();
        }

	    private double DPI
	    {
	        get
	        {
	            if (_DPI <= 0)
	            {
                    // Reads the screen's horizontal DPI once through System.Drawing and caches it.
                    using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    {
                        _DPI = gfx.DpiX;
                    }
                }
                return _DPI;
            }
        }

        /// <summary>
        /// Static and shared by all canvases: one bitmap per pixel size and DPI, kept for the life
        /// of the process.
        /// </summary>
        private static List<RenderTargetBitmap> _RenderCache = new List<RenderTargetBitmap>();

        private static RenderTargetBitmap GetRenderTargetBitmap(int width, int height, double dpi)
        {
            RenderTargetBitmap cache = null;
            foreach (var bmp in _RenderCache)
            {
                if (bmp.PixelWidth == width && bmp.PixelHeight == height && bmp.DpiX == dpi)
                {
                    cache = bmp;
                    break;
                }
            }
            if (cache == null)
            {
                cache = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
                _RenderCache.Add(cache);
            }
            return cache;
        }

        public BitmapFrame Snapshot { get
            {
                double w = this.ActualWidth;
                double h = this.ActualHeight;
                if(w <= 0 || Double.IsNaN(w))
                {
                    w = SystemParameters.PrimaryScreenWidth;
                    h = SystemParameters.PrimaryScreenHeight;
                }
                // Converts device-independent size to pixels: a 1280 x 720 canvas at 144 DPI gives
                // 1920 x 1080; an unmeasured canvas uses the primary screen size.
                int width = (int)(w * DPI / 96);
                int height = (int)(h * DPI / 96);

                if (width == 0 || height == 0)
                    return null;

                try
                {
                    RenderTargetBitmap bmp = GetRenderTargetBitmap(width, height, DPI);
                    bmp.Render(this);

                    return BitmapFrame.Create(bmp);
                }
                catch
                {
                    // Rendering failures return null after forcing a collection.
                    GC.Collect();

                    return null;
                }
            } }

        public bool SaveSnapshot(string fpath)
        {
            BitmapFrame frame = Snapshot;
            if (frame == null)
                return false;

            // False when no snapshot could be taken; otherwise the result of SaveImage.
            return VelreVio.VelreVio.SaveImage(frame, fpath);
        }

        public void Undo()
        {
            // The scene is loaded without pushing, so moving through history does not add entries.
            Scene = Page.Undo();
        }

        public void Redo()
        {
            Scene = Page.Redo();
        }

        private void OnSceneChanged()
        {
            // Once the ink canvas scene changed, this will trigger the update of the page's data
            if (Page != null)
            {
                // Each push snapshots the current stroke collection and a fresh element list.
                Page.Push(new GraphicsScene(Strokes, Items));
            }
        }

        public static string GetPageImage(string pageId)
        {
            // Returns a cached full-size snapshot path only if CreateThumbnail has already written
            // one for this id.
            if (!String.IsNullOrEmpty(pageId))
            {
                string path = snapCachePath + "\\" + pageId + ".png";
                if(System.IO.File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        public ImageSource CreateThumbnail()
        {
            // Saves a full PNG and a 20 percent JPEG for the page, then reloads the JPEG as the
            // page thumbnail; if the snapshot fails, the existing thumbnail is returned; with no
            // page, the raw snapshot is returned.
            if (Page != null)
            {
                BitmapFrame bf = Snapshot;
                if (bf == null)
                    return Page.Thumbnail;

                string path = snapCachePath + "\\" + Page.Id + ".png";
                string tPath = snapCachePath + "\\" + Page.Id + "_thumbnail.jpg";

                VelreVio.VelreVio.SaveImage(bf, path);

                ScaleTransform st = new ScaleTransform(0.2, 0.2);
                TransformedBitmap scale = new TransformedBitmap(bf, st);
                if (VelreVio.VelreVio.SaveImage(BitmapFrame.Create(scale), tPath))
                {
                    Page.Thumbnail = VelreVio.VelreVio.LoadImage(tPath, 0, 0);
                }
                return Page.Thumbnail;
            }
            return Snapshot;
        }

        /// <summary>
        /// Largest rectangle with the given aspect that fits rc, centred: rc 100 x 100 with a 200 x
        /// 100 source gives 100 x 50 at y offset 25.
        /// </summary>
        public static Rect PutCenter(Rect rc, double width, double height)
        {
            double scale1 = rc.Width / width;
            double scale2 = rc.Height / height;
            double scale = Math.Min(scale1, scale2);

            double w = width * scale;
            double h = height * scale;
            double x = rc.Left + ((rc.Width - w) / 2);
            double y = rc.Top + ((rc.Height - h) / 2);

            return new Rect(x, y, w, h);
        }

        public void InsertImage(ImageSource imgSource, bool fill, bool select = false)
        {
            Image img = new Image();
            Children.Add(img);
            img.Source = imgSource;
            img.Stretch = System.Windows.Media.Stretch.Uniform;

            Rect rc;
            
            // fill stretches the frame to the whole canvas, or the primary screen if the canvas is
            // unmeasured; Stretch.Uniform keeps the picture's aspect inside it.
            if(fill)
            {
                double w = this.ActualWidth;
                double h = this.ActualHeight;
                if (w <= 0 || h <= 0 || Double.IsNaN(w) || Double.IsNaN(h))
                {
                    rc = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
                }
                else
                {
                    rc = new Rect(0, 0, ActualWidth, ActualHeight);
                }
            }
            else
            {
                double w = this.ActualWidth;
                double h = this.ActualHeight;
                if (w <= 0 || h <= 0 || Double.IsNaN(w) || Double.IsNaN(h))
                {
                    w = SystemParameters.PrimaryScreenWidth;
                    h = SystemParameters.PrimaryScreenHeight;
                }

                // An image smaller than the canvas in both dimensions is centred at its own size.
                if (imgSource.Width < w && imgSource.Height < h)
                {
                    rc = new Rect((w - imgSource.Width) / 2,
                        (h - imgSource.Height) / 2,
                        imgSource.Width, imgSource.Height);
                }
                else
                {
                    // Larger images fit a frame inset 10 from the top and 70 from the bottom: a
                    // 2000 x 1000 image on a 1000 x 800 canvas becomes 1000 x 500 at (0,120).
                    Rect rcDest = new Rect(0, 10, w, h - 80);
                    SelectBox.MakeRatio(rcDest.Width, rcDest.Height,
                            imgSource.Width, imgSource.Height, false);
                    rc = PutCenter(rcDest, imgSource.Width, imgSource.Height);
                }
            }


            System.Windows.Controls.InkCanvas.SetLeft(img, rc.Left);
            System.Windows.Controls.InkCanvas.SetTop(img, rc.Top);
            img.Width = rc.Width;
            img.Height = rc.Height;
            img.Visibility = Visibility.Visible;
            img.IsManipulationEnabled = false;

            OnSceneChanged();

            // The selection is shown before switching to cursor mode; entering cursor mode does
            // not hide it.
            if(select)
            {
                SelectBox.Show(GetItemBoundingRect(img), new ArrayList() { img });
                Mode = GraphicsCanvasMode.Mode_Cursor;
            }
        }

        public void InsertImage(string file, bool select = false)
        {
            // Loads the file through the VelreVio LoadImage helper and places it without fill.
            InsertImage(LoadImage(file, 0, 0), false, select);
        }

        public void InsertShape(Point pt)
        {
            // Creates a zero-size shape at the press point in ShapeElement; OnMouseMove sizes it
            // and OnMouseLeftButtonUp keeps or drops it.
            switch (ShapeType)
            {
                case "line":
                {
                    GraphicsPolygon line = new GraphicsPolygon();
                    line.Points = new PointCollection();
                    line.Stroke = new SolidColorBrush(DefaultDrawingAttributes.Color);
                    line.StrokeThickness = DefaultDrawingAttributes.Width;
                    line.Width = 0;
                    line.Height = 0;
                    System.Windows.Controls.InkCanvas.SetLeft(line, pt.X);
                    System.Windows.Controls.InkCanvas.SetTop(line, pt.Y);
                    ShapeElement = line;
                    Children.Add(ShapeElement);
                }
                break;

                case "rectangle":
                {
                    GraphicsPolygon rect = new GraphicsPolygon();
                    rect.Points = new PointCollection();
                    rect.Stroke = new SolidColorBrush(DefaultDrawingAttributes.Color);
                    // Rectangles use twice the pen width; lines and ellipses use the pen width.
                    rect.StrokeThickness = DefaultDrawingAttributes.Width * 2;
                    rect.Width = 0;
                    rect.Height = 0;
                    System.Windows.Controls.InkCanvas.SetLeft(rect, pt.X);
                    System.Windows.Controls.InkCanvas.SetTop(rect, pt.Y);
                    ShapeElement = rect;
                    Children.Add(ShapeElement);
                }
                break;

                case "ellipse":
                {
                    GraphicsEllipse ellipse = new GraphicsEllipse();
                    ellipse.Stroke = new SolidColorBrush(DefaultDrawingAttributes.Color);
                    ellipse.StrokeThickness = DefaultDrawingAttributes.Width;
                    ellipse.Width = 0;
                    ellipse.Height = 0;
                    System.Windows.Controls.InkCanvas.SetLeft(ellipse, pt.X);
                    System.Windows.Controls.InkCanvas.SetTop(ellipse, pt.Y);
                    ShapeElement = ellipse;
                    Children.Add(ShapeElement);
                }
                break;
            }
        }

        public void SetEmoji(ImageSource img)
        {
            // The image is consumed by the next left click in emoji mode, which then returns to
            // pencil.
            Mode = GraphicsCanvasMode.Mode_Emoji;
            _EmojiImage = img;
        }

        public bool Empty { get { 
                // The eraser pad and rubber band are not counted, so a canvas with only them is
                // empty.
                if (Strokes.Any() || Items.Any())
                    return false;

                return true;
            }
        }

        public void Zoom(double d)
        {
            // Acts only while a selection is visible.
            if (SelectBox.IsVisible)
                SelectBox.Scale(d);
        }

        public void Rotate90()
        {
            if (SelectBox.IsVisible)
                SelectBox.Rotate90();
        }

        public void SetImageFull()
        {
            // Only the first Image child is stretched to the canvas and moved to the origin; its
            // render transform is left as is.
            foreach (FrameworkElement fe in Items)
            {
                if (typeof(Image) == fe.GetType())
                {
                    fe.Width = this.ActualWidth;
                    fe.Height = this.ActualHeight;
                    System.Windows.Controls.InkCanvas.SetLeft(fe, 0);
                    System.Windows.Controls.InkCanvas.SetTop(fe, 0);
                    break;
                }
            }
        }

        public void DeepClear()
        {
            // Clearing the canvas pushes an empty scene when anything was there, before the page
            // itself is cleared.
            Clear();
            if (Page != null)
                Page.Clear();
        }
		public delegate void OnPlayFinishedDelegate();
		public OnPlayFinishedDelegate OnPlayFinished = new OnPlayFinishedDelegate(() => { });
		public void Play(JObject o)
        {
            // Any running playback is stopped first; a failure while building the playable
            // collection reports completion at once through OnPlayFinished.
            try {
                if (playtimer != null) {
                    playtimer.Stop();
                    playtimer = null;
                }
                InkPlayableCollection ipc = new InkPlayableCollection(this, o, VelreVio.VelreVio.GetTime());
                playtimer = new DispatcherTimer();
                playtimer.Interval = TimeSpan.FromMilliseconds(30);
                playtimer.Tick += Playtimer_Tick;
                // The collection travels on the timer's Tag so each tick can read its start time.
                playtimer.Tag = ipc;
                playtimer.Start();
             } catch { OnPlayFinished(); }
        }

        private DispatcherTimer playtimer;

        public void StopPlay()
        {
            // Stops ticking without calling OnPlayFinished; the timer stays referenced until the
            // next Play.
            if (playtimer != null) {
                playtimer.Stop();
            }
        }

        private void Playtimer_Tick(object sender, EventArgs e)
        {
            InkPlayableCollection ipc = (sender as DispatcherTimer).Tag as InkPlayableCollection;
            // Each tick passes the elapsed GetTime difference since the start and the 30 ms step;
            // true from the collection ends playback and notifies.
            if (ipc.Play(VelreVio.VelreVio.GetTime() - ipc.StartClock, 30)) {
                (sender as DispatcherTimer).Stop();
                playtimer = null;
                OnPlayFinished();
            }
        }
    }
}
