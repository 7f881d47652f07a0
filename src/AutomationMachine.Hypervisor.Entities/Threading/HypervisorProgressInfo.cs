/*
 * A progress report that also names the machine the work concerns.
 */
namespace AutomationMachine.Data.Threading
{
    public class HypervisorProgressInfo : ProgressInfo
    {
        public string MachineName { get; set; }
    }
}
