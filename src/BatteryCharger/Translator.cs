using WPFLocalizeExtension.Engine;

namespace BatteryCharger
{
    /// <summary>
    /// The texts of the ResTexts dictionary in ResourceAssembly, in the culture the pages show.
    /// </summary>
    static class Translator
    {
        public static string getCurrentValue(string key)
        {
            return (string)LocalizeDictionary.Instance.GetLocalizedObject("ResourceAssembly", "ResTexts", key, LocalizeDictionary.Instance.Culture);
        }
    }
}
