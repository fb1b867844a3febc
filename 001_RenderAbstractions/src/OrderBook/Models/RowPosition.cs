namespace Render.Abstractions.OrderBook.Models
{
    /// <summary>
    /// Represents the exact pixel position of a row within the panel, including proper padding
    /// </summary>
    public readonly struct RowPosition
    {
        /// <summary>
        /// Y and Height are pixel values; the constructor stores them without checks.
        /// </summary>
        public int Y { get; }
        public int Height { get; }

        public RowPosition(int y, int height)
        {
            Y = y;
            Height = height;
        }
    }
}
