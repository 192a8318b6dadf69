/*
 * Reports facts about the running entry assembly and controls the application-wide DevExpress
 * skin. Name, version and build details are read fresh from the entry assembly and its file
 * version resource each time a property is read, with no caching. BuildStamp feeds BuildDate,
 * which feeds BuildDateText. VersionInfoText joins the name, version, tag, stamp and bitness into
 * one line, so a malformed version resource makes these combined properties throw as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using DevExpress.LookAndFeel;

namespace App.Core
{
    public static class AppEnvironment
    {
        /// <summary>
        /// Held for the lifetime of the process; SkinName reads from and writes to its LookAndFeel,
        /// so there is one shared skin setting.
        /// </summary>
        private static readonly DefaultLookAndFeel DefaultLookAndFeel = new DefaultLookAndFeel();
        /// <summary>
        /// Allowed values for SkinName. The check is an exact, case-sensitive string match. Because
        /// the list is public and mutable, any name added to it at runtime is accepted as well.
        /// </summary>
        public static List<string> skinNames = new List<string>
                                                     {
                                                         "Caramel",
                                                         "Money Twins",
                                                         "Lilian",
                                                         "The Asphalt World",
                                                         "iMaginary",
                                                         "Black",
                                                         "Blue",
                                                         "Coffee",
                                                         "Liquid Sky",
                                                         "London Liquid Sky",
                                                         "Glass Oceans",
                                                         "Stardust",
                                                         "Xmas 2008 Blue",
                                                         "Valentine",
                                                         "McSkin",
                                                         "Summer 2008",
                                                         "Pumpkin",
                                                         "Dark Side",
                                                         "Springtime",
                                                         "Darkroom",
                                                         "Foggy",
                                                         "High Contrast",
                                                         "Seven",
                                                         "Seven Classic",
                                                         "Sharp",
                                                         "Sharp Plus",
                                                         "Office 2007 Blue",
                                                         "Office 2007 Black",
                                                         "Office 2007 Silver",
                                                         "Office 2007 Green",
                                                         "Office 2007 Pink",
                                                         "Office 2010 Blue",
                                                         "Office 2010 Black",
                                                         "Office 2010 Silver",
                                                         "DevExpress Style",
                                                         "DevExpress Dark Style",
                                                         "Blueprint",
                                                         "Whiteprint",
                                                         "VS2010",
                                                         "Metropolis",
                                                         "Metropolis Dark",
                                                         "Office 2013"
                                                     };

        /// <summary>
        /// Gets the application name
        /// </summary>
        public static string ApplicationName
        {
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }

        /// <summary>
        /// Gets the full application description
        /// </summary>
        public static string VersionInfoText
        {
            get { return string.Format("{0}, v{1}, {2}, {3}, {4}", ApplicationName, AppVersion, BuildTag, BuildStamp, ProcessBitness); }
        }

        /// <summary>
        /// Gets the application assembly name
        /// </summary>
        public static AssemblyName AssemblyInfo
        {
            get { return Assembly.GetEntryAssembly().GetName(); }
        }

        /// <summary>
        /// Gets or sets the Theme/Skin of the application which is used for all DevExpress components
        /// </summary>
        public static string SkinName
        {
            get { return DefaultLookAndFeel.LookAndFeel.SkinName; }
            set
            {
                // Names outside skinNames are rejected before the look and feel is touched, so an
                // invalid value leaves the current skin in place.
                if (!skinNames.Contains(value))
                {
                    throw new Exception(string.Format("GlobalVariables.Skin: {0} is not a valid DevExpress skin.", value));
                }

                DefaultLookAndFeel.LookAndFeel.SetSkinStyle(value);
            }
        }

        /// <summary>
        /// Gets the application assembly version
        /// </summary>
        public static Version AppVersion
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        /// <summary>
        /// Gets the application assembly timestamp YMDH
        /// </summary>
        public static string BuildStamp
        {
            get
            {
                // Takes the first 13 characters of the product version, exactly the length of the
                // yyyy.MM.dd.HH pattern that BuildDate parses. A product version shorter than 13
                // characters makes Substring throw.
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion.Substring(0, 13);
            }
        }

        /// <summary>
        /// Gets the application timestamp in YMDH format to a DateTime
        /// </summary>
        public static DateTime BuildDate
        {
            get
            {
                // ParseExact with the invariant culture needs the stamp to match the pattern
                // exactly, including the dots and a two-digit 24-hour hour; anything else throws
                // FormatException.
                return DateTime.ParseExact(BuildStamp, "yyyy.MM.dd.HH", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets the application timestamp in YMDH format as a string
        /// </summary>
        public static string BuildDateText
        {
            // Formats with the current culture: full month name and a 12-hour clock with an AM/PM
            // designator, so hour 14 appears as 02 PM.
            get { return BuildDate.ToString("MMMM dd, yyyy - hh tt"); }
        }

        /// <summary>
        /// Gets the application assembly edition (if any)
        /// </summary>
        public static string BuildTag
        {
            get
            {
                string value = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileDescription;
                // Keeps everything from the first '[' to the end. Example: a description ending in
                // "[(Beta)]" gives "[(Beta)]", and the replacements below reduce it to Beta. A
                // description with no '[' makes IndexOf return -1, and Substring then throws.
                string final = value.Substring(value.IndexOf("[", StringComparison.Ordinal), value.Length - value.IndexOf("[", StringComparison.Ordinal));
                return final.Replace("[(", string.Empty).Replace(")]", string.Empty);
            }
        }

        /// <summary>
        /// Gets the application assembly architecture
        /// </summary>
        public static string ProcessBitness
        {
            get
            {
                // Reflects the running process, not the operating system: a 32-bit process on
                // 64-bit Windows reports 32 bit.
                return !Environment.Is64BitProcess ? "32 bit (x86)" : "64 bit (x64)";
            }
        }
    }
}
