/*
 * Hangfire job filter that overrides how long a decorated job's data is kept in storage, using a
 * seconds count given when the attribute is applied.
 */
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using System;

namespace DraraRa.Service.Helpers
{
    public class SetExpirationTimeAttribute : JobFilterAttribute, IApplyStateFilter
    {
        private int seconds;

        public SetExpirationTimeAttribute(int seconds)
        {
            this.seconds = seconds;
        }

        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // Runs each time a state is applied to the job; for example, 86400 gives one day.
            context.JobExpirationTimeout = TimeSpan.FromSeconds(seconds);
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
    }
}
