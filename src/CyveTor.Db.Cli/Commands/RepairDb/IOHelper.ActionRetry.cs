namespace CyveTor.Db.Cli.Commands.RepairDb;

public static partial class IOHelper
{
    /// <summary>
    /// The action runs up to maxRetryCount + 1 times, and the last TException propagates. For
    /// example, 3 allows 4 attempts. The sleep falls between minRetrySleep inclusive and
    /// maxRetrySleep exclusive.
    /// </summary>
    public static void PerformActionWithRetry<TException>(Action action, int maxRetryCount, int minRetrySleep, int maxRetrySleep)
        where TException : Exception
    {
        for (var retry = 0; ; retry++)
        {
            try
            {
                action();
                return;
            }
            catch (TException) when (retry < maxRetryCount)
            {
                Thread.Sleep(_random.Next(minRetrySleep, maxRetrySleep));
            }
        }
    }
}
