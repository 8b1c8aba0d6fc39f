/*
 * Draws an ink stroke as a filled outline that narrows to a point, in place of the default stylus
 * rendering. The stylus points become a centre line with repeated neighbours removed. Offset sides
 * are built pr away on each side of that line and narrow toward the end. The sides are joined into
 * one closed PathGeometry with a curved start cap. The geometry is rebuilt whenever the points
 * change or are replaced. DrawCore fills it with the stroke colour and outlines it with a round
 * pen of width penr.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Input;

namespace GraphicsCANVAS
{
    public class PenStroke : Stroke
    {
        Pen pen;
        SolidColorBrush br;
        PathGeometry pg;
        /// <summary>
        /// penr is the outline pen width and pr the half-width of the filled body. For example,
        /// Width 10 gives penr 4 and pr 3; pr plus half the pen (3 + 2) is 5, half of Width.
        /// </summary>
        double penr;
        double pr;   //万笔大小
        /// <summary>
        /// Number of final centre-line points over which a line longer than N narrows to zero.
        /// </summary>
        const int N = 10;

        public int Id { get; set; }

        private double _timeStamp;
        public double TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }

        private double _duration;
        public double Duration
        {
            get { return _duration; }
            set { _duration = Math.Max(value, 0.0f); }
        }

        /// <summary>
        /// line0 is the centre line without repeated neighbours; line1 and line2 are its two offset
        /// sides.
        /// </summary>
        List<Point> line0 = new List<Point>();
        List<Point> line1 = new List<Point>();
        List<Point> line2 = new List<Point>();

        /// <summary>
        /// Leaves penr and pr at 0 and builds no outline, so line0 stays empty and DrawCore uses
        /// base rendering until the points change.
        /// </summary>
        public PenStroke(StylusPointCollection stylusPoints)
            : base(stylusPoints)
        {
        }


        public PenStroke(StylusPointCollection stylusPoints, DrawingAttributes da)
            : base(stylusPoints, da)
        {            
            penr = Math.Max(1, da.Width * 0.4);
            pr = (DrawingAttributes.Width - penr) * 0.5;

            CreateStroke(stylusPoints);
        }


        private void AddPointToLine(List<Point> line, Point pt)
        {           
            // Equal neighbours would give a zero direction vector in CreateStroke, which cannot be
            // normalised, so a repeat of the last point is skipped.
            if (line.Count > 0)
            {
                if (pt != line[line.Count - 1])
                    line.Add(pt);              
            }
            else
            {
                line.Add(pt);
            }
        }



        private void CreateStroke(StylusPointCollection spc)
        {
            line0.Clear();
            line1.Clear();
            line2.Clear();

            foreach (StylusPoint sp in spc)
            {
                Point pt = sp.ToPoint();
                AddPointToLine(line0, pt);
            }

            int count = line0.Count;
            for (int i = 0; i < count-1; i++)
            {
                //计算出中线上每点左/右n边平行线上的点
                Point pt = line0[i];
                Vector v0 = Point.Subtract(line0[i + 1], pt);
                v0.Normalize();
                Matrix r1 = Matrix.Identity, r2 = Matrix.Identity;
                r1.Rotate(90);
                r2.Rotate(-90);

                Vector vt = v0 * r1;
                Vector vb = v0 * r2;

                // Long lines keep full width and shrink only over the last N points: with 20
                // points, i = 15 gives pr*4/10 and i = 18 gives pr*1/10. Shorter lines narrow over
                // their whole length, e.g. 5 points give pr*4/5 at i = 0.
                if (count > N)
                {
                    double pr0 = pr;
                    if (i >= count - N)
                        pr0 = pr * (count - i - 1) / N;

                    Point pt1 = pt + pr0 * vt;
                    Point pt2 = pt + pr0 * vb;
                    line1.Add(pt1);
                    line2.Add(pt2);
                }
                else
                {
                    double pr0 = pr * (count - i - 1) / count;

                    Point pt1 = pt + pr0 * vt;
                    Point pt2 = pt + pr0 * vb;
                    line1.Add(pt1);
                    line2.Add(pt2);
                }
            }

            // line1 ends at the centre line's last point, forming the tip. line2 is reversed so
            // that appending it to line1 walks back along the other side.
            line1.Add(line0[line0.Count - 1]);
            line2.Reverse();                    
            pg = CreateRegion(line1, line2);
        }



        private PathGeometry CreateRegion(List<Point> l1, List<Point> l2)
        {            
            List<Point> l = new List<Point>(l1);
            l.AddRange(l2);
                        
            PathGeometry pg = new PathGeometry();
            PathFigure pf = new PathFigure();
            pf.IsClosed = true;

            pf.StartPoint = l[0];
            if (DrawingAttributes.FitToCurve)
                CreateBezier(pf, l);
            else
            {
                for (int i = 1; i < l.Count; i++)
                {
                    LineSegment seg = new LineSegment(l[i], true);
                    pf.Segments.Add(seg);
                }
            }

            // Adds a rounded start cap: ps1 lies pr behind the first point and ps2 is pushed pr/2
            // sideways. The curve runs from the end of the reversed line2 back to line1[0], with
            // ps2 as both control points.
            if (line0.Count > 2)
            {
                Vector vp = Point.Subtract(line0[0], line0[1]);
                vp.Normalize();                
                Point ps1 = line0[0] + vp * pr;

                Matrix rm = Matrix.Identity;
                rm.Rotate(-90);
                Vector vm = vp * rm;

                Point ps2 = ps1 + vm * pr * 0.5;                
                BezierSegment seg = new BezierSegment(ps2, ps2, line1[0], true);
                pf.Segments.Add(seg);
            }

            // Nonzero keeps areas filled where the outline crosses itself.
            pg.FillRule = FillRule.Nonzero;
            pg.Figures.Add(pf);
                        
            return pg;
        }



        private void CreateBezier(PathFigure pf, List<Point> line)
        {
            // Each segment uses a vertex as its control point and ends at the midpoint to the next
            // vertex, so the curve rounds off every corner.
            for (int i = 1; i < line.Count; i++)
            {
                Point p1 = line[i - 1];
                Point p2 = line[i];
                Point pm = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                pf.Segments.Add(new QuadraticBezierSegment(p1, pm, true));
            }
        }




        /// <summary>
        /// Rebuilds the outline so the geometry follows edits to the points; the replaced case
        /// reads the new collection from the event.
        /// </summary>
        protected override void OnStylusPointsChanged(EventArgs e)
        {
            base.OnStylusPointsChanged(e);
            CreateStroke(this.StylusPoints);
        }




        protected override void OnStylusPointsReplaced(StylusPointsReplacedEventArgs e)
        {
            base.OnStylusPointsReplaced(e);
            CreateStroke(e.NewStylusPoints);
        }




        protected override void DrawCore(DrawingContext drawingContext,
           DrawingAttributes drawingAttributes)
        {
            // With fewer than four distinct points, the default stroke rendering is used instead.
            if (line0.Count < 4)
            {
                base.DrawCore(drawingContext, drawingAttributes);
                return;
            }

            // The cached brush is rebuilt on a colour change, and the pen is cleared too because
            // it was made with the old brush.
            if (br == null || br.Color != drawingAttributes.Color)
            {
                br = new SolidColorBrush(drawingAttributes.Color);
                pen = null;
            }

            if (pen == null)
            {
                pen = new Pen(br, penr);
                pen.StartLineCap = PenLineCap.Round;
                pen.EndLineCap = PenLineCap.Round;
                pen.LineJoin = PenLineJoin.Round;
            }

            if (pg != null)
                drawingContext.DrawGeometry(br, pen, pg);
        }
    }

 




}
