/*
 * What a log entry concerns: a task or a workflow.
 */
namespace NorraNo
{
    public enum LogEventObject
    {
        Task,
        Workflow
    }
}
