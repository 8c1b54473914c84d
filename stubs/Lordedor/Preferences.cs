// Stand-in for the video editor's scripting API: the preference names and the store behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CalsaVel.Lordedor
{
    public enum TPreferenceBOOLType
    {
        BackupUpUsingDefaults,
        BackupUp15MinuteIntervals,
        BackupUpHourlyIntervals,
        BackupUpDailyIntervals,
        BackupUpRealTimeIntervals,
        AutoSaveDirectoryUseDefault,
        AutoSaveDirectoryUseProject,
        BackupAutoSaveEnabled,
        SnapEventsToFrame,
        PRF_BOOL_CUT_SLIP_KEEPSYNC_ACROSS_TIME
    }

    public enum TPreferenceIntType
    {
        AutoSaveIntervalMinutes,
        MajorBackupMaxBackups,
        CriticalBackupMaxBackups,
        RealTimeBackupMaxBackups,
        PRF_INT_RENDER_SCAN_TIMEOUT
    }

    public enum TPreferenceUnsignedIntType
    {
        PRF_UINT_DELETE_MODE
    }

    public enum TPreferenceStringType
    {
        AutoSaveDirectory,
        InternalAppPathDirectory,
        SettingsProductDirectory
    }

    /// <summary>
    /// Keeps the preferences as name=value lines in preferences.txt inside the settings folder.
    /// Names that were never set give their default.
    /// </summary>
    internal class PreferenceStore
    {
        private readonly string _filePath;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _defaults = new Dictionary<string, string>();

        public PreferenceStore(string filePath)
        {
            _filePath = filePath;
            if (File.Exists(_filePath))
            {
                foreach (string line in File.ReadAllLines(_filePath))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        _values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
        }

        public void SetDefault(Enum name, object value)
        {
            _defaults[Key(name)] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string Get(Enum name)
        {
            string key = Key(name);
            if (_values.TryGetValue(key, out string value) || _defaults.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public void Set(Enum name, object value)
        {
            _values[Key(name)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var lines = new List<string>();
            foreach (var pair in _values)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }
            File.WriteAllLines(_filePath, lines);
        }

        private static string Key(Enum name)
        {
            return name.GetType().Name + "." + name;
        }
    }
}
