using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Configuration;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Markup;
using System.Reflection;
using System.Windows.Media;
using System.Threading;
using System.Text;
using System.Diagnostics;

namespace LormeVia
{
    [MarkupExtensionReturnType(typeof(string))]
    public class DayOfWeekExtension : MarkupExtension
    {
        public DayOfWeekExtension()
        {
            DOW = DayOfWeek.Monday;
        }
        public DayOfWeekExtension(DayOfWeek dow)
        {
            DOW = dow;
        }
        public DayOfWeek DOW { get; set; }

        /// <summary>
        /// On an invalid CultureName the enum name in English is returned, for example "Monday".
        /// </summary>
        public static string FormattedValue(DayOfWeek value)
        {
            try
            {
                DateTimeFormatInfo dfi = new CultureInfo(LocaleMgr.Instance.CultureName, false).DateTimeFormat;
                return dfi.GetDayName(value);
            }
            catch
            {
                return value.ToString();
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                return DOW.ToString();
            }
                
            try
            {
                DateTimeFormatInfo dfi = new CultureInfo(LocaleMgr.Instance.CultureName, false).DateTimeFormat;
                return dfi.GetDayName(DOW);
            }
            catch
            {
                return DOW.ToString();
            }
        }
    }

    [MarkupExtensionReturnType(typeof(string))]
    public class HourOfDayExtension : MarkupExtension
    {
        public HourOfDayExtension()
        {
            Minute = 0;
            Hour = 9;
        }
        public HourOfDayExtension(int hour)
        {
            Minute = 0;
            Hour = hour;
        }
        public HourOfDayExtension(int hour, int minute)
        {
            Minute = minute;
            Hour = hour;
        }
        public int Hour { get; set; }
        public int Minute { get; set; }

        public static string FormattedValue(int value)
        {
            try
            {
                DateTimeFormatInfo dfi = new CultureInfo(LocaleMgr.Instance.CultureName, false).DateTimeFormat;
                DateTime dt = DateTime.Now;
                // An hour outside 0 to 23 makes the DateTime constructor throw, so the raw number
                // is returned instead. Today's date is used only to carry the time.
                DateTime dtval = new DateTime(dt.Year, dt.Month, dt.Day, value, 0, 0);
                return dtval.ToString("t", dfi); // "t" is the Short Time pattern
            }
            catch
            {
                return value.ToString();
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                return Hour.ToString();
            }

            try
            {
                DateTimeFormatInfo dfi = new CultureInfo(LocaleMgr.Instance.CultureName, false).DateTimeFormat;
                DateTime dt = DateTime.Now;
                // An invalid Hour or Minute falls back to the hour number alone, dropping the
                // minutes.
                DateTime dtval = new DateTime(dt.Year, dt.Month, dt.Day, Hour, Minute, 0);
                return dtval.ToString("t", dfi); // "t" is the Short Time pattern
            }
            catch
            {
                return Hour.ToString();
            }
        }
    }

    public class LocaleCulturesExtension : MarkupExtension
    {
        public LocaleCulturesExtension()
        {
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return LocaleMgr.Instance.GetCultures();
        }
    }

