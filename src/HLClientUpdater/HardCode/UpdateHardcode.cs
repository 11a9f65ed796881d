/*
 * Finds hook classes by reflection and runs them by pack name. Init must run first: it fills the
 * shared static HardCodes list from the executing assembly. PostUpdate and IsPackPresent then pick
 * every entry whose pack name matches and invoke its methods with the game directory as the only
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HLClientUpdater.HardCode
{
    public class HardcodeNode
    {
        /// <summary>
        /// Both hooks are invoked with a null target and one string argument, so they must be
        /// static methods that take the game directory.
        /// </summary>
        public MethodInfo CheckIsPresent;
        public MethodInfo PostUpdate;
        public string PackName;

        public HardcodeNode(MethodInfo checkIsPresent, MethodInfo postUpdate, string packName)
        {
            CheckIsPresent = checkIsPresent;
            PostUpdate = postUpdate;
            PackName = packName;
        }
    }

    public class HardcodeManager
    {
        /// <summary>
        /// Stays null until Init runs, so calling PostUpdate or IsPackPresent before that throws
        /// NullReferenceException.
        /// </summary>
        public static List<HardcodeNode> HardCodes;
        
        public static void Init()
        {
            if (HardCodes == null)
            {
                HardCodes = new List<HardcodeNode>();
            }
            HardCodes.Clear();

            var assembly = Assembly.GetExecutingAssembly();
            foreach (Type type in assembly.GetTypes())
            {
                // Types directly in this namespace, such as these manager classes, are skipped;
                // only types in its sub-namespaces count as hooks. A type with no namespace is
                // compared as an empty string and skipped.
                if (type.Namespace == "HLClientUpdater.HardCode")
                {
                    continue;
                }

                if (!(type.Namespace ?? "").StartsWith("HLClientUpdater.HardCode."))
                {
                    continue;
                }

                // GetMethod with only a name finds public methods, and a type lacking any of the
                // three methods is ignored.
                MethodInfo checkIsPresent = type.GetMethod("CheckIsPresent");
                if (checkIsPresent == null)
                {
                    continue;
                }

                MethodInfo postUpdate = type.GetMethod("PostUpdate");
                if (postUpdate == null)
                {
                    continue;
                }

                MethodInfo getPackName = type.GetMethod("GetPackName");
                if (getPackName == null)
                {
                    continue;
                }

                // The pack name is read once, at discovery; a result that is not a string becomes
                // null.
                string packName = getPackName.Invoke(null, new object[] { }) as string;

                var hardCodeNode = new HardcodeNode(checkIsPresent, postUpdate, packName);
                HardCodes.Add(hardCodeNode);
            }
        }

        public static void PostUpdate(string PackName, string GameDir)
        {
            // Every matching entry runs, in the order the types were found, so two classes that
            // share a pack name both execute.
            foreach (var hardCode in HardCodes)
            {
                if (hardCode.PackName != PackName)
                {
                    continue;
                }

                hardCode.PostUpdate.Invoke(null, new object[] { GameDir });
            }
        }

        public static bool IsPackPresent(string PackName, string GameDir)
        {
            foreach (var hardCode in HardCodes)
            {
                if (hardCode.PackName != PackName)
                {
                    continue;
                }

                // Returns at the first matching hook that reports true; no match, or all false,
                // gives false.
                var isPresent = (bool)hardCode.CheckIsPresent.Invoke(null, new object[] { GameDir });

                if (isPresent)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
