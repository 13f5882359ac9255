// Stand-in for Jotunn, the Valheim modding library: its GUID, the network compatibility attribute
// and the localization manager, which keeps each language's tokens for the host to look up.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        // Enforced by Jotunn when players connect, which the stand-in does not do.
        public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public sealed class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!Languages.TryGetValue(language, out var kept)) Languages[language] = kept = new Dictionary<string, string>();
            foreach (var token in tokens) kept[token.Key] = token.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() => _localization;

        // The host's look-up of a "$token" in the game's language, English here; others stay as written.
        public string TryTranslate(string word) =>
            word.StartsWith("$") && _localization.Languages.TryGetValue("English", out var english) && english.TryGetValue(word.Substring(1), out var text) ? text : word;
    }
}
