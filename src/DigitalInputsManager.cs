/*
 * Holds, for one device, its id, the id of its common device and a Hashtable of digital inputs,
 * all set at construction and exposed through read-only properties.
 */
using System.Timers;
using System.Collections;
using AccessUtils;
using DeviceConnections;

namespace AccessTrackControlManager
{
    public class DigitalInputsManager
    {
        private string _idDevice;
        private string _commonIdDevice;
        private Hashtable _digitalInputs;

        public string IdDevice
        {
            get { return _idDevice; }
        }

        public string CommonIdDevice
        {
            get { return _commonIdDevice; }
        }

        public Hashtable DigitalInputs
        {
            get { return _digitalInputs; }
        }

        /// <summary>
        /// The caller's Hashtable reference is kept, so later changes to that table show through
        /// DigitalInputs.
        /// </summary>
        public DigitalInputsManager(string idDevice, string commonIdDevice, Hashtable digitalInputs)
        {
            _idDevice = idDevice;
            _commonIdDevice = commonIdDevice;
            _digitalInputs = digitalInputs;
        }
    }
}
