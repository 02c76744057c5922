namespace Branelor.DataStream
{
    /// <summary>
    /// Position (column, row) of a sensor; equal positions are equal values.
    /// </summary>
    public struct Location
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Location"/> struct.
        /// </summary>
        public Location(int column, int row)
        {
            // Both values are stored as given, with no range check, so negative columns or rows
            // are accepted.
            Column = column;
            Row = row;
        }

        /// <summary>
        /// Column (horizontal position) in sensor positions.
        /// </summary>
        public int Column { get; }

        /// <summary>
        /// Row (vertical position) in sensor positions.
        /// </summary>
        public int Row { get; }
    }
}
