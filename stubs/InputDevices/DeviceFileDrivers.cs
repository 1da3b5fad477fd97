// Stand-in for the hardware input device drivers (keypads, DirectInput devices, RS-422 keypads on
// com ports), which can't be had here. A device is a text file beside this dll: each line Id=value
// is a caps value, every other line is one update, sent once every updates period while loaded.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using LnrInput;

namespace StubInputDevices
{
    /// <summary>
    /// DeviceFileDriver. What the two stand-in drivers share: the device files, the caps and the updates.
    /// It does not declare ILnrInputDeviceDriver, since LnrInput creates each type that does.
    /// </summary>
    public abstract class DeviceFileDriver
    {
        #region Members
        protected readonly string Folder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        readonly string Extension;
        readonly InputDevice.DeviceType Type;
        string[] Updates;
        Hashtable Caps;
        int NextUpdate;
        string LatestUpdate = "";
        int UpdatesTime;
        Timer UpdatesTimer;
        #endregion

        #region Events
        public event DeviceDiscoveredHandler DeviceDiscovered;
        public event InputDeviceUpdatesHandler InputDeviceUpdates;
        public event InputDeviceDiscoveryStatusHandler InputDeviceDiscoveryStatus;
        public event InputDeviceLogBackHandler InputDeviceLogBack;
        #endregion

        protected DeviceFileDriver(string Extension, InputDevice.DeviceType Type)
        {
            this.Extension = Extension;
            this.Type = Type;
        }

        public abstract bool CanEnumerateDevices();

        public virtual void EnumInputDriverDevices()
        {
        }

        public virtual void AddAvailablePortNames(ArrayList portNames)
        {
        }

        public virtual void DetectDevicesOnAvailablePorts()
        {
        }

        /// <summary>
        /// DiscoverDevices. Tells of each named device whose file exists, between the statuses 1 and 0.
        /// </summary>
        protected void DiscoverDevices(IEnumerable DeviceNames)
        {
            this.InputDeviceDiscoveryStatus?.Invoke(1);
            foreach (string DeviceName in DeviceNames)
            {
                if (File.Exists(this.DeviceFile(DeviceName)))
                {
                    InputDevice Device = new InputDevice();
                    Device.DeviceGuid = Guid.NewGuid();
                    Device.Type = this.Type;
                    Device.DeviceDriver = (ILnrInputDeviceDriver)this;
                    Device.DeviceName = DeviceName;
                    this.InputDeviceLogBack?.Invoke(this.GetType().Name + " found " + DeviceName);
                    this.DeviceDiscovered?.Invoke(Device);
                }
            }
            this.InputDeviceDiscoveryStatus?.Invoke(0);
        }

        string DeviceFile(string DeviceName)
        {
            return Path.Combine(this.Folder, DeviceName + this.Extension);
        }

        public InputDevice LoadDriverObject(InputDevice InputDev)
        {
            if (!this.CheckDriverObjectStatus(InputDev))
            {
                return null;
            }
            this.UnLoadDriverObject();
            this.Caps = new Hashtable();
            ArrayList UpdateLines = new ArrayList();
            foreach (string Line in File.ReadAllLines(this.DeviceFile(InputDev.DeviceName)))
            {
                int Split = Line.IndexOf('=');
                if (Split > 0)
                {
                    this.Caps[Line.Substring(0, Split)] = Line.Substring(Split + 1);
                }
                else
                {
                    UpdateLines.Add(Line);
                }
            }
            this.Updates = (string[])UpdateLines.ToArray(typeof(string));
            this.NextUpdate = 0;
            this.LatestUpdate = "";
            this.UpdatesTimer = new Timer(this.SendUpdate, null, this.UpdatesTime, this.UpdatesTime);
            return InputDev;
        }

        void SendUpdate(object state)
        {
            lock (this)
            {
                if (this.UpdatesTimer == null || this.Updates.Length == 0)
                {
                    return;
                }
                this.LatestUpdate = this.Updates[this.NextUpdate];
                this.NextUpdate = (this.NextUpdate + 1) % this.Updates.Length;
                this.InputDeviceUpdates?.Invoke(this.LatestUpdate);
            }
        }

        public bool CheckDriverObjectStatus(InputDevice InputDev)
        {
            return File.Exists(this.DeviceFile(InputDev.DeviceName));
        }

        public bool UnLoadDriverObject()
        {
            lock (this)
            {
                if (this.UpdatesTimer == null)
                {
                    return false;
                }
                this.UpdatesTimer.Dispose();
                this.UpdatesTimer = null;
                return true;
            }
        }

        public void DisposeDriverObject()
        {
            this.UnLoadDriverObject();
        }

        public string GetCaps(string Id)
        {
            return this.UpdatesTimer != null && this.Caps.ContainsKey(Id) ? (string)this.Caps[Id] : "";
        }

        public string GetDeviceUpdates()
        {
            return this.LatestUpdate;
        }

        public void SetUpdatesTimerRange(int UpdatesTime)
        {
            lock (this)
            {
                this.UpdatesTime = UpdatesTime;
                this.UpdatesTimer?.Change(UpdatesTime, UpdatesTime);
            }
        }
    }

    /// <summary>
    /// KeypadDriver. Enumerates its devices: each *.keys file.
    /// </summary>
    public class KeypadDriver : DeviceFileDriver, ILnrInputDeviceDriver
    {
        public KeypadDriver() : base(".keys", InputDevice.DeviceType.DirectInput)
        {
        }

        public override bool CanEnumerateDevices()
        {
            return true;
        }

        public override void EnumInputDriverDevices()
        {
            ArrayList DeviceNames = new ArrayList();
            foreach (string File in Directory.GetFiles(this.Folder, "*.keys"))
            {
                DeviceNames.Add(Path.GetFileNameWithoutExtension(File));
            }
            this.DiscoverDevices(DeviceNames);
        }
    }

    /// <summary>
    /// SerialDriver. Finds a device on each port handed in whose file <port's file name>.serial exists.
    /// </summary>
    public class SerialDriver : DeviceFileDriver, ILnrInputDeviceDriver
    {
        ArrayList PortNames = new ArrayList();

        public SerialDriver() : base(".serial", InputDevice.DeviceType.Serial)
        {
        }

        public override bool CanEnumerateDevices()
        {
            return false;
        }

        public override void AddAvailablePortNames(ArrayList portNames)
        {
            this.PortNames = portNames;
        }

        public override void DetectDevicesOnAvailablePorts()
        {
            ArrayList DeviceNames = new ArrayList();
            foreach (string PortName in this.PortNames)
            {
                DeviceNames.Add(Path.GetFileName(PortName));
            }
            new Thread(() => this.DiscoverDevices(DeviceNames)).Start();
        }
    }
}
