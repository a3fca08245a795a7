/*
 * Drives a siren on one relay of a device connection, using three timers whose intervals come from
 * app settings read once at construction. Play(true) starts the delay timer, whose handler calls
 * Play(false). Play(false) either pulses the relay through UnlockDoor or switches it on and starts
 * the timeout timer. StopPlaying starts the stop timer, which switches the relay off and, when
 * that succeeds, cancels the timeout timer. The static getters read other relay and time settings,
 * each with a default.
 */
using System;
using DeviceConnections;
using System.Timers;
using System.Configuration;
using AccessUtils;

namespace AccessTrackControlManager
{
    public class SirenePlayer
    {

        private int _sireneRelay;
        private DeviceConnection _dev;
        private int _activeTime;
        private string _idDevice;
        private System.Timers.Timer _timeStopPlaying;
        private System.Timers.Timer _timeOutPlaying;
        private System.Timers.Timer _delayedPlay;


        /// <summary>
        /// Leaves every field at its default; the device, relay and timers are set only by the
        /// other constructor.
        /// </summary>
        public SirenePlayer()
        {

        }
        /// <summary>
        /// sireneRelay is the relay number, and idDevice is the target passed with every relay
        /// command sent on dev.
        /// </summary>
        public SirenePlayer(int sireneRelay, DeviceConnection dev, int activeTime, string idDevice)
        {
            _sireneRelay = sireneRelay;
            _dev = dev;
            _activeTime = activeTime;
            _idDevice = idDevice;

            _timeStopPlaying = new System.Timers.Timer(GetTimeStopPlaying());
            _timeStopPlaying.Elapsed += new ElapsedEventHandler(_timeStopPlaying_Elapsed);
            _timeOutPlaying = new System.Timers.Timer(GetTimeOutPlaying());
            _timeOutPlaying.Elapsed += new ElapsedEventHandler(_timeOutPlaying_Elapsed);
            _delayedPlay = new System.Timers.Timer(GetDelayedPlaySirene());
            _delayedPlay.Elapsed += new ElapsedEventHandler(_delayedPlay_Elapsed);
        }

        /// <summary>
        /// Returns the delay timer's interval in milliseconds: 2500 when delayedPlaySireneTime is
        /// missing, the parsed value otherwise, and 2500 again, with an error logged, when parsing
        /// throws.
        /// </summary>
        private int GetDelayedPlaySirene()
        {
            int delay = 2500;
            try
            {
                string delayedPlaySireneTime = ConfigurationManager.AppSettings["delayedPlaySireneTime"];
                if (delayedPlaySireneTime != null)
                    delay = Convert.ToInt32(delayedPlaySireneTime);

            }
            catch (Exception exc)
            {
                AccessUtils.AccessUtils.Log.Error("Error getting delayedPlaySireneTime!!", exc);
                delay = 2500;
            }
            return delay;
        }

        private void _delayedPlay_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers timers repeat by default, so each handler stops its own timer first in
            // order to act only once per start.
            _delayedPlay.Stop();
            Play(false);
        }

        void _timeOutPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            //turn off the sirene relay

