// Stand-in for the Tablet PC ink library (Microsoft.Ink), which no package registry serves:
// only the members PeerChat calls. An InkPicture collects mouse strokes into its Ink and paints
// them; an Ink is a list of strokes, each a line of points, and saves to and loads from bytes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Ink
{
    /// <summary>A collection of strokes; each stroke is the points of one line.</summary>
    public class Strokes : List<Point[]>
    {
    }

    public enum ExtractFlags
    {
        CopyFromOriginal = 0,
    }

    public class Ink
    {
        private Strokes strokes = new Strokes();

        public Strokes Strokes { get { return strokes; } }

        /// <summary>A new Ink with copies of the given strokes; this one keeps them.</summary>
        public Ink ExtractStrokes(Strokes strokes, ExtractFlags flags)
        {
            Ink ink = new Ink();
            foreach (Point[] stroke in strokes)
                ink.strokes.Add((Point[])stroke.Clone());
            return ink;
        }

        public byte[] Save()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(strokes.Count);
            foreach (Point[] stroke in strokes)
            {
                writer.Write(stroke.Length);
                foreach (Point point in stroke)
                {
                    writer.Write(point.X);
                    writer.Write(point.Y);
                }
            }
            return stream.ToArray();
        }

        /// <summary>Adds the strokes saved in data.</summary>
        public void Load(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                Point[] stroke = new Point[reader.ReadInt32()];
                for (int i = 0; i < stroke.Length; i++)
                    stroke[i] = new Point(reader.ReadInt32(), reader.ReadInt32());
                strokes.Add(stroke);
            }
        }
    }

    public class InkCollectorStrokeEventArgs : EventArgs
    {
    }

    public delegate void InkCollectorStrokeEventHandler(object sender, InkCollectorStrokeEventArgs e);

    /// <summary>A picture box that collects the strokes drawn on it with the mouse.</summary>
    public class InkPicture : PictureBox
    {
        private Ink ink = new Ink();
        private bool inkEnabled = true;
        private List<Point> stroke;

        public event InkCollectorStrokeEventHandler Stroke;

        public bool InkEnabled
        {
            get { return inkEnabled; }
            set { inkEnabled = value; stroke = null; }
        }

        /// <summary>Refuses a new Ink while ink is being collected.</summary>
        public Ink Ink
        {
            get { return ink; }
            set
            {
                if (inkEnabled)
                    throw new InvalidOperationException("Ink can't be replaced while InkEnabled is true.");
                ink = value;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (inkEnabled && e.Button == MouseButtons.Left)
                stroke = new List<Point> { e.Location };
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (stroke != null)
            {
                stroke.Add(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (stroke == null)
                return;
            Point[] points = stroke.ToArray();
            stroke = null;
            ink.Strokes.Add(points);
            Invalidate();
            if (Stroke != null)
                Stroke(this, new InkCollectorStrokeEventArgs());
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            foreach (Point[] points in ink.Strokes)
                Draw(pe.Graphics, points);
            if (stroke != null)
                Draw(pe.Graphics, stroke.ToArray());
        }

        private static void Draw(Graphics graphics, Point[] points)
        {
            if (points.Length > 1)
                graphics.DrawLines(Pens.Black, points);
        }
    }
}
