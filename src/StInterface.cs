/*
 * Exposes POS for .NET scanner functions to native callers that pass UTF-16 strings as raw char
 * pointers and a callback as a function pointer. getListDevices turns a device enumeration into
 * one comma-separated text written into the caller's buffer. scannerClaim finds and opens a
 * scanner, claims and enables it, and stores it in one of three static slots. The data handler
 * looks up the firing scanner's slot index and passes its label bytes to the stored native
 * callback. scannerReleaseAndClose empties a slot, and scannerClaim calls it before it stores a
 * new scanner there.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.PointOfService;

namespace FennoRex
{
    public static class StInterface
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void scannerCallbackDelegate(int scannerNO, byte[] Buf, int BufSize);

        unsafe public static void getListDevices(char* ptype, void* buf, int bufSize)
        {
            // new string(char*) reads up to the first zero character, so ptype must be
            // zero-terminated.
            string deviceType = new string(ptype);
            PosExplorer posExplorer = new PosExplorer();
            DeviceCollection deviceCollection = posExplorer.GetDevices(deviceType, DeviceCompatibilities.OposAndCompatibilityLevel1);

            string str = "";
            foreach (DeviceInfo info in deviceCollection)
            {
                if (str != "")
                    str += ",";
                string logName = "NO LOGICAL NAME";
                if (info.LogicalNames.Length > 0)
                    logName = info.LogicalNames[0];  
                // Each entry is "service:logical", for example "SO1:Scan1,SO2:NO LOGICAL NAME".
                str = str + info.ServiceObjectName + ":" + logName;
            }
            fixed (char* ch = str)
            {
                // Copies only the characters, two bytes each, so "SO1:Scan1" writes 18 bytes;
                // Buffer.MemoryCopy throws when that count exceeds bufSize.
                Buffer.MemoryCopy(ch, buf, bufSize, str.Length*2);
            }
        }


        /// <summary>
        /// Slot index is the scannerNO used by claim, close and callback, so only 0 to 2 are
        /// accepted.
        /// </summary>
        private static Scanner[] posScanners;
        /// <summary>
        /// One field shared by all slots: each scannerClaim overwrites it, so every scanner reports
        /// through the callback from the most recent claim.
        /// </summary>
        private static scannerCallbackDelegate sC;
        static StInterface()
        {
            posScanners = new Scanner[3];
        }


        public static void showMessage()
        {
            System.Windows.Forms.MessageBox.Show("Hello");
        }

        private static void co_OnDataEvent(object source, DataEventArgs d)
        {
            Scanner scn = (Scanner)source;
            // The slot number is recovered by reference search; it is -1 if the scanner is not in
            // the array.
            int scannerNO = Array.IndexOf(posScanners, scn);
            byte[] Buf = scn.ScanDataLabel;
            sC(scannerNO, Buf, Buf.Length);
            // UPOS clears DataEventEnabled when it delivers a data event, so it is set again for
            // the next scan.
            scn.DataEventEnabled = true;
        }

        private static void co_OnStatusUpdateEvent(object source, StatusUpdateEventArgs d)
        {
        }

        private static void co_OnDirectIOEvent(object source, DirectIOEventArgs d)
        {
        }

        private static void co_OnErrorEvent(object source, DeviceErrorEventArgs d)
        {
            System.Media.SystemSounds.Beep.Play();
        }



        public static void scannerReleaseAndClose(int scannerNO)
        {
            Scanner scn = posScanners[scannerNO];
            if (scn != null)
            {
                try
                {
                    scn.Release(); scn.Close(); scn = null; // деактивация
                    posScanners[scannerNO] = null;
                }
                catch
                {
                    // The slot is cleared even if Release or Close throws, so a failed close still
                    // frees it; Close is still tried when Release throws.
                    try { scn.Close(); } catch { }
                    posScanners[scannerNO] = null;
                }
            }
        }
        unsafe public static void scannerClaim(int scannerNO, char* ptype, char* plogicalName, IntPtr scannerCallback)
        {
            string ScannerDeviceType = new string(ptype);
            string ScannerLogicalName = new string(plogicalName);

            PosExplorer posExplorer = new PosExplorer();
            DeviceInfo deviceInfo = posExplorer.GetDevice(ScannerDeviceType, ScannerLogicalName);
            // Falls back to matching the given name against service object names of "Scanner"
            // devices, which is the first half of each getListDevices entry.
            if (deviceInfo == null)
            {
                foreach (DeviceInfo D in posExplorer.GetDevices("Scanner", DeviceCompatibilities.OposAndCompatibilityLevel1))
                {
                    if (D.ServiceObjectName == ScannerLogicalName)
                    {
                        deviceInfo = D;
                        break;
                    }
                }
            }
            if (deviceInfo == null)
                throw new ArgumentException(String.Format("Scanner '{0}' not found", ScannerLogicalName));

            // Done before the device is opened so data events never see an unset callback.
            sC = (scannerCallbackDelegate)Marshal.GetDelegateForFunctionPointer(scannerCallback, typeof(scannerCallbackDelegate));


            Scanner scn = null;
            try
            {
                scn = (Scanner)posExplorer.CreateInstance(deviceInfo); // описание DeviceInfo содержит свойства устройства, с этим параметром вызвыаем нужный драйвер
                scn.Open(); // на этом этапе создается драйвер, устанавливается связь с драйвером и драйвером с оборудованием 
            }
            catch (Exception E)
            {
                scn = null;
                throw new ArgumentException(E.Message);
            }
            // Handlers are attached before Claim; if claiming fails the scanner is closed and
            // never stored.
            scn.DataEvent += new DataEventHandler(co_OnDataEvent);
            scn.ErrorEvent += new DeviceErrorEventHandler(co_OnErrorEvent);

            try
            {
                // Waits up to 1000 ms for exclusive access before throwing.
                scn.Claim(1000); // занять
                scn.DeviceEnabled = true; // активировать
                scn.DataEventEnabled = true; // разрешить оповещения
                scn.DecodeData = true; // декодировать ввод
                scn.AutoDisable = false; // отключение через оповещение - по умолчанию true т.е. необходимо вызывать каждый раз включение разрешения
            }
            catch (Exception E)
            {
                scn.Close();
                scn = null;
                throw new ArgumentException(E.Message);
            }
            // The scanner is stored only after every setup step succeeds; scannerNO must be 0 to
            // 2, and an existing entry is released and closed first.
            scannerReleaseAndClose(scannerNO);
            posScanners[scannerNO] = scn;
        }

    }

}
