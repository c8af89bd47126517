namespace ValleTo.model
{
    /// <summary>
    /// What the connected monitor reports over DDC/CI.
    /// </summary>
    public class MonitorModel
    {
        public static MonitorModel Instance { get; } = new MonitorModel();

        public string fwVersion;
        public string fwVersionPD;
        public string fwVersionStr;
        public string panelName;
        public string monitorName;
        public string inputSource;
    }
}
