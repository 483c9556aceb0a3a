/*
 * Adds a string extension that runs a Hangfire job after an earlier job id, only if that job
 * succeeds, or enqueues it at once when no id is given. It returns the new job id.
 */
using System;
using System.Threading.Tasks;
using Hangfire;

namespace DraraRa.Service.Helpers
{
    public static class HangfireHelper
    {
        public static String EnqueueOrContinue<T>(this String jobId, System.Linq.Expressions.Expression<Func<T, Task>> methodCall)
        {
            if (!String.IsNullOrEmpty(jobId))
            {
                return BackgroundJob.ContinueJobWith<T>(jobId, methodCall, JobContinuationOptions.OnlyOnSucceededState);
            }
            else
            {
                return BackgroundJob.Enqueue<T>(methodCall);
            }
        }
    }
}
