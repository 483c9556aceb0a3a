/*
 * Holds the SignalRClient given to its constructor and forwards JoinGroups to it, awaiting that
 * call and adding nothing of its own.
 */
using DraraRa.Service.Services.Communication;
using Hangfire;

namespace DraraRa.Service.Tasks
{
    public class SignalrTask
    {
        private readonly SignalRClient signalrClient;

        public SignalrTask(SignalRClient signalrClient)
        {
            this.signalrClient = signalrClient;
        }

        public async Task JoinGroups()
        {
            await signalrClient.JoinGroups();
        }
    }
}
