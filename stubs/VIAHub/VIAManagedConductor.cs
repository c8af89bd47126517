// Stand-in for the VIA hub library VIAHub (VIAManagedConductor), which is a vendor device driver
// that cannot be had. It simulates one hub that is always found, with a Novatek scalar whose flash
// is a byte array in memory; only the members that update/Novatek.cs calls are here.
using System;

namespace VIAHub
{
    public class VIAManagedConductor
    {
        private const int PageSize = 512;

        private readonly byte[] flash = new byte[4 * 1024 * 1024];
        private bool inIsp;
        private bool blockProtected;

        public bool GetDevice()
        {
            return true;
        }

        public bool EnterISP()
        {
            inIsp = true;
            return true;
        }

        /// <summary>
        /// Sets the address byte above 24 bits; the simulated 4 MiB flash lies below it.
        /// </summary>
        public void SetExntend(int extend) { }

        private bool InFlash(long address, int length)
        {
            return address >= 0 && address + length <= flash.Length;
        }

        /// <summary>
        /// Reads page number page and returns its last byte, where the firmware keeps its tag.
        /// </summary>
        public byte GetPage(uint page)
        {
            return flash[(page + 1) * PageSize - 1];
        }

        /// <summary>
        /// Programs data at address; bootArea marks the write of the boot block, which the
        /// simulated flash stores like any other.
        /// </summary>
        public bool BulkProgram(long address, byte[] data, bool bootArea)
        {
            if (!inIsp || blockProtected || !InFlash(address, data.Length))
            {
                return false;
            }
            Buffer.BlockCopy(data, 0, flash, (int)address, data.Length);
            return true;
        }

        public bool CleanPage(long address)
        {
            if (!inIsp || blockProtected || !InFlash(address, PageSize))
            {
                return false;
            }
            Array.Fill(flash, (byte)0xFF, (int)address, PageSize);
            return true;
        }

        /// <summary>
        /// Sum of the bytes of the page that starts at address.
        /// </summary>
        public uint GetPageChecksum(long address)
        {
            uint sum = 0;
            for (long i = address; i < address + PageSize; i++)
            {
                sum += flash[i];
            }
            return sum;
        }

        public void BlockProtect(bool enable)
        {
            blockProtected = enable;
        }

        public void Reset()
        {
            inIsp = false;
        }
    }
}
