/*
 * Retries an action while it throws IOException, by default with 4 retries and sleep bounds of 50
 * and 150 passed to PerformActionWithRetry.
 */
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Cli.Commands.RepairDb;

public static partial class IOHelper
{
    private static readonly ThreadSafeRandom _random = new ThreadSafeRandom();

    public static void PerformIOActionWithRetry(Action action)
    {
        PerformIOActionWithRetry(action, 4, 50, 150);
    }

    public static void PerformIOActionWithRetry(Action action, int maxRetryCount, int minRetrySleep, int maxRetrySleep)
    {
        PerformActionWithRetry<IOException>(action, maxRetryCount, minRetrySleep, maxRetrySleep);
    }
}
