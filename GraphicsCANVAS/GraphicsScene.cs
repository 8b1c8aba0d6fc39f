/*
 * Holds one snapshot of ink strokes and UI elements. Each scene gets an Id from a static counter
 * shared by all scenes, so ids start at 1 and rise in creation order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;

namespace GraphicsCANVAS
{
    public class GraphicsScene
    {
        static long SceneCounter = 0;

        private StrokeCollection _Strokes = new StrokeCollection();
        public StrokeCollection Strokes { get { return _Strokes; } }

        private List<FrameworkElement> _Items = new List<FrameworkElement>();
        public List<FrameworkElement> Items { get { return _Items; } }

        /// <summary>
        /// A scene is empty only when it has neither strokes nor items.
        /// </summary>
        public bool Empty { get { if (Strokes.Any() || Items.Any()) { return (false); } else { return (true); } } }

        public GraphicsScene()
        {
            ++SceneCounter;
            Id = SceneCounter;
        }
        public GraphicsScene(StrokeCollection strokes, IList<FrameworkElement> items)
        {
            ++SceneCounter;
            Id = SceneCounter;

            // Entries are copied into this scene's own collections, so later adds or removals on
            // the passed-in collections don't change the scene.
            foreach (var Stroke in strokes)
            {
                _Strokes.Add(Stroke);
            }
            foreach (var Item in items)
            {
                _Items.Add(Item);
            }
        }

        public long Id { get; private set; }
    }
}
