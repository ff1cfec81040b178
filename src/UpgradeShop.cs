/*
 * Adds single-word terminal aliases for the mod's store unlockables and keeps their prices tiered,
 * so owning an earlier unit discounts the later ones. When the terminal starts, each alias keyword
 * is added next to every verb that accepts the store's own keyword, and prices are then written
 * onto the buy nodes. Each time a sentence is parsed, prices are refreshed first, and spelled-out
 * or partial item names in the newly typed text are rewritten to the alias words. Prices already
 * written are remembered per unlock name, so an unchanged price is not written again.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;

namespace PortalGauntlet
{
    // A second, single-word name for each of the store's unlockables, whatever the store calls it
    // underneath: "buy stabilizer" works once a second keyword carries the bare word.
    [HarmonyPatch(typeof(Terminal), "Start")]
    public static class UpgradeShop
    {
        public const string StabilizerWord = "stabilizer";
        public const string CapacitorWord = "capacitor";
        public const string AnchorWord = "anchor";
        public const string GauntletWord = "gauntlet";

        // If the word is already taken by another keyword, that alias is left out.
        public static void Postfix(Terminal __instance)
        {
            // Clearing the cache makes every price be written onto this terminal's nodes, even
            // where the cached price matches.
            Applied.Clear();
            AddAlias(__instance, StabilizerWord, Plugin.StabilizerName);
            AddAlias(__instance, CapacitorWord, Plugin.CapacitorName);
            AddAlias(__instance, AnchorWord, Plugin.AnchorName);
            AddAlias(__instance, GauntletWord, Plugin.KitName);
            Refresh(__instance);
        }

        /// <summary>
        /// For example, an unlock named "Big Box" gives "big-box".
        /// </summary>
        static string KeywordFor(string unlockName) => unlockName.ToLowerInvariant().Replace(" ", "-");

        static TerminalKeyword Find(Terminal terminal, string word)
        {
            foreach (TerminalKeyword k in terminal.terminalNodes.allKeywords)
            {
                // Exact, case-sensitive comparison; the first match wins.
                if (k != null && k.word == word) return k;
            }
            return null;
        }

        // The parser matches whole words, so the alias is added as a second noun next to every
        // verb that accepts the store's own keyword, with the same result.
        static void AddAlias(Terminal terminal, string alias, string unlockName)
        {
            // Also skips a second run on the same terminal, because Find then returns the alias
            // added earlier.
            if (terminal == null || terminal.terminalNodes == null || Find(terminal, alias) != null) return;
            string canonicalWord = KeywordFor(unlockName);
            TerminalKeyword canonical = Find(terminal, canonicalWord);
            if (canonical == null) { Plugin.Log.LogWarning("Store alias '" + alias + "': no keyword " + canonicalWord); return; }

            TerminalKeyword aliasKeyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            aliasKeyword.name = "PortalGauntlet_" + alias;
            aliasKeyword.word = alias;
            aliasKeyword.isVerb = false;
            aliasKeyword.defaultVerb = canonical.defaultVerb;
            foreach (TerminalKeyword v in terminal.terminalNodes.allKeywords)
            {
                if (v == null || !v.isVerb || v.compatibleNouns == null) continue;
                foreach (CompatibleNoun cn in v.compatibleNouns)
                {
                    if (cn == null || cn.noun != canonical) continue;
                    // compatibleNouns is an array, so it is copied into a list, extended with the
                    // alias and its shared result, and put back.
                    var verbNouns = new List<CompatibleNoun>(v.compatibleNouns);
                    verbNouns.Add(new CompatibleNoun(aliasKeyword, cn.result));
                    v.compatibleNouns = verbNouns.ToArray();
                    // Without a default verb taken from the store keyword, the first verb found to
                    // accept that keyword is used.
                    if (aliasKeyword.defaultVerb == null) aliasKeyword.defaultVerb = v;
                    break;
                }
            }
            // The alias only becomes parseable once it is appended to allKeywords.
            var nouns = new List<TerminalKeyword>(terminal.terminalNodes.allKeywords);
            nouns.Add(aliasKeyword);
            terminal.terminalNodes.allKeywords = nouns.ToArray();
            Plugin.Log.LogInfo("Store alias '" + alias + "' -> " + canonical.word);
        }

        public static void Refresh(Terminal terminal)
        {
            if (terminal == null || terminal.terminalNodes == null) return;
            string[] names = { Plugin.StabilizerName, Plugin.CapacitorName, Plugin.AnchorName };
            int[] prices = { Plugin.StabilizerPrice.Value, Plugin.CapacitorPrice.Value, Plugin.AnchorPrice.Value };

            // Each unit is discounted by the price of the dearest unit owned before it in the list.
            int paid = 0;
            for (int i = 0; i < names.Length; i++)
            {
                // With prices 300, 500 and 800 and only the first unit owned, paid is 300, so the
                // units cost 300, 200 and 500. If the second is owned too, paid becomes 500 and
                // the third costs 300. The floor of zero covers an owned earlier unit that costs
                // more than a later one.
                int cost = Mathf.Max(0, prices[i] - paid);
                SetPrice(terminal, names[i], cost);
                if (Owned(names[i])) paid = Mathf.Max(paid, prices[i]);
            }
        }

        static bool Owned(string unlockName)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return false;
            // The first entry with a matching name decides, and either unlock flag counts.
            foreach (UnlockableItem u in sor.unlockablesList.unlockables)
                if (u != null && u.unlockableName == unlockName) return u.hasBeenUnlockedByPlayer || u.alreadyUnlocked;
            return false;
        }

        // Nothing is changed when the price is already the one applied last.
        static void SetPrice(Terminal terminal, string unlockName, int price)
        {
            if (Applied.TryGetValue(unlockName, out int done) && done == price) return;

            TerminalKeyword noun = Find(terminal, KeywordFor(unlockName));
            TerminalKeyword buy = Find(terminal, "buy");
            // Returning here records nothing in Applied, so the next refresh tries again.
            if (noun == null || buy == null || buy.compatibleNouns == null) return;

            // The price is set on the buy node and on each of its options that unlocks something.
            UnlockableItem u;
            foreach (CompatibleNoun cn in buy.compatibleNouns)
            {
                if (cn == null || cn.noun != noun || cn.result == null) continue;
                cn.result.itemCost = price;
                if (cn.result.terminalOptions != null)
                {
                    foreach (CompatibleNoun option in cn.result.terminalOptions)
                    {
                        // Only option results with a shipUnlockableID of zero or more are
                        // repriced.
                        if (option != null && option.result != null && option.result.shipUnlockableID >= 0) option.result.itemCost = price;
                    }
                }
            }
            // The unlockable's own list price follows the terminal's.
            if (PortalContent.Registered.TryGetValue(unlockName, out u))
            {
                try { LethalLib.Modules.Unlockables.UpdateUnlockablePrice(u, price); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Store listing price for " + unlockName + " not updated: " + e.Message); }
            }

            // Recorded only after the nodes are written, which lets the cache check at the top
            // skip unchanged prices.
            Applied[unlockName] = price;
            Plugin.Log.LogInfo(unlockName + " now costs " + price);
        }

        /// <summary>
        /// Maps an unlock name to the price last written to the terminal.
        /// </summary>
        static readonly Dictionary<string, int> Applied = new Dictionary<string, int>();
    }

    // Before the terminal parses what was typed, prices are refreshed and longer or partial names
    // of the store's items are rewritten to their single words.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    public static class TerminalAliases
    {
        public static void Prefix(Terminal __instance)
        {
            if (__instance == null || __instance.screenText == null) return;
            // Runs on every parse, so a unit bought since the previous command is already
            // reflected in the prices.
            UpgradeShop.Refresh(__instance);

            string text = __instance.screenText.text;
            int added = __instance.textAdded;
            if (added <= 0 || added > text.Length) return;

            // Only the last textAdded characters are the player's input; the text before them is
            // left as it is.
            string typed = text.Substring(text.Length - added);
            // For example, "buy Rift-Stabilizers" becomes "buy stabilizer".
            string rewritten = Stabilizer.Replace(typed, UpgradeShop.StabilizerWord);
            rewritten = Capacitor.Replace(rewritten, UpgradeShop.CapacitorWord);
            rewritten = Anchor.Replace(rewritten, UpgradeShop.AnchorWord);
            rewritten = Gauntlet.Replace(rewritten, UpgradeShop.GauntletWord);
            if (rewritten == typed) return;

            string full = text.Substring(0, text.Length - added) + rewritten;
            // The private modifyingText flag is held true only while screenText is overwritten.
            ModifyingText(__instance) = true;
            __instance.screenText.text = full;
            ModifyingText(__instance) = false;
            __instance.currentText = full;
            // textAdded is set to the rewritten length, because the replacement can be shorter or
            // longer than what was typed.
            __instance.textAdded = rewritten.Length;
        }

        /// <summary>
        /// Matches a word starting with "stab", optionally preceded by "rift" and any spaces or
        /// hyphens, in any letter case.
        /// </summary>
        static readonly Regex Stabilizer = new Regex(@"\b(?:rift[\s-]*)?stab[a-z]*\b", RegexOptions.IgnoreCase);
        static readonly Regex Capacitor = new Regex(@"\b(?:rift[\s-]*)?capa[a-z]*\b", RegexOptions.IgnoreCase);
        static readonly Regex Anchor = new Regex(@"\b(?:rift[\s-]*)?anch[a-z]*\b", RegexOptions.IgnoreCase);
        static readonly Regex Gauntlet = new Regex(@"\b(?:portal[\s-]*)?gauntlet\b", RegexOptions.IgnoreCase);
        static readonly AccessTools.FieldRef<Terminal, bool> ModifyingText = AccessTools.FieldRefAccess<Terminal, bool>("modifyingText");
    }
}
