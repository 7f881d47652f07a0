/*
 * Mutable IProgressInfo with unchecked auto-properties: Progress takes any int, and Completed and
 * Failed may both be true.
 */
namespace AutomationMachine.Data.Threading
{
    public class ProgressInfo : IProgressInfo
    {
        public string Text { get; set; }
        public int Progress { get; set; }
        public bool Completed { get; set; }
        public bool Failed { get; set; }
        public string Details { get; set; }
    }
}
