/*
 * Reads and writes settings in the "ClientSettings" section of an INI file through the Win32
 * profile-string functions, and maps the configured module name to an executable. Properties
 * re-read the file on every access, and ResolveTargetExe falls back to the TargetExe setting for
 * unknown names.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolveRen.Updater.Core
{
    public sealed class UpdaterConfig
    {
        private const string Section = "ClientSettings";
        private readonly string _path;

        public UpdaterConfig(string iniPath)
        {
            _path = iniPath;
        }

        public string Read(string key, string def = "")
        {
            // The buffer holds 1024 characters including the terminator, so longer values come
            // back truncated.
            var sb = new StringBuilder(1024);
            GetPrivateProfileString(Section, key, def, sb, sb.Capacity, _path);
            var s = sb.ToString();
            // An empty or whitespace-only value counts as missing and yields def.
            return string.IsNullOrWhiteSpace(s) ? def : s;
        }

        public void Write(string key, string val)
            => WritePrivateProfileString(Section, key, val, _path);

        /// <summary>
        /// When ModulName is absent or blank, the ModulAdi key is used instead.
        /// </summary>
        public string ModulName => Read("ModulName", Read("ModulAdi", ""));
        public string Version => Read("Version", "1.0.0.0");
        public string TargetExe => Read("TargetExe", "SolveRen.AnonTerminal.exe");
        public string ApiBaseUrl => Read("ApiBaseUrl", "https://webapi.example/");

        public string ResolveTargetExe()
        {
            // Matching ignores surrounding whitespace and case, so " kioskv3 " gives
            // KioskWinApp.exe.
            return ModulName.Trim().ToUpperInvariant() switch
            {
                "KIOSKV2026" => "SolveRen.AnonTerminal.exe",
                "KIOSKV2" or "KIOSKV3" => "KioskWinApp.exe",
                "SINIFV2" => "ClassroomWinApp.exe",
                "SINIFV3" => "ClassroomCrossApp.exe",
                _ => TargetExe
            };
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def,
            StringBuilder retVal, int size, string filePath);
    }
}
