/*
 * Lists the seven values of GraphicsCanvasMode, one per canvas tool from cursor to laser, with no
 * logic attached.
 */
using VelreVio;
using Newtonsoft.Json;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace GraphicsCANVAS
{
  public enum GraphicsCanvasMode
  {
    Mode_Cursor,
    Mode_Pencil,
    Mode_Marker,
    Mode_Eraser,
    Mode_Emoji,
    Mode_Shape,
    Mode_Laser,
  }
}
