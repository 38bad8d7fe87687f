namespace LanviTia;

// Left out of the build: FleetPollScope, moved unchanged from MainWindow.Operations.cs. Nothing creates
// one, and its PollResponseAsync and PollKeepingIdentityAsync call a PollAsync no folder holds.
public partial class MainWindow
{
    private sealed partial class FleetPollScope
    {
        public int Generation;
        public MainWindow Owner;
        public FleetSessionData Session;
        public string BatchDevice;
        public FleetDeviceCredentials PolledIdentity;
        public FleetPollFaults PollFaults;
        public bool RetryStartupSession;
        public DateTimeOffset NextEnrollmentAttempt;

        /// <summary>
        /// The scope is current only while the channel generation matches and the very same session
        /// object is active.
        /// </summary>
        public bool IsCurrent()
            => Generation == Owner._fleetChannelGeneration && ReferenceEquals(Owner._fleetSession, Session);

        public bool IsCurrentDevice(string device) => IsCurrent() && Owner.IsCurrentFleetDevice(device);

        public bool IsCurrentBatch() => IsCurrent() && (BatchDevice is null || IsCurrentDevice(BatchDevice));

        public Task<FleetClient.Result> AckAsync(string id, bool ok, string message)
        {
            // A missing BatchDevice makes an ack unavailable, even though IsCurrentBatch accepts a
            // missing one.
            if (BatchDevice is null || !IsCurrentDevice(BatchDevice))
            {
                return UnavailableResult();
            }

            // Cancellation and deferral to the next start are expected outcomes, so they are not
            // queued as client faults.
            if (!ok && message != "cancelled" && message != "cloud_oc_next_start")
            {
                Owner.RecordClientFault("fleet-command", "command_failed", "Command: " + id + "\n" + message, null, false, null, null);
            }

            // The session token takes precedence, and device credentials are used only when there
            // is no session.
            if (Session is not null)
            {
                return Owner.Fleet.AckAsync(Session.Token, id, ok, message);
            }

            if (PolledIdentity is null)
            {
                return UnavailableResult();
            }

            return Owner.Fleet.DeviceAckAsync(PolledIdentity.Token, PolledIdentity.DeviceId, id, ok, message);
        }

        public Task<FleetClient.Result> AckUnknownAsync(string id)
        {
            if (BatchDevice is null || !IsCurrentDevice(BatchDevice))
            {
                return UnavailableResult();
            }

            if (Session is not null)
            {
                return Owner.Fleet.AckUnknownAsync(Session.Token, id);
            }

            if (PolledIdentity is null)
            {
                return UnavailableResult();
            }

            return Owner.Fleet.DeviceAckUnknownAsync(PolledIdentity.Token, PolledIdentity.DeviceId, id);
        }

        public async Task<FleetClient.Result> PollResponseAsync(object state)
            => (await PollAsync(state, false)).Response;

        public Task<FleetNegotiatedPoll> PollKeepingIdentityAsync(object state)
            => PollAsync(state, true);

        /// <summary>
        /// This is a synthetic 503 built without any network call.
        /// </summary>
        private static Task<FleetClient.Result> UnavailableResult()
            => Task.FromResult(new FleetClient.Result(503, null, "unavailable"));
    }
}
