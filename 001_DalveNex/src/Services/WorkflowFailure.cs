/*
 * Does nothing when every failure is null. A single failure is rethrown with its original stack
 * trace, and two or more become one AggregateException in argument order.
 */
using System.Runtime.ExceptionServices;

namespace DalveNex.Services;

internal static class WorkflowFailure
{
    public static void ThrowIfAny(string aggregateMessage, params Exception?[] possibleFailures)
    {
        var failures = possibleFailures
            .Where(failure => failure != null)
            .Cast<Exception>()
            .ToArray();
        if (failures.Length == 0) return;
        if (failures.Length == 1)
        {
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
            return;
        }
        throw new AggregateException(aggregateMessage, failures);
    }
}
