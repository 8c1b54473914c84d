using System.Text.Json.Serialization;

namespace SoldaRia.Configuration;

public class UiConfig
    {
        /// <summary>
        /// Whether to show advanced settings by default in the UI.
        /// </summary>
        public bool ShowAdvancedByDefault { get; set; } = false;
    }
