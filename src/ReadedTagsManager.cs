using System;
using System.Collections.Generic;
using System.Collections;
using System.Timers;
using System.Configuration;
using AccessUtils;
using DeviceConnections;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Keeps card reads blocked on a device until a stand-by delay ends, then clears them from the
    /// device's recognised-tag table so the card can be read again.
    /// </summary>
    public class ReadedTagsManager
    {
        private Hashtable _tagsToRemove;
        private DeviceConnection _device;
        private System.Timers.Timer _releaseTimer;
        private bool _isRunning;
        private AccessLogic.AccessTrack _acTrack;


        public bool IsRunning { get { return _isRunning; } }

        public ReadedTagsManager(DeviceConnection deviceConRef, AccessLogic.AccessTrack acTrackRef)
        {
            _releaseTimer = new System.Timers.Timer();
            _releaseTimer.Enabled = false;
            // Expired tags are checked every 100 ms.
            _releaseTimer.Interval = 100;
            _releaseTimer.Elapsed += new ElapsedEventHandler(_releaseTimer_Elapsed);

            _acTrack = acTrackRef;
            _device = deviceConRef;
            _tagsToRemove = new Hashtable();
        }

        public void StartManager()
        {
            this._releaseTimer.Enabled = true;
            _isRunning = true;
        }

        public void StopManager()
        {
            this._releaseTimer.Enabled = false;
            _isRunning = false;
        }

        /// <summary>
        /// adiciona um tag cartao para ser removido da lista de tags reconhecidas de forma a permitir novo acesso
        /// </summary>
        /// <param name="IdTag"></param>
        public void AddTagToRemove(string IdTag)
        {
            // The delay is in seconds. It defaults to 90 when the setting is missing or the
            // conversion throws.
            int time = 90;
            try
            {
                time = Convert.ToInt32(ConfigurationManager.AppSettings["tagReadingStandBy"] ?? "90");
            }
            catch { }
            if (_tagsToRemove == null)
                _tagsToRemove = new Hashtable();

            // The release timer reads and changes the table on its own thread.
            lock (_tagsToRemove)
            {
                if (!_tagsToRemove.ContainsKey(IdTag))
                {
                    _tagsToRemove.Add(IdTag, DateTime.Now.AddSeconds(time));
                    AccessUtils.AccessUtils.Log.Debug("AddTagToRemove : Received idTag : " + IdTag);
                }
                else
                {
                    // A repeated read restarts the delay, so the tag stays blocked as long as it keeps
                    // being read.
                    _tagsToRemove[IdTag] = DateTime.Now.AddSeconds(time);
                    AccessUtils.AccessUtils.Log.Debug("AddTagToRemove : updated idTag : " + IdTag);
                }
            }
        }

        private void _releaseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_tagsToRemove)
            {
                //localizar as keys a remover
                if (_tagsToRemove.Count == 0)
                    return;

                ArrayList keysRemove = new ArrayList();
                DateTime time;
                // The expired keys are collected first because a Hashtable cannot be changed while it
                // is being enumerated. The timer thread and AddTagToRemove access the table under a
                // lock.
                foreach (string key in _tagsToRemove.Keys)
                {
                    time = Convert.ToDateTime(_tagsToRemove[key]);
                    if (DateTime.Now >= time)
                    {
                        AccessUtils.AccessUtils.Log.Debug("_tagsToRemove count : " + _tagsToRemove.Count);
                        keysRemove.Add(key);
                        AccessUtils.AccessUtils.Log.Debug("added key : " + key + " to remove from _tagsToRemove");
                    }
                }

                string keyToRemove;
                for (int i = 0; i < keysRemove.Count; i++)
                {
                    AccessUtils.AccessUtils.Log.Debug("list of remotion count  : " + keysRemove.Count);
                    AccessUtils.AccessUtils.Log.Debug("Entry on for iteration i : " + i);
                    keyToRemove = keysRemove[i].ToString();
                    AccessUtils.AccessUtils.Log.Debug("key to remove key : " + keyToRemove);
                    if (_tagsToRemove.ContainsKey(keyToRemove))
                        _tagsToRemove.Remove(keyToRemove);
                    AccessUtils.AccessUtils.Log.Debug("key removed from  _tagsToRemove - count : " + _tagsToRemove.Count);
                    _device.RemoveIDFromHashTable(keyToRemove);
                    AccessUtils.AccessUtils.Log.Debug("key removed from  deviceCon");
                }

                keysRemove.Clear();
            }
        }
    }
}
