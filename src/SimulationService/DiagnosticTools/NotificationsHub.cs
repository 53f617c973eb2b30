/*
 * Broadcasts request progress over SignalR. Each Notify method passes its own name and its
 * arguments to SendToAll, which sends them to all connected clients through the injected hub
 * context. Clients subscribe by those method names, so renaming a method changes what they
 * receive.
 */
using System;
using System.Threading.Tasks;
using BelneLia.SimulationService.DTOs;
using Microsoft.AspNetCore.SignalR;

namespace BelneLia.SimulationService.DiagnosticTools
{
    /// <summary>
    /// SignalR hub whose Notify methods send a request's progress to all connected clients.
    /// </summary>
    public class NotificationsHub : Hub
    {
        /// <summary>
        /// The hub context, not the Hub's own Clients, sends the messages, so they can go out
        /// outside a hub invocation, as from the singleton Program registers.
        /// </summary>
        private readonly IHubContext<NotificationsHub> _hubContext;

        public NotificationsHub(IHubContext<NotificationsHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public Task NotifyTotalBeginning(Guid scenarioExecutionRequestId, RunResults status) =>
            SendToAll(nameof(NotifyTotalBeginning), scenarioExecutionRequestId, status);

        public Task NotifyRunStarted(Guid scenarioExecutionRequestId, string message, RunResults status) =>
            SendToAll(nameof(NotifyRunStarted), scenarioExecutionRequestId, message, status);

        public Task NotifyRunEnded(Guid scenarioExecutionRequestId, string message, RunResults status) =>
            SendToAll(nameof(NotifyRunEnded), scenarioExecutionRequestId, message, status);

        public Task NotifyStop(Guid scenarioExecutionRequestId, RunResults status) =>
            SendToAll(nameof(NotifyStop), scenarioExecutionRequestId, status);

        /// <summary>
        /// The request id arrives here as a string, unlike in the other methods.
        /// </summary>
        public Task NotifyError(string scenarioExecutionRequestId, string message) =>
            SendToAll(nameof(NotifyError), scenarioExecutionRequestId, message);

        public Task NotifyLicenseCheckout(Guid scenarioExecutionRequestId) =>
            SendToAll(nameof(NotifyLicenseCheckout), scenarioExecutionRequestId);

        public Task NotifyLicenseFinished(Guid scenarioExecutionRequestId) =>
            SendToAll(nameof(NotifyLicenseFinished), scenarioExecutionRequestId);

        private Task SendToAll(string method, params object[] args) =>
            _hubContext.Clients.All.SendCoreAsync(method, args);
    }
}
