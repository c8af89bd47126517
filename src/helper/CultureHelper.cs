using System.ComponentModel;
using System.Globalization;
using ValleTo.Properties;

namespace ValleTo.helper
{
    public static class CultureHelper
    {
        public static event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Later lookups, here and through Properties.Resources, use this culture.
        /// </summary>
        public static void SetCulture(string name)
        {
            Resources.Culture = new CultureInfo(name);
        }

        /// <summary>
        /// Falls back to the neutral text where the culture has no resources of its own.
        /// </summary>
        public static string Translate(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture);
        }

        public static void RefreshAllProp()
        {
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