    /// <summary>
    /// XAML Extension that takes in a resource TUID and a window, and
    /// uses the localization manager to retrieve the all-important string,
    /// which then gets returned
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocaleExtension : MarkupExtension
    {
        public LocaleExtension()
        {
            tuid = string.Empty;
            AppName = "Default";
        }

        public LocaleExtension(string id)
        {
            tuid = id;
            AppName = "Default";
        }

        public LocaleExtension(string id, string appName)
        {
            tuid = id;
            AppName = appName;
        }

        /// Gets or sets the identifier of the resource to be formatted.
        public string tuid { get; set; }
        /// Gets or sets the Application Name of the resource to be formatted.
        public string AppName { get; set; }
        /// Gets or sets whether to replace double percent signs % by one in the string.
        public bool ReplacePercent { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Reads the design-mode default from metadata, which is true only when a designer has
            // overridden it. In the designer the tuid is shown in place of the lookup result.
            if ((bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue)
            {
                if (!string.IsNullOrEmpty(tuid))
                    return tuid;
                else
                    return "{missing tuid}";
            }

            string result = LocaleMgr.Instance.LookupString(tuid, AppName);
            // The lookup may return the tuid itself; ReplacePercent collapses "%%" in either case.
            return ReplacePercent ? result.Replace("%%", "%") : result;
        }
    }

    public class LocaleConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-string converter parameter falls back to the Default provider. A null value is
            // looked up as an empty tuid.
            string appName = parameter as string ?? "Default";
            return LocaleMgr.Instance.LookupString(System.Convert.ToString(value), appName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

	public class LocaleMgr
	{
        #region private variables
        private static LocaleMgr _instance = null;
        string _commonLocaleAppCultureFolder = string.Empty;
        string _cultureName = string.Empty;
        string _threeLetterCode = string.Empty;
        static string _commonLocaleFolder = string.Empty;
        static string _commonLocaleAppFolder = string.Empty;
        static string _commonLocaleAppFilePath = string.Empty;
        static string _localeFolder = string.Empty;
        static string _localeFile = string.Empty;
        static string _localeFilePath = string.Empty;
        static string _filePrefix = "file:\\";
        #endregion private variables

        #region private imports
        const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        const uint FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;
        const uint FORMAT_MESSAGE_FROM_SYSTEM     = 0x00001000;

        const int GEOCLASS_REGION = 14;
        const int GEOCLASS_NATION = 16;
        const int GEO_FRIENDLYNAME = 8;

        const uint LOCALE_SYSTEM_DEFAULT = 0x0400;
        const uint LOCALE_SDECIMAL = 0x0000000E;

        [DllImport("Kernel32.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, out IntPtr lpBuffer, uint nSize, IntPtr pArguments);

        /// <returns>
        /// If the function succeeds, the return value is NULL. If the function fails, the return value is equal to a handle to the local memory object. 
        /// </returns>
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]  // GetUserGEOID
        static extern int GetUserGeoID(int geoClass);

        [DllImport("kernel32.dll")] // GetUserDefaultLCID
        static extern int GetUserDefaultLCID();
                
        [DllImport("kernel32.dll")]
        static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);
        
        [DllImport("kernel32.dll")]
        static extern int GetLocaleInfo(uint Locale, uint LCType, [Out] StringBuilder lpLCData, int cchData);

        #endregion private imports

        #region properties
        /// <summary>
        /// Returns the location of the shared locale directory
        /// located under the Common Files folder
        /// </summary>
        public static string CommonLocaleFolder
        {
            get
            {
                // An empty value counts as unset, so setting an empty string makes the next read
                // recompute the default.
                if (string.IsNullOrEmpty(_commonLocaleFolder))
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        _commonLocaleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "Contoso", "Locale");
                    }
                    else
                    {
                        _commonLocaleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Contoso", "Locale");
                    }
                }

                return _commonLocaleFolder;
            }
            set
            {
                _commonLocaleFolder = value;
                _commonLocaleFolder = TrimFilePrefix(_commonLocaleFolder);
            }
        }

        /// <summary>
        /// The shared application level path to the locale directory
        /// </summary>
        public static string CommonLocaleAppFolder
        {
            get
            {
                // Stays empty when the ProductName app setting is missing. Dependent paths such as
                // CommonLocaleAppFilePath then remain empty too.
                if (string.IsNullOrEmpty(_commonLocaleAppFolder))
                {
                    string prodName = ConfigurationManager.AppSettings["ProductName"];
                    if (!string.IsNullOrEmpty(prodName))
                    {
                        _commonLocaleAppFolder = Path.Combine(CommonLocaleFolder, prodName);
                    }
                }
                return _commonLocaleAppFolder;
            }
            set
            {
                _commonLocaleAppFolder = value;
                _commonLocaleAppFolder = TrimFilePrefix(_commonLocaleAppFolder);
            }
        }

