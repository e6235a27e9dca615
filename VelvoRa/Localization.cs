using System;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Collections;
using VelvoRa.Resources;

namespace VelvoRa
{
    public class Localization
    {
        /// <summary>
        /// Extract the value of a given string key name
        /// </summary>
        /// <param name="rm">Resource object</param>
        /// <param name="name">Key name of the string in the RESX</param>
        /// <returns>The string corresponding to the key name</returns>
        private static string GetResxValueByName(ResourceManager rm, string name)
        {
            try
            {
                // Loads the resource set for the current UI culture, creating it if needed and
                // falling back to parent cultures. Then it scans the entries linearly for an
                // exact, case-sensitive key match.
                var entry = rm.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true)
                                .OfType<DictionaryEntry>()
                                .FirstOrDefault(e => e.Key.ToString() == name);

                string value = "";
                // DictionaryEntry is a struct, so when no key matches, FirstOrDefault yields an
                // entry whose Key and Value are null.
                if (entry.Value != null)
                {
                    value = entry.Value.ToString();
                }

                return value;
            }
            catch (Exception)
            {
                // Any failure while loading or scanning gives "", which callers treat as "not
                // found".
                return "";
            }
        }

        /// <summary>
        /// Extract the name of a specific value from a RESX
        /// </summary>
        /// <param name="rm">Resource object</param>
        /// <param name="value">String value in the RESX</param>
        /// <returns>The key name of the string in the RESX</returns>
        private static string GetResxNameByValue(ResourceManager rm, string value)
        {
            string result = "";
            try
            {
                var entry = rm.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true)
                                .OfType<DictionaryEntry>()
                                .FirstOrDefault(e => e.Value.ToString() == value);
                if (entry.Key != null)
                {
                    result = entry.Key.ToString();
                }
            }
            catch (Exception)
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Determines the RESX to use for localized string based on the context language
        /// </summary>
        /// <param name="inputString">String input key name to localize</param>
        /// <returns>The string corresponding to the key name, localized in the context language</returns>
        public static string GetLocalizedString(string inputString)
        {
            string localizedString = "";
            string language = Thread.CurrentThread.CurrentUICulture.Name;

            // Only the exact culture names match. For example, "fr-CA" or "en-GB" fall through to
            // the English table.
            if (language == "en-US")
            {
                localizedString = GetResxValueByName(strings_en_us.ResourceManager, inputString);
            }
            else if (language == "fr-FR")
            {
                localizedString = GetResxValueByName(strings_fr_fr.ResourceManager, inputString);
            }
            else
            {
                // Other languages not supported yet. Uses en_us to get localized string key name
                localizedString = GetResxValueByName(strings_en_us.ResourceManager, inputString);
            }


            // If there are no corresponding key name for the localized string, return the input string by defaut.
            if (string.IsNullOrEmpty(localizedString))
            {
                localizedString = inputString;
            }

            return localizedString;
        }

        /// <summary>
        /// Reverses the translation from the localize to English
        /// </summary>
        /// <param name="inputString">Input string in context language to retreive the English localized</param>
        /// <returns>The string corresponding to the English localized string</returns>
        public static string GetEnUsStringFromLocalizedString(string inputString)
        {
            string localizedString = "";

            // In English, found the localized string corresponding to the input string
            localizedString = GetResxNameByValue(strings_en_us.ResourceManager, inputString);

            // Otherwise, look for the key name among the French strings
            if(string.IsNullOrEmpty(localizedString))
            {
                // This returns a key name, not English text.
                localizedString = GetResxNameByValue(strings_fr_fr.ResourceManager, inputString);
            }

            // If there are no corresponding key name for the localized string, return the input string by defaut.
            if (string.IsNullOrEmpty(localizedString))
            {
                // Text found in neither table is passed back unchanged.
                localizedString = inputString;
            }

            return localizedString;
        }
    }
}
