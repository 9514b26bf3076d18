/*
 * How much detail logging records: minimal, normal or detailed.
 */
namespace NorraNo
{
    public enum LogLevel
    {
        Minimal,
        Normal,
        Detailed
    }
}
