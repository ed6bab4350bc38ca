/*
 * Exercises StInterface's static scanner slots through the stubbed devices. The constructor writes
 * two empty label files and a device list that names them, points POS_DEVICES at that list, and
 * wraps OnLabel in StInterface's nested callback type. Claim passes that delegate's function
 * pointer. Scan appends labels and waits for the callback to queue "slot:label" strings. Dispose
 * releases slots 0 to 2 so each test starts with free slots.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FennoRex.Tests
{
    // One class, since StInterface's slots and callback are static.
    public unsafe class StInterfaceTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName + "/";
        private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        private readonly Delegate callback;

        public StInterfaceTests()
        {
            File.WriteAllText(dir + "a", "");
            File.WriteAllText(dir + "b", "");
            // The list gives ScanA the logical name S1, a Keylock that the Scanner filter skips,
            // and ScanB an empty logical name, which the stub turns into no logical names.
            File.WriteAllText(dir + "devices", $"Scanner,ScanA,S1,{dir}a\nKeylock,LockC,K1,c\nScanner,ScanB,,{dir}b\n");
            Environment.SetEnvironmentVariable("POS_DEVICES", dir + "devices");
            // Mono hands back this delegate for its pointer, so it has StInterface's own callback type.
            Type type = typeof(StInterface).GetNestedType("scannerCallbackDelegate", BindingFlags.NonPublic);
            callback = Delegate.CreateDelegate(type, this, nameof(OnLabel));
        }

        private void OnLabel(int scannerNO, byte[] buf, int bufSize)
        {
            received.Enqueue(scannerNO + ":" + Encoding.ASCII.GetString(buf, 0, bufSize));
        }

        public void Dispose()
        {
            for (int i = 0; i < 3; i++)
                StInterface.scannerReleaseAndClose(i);
        }

        private void Claim(int slot, string name)
        {
            fixed (char* type = "Scanner")
            fixed (char* n = name)
                StInterface.scannerClaim(slot, type, n, Marshal.GetFunctionPointerForDelegate(callback));
        }

        private static string List(int bufSize)
        {
            char* buf = stackalloc char[100];
            fixed (char* type = "Scanner")
                StInterface.getListDevices(type, buf, bufSize);
            // new string(char*) stops at the first null char, so this relies on getListDevices
            // terminating its text inside the 100-char stack buffer.
            return new string(buf);
        }

        private string[] Scan(string device, params string[] labels)
        {
            File.AppendAllText(dir + device, string.Join("\n", labels) + "\n");
            // Waits up to 100 × 50 ms = 5 s for as many callbacks as labels were written.
            for (int i = 0; i < 100 && received.Count < labels.Length; i++)
                Thread.Sleep(50);
            // The extra 200 ms gives any unexpected label time to arrive before the snapshot, so
            // tests that expect no labels or exact counts can catch it.
            Thread.Sleep(200);
            return received.ToArray();
        }

        [Fact]
        public void ListsScannersIntoABufferWithRoom()
        {
            // The list is 30 chars, so a 10-char buffer is too small and must throw.
            Assert.Equal("ScanA:S1,ScanB:NO LOGICAL NAME", List(200));
            Assert.Throws<ArgumentOutOfRangeException>(() => List(10));
        }

        [Fact]
        public void EachLabelReachesTheCallbackWithItsSlot()
        {
            Claim(0, "S1");
            Claim(1, "ScanB");
            // Slot 0's S1 reads file a, so only slot 1 sees the labels appended to b, in order.
            Assert.Equal(new[] { "1:first", "1:second" }, Scan("b", "first", "second"));
        }

        [Fact]
        public void ClaimFailuresAreArgumentExceptions()
        {
            Assert.Throws<ArgumentException>(() => Claim(0, "nothing"));
            Claim(0, "S1");
            // ScanA is the device slot 0 already holds as S1, so this second claim of it must
            // fail.
            Assert.Throws<ArgumentException>(() => Claim(1, "ScanA"));
            File.Delete(dir + "b");
            // Without its label file the stub's Open throws, as for a disconnected scanner.
            Assert.Throws<ArgumentException>(() => Claim(2, "ScanB"));
        }

        [Fact]
        public void ReleasedScannerIsSilentAndCanBeClaimedAgain()
        {
            Claim(0, "S1");
            StInterface.scannerReleaseAndClose(0);
            Assert.Empty(Scan("a", "lost"));
            // Claiming S1 again in another slot shows that the release freed the device.
            Claim(1, "S1");
            Assert.Equal(new[] { "1:kept" }, Scan("a", "kept"));
        }

        [Fact]
        public void ShowMessageOpensAMessageBox()
        {
            Thread shown = new Thread(StInterface.showMessage);
            shown.Start();
            // Waits up to 5 s for the box to open on the other thread, then closes it through
            // Invoke on the box's own thread so that showMessage returns.
            for (int i = 0; i < 100 && Application.OpenForms.Count == 0; i++)
                Thread.Sleep(50);
            Form box = Application.OpenForms[0];
            box.Invoke(new Action(box.Close));
            Assert.True(shown.Join(5000));
        }
    }
}
