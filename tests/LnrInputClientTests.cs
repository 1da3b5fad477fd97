using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml;
using Lnl.Video.Api.Interop;
using Lnl.Video.Api.Interop.Ex;
using LnrInput;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LnrInput.Tests
{
    /// <summary>
    /// The jobs of LnrInputClient, as the host uses them, with the stand-in drivers in InputDevices
    /// beside LnrInput.dll and devices as files that each test writes there.
    /// </summary>
    public class LnrInputClientTests : IDisposable
    {
        /// <summary>
        /// CodeBase is a URI, so it goes through Uri.LocalPath to become a plain path.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(LnrInputClient).Assembly.CodeBase).LocalPath), "InputDevices");
        readonly List<string> Written = new List<string>();
        /// <summary>
        /// These queues are filled by the handlers from NewClient; they are concurrent because
        /// handlers may run on timer or discovery threads while the test reads them.
        /// </summary>
        readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<int> Statuses = new ConcurrentQueue<int>();
        readonly ConcurrentQueue<InputDevice> Found = new ConcurrentQueue<InputDevice>();
        readonly ConcurrentQueue<string> Updates = new ConcurrentQueue<string>();

        /// <summary>
        /// An IInputDevice that is not an InputDevice, used to check what the client returns for
        /// such devices.
        /// </summary>
        class OtherDevice : IInputDevice
        {
        }

        public void Dispose()
        {
            foreach (string File in this.Written)
            {
                System.IO.File.Delete(File);
            }
        }

        string Write(string Name, params string[] Lines)
        {
            string File = Path.Combine(this.Folder, Name);
            System.IO.File.WriteAllLines(File, Lines);
            this.Written.Add(File);
            return File;
        }

        LnrInputClient NewClient()
        {
            LnrInputClient Client = new LnrInputClient();
            Client.LogBack += this.Log.Enqueue;
            Client.DeviceDiscoveryStatus += this.Statuses.Enqueue;
            Client.InputDeviceDiscovered += Device => this.Found.Enqueue((InputDevice)Device);
            Client.InputClientUpdates += this.Updates.Enqueue;
            return Client;
        }

        /// <summary>
        /// Fails the test unless the drivers load (result 1) and a discovery pass reports status 0
        /// within five seconds.
        /// </summary>
        LnrInputClient EnumeratedClient()
        {
            LnrInputClient Client = this.NewClient();
            Assert.Equal(1, Client.LoadInputDrivers());
            Client.EnumInputDevices();
            Assert.True(WaitFor(() => this.Statuses.Contains(0)));
            return Client;
        }

        static bool WaitFor(Func<bool> Done)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 5000 ms. The final call to Done still counts a condition
            // that is met at the deadline, and false on timeout goes to the caller's Assert.
            while (!Done() && Watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            return Done();
        }

        /// <summary>
        /// A plugin dll whose only type derives from a type of an assembly that is not there.
        /// </summary>
        string WriteBrokenPlugin()
        {
            // MissingBase is built but never saved, so the type that BrokenDriver derives from
            // can't be found when BrokenPlugin.dll is loaded from disk.
            AssemblyBuilder Missing = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("MissingBase"), AssemblyBuilderAccess.Save, Path.GetTempPath());
            Type Base = Missing.DefineDynamicModule("MissingBase", "MissingBase.dll").DefineType("MissingBase", TypeAttributes.Public).CreateType();
            AssemblyBuilder Plugin = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("BrokenPlugin"), AssemblyBuilderAccess.Save, this.Folder);
            Plugin.DefineDynamicModule("BrokenPlugin", "BrokenPlugin.dll").DefineType("BrokenDriver", TypeAttributes.Public, Base).CreateType();
            Plugin.Save("BrokenPlugin.dll");
            string File = Path.Combine(this.Folder, "BrokenPlugin.dll");
            this.Written.Add(File);
            return File;
        }

        [Fact]
        public void LoadInputDrivers_LoadsDriversAndSkipsBadAndDirectXFiles()
        {
            string NotAssembly = this.Write("NotAnAssembly.dll", "not an assembly");
            string DirectX = this.Write("DirectX.Capture.dll", "not an assembly either");
            string Broken = this.WriteBrokenPlugin();
            LnrInputClient Client = this.NewClient();

            // Three bad files still give 1, so one failing file does not fail the whole load.
            Assert.Equal(1, Client.LoadInputDrivers());

            string[] Log = this.Log.ToArray();
            // The stub assembly holds two drivers, KeypadDriver and SerialDriver, so the count
            // reaches 2.
            Assert.Contains("Input Device Driver added. Now InputDrivers = 2", Log);
            // DirectX.Capture.dll is skipped by name without being opened, while the other two
            // files are opened and at least one load ends in a logged exception.
            Assert.Contains("Skipping filename = " + DirectX, Log);
            Assert.Contains(Log, Line => Line.StartsWith("Exception called while loading assemblies"));
            Assert.Contains("Attempting to open new filename = " + NotAssembly, Log);
            Assert.Contains("Attempting to open new filename = " + Broken, Log);
        }

        [Fact]
        public void EnumInputDevices_ReportsAndReturnsTheDevicesFound()
        {
            LnrInputClient Client = this.NewClient();
            // With no drivers loaded there is nothing to enumerate: the result is null and no
            // status is raised.
            Assert.Null(Client.EnumInputDevices());
            Assert.Empty(this.Statuses);

            this.Write("A.keys", "VK_PLAY");
            this.Write("B.keys", "VK_STOP");
            Assert.Equal(1, Client.LoadInputDrivers());
            // A second LoadInputDrivers still returns 1, and the Found checks below show that each
            // device is reported once per pass, not twice.
            Assert.Equal(1, Client.LoadInputDrivers());
            ILvEnumerator Devices = Client.EnumInputDevices();

            Assert.True(WaitFor(() => this.Statuses.Contains(0)));
            // One pass gives exactly the statuses 1 and then 0.
            Assert.Equal(new[] { 1, 0 }, this.Statuses.ToArray());
            // Sorted because the order of discovery is not fixed.
            Assert.Equal(new[] { "A", "B" }, this.Found.Select(Device => Device.DeviceName).OrderBy(Name => Name));
            Assert.All(this.Found, Device => Assert.Equal(InputDevice.DeviceType.DirectInput, Device.Type));
            List<string> Walked = new List<string>();
            // The enumerator that EnumInputDevices returned holds the same devices the events
            // reported.
            while (Devices.MoveNext())
            {
                Walked.Add(((InputDevice)Devices.Current).DeviceName);
            }
            Assert.Equal(new[] { "A", "B" }, Walked.OrderBy(Name => Name));

            // A second pass is reported again in full: another 1 and 0, and each device is found a
            // second time.
            Client.EnumInputDevices();
            Assert.True(WaitFor(() => this.Statuses.Count >= 4));
            Assert.Equal(new[] { 1, 0, 1, 0 }, this.Statuses.ToArray());
            Assert.Equal(new[] { "A", "A", "B", "B" }, this.Found.Select(Device => Device.DeviceName).OrderBy(Name => Name));
        }

        [Fact]
        public void EnumInputDevices_StartsEverySerialDriverInTurn()
        {
            // Needs at least one serial port on the machine, or else indexing throws. GetFileName
            // gives the same name that SerialDriver builds from each port name.
            string Port = Path.GetFileName(SerialPort.GetPortNames()[0]);
            this.Write(Port + ".serial", "VK_PLAY");
            // A copy of the stub dll loads a second SerialDriver type, so two serial drivers
            // detect the same port. No .keys file exists, so the keypad drivers find nothing and
            // both devices are serial.
            string Copy = Path.Combine(this.Folder, "StubInputDevicesCopy.dll");
            File.Copy(Path.Combine(this.Folder, "StubInputDevices.dll"), Copy, true);
            this.Written.Add(Copy);

            this.EnumeratedClient();

            Assert.Equal(2, this.Found.Count);
            Assert.All(this.Found, Device => Assert.Equal(InputDevice.DeviceType.Serial, Device.Type));
            Assert.All(this.Found, Device => Assert.Equal(Port, Device.DeviceName));
        }

        [Fact]
        public void LoadDriverObject_UsesTheDeviceUntilUnloaded()
        {
            string File = this.Write("Use.keys", "Model=Stand-in", "First", "Second", "Third");
            LnrInputClient Client = this.EnumeratedClient();
            InputDevice Device = this.Found.Single();
            List<bool> LatestMatches = new List<bool>();
            // Checks that GetDeviceUpdates already returns each update by the time its event
            // fires.
            Client.InputClientUpdates += Update => LatestMatches.Add(Client.GetDeviceUpdates() == Update);

            Assert.Same(Device, Client.LoadDriverObject(Device));
            Assert.True(WaitFor(() => this.Updates.Count >= 3));
            Assert.Equal(new[] { "First", "Second", "Third" }, this.Updates.Take(3));
            Assert.DoesNotContain(false, LatestMatches.ToArray());
            Assert.Equal("Stand-in", Client.GetCaps("Model"));
            // CheckDriverObjectStatus gives 1 or 0, here by whether the device file exists, so
            // deleting the file gives 0 even though the device is still loaded.
            Assert.Equal(1, Client.CheckDriverObjectStatus(Device));
            System.IO.File.Delete(File);
            Assert.Equal(0, Client.CheckDriverObjectStatus(Device));
            // Unloading a loaded device gives 1, and after that every caps value reads as empty.
            Assert.Equal(1, Client.UnLoadDriverObject(Device));
            Assert.Equal("", Client.GetCaps("Model"));

            OtherDevice Other = new OtherDevice();
            // A device that is not an InputDevice gets null from loading and 0 from the status and
            // unload calls.
            Assert.Null(Client.LoadDriverObject(Other));
            Assert.Equal(0, Client.CheckDriverObjectStatus(Other));
            Assert.Equal(0, Client.UnLoadDriverObject(Other));
        }

        [Fact]
        public void SetUpdatesTimerRange_SetsTheDriversUpdatesPeriod()
        {
            this.Write("Slow.keys", "VK_PLAY");
            LnrInputClient Client = this.EnumeratedClient();
            InputDevice Device = this.Found.Single();

            // The period is set before loading. The new timer's first tick comes one full period,
            // 60 s, after the load, so the one-second wait sees no update.
            Client.SetUpdatesTimerRange(60000);
            Client.LoadDriverObject(Device);
            Thread.Sleep(1000);
            Client.UnLoadDriverObject(Device);

            Assert.Empty(this.Updates);
        }

        [Fact]
        public void UnLoadDrivers_StopsTheUpdates()
        {
            this.Write("Stop.keys", "VK_PLAY");
            LnrInputClient Client = this.EnumeratedClient();
            Client.LoadDriverObject(this.Found.Single());
            Assert.True(WaitFor(() => this.Updates.Count > 0));

            Client.UnLoadDrivers();
            // Taken after UnLoadDrivers returns, so only updates sent later would change it.
            int Sent = this.Updates.Count;
            Thread.Sleep(1000);

            Assert.Equal(Sent, this.Updates.Count);
        }

        [Fact]
        public void GetButtonList_ListsTheLogicalButtonsAsXml()
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(new LnrInputClient().GetButtonList());

            XmlNodeList Buttons = Doc.SelectNodes("/ButtonList/Button");
            // There are 501 buttons, one per ID from 0 to 500, in ID order, so Buttons[124] is the
            // button with ID 124.
            Assert.Equal(501, Buttons.Count);
            for (int ButtonID = 0; ButtonID <= 500; ButtonID++)
            {
                Assert.Equal(ButtonID.ToString(), Buttons[ButtonID].InnerText);
                Assert.Equal(((LnrVKEnum)ButtonID).ToString(), Buttons[ButtonID].Attributes["Name"].Value);
            }
            Assert.Equal("VK_PLAY", Buttons[124].Attributes["Name"].Value);
            Assert.Equal("VK_LAST_VK_ENTRY", Buttons[500].Attributes["Name"].Value);
        }

        [Fact]
        public void Logger_SendsLogBackAndWritesTheDebugLogWhenAskedInTheRegistry()
        {
            LnrInputClient Client = this.NewClient();
            Client.GetDeviceUpdates();
            // Each call sends a log line through LogBack even when the registry value is not set.
            Assert.Contains("LnrInput::GetDeviceUpdates. info = ", this.Log);

            string LogFile = "C:\\temp\\LnrInputLog.txt";
            // Writing under HKEY_LOCAL_MACHINE needs administrator rights, so this test must run
            // elevated.
            RegistryKey Key = Registry.LocalMachine.CreateSubKey(Client.Get_LV_LNVSUITE_VSTR());
            try
            {
                Key.SetValue("InputManagerDebug", 1, RegistryValueKind.DWord);
                // A new client is made after the value is set, and its construction writes the
                // starting line to the debug log.
                new LnrInputClient();

                // Opened with FileShare.ReadWrite because the client may still hold the log open
                // for writing.
                using (StreamReader Reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    Assert.Contains("Starting LnrInput module ...", Reader.ReadToEnd());
                }
            }
            finally
            {
                Key.DeleteValue("InputManagerDebug");
                File.Delete(LogFile);
            }
        }

        [Fact]
        public void ObjectSafety_ClientIsNotSafeForUntrustedScriptsAndLnrEnumStringWalksTheList()
        {
            Guid Riid = Guid.Empty;
            int Supported;
            int Enabled;
            LnrInputClient Client = new LnrInputClient();
            // The client supports and enables no options, and it refuses the IObjectSafety flags
            // for untrusted callers (1) and untrusted data (2).
            Assert.Equal(0, Client.GetInterfaceSafetyOptions(ref Riid, out Supported, out Enabled));
            Assert.Equal(new[] { 0, 0 }, new[] { Supported, Enabled });
            Assert.NotEqual(0, Client.SetInterfaceSafetyOptions(ref Riid, 1, 1));
            Assert.NotEqual(0, Client.SetInterfaceSafetyOptions(ref Riid, 2, 2));

            // LnrEnumString instead reports both flags (3 = 1 | 2) as supported and enabled, and
            // it walks the wrapped enumerator; Reset starts again from the first item.
            LnrEnumString Enum = new LnrEnumString(new[] { "a", "b" }.GetEnumerator());
            Assert.Equal(0, Enum.GetInterfaceSafetyOptions(ref Riid, out Supported, out Enabled));
            Assert.Equal(new[] { 3, 3 }, new[] { Supported, Enabled });
            Assert.True(Enum.MoveNext());
            Assert.Equal("a", Enum.Current);
            Assert.True(Enum.MoveNext());
            Assert.Equal("b", Enum.Current);
            Assert.False(Enum.MoveNext());
            Enum.Reset();
            Assert.True(Enum.MoveNext());
            Assert.Equal("a", Enum.Current);
        }
    }
}
