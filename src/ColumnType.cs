/*
 * Kinds of value a column can hold: string, integer or pointer.
 */
namespace CommandProvider
{
    public enum ColumnType
    {
        String,
        Int,
        Pointer
    }
}
