/*
 * Replays recorded ink actions onto a GraphicsCanvas over time. InkPlayableCollection parses a
 * JSON recording into one InkPlayable per step, converting fractional coordinates and sizes to the
 * canvas's current pixel size. Its Play is then called repeatedly with a moving timestamp and a
 * window length delta, and each call forwards a shifted timestamp to every playable. Each playable
 * uses the base Play to decide whether its start has been reached and whether it has finished.
 * Stroke and erase steps consume the points whose timestamps fall in the current window, while
 * undo, redo and clear steps act once.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Media.Animation;
using System.Windows.Ink;

using System.Windows.Threading;

namespace GraphicsCANVAS
{
    /// <summary>
    /// A canvas point paired with the timestamp that playback windows are compared against.
    /// </summary>
    public class TPoint
    {
        // Properties...
        public Point pt;

        public long timeStamp;

        // Methods...
        public TPoint(Point pt, long timeStamp)
        {
            this.pt = pt;
            this.timeStamp = timeStamp;
        }
        public double X
        {
            get { return pt.X; }
            set { pt.X = value; }
        }
        public double Y
        {
            get { return pt.Y; }
            set { pt.Y = value; }
        }
    }
    /// <summary>
    /// Base for one timed step: _pts is its start timestamp and _duration its length. Only the
    /// point-carrying subclasses set _duration; the others complete themselves on their first
    /// active call.
    /// </summary>
    public class InkPlayable
    {
        public bool PlayCompleted = false;
        protected GraphicsCanvas _inkCanv;

        protected long _pts;
        protected long _duration;

        public InkPlayable(GraphicsCanvas inkCanv, long pts)
        {
            _inkCanv = inkCanv;
            _pts = pts;
        }
        /// <summary>
        /// Returns false when the step has already completed or its start lies beyond timestamp +
        /// delta. Once timestamp passes the end, PlayCompleted is set but true is still returned,
        /// so the subclass handles this last window; later calls return false. Example: _pts 1000,
        /// _duration 500, delta 100: timestamp 850 gives false, 900 gives true, and 1501 gives true
        /// and completes the step.
        /// </summary>
        public virtual bool Play(long timestamp, long delta)
        {
            if (PlayCompleted)
                return false;

            var end = _pts + _duration;
            var off = timestamp + delta;
            if (_pts > off)
            {
                // wait till a bit
                return false;
            }

            if (timestamp > end)
            {
                PlayCompleted = true;
            }

            return true;
        }
    }
    public class InkPlayableStroke: InkPlayable
    {
        List<TPoint> _points;
        PenStroke _stroke = null;
        DrawingAttributes _da;

        public InkPlayableStroke(GraphicsCanvas inkCanv, long pts, DrawingAttributes da, List<TPoint> points): base(inkCanv, pts)
        {
            _points = points;
            _da = da.Clone();

            long maxTS = 0;
            foreach (var pt in points)
            {
                maxTS = Math.Max(maxTS, pt.timeStamp);
            }
            // The duration runs from the step's start to its latest point timestamp, with the
            // maximum starting from 0.
            _duration = maxTS - _pts;
        }
        public override bool Play(long timestamp, long delta)
        {
            if (!base.Play(timestamp, delta))
                return false;

            // The first non-empty window creates the stroke and adds it to the canvas, and later
            // windows extend its StylusPoints. The stroke is added again if it is no longer in the
            // canvas's Strokes.
            var pts = GetPoints(timestamp, delta);
            if (pts.Any())
            {
                if (_stroke == null)
                {
                    _stroke = new PenStroke(pts, _da);
                    _inkCanv.Strokes.Add(_stroke);
                }
                else
                {
                    _stroke.StylusPoints.Add(pts);
                    if (!_inkCanv.Strokes.Contains(_stroke))
                    {
                        _inkCanv.Strokes.Add(_stroke);
                    }
                }

                return true;
            }
            // Returns true only when this window added points.
            return false;
        }
        /// <summary>
        /// Collects points in the half-open window [timestamp, timestamp + delta). The loop stops
        /// at the first point past the window, so _points must be in timestamp order. If timestamp
        /// advances by exactly delta per call, each point is collected once; a point exactly at the
        /// window end waits for the next call.
        /// </summary>
        private StylusPointCollection GetPoints(long timestamp, long delta)
        {
            var ptC = new StylusPointCollection();

            var off = timestamp + delta;
            foreach (var tpt in _points)
            {
                if (tpt.timeStamp >= timestamp && tpt.timeStamp < off)
                {
                    ptC.Add(new StylusPoint(tpt.X, tpt.Y));
                }
                else if (tpt.timeStamp > off)
                {
                    break;
                }
            }
            return ptC;
        }
    }
    public class InkPlayableErase: InkPlayable
    {
        List<TPoint> _points;
        int _size;
        bool _started = false;

        public InkPlayableErase(GraphicsCanvas inkCanv, long pts, double size, List<TPoint> points) : base(inkCanv, pts)
        {
            _points = points;
            // The eraser size is truncated to whole units, e.g. 12.8 becomes 12, and is used for
            // both width and height.
            _size = (int)size;

            long maxTS = 0;
            foreach (var pt in points)
            {
                maxTS = Math.Max(maxTS, pt.timeStamp);
            }
            _duration = maxTS - _pts;
        }
        public override bool Play(long timestamp, long delta)
        {
            if (!base.Play(timestamp, delta))
                return false;

            var pts = GetPoints(timestamp, delta);
            if (pts.Any())
            {
                // The eraser starts at the first point of the first non-empty window, and every
                // point, that first one included, is then passed to MoveEraser.
                if (!_started)
                {
                    _inkCanv.StartEraser(pts[0], _size, _size, false);
                    _started = true;
                }
                foreach (var pt in pts)
                {
                    _inkCanv.MoveEraser(pt);
                }
            }

            // EndEraser runs in the call that sets PlayCompleted; the base returns false on later
            // calls, so it runs once.
            if (PlayCompleted)
            {
                _inkCanv.EndEraser();
            }

            // Unlike the stroke step, returns true whenever the step is active, even if the window
            // held no points.
            return true;
        }
        private List<Point> GetPoints(long timestamp, long delta)
        {
            var ptC = new List<Point>();

            var off = timestamp + delta;
            foreach (var tpt in _points)
            {
                if (tpt.timeStamp >= timestamp && tpt.timeStamp < off)
                {
                    ptC.Add(new Point(tpt.X, tpt.Y));
                }
                else if (tpt.timeStamp > off)
                {
                    break;
                }
            }
            return ptC;
        }
    }
    /// <summary>
    /// Redo, Undo and Clear leave _duration at zero and mark themselves complete, so each acts
    /// once, on the first call whose window reaches its start.
    /// </summary>
    public class InkPlayableRedo : InkPlayable
    {
        public InkPlayableRedo(GraphicsCanvas inkCanv, long pts) : base(inkCanv, pts) { }
        public override bool Play(long timestamp, long delta)
        {
            if (!base.Play(timestamp, delta))
                return false;

            _inkCanv.Redo();
            PlayCompleted = true;

            return true;
        }
    }
    public class InkPlayableUndo : InkPlayable
    {
        public InkPlayableUndo(GraphicsCanvas inkCanv, long pts) : base(inkCanv, pts) { }
        public override bool Play(long timestamp, long delta)
        {
            if (!base.Play(timestamp, delta))
                return false;

            _inkCanv.Undo();
            PlayCompleted = true;

            return true;
        }
    }
    public class InkPlayableClear : InkPlayable
    {
        public InkPlayableClear(GraphicsCanvas inkCanv, long pts) : base(inkCanv, pts) { }
        public override bool Play(long timestamp, long delta)
        {
            if (!base.Play(timestamp, delta))
                return false;

            _inkCanv.ClearStrokes();
            PlayCompleted = true;

            return true;
        }
    }
    public class InkPlayableCollection
    {
        public long Pts;
        public long Duration;
        public long StartClock;

        List<InkPlayable> _playables = new List<InkPlayable>();

        /// <summary>
        /// Expects startPTS, duration and a steps array in which every step has action and pts.
        /// Draw and Erase steps also need size and points with x, y and pts. Fractions are
        /// multiplied by the canvas's ActualWidth and ActualHeight at this moment, so the canvas
        /// must already be laid out; size 0.01 on a 600-high canvas gives a 6-unit pen. Steps with
        /// any other action are skipped.
        /// </summary>
        public InkPlayableCollection(GraphicsCanvas inkCanv, Newtonsoft.Json.Linq.JObject o, long clock)
        {
            StartClock = clock;
            Pts = o["startPTS"].ToObject<long>();
            Duration = o["duration"].ToObject<long>();

            foreach (var step in o["steps"].ToObject<Newtonsoft.Json.Linq.JArray>())
            {
                var action = step["action"].ToObject<string>();
                var pts = step["pts"].ToObject<long>();
                if (action == "Draw")
                {
                    var da = inkCanv.DefaultDrawingAttributes.Clone();
                    var size = step["size"].ToObject<double>();
                    // Both pen dimensions scale by ActualHeight alone, so stroke thickness does
                    // not change with the canvas's aspect ratio.
                    da.Width = size * inkCanv.ActualHeight;
                    da.Height = size * inkCanv.ActualHeight;

                    var color = step["color"].ToObject<string>();
                    // The color string is parsed by ColorConverter, e.g. a named color or a hex
                    // value.
                    da.Color = (Color)ColorConverter.ConvertFromString(color);

                    var points = new List<TPoint>();
                    foreach (var tpt in step["points"].ToObject<Newtonsoft.Json.Linq.JArray>())
                    {
                        var x = tpt["x"].ToObject<double>();
                        var y = tpt["y"].ToObject<double>();
                        x = x * inkCanv.ActualWidth;
                        y = y * inkCanv.ActualHeight;
                        var ptTS = tpt["pts"].ToObject<long>();

                        var tp = new TPoint(new Point(x, y), ptTS);
                        points.Add(tp);
                    }

                    var playable = new InkPlayableStroke(inkCanv, pts, da, points);
                    _playables.Add(playable);
                }
                else if (action == "Erase")
                {
                    var size = step["size"].ToObject<double>();
                    size = size * inkCanv.ActualHeight;

                    var points = new List<TPoint>();
                    foreach (var tpt in step["points"].ToObject<Newtonsoft.Json.Linq.JArray>())
                    {
                        var x = tpt["x"].ToObject<double>();
                        var y = tpt["y"].ToObject<double>();
                        x = x * inkCanv.ActualWidth;
                        y = y * inkCanv.ActualHeight;
                        var ptTS = tpt["pts"].ToObject<long>();

                        var tp = new TPoint(new Point(x, y), ptTS);
                        points.Add(tp);
                    }

                    var playable = new InkPlayableErase(inkCanv, pts, size, points);
                    _playables.Add(playable);
                }
                else if (action == "Redo")
                {
                    var playable = new InkPlayableRedo(inkCanv, pts);
                    _playables.Add(playable);
                }
                else if (action == "Undo")
                {
                    var playable = new InkPlayableUndo(inkCanv, pts);
                    _playables.Add(playable);
                }
                else if (action == "Clear")
                {
                    var playable = new InkPlayableClear(inkCanv, pts);
                    _playables.Add(playable);
                }
            }

        }
        /// <summary>
        /// Adds Pts to the caller's timestamp to map playback time onto the steps' timestamps, then
        /// plays every step in parse order. An exception from one step is discarded so the others
        /// still run. Returns true once timestamp + Pts exceeds Duration; e.g. with Pts 5000 and
        /// Duration 8000, playback finishes at timestamp 3001.
        /// </summary>
        public bool Play(long timestamp, long delta)
        {
            var off = timestamp + Pts;
            foreach (var playable in _playables)
            {
                try
                {
                    playable.Play(off, delta);
                }
                catch { }
            }

            return off > Duration;
        }
    }
}
