/*
 * Builds one ink stroke from points that arrive over time. The first Append creates the Stroke
 * from the point collection and stamps it with a new id string under the fixed TouchGUID property
 * key, so strokes made here can be recognised later. Active records the time stamp of the latest
 * append, while TimeStamp keeps the one given at construction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Ink;

namespace GraphicsCANVAS
{
    public class TouchStroke
    {
        public static readonly string StrTouchGUID = "3B1EDC32-4A0B-45B5-B1A2-9BEA0D254BBF";
        public static Guid TouchGUID = Guid.Parse(StrTouchGUID);
        public string MyGuid;

        public StylusPointCollection StylusPoints { get; private set; }

        public int TimeStamp { get; private set; }

        int _Active;
        public int Active
        {
            get { return (_Active); }
            set
            {
                if (_Active != value)
                {
                    _Active = value;
                }
            }
        }

        string _style;
        DrawingAttributes _da;
        public TouchStroke(DrawingAttributes da, int timeStamp, string style="pencil")
        {
            TimeStamp = timeStamp;
            _da = da;
            _style = style;
            StylusPoints = new StylusPointCollection();
        }

        public Stroke Stroke { get; private set; }
        public void CreateStroke()
        {
            // Any style other than "pencil" gives a plain Stroke.
            if (_style == "pencil")
            {
                Stroke = new PenStroke(StylusPoints, _da);
            }
            else
            {
                Stroke = new Stroke(StylusPoints, _da);
            }
            // A new id string is made on each call, so calling this again gives the stroke a
            // different id.
            MyGuid = Guid.NewGuid().ToString();
            Stroke.AddPropertyData(TouchGUID, MyGuid);
        }
        /// <summary>
        /// This is true until the first Append adds a point.
        /// </summary>
        public bool Empty { get { return (StylusPoints.Any() == false); } }

        public void Append(Point pt, int timeStamp)
        {
            // Points are added before CreateStroke because a WPF Stroke cannot be built from an
            // empty point collection.
            StylusPoints.Add(new StylusPoint(pt.X, pt.Y));
            Active = timeStamp;
            if (Stroke == null)
            {
                CreateStroke();
            }
        }
        public void Append(StylusPointCollection points, int timeStamp)
        {
            // The collection's points are appended to this stroke's own collection, in the same
            // order as the single-point overload.
            StylusPoints.Add(points);
            Active = timeStamp;
            if (Stroke == null)
            {
                CreateStroke();
            }
        }
    }
}
