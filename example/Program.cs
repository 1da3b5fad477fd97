// Plays the host program: creates the input manager and calls it as the host does.
using System;
using System.Collections;
using System.Threading;
using Lnl.Video.Api.Interop;
using Lnl.Video.Api.Interop.Ex;
using LnrInput;

namespace LnrInputExample
{
    class Program
    {
        /// <summary>
        /// Each command-line argument is a caps id, queried on every device that loads.
        /// </summary>
        static void Main(string[] CapsIds)
        {
            LnrInputClient Client = new LnrInputClient();
            // Synchronized because the discovery handler adds devices, possibly from another
            // thread, while Main later copies the list.
            ArrayList Devices = ArrayList.Synchronized(new ArrayList());
            ManualResetEvent DiscoveryDone = new ManualResetEvent(false);

            Client.LogBack += LogMessage => Console.WriteLine("LogBack: " + LogMessage);
            Client.InputDeviceDiscovered += Device =>
            {
                Console.WriteLine("InputDeviceDiscovered: " + Device);
                Devices.Add(Device);
            };
            Client.DeviceDiscoveryStatus += Status =>
            {
                Console.WriteLine("DeviceDiscoveryStatus: " + Status);
                // Status 0 closes a discovery pass (the tests see 1 then 0), so it releases the
                // wait below.
                if (Status == 0)
                {
                    DiscoveryDone.Set();
                }
            };
            Client.InputClientUpdates += Updates => Console.WriteLine("InputClientUpdates: " + Updates);

            Console.WriteLine("LoadInputDrivers: " + Client.LoadInputDrivers());
            ILvEnumerator Found = Client.EnumInputDevices();
            // Waits at most 3 s; on timeout it goes on with the devices found so far.
            DiscoveryDone.WaitOne(3000);
            // EnumInputDevices can give null, as it does when no drivers are loaded.
            while (Found != null && Found.MoveNext())
            {
                Console.WriteLine("EnumInputDevices: " + Found.Current);
            }

            // ToArray takes a snapshot, so a late discovery can't change the list mid-loop.
            foreach (IInputDevice Device in Devices.ToArray())
            {
                Console.WriteLine("LoadDriverObject: " + Client.LoadDriverObject(Device));
                foreach (string Id in CapsIds)
                {
                    Console.WriteLine("GetCaps(" + Id + "): " + Client.GetCaps(Id));
                }
                // Gives the device's updates timer time to send, so GetDeviceUpdates has a latest
                // update to show.
                Thread.Sleep(2000);
                Console.WriteLine("GetDeviceUpdates: " + Client.GetDeviceUpdates());
                Console.WriteLine("CheckDriverObjectStatus: " + Client.CheckDriverObjectStatus(Device));
                Console.WriteLine("UnLoadDriverObject: " + Client.UnLoadDriverObject(Device));
            }
            Client.UnLoadDrivers();
        }
    }
}
