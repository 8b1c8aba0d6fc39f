/*
 * Draws an ellipse whose bounds come from layout and that can snap to a circle. ArrangeOverride
 * insets the arranged size by half the stroke, applies Stretch, and stores the result in _rect.
 * DefiningGeometry, OnRender and both HitTest overloads all read _rect, so nothing renders or hits
 * until an arrange or CacheDefiningGeometry has replaced the initial Rect.Empty. While the sides
 * of _rect are within 10% of each other, OnRender draws a circle, plus a yellow dashed guide until
 * IsDone is set. Setting IsDone to true makes the element's Width and Height equal.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace GraphicsCANVAS
{
    public sealed class GraphicsEllipse : System.Windows.Shapes.Shape
    {
        public GraphicsEllipse()
        {
        }
        static GraphicsEllipse()
        {
            // Stretch defaults to Fill for this type, so unless it is changed the ellipse fills
            // its whole arranged size.
            StretchProperty.OverrideMetadata(typeof(GraphicsEllipse), new FrameworkPropertyMetadata(Stretch.Fill));
        }
        public override Geometry RenderedGeometry
        {
            get { return DefiningGeometry; }
        }
        public override Transform GeometryTransform
        {
            get { return Transform.Identity; }
        }
        /// <summary>
        /// Asks only for a stroke-thick square unless Stretch is UniformToFill. In that case it
        /// asks for a square sized by the finite side when one side is unbounded, or by the larger
        /// side when both are bounded, e.g. 200×80 gives 200×200.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (Stretch == Stretch.UniformToFill)
            {
                double maxDimension = constraint.Width;
                double d2 = constraint.Height;
                if (double.IsInfinity(maxDimension) &&
                    double.IsInfinity(d2))
                {
                    return GetNaturalSize();
                }
                if (double.IsInfinity(maxDimension) ||
                    double.IsInfinity(d2))
                {
                    maxDimension = Math.Min(maxDimension, d2);
                }
                else
                {
                    maxDimension = Math.Max(maxDimension, d2);
                }
                return new Size(maxDimension, maxDimension);
            }
            else
            {
                return GetNaturalSize();
            }
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Example: finalSize 100×60 with StrokeThickness 4 gives _rect (2,2,96,56), keeping
            // the stroke inside the box. Uniform then makes it 56×56 and UniformToFill 96×96.
            // Stretch.None leaves a zero-size rect, which is not Rect.Empty, so a zero-size
            // geometry is still produced.
            double strokeThickness = GetStrokeThickness();
            double delta = strokeThickness / 2.0;
            _rect = new Rect(delta, delta, Math.Max(0.0, finalSize.Width - strokeThickness), Math.Max(0.0, finalSize.Height - strokeThickness));
            switch (Stretch)
            {
                case Stretch.None:
                    _rect.Width = _rect.Height = 0.0;
                    break;
                case Stretch.Uniform:
                    if (_rect.Width > _rect.Height)
                    {
                        _rect.Width = _rect.Height;
                    }
                    else
                    {
                        _rect.Height = _rect.Width;
                    }
                    break;
                case Stretch.UniformToFill:
                    if (_rect.Width < _rect.Height)
                    {
                        _rect.Width = _rect.Height;
                    }
                    else
                    {
                        _rect.Height = _rect.Width;
                    }
                    break;
            }
            return finalSize;
        }
        /// <summary>
        /// pt is in the parent's coordinates, so Parent must be a UIElement. An unfilled ellipse is
        /// hit near its outline using a 16-unit pen, whatever StrokeThickness is; a filled one is
        /// hit anywhere inside.
        /// </summary>
        public bool HitTest(Point pt)
        {
            Point ptRelative = (this.Parent as UIElement).TranslatePoint(pt, this);

            if (Fill == null)
            {
                return (DefiningGeometry.StrokeContains(this.GetPen(16), ptRelative));
            }
            else
            {
                return (DefiningGeometry.FillContains(ptRelative));
            }
        }
        /// <summary>
        /// Maps the four corners of rc from parent to local coordinates and joins them into a
        /// closed quadrilateral, so the test still holds if this shape is transformed relative to
        /// its parent. Filled ellipses accept any IntersectionDetail above Empty. Unfilled ones
        /// accept only Intersects or FullyInside, so the FullyContains result is rejected.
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
                System.Windows.Media.IntersectionDetail detail = DefiningGeometry.FillContainsWithDetail(pathGeometry);
                return (detail == System.Windows.Media.IntersectionDetail.Intersects || detail == System.Windows.Media.IntersectionDetail.FullyInside);
            }
            else
            {
                return (DefiningGeometry.FillContainsWithDetail(pathGeometry) > System.Windows.Media.IntersectionDetail.Empty);
            }
        }
        /// <summary>
        /// Copies the shape's stroke settings into a new Pen, taking the absolute value of the
        /// thickness.
        /// </summary>
        private Pen GetPen(double strokeThickness)
        {
            return new Pen
            {
                Thickness = Math.Abs(strokeThickness),
                Brush = Stroke,
                StartLineCap = StrokeStartLineCap,
                EndLineCap = StrokeEndLineCap,
                DashCap = StrokeDashCap,
                LineJoin = StrokeLineJoin,
                MiterLimit = StrokeMiterLimit,
            };
        }
        private double GetStrokeThickness()
        {
            return Math.Abs(StrokeThickness);
        }
        /// <summary>
        /// Builds a new EllipseGeometry from _rect on every read, or returns Geometry.Empty while
        /// _rect is still Rect.Empty.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get { return (_rect.IsEmpty) ? Geometry.Empty : new EllipseGeometry(_rect); }
        }
        /// <summary>
        /// True when the sides of _rect differ by less than 10% of the width: 100×95 gives 0.05 and
        /// passes, 100×85 gives 0.15 and fails. Rect.Empty has an infinite width, so the check
        /// returns false before any arrange.
        /// </summary>
        public bool IsSimilar()
        {
            if (double.IsNaN(_rect.Width) || double.IsInfinity(_rect.Width) || _rect.Width == 0)
                return false;

            return Math.Abs(_rect.Width - _rect.Height) / _rect.Width < 0.1;
        }

        public bool IsDone
        {
            get { return _isDone; }
            set
            {
                _isDone = value;

                // Changes the element's Width and Height properties, not _rect. Setting both to
                // the smaller one invalidates layout, and the next arrange rebuilds _rect as a
                // square.
                if (_isDone && IsSimilar())
                {
                    var radius = (this.Width < this.Height) ? this.Width : this.Height;
                    this.Height = this.Width = radius;
                }
            }
        }


        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn until ArrangeOverride or CacheDefiningGeometry has set _rect.
            if (_rect.IsEmpty)
            {
                return;
            }
            // Note that this how a shape paints itself by calling into DrawingContext.
            var pen = GetPen(StrokeThickness);
            // A near-circular rect is drawn as a circle whose diameter is its smaller side,
            // anchored at the top-left of _rect.
            if (IsSimilar())
            {
                var rd = (_rect.Width < _rect.Height) ? _rect.Width : _rect.Height;
                var rc = new Rect(_rect.X, _rect.Y, rd, rd);

                drawingContext.DrawGeometry(Fill, pen, new EllipseGeometry(rc));

                // Until IsDone is set, also draws a 1-unit yellow dashed square around the circle,
                // grown by twice StrokeThickness on every side, together with its two diagonals.
                if (!_isDone)
                {
                    var pendash = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString("Yellow")), 1.0)
                    {
                        DashStyle = DashStyles.Dash,
                    };
                    var rc1 = rc;
                    rc1.Inflate(StrokeThickness * 2, StrokeThickness * 2);

                    drawingContext.DrawRectangle(null, pendash, rc1);
                    drawingContext.DrawLine(pendash, rc1.TopLeft, rc1.BottomRight);
                    drawingContext.DrawLine(pendash, rc1.TopRight, rc1.BottomLeft);
                }
            }
            else
            {
                drawingContext.DrawGeometry(Fill, pen, new EllipseGeometry(_rect));
            }
        }
        /// <summary>
        /// Caches the bounds rect that is used in order to calculate the defining geometry of the rectangle
        /// </summary>
        internal void CacheDefiningGeometry()
        {
            // The zero-size rect at half the stroke thickness is not Rect.Empty, so
            // DefiningGeometry then returns a zero-size ellipse instead of Geometry.Empty.
            var strokeThickness = GetStrokeThickness() / 2;

            _rect = new Rect(strokeThickness, strokeThickness, 0, 0);
        }
        /// <summary>
        /// A square as wide as the stroke; MeasureOverride requests this size except in the bounded
        /// UniformToFill cases.
        /// </summary>
        internal Size GetNaturalSize()
        {
            double strokeThickness = GetStrokeThickness();
            return new Size(strokeThickness, strokeThickness);
        }

        internal Rect GetDefiningGeometryBounds()
        {
            return _rect;
        }
        internal int EffectiveValuesInitialSize
        {
            get
            {
                return 13;
            }
        }
        private bool _isDone = false;
        private Rect _rect = Rect.Empty;
    }
}
