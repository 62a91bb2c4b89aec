// Stand-in for the Risk of Options mod-settings menu (RiskOfOptions): the pages that mods add
// (description token, icon, options) kept in memory, the plugin record that announces the menu to
// the loader, and a text listing of every page (the host's mod_options command prints it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    /// <summary>The settings page of one mod.</summary>
    public sealed class ModPage
    {
        internal ModPage(string guid, string name)
        {
            ModGuid = guid;
            ModName = name;
        }

        public string ModGuid { get; }
        public string ModName { get; }
        public string DescriptionToken { get; internal set; }
        public Sprite Icon { get; internal set; }
        public List<BaseOption> Options { get; } = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        private static readonly List<ModPage> _pages = new List<ModPage>();

        /// <summary>Pages in the order mods first touched them.</summary>
        public static IReadOnlyList<ModPage> Pages => _pages;

        private static ModPage Page(string modGuid, string modName)
        {
            if (string.IsNullOrEmpty(modGuid)) throw new ArgumentException("A mod GUID is needed", nameof(modGuid));
            var page = _pages.FirstOrDefault(p => p.ModGuid == modGuid);
            if (page == null) _pages.Add(page = new ModPage(modGuid, modName));
            return page;
        }

        public static void SetModDescriptionToken(string descriptionToken, string modGuid, string modName)
            => Page(modGuid, modName).DescriptionToken = descriptionToken;

        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName)
            => Page(modGuid, modName).Icon = iconSprite;

        /// <summary>Adds an option to the mod's page, shown under its name and description tokens.</summary>
        public static void AddOption(BaseOption option, string modGuid, string modName, string nameToken, string descriptionToken)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            var page = Page(modGuid, modName);
            if (page.Options.Any(o => o.Entry == option.Entry))
                throw new InvalidOperationException($"{option.Entry.Definition} already has an option on {modName}'s page");
            option.ModGuid = modGuid;
            option.ModName = modName;
            option.NameToken = nameToken;
            option.DescriptionToken = descriptionToken;
            page.Options.Add(option);
        }

        /// <summary>
        /// Every page as text: header with description and icon, then one line per option grouped by
        /// section (name, kind, current value, restart flag, description). <paramref name="resolveToken"/>
        /// turns a language token into text (the game's language table); without it tokens are shown.
        /// </summary>
        public static string Listing(Func<string, string> resolveToken = null)
        {
            string T(string token) => string.IsNullOrEmpty(token) ? "" : resolveToken != null ? resolveToken(token) : token;
            var sb = new StringBuilder();
            if (_pages.Count == 0) return "No mod options.";
            foreach (var page in _pages)
            {
                sb.Append("== ").Append(page.ModName).Append(" (").Append(page.ModGuid).Append(") — ")
                  .Append(page.Options.Count).Append(" options");
                if (page.Icon) sb.Append(", icon ").Append(string.IsNullOrEmpty(page.Icon.name) ? "set" : page.Icon.name);
                sb.Append('\n');
                if (page.DescriptionToken != null) sb.Append(T(page.DescriptionToken)).Append('\n');
                foreach (var section in page.Options.GroupBy(o => o.Category))
                {
                    sb.Append("[").Append(section.Key).Append("]\n");
                    foreach (var o in section)
                    {
                        sb.Append("  ").Append(o.NameToken != null ? T(o.NameToken) : o.Name)
                          .Append(" (").Append(o.OptionTypeName).Append(") = ").Append(o.ValueText);
                        if (o is ChoiceOption c) sb.Append(" {").Append(string.Join("|", c.Choices)).Append('}');
                        if (o.RestartRequired) sb.Append(" [restart]");
                        string desc = o.DescriptionToken != null ? T(o.DescriptionToken) : o.Description;
                        if (!string.IsNullOrEmpty(desc)) sb.Append(" — ").Append(desc.Replace("\n", " "));
                        sb.Append('\n');
                    }
                }
            }
            return sb.ToString().TrimEnd('\n');
        }
    }

    /// <summary>The menu's own plugin record: loading it announces the menu's GUID to the loader.</summary>
    [BepInPlugin(PluginGUID, "RiskOfOptions", "1.0.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.rune580.riskofoptions";
    }
}
