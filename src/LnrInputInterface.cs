using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace LnrInput
{
    #region LRN Enums
    /// <summary>
    /// Values 31 to 99 and 188 to 499 are unused. GetButtonList lists every value from 0 to
    /// VK_LAST_VK_ENTRY, so the unused ones appear under their number, and the numbers reach the
    /// host as button ids.
    /// </summary>
    public enum LnrVKEnum
    {
        VK_UNASSIGNED = 0,
        VK_1 = 1,
        VK_2 = 2,
        VK_3 = 3,
        VK_4 = 4,
        VK_5 = 5,
        VK_6 = 6,
        VK_7 = 7,
        VK_8 = 8,
        VK_9 = 9,
        VK_10 = 10,
        VK_11 = 11,
        VK_12 = 12,
        VK_13 = 13,
        VK_14 = 14,
        VK_15 = 15,
        VK_16 = 16,
        VK_17 = 17,
        VK_18 = 18,
        VK_19 = 19,
        VK_20 = 20,
        VK_21 = 21,
        VK_22 = 22,
        VK_23 = 23,
        VK_24 = 24,
        VK_25 = 25,
        VK_26 = 26,
        VK_27 = 27,
        VK_28 = 28,
        VK_29 = 29,
        VK_30 = 30,

        VK_NUM_KEY_1 = 100,
        VK_NUM_KEY_2 = 101,
        VK_NUM_KEY_3 = 102,
        VK_NUM_KEY_4 = 103,
        VK_NUM_KEY_5 = 104,
        VK_NUM_KEY_6 = 105,
        VK_NUM_KEY_7 = 106,
        VK_NUM_KEY_8 = 107,
        VK_NUM_KEY_9 = 108,
        VK_NUM_KEY_0 = 109,
        VK_MON_KEY = 110,
        VK_CAM_KEY = 111,
        VK_RECORDER = 112,
        VK_PRESET = 113,
        VK_CAMERA_POSITION = 114,
        VK_HISTORY = 115,
        VK_MINUS_KEY = 116,
        VK_PLUS_KEY = 117,
        VK_SHUTTLE_HOLD = 118,
        VK_LIVE = 119,
        VK_RECORDED = 120,
        VK_SELECT_ALL = 121,
        VK_UNSELECT_ALL = 122,
        VK_EXPORT_VIDEO = 123,
        VK_PLAY = 124,
        VK_PAUSE = 125,
        VK_STOP = 126,
        VK_SHIFT = 127,
        VK_CLEAR = 128,
        VK_WIPER = 129,
        VK_DEF_ON = 130,
        VK_MONITOR_LOCK = 131,
        VK_AUXILLIARY_1 = 132,
        VK_AUXILLIARY_2 = 133,
        VK_AUXILLIARY_3 = 134,
        VK_AUXILLIARY_4 = 135,
        VK_AUXILLIARY_5 = 136,
        VK_AUXILLIARY_6 = 137,
        VK_AUXILLIARY_7 = 138,
        VK_AUXILLIARY_8 = 139,
        VK_AUXILLIARY_9 = 140,
        VK_AUXILLIARY_10 = 141,
        VK_SEARCH = 142,
        VK_MULTI_SCREEN = 143,
        VK_ELECTRONIC_ZOOM = 144,
        VK_MARK = 145,
        VK_SEQUENCE_PAUSE = 146,
        VK_TOUR_SEQUENCE = 147,
        VK_GOTO_LAST = 148,
        VK_GOTO_SEQUENCE = 149,
        VK_OSD = 150,
        VK_ALARM_RECALL = 151,
        VK_CAMERA_FUNCTION = 152,
        VK_SUSPEND = 153,
        VK_ACKNOWLEDGE = 154,
        VK_RESET = 155,
        VK_LCD_ADJUST = 156,
        VK_LCD_SHIFT = 157,
        VK_F1 = 158,
        VK_F2 = 159,
        VK_F3 = 160,
        VK_F4 = 161,
        VK_F5 = 162,
        VK_F6 = 163,
        VK_F7 = 164,
        VK_F8 = 165,
        VK_F9 = 166,
        VK_F10 = 167,
        VK_F11 = 168,
        VK_F12 = 169,
        VK_F13 = 170,
        VK_F14 = 171,
        VK_F15 = 172,
        VK_F16 = 173,
        VK_F17 = 174,
        VK_F18 = 175,
        VK_F19 = 176,
        VK_F20 = 177,
        VK_MENU = 178,
        VK_EXIT = 179,
        VK_AUTO_FOCUS = 180,
        VK_MANUAL_FOCUS = 181,
        VK_IRIS_CLOSE = 182,
        VK_IRIS_OPEN = 183,
        VK_FOCUS_NEAR = 184,
        VK_FOCUS_FAR = 185,
        VK_PREVIOUS_WINDOW = 186,
        VK_NEXT_WINDOW = 187,
        /// <summary>
        /// Upper bound for GetButtonList; entries above it are not listed.
        /// </summary>
        VK_LAST_VK_ENTRY = 500
    }
    #endregion

    #region Interface Definitions For Input Client and Driver Objects

    /// <summary>
    /// LoadInputDrivers finds implementations in the InputDevices folder and creates them with
    /// Activator.CreateInstance, so each one needs a public parameterless constructor.
    /// </summary>
    public interface ILnrInputDeviceDriver
    {
        /// <summary>
        /// CanEnumerateDevices. Used to tell the client if the input device driver object can enumerate.
        /// If it can't the client should enumerate the connected com ports and check for the device.
        /// </summary>
        /// <returns></returns>
        bool CanEnumerateDevices();

        /// <summary>
        /// EnumInputDriverDevices. Enumerate for input devices based on how LnrInput.dll was configured 
        /// in the registry. For example, KeyPad, ActiveX Console, etc ...
        /// </summary>
        /// <returns></returns>
        void EnumInputDriverDevices();

        /// <summary>
        /// AddAvailablePortNames. Add available Com Port names to the Device Driver so it will
        /// know what Ports to look at for connected devices.
        /// </summary>
        /// <param name="portNames"></param>
        void AddAvailablePortNames(System.Collections.ArrayList portNames);

        /// <summary>
        /// Asynchronously search for devices on the list of available ports ...
        /// </summary>
        /// <returns></returns>
        void DetectDevicesOnAvailablePorts();

        /// <summary>
        /// LoadDriverObject. Load driver object from the specified device Guid.
        /// </summary>
        /// <param name="InputDev"></param>
        /// <returns></returns>
        InputDevice LoadDriverObject(InputDevice InputDev);

        /// <summary>
        /// CheckDriverObjectStatus. Check the status of the driver to find out if it is still connected.
        /// </summary>
        /// <param name="InputDev"></param>
        /// <returns></returns>
        bool CheckDriverObjectStatus(InputDevice InputDev);

        /// <summary>
        /// UnLoadDriverObject. Unload the driver object when it is no longer needed.
        /// </summary>
        /// <returns></returns>
        bool UnLoadDriverObject();

        /// <summary>
        /// DisposeDriverObject. Dispose the driver object when it is no longer needed.
        /// </summary>
        /// <returns></returns>
        void DisposeDriverObject();

        /// <summary>
        /// GetCaps. Get the caps ...
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        string GetCaps(string Id);

        /// <summary>
        /// GetDeviceUpdates. Get device updates. Gets called from client or set via a callback.
        /// </summary>
        /// <returns></returns>
        string GetDeviceUpdates();

        /// <summary>
        /// SetUpdatesTimerRange. Set the time range used for updating the data period for device updates.
        /// </summary>
        /// <param name="UpdatesTime"></param>
        void SetUpdatesTimerRange(int UpdatesTime);
        
        #region Events
        /// <summary>
        /// May be raised during EnumInputDriverDevices or later from port detection; the client
        /// adds the device to its list either way.
        /// </summary>
        event DeviceDiscoveredHandler DeviceDiscovered;
        event InputDeviceUpdatesHandler InputDeviceUpdates;
        /// <summary>
        /// The client starts the next queued serial driver only when this event carries 0, so a
        /// driver that detects on ports must raise it when finished, or later drivers never run; 1
        /// marks a start.
        /// </summary>
        event InputDeviceDiscoveryStatusHandler InputDeviceDiscoveryStatus;
        event InputDeviceLogBackHandler InputDeviceLogBack;
        #endregion
    }
    #endregion

    #region IObjectSafety
    /// <summary>
    /// IObjectSafety is defined from Microsoft to provide the "kill bit" for activex controls in IE
    /// The function are used by IE to determine the interaction with the underlying object.
    /// These functions are called in all of the address of the interface.
    /// </summary>
    [ComImport]
    [GuidAttribute("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IObjectSafety
    {
        #region Methods
        /// <summary>
        /// With PreserveSig the int result is passed to COM as the HRESULT unchanged, so E_FAIL
        /// reaches the caller as a value.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, out Int32 pdwSupportedOptions, out Int32 pdwEnabledOptions);

        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions);
        #endregion
    }
    #endregion
}
