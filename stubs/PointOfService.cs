// Stand-in for Microsoft POS for .NET and the scanner hardware: the devices are the lines
// "Type,ServiceObjectName,LogicalName,LabelFile" of the file POS_DEVICES names, and each line
// appended to a scanner's LabelFile is one scanned label.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.PointOfService
{
    /// <summary>
    /// Imitates device discovery and a polled scanner: GetDevices builds DeviceInfo entries from
    /// the device file, CreateInstance ties a Scanner to its label file, and a 50 ms timer started
    /// by Open queues each newly appended line as a label and raises DataEvent while data events
    /// are enabled.
    /// </summary>
    public enum DeviceCompatibilities { OposAndCompatibilityLevel1 }
    public class DeviceCollection : List<DeviceInfo> { }
    public class DataEventArgs : EventArgs { }
    public class StatusUpdateEventArgs : EventArgs { }
    public class DirectIOEventArgs : EventArgs { }
    public class DeviceErrorEventArgs : EventArgs { }
    public delegate void DataEventHandler(object sender, DataEventArgs e);
    public delegate void DeviceErrorEventHandler(object sender, DeviceErrorEventArgs e);

    public class DeviceInfo
    {
        public string ServiceObjectName, LabelFile;
        public string[] LogicalNames;
    }

    public class PosExplorer
    {
        public DeviceCollection GetDevices(string type, DeviceCompatibilities compatibility)
        {
            DeviceCollection devices = new DeviceCollection();
            foreach (string[] f in File.ReadAllLines(Environment.GetEnvironmentVariable("POS_DEVICES")).Select(l => l.Split(',')))
                if (f[0] == type)
                    devices.Add(new DeviceInfo { ServiceObjectName = f[1], LogicalNames = f[2] == "" ? new string[0] : new[] { f[2] }, LabelFile = f[3] });
            return devices;
        }

        public DeviceInfo GetDevice(string type, string logicalName)
        {
            return GetDevices(type, DeviceCompatibilities.OposAndCompatibilityLevel1).FirstOrDefault(d => d.LogicalNames.Contains(logicalName));
        }

        public object CreateInstance(DeviceInfo device)
        {
            return new Scanner { labelFile = device.LabelFile };
        }
    }

    public class Scanner
    {
        private static readonly Dictionary<string, Scanner> holders = new Dictionary<string, Scanner>();
        internal string labelFile;
        private readonly Queue<byte[]> labels = new Queue<byte[]>();
        private long read = -1; // bytes of the label file already read; -1 while closed
        private Timer poll;

        public event DataEventHandler DataEvent;
        public event DeviceErrorEventHandler ErrorEvent;
        public bool DeviceEnabled, DataEventEnabled, DecodeData, AutoDisable;
        public byte[] ScanDataLabel;

        public void Open()
        {
            read = new FileInfo(labelFile).Length; // throws where the scanner isn't connected
            poll = new Timer(Poll, null, 0, 50);
        }

        public void Claim(int timeout)
        {
            lock (holders)
            {
                while (holders.TryGetValue(labelFile, out Scanner h) && h != this)
                    if (!Monitor.Wait(holders, timeout))
                        throw new TimeoutException("Claimed by another");
                holders[labelFile] = this;
            }
        }

        public void Release()
        {
            lock (holders)
                if (holders.TryGetValue(labelFile, out Scanner h) && h == this && holders.Remove(labelFile))
                    Monitor.PulseAll(holders);
            DeviceEnabled = false;
        }

        public void Close()
        {
            Release();
            lock (this)
            {
                read = -1;
                poll?.Dispose();
            }
        }

        private void Poll(object state)
        {
            lock (this)
            {
                if (read < 0)
                    return;
                byte[] all;
                try
                {
                    all = File.ReadAllBytes(labelFile);
                }
                catch (IOException) // the device is lost
                {
                    read = -1;
                    if (DeviceEnabled)
                        ErrorEvent?.Invoke(this, new DeviceErrorEventArgs());
                    return;
                }
                for (int i = (int)read, nl; (nl = Array.IndexOf(all, (byte)'\n', i)) >= 0; read = i = nl + 1)
                    if (DeviceEnabled)
                        labels.Enqueue(all.Skip(i).Take(nl - i).ToArray());
                while (DataEventEnabled && labels.Count > 0)
                {
                    byte[] label = labels.Dequeue();
                    ScanDataLabel = DecodeData ? label : new byte[0];
                    DataEventEnabled = false;
                    DeviceEnabled &= !AutoDisable;
                    DataEvent?.Invoke(this, new DataEventArgs());
                }
            }
        }
    }
}
