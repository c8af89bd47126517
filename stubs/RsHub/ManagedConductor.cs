// Stand-in for the RealTek hub library RsHub (ManagedConductor), which is a vendor device driver
// that cannot be had. It simulates one hub whose scalar flash is a byte array in memory; only the
// members that update/RealTekGen1.cs calls are here.
using System;
using System.IO;

namespace RsHub
{
    public class ManagedConductor
    {
        private const int BankSize = 65536;
        private const int PageSize = 256;

        private byte[] flash = new byte[256 * BankSize];
        private uint selectedDevice;
        private bool opened;
        private bool inIsp;
        private bool hwProtected = true;
        private bool swProtected = true;

        public bool LoadRTKLib(bool debugLog)
        {
            return true;
        }

        // The simulated hub needs no control method, bus speed, GPIO or default register setup.
        public void SetControlMethod(int method) { }

        public void SetI2CSpeedType(int speedType) { }

        public void SetGPIOIndex(int gpio) { }

        public void SetDefaultValue() { }

        /// <summary>
        /// A 4-byte address flash is a larger chip than the 16 MiB that 3-byte addresses reach.
        /// </summary>
        public void SetIs4ByteFlash(bool enable)
        {
            flash = new byte[(enable ? 512 : 256) * BankSize];
        }

        /// <summary>
        /// One hub while RSHUB_STANDIN_PID holds a 4-digit product id, otherwise none.
        /// </summary>
        public bool SearchDevice(out string[] devIds, out uint[] devInst, out int devNumber)
        {
            string pid = Environment.GetEnvironmentVariable("RSHUB_STANDIN_PID");
            if (pid == null || pid.Length != 4)
            {
                devIds = Array.Empty<string>();
                devInst = Array.Empty<uint>();
                devNumber = 0;
                return false;
            }

            devIds = new[] { $"USB\\VID_0BDA&PID_{pid}" };
            devInst = new uint[] { 1 };
            devNumber = 1;
            return true;
        }

        public void SetDeviceId(uint devInst)
        {
            selectedDevice = devInst;
        }

        /// <summary>
        /// 0 on success; 2 (hub not opened) for an instance that the search did not give.
        /// </summary>
        public int OpenDevice(uint devInst)
        {
            opened = devInst != 0 && devInst == selectedDevice;
            return opened ? 0 : 2;
        }

        public bool EnterISP()
        {
            inIsp = opened;
            return inIsp;
        }

        public void HWWriteProtectionDisable(int pinShare, int gpoValue)
        {
            hwProtected = !inIsp;
        }

        public bool SWWriteProtection(bool enable)
        {
            if (!opened)
            {
                return false;
            }
            swProtected = enable;
            return true;
        }

        private bool Writable(int bank)
        {
            return inIsp && !hwProtected && !swProtected && bank >= 0 && (bank + 1) * BankSize <= flash.Length;
        }

        public bool BankErase(int bank)
        {
            if (!Writable(bank))
            {
                return false;
            }
            Array.Fill(flash, (byte)0xFF, bank * BankSize, BankSize);
            return true;
        }

        /// <summary>
        /// Writes data at page (of 256 bytes) and offset inside the bank; it may not cross the bank.
        /// </summary>
        public bool WriteData(int bank, int page, int offset, byte[] data)
        {
            int start = page * PageSize + offset;
            if (!Writable(bank) || start < 0 || start + data.Length > BankSize)
            {
                return false;
            }
            Buffer.BlockCopy(data, 0, flash, bank * BankSize + start, data.Length);
            return true;
        }

        /// <summary>
        /// Leaves ISP mode; in normal mode the scalar runs from the flash with its flag at flag0..2.
        /// </summary>
        public void SwitchMode(bool normal, byte flag0, byte flag1, byte flag2)
        {
            inIsp = !normal;
        }

        public void Reset()
        {
            inIsp = false;
            opened = false;
        }

        public void ResetAll()
        {
            Reset();
            selectedDevice = 0;
        }

        public void Release()
        {
            ResetAll();
        }

        /// <summary>
        /// The simulated PD controller keeps no version record and reads as version 0; the read
        /// fails while no hub is selected.
        /// </summary>
        public bool GetPDVersion(bool debugLog, string path, out ushort version)
        {
            version = 0;
            return selectedDevice != 0;
        }

        /// <summary>
        /// Sends the PD image in ten parts and reports the percent sent through the native
        /// callback; 0 on success, 1 when the file is missing.
        /// </summary>
        public unsafe int UpdatePD(string path, IntPtr progressCallback)
        {
            if (!File.Exists(path))
            {
                return 1;
            }

            using var image = File.OpenRead(path);
            byte[] part = new byte[image.Length / 10 + 1];
            var report = (delegate* unmanaged[Stdcall]<int, void>)progressCallback;
            for (int percent = 10; percent <= 100; percent += 10)
            {
                image.ReadExactly(part, 0, (int)Math.Min(part.Length, image.Length - image.Position));
                report(percent);
            }
            return 0;
        }
    }
}
