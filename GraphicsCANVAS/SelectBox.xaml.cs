/*
 * A selection overlay placed on a Canvas around the selected items, with a content rect (the
 * items' area) inside a larger bound rect that leaves room for handles and a toolbar. Dragging the
 * content moves the items through GCanv.Translate. Corner handles scale them through GCanv.Scale
 * while keeping the aspect ratio, and the rotate handle turns them through GCanv.Rotate. Each
 * mouse gesture stores a BoxState at press and updates moveState on every move, so changes go to
 * the items one move at a time. Touch manipulation applies matrices, copy mode drags clones
 * instead of the originals, and delete removes the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GraphicsCANVAS
{
    /// <summary>
    /// Snapshot of the bound rectangle and the pointer position (taken relative to the root
    /// element) at press, then updated on each move.
    /// </summary>
    public struct BoxState
    {
        public Rect boundRc;
        public Point pt;
    }

    /// <summary>
    /// selectbox.xaml 的交互逻辑
    /// </summary>
    public partial class SelectBox : UserControl
    {     
        /// <summary>
        /// Margins from content to bound: boxR on left and right, 5*handleH (40) above, and
        /// 2*handleH + toolbarH (56) below.
        /// </summary>
        public const double boxR = 16.0f;
        public const double handleH = 8.0f;
        public const double toolbarH = 40.0f;

        bool isDragging;
        bool isScaling;
        bool isRotating;
        public GraphicsCanvas GCanv { private get; set; }
        /// <summary>
        /// The items acted on by move, scale, rotate and delete. Show replaces it with a copy of
        /// the given list.
        /// </summary>
        public ArrayList selectedItems = new ArrayList();

        BoxState downState;
        BoxState moveState;

        /// <summary>
        /// In clone mode a drag moves freshly made clones, and the box stays around the originals.
        /// </summary>
        bool isClone;
        public ArrayList cloneItems;

        public SelectBox()
        {
            InitializeComponent();
            contentBox.Cursor = Cursors.None;
            roate.Cursor = Cursors.Cross;
            // Any other language keeps the button text from the XAML.
            if (GraphicsCanvas.Language == "en-US")
            {
                BtnCopy.Content = "Copy";
                BtnDel.Content = "Delete";
            }
            else if (GraphicsCanvas.Language == "zh-TW")
            {
                BtnCopy.Content = "複製";
                BtnDel.Content = "刪除";
            }

            /// 設置顏色
            SolidColorBrush deColor = this.FindResource("DefaultSColor") as SolidColorBrush;
            // UIStyle 1 to 3 set the colour of the DefaultSColor brush; other values keep it as
            // defined.
            if (GraphicsCanvas.UIStyle == 1)
            {
                deColor.Color = (Color)ColorConverter.ConvertFromString("#29B8A4");
            }
            else if (GraphicsCanvas.UIStyle == 2)
            {
                deColor.Color = (Color)ColorConverter.ConvertFromString("#185FFF");
            }
            else if (GraphicsCanvas.UIStyle == 3)
            {
                deColor.Color = (Color)ColorConverter.ConvertFromString("#DE6F6F");
            }
        }


        public void Show(bool bShow)
        {
            if (bShow)
                this.Visibility = Visibility.Visible;
            else
                this.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// The Transform* helpers convert between content and bound values. For example, content at
        /// (200,300) sized 100x50 maps to bound (184,260) sized 132x146, and passing false reverses
        /// this.
        /// </summary>
        double TransformWidth(double w, bool fromContentToBound)
        {
            if (fromContentToBound)
                return w + boxR * 2;
            else
                return w - boxR * 2;
        }

        double TransformHeight(double h, bool fromContentToBound)
        {
            if (fromContentToBound)
                return h + handleH * 6 + handleH + toolbarH;
            else
                return h - handleH * 6 - handleH - toolbarH;
        }

        double TransformLeft(double l, bool fromContentToBound)
        {
            if (fromContentToBound)
                return l - boxR;
            else
                return l + boxR;
        }

        double TransformTop(double t, bool fromContentToBound)
        {
            if (fromContentToBound)
                return t - handleH * 4 - handleH;
            else
                return t + handleH * 4 + handleH;
        }



        void SetContentRect(Rect rc)
        {
            // The bound size never goes below 72 x 64, so a tiny selection still gets a usable
            // box; SetBoundRect applies the same minimums.
            Width = Math.Max(TransformWidth(rc.Width, true), boxR * 2 + handleH * 5);
            Height = Math.Max(TransformHeight(rc.Height, true), handleH * 6 + handleH * 2);
            double x = TransformLeft(rc.Left, true);
            double y = TransformTop(rc.Top, true);
            Canvas.SetLeft(this, x);
            Canvas.SetTop(this, y);
        }

        Rect GetContentRect()
        {
            double x = TransformLeft(Canvas.GetLeft(this), false);
            double y = TransformTop(Canvas.GetTop(this), false);
            double w = TransformWidth(Width, false);
            double h = TransformHeight(Height, false);
            return new Rect(x, y, w, h);
        }


        Rect GetContentRect(Rect rc)
        {
            return new Rect(
                TransformLeft(rc.Left, false),
                TransformTop(rc.Top, false),
                TransformWidth(rc.Width, false),
                TransformHeight(rc.Height, false));
        }



        void SetBoundRect(Rect rc)
        {
            Canvas.SetLeft(this, rc.Left);
            Canvas.SetTop(this, rc.Top);
            Width = Math.Max(rc.Width, boxR * 2 + handleH * 5);
            Height = Math.Max(rc.Height, handleH * 6 + handleH * 2);
        }

        Rect GetBoundRect()
        {
            return new Rect(Canvas.GetLeft(this), Canvas.GetTop(this), Width, Height);
        }

        Rect GetBoundRect(Rect rc)
        {
            return new Rect(
              TransformLeft(rc.Left, true),
              TransformTop(rc.Top, true),
              TransformWidth(rc.Width, true),
              TransformHeight(rc.Height, true));
        }   


        void ResetFlags()
        {
            isDragging = false;
            isScaling = false;
            isRotating = false;
            Opacity = 1.0f;
        }

        /// <summary>
        /// Turns copy mode off, places the box around rc and keeps a shallow copy of a, so later
        /// changes to a do not reach selectedItems.
        /// </summary>
        public void Show(Rect rc, ArrayList a)
        {
            BtnCopy.IsChecked = false;
            isClone = false;
            contentBox.IsManipulationEnabled = !isClone;

            SetContentRect(rc);
            Show(true);
            selectedItems.Clear();
            selectedItems = (ArrayList)a.Clone();
            isDragging = isScaling = false;
        }


        /// <summary>
        /// content box
        /// </summary>
        private void contentBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on the content starts a move. Mouse capture keeps move events arriving after
            // the pointer leaves the box. In clone mode the clones are made once, here.
            ResetFlags();
            isDragging = true;
            downState.pt = e.GetPosition(null);
            downState.boundRc = GetBoundRect();
            moveState = downState;

            if (isClone)
            {
                cloneItems = GCanv.CloneItems(selectedItems);
            }

            e.Handled = true;
            e.MouseDevice.Capture(contentBox);
        }

        private void contentBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ResetFlags();
            e.Handled = true;            
            e.MouseDevice.Capture(null);
        }

        private void contentBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point pt = e.GetPosition(null);
                    // Deltas are measured from the previous move, not the press, because Translate
                    // adds to items that have already been moved.
                    double dx = pt.X - moveState.pt.X, dy = pt.Y - moveState.pt.Y;
                    moveState.boundRc.Offset(dx, dy);
                    moveState.pt = pt;

                    // In clone mode only the clones move and the box is not repositioned.
                    if (isClone)
                        GCanv.Translate(cloneItems, dx, dy);
                    else
                    {
                        SetBoundRect(moveState.boundRc);                        
                        GCanv.Translate(selectedItems, dx, dy);
                    }                                  
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// scale corner
        /// </summary>
        private void sizeCorner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This snapshot is the fixed reference for the whole corner drag.
            ResetFlags();

            Point pt = e.GetPosition(null);
            downState.pt = pt;
            downState.boundRc = GetBoundRect();
            moveState = downState;

            e.MouseDevice.Capture(sender as IInputElement);
            isScaling = true;            
            e.Handled = true;
        }

        private void sizeCorner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {            
            ResetFlags();
            e.MouseDevice.Capture(null);
            e.Handled = true;
        }



        /// <summary>
        /// Scales width x height by one factor to cover the bound size (large) or fit inside it.
        /// For example, bound 200x100 on 100x100 gives ratios 2 and 1, so 200x200 when large and
        /// 100x100 otherwise.
        /// </summary>
        static public Size MakeRatio(double boundWidth, double boundHeight, double width, double height, bool large = true)        {
            double rw, rh;
            rw = boundWidth / width;
            rh = boundHeight / height;
            double ratio = large ? Math.Max(rw, rh) : Math.Min(rw, rh);
            return new Size(width * ratio, height * ratio);
        }


        private void sizeCorner_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isScaling)
                return;

            Point pt = e.GetPosition(null);            

            // Each corner grows when dragged outward from the press point. It scales about the
            // opposite content corner as it was at press, so that corner stays put.
            if (sender == lt)
            {
                double dx = downState.pt.X - pt.X, dy = downState.pt.Y - pt.Y;
                double w = Math.Max(downState.boundRc.Width + dx, 10);
                double h = Math.Max(downState.boundRc.Height + dy, 10);

                Rect rc = GetContentRect(downState.boundRc);
                // The bound size is kept at least TransformWidth(10) x TransformHeight(10), i.e.
                // 42 x 106, which is 10 x 10 of content.
                w = Math.Max(w, TransformWidth(10, true));
                h = Math.Max(h, TransformHeight(10, true));
                Size sz = MakeRatio(TransformWidth(w, false),
                           TransformHeight(h, false), rc.Width, rc.Height, true);
                w = TransformWidth(sz.Width, true);
                h = TransformHeight(sz.Height, true);
                // The factor divides by the size from the previous move because the items were
                // already scaled then; the first move divides by the size at press.
                GCanv.Scale(selectedItems,
                    GetContentRect(downState.boundRc).BottomRight,
                    TransformWidth(w, false) / TransformWidth(moveState.boundRc.Width, false),
                    TransformHeight(h, false) / TransformHeight(moveState.boundRc.Height, false));
                // Moving X and Y by the new size keeps the right and bottom edges at their place
                // at press.
                moveState.boundRc.X = downState.boundRc.Right - w;
                moveState.boundRc.Y = downState.boundRc.Bottom - h;
                moveState.boundRc.Width = w;
                moveState.boundRc.Height = h;                
            }
            else if (sender == lb)
            {

                double dx = downState.pt.X - pt.X, dy = pt.Y - downState.pt.Y;
                double w = downState.boundRc.Width + dx;
                double h = downState.boundRc.Height + dy;
                Rect rc = GetContentRect(downState.boundRc);
                w = Math.Max(w, TransformWidth(10, true));
                h = Math.Max(h, TransformHeight(10, true));
                Size sz = MakeRatio(TransformWidth(w, false),
                           TransformHeight(h, false), rc.Width, rc.Height, true);
                w = TransformWidth(sz.Width, true);
                h = TransformHeight(sz.Height, true);
                GCanv.Scale(selectedItems, GetContentRect(downState.boundRc).TopRight,
                    TransformWidth(w, false) / TransformWidth(moveState.boundRc.Width, false),
                    TransformHeight(h, false) / TransformHeight(moveState.boundRc.Height, false));
                // Only X moves, so the right and top edges stay fixed.
                moveState.boundRc.X = downState.boundRc.Right - w;
                moveState.boundRc.Width = w;
                moveState.boundRc.Height = h;                
            }
            else if (sender == rt)
            {
                double dx = pt.X - downState.pt.X, dy = downState.pt.Y - pt.Y;
                double w = downState.boundRc.Width + dx;
                double h = downState.boundRc.Height + dy;
                Rect rc = GetContentRect(downState.boundRc);
                w = Math.Max(w, TransformWidth(10, true));
                h = Math.Max(h, TransformHeight(10, true));
                Size sz = MakeRatio(TransformWidth(w, false),
                           TransformHeight(h, false), rc.Width, rc.Height, true);
                w = TransformWidth(sz.Width, true);
                h = TransformHeight(sz.Height, true);
                GCanv.Scale(selectedItems, GetContentRect(downState.boundRc).BottomLeft,
                     TransformWidth(w, false) / TransformWidth(moveState.boundRc.Width, false),
                     TransformHeight(h, false) / TransformHeight(moveState.boundRc.Height, false));

                // Only Y moves, so the left and bottom edges stay fixed.
                moveState.boundRc.Y = downState.boundRc.Bottom - h;
                moveState.boundRc.Width = w;
                moveState.boundRc.Height = h;
            }
            else if (sender == rb)
            {
                double dx = pt.X - downState.pt.X, dy = pt.Y - downState.pt.Y;
                double w = downState.boundRc.Width + dx;
                double h = downState.boundRc.Height + dy;
                Rect rc = GetContentRect(downState.boundRc);
                w = Math.Max(w, TransformWidth(10, true));
                h = Math.Max(h, TransformHeight(10, true));
                // The larger stretch wins, so the content aspect is kept. For example, dragging by
                // +68, 0 on content 100x50 asks for 168x50, giving ratio 1.68 and a result of
                // 168x84 (bound 200x180).
                Size sz = MakeRatio(TransformWidth(w, false),
                           TransformHeight(h, false), rc.Width, rc.Height, true);
                w = TransformWidth(sz.Width, true);
                h = TransformHeight(sz.Height, true);
                GCanv.Scale(selectedItems, GetContentRect(downState.boundRc).TopLeft,
                    TransformWidth(w, false) / TransformWidth(moveState.boundRc.Width, false),
                    TransformHeight(h, false) / TransformHeight(moveState.boundRc.Height, false));
                // Left and top stay fixed; only the size changes.
                moveState.boundRc.Width = w;
                moveState.boundRc.Height = h;
            }

            // Any other sender leaves moveState as it was and just reapplies it.
            SetBoundRect(moveState.boundRc);
            moveState.pt = pt;

            e.Handled = true;
        }



        /// <summary>
        /// Scales about the content centre, clamping the shorter side to 48..8192 and deriving the
        /// other side to keep the aspect. For example, 200x100 with d = 0.3 gives 60x30, which
        /// becomes 96x48 with factor 0.48.
        /// </summary>
        public void Scale(double d)
        {
            Rect rc = GetContentRect();
            double w = rc.Width * d, h = rc.Height * d, w1, h1;

            if (rc.Width > rc.Height)
            {
                h1 = Math.Min(Math.Max(48, h), 8192);
                w1 = h1 * w / h;
            }
            else
            {
                w1 = Math.Min(Math.Max(48, w), 8192);
                h1 = w1 * h / w;
            }

            Point center = new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
            double factor = w1 / rc.Width;
            SetContentRect(new Rect(center.X - w1 / 2, center.Y - h1 / 2, w1, h1));
            GCanv.Scale(selectedItems, center, factor, factor);
        }



        /// <summary>
        /// Swaps width and height about the same centre to match items turned by 90 degrees.
        /// </summary>
        public void Rotate90()
        {
            Rect rc = GetContentRect();
            Point center = new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
            SetContentRect(new Rect(center.X - rc.Height / 2, center.Y - rc.Width / 2, rc.Height, rc.Width));
            GCanv.Rotate(selectedItems, center, 90);
        }






        /// <summary>
        /// rotate handle
        /// </summary>
        private void roate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {                  
            // While rotating, the box is invisible and the toolbar collapsed; release refits the
            // box to the bounds of the rotated items.
            ResetFlags();
            Point pt = e.GetPosition(null);
            downState.pt = pt;
            downState.boundRc = GetBoundRect();
            moveState = downState;

            isRotating = true;
            e.MouseDevice.Capture(sender as IInputElement);
            e.Handled = true;
            Opacity = 0.0f;

            ToolbarBD.Visibility = Visibility.Collapsed;
        }




        private void roate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.MouseDevice.Capture(null);

            if (isRotating)
            {
                Rect rc = GCanv.GetBounds(selectedItems);
                SetContentRect(rc);
            }
            ResetFlags();

            ToolbarBD.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        private void roate_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isRotating)
                return;

            Point pt = e.GetPosition(null);

            // The centre comes from the press snapshot, so it does not drift during the drag.
            Rect rc = GetContentRect(downState.boundRc);
            Point center = new Point((rc.Left + rc.Right) / 2, (rc.Top + rc.Bottom) / 2);

            Point p1 = moveState.pt;
            Vector v1 = new Vector(p1.X - center.X, p1.Y - center.Y);
            Vector v2 = new Vector(pt.X - center.X, pt.Y - center.Y);

            // Skips a pointer on the centre, where the angle is undefined and the cosine would
            // divide by zero.
            if (v1.Length == 0 || v2.Length == 0)
                return;

            double cos = (v1.X * v2.X + v1.Y * v2.Y) / (v1.Length * v2.Length);
            // Rounding can push the cosine just outside [-1, 1], where Acos returns NaN.
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            double angle = Math.Acos(cos) * 180 / Math.PI;
            // The sign of the cross product gives the direction. For example, v1 = (1,0) and v2 =
            // (0,1) give cos 0, 90 degrees and a positive cross product, so +90; the mirrored move
            // gives -90.
            if (v1.X * v2.Y < v1.Y * v2.X)
                angle = -angle;

            // Each move rotates only by the angle since the previous move.
            GCanv.Rotate(selectedItems, center, angle);
            moveState.pt = pt;
        }


        private void UserControl_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            var delta = e.DeltaManipulation;

            Rect rc = GetContentRect();
            Point center = new Point((rc.Left + rc.Right) / 2, (rc.Top + rc.Bottom) / 2);

            // Scaling about the content centre comes before the translation. Strokes take the
            // whole matrix, other items take its parts, and the box takes the transformed rect.
            Matrix matrix = new Matrix();
            matrix.ScaleAt(delta.Scale.X, delta.Scale.Y, center.X, center.Y);
            matrix.Translate(e.DeltaManipulation.Translation.X, e.DeltaManipulation.Translation.Y);

            GCanv.StrokesAppendMatrix(selectedItems, matrix);
            GCanv.ItemsAppendMatrix(selectedItems, center, delta.Scale.X, delta.Scale.Y, e.DeltaManipulation.Translation.X, e.DeltaManipulation.Translation.Y);

            SetContentRect(Rect.Transform(rc, matrix));
        }

        private void UserControl_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
        }

        private void UserControl_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Deltas are reported in GCanv's coordinates; in clone mode no manipulation is
            // accepted.
            e.ManipulationContainer = GCanv;
            if(isClone)
            {
                e.Mode = ManipulationModes.None;
            }
            else
            {
                e.Mode = ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Scale;
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {            
            // Copy is a toggle: while it is checked, touch manipulation of the content is off and
            // a mouse drag makes clones.
            isClone = BtnCopy.IsChecked.GetValueOrDefault();
            contentBox.IsManipulationEnabled = !isClone;
        }

        private void BtnDel_Click(object sender, RoutedEventArgs e)
        {
            // Hides the box after deletion; selectedItems keeps its entries until the next Show.
            GCanv.DeleteItems(selectedItems);
            this.Visibility = Visibility.Collapsed;
        }
    }




}
