/*
 * Looks up registered RDP ActiveX control classes in HKEY_CLASSES_ROOT by ProgId and returns each
 * ProgId that is found, paired with its CLSID string. GetPreferredClasses checks one specific
 * version. GetAvailableClasses walks a fixed list of versioned ProgIds and then the
 * version-independent one. Both are lazy iterators, so the registry is read only as the results
 * are enumerated.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace RdpScreenWall
{
    internal static class RdpClsidFinder
    {
        public static IEnumerable<RdpClassInfo> GetPreferredClasses()
        {
            const string progId = "MsTscAx.MsTscAx.10";
            string clsid = ReadClsid(progId + "\\CLSID");
            if (!string.IsNullOrWhiteSpace(clsid))
            {
                yield return new RdpClassInfo(progId, clsid);
            }
        }

        public static IEnumerable<RdpClassInfo> GetAvailableClasses()
        {
            // Versions 10 down to 1 are tried first, then 11 to 13, so a registered version 10 is
            // yielded ahead of any newer version.
            int[] preferredOrder = { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 11, 12, 13 };
            foreach (int version in preferredOrder)
            {
                string progId = "MsTscAx.MsTscAx." + version;
                string clsid = ReadClsid(progId + "\\CLSID");
                if (!string.IsNullOrWhiteSpace(clsid))
                {
                    yield return new RdpClassInfo(progId, clsid);
                }
            }

            // The unversioned ProgId comes last. No duplicate check is made, so its CLSID can
            // repeat one that was already yielded.
            string fallback = ReadClsid("MsTscAx.MsTscAx\\CLSID");
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                yield return new RdpClassInfo("MsTscAx.MsTscAx", fallback);
            }
        }

        private static string ReadClsid(string keyPath)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(keyPath))
            {
                // Reads the key's default value. A missing key or a non-string value gives null,
                // and the callers skip null through IsNullOrWhiteSpace.
                return key == null ? null : key.GetValue(null) as string;
            }
        }
    }

    internal struct RdpClassInfo
    {
        public readonly string ProgId;
        public readonly string Clsid;

        public RdpClassInfo(string progId, string clsid)
        {
            ProgId = progId;
            Clsid = clsid;
        }
    }
}
