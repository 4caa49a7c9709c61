/*
 * Keeps the launcher's current culture and maps any culture name onto one of four supported ones,
 * falling back to English. Initialize must run before GetString or SetCulture, since both read the
 * ResourceManager it creates. SetCulture saves a changed culture to the registry and resets the
 * text of every control registered through RegisterControl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Windows.Forms;
namespace PcLancher
{
    public static class LanguageManager
    {
        private static ResourceManager _resourceManager;
        /// <summary>
        /// Starts as the thread's culture when the type loads and changes only through SetCulture.
        /// </summary>
        private static CultureInfo _currentCulture = CultureInfo.CurrentCulture;
        private static readonly Dictionary<object, string> _dynamicControls = new Dictionary<object, string>();
        /// <summary>
        /// Order matters: the first matching prefix wins in both WhichCultrue and
        /// WhichBigCatCultrue.
        /// </summary>
        public static List<string> allowedCultures = new List<string> { "en", "zh", "ja", "ko" };
        public static Dictionary<string, string> culturesMap = new Dictionary<string, string>
        {
            { "en", "en-US" },
            { "zh", "zh-Hant" },
            { "ja", "ja-JP" },
            { "ko", "ko-KR" },
        };
        public static string[] languageList = new string[]
        {
                "English", "繁體中文", "日本語", "한국어"
        };

        public static void Initialize(string baseName)
        {
            _resourceManager = new ResourceManager(baseName, typeof(LanguageManager).Assembly);
        }
        /// <summary>
        /// Lower-cases the name and matches by prefix, so "zh-TW" gives "zh-Hant" and "fr-FR" falls
        /// back to "en-US". An empty argument means the current culture.
        /// </summary>
        public static string WhichCultrue(string getlanguageName = "")
        {
            var curName = _currentCulture.Name;
            if(getlanguageName != "")
            {
                curName = getlanguageName;
            }   
            string language = culturesMap["en"];
            foreach (string cul in allowedCultures)
            {
                if (curName.ToLower().StartsWith(cul))
                {
                    language = culturesMap[cul];
                    break;
                }
            }

            return  language;
        }
        /// <summary>
        /// Matches the current culture name by prefix, case-sensitively, and returns the short
        /// code; for example, "ko-KR" gives "ko".
        /// </summary>
        public static string WhichBigCatCultrue()
        {
            string language = "en";
            foreach (string cul in allowedCultures)
            {
                if (_currentCulture.Name.StartsWith(cul))
                {
                    language = cul;
                    break;
                }
            }

            return language;
        }
        public static void SetCulture(CultureInfo culture = null)
        {
            if (culture != null)
            {
                // Reference comparison, so a new CultureInfo with the same name still counts as a
                // change and rewrites the registry value.
                if (_currentCulture != culture)
                {
                    string langdesname = culture.Name;
                    Library info = new Library();
                    info.SetRegistry(GameInstallInfo.REG_GAME_LANG, langdesname);
                }
                _currentCulture = culture;   
            }
            // Runs even with a null culture, so calling SetCulture() with no argument re-applies
            // the current texts.
            ApplyLanguageToControls();
        }

        public static string GetCulture()
        {
            return WhichCultrue("");
        }     

        public static void RegisterControl(object control, string resourceKey)
        {
            // Indexer assignment, so registering the same control again replaces its key.
            _dynamicControls[control] = resourceKey;
        }

        private static void ApplyLanguageToControls()
        {
            foreach (var item in _dynamicControls)
            {
                if (item.Key is null || item.Value is null) { continue; }
                ApplyLanguageToControl(item);
            }
        }
        private static void ApplyLanguageToControl(KeyValuePair<object, string> entry)
        {
            // A key missing from the resources yields null text; entries that are neither a
            // Control nor a ToolStripItem are left untouched.
            var localizedText = _resourceManager.GetString(entry.Value, _currentCulture);
            if (entry.Key is System.Windows.Forms.Control control)
            {
                control.Text = localizedText;
            }
            else if (entry.Key is System.Windows.Forms.ToolStripItem toolStripItem)
            {
                toolStripItem.Text = localizedText;
            }
        }
        public static string GetString(string key)
        {
            return _resourceManager.GetString(key, _currentCulture);
        }
    }
}
