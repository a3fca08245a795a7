using System;
using System.Configuration;
using System.Text;
using System.Timers;
using DeviceConnections;

namespace KimaldiKeyboardManager
{
    /// <summary>
    /// Raised when a keypad entry is complete.
    /// </summary>
    public delegate void OnResultKeyboardEventHandler(object sender, KeyboardInfoEventArgs e);

    /// <summary>
    /// A complete keypad entry: the typed user number (-1 when the user comes from a card) and
    /// the typed password.
    /// </summary>
    public class KeyboardInfoEventArgs : EventArgs
    {
        private string _idDevice; private string _password; private int _userNumber; private string _commonIdDevice;

        public KeyboardInfoEventArgs(string idDevice, int userNumber, string password, string commonIdDevice)
        {
            _idDevice = idDevice; _userNumber = userNumber; _password = password; _commonIdDevice = commonIdDevice;
        }

        public string IdDevice { get { return _idDevice; } }
        public string Password { get { return _password; } }
        public int UserNumber { get { return _userNumber; } }
        public string CommonIdDevice { get { return _commonIdDevice; } }
    }

    /// <summary>
    /// Collects the keys of one Kimaldi keypad. In Manual mode the digits typed before the first
    /// Enter are the user number and those before the second Enter the password; in every other
    /// mode the card gives the user and the digits before Enter are the password. Keys count only
    /// while listening; Clear or the timeout drop what was typed.
    /// </summary>
    public class KeyboardManager
    {
        /// <summary>
        /// How the users of a device identify themselves.
        /// </summary>
        public enum AutenticationType
        {
            CardAndPass,
            ReadlersNP,
            Readlers,
            Manual,
            RFIDCardPlusPIN,
            RFIDCardOnly,
            RFIDCardPlusFingerPrint,
            Keyboard
        }

        #region Private members

        private DeviceConnection _device;
        private AutenticationType _autType;
        private StringBuilder _keys = new StringBuilder();
        private int _userNumber = -1;
        private bool _listening;
        private Timer _timer;
        private string _defaultLCDMessage;

        #endregion

        public event OnResultKeyboardEventHandler OnResultKeyboard;

        public KeyboardManager(DeviceConnection device, AutenticationType autType)
        {
            _device = device;
            _autType = autType;
            _defaultLCDMessage = autType == AutenticationType.Manual ? "Introduza Numero: " : "Passe o Cartao";

            // time allowed between two keys, in milliseconds
            string timeout = ConfigurationManager.AppSettings["keyboardTimeout"];
            _timer = new Timer(string.IsNullOrEmpty(timeout) ? 10000 : Convert.ToDouble(timeout));
            _timer.AutoReset = false;
            _timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        }

        #region Properties

        public AutenticationType AutType { get { return _autType; } }

        /// <summary>
        /// Text the device's LCD shows while waiting for a user.
        /// </summary>
        public string DefaultLCDMessage { get { return _defaultLCDMessage; } }

        #endregion

        #region Public methods

        public void StartKeysListen()
        {
            _listening = true;
        }

        public void StopKeysListen()
        {
            _listening = false;
            ResetInfoListen();
        }

        /// <summary>
        /// Forgets what was typed: the next digits start a new entry.
        /// </summary>
        public void ResetInfoListen()
        {
            lock (_keys)
            {
                _keys.Length = 0;
                _userNumber = -1;
            }
        }

        public void StartTimer()
        {
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Adds a digit key to the entry and echoes it on the LCD's second line (the password as '*').
        /// Other keys are ignored.
        /// </summary>
        public void AddKey(DeviceConnection.KimaldiKey key)
        {
            string name = key.ToString();
            if (!_listening || name.Length != 5 || !name.StartsWith("KEY_") || !char.IsDigit(name[4]))
                return;

            string echo;
            lock (_keys)
            {
                _keys.Append(name[4]);
                echo = readingUserNumber() ? _keys.ToString() : new string('*', _keys.Length);
            }
            _device.WriteToLCD(1, 0, echo);
        }

        /// <summary>
        /// Enter: in Manual mode the first Enter keeps the user number and asks for the password;
        /// the Enter after the password raises OnResultKeyboard and starts a new entry.
        /// </summary>
        public void EnterCommand()
        {
            if (!_listening)
                return;

            KeyboardInfoEventArgs result;
            lock (_keys)
            {
                if (readingUserNumber())
                {
                    int number;
                    bool ok = int.TryParse(_keys.ToString(), out number);
                    _keys.Length = 0;
                    if (ok)
                        _userNumber = number;
                    result = null;
                }
                else
                {
                    result = new KeyboardInfoEventArgs(_device.IdDevice, _userNumber, _keys.ToString(), _device.IdDevice);
                    _keys.Length = 0;
                    _userNumber = -1;
                }
            }

            if (result == null)
            {
                // a user number that is not a number is dropped and asked again
                _device.WriteToLCD(0, 0, _userNumber == -1 ? _defaultLCDMessage : "Introduza Password: ");
                return;
            }

            StopTimer();
            AccessUtils.AccessUtils.Log.Debug("KeyboardManager: entrada completa no terminal " + result.IdDevice + ", utilizador " + result.UserNumber);
            if (OnResultKeyboard != null)
                OnResultKeyboard(this, result);
        }

        /// <summary>
        /// Shows the default text on the device's LCD.
        /// </summary>
        public void WriteToLCDDefaultMessage()
        {
            _device.WriteToLCD(0, 0, _defaultLCDMessage);
        }

        #endregion

        #region Private methods

        private bool readingUserNumber()
        {
            return _autType == AutenticationType.Manual && _userNumber == -1;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("KeyboardManager: tempo esgotado no terminal " + _device.IdDevice);
            ResetInfoListen();
            WriteToLCDDefaultMessage();
        }

        #endregion
    }
}
