/*
 * Read-only view of one progress report, as ConsoleProgress in Program prints it.
 */
namespace AutomationMachine.Data.Threading
{
    public interface IProgressInfo
    {
        string Text { get; }
        int Progress { get; }
        bool Completed { get; }
        bool Failed { get; }
        string Details { get; }
    }
}
