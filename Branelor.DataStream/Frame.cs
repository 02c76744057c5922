namespace Branelor.DataStream
{
    /// <summary>
    /// Class containing a rectangular geometrical area on a sensor.
    /// </summary>
    public class Frame
    {
        /// <summary>
        /// Left (horizontal) offset in sensor positions
        /// </summary>
        public int Left { get; set; }

        /// <summary>
        /// Top (vertical) offset in sensor positions
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Right (horizontal) offset in sensor positions
        /// </summary>
        public int Right { get; set; }

        /// <summary>
        /// Bottom (vertical) offset in sensor positions
        /// </summary>
        public int Bottom { get; set; }

        /// <summary>
        /// The width of this rectangular region of interest.
        /// </summary>
        public int Width { get { return 1 + Right - Left; } }

        /// <summary>
        /// The height of this rectangular region of interest.
        /// </summary>
        public int Height { get { return 1 + Bottom - Top; } }

        /// <summary>
        /// Constructor for the Frame class using all four geometry parameters.
        /// </summary>
        public Frame(int left, int top, int right, int bottom)
        {
            // Bounds are inclusive sensor positions, so Frame(1, 1, 64, 64) is 64 wide and 64
            // high.
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Makes a copy constructor for the next class to make sure that the values are copied. 
        /// </summary>
        /// <param name="frame">Original frame object</param>
        public Frame(Frame frame)
        {
            // The setters are public, so callers that keep a frame copy it here to avoid sharing
            // changes.
            Left = frame.Left;
            Top = frame.Top;
            Right = frame.Right;
            Bottom = frame.Bottom;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Frame"/> class.
        /// </summary>
        public Frame()
        {
            // The default covers the single position (1, 1), with a width and height of 1.
            Left = 1;
            Top = 1;
            Right = 1;
            Bottom = 1;
        }

        /// <summary>
        /// Tests if this Frame includes a test-point.
        /// </summary>
        /// <param name="x">Horizontal position of the test-point in number fo sensor positions</param>
        /// <param name="y">Vertical position of the test-point in number fo sensor positions</param>
        /// <returns>True, iff the point is within this Frame's area.</returns>
        public bool Containes(int x, int y)
        {
            // All four bounds are inclusive.
            return (x >= Left) && (x <= Right) && (y >= Top) && (y <= Bottom);
        }

        /// <summary>
        /// Tests if this Frame includes completely another Frame.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>True, iff the test-frame is completely within this Frame's area.</returns>
        public bool Containes(Frame frame)
        {
            // Edges may coincide, so a frame contains itself.
            return (frame.Left >= Left) && (frame.Right <= Right) && (frame.Top >= Top) && (frame.Bottom <= Bottom);
        }

        /// <summary>
        /// Tests if this Frame and another Frame at least overlap by one point. 
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>True, iff the test-frame is at least partially inside this Frame's area.</returns>
        public bool Overlaps(Frame frame)
        {
            // Inclusive test: frames that share only an edge row or column still overlap.
            return (Left <= frame.Right) && (Right >= frame.Left) && (Top <= frame.Bottom) && (Bottom >= frame.Top);
        }

        /// <summary>
        /// Tests if this Frame instance is equivalent with another Frame instance.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Types must match exactly, so an instance of a derived type never equals a plain
            // Frame.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            Frame frame = (Frame)obj;
            return Left == frame.Left && Right == frame.Right && Top == frame.Top && Bottom == frame.Bottom;
        }

        /// <summary>
        /// Hash code built from the four geometry parameters.
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            // The hash depends on settable properties, so a Frame changed after it was added to a
            // hash set or used as a dictionary key can no longer be found.
            unchecked // Overflow is fine, just wrap
            {
                int hash = Left;
                // Multiplication binds tighter than XOR, so each step is (hash * 397) ^ next.
                hash = hash * 397 ^ Top;
                hash = hash * 397 ^ Right;
                hash = hash * 397 ^ Bottom;
                return hash;
            }
        }

        /// <summary>
        /// Frame as a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "Left=" + Left + " Top=" + Top + " Right=" + Right + " Bottom=" + Bottom;
        }
    }
}
