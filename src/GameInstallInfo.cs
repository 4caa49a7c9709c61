/*
 * Reads saved install details by value name through Library.GetRegistryValue, with one getter per
 * constant below. Each getter creates its own Library and returns the value when the lookup
 * reports success. The fallbacks differ: install path, start exe, ETag, version and time give
 * null, while language, company and product give an empty string.
 */
#nullable disable
using Microsoft.Win32;
   
       

namespace PcLancher
{
    internal class GameInstallInfo
    {
        /// <summary>
        /// Value names passed to GetRegistryValue; each getter below looks up exactly one of them.
        /// </summary>
        public const string REG_GAME_INSTALL_PATH = "install_path";
        public const string REG_GAME_INSTALL_VERSION = "install_version";
        public const string REG_GAME_INSTALL_TIME = "install_time";
        public const string REG_GAME_INSTALL_ZIP_MD5 = "install_zip_md5";
        public const string REG_GAME_INSTALL_ETAG = "install_down_etag" ;
        public const string REG_GAME_START_EXE = "gamestart_exe" ;
        public const string REG_GAME_LANG = "lang" ;
        public const string REG_GAME_INSTALL_GAMECOMPANY = "install_game_company";
        public const string REG_GAME_INSTALL_GAMEPRODUCTNAME = "install_game_product";


        /// <summary>
        /// Returns null when the lookup fails; the start exe, ETag, version and time getters follow
        /// the same pattern.
        /// </summary>
        public string GameInstallPath() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_PATH);
            if (success) {
                return value;
            }
            return null;
        }
        public string GameStarPath() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_START_EXE);
            if (success) {
                return value;
            }
            return null;
        }
        public string GameDownEtag() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_ETAG);
            if (success) {
                return value;
            }
            return null;
        }

    public string GameInstallVersion() {
        Library libraryclass = new Library();
        var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_VERSION);
        if (success) {
            return value;
        }        
        return null;
    }

   /// <summary>
   /// Unlike the other getters, this one also turns a successful but null value into an empty
   /// string, so it never returns null.
   /// </summary>
   public string GameLang() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_LANG);
            if (success) {
                return value??"";
            }
            return "";
    }

    public string GameInstallTime() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_TIME);
            if (success) {
                return value;
            }
            return null;
    }
       /// <summary>
       /// Returns an empty string on failure, but a successful lookup that yields null is passed
       /// through as null; the product getter behaves the same way.
       /// </summary>
       public string GameGameCompanyName() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_GAMECOMPANY);
            if (success) {
                return value;
            }
            return "";
        }

        public string GameGameProductName() {
            Library libraryclass = new Library();
            var (success, value) = libraryclass.GetRegistryValue(REG_GAME_INSTALL_GAMEPRODUCTNAME);
            if (success) {
                return value;
            }
            return "";
        }
    }
}
