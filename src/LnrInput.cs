/*
 * Loads input-device driver plug-ins from an InputDevices folder beside this assembly, discovers
 * the devices they find, and exposes the results and per-device operations to COM hosts through
 * LnrInputClient. The expected order is LoadInputDrivers, then EnumInputDevices, then
 * LoadDriverObject on a discovered device. After that, GetCaps, GetDeviceUpdates and
 * CheckDriverObjectStatus talk to that device's driver until UnLoadDriverObject or UnLoadDrivers.
 * Drivers report back through events: discoveries are collected in DeviceList and re-raised to the
 * host, status events count finished drivers and hand serial-port probing from one driver to the
 * next, and update and log events are forwarded. A registry debug level turns on logging to a text
 * file and the Windows event log, InputDevice carries a discovered device's identity and owning
 * driver, and LnrEnumString wraps an enumerator for COM callers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Lnl.Video.Api.Interop;
using Lnl.Video.Api.Interop.Ex;
using System.Collections.Generic;

namespace LnrInput
{
    /// <summary>
    /// Signatures of the events each plug-in driver raises; the client attaches its private
    /// handlers to them during enumeration and device loading.
    /// </summary>
    public delegate void DeviceDiscoveredHandler(InputDevice Device);
    public delegate void InputDeviceUpdatesHandler(string Updates);
    public delegate void InputDeviceDiscoveryStatusHandler(int Status);
    public delegate void InputDeviceLogBackHandler(string LogMessage);

    /// <summary>
    /// COM-visible entry point; hosts receive the events declared below through the source
    /// interface named in these attributes, which COM interop binds to by event name.
    /// </summary>
    [Guid("DCF84BF8-5616-4CE3-92BB-8A3965A46597")]
    [ProgId("LnrInput.LnrInputClient")]
    [ComSourceInterfaces(typeof(ILvInputEvents))]
    [ComVisible(true)]
    public class LnrInputClient : ILvInputClient, IObjectSafety
    {
        #region Members
        /// <summary>
        /// Device objects reported by drivers during the latest EnumInputDevices call; cleared at
        /// the start of each call.
        /// </summary>
        ArrayList DeviceList;
        /// <summary>
        /// Driver instances created by LoadInputDrivers; null until the first load finds a driver
        /// folder.
        /// </summary>
        ArrayList InputDriverList;
        /// <summary>
        /// Drivers that cannot enumerate by themselves and must probe serial ports; they are run
        /// one after another, not in parallel.
        /// </summary>
        ArrayList AsynchInputDetectionDriverList;
        string[] DllFilenames;
        ILnrInputDeviceDriver CurrentInputDevObject;
        ILnrInputDeviceDriver DevDriver;
        /// <summary>
        /// Cursor into AsynchInputDetectionDriverList shared by EnumInputDevices, which starts the
        /// first driver, and the discovery-status handler, which advances to the next one.
        /// </summary>
        IEnumerator EnumAsynchInputDetectionDriverList;
        /// <summary>
        /// Number of drivers added by the last LoadInputDrivers; used to seed StatusReport.
        /// </summary>
        int InputDrivers;
        /// <summary>
        /// Countdown of drivers still reporting discovery; when it reaches zero or below, the host
        /// is told discovery has ended.
        /// </summary>
        int StatusReport;
        /// <summary>
        /// Update interval in milliseconds passed to every driver, kept so drivers loaded later get
        /// the same value.
        /// </summary>
        int ClientUpdatesTimeRange;
        System.Diagnostics.EventLog evLog;
        System.IO.StreamWriter logFile;
        /// <summary>
        /// Read from the registry in the default constructor; any value above zero turns on file
        /// and event-log output, and every log write guarded by this value assumes those objects
        /// exist.
        /// </summary>
        int DebugLevel;

        // Safe for scripting flags
        private const Int32 INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        /// <summary>
        /// Combined with the bit above to test requests in SetInterfaceSafetyOptions.
        /// </summary>
        private const Int32 INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;

        // Success and failure return codes.
        private const Int32 S_OK = 0;
        /// <summary>
        /// The standard unspecified-failure HRESULT; unchecked is needed because 0x80004005 exceeds
        /// Int32.MaxValue as a literal.
        /// </summary>
        private const Int32 E_FAIL = unchecked((Int32)0x80004005);
        #endregion

        #region Events
        /// <summary>
        /// Host-facing events; the nested delegate types below give their signatures, with
        /// discovered devices passed as IInputDevice.
        /// </summary>
        public event InputDeviceDiscoveredHandler InputDeviceDiscovered;
        public event InputClientUpdatesHandler InputClientUpdates;
        public event DeviceDiscoveryStatusHandler DeviceDiscoveryStatus;
        public event LogBackHandler LogBack;
        public delegate void InputDeviceDiscoveredHandler(IInputDevice Device);
        public delegate void InputClientUpdatesHandler(string Updates);
        public delegate void DeviceDiscoveryStatusHandler(int Status);
        public delegate void LogBackHandler(string LogMessage);
        #endregion

        #region Get_LV_LNVSUITE_VSTR
        /// <summary>
        /// Get_LV_LNVSUITE_VSTR. Registry key of the suite for the major and minor version of this assembly.
        /// </summary>
        /// <returns></returns>
        public string Get_LV_LNVSUITE_VSTR()
        {
            Version AsmVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string VersionString = AsmVersion.Major.ToString() + "." + AsmVersion.Minor.ToString();
            return "SOFTWARE\\Elrevex\\LNVSuite\\" + VersionString;
        }
        #endregion

        #region Construction / Destruction
        /// <summary>
        /// LnrInput contstructor.
        /// </summary>
        public LnrInputClient()
        {
            // The lists stay null until LoadInputDrivers and EnumInputDevices create them.
            this.InputDriverList = null;
            this.DeviceList = null;
            this.StatusReport = 0;
            this.InputDrivers = 0;
            this.ClientUpdatesTimeRange = 300; // In milliseconds (.3 seconds)

            // Update Log debugging
            Microsoft.Win32.RegistryKey hklmMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(this.Get_LV_LNVSUITE_VSTR());
            // A missing suite key leaves DebugLevel at zero, so no log file or event log is
            // created.
            if (hklmMachine != null)
            {
                if (hklmMachine.GetValue("InputManagerDebug") != null)
                {
                    // The cast requires the value to be stored as a DWORD; any other registry type
                    // makes the cast throw and the constructor fail.
                    this.DebugLevel = (int)hklmMachine.GetValue("InputManagerDebug");
                }
                if (this.DebugLevel > 0)
                {
                    // StreamWriter with a path overwrites any previous log, so each client
                    // instance starts a fresh file.
                    if (this.logFile == null)
                    {
                        string root = "C:\\temp";

                        // If directory does not exist, create it. 
                        if (!Directory.Exists(root))
                            Directory.CreateDirectory(root);

                        this.logFile = new StreamWriter(root + "\\LnrInputLog.txt");
                    }
                    if (this.evLog == null)
                    {
                        this.evLog = new EventLog();
                    }
                }
            }
            // No LogBack handler can be attached while the constructor runs, so this line reaches
            // only the log file, and only when debugging is on.
            Logger("Startup time = " + System.DateTime.Now.ToString());
            if (this.DebugLevel > 0)
            {
                // The event source must be registered before Source and Log are set and entries
                // written; once created it persists, so later runs skip this step.
                if (!EventLog.SourceExists("LnrInputModule"))
                {
                    EventLog.CreateEventSource("LnrInputModule", "LnrInputLog");
                }
                this.evLog.Source = "LnrInputModule";
                this.evLog.Log = "LnrInputLog";
                this.evLog.WriteEntry("Starting LnrInput module ... ");
                this.logFile.WriteLine("Starting LnrInput module ... ");
                this.logFile.Flush();
            }
        }

        /// <summary>
        /// LnrInput constructor for debugging purposes.
        /// </summary>
        /// <param name="DeviceDriver"></param>
        public LnrInputClient(
            ILnrInputDeviceDriver DeviceDriver
            )
        {
            // Only the driver is stored: DebugLevel and ClientUpdatesTimeRange stay zero and no
            // lists or log objects are created, so log calls here are silent.
            this.DevDriver = DeviceDriver;
        }
        #endregion

        #region Load Input Drivers
        /// <summary>
        /// Load plugin drivers.
        /// </summary>
        /// <returns></returns>
        public Int32 LoadInputDrivers()
        {
            // Load driver file names from disk ...
            this.DllFilenames = this.LoadDriverFileNames();

            // No driver files found so return ...
            if (this.DllFilenames == null)
            {
                // Zero means no usable base path or no InputDevices folder; an existing but empty
                // folder yields an empty array, and the method still returns 1.
                return 0;
            }

            if (this.InputDriverList == null)
            {
                this.InputDriverList = new ArrayList();
            }
            else
            {
                // The count restarts together with the list so that InputDrivers keeps matching
                // the number of listed drivers.
                this.InputDriverList.Clear();
                this.InputDrivers = 0;
            }

            Logger("In LoadInputDrivers.............");

            foreach (string dllFile in this.DllFilenames)
            {
                // Load dlls ...
                try
                {
                    // Each file has its own try, so an assembly that fails to load or to list its
                    // types is logged and skipped while the remaining files are still processed.
                    Logger("Attempting to open new filename = " + dllFile);

                    if (this.DebugLevel > 0)
                    {
                        this.logFile.WriteLine("Opening filename " + dllFile);
                        this.logFile.Flush();
                        this.evLog.WriteEntry("Opening filename " + dllFile);
                    }

                    // Need to skip this file so lnrinput does not crash when the driver is
                    // enumerated ... Ex. DirectX.Capture.dll
                    if (!(dllFile.Contains("DirectX")))
                    {
                        // The test is case-sensitive and checks the whole path, so any folder or
                        // file name containing "DirectX" is skipped.
                        Logger("Loading assembly from filename = " + dllFile);

                        // Load the plugin dll
                        Assembly asmDriver = Assembly.LoadFrom(dllFile);

                        Logger("Assembly loaded - FullName = " + asmDriver.FullName);
                        Logger("Assembly Codebase = " + asmDriver.CodeBase);
                        Logger("Assembly Location = " + asmDriver.Location);
                        Logger("Loading types from assembly ...");

                        // Get a list of all of the types inside the plugin
                        Type[] Types = asmDriver.GetTypes();

                        Logger("Found types from assembly = " + Types.Length);

                        // Search through the list of Types to find the ones that
                        // implement the ILnrInputDeviceDriver interface.
                        foreach (Type type in Types)
                        {
                            // The requested interface is found ...
                            if (type.GetInterface(typeof(ILnrInputDeviceDriver).FullName) != null)
                            {
                                // Every type whose interface list includes ILnrInputDeviceDriver,
                                // matched by full name, becomes one driver; an assembly with two
                                // such types yields two drivers.
                                if (this.DebugLevel > 0)
                                {
                                    this.logFile.WriteLine("Found new assembly " + type.GetInterface(typeof(ILnrInputDeviceDriver).FullName));
                                    this.logFile.Flush();
                                    this.evLog.WriteEntry("Found new assembly " + type.GetInterface(typeof(ILnrInputDeviceDriver).FullName));
                                }

                                Logger("Found new assembly = " + type.GetInterface(typeof(ILnrInputDeviceDriver).FullName));

                                // CreateInstance needs a parameterless constructor; if it throws,
                                // the catch below ends processing of this assembly, though drivers
                                // already created from earlier types in it stay in the list.
                                Logger("Creating an instance of the Input Device Driver ...");

                                // Create an instance of the input device driver ...
                                ILnrInputDeviceDriver ilnrDriver = (ILnrInputDeviceDriver)Activator.CreateInstance(type);

                                // Set the updates timer on the device driver.
                                ilnrDriver.SetUpdatesTimerRange(ClientUpdatesTimeRange);

                                Logger("Adding the Input Device Driver ...");

                                this.InputDriverList.Add(ilnrDriver);

                                this.InputDrivers += 1;

                                Logger("Input Device Driver added. Now InputDrivers = " + this.InputDrivers);
                            }
                        }
                    }
                    else
                    {
                        Logger("Skipping filename = " + dllFile);
                    }
                }
                catch (Exception e)
                {
                    // Only the message is recorded here, unlike the enumeration catch, which logs
                    // the full exception text.
                    Logger("Exception called while loading assemblies. Exception = " + e.Message);

                    Trace.WriteLine(e.Message);

                    if (this.DebugLevel > 0)
                    {
                        this.logFile.WriteLine(e.Message);
                        this.logFile.Flush();
                        this.evLog.WriteEntry(e.Message);
                    }
                }

            }
            // One means the folder was searched, even if no driver was created; InputDrivers or
            // the enumeration result tells whether any driver loaded.
            return 1;
        }
        #endregion

        #region EnumInputDevices
        /// <summary>
        /// Enumerate all of the input devices attached to the client.
        /// </summary>
        /// <returns></returns>
        public ILvEnumerator EnumInputDevices()
        {
            Logger("LnrInput::Enumerating input devices ...");

            // Clearing the old cursor means a status event arriving before the new queue is built
            // cannot start a driver from the previous enumeration.
            this.EnumAsynchInputDetectionDriverList = null;

            // With no loaded drivers the method returns null rather than an empty enumerator, and
            // no discovery-status events are raised.
            if (this.InputDriverList == null || (this.InputDriverList != null && this.InputDriverList.Count <= 0))
            {
                return null;
            }

            // Status 1 tells the host that discovery has begun; status 0 comes later from the
            // status handler or from the catch below.
            if (this.DeviceDiscoveryStatus != null)
            {
                this.DeviceDiscoveryStatus(1);
            }

            // The list is reused across calls, so devices from a previous enumeration are
            // discarded.
            if (this.DeviceList == null)
            {
                this.DeviceList = new ArrayList();
            }
            else
            {
                this.DeviceList.Clear();
            }
            Logger("LnrInput::Starting with clear DeviceList = " + DeviceList.Count);

            // Cleared rather than recreated; it is filled again only with drivers that need port
            // probing.
            if (this.AsynchInputDetectionDriverList != null)
            {
                this.AsynchInputDetectionDriverList.Clear();
            }

            try
            {
                IEnumerator EnumInputDriverList = this.InputDriverList.GetEnumerator();
                while (EnumInputDriverList.MoveNext())
                {
                    // Get the next input device driver object from the list
                    ILnrInputDeviceDriver InputDevDriverObject = (ILnrInputDeviceDriver)EnumInputDriverList.Current;

                    // Add the event handler for the InputDeviceDiscovered event ...
                    InputDevDriverObject.DeviceDiscovered -= new DeviceDiscoveredHandler(InputDevDriverObject_DeviceDiscovered);
                    // Removing before adding keeps exactly one subscription per handler even when
                    // EnumInputDevices runs repeatedly on the same drivers; removing a handler
                    // that is not attached does nothing.
                    InputDevDriverObject.DeviceDiscovered += new DeviceDiscoveredHandler(InputDevDriverObject_DeviceDiscovered);

                    InputDevDriverObject.InputDeviceDiscoveryStatus -= new InputDeviceDiscoveryStatusHandler(InputDevDriverObject_InputDeviceDiscoveryStatus);
                    InputDevDriverObject.InputDeviceDiscoveryStatus += new InputDeviceDiscoveryStatusHandler(InputDevDriverObject_InputDeviceDiscoveryStatus);

                    InputDevDriverObject.InputDeviceLogBack -= new InputDeviceLogBackHandler(InputDevDriverObject_InputDeviceLogBack);
                    InputDevDriverObject.InputDeviceLogBack += new InputDeviceLogBackHandler(InputDevDriverObject_InputDeviceLogBack);

                    // Can we enumerate for devices ...
                    if (InputDevDriverObject.CanEnumerateDevices())
                    {
                        Logger("LnrInput::Devices can be enumerated ... Enumerating Devices.");
                        Logger("LnrInput::Input Device Driver = " + InputDevDriverObject.GetType().ToString());

                        // Devices a driver reports before this call returns are already in
                        // DeviceList when the result enumerator below is built.
                        InputDevDriverObject.EnumInputDriverDevices(); // Calls: InputDevDriverObject_DeviceDiscovered
                    }
                    else // See if we are going to connect and enumerate for serial devices ...
                    {
                        Logger("LnrInput::Devices can not be enumerated ... Checking Com Ports.");

                        // See if we have any available Com Ports ...
                        ArrayList AvailablePortNames = this.GetAvailableSerialPorts();

                        // A null port list means no port exists or none could be opened, and such
                        // a driver is left out of probing entirely.
                        if (AvailablePortNames != null)
                        {
                            if (this.AsynchInputDetectionDriverList == null)
                            {
                                this.AsynchInputDetectionDriverList = new ArrayList();
                            }
                            Logger("LnrInput::Found Com Ports ... Adding Com Ports = " + AvailablePortNames.Count);
                            // Ports are opened and closed again for each such driver, so a port
                            // held by another program at that moment is not offered to it.
                            InputDevDriverObject.AddAvailablePortNames(AvailablePortNames);

                            // We need to detect devices on an available port, if we find one ... Add device ...
                            this.AsynchInputDetectionDriverList.Add(InputDevDriverObject);
                        }
                    }
                }

                // Call DetectDevicesOnAvailablePorts for the first device in the list ... the rest of the calls
                // should be driven from the event handler InputDevDriverObject_InputDeviceDiscoveryStatus ...
                if (this.AsynchInputDetectionDriverList != null && this.AsynchInputDetectionDriverList.Count > 0)
                {
                    // Only the first queued driver is started here; each later one is started when
                    // the previous one reports status 0, so no two drivers probe ports at once.
                    this.EnumAsynchInputDetectionDriverList = this.AsynchInputDetectionDriverList.GetEnumerator();
                    if (EnumAsynchInputDetectionDriverList.MoveNext())
                    {
                        // Get the next input device driver object from the list
                        ILnrInputDeviceDriver InputDevDriverObject = (ILnrInputDeviceDriver)EnumAsynchInputDetectionDriverList.Current;

                        InputDevDriverObject.DetectDevicesOnAvailablePorts();
                    }
                }
            }
            catch (Exception e)
            {
                // The full exception text goes to LogBack and the log file, the host is told
                // discovery has ended, and whatever devices were collected are still returned.
                Logger(e.ToString());
                Trace.WriteLine(e.Message);

                if (this.DeviceDiscoveryStatus != null)
                {
                    this.DeviceDiscoveryStatus(0);
                }
            }
            // ToArray copies the list, so the returned enumerator holds only the devices found so
            // far; devices found later by asynchronous probing reach the host only through
            // InputDeviceDiscovered.
            return new LnrEnumString(this.DeviceList.ToArray().GetEnumerator());
        }

        /// <summary>
        /// Forwards a driver log message to the host, then Logger raises LogBack again with a
        /// prefix, so subscribers receive each driver message twice.
        /// </summary>
        private void InputDevDriverObject_InputDeviceLogBack(string LogMessage)
        {
            if (this.LogBack != null)
            {
                this.LogBack(LogMessage);
            }

            Logger("LnrInput::InputDeviceLogBack = " + LogMessage);
        }

        /// <summary>
        /// Runs on whatever thread the driver raises the event from, and adds the device to
        /// DeviceList, even a null one, before notifying the host.
        /// </summary>
        private void InputDevDriverObject_DeviceDiscovered(object source)
        {
            if (source == null)
            {
                Logger("LnrInput::InputDevDriverObject_DeviceDiscovered = source is null");
            }
            else
            {
                Logger("LnrInput::InputDevDriverObject_DeviceDiscovered = " + source.ToString());
            }

            // Relies on DeviceList existing, which EnumInputDevices ensures before any driver is
            // subscribed.
            this.DeviceList.Add(source);

            object[] arg = new object[] { source };
            if (this.InputDeviceDiscovered != null)
            {
                // Each subscriber is called separately: a handler owned by a thread-bound object,
                // such as a form, is marshalled to that object's thread with a blocking Invoke,
                // while others run directly on the driver's thread.
                foreach (Delegate d in InputDeviceDiscovered.GetInvocationList())
                {
                    ISynchronizeInvoke sync = d.Target as ISynchronizeInvoke;

                    if ((sync != null) && sync.InvokeRequired)
                    {
                        sync.Invoke(d, arg);
                    }
                    else
                    {
                        // DynamicInvoke wraps an exception thrown by a handler in
                        // TargetInvocationException, which propagates back to the raising driver.
                        d.DynamicInvoke(arg);
                    }
                }
            }
        }

        /// <summary>
        /// Counts finished drivers: the first status 1 seen while the counter is zero sets it to
        /// the number of loaded drivers, and each status 0 takes one off and starts the next queued
        /// port-probing driver. With three drivers, a 1 sets the counter to 3, and three 0s bring
        /// it to 2, 1 and 0, at which point the host gets status 0.
        /// </summary>
        private void InputDevDriverObject_InputDeviceDiscoveryStatus(int status)
        {
            Logger("LnrInput::InputDevDriverObject_InputDeviceDiscoveryStatus = " + status);

            // A status 1 while the counter is already above zero changes nothing, so several
            // drivers announcing their start are counted once as a group.
            if (this.StatusReport == 0 && status == 1)
            {
                this.StatusReport = this.InputDrivers;
            }
            else if (status == 0)
            {
                // This branch is also taken when the counter is already zero, which makes it
                // negative; the check below still raises status 0 in that case.
                this.StatusReport -= 1;

                // Detect devices with the next asynchronous detection driver, if there is one ...
                if (this.EnumAsynchInputDetectionDriverList != null && this.EnumAsynchInputDetectionDriverList.MoveNext())
                {
                    ((ILnrInputDeviceDriver)this.EnumAsynchInputDetectionDriverList.Current).DetectDevicesOnAvailablePorts();
                }
            }

            // The <= test also covers negative counts, so once the count has dropped below zero
            // every further status 0 raises status 0 to the host again.
            if (this.StatusReport <= 0 && this.DeviceDiscoveryStatus != null)
            {
                this.DeviceDiscoveryStatus(0);
            }
        }
        #endregion

        #region LoadDriverObject
        /// <summary>
        /// LoadDriverObject. Load driver object from input device information.
        /// </summary>
        /// <param name="inputDev"></param>
        /// <returns></returns>
        public IInputDevice LoadDriverObject(IInputDevice inputDev)
        {
            // figure out what driver we are using by examining the data
            InputDevice InputDevObject = inputDev as InputDevice;
            // Only InputDevice instances are handled; any other IInputDevice implementation gets
            // null.
            if (InputDevObject != null)
            {
                // Add InputClientUpdates event handler ...
                InputDevObject.DeviceDriver.InputDeviceUpdates += new InputDeviceUpdatesHandler(DeviceDriver_InputClientUpdates);

                // Load driver object from input device information ...
                InputDevice InputDev = InputDevObject.DeviceDriver.LoadDriverObject(InputDevObject);

                // A null result from the driver leaves CurrentInputDevObject pointing at whichever
                // device was loaded before.
                if (InputDev != null)
                {
                    // GetCaps and GetDeviceUpdates use this driver, so loading a second device
                    // switches them over to its driver.
                    this.CurrentInputDevObject = InputDev.DeviceDriver;
                }

                Logger("LnrInput::Loaded device " + (InputDev != null ? InputDev.DeviceName : ""));

                // The update subscription stays attached even when the driver returns null;
                // UnLoadDriverObject removes it.
                return InputDev;
            }

            return null;
        }
        #endregion

        #region CheckDriverObjectStatus
        /// <summary>
        /// CheckDriverObjectStatus. Check the status of the driver.
        /// </summary>
        /// <param name="inputDev"></param>
        /// <returns></returns>
        public int CheckDriverObjectStatus(IInputDevice inputDev)
        {
            // Returns 1 only when the driver reports the device as still connected; a
            // non-InputDevice argument or a disconnected device gives 0.
            InputDevice InputDevObject = inputDev as InputDevice;
            if (InputDevObject != null)
            {
                if (!InputDevObject.DeviceDriver.CheckDriverObjectStatus(InputDevObject))
                {
                    return 0;
                }

                return 1;
            }

            return 0;
        }
        #endregion

        #region UnLoadDriverObject
        /// <summary>
        /// UnLoadDriverObject. Unload the driver object when its no longer needed.
        /// </summary>
        /// <param name="inputDev"></param>
        /// <returns></returns>
        public Int32 UnLoadDriverObject(IInputDevice inputDev)
        {
            // Callers should pass the device returned by LoadDriverObject, so that the update
            // handler is detached from the same driver it was attached to.
            InputDevice InputDevObject = inputDev as InputDevice;

            if (InputDevObject != null)
            {
                // Remove the event handler for the updates event
                InputDevObject.DeviceDriver.InputDeviceUpdates -= new InputDeviceUpdatesHandler(DeviceDriver_InputClientUpdates);

                // The argument is used only to reach its driver, which unloads its current object.
                bool Success = InputDevObject.DeviceDriver.UnLoadDriverObject();

                // On failure CurrentInputDevObject is kept, so GetCaps and GetDeviceUpdates still
                // address the driver that failed to unload.
                if (Success)
                {
                    this.CurrentInputDevObject = null;
                }

                if (!Success)
                {
                    return 0;
                }

                return 1;
            }
            return 0;
        }
        #endregion

        #region UnLoadDrivers
        /// <summary>
        /// UnLoadDrivers. Unload all of the driver objects currently loaded by the client,
        /// </summary>
        public void UnLoadDrivers()
        {
            // No drivers have been loaded yet, so there is nothing to detach.
            if (this.InputDriverList == null)
            {
                return;
            }

            // Handlers are detached before each driver unloads, so events that driver raises while
            // unloading no longer reach this client; the driver list itself is kept, so
            // EnumInputDevices can attach them again.
            IEnumerator EnumInputDriverList = this.InputDriverList.GetEnumerator();
            while (EnumInputDriverList.MoveNext())
            {
                // Get the next input device driver object from the list
                ILnrInputDeviceDriver InputDevDriverObject = (ILnrInputDeviceDriver)EnumInputDriverList.Current;

                //Remove the event handler for the InputDeviceDiscovered event ...
                InputDevDriverObject.DeviceDiscovered -= new DeviceDiscoveredHandler(InputDevDriverObject_DeviceDiscovered);

                InputDevDriverObject.InputDeviceDiscoveryStatus -= new InputDeviceDiscoveryStatusHandler(InputDevDriverObject_InputDeviceDiscoveryStatus);

                InputDevDriverObject.InputDeviceLogBack -= new InputDeviceLogBackHandler(InputDevDriverObject_InputDeviceLogBack);

                InputDevDriverObject.UnLoadDriverObject();
            }
        }
        #endregion

        #region SetUpdatesTimerRange
        /// <summary>
        /// SetUpdatesTimerRange. Set the timer to check for device updates.
        /// </summary>
        public void SetUpdatesTimerRange(int UpdatesTime)
        {
            // Save away updates time range ...
            this.ClientUpdatesTimeRange = UpdatesTime;

            // The value is stored first, so when no drivers are loaded yet, LoadInputDrivers
            // applies it to each driver it creates later.
            if (InputDriverList == null)
            {
                return;
            }

            IEnumerator EnumInputDriverList = this.InputDriverList.GetEnumerator();
            while (EnumInputDriverList.MoveNext())
            {
                // Get the next input device driver object from the list
                ILnrInputDeviceDriver InputDevDriverObject = (ILnrInputDeviceDriver)EnumInputDriverList.Current;

                // Set the updates timer on the device driver.
                InputDevDriverObject.SetUpdatesTimerRange(this.ClientUpdatesTimeRange);
            }
        }
        #endregion

        #region GetButtonList
        /// <summary>
        /// GetButtonList. Get a list of all of the logical buttons.
        /// </summary>
        /// <returns></returns>
        public string GetButtonList()
        {
            // Builds XML with one Button element per value from 0 through VK_LAST_VK_ENTRY, whose
            // Name attribute is the enum name and whose text is the numeric ID.
            XmlDocument xmlDoc = new XmlDocument();

            XmlNode newChild = xmlDoc.CreateNode(XmlNodeType.XmlDeclaration, "ButtonList", "");
            xmlDoc.AppendChild(newChild);

            XmlElement xmlElement = xmlDoc.CreateElement("ButtonList");

            // The loop is inclusive, which gives 501 elements for the range 0 to 500.
            for (int ButtonID = 0; ButtonID <= (int)LnrVKEnum.VK_LAST_VK_ENTRY; ButtonID++)
            {
                XmlElement xmlButton = xmlDoc.CreateElement("Button");
                XmlAttribute xmlName = xmlDoc.CreateAttribute("Name");
                // Numbers with no enum member, such as 31 or 200, format as their digits and
                // appear as Name="31"; ButtonID 100 yields <Button
                // Name="VK_NUM_KEY_1">100</Button>.
                xmlName.Value = ((LnrVKEnum)ButtonID).ToString();
                xmlButton.Attributes.Append(xmlName);
                XmlText xmlID = xmlDoc.CreateTextNode(ButtonID.ToString());
                xmlButton.AppendChild(xmlID);
                xmlElement.AppendChild(xmlButton);
            }

            // The element becomes the document root after the declaration; a document allows only
            // one root element.
            xmlDoc.AppendChild(xmlElement);

            // InnerXml returns the whole document as one string without added indentation.
            return xmlDoc.InnerXml;
        }
        #endregion

        #region DeviceDriver_InputClientUpdates
        /// <summary>
        /// DeviceDriver_InputClientUpdates. Handles the Client Updates events from the driver object.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private void DeviceDriver_InputClientUpdates(object info)
        {
            // Broadcast back to the host application, that device behavior has changed ...
            object[] arg = new object[] { info };
            // Uses the same per-subscriber dispatch as for discovered devices: thread-bound
            // targets are invoked on their own thread, and others run directly on the driver's
            // thread.
            if (this.InputClientUpdates != null)
            {
                foreach (Delegate d in InputClientUpdates.GetInvocationList())
                {
                    ISynchronizeInvoke sync = d.Target as ISynchronizeInvoke;

                    if ((sync != null) && sync.InvokeRequired)
                    {
                        sync.Invoke(d, arg);
                    }
                    else
                    {
                        d.DynamicInvoke(arg);
                    }
                }
            }
        }
        #endregion

        #region GetCaps
        /// <summary>
        /// GetCaps.
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public string GetCaps(string Id)
        {
            // With no device loaded, or after a successful unload, an empty string is returned.
            if (CurrentInputDevObject != null)
            {
                return CurrentInputDevObject.GetCaps(Id);
            }

            return "";
        }
        #endregion

        #region GetDeviceUpdates
        /// <summary>
        /// GetDeviceUpdates.
        /// </summary>
        /// <returns></returns>
        public string GetDeviceUpdates()
        {
            string info = "";

            if (CurrentInputDevObject != null)
            {
                info = CurrentInputDevObject.GetDeviceUpdates();

            }

            // Logged on every call, including polling with no loaded device, when info is empty.
            Logger("LnrInput::GetDeviceUpdates. info = " + info);

            return info;
        }
        #endregion

        #region Logger
        /// <summary>
        /// Logger
        /// </summary>
        /// <param name="LogMessage"></param>
        public void Logger(string LogMessage)
        {
            // LogBack is raised regardless of debug level; the file is written only when debugging
            // is on and is flushed after each line, so earlier lines are on disk if the process
            // ends abruptly.
            if (this.LogBack != null)
            {
                this.LogBack(LogMessage);
            }

            if (this.DebugLevel > 0)
            {
                this.logFile.WriteLine(LogMessage);
                this.logFile.Flush();
            }
        }
        #endregion

        #region GetConfigFilePath
        /// <summary>
        /// GetConfigFilePath
        /// </summary>
        /// <returns></returns>
        private string GetConfigFilePath()
        {
            // ConfigPath takes precedence over InstallPath; if neither value nor the key itself
            // exists, an empty string is returned.
            string ConfigFilePath = "";

            RegistryKey hklmMachine = Registry.LocalMachine.OpenSubKey(this.Get_LV_LNVSUITE_VSTR());

            if (hklmMachine != null)
            {
                if (hklmMachine.GetValue("ConfigPath") != null)
                {
                    // The cast requires a string registry value.
                    ConfigFilePath = (string)hklmMachine.GetValue("ConfigPath");
                }
                else
                    if (hklmMachine.GetValue("InstallPath") != null)
                    {
                        ConfigFilePath = (string)hklmMachine.GetValue("InstallPath");
                    }
            }

            Logger("LnrInput::ConfigFilePath = " + ConfigFilePath);
            Logger("LnrInput::DebugLevel = " + DebugLevel);

            if (this.DebugLevel > 0)
            {
                this.logFile.WriteLine(ConfigFilePath);
                this.logFile.Flush();
                this.evLog.WriteEntry(ConfigFilePath);
            }

            return ConfigFilePath;
        }
        #endregion

        #region LoadDriverFileNames
        /// <summary>
        /// LoadDriverFileNames
        /// </summary>
        /// <returns></returns>
        private string[] LoadDriverFileNames()
        {
            // CodeBase is a file URI; LocalPath turns it into a file system path so its directory
            // can be taken.
            string strPath = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            // Check to see if we an actual Path ...
            if (strPath == "")
            {
                return null;
            }

            // Append the sub directory name ...
            strPath = Path.Combine(strPath, "InputDevices");

            if (this.DebugLevel > 0)
            {
                this.logFile.WriteLine(strPath);
                this.logFile.Flush();
                this.evLog.WriteEntry(strPath);
            }

            // No driver folder, so no driver files ...
            if (!Directory.Exists(strPath))
            {
                return null;
            }

            // Only the top folder is searched and subfolders are ignored; the full paths returned
            // here are what LoadInputDrivers loads and tests for "DirectX".
            string[] strFiles = Directory.GetFiles(strPath, "*.dll");

            return strFiles;
        }
        #endregion

        #region GetAvailableSerialPorts
        /// <summary>
        /// Returns the names of ports that could be opened at this moment, or null when none could;
        /// a port left open by the test is closed again.
        /// </summary>
        private ArrayList GetAvailableSerialPorts()
        {
            SerialPort port = null;

            // Get the available com ports ...
            string[] AvailablePorts = SerialPort.GetPortNames();

            ArrayList AvailablePortNames = new ArrayList();

            foreach (string portName in AvailablePorts)
            {
                try
                {
                    // Uses 9600 baud, 8 data bits, no parity and one stop bit; these settings only
                    // matter for whether Open succeeds, since nothing is sent or read.
                    port = new SerialPort(portName, 9600);

                    // the default is Encoding.ASCII, which will mask the high bit
                    port.Encoding = Encoding.Default;

                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.StopBits = StopBits.One;

                    port.Open();

                    if (port.IsOpen)
                    {
                        // Close the com port ...
                        port.Close();
                        port.Dispose();
                        port = null;
                    }

                    // Reached only when Open did not throw; a port that throws, for example
                    // because another program holds it, is left out.
                    AvailablePortNames.Add(portName);
                }
                catch (Exception)
                {
                    // Releases a port constructed before the failure, so that a failed probe does
                    // not leave the port handle behind.
                    if (port != null)
                    {
                        port.Close();
                        port.Dispose();
                        port = null;
                    }
                }
            }

            // An empty result becomes null, which EnumInputDevices treats as having no ports to
            // probe.
            if (AvailablePortNames.Count <= 0)
            {
                AvailablePortNames = null;
            }

            return AvailablePortNames;
        }
        #endregion

        #region GetInterfaceSafetyOptions
        /// <summary>
        /// GetInterfaceSafetyOptions
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="pdwSupportedOptions"></param>
        /// <param name="pdwEnabledOptions"></param>
        /// <returns></returns>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // Set the out parameters to return: not safe for untrusted callers or data, since the client
            // loads driver dlls, opens com ports and writes files
            pdwSupportedOptions = 0;
            // Reporting zero for both means that neither safety option is supported or enabled.
            pdwEnabledOptions = 0;

            // Return with success
            return S_OK;
        }
        #endregion

        #region SetInterfaceSafetyOptions
        /// <summary>
        /// SetInterfaceSafetyOptions
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="dwOptionSetMask"></param>
        /// <param name="dwEnabledOptions"></param>
        /// <returns></returns>
        public int SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions)
        {
            // Refuse to be made safe for untrusted callers or data
            if ((dwOptionSetMask & (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA)) != 0)
            {
                // A mask of 1, 2 or 3 fails with E_FAIL; a mask of 0 requests nothing and
                // succeeds.
                return E_FAIL;
            }

            // Return with success
            return S_OK;
        }
        #endregion
    }

    /// <summary>
    /// Data record for one discovered device; drivers create it, and the client reads only
    /// DeviceDriver and DeviceName.
    /// </summary>
    [ComVisible(true)]
    public class InputDevice : IInputDevice
    {
        /// <summary>
        /// Says how the device connects.
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Default when the kind of device is not known.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Defines RS-422 behavior
            /// </summary>
            Serial = 1,
            /// <summary>
            /// Defines DirectInput Device API behavior
            /// </summary>
            DirectInput = 2,
        }

        #region Properties
        /// <summary>
        /// DeviceGuid
        /// </summary>
        public Guid DeviceGuid;

        /// <summary>
        /// Type
        /// </summary>
        public DeviceType Type;

        /// <summary>
        /// DeviceDriver
        /// </summary>
        public ILnrInputDeviceDriver DeviceDriver;

        /// <summary>
        /// SerialPort
        /// </summary>
        public SerialPort SerialPort;

        private string m_DeviceName;
        /// <summary>
        /// Set by the driver; the client logs it when a device is loaded.
        /// </summary>
        public string DeviceName
        {
            get
            {
                return m_DeviceName;
            }
            set
            {
                m_DeviceName = value;
            }
        }
        #endregion

        #region ToString
        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Used by the discovery handler's log line; returns null when no name has been set.
            return DeviceName;
        }
        #endregion
    }

    /// <summary>
    /// LnrEnumString.
    /// </summary>
    public class LnrEnumString : ILvEnumerator, IObjectSafety
    {
        /// <summary>
        /// Holds the enumerator being exposed; it is null after the parameterless constructor until
        /// SetEnumerator is called, and member calls before then throw NullReferenceException.
        /// </summary>
        private IEnumerator IENUM;

        #region IObjectSafety Members
        // Safe for scripting flags
        private const Int32 INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const Int32 INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;

        // Success return code.
        private const Int32 S_OK = 0;

        /// <summary>
        /// GetInterfaceSafetyOptions
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="pdwSupportedOptions"></param>
        /// <param name="pdwEnabledOptions"></param>
        /// <returns></returns>
        public int GetInterfaceSafetyOptions(ref Guid riid, out Int32 pdwSupportedOptions, out Int32 pdwEnabledOptions)
        {
            // Set the out parameters to return
            pdwSupportedOptions = (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA);
            // Unlike LnrInputClient, this wrapper reports both flags as supported and enabled, and
            // SetInterfaceSafetyOptions accepts any request.
            pdwEnabledOptions = (INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA);

            // Return with success
            return S_OK;
        }

        /// <summary>
        /// SetInterfaceSafetyOptions
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="dwOptionSetMask"></param>
        /// <param name="dwEnabledOptions"></param>
        /// <returns></returns>
        public int SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions)
        {
            // Return with success
            return S_OK;
        }
        #endregion

        #region Construction / Destruction
        /// <summary>
        /// LnrEnumString.
        /// </summary>
        public LnrEnumString()
        {
        }

        /// <summary>
        /// LnrEnumString.
        /// </summary>
        /// <param name="IEnum"></param>
        public LnrEnumString(
            IEnumerator IEnum
            )
        {
            // The enumerator is used as given; for EnumInputDevices it runs over a copied array,
            // so later discoveries do not change it.
            this.IENUM = IEnum;
        }
        #endregion

        #region SetEnumerator
        /// <summary>
        /// SetEnumerator.
        /// </summary>
        /// <param name="IEnum"></param>
        public void SetEnumerator(
            IEnumerator IEnum
            )
        {
            // Replaces the enumerator and discards any position reached in the old one.
            this.IENUM = IEnum;
        }
        #endregion

        #region ILvEnumerator Members
        /// <summary>
        /// Current.
        /// </summary>
        public object Current
        {
            get
            {
                // Reading before MoveNext, or after it has returned false, follows the wrapped
                // enumerator; an array enumerator throws InvalidOperationException.
                return IENUM.Current;
            }
        }

        /// <summary>
        /// MoveNext.
        /// </summary>
        /// <returns></returns>
        public bool MoveNext()
        {
            // Must be called before the first Current read.
            return IENUM.MoveNext();
        }

        /// <summary>
        /// Reset.
        /// </summary>
        public void Reset()
        {
            // Returns to before the first element, so the next MoveNext yields the first item
            // again.
            IENUM.Reset();
        }
        #endregion
    }
}
