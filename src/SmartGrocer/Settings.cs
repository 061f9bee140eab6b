/*
 * Settings.Load reads the whole JSON file with Newtonsoft and spreads its parts over static
 * holders: Store and Shared here, StoreType into Licensing, and Connection into App.Instance.
 * Until Load runs, these hold empty defaults and StoreType is DC, so Load must come before any
 * read; ConsoleApp's constructor calls it. A missing or unreadable file throws out of Load.
 */
using Newtonsoft.Json;
using System.IO;

namespace SmartGrocer
{
    /// <summary>
    /// Newtonsoft reads either a member's name or its number (0, 1, 2), so the order of these
    /// members is part of the file format.
    /// </summary>
    public enum StoreType { DC, CS, SS }

    /// <summary>
    /// The install's settings, read from one plain JSON file (settings.json beside the program):
    /// { "StoreType", "Connection": { "AppConnectString" }, "Shared": { ... }, "Store": { ... } }
    /// </summary>
    public static class Settings
    {
        public class StoreSettings
        {
            public bool Esl_AperionEnabled { get; set; }
            public string Esl_AperionClientId { get; set; }
            public string Esl_AperionClientSecret { get; set; }
            public string Esl_AperionStoreCode { get; set; }
            public string Esl_AperionCustomerStoreCode { get; set; }
            public string Esl_AperionUrl { get; set; }
            public string Esl_AperionArchiveDirectory { get; set; }
            public int Esl_AperionBatchSize { get; set; }
            public int Esl_AperionCheckIntervalSeconds { get; set; }
        }

        public class SharedSettings
        {
            public int StoreNumber { get; set; }
        }

        /// <summary>
        /// The shape of the file itself. Its initializers mean a section the file leaves out
        /// arrives as an empty object, not null.
        /// </summary>
        class SettingsFile
        {
            public StoreType StoreType { get; set; }
            public ConnectionSettings Connection { get; set; } = new ConnectionSettings();
            public SharedSettings Shared { get; set; } = new SharedSettings();
            public StoreSettings Store { get; set; } = new StoreSettings();
        }

        public static StoreSettings Store { get; private set; } = new StoreSettings();
        public static SharedSettings Shared { get; private set; } = new SharedSettings();

        public static void Load(string path)
        {
            var file = JsonConvert.DeserializeObject<SettingsFile>(File.ReadAllText(path));
            // Whole objects are replaced, so a reference to Store or Shared taken before Load
            // still sees the old defaults.
            Store = file.Store;
            Shared = file.Shared;
            Licensing.StoreType = file.StoreType;
            // The setter is internal, and within these files this is the only place that sets it.
            App.Instance.Connection = file.Connection;
        }
    }

    public static class Licensing
    {
        /// <summary>The install type; DC when the settings name none.</summary>
        public static StoreType StoreType { get; internal set; }
    }
}
