/*
 * How a table column places values within its width: left, centered or right.
 */
namespace CommandProvider
{
    public enum Alignment
    {
        Left,
        Center,
        Right
    }
}
