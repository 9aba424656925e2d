/*
 * Declares handler signatures for a failed command, which carries dependency command arguments,
 * and for a dependency stopping or starting.
 */
using ZENMETRA.DAL.Dependency.DTO;

namespace ZENMETRA.DAL.Dependency.Base
{
    public delegate void CommandExecutionError(object sender, NDependencyCommandArgs args);
    public delegate void DependencyStop(object sender);
    public delegate void DependencyStart(object sender);
}