            try
            {
                _timeOutPlaying.Stop();
                

                if (_dev == null)
                {
                    AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }

                AccessUtils.AccessUtils.Log.Info("TIME OUT ON PLAYING SIRENE!!");
                bool toggle = _dev.SwitchRelay(_idDevice, _sireneRelay, false);
                // If this off command fails, the stop timer makes another attempt after its
                // interval, 3500 ms by default; if that attempt also fails, no further attempt
                // follows.
                if (!toggle)
                    StopPlaying();
            }
            catch (Exception exc)
            {
                AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!", exc);
            }
        }

        void _timeStopPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            //turn off the sirene relay

            try
            {
                _timeStopPlaying.Stop();

                if (_dev == null)
                {
                    AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }

                AccessUtils.AccessUtils.Log.Info("Time stop playing elapsed on play sirene!!");
                bool toggle = _dev.SwitchRelay(_idDevice, _sireneRelay, false);
                // A successful off cancels the pending timeout so the relay is not switched off a
                // second time; after a failure, a running timeout timer still makes its attempt
                // later.
                if (toggle) _timeOutPlaying.Stop();
            }
            catch (Exception exc)
            {
                AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!", exc);
            }
        }

        /// <summary>
        /// Play(true) returns at once; the relay command follows on a timer thread after the delay
        /// interval, 2500 ms by default.
        /// </summary>
        public void Play(bool delayedPlay)
        {
            if (delayedPlay)
            {
                _delayedPlay.Start();
            }
            else
            {
                try
                {
                    if (_dev == null)
                    {
                        AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on Sirene Player!!");
                        return;
                    }

                    bool toggle = false;

                    // Example: a useActivateRelaySirene value of true pulses the relay with
                    // UnlockDoor for _activeTime. A missing setting converts to false and uses
                    // SwitchRelay, while a value that cannot be parsed is logged and treated as
                    // true.
                    if (UseActivateRelay())
                    {
                        toggle = _dev.UnlockDoor(_idDevice, _activeTime, _sireneRelay, false);
                    }
                    else
                    {
                        // The timeout timer starts whatever SwitchRelay returns, so the off
                        // command is sent after timeOutPlaying ms, 30000 by default, unless a
                        // successful stop cancels it first.
                        _dev.SwitchRelay(_idDevice, _sireneRelay,  true);
                        _timeOutPlaying.Start();
                    }
                }
                catch (Exception exc)
                {
                    AccessUtils.AccessUtils.Log.Warn("DeviceConnection is null on Sirene Player!!", exc);
                }
            }
        }

        private bool UseActivateRelay(){
            try
            {
                return Convert.ToBoolean(ConfigurationManager.AppSettings["useActivateRelaySirene"]);
            }
            catch (Exception exc)
            {
                AccessUtils.AccessUtils.Log.Error("Error getting use Activate Relay", exc);
                return true;
            }
        }

        /// <summary>
        /// Only schedules the off command; the relay stays on until the stop timer fires.
        /// </summary>
        public void StopPlaying()
        {
            _timeStopPlaying.Start();
        }

        /// <summary>
        /// returns the selected relay on confing
        /// </summary>
        public static int GetSireneRelay()
        {
            int sireneRelay;
            try
            {
                // A missing setting, like one that cannot be parsed, gives the default. The same
                // applies to the getters below.
                sireneRelay = Convert.ToInt32(ConfigurationManager.AppSettings["sireneRelay"] ?? "4");
            }
            catch
            {
                sireneRelay = 4;
            }
            return sireneRelay;

        }
        /// <summary>
        /// returns the sirene active time on config
        /// </summary>
        public static int GetSireneActiveTime()
        {
            int sireneActiveTime;
            try
            {
                sireneActiveTime = Convert.ToInt32(ConfigurationManager.AppSettings["sireneActiveTime"] ?? "30");
            }
            catch
            {
                sireneActiveTime = 30;
            }
            return sireneActiveTime;

        }

        /// <summary>
        /// returns the selected relay on confing
        /// </summary>
        public static int GetCloseCancelaCloseRelay()
        {
            int cancelaCloseRelay;
            try
            {
                cancelaCloseRelay = Convert.ToInt32(ConfigurationManager.AppSettings["cancelaCloseRelay"] ?? "3");
            }
            catch
            {
                cancelaCloseRelay = 3;
            }
            return cancelaCloseRelay;

        }
        /// <summary>
        /// returns the barrier close time on config
        /// </summary>
        public static int GetCloseCancelaCloseTime()
        {
            int cancelaCloseTime;
            try
            {
                cancelaCloseTime = Convert.ToInt32(ConfigurationManager.AppSettings["cancelaCloseTime"] ?? "10");
            }
            catch
            {
                cancelaCloseTime = 10;
            }
            return cancelaCloseTime;
        }

        /// <summary>
        /// returns the wait time before firing the sirene on config
        /// </summary>
        public static int GetWaitFireSirene()
        {
            int waitTime;
            try
            {
                waitTime = Convert.ToInt32(ConfigurationManager.AppSettings["waitOpenTime"] ?? "1500");
            }
            catch
            {
                waitTime = 1500;
            }
            return waitTime;
        }

        /// <summary>
        /// Only the constructor reads these two values, which become the stop and timeout timer
        /// intervals in milliseconds; a changed setting takes effect only for a new player.
        /// </summary>
        private static int GetTimeStopPlaying()
        {
            try
            {
                return Convert.ToInt32(ConfigurationManager.AppSettings["timeStopPlaying"] ?? "3500");
            }
            catch
            {
                return 3500;
            }
        }

        private static int GetTimeOutPlaying()
        {
            try
            {
                return Convert.ToInt32(ConfigurationManager.AppSettings["timeOutPlaying"] ?? "30000");
            }
            catch
            {
                return 30000;
            }
        }
    }
}
