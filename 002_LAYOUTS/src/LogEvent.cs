/*
 * Lifecycle events written to a log: started, restarted, error, completed.
 */
namespace NorraNo
{
    public enum LogEvent
    {
        Started,
        Restarted,
        Error,
        Completed
    }
}
