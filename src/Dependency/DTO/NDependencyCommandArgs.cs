/*
 * Holds the outcome of a dependency command: the command requested, the one actually executed, a
 * message and the status.
 */
namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    ///     Dependency command event arguments
    /// </summary>
    public class NDependencyCommandArgs
    {
        public string RequestedCommand { get; set; }
        public string ExecutedCommand { get; set; }
        public string Message { get; set; }
        public ExecutionResult ExecutionStatus { get; set; }
    }
}
