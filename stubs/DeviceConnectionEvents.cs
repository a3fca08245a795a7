// Stand-in for the event arguments and delegates of the device SDK wrapper (DeviceConnections):
// what DeviceConnection raises for each line its peer sends (see the grammar in DeviceConnection.cs).
using System;
using System.Collections;

namespace DeviceConnections
{
    #region Delegates

    public delegate void ConnectDevice(object sender, string deviceID);
    public delegate void DisconnectDevice(object sender, string deviceID);
    public delegate void ConnectDeviceEventHandler(object sender, DeviceConnErrorEventArgs e);
    public delegate void UserVerifyEventHandler(object sender, DeviceConnVerifyEventArgs e);
    public delegate void UserVerifyAnvizEventHandler(object sender, DeviceConnVerifyEventArgs e);
    public delegate void CardVerifyKimaldiEventHandler(object sender, CardVerifyKimaldiEventArgs e);
    public delegate void CardVerifyKimaldiButtonClickEventHandler(object sender, CardVerifyKimaldiButtonClickEventArgs e);
    public delegate void KimaldiOnDigitalInputEventHandler(object sender, KimaldiOnDigitalInputEventArgs e);
    public delegate void KimaldiOnKeyEventHandler(object sender, KimaldiOnKeyEventArgs e);
    public delegate void DoorStatusHandler(object sender, DoorStatusEventArgs e);
    public delegate void InbioEventTriggerHandler(object sender, InbioEventTriggerEventArgs e);
    public delegate void TagUHFReceivedHandler(object sender, TagUHFReceived e);
    public delegate void UHFReaderScheduleHandler(object sender, UHFReaderSchedule e);
    public delegate void LprPlateReceivedHandler(object sender, LprPlateReceived e);
    public delegate void CountPeopleReceivedHandler(object sender, CountPeopleReceived e);
    public delegate void ActiveTagReceivedEventHandler(object sender, ActiveTagReceivedEventArgs e);
    public delegate void ActiveTagCumulativeListReceivedEventHandler(object sender, ActiveTagCumulativeListReceivedEventArgs e);
    public delegate void ActiveCumulativeListNewRecievedEventHandler(object sender, ActiveCumulativeListNewRecievedEventArgs e);
    public delegate void ActiveCumulativeListUpdateRecievedEventHandler(object sender, ActiveCumulativeListUpdateRecievedEventArgs e);

    #endregion

    #region Event arguments

    /// <summary>A connection to the device failed (ConnectEthernet/ConnectCOM).</summary>
    public class DeviceConnErrorEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string Error { get; set; }
    }

    /// <summary>A user verified at a terminal (VERIFY and ANVIZ lines).</summary>
    public class DeviceConnVerifyEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string NameDevice { get; set; }
        public string IpAddressDevice { get; set; }
        public int EnrollNumber { get; set; }
        public int VerifyMethod { get; set; }
        public int AttState { get; set; }
        public string DoorID { get; set; }
        public int TnaEvent { get; set; }
        public int EventType { get; set; }
        public string WorkCode { get; set; }
        public DateTime MovementDate { get; set; }
    }

    /// <summary>A card read by a Kimaldi reader (CARD line).</summary>
    public class CardVerifyKimaldiEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string CommonIdDevice { get; set; }
        public string IpAddressDevice { get; set; }
        public string AllCardInfo { get; set; }
        public string CardNumber { get; set; }
        public int DoorType { get; set; }
    }

    /// <summary>A kiosk button pressed on a Kimaldi controller (BUTTON line).</summary>
    public class CardVerifyKimaldiButtonClickEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string ButtonClicked { get; set; }
    }

    /// <summary>The digital inputs of a Kimaldi controller (INPUT line): input number to value, both int.</summary>
    public class KimaldiOnDigitalInputEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string CommonIdDevice { get; set; }
        public Hashtable DigitalInputs { get; set; }
    }

    /// <summary>A key pressed on a Kimaldi keypad (KEY line).</summary>
    public class KimaldiOnKeyEventArgs : EventArgs
    {
        public DeviceConnection.KimaldiKey Key { get; set; }
    }

    /// <summary>A door opened or closed (DOOR line).</summary>
    public class DoorStatusEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string IdDoor { get; set; }
        public DeviceConnection.DoorStatusType DoorStatus { get; set; }
    }

    /// <summary>An Inbio controller's linked event fired (INBIO line).</summary>
    public class InbioEventTriggerEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string DeviceName { get; set; }
    }

    /// <summary>A UHF tag read (UHF line).</summary>
    public class TagUHFReceived : EventArgs
    {
        public string IdDevice { get; set; }
        public string DeviceName { get; set; }
        public string TagNumber { get; set; }
    }

    /// <summary>A UHF reader's schedule tick (UHFSCHEDULE line).</summary>
    public class UHFReaderSchedule : EventArgs
    {
        public string IdDevice { get; set; }
    }

    /// <summary>A plate read by a camera (LPR line); FileName is the image file, if any.</summary>
    public class LprPlateReceived : EventArgs
    {
        public string IdDevice { get; set; }
        public string DeviceName { get; set; }
        public string Ip { get; set; }
        public string Plate { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>A people count (COUNT line); Str is the line's text after its kind.</summary>
    public class CountPeopleReceived : EventArgs
    {
        public string IdDevice { get; set; }
        public string DeviceName { get; set; }
        public string Ip { get; set; }
        public string Str { get; set; }
        public int NumberEntries { get; set; }
        public int NumberExits { get; set; }
        public string Type { get; set; }
    }

    /// <summary>One active tag in range (TAG line).</summary>
    public class ActiveTagReceivedEventArgs : EventArgs
    {
        public string Number { get; set; }
    }

    /// <summary>The whole list of active tags in range (TAGLIST line), keyed by tag.</summary>
    public class ActiveTagCumulativeListReceivedEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public Hashtable CumulativeList { get; set; }
    }

    /// <summary>Tags newly in range, not yet in the device's recognised-tag table (TAGNEW line), keyed by tag.</summary>
    public class ActiveCumulativeListNewRecievedEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public string NameDevice { get; set; }
        public Hashtable NewMembersCumulativeList { get; set; }
    }

    /// <summary>Tags of the list whose reading was updated (TAGUPDATE line), keyed by tag.</summary>
    public class ActiveCumulativeListUpdateRecievedEventArgs : EventArgs
    {
        public string IdDevice { get; set; }
        public Hashtable UpdateMemberscumulativeList { get; set; }
    }

    #endregion
}
