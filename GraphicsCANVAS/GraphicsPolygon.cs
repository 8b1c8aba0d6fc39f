/*
 * Draws a polygon or polyline from a point collection and can snap it to a square-bounded shape or
 * an axis-aligned line. The Points setter rebuilds the cached _polygonGeometry through
 * CacheDefiningGeometry, and both rendering and hit testing read that cache. While IsDone is
 * false, OnRender previews the snapped form without changing Points. Four or more points within
 * 10% of square are drawn scaled into a square with yellow diagonals, and a two-point line close
 * to horizontal or vertical is drawn straight. Setting IsDone to true applies the same snap to
 * Points and, in the square case, to Width and Height.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Media;

namespace GraphicsCANVAS
{
    public class GraphicsPolygon : System.Windows.Shapes.Shape
    {
        /// <summary>
        /// Registered without metadata, so the geometry is rebuilt only when the value is assigned
        /// through the Points property setter. A direct SetValue on PointsProperty leaves
        /// _polygonGeometry as it was.
        /// </summary>
        public static readonly DependencyProperty PointsProperty =
            DependencyProperty.Register("Points", typeof(PointCollection), typeof(GraphicsPolygon));
        /// <summary>
        /// FillRule is copied into the geometry only when CacheDefiningGeometry runs, so a later
        /// change shows up only after Points is next assigned.
        /// </summary>
        public static readonly DependencyProperty FillRuleProperty =
            DependencyProperty.Register("FillRule", typeof(FillRule), typeof(GraphicsPolygon),
            new FrameworkPropertyMetadata(FillRule.EvenOdd,
                FrameworkPropertyMetadataOptions.AffectsRender |
                FrameworkPropertyMetadataOptions.AffectsMeasure));


        public GraphicsPolygon()
        {
        }
        public PointCollection Points
        {
            get { return (PointCollection)GetValue(PointsProperty); }
            set
            {
                SetValue(PointsProperty, value);
                CacheDefiningGeometry();
            }
        }
        /// <summary>
        /// Copies points and maps each one from relative's coordinate space into this shape's. It
        /// then assigns the copy through Points so the geometry is rebuilt; the caller's collection
        /// is not modified.
        /// </summary>
        public void SetPoints(PointCollection points, UIElement relative)
        {
            var ptscollection = new PointCollection(points);
            for (int i = 0; i < ptscollection.Count; i++)
            {
                var pt = relative.TranslatePoint(ptscollection[i], this);
                ptscollection[i] = pt;
            }
            Points = ptscollection;
        }
        /// <summary>
        /// Gets / sets the value of the property.
        /// </summary>
        public FillRule FillRule
        {
            get { return (FillRule)GetValue(FillRuleProperty); }
            set { SetValue(FillRuleProperty, value); }
        }
        protected override Geometry DefiningGeometry
        {
            get { return _polygonGeometry; }
        }
        /// <summary>
        /// Uses the element's Width and Height, not the extent of the points. Returns false when
        /// Width is unset (NaN), infinite or zero, and passes when the sides differ by under 10% of
        /// Width, e.g. 100×92.
        /// </summary>
        public bool IsSimilar()
        {
            if (double.IsNaN(this.Width) || double.IsInfinity(Width) || this.Width == 0)
                return false;

            return Math.Abs(this.Width - this.Height) / this.Width < 0.1;
        }

        public bool IsDone
        {
            get { return _isDone; }
            set
            {
                _isDone = value;

                // Any exception raised in here, such as from Points being null, is discarded, and
                // _isDone keeps the value just assigned.
                try
                {
                    var pts = this.Points;

                    if (_isDone)
                    {
                        // Example: Width 100 and Height 95 give radius 95 and scale (0.95, 1), so
                        // point (100, 50) becomes (95, 50). The points then fit the 95×95 square
                        // that Width and Height are set to. Reassigning the same collection still
                        // reruns CacheDefiningGeometry through the setter.
                        if (IsSimilar() && pts.Count >= 4)
                        {
                            var radius = (this.Width < this.Height) ? this.Width : this.Height;

                            var scale = new Matrix();
                            scale.Scale(radius / Width, radius / Height);

                            for (int i = 0; i < pts.Count; i++)
                            {
                                pts[i] = Point.Multiply(pts[i], scale);
                            }
                            Points = pts;
                            this.Height = this.Width = radius;
                        }
                        else if (this.GetLineAngle() >= 0)
                        {
                            // Straightens a two-point line in place: for 90 the end point takes
                            // the start's X, for 0 it takes the start's Y.
                            int angle = GetLineAngle();
                            var pt0 = pts[0];
                            var pt1 = pts[1];

                            if (angle == 90)
                            {
                                pt1.X = pt0.X;
                            }
                            else
                            {
                                pt1.Y = pt0.Y;
                            }
                            pts[0] = pt0;
                            pts[1] = pt1;
                            this.Points = pts;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a snapping direction, not a measured angle: 90 for near-vertical, 0 for
        /// near-horizontal, and -1 otherwise or when there are not exactly two points. Near means
        /// the minor-to-major offset ratio is below 0.05, about 2.9 degrees; e.g. dx 100 and dy 4
        /// give 0.04 and return 0. Two equal points count as vertical because dx is checked first.
        /// </summary>
        private int GetLineAngle()
        {
            if (Points.Count != 2)
                return -1;

            var vect = Point.Subtract(Points[1], Points[0]);
            var dx = Math.Abs(vect.X);
            var dy = Math.Abs(vect.Y);
            if (dx == 0)
                return 90;

            if (dy == 0)
                return 0;

            if (dx > 0 && dy / dx < 0.05)
                return 0;

            if (dy > 0 && dx / dy < 0.05)
                return 90;

            return -1;
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Only null Points produce Geometry.Empty; an empty collection still gives a
            // PathGeometry and gets past this check.
            if (_polygonGeometry == Geometry.Empty)
            {
                return;
            }

            var pendash = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString("Yellow")), 1.0)
            {
                DashStyle = DashStyles.Dash,
            };

            if (IsSimilar() && !_isDone && Points.Count >= 4)
            {
                var radius = (this.Width < this.Height) ? this.Width : this.Height;
                var rc = new Rect(0, 0, radius, radius);
                var scale = new Matrix();
                scale.Scale(radius / Width, radius / Height);

                // The scale is assigned to the cached geometry itself. It therefore stays in
                // effect after this render, including for FillContains in HitTest, until Points is
                // reassigned.
                _polygonGeometry.Transform = new MatrixTransform(scale);
                drawingContext.DrawGeometry(Fill, GetPen(), _polygonGeometry);
                // The diagonals mark the target square at the shape's origin.
                drawingContext.DrawLine(pendash, rc.TopLeft, rc.BottomRight);
                drawingContext.DrawLine(pendash, rc.TopRight, rc.BottomLeft);
            }
            else if (!_isDone && GetLineAngle() >= 0)
            {
                // Draws only the straightened segment; the stored Points stay unchanged until
                // IsDone is set.
                int angle = GetLineAngle();
                var pt0 = Points[0];
                var pt1 = Points[1];

                if (angle == 90)
                {
                    pt1.X = pt0.X;
                    drawingContext.DrawLine(GetPen(), pt0, pt1);
                }
                else
                {
                    pt1.Y = pt0.Y;
                    drawingContext.DrawLine(GetPen(), pt0, pt1);
                }
            }
            else
            {
                drawingContext.DrawGeometry(Fill, GetPen(), _polygonGeometry);
            }
        }
        /// <summary>
        /// Distance from pt to the segment pt1–pt2. If dot products show pt projects before pt1 or
        /// past pt2, the distance to that end point is returned. Otherwise the result is the
        /// triangle's height, 2·area/|a|, with the area from Heron's formula. Example: segment
        /// (0,0)–(4,0) and pt (2,3) give sides 4, √13 and √13, area 6 and distance 3. A zero-length
        /// segment returns at the first test, and Math.Max absorbs small negative rounding results.
        /// </summary>
        public static double CalculateDistance(Point pt, Point pt1, Point pt2)
        {
            var a = Point.Subtract(pt2, pt1);
            var b = Point.Subtract(pt, pt1);
            var c = Point.Subtract(pt, pt2);
            if (Vector.Multiply(a, b) <= 0)
                return b.Length;
            if (Vector.Multiply(a, c) >= 0)
                return c.Length;
            var s = (a.Length + b.Length + c.Length) / 2;
            return Math.Sqrt(Math.Max(0, s * (s - a.Length) * (s - b.Length) * (s - c.Length))) * 2 / a.Length;
        }
        public bool HitTest(Point pt)
        {
            Point ptRelative = (this.Parent as UIElement).TranslatePoint(pt, this);

            // An unfilled polygon is hit within 6 units of any edge. A Width×Height box grown by 6
            // rejects far points first. The first point is then appended so the closing edge is
            // tested too, which requires at least one point.
            if (Fill == null)
            {
                var rc = new Rect(0, 0, this.Width, this.Height);
                rc.Inflate(6, 6);
                if (!rc.Contains(ptRelative))
                    return false;

                var points = new PointCollection(this.Points);
                points.Add(this.Points[0]);
                for (int i = 0; i < points.Count - 1; i++)
                {
                    if (CalculateDistance(ptRelative, points[i], points[i + 1]) < 6)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return (_polygonGeometry.FillContains(ptRelative));
            }
        }
        /// <summary>
        /// The same corner-mapped quadrilateral test as the ellipse uses, but run against the
        /// cached polygon geometry.
        /// </summary>
        public bool HitTest(Rect rc)
        {
            var ptRelativeEl = new Point[4];
            ptRelativeEl[0] = (this.Parent as UIElement).TranslatePoint(rc.TopLeft, this);
            ptRelativeEl[1] = (this.Parent as UIElement).TranslatePoint(rc.TopRight, this);
            ptRelativeEl[2] = (this.Parent as UIElement).TranslatePoint(rc.BottomRight, this);
            ptRelativeEl[3] = (this.Parent as UIElement).TranslatePoint(rc.BottomLeft, this);

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathFigure = new PathFigure();
            pathFigure.IsClosed = true;
            pathFigure.StartPoint = ptRelativeEl[0];
            LineSegment lineSegment = new LineSegment(ptRelativeEl[1], true);
            pathFigure.Segments.Add(lineSegment);
            lineSegment = new LineSegment(ptRelativeEl[2], true);
            pathFigure.Segments.Add(lineSegment);
            lineSegment = new LineSegment(ptRelativeEl[3], true);
            pathFigure.Segments.Add(lineSegment);
            pathGeometry.Figures.Add(pathFigure);

            if (Fill == null)
            {
                System.Windows.Media.IntersectionDetail detail = _polygonGeometry.FillContainsWithDetail(pathGeometry);
                return (detail == System.Windows.Media.IntersectionDetail.Intersects || detail == System.Windows.Media.IntersectionDetail.FullyInside);
            }
            else
            {
                return (_polygonGeometry.FillContainsWithDetail(pathGeometry) > System.Windows.Media.IntersectionDetail.Empty);
            }
        }
        private Pen GetPen()
        {
            return new Pen
            {
                Thickness = Math.Abs(StrokeThickness),
                Brush = Stroke,
                StartLineCap = StrokeStartLineCap,
                EndLineCap = StrokeEndLineCap,
                DashCap = StrokeDashCap,
                LineJoin = StrokeLineJoin,
                MiterLimit = StrokeMiterLimit,
            };
        }
        /// <summary>
        /// Builds one figure: the first point as the start, followed by a single stroked
        /// PolyLineSegment through the rest. The figure is closed only with three or more points,
        /// so two points stay an open line and one point gives a figure with no segments. Null
        /// Points give Geometry.Empty, which OnRender skips; an empty collection gives a figure at
        /// the default origin with no segments.
        /// </summary>
        internal void CacheDefiningGeometry()
        {
            var pts = this.Points;

            PathFigure pathFigure = new PathFigure();

            if (pts == null)
            {
                this._polygonGeometry = Geometry.Empty;
            }
            else
            {
                if (pts.Count > 0)
                {
                    pathFigure.StartPoint = pts[0];

                    if (pts.Count > 1)
                    {
                        Point[] copyOfPoints = new Point[pts.Count - 1];

                        for (int i = 1; i < pts.Count; i++)
                        {
                            copyOfPoints[i - 1] = pts[i];
                        }

                        pathFigure.Segments.Add(new PolyLineSegment(copyOfPoints, true /* is stroked */));
                    }

                    if (pts.Count >= 3)
                    {
                        pathFigure.IsClosed = true;
                    }
                }

                var pg = new PathGeometry();
                pg.Figures.Add(pathFigure);
                pg.FillRule = this.FillRule;
                this._polygonGeometry = pg;
            }
        }
        private bool _isDone = false;
        private Geometry _polygonGeometry = Geometry.Empty;
    }
}
