/*
 * Declares a holder class with one public Devices field.
 */
using RsHub.net;

namespace ValleTo
{
    public class Info
    {
        public Devices devices;
    }
}