        /// <summary>
        /// the shared locale file path
        /// </summary>
        public static string CommonLocaleAppFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_commonLocaleAppFilePath))
                {
                    if (!string.IsNullOrEmpty(CommonLocaleAppFolder) &&
                        !string.IsNullOrEmpty(LocaleFile))
                    {
                        _commonLocaleAppFilePath = Path.Combine(CommonLocaleAppFolder, LocaleFile);
                        _commonLocaleAppFilePath = TrimFilePrefix(_commonLocaleAppFilePath);
                    }
                }
                return _commonLocaleAppFilePath;
            }
            set
            {
                _commonLocaleAppFilePath = value;
            }
        }

        /// <summary>
        /// Locale folder from the singleton instance
        /// </summary>
        public static string LocaleFolder
        {
            get
            {
                return _localeFolder;
            }
            set
            {
                _localeFolder = value;
                _localeFolder = TrimFilePrefix(_localeFolder);
            }
        }

        /// <summary>
        /// Locale file from the singleton instance
        /// </summary>
        public static string LocaleFile
        {
            get
            {
                return _localeFile;
            }
            set
            {
                _localeFile = value;
            }
        }

        /// <summary>
        /// Locale filepath from the singleton instance
        /// </summary>
        public static string LocaleFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_localeFilePath))
                {
                    if (!string.IsNullOrEmpty(LocaleFolder) &&
                        !string.IsNullOrEmpty(LocaleFile))
                    {
                        _localeFilePath = Path.Combine(LocaleFolder, LocaleFile);
                        _localeFilePath = TrimFilePrefix(_localeFilePath);
                    }
                }
                return _localeFilePath;
            }
            set
            {
                _localeFilePath = value;
            }
        }

        /// <summary>
        /// The instance
        /// </summary>
        public static LocaleMgr Instance
        {
            get
            {
                if (_instance == null)
                    CreateLocalInstance();
                return _instance;
            }
        }

        /// <summary>
        /// The culture name becomes the Locale folder root
        /// </summary>
        public string CultureName
        {
            get { return _cultureName; }
        }
        public string CultureFolder
        {
            // Always reads from the singleton, not this instance. The dash becomes an underscore,
            // so "zh-TW" gives "zh_TW.lproj".
            get { return string.Format("{0}.lproj", LocaleMgr.Instance._cultureName.Replace('-', '_')); }
        }
        public string ThreeLetterCode
        {
            get { return _threeLetterCode; }
            private set { _threeLetterCode = value; }
        }
        /// <summary>
        /// The locale directory
        /// </summary>
        public string LocaleDir { get; set; }
        public string LocaleCultureFolder
        {
            get { return LocaleDir; }
            set { LocaleDir = value; }
        }
        /// <summary>
        /// the shared application level path to the locale .lproj directory
        /// </summary>
        public string CommonLocaleAppCultureFolder
        {
            get
            {
                // Once cached, this is not recomputed when the culture changes unless
                // SetLocaleInfo assigns it again.
                if (string.IsNullOrEmpty(_commonLocaleAppCultureFolder))
                {
                    _commonLocaleAppCultureFolder = Path.Combine(CommonLocaleAppFolder, CultureFolder);
                }
                _commonLocaleAppCultureFolder = TrimFilePrefix(_commonLocaleAppCultureFolder);
                return _commonLocaleAppCultureFolder;
            }
            set
            {
                _commonLocaleAppCultureFolder = value;
            }
        }
        /// <summary>
        /// The font based on the CultureFolder
        /// </summary>
        public FontFamily Font
        {
            get
            {
                FontFamily ff;
                try
                {
                    // A font is chosen only for these four culture folders; every other culture,
                    // and any failure creating the font, gives Arial.
                    switch (LocaleMgr.Instance.CultureFolder)
                    {
                        case "zh_CN.lproj":
                            ff = new FontFamily("SimSun");
                            break;
                        case "zh_TW.lproj":
                            ff = new FontFamily("MingLiU");
                            break;
                        case "ja_JP.lproj":
                            ff = new FontFamily("MS UI Gothic");
                            break;
                        case "ko_KR.lproj":
                            ff = new FontFamily("Gulim");
                            break;
                        default:
                            return new FontFamily("Arial");
                    }
                }
                catch (Exception e) { Console.WriteLine(e.ToString()); return new FontFamily("Arial"); }
                return ff;
            }
        }
        /// <summary>
        /// Due to lack of funding for resourcing, this is a useful fallback
        /// for when a particular string is not translated...
        /// which happens a LOT
        /// </summary>
        public bool UseEnglishIfKeyNotFound { get; set; }
        /// <summary>
        /// Key is Application name defined to separate xml documents, value is the document.
        /// added to provide multiple xml documents to be used at one time
        /// i.e. application-specific xml documents
        /// </summary>
        public Dictionary<string, XmlDataProvider> Providers { get; private set; }
        #endregion properties

        /// <summary>
        /// Call this at some point in the app bootstrapping process
        /// Must be called before Instance is first used, otherwise the XML is not loaded
        /// </summary>
        /// <param name="tmxXml">the TMX XML to load into the provider</param>
        /// <param name="appName">the name of the Provider</param>
        public static void CreateInstance(string tmxXml, string appName = "Default")
        {
            CreateLocalInstance(tmxXml, false, appName);
        }

        public static void AddLocaleFromXmlString(string tmxXml, string appName = "Default")
        {
            LocaleMgr.Instance.AddLocalizationContent(tmxXml, false, appName);
        }

        public static void AddLocaleFromXmlFile(string localeFilePath, string appName = "Default")
        {
            LocaleMgr.Instance.AddLocalizationContent(localeFilePath, true, appName);
        }

        /// <summary>
        /// gets the path to the app with the filename, no "file:\\" prefix
        /// </summary>
        public static string GetExecutablePathName()
        {
            // yields a url like "file:///C:/App/bin/x86/Debug/App.exe"

            Assembly assembly = Assembly.GetExecutingAssembly();
            string file = assembly.CodeBase;
            string prefix = "file:///";
            if (file.StartsWith(prefix))
                file = file.Substring(prefix.Length);
            return file;
        }

        /// <summary>
        /// Find the path to the installation of the app
        /// </summary>
        public static string GetExecutableDirectory()
        {
            return Path.GetDirectoryName(GetExecutablePathName());
        }

        #region GEOgraphical methods
        /// <returns>The user location, by country (nation), as a valid geographical location identifier.</returns>
        public static int GetUserGeoID()
        {
            return GetUserGeoID(GEOCLASS_NATION);
        }

        /// <summary>
        /// The buffer holds 100 characters. The return code is not checked, so on failure the
        /// result is an empty string.
        /// </summary>
        public static string GetFriendlyCountryName()
        {
            string country = string.Empty;
            try
            { 
                int geoId = GetUserGeoID();
                int lcid = GetUserDefaultLCID();
                StringBuilder strb = new StringBuilder(100);
                GetGeoInfo(geoId, GEO_FRIENDLYNAME, strb, strb.Capacity, lcid);
                country = strb.ToString().Trim();
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            return country;
        }

        /// <summary>
        /// A culture counts as Chinese either by its zh- name or, failing that, by the user's
        /// nation GEO ID, so a non-Chinese culture on a machine located in those regions still
        /// returns true.
        /// </summary>
        public static bool IsChinese(CultureInfo culture)
        {
            bool isCulChinese = false;
            if (culture.Name.ToLower().StartsWith("zh-"))
            {   // if first 3 chars are zh-, then it is a CN or TW culture and is obviously chinese
                isCulChinese = true;
            }
            else
            {
                int geoId = LocaleMgr.GetUserGeoID();
                switch (geoId)
                { // if system geoid (country, region, location...) is CN, HK or TW, then considered chinese
                    case 45: // China
                    case 104: // Hong Kong
                    case 237: // Taiwan
                        isCulChinese = true;
                        break;
                    default:
                        break;
                }
            }
            return isCulChinese;
        }

        #endregion GEOgraphical methods
        /// <summary>
        /// The Culture name best supported via this product's supported cultures
        /// - Mapped: de-DE, en-US, es-ES, fr-FR, it-IT, nb-NO, nl-NL, pt-BR, sv-SE, zh-CN, zh-TW
        /// - Kept as given: cs, hu, ja, ko, pl, ru, tr
        /// </summary>
        static public string GetCultureName(string name)
        {
            string c = name;
            try
            {
                string prefix = c.Substring(0, 3).ToLower();
                switch (prefix)
                {
                    case "de-":
                        c = "de-DE";
                        break;
                    case "es-":
                        c = "es-ES";
                        break;
                    case "fr-":
                        c = "fr-FR";
                        break;
                    case "it-":
                        c = "it-IT";
                        break;
                    case "nb-":
                    case "nn-":
                        c = "nb-NO";
                        break;
                    case "nl-":
                        c = "nl-NL";
                        break;
                    case "pt-":
                        c = "pt-BR";
                        break;
                    case "sv-":
                        c = "sv-SE";
                        break;
                    case "zh-":
                        // Hong Kong and Macau are grouped with Taiwan; every other zh- name,
                        // including script tags such as zh-Hant, becomes zh-CN.
                        if (c.StartsWith("zh-TW", StringComparison.CurrentCultureIgnoreCase) ||
                            c.StartsWith("zh-HK", StringComparison.CurrentCultureIgnoreCase) ||
                            c.StartsWith("zh-MO", StringComparison.CurrentCultureIgnoreCase))    // Taiwanese
                        {
                            c = "zh-TW";
                        }
                        else // Mainland
                        {
                            c = "zh-CN";
                        }
                        break;
                    case "cs-":
                    case "hu-":
                    case "ja-":
                    case "ko-":
                    case "pl-":
                    case "ru-":
                    case "tr-":
                        {
                            // fall through to return the initial string
                            // unchanged because it's a supported locale name
                        }
                        break;
                    default:
                        c = "en-US";
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return c;
        }

        /// <summary>
        /// Converts a Windows three-letter language name to a supported three-letter code
        /// </summary>
        static public string ConvertThreeLetterWindowsLanguageName(string name)
        {
            string code = "ENG";
            try
            {
                switch (name)
                {
                    case "CES":
                    case "CZE":
                    case "CHS":
                    case "CHT":
                    case "DEU":
                    case "DUT":
                    case "NLD":
                    case "ELL":
                    case "GRE":
                    case "ENG":
                    case "ESN":
                    case "FRA":
                    case "HUN":
                    case "ITA":
                    case "JPN":
                    case "KOR":
                    case "NOR":
                    case "PLK":
                    case "POL":
                    case "POR":
                    case "PBR":
                    case "RUS":
                    case "SWE":
                    case "TUR":
                    case "TRK":
                        return name;
                    case "CSY":
                        return "CZE";
                    default:
                        break;
                }
                string culture = name.Substring(0, 2).ToLower();
                switch (culture)
                {
                    case "de":
                        code = "DEU";
                        break;
                    case "es":
                        code = "ESN";
                        break;
                    case "fr":
                        code = "FRA";
                        break;
                    case "it":
                        code = "ITA";
                        break;
                    case "nl":
                        code = "NLD";
                        break;
                    case "no":
                        code = "NOR";
                        break;
                    case "pt":
                        code = "PTB";
                        break;
                    case "sv":
                        code = "SVE";
                        break;
                    case "zh":
                        code = "CHT";
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            return code;
        }

        static public string GetErrorMessage(int errorCode)
        {
            try
            {
                Exception exc = Marshal.GetExceptionForHR(errorCode);
                return exc.Message;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return String.Empty;
            }
        }

        /// <summary>
        /// Asks the system for the message text in the given locale, letting the system allocate
        /// the buffer, which is released with LocalFree. If the call returns 0, for example when no
        /// text exists in that language, the culture-neutral GetExceptionForHR text is used
        /// instead. An invalid locale name throws, and the result is then an empty string.
        /// </summary>
        static public string GetErrorMessage(int errorCode, string locale)
        {
            string message = ""; 
            try
            {
                IntPtr ppMessageBuffer = IntPtr.Zero;
                CultureInfo ci = new CultureInfo(locale);
                uint langId = (uint) ci.LCID;
                uint dwSize = 0; // minimum buffer size, the system allocates the buffer
                uint dwBytesWritten = FormatMessage(FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_FROM_SYSTEM,
                    IntPtr.Zero, (uint) errorCode, langId, out ppMessageBuffer, dwSize, IntPtr.Zero);
                if (dwBytesWritten == 0)
                    return GetErrorMessage(errorCode);

                message = Marshal.PtrToStringUni(ppMessageBuffer);

                LocalFree(ppMessageBuffer);
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            // System messages end with a line break, which this trims.
            return message.TrimEnd();
        }

        #region Private instance functions

        /// <summary>
        /// Get the system's or app's locale data
        /// </summary>
        static void CreateLocalInstance(string xmlSource = null, bool isFilePath = true, string appName = "Default")
        {
            if (_instance != null)
                return;

            try
            {
                _instance = new LocaleMgr();

                _instance.Providers = new Dictionary<string, XmlDataProvider>();
                _instance.GetPaths();
                _instance.SetLocaleInfo(Thread.CurrentThread.CurrentUICulture.Name);
                _instance.UseEnglishIfKeyNotFound = true;

                // But if you have a file path to the locale file, then open it instead of the default XmlDoc
                if (String.IsNullOrEmpty(xmlSource) &&
                    !string.IsNullOrEmpty(LocaleFilePath) &&
                    File.Exists(LocaleFilePath))
                {
                    xmlSource = LocaleFilePath;
                }
                _instance.AddLocalizationContent(xmlSource, isFilePath, appName);
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
        }

        /// <summary>
        /// Allow the string from the locale TMX file to be adjusted for user-based user font size change
        /// </summary>
        static private string AdjustString(string stringToAdjust)
        {
            string result = stringToAdjust;
            try
            {
                // Handle hard-coded line breaks in locale string
                if (stringToAdjust.Contains(@"\n"))
                {
                    result = stringToAdjust.Replace(@"\n", Environment.NewLine);
                }
                // The test uses the original string, but the replace uses result, so a string
                // containing both "\n" and "/n" has both converted.
                if (stringToAdjust.Contains(@"/n"))
                {
                    result = result.Replace(@"/n", Environment.NewLine);
                }

                // Handle input parameter substitution
                result = result.Replace("%1$@", "{0}");
                result = result.Replace("%2$@", "{1}");
                result = result.Replace("%3$@", "{2}");
                result = result.Replace("%4$@", "{3}");
                result = result.Replace("%5$@", "{4}");
                result = result.Replace("%6$@", "{5}");
                result = result.Replace("%7$@", "{6}");
                result = result.Replace("%8$@", "{7}");
                result = result.Replace("%9$@", "{8}");
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            return result.TrimEnd();
        }

        static string TrimFilePrefix(string path)
        {
            if (path != null && path.StartsWith(_filePrefix))
                path = path.Substring(_filePrefix.Length);
            return path;
        }

        /// <summary>
        /// Used to overlay a new application set of locale data on top of the 
        /// document already loaded for the provider.
        /// 
        /// Presumes 2 things:
        /// 1) your Locale tuid are unique within all applications in your suite
        /// 2) the xml fragment defines as many TUs as you support, not just those
        /// that make this provider different from Default 
        /// (otherwise you will have spotty translations)
        /// </summary>
        void AddLocalizationContent(string xmlSource, bool isFilePath, string appName)
        {
            try
            {
                if (String.IsNullOrEmpty(xmlSource))
                    return;

                XmlDataProvider xdp;
                if (Providers.ContainsKey(appName))
                {
                    xdp = Providers[appName];
                }
                else
                {
                    xdp = new XmlDataProvider();
                    xdp.Document = new XmlDocument();
                    Providers.Add(appName, xdp);
                }

                // A provider whose document has no root yet is loaded in place. This keeps the
                // XmlDataProvider instance already handed out, so bindings still refer to it.
                if (xdp.Document.DocumentElement == null)
                {
                    LoadXML(xdp.Document, xmlSource, isFilePath);
                }
                else // foreach( TU in new XML file ) Add it to the existing document of this provider
                {
                    XmlDocument newXmlDoc = new XmlDocument();
                    LoadXML(newXmlDoc, xmlSource, isFilePath);
                    // The merge copies the direct children of the new document's root and appends
                    // them under the existing root. So the merged content lands beside the
                    // existing top-level element, not inside /tmx/body, unless both documents
                    // share that layout.
                    XmlNodeList tmxDocNodes = newXmlDoc.DocumentElement.ChildNodes; // one or more <tu> nodes
                    foreach (XmlNode node in tmxDocNodes)
                    {
                        XmlNode newNode = xdp.Document.ImportNode(node, true);
                        xdp.Document.DocumentElement.AppendChild(newNode);
                    }
                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
        }

        void LoadXML(XmlDocument xmlDocument, string xmlSource, bool isFilePath)
        {
            // A null resolver stops external DTDs and entities from being fetched while loading.
            xmlDocument.XmlResolver = null;
            // If a path is given but the file does not exist, the text is parsed as XML instead,
            // which throws on a plain path; the caller catches and logs this.
            if (isFilePath && File.Exists(xmlSource))
            { // xmlSource = path, so it's a file
                xmlDocument.Load(xmlSource);
                return;
            }
            xmlDocument.LoadXml(xmlSource);
        }

        void GetPaths()
        {
            try
            {
                if (string.IsNullOrEmpty(LocaleFolder))
                {
                    string path = LocaleMgr.GetExecutableDirectory();
                    LocaleFolder = Path.Combine(path, "Locale");
                }
                if (string.IsNullOrEmpty(LocaleFile))
                {
                    LocaleFile = ConfigurationManager.AppSettings["Locale"];
                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
        }

        /// <summary>
        /// The comparison is against the mapped supported name, not the raw name. So "de-AT" passed
        /// twice runs twice, because _cultureName holds "de-DE". The thread cultures are set before
        /// mapping, so they keep the unmapped name.
        /// </summary>
        void SetLocaleInfo(string name)
        {
            // short circuit if not needed
            if (name == _cultureName)
                return;

            try
            {
                // allows us to use Locale.CurrentCulture if needed
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(name);

                // used for finding locale strings
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);

                // change the culture name now to be one of the supported ones
                _cultureName = GetCultureName(name);

                LocaleDir = Path.Combine(LocaleFolder, CultureFolder);
                // This assigns the backing field directly. The cached folder from a previous
                // culture is replaced rather than kept by the getter's empty check.
                CommonLocaleAppCultureFolder = Path.Combine(CommonLocaleAppFolder, CultureFolder);
                ThreeLetterCode = ConvertThreeLetterWindowsLanguageName(Thread.CurrentThread.CurrentUICulture.ThreeLetterWindowsLanguageName);
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
        }
        #endregion private instance functions

        #region public instance functions
        public void SetCulture(string name)
        {
            // short circuit if not needed
            if (name == _cultureName)
                return;

            SetLocaleInfo(name);
        }

        /// <summary>
        /// Looks up the localized string for the current culture.
        /// Note: since this code is in localization infrastructure,
        /// the exception handling doesn't log an error in an automated
        /// way, but displays it on the console.
        /// </summary>
        /// <param name="tuid">the unique identifier for the string to be macro-re-placed
        /// It is called "tuid" because it is usually an English string with no spaces,
        /// capitalized, goes by the standard Translation Memory name "Text Unit IDentifier" (TUID),
        /// and is the resource name for the localized string retrieved.</param>
        /// <param name="appName">The app the string is for</param>
        /// <returns>new string</returns>
        public string LookupString(string tuid, string appName = "Default")
        {
            return LookupString(tuid, _cultureName, appName);
        }
        /// <summary>
        /// Extension version of above function for special cases
        /// </summary>
        public string LookupString(string tuid, string locale, string appName = "Default")
        {
            // The tuid is the result whenever no provider, no segment or any exception is found,
            // so callers always get a non-null string when tuid is non-null.
            string finalString = tuid;
            try
            {
                XmlDataProvider xmlDataProvider = null;
                if (LocaleMgr.Instance.Providers.ContainsKey(appName))
                {
                    xmlDataProvider = LocaleMgr.Instance.Providers[appName];
                }
                if (xmlDataProvider == null)
                    return tuid;

                // The tuid and the upper-cased locale are placed straight into the XPath text, so
                // a tuid containing an apostrophe produces an invalid expression; the exception is
                // caught and the tuid itself is returned. Language tags in the TMX are matched in
                // upper case only, for example "de-DE" is looked up as 'DE-DE'.
                string xPath = string.Format("/tmx/body/tu[@tuid='{0}']/tuv[@xml:lang='{1}']/seg", tuid, locale.ToUpper()); // LOCALE == FOLDERNAME.toUpper()
                XPathNavigator nav = xmlDataProvider.Document.CreateNavigator();
                XPathExpression compiledXPath = nav.Compile(xPath);
                // The "xml" prefix must be bound to the XML namespace through a context, or the
                // @xml:lang test fails to compile; both the first query and the English fallback
                // query use this context.
                XmlNamespaceManager ns = new XmlNamespaceManager(nav.NameTable);
                ns.AddNamespace("xml", "http://www.w3.org/XML/1998/namespace");
                compiledXPath.SetContext(ns);
                XPathNavigator xPathNavigator = nav.SelectSingleNode(compiledXPath);
                if (xPathNavigator != null)
                {
                    finalString = xPathNavigator.Value;
                }
                // A segment that exists but is empty counts the same as a missing one and falls
                // through to the EN-US lookup. If English is also missing, finalString is still
                // the empty string or the tuid, depending on which step left it.
                if (UseEnglishIfKeyNotFound && string.IsNullOrEmpty(finalString))
                {
                    xPath = string.Format("/tmx/body/tu[@tuid='{0}']/tuv[@xml:lang='EN-US']/seg", tuid);
                    compiledXPath = nav.Compile(xPath);
                    compiledXPath.SetContext(ns);
                    xPathNavigator = nav.SelectSingleNode(compiledXPath);
                    if (xPathNavigator != null)
                        finalString = xPathNavigator.Value;

                }
                // AdjustString is applied only to found text. The returned tuid is never
                // rewritten, because an empty result skips this step and a missing one leaves the
                // tuid in place.
                if (!String.IsNullOrEmpty(finalString))
                    finalString = AdjustString(finalString);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return finalString;
        }

        /// <summary>
        /// Used presumably to build the selection list of supported UI and Device Firmware languages
        /// </summary>
        /// <param name="provider">If you want to call this function before the singleton has
        /// opened the TMX file, like when you are parsing the TMX file yourself to build the
        /// select list initially at app startup, pass in an XmlDataProvider to this function</param>
        public CultureInfo[] GetCultures(XmlDataProvider provider = null)
        {
            List<CultureInfo> formatted = new List<CultureInfo>();
            try
            {
                // Without an argument, this reads the "Default" provider. If it is absent, the
                // indexer throws, the exception is logged, and an empty array is returned.
                if (provider == null)
                    provider = Instance.Providers["Default"];
                // Returns a node list containing all one or more <tuv> substructures of the first <tu> node in the file 
                XmlNode tmxFilenameSegment = provider.Document.SelectSingleNode("/tmx/body/tu");
                if (null != tmxFilenameSegment)
                {
                    List<string> unsorted = new List<string>();
                    XmlNodeList tmxLocaleSegments = tmxFilenameSegment.SelectNodes("tuv"); // get all the locales, which are the tuvs
                    foreach (XmlNode tmxNode in tmxLocaleSegments)
                    {
                        // A tuv lacking xml:lang throws here and abandons the whole list.
                        // Underscores become dashes so that CultureInfo accepts names like
                        // "zh_TW".
                        unsorted.Add(tmxNode.Attributes["xml:lang"].Value.Replace('_', '-'));
                    }
                    unsorted.Sort(StringComparer.OrdinalIgnoreCase); // tr before zh-TW
                    foreach (string culture in unsorted)
                    {
                        // A tag that is not a valid culture name is skipped, leaving the others in
                        // the list.
                        try
                        {
                            CultureInfo ci = new CultureInfo(culture);
                            formatted.Add(ci);
                        }
                        catch (Exception e) { Console.WriteLine(e.ToString()); }
                    }
                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            return formatted.ToArray();
        }
        #endregion public instance functions

	}
}
