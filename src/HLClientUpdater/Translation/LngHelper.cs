/*
 * Picks user-facing strings from localization classes found by reflection in the running assembly.
 * On the first lookup, Init scans every type under the HLClientUpdater.Localization namespace that
 * exposes all four static methods the code asks for. It records one node per type, keeps the
 * English node as the fallback, and keeps a node whose IsLCIDSupported accepts the current
 * culture's LCID. GetString asks that culture node first, then the English node, then falls back
 * to an empty string. Init throws if no English node exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HLClientUpdater;
using HLClientUpdater.Logging;

namespace HLClientUpdater.Translation
{
    /// <summary>
    /// Describes one localization class. GetTranslatedString is invoked statically with the
    /// identifier as its only argument.
    /// </summary>
    class TranslationNode
    {
        public MethodInfo GetTranslatedString;
        public string     Language;
        public string     LanguageOnEnglish;
        public bool       CurrentLCIDSupported;
    }

    public static class LCore
    {
        static int                   CurrentLCID;
        static List<TranslationNode> tNodes        = null;
        static TranslationNode       CurrentNode   = null;
        static TranslationNode       NativeNode    = null;

        /// <summary>
        /// A null result from the culture node falls through to English, so partly translated
        /// languages still show English text for missing identifiers. The result is never null.
        /// </summary>
        public static string GetString(string ident)
        {
            string str = null;
            Init();
            if (CurrentNode != null)
            {
                str = CurrentNode.GetTranslatedString.Invoke(null, new object[] { ident }) as string;
                if (str != null)
                {
                    return str;
                }
            }
            // NativeNode is set here, because Init throws rather than return without it.
            str = NativeNode.GetTranslatedString.Invoke(null, new object[] { ident }) as string;
            if (str == null)
            {
                str = "";
            }
            return str;
        }

        private static void Init()
        {
            // tNodes marks the scan as done; it is assigned before the scan, so the scan runs at
            // most once, unless it found no English translation.
            if (tNodes != null)
            {
                return;
            }
            CurrentLCID = CultureInfo.CurrentCulture.LCID;
            MainLogger.WriteLine("Current LCID={0}", CurrentLCID);
            tNodes = new List<TranslationNode>();
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (Type type in assembly.GetTypes())
            {
                // The trailing dot limits the scan to nested namespaces, so types directly in
                // HLClientUpdater.Localization are skipped.
                if (!(type.Namespace ?? "").StartsWith("HLClientUpdater.Localization."))
                {
                    continue;
                }
                var method = type.GetMethod("IsLCIDSupported");
                if (method == null)
                {
                    continue;
                }
                TranslationNode node = new TranslationNode();
                // IsLCIDSupported is called with a null target, so it must be static and return
                // bool, or the cast throws.
                node.CurrentLCIDSupported = (bool)method.Invoke(null, new object[] { CurrentLCID });
                method = type.GetMethod("GetLangNameEng");
                if (method == null)
                {
                    continue;
                }
                node.LanguageOnEnglish = method.Invoke(null, new object[0]) as string;
                method = type.GetMethod("GetLangName");
                if (method == null)
                {
                    continue;
                }
                node.Language = method.Invoke(null, new object[0]) as string;
                method = type.GetMethod("GetTranslatedString");
                if (method == null)
                {
                    continue;
                }
                node.GetTranslatedString = method;
                // The English node can also be the culture node when it accepts the current LCID.
                if (node.LanguageOnEnglish == "English")
                {
                    NativeNode = node;
                }
                if (node.CurrentLCIDSupported)
                {
                    // When several classes accept the same LCID, the one found last in the scan is
                    // used.
                    CurrentNode = node;
                }
                tNodes.Add(node);
            }
            if (CurrentNode == null)
            {
                MainLogger.WriteLine("Missing translaion for LCID {0}, usign default (English)", CurrentLCID);
            }
            else
            {
                MainLogger.WriteLine("Using specific translation ({0})", CurrentNode.LanguageOnEnglish);
            }
            if (NativeNode == null)
            {
                tNodes = null;
                throw new Exception("LocalizationCore: Unable to find native(english) translation library");
            }
        }
    }
}
