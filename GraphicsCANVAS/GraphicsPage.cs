/*
 * Keeps a page's undo history as a list of scene snapshots, with a cursor on the scene shown. Push
 * drops the redo entries past the cursor before appending. Undo and Redo move the cursor. Clear
 * resets the page to one empty scene, and the constructor seeds one scene, so these methods never
 * leave the list empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace GraphicsCANVAS
{
    public class GraphicsPage
    {
        public ImageSource Thumbnail { get; set; }

        int _CurrentIndex = 0;
        public int CurrentIndex
        {
            // The index is clamped on read as well as on write, so it stays within 0..Count-1 even
            // if the public list shrinks.
            get { return (Math.Max(0, Math.Min(_CurrentIndex, SceneStack.Count - 1))); }
            set { _CurrentIndex = Math.Max(0, Math.Min(value, SceneStack.Count - 1)); }
        }

        string _Id;
        public string Id { get { return _Id; } }

        public List<GraphicsScene> SceneStack = new List<GraphicsScene>();

        public GraphicsPage()
        {
            _Id = Guid.NewGuid().ToString();
            SceneStack.Add(new GraphicsScene());
        }

        public GraphicsScene CurrentScene { get { return (SceneStack[CurrentIndex]); } }

        public bool Empty { get { return (CurrentScene.Empty); } }

        public void Push(GraphicsScene Scene)
        {
            // For example, with three scenes and the cursor at 0, indexes 2 and 1 are removed and
            // the new scene lands at index 1.
            for (int i = SceneStack.Count - 1; i > CurrentIndex; --i)
            {
                SceneStack.RemoveAt(i);
            }
            // Add must come before the increment, because the setter clamps to Count-1.
            SceneStack.Add(Scene);
            CurrentIndex++;
        }

        public GraphicsScene Redo()
        {
            // At either end the clamp leaves the cursor where it is, and the same scene is
            // returned.
            ++CurrentIndex;
            return (CurrentScene);
        }

        public GraphicsScene Undo()
        {
            --CurrentIndex;
            return (CurrentScene);
        }

        public void Clear()
        {
            SceneStack.Clear();
            SceneStack.Add(new GraphicsScene());
            CurrentIndex = 0;
        }
    }
}
