/*
 * Builds a WPF whiteboard window in which a GraphicsCanvas and its SelectBox, linked to each
 * other, sit stacked in a grid. A row of buttons above them switches the canvas mode or shape
 * type, or calls undo, redo and clear. Everything is created in Main and then handed to
 * Application.Run.
 */
using GraphicsCANVAS;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Whiteboard
{
    /// <summary>
    /// 白板示例: 窗口承载 GraphicsCanvas 和 SelectBox, 一排按钮切换模式和形状, 撤销, 重做, 清空
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            GraphicsCanvas canvas = new GraphicsCanvas();
            SelectBox box = new SelectBox();
            canvas.SelectBox = box;
            box.GCanv = canvas;
            canvas.Page = new GraphicsPage();
            box.Show(false);

            // SelectBox 通过 Canvas.Left/Top 定位, 放在覆盖于白板之上的 Canvas 中
            Canvas overlay = new Canvas();
            overlay.Children.Add(box);
            Grid board = new Grid();
            board.Children.Add(canvas);
            // The overlay is added after the canvas, so it is drawn above it in the Grid.
            board.Children.Add(overlay);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Action<string, Action> add = (text, click) =>
            {
                Button b = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
                b.Click += (s, e) => click();
                buttons.Children.Add(b);
            };
            add("Select", () => canvas.Mode = GraphicsCanvasMode.Mode_Cursor);
            add("Pencil", () => canvas.Mode = GraphicsCanvasMode.Mode_Pencil);
            add("Marker", () => canvas.Mode = GraphicsCanvasMode.Mode_Marker);
            add("Laser", () => canvas.Mode = GraphicsCanvasMode.Mode_Laser);
            add("Eraser", () => canvas.Mode = GraphicsCanvasMode.Mode_Eraser);
            foreach (string shape in new[] { "line", "rectangle", "ellipse" })
            {
                // Each foreach iteration captures its own shape variable, so each button sets its
                // own shape type before switching to shape mode.
                add(shape, () =>
                {
                    canvas.ShapeType = shape;
                    canvas.Mode = GraphicsCanvasMode.Mode_Shape;
                });
            }
            add("Undo", canvas.Undo);
            add("Redo", canvas.Redo);
            add("Clear", canvas.DeepClear);

            DockPanel root = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Top);
            root.Children.Add(buttons);
            // As the last child, the board fills the space left under the buttons.
            root.Children.Add(board);
            Window window = new Window { Title = "Whiteboard", Width = 1024, Height = 720, Content = root };
            new Application().Run(window);
        }
    }
}
