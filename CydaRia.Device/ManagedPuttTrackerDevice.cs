using CydaRia.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CydaRia.Device
{
    /// <summary>
    /// Wraps the device with connection retries, periodic putt polling and health reporting through
    /// NewPuttReceived and ConnectionStatusChanged.
    /// </summary>
    public class ManagedPuttTrackerDevice : PuttTrackerDevice
    {
        /// <summary>
        /// timer to check for new putt data
        /// </summary>
        private RETimer puttCheckTimer;
        private RETimer restartCheckingForPuttsTimer;
        private RETimer retryStartSessionTimer;

        /// <summary>
        /// current connection status
        /// </summary>
        private ManagedDeviceStatus _managedStatus;
        public ManagedDeviceStatus ManagedStatus { get { return _managedStatus; } }

        enum connectionAttemptStatus
        {
            TRYING,
            FAILED,
            CONNECTED
        }

        /// <summary>
        /// action to be invoked when a new putt is received
        /// </summary>
        public Action<CydaRiaPuttData> NewPuttReceived { get; set; }

        /// <summary>
        /// action to be invoked when the putt tracker device connection status changes
        /// </summary>
        public Action<ManagedDeviceStatus> ConnectionStatusChanged { get; set; }


        // Store their requested attributes for the start session method in case we have to retry
        private string requestedHandDirection = "RIGHT";
        private bool? requestedGameMode = null;

        /// <summary>
        /// number of times we've attempted to start a session
        /// </summary>
        private int startTries;

        /// <summary>
        /// cancel the current session start
        /// </summary>
        private bool cancelSessionStart = false;

        /// <summary>
        /// number of consecutive times check for new putt fails
        /// </summary>
        private int consecutiveCheckForPuttFailures = 0;

        /// <summary>
        /// id of the last putt that was reported
        /// </summary>
        private int lastPuttID;
                
        public ManagedPuttTrackerDevice() : base()
        {
            setupTimers();
        }
        public ManagedPuttTrackerDevice(string host_name = "", string host_ip = "") : base(host_name, host_ip)
        {
            setupTimers();
        }

        public ManagedPuttTrackerDevice(string host_name = "", string host_ip = "", string pref_conn_type = "") : base(host_name, host_ip, pref_conn_type)
        {
            setupTimers();
        }

        public async Task<bool> EstablishConnection(CydaRia.Core.SwingDirection hand_direction, bool? game_mode = null)
		{
            // Any direction other than LEFT is sent as RIGHT.
            return await EstablishConnection(hand_direction == SwingDirection.LEFT ? "LEFT" : "RIGHT", game_mode);
		}

        /// <summary>
        /// Starts a connection to the device.
        /// </summary>
        public async Task<bool> EstablishConnection(string hand_direction, bool? game_mode = null)
        {
            // This would be the first function called after the PuttTracker object is created, so this
            // would set the initial route to the device

            // Store their requested attributes in case we have to retry
            requestedHandDirection = hand_direction;
            requestedGameMode = game_mode;

            // Try to start a session
            startTries = 0;
            consecutiveCheckForPuttFailures = 0;
            _managedStatus = ManagedDeviceStatus.CONNECTING;
            connectionAttemptStatus connectAttemptStatus = await tryEstablishConnection();
            // Loops until tryEstablishConnection returns CONNECTED or FAILED, waiting 500 ms
            // between attempts; at most three attempts are made because startTries is reset above.
            while (connectAttemptStatus == connectionAttemptStatus.TRYING)
            {
                // We haven't connected or failed for good yet.
                // Let's wait half a second and try again
                await Task.Delay(500);
                connectAttemptStatus = await tryEstablishConnection();
            };

            if (connectAttemptStatus == connectionAttemptStatus.CONNECTED)
            {
                _managedStatus = ManagedDeviceStatus.CONNECTED;

                // start the putt checking timer
                puttCheckTimer.MasterStart();

                ConnectionStatusChanged?.Invoke(_managedStatus);
                return true;
            }

            // Listeners are notified on FAILED or CONNECTED; no status change is reported while
            // CONNECTING.
            if (connectAttemptStatus == connectionAttemptStatus.FAILED)
            {
                _managedStatus = ManagedDeviceStatus.FAILED;
                ConnectionStatusChanged?.Invoke(_managedStatus);
            }

            return false;
        }

        /// <summary>
        /// Only the poll timer is stopped here; the status is set to DISCONNECTED without notifying
        /// ConnectionStatusChanged.
        /// </summary>
        public void CloseConnection()
        {
            puttCheckTimer.MasterStop();
            CloseConnections();

            _managedStatus = ManagedDeviceStatus.DISCONNECTED;
        }

        private void setupTimers()
        {
            // Polling starts stopped and is started only after a connection succeeds.
            puttCheckTimer = new RETimer();
            puttCheckTimer.Interval = REConstants.DEFAULT_PUTT_CHECK_TIMER_VALUE;
            puttCheckTimer.AddElapsed(checkForNewPutt);
            puttCheckTimer.MasterStop();

            // Once started after a reported putt, this timer fires once after 5 seconds, stops
            // itself and resumes polling every 3 seconds.
            restartCheckingForPuttsTimer = new RETimer();
            restartCheckingForPuttsTimer.Interval = REConstants.DEFAULT_NEXT_PUTT_TIMER_VALUE;
            restartCheckingForPuttsTimer.ClearElapsedEvents();
            restartCheckingForPuttsTimer.AddElapsed(restartCheckingForPutts);

            retryStartSessionTimer = new RETimer();
            retryStartSessionTimer.Interval = 1000;
            retryStartSessionTimer.AddElapsed(retryStartSession);
            retryStartSessionTimer.MasterStop();
        }

        /// <summary>
        /// attempts to establish a connection to the device
        /// </summary>
        private async Task<connectionAttemptStatus> tryEstablishConnection()
        {
            connectionAttemptStatus retVal = connectionAttemptStatus.TRYING;

            // first attempt to establish connection with the device to get its init data
            bool success = await establishConnection(requestedHandDirection, requestedGameMode);

            // increment the connection attempt count
            startTries++;

            if (!success)
            {
                string startStatusMessage = "Connection attempt " + startTries + " of 3 failed.";
                AppStatusColor startStatusColor = AppStatusColor.YELLOW;

                // Tries are counted per EstablishConnection call: tries one and two return TRYING,
                // the third failure returns FAILED. For example, failures at tries 1, 2 and 3 give
                // three status messages, the last one red.
                if (startTries < 3)
                {
                    // the caller will retry
                    startStatusMessage += " Will retry...";
                }
                else
                {
                    retVal = connectionAttemptStatus.FAILED;

                    // Failure after 3 tries.  Report to the user and stop trying.
                    startStatusMessage += " Check device connection and/or restart CydaRia.";
                    startStatusColor = AppStatusColor.RED;
                }

                updateAppStatus(startStatusMessage, startStatusColor);
            }
            else
            {
                retVal = connectionAttemptStatus.CONNECTED;
                updateAppStatus("", AppStatusColor.GREEN);
            }

            return retVal;
        }

        private bool checkForAndProcessCancelRequest()
        {
            bool retVal = false;

            return retVal;
        }

        /// <summary>
        /// Stops itself first so it fires only once per reported putt.
        /// </summary>
        private void restartCheckingForPutts(object sender, EventArgs e)
        {
            restartCheckingForPuttsTimer.Stop();
            puttCheckTimer.Start();
        }

        private async void retryStartSession(object sender, EventArgs e)
        {
            // we don't want this elapsed function firing repeatedly
            retryStartSessionTimer.Stop();
        }

        /// <summary>
        /// check if we have any new putt data
        /// </summary>
        private async void checkForNewPutt(object sender, EventArgs e)
        {
            // turn off the putt check timer while we work
            puttCheckTimer.Stop();

            CydaRiaPuttData newPuttData = new CydaRiaPuttData();

            updateAppStatus("Checking for new putt...");

            await Task.Delay(100);

            newPuttData = await checkForNewPutt();

            if (!newPuttData.success)
            {
                consecutiveCheckForPuttFailures++;

                // From the fifth consecutive failed poll onward the status becomes DISCONNECTED
                // and is reported on every further failure; failures one to four report
                // LOSING_CONNECTION. Polling keeps running in both cases.
                if (consecutiveCheckForPuttFailures >= 5)
                {
                    updateAppStatus("Attempts to get putt data from device are failing.", AppStatusColor.RED);
                    await Task.Delay(100);

                    _managedStatus = ManagedDeviceStatus.DISCONNECTED;
                    ConnectionStatusChanged?.Invoke(_managedStatus);
                }
                else
                {
                    _managedStatus = ManagedDeviceStatus.LOSING_CONNECTION;
                    ConnectionStatusChanged?.Invoke(_managedStatus);
                }

                // No new data.  Turn the checking timer back on and try again later
                puttCheckTimer.Start();
                return;
            }

            // Any successful poll resets the failure streak, so five failures must be consecutive
            // to reach DISCONNECTED.
            consecutiveCheckForPuttFailures = 0;

            // Successfully received putt data from the device.
            updateAppStatus(null, AppStatusColor.GREEN);
            await Task.Delay(50);
            // Listeners hear CONNECTED only on a transition back from another status, not on every
            // successful poll.
            if (_managedStatus != ManagedDeviceStatus.CONNECTED)
            {
                ConnectionStatusChanged?.Invoke(ManagedDeviceStatus.CONNECTED);
            }

            _managedStatus = ManagedDeviceStatus.CONNECTED;

            // A new putt is reported only when its id is nonzero and differs from the last one
            // reported, so repeated polls of the same putt, or a zero id, produce nothing. After
            // reporting, polling pauses for the 5 second restart timer instead of resuming at
            // once.
            if (newPuttData.puttId != 0 && newPuttData.puttId != lastPuttID)
            {
                lastPuttID = newPuttData.puttId;

                restartCheckingForPuttsTimer.Start();
                NewPuttReceived?.Invoke(newPuttData);
            }
            else
            {
                // start the timer again
                puttCheckTimer.Start();
            }
        }

    }
}
