// Stand-in for the Risk of Options mod-settings menu (RiskOfOptions.Options): one option per config
// entry, of the control kind that fits its type; the option reads and writes the entry itself.
using System;
using BepInEx.Configuration;

namespace RiskOfOptions.Options
{
    /// <summary>A control on a mod's settings page, bound to one config entry.</summary>
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, bool restartRequired)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            RestartRequired = restartRequired;
        }

        public ConfigEntryBase Entry { get; }

        /// <summary>The page's heading for this option: the entry's section.</summary>
        public string Category => Entry.Definition.Section;

        /// <summary>The plain name, before tokens: the entry's key.</summary>
        public string Name => Entry.Definition.Key;

        /// <summary>The plain description, before tokens: the entry's description.</summary>
        public string Description => Entry.Description.Description;

        /// <summary>True when the game must be restarted for a change to apply.</summary>
        public bool RestartRequired { get; }

        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string NameToken { get; internal set; }
        public string DescriptionToken { get; internal set; }

        /// <summary>Kind of control, as listed (CheckBox, IntField, ...).</summary>
        public abstract string OptionTypeName { get; }

        /// <summary>Current value as the control shows it.</summary>
        public string ValueText => Entry.GetSerializedValue();

        /// <summary>What the control does when the player enters a value: the entry takes it if it parses.</summary>
        public void SetValueText(string text) => Entry.SetSerializedValue(text);
    }

    public sealed class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, bool restartRequired) : base(configEntry, restartRequired) { }
        public override string OptionTypeName => "CheckBox";
    }

    public sealed class IntFieldOption : BaseOption
    {
        public IntFieldOption(ConfigEntry<int> configEntry, bool restartRequired) : base(configEntry, restartRequired) { }
        public override string OptionTypeName => "IntField";
    }

    public sealed class FloatFieldOption : BaseOption
    {
        public FloatFieldOption(ConfigEntry<float> configEntry, bool restartRequired) : base(configEntry, restartRequired) { }
        public override string OptionTypeName => "FloatField";
    }

    public sealed class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry, bool restartRequired) : base(configEntry, restartRequired) { }
        public override string OptionTypeName => "StringInputField";
    }

    /// <summary>A drop-down over the names of an enum entry.</summary>
    public sealed class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, bool restartRequired) : base(configEntry, restartRequired)
        {
            if (!configEntry.SettingType.IsEnum)
                throw new ArgumentException($"{configEntry.Definition} is not an enum entry", nameof(configEntry));
        }

        public override string OptionTypeName => "Choice";

        public string[] Choices => Enum.GetNames(Entry.SettingType);
    }
}
