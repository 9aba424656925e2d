/*
 * Two-valued severity for a result: a warning or an error.
 */
namespace ZENMETRA.DAL.Dependency.DTO
{
    public enum ExecutionResult { Warning, Error }
}
