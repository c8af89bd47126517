/*
 * One shared, mutable record of the settings from info.json: UpdateCreator's constructor fills its
 * flash, TBT, PD2, DMC and GR fields, and every reader sees the last values written.
 */
namespace ValleTo.model
{
    /// <summary>
    /// What the firmware's info.json says, shared by MainWindow and the updater builders.
    /// </summary>
    public class JsonModel
    {
        /// <summary>
        /// Built once when the type loads; fields stay null, zero or false until assigned.
        /// </summary>
        public static JsonModel Instance { get; } = new JsonModel();

        public string filePath;
        public string filePathPD;
        public string filePathDMC;
        public string filePathGR;
        public string serverVersionPD;
        public string serverVersionPD2;
        public string serverVersionScalar;
        public string newFwVersion;
        public string hub;
        public string scalar;
        public string deviceID;
        public bool TBTSupport;
        public int scalerStartBank;
        public string scalerFlagAddress;
        public int flashByte;
        public string ispSpeed;
        public int pdGpio;
        public int pinShare;
        public int gpoValue;
        public bool pdGpioConfig;
    }
}
