/*
 * A WPF Border drawn as a half-transparent white box with a one-pixel gray outline, giving the
 * eraser its visible shape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GraphicsCANVAS
{
    /// <summary>
    /// 橡皮擦的外观, 跟随指针
    /// </summary>
    public class EraserPad : Border
    {
        public EraserPad()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0xff, 0xff, 0xff));
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
        }
    }
}
