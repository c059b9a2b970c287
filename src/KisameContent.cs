/*
 * Holds the English text for every Kisame token in one private table and registers it with R2API's
 * LanguageAPI. RegisterTokens runs from the plugin's Awake, and SelfVerifyTokens runs from the
 * game's onLoad callback to check that each token now resolves through the game's Language lookup.
 * Verification only logs and changes nothing.
 */
using System.Collections.Generic;
using R2API;
using RoR2;

namespace KisameSurvivor
{
    /// <summary>
    /// All R2API.Language tokens Kisame uses. Tokens are also referenced directly from
    /// skill defs and SurvivorDef — a missing token leaves the in-game string as
    /// the literal "KISAME_FOO" which is hard to spot without verify.
    /// </summary>
    public static class KisameContent
    {
        /// <summary>
        /// Every key in the token table begins with this prefix.
        /// </summary>
        public const string Prefix = "KISAME_";

        public static void RegisterTokens()
        {
            // Each pair is added once per call; duplicate keys can't reach here, since the
            // Dictionary initializer throws on a repeated key when the type is first used.
            foreach (var kv in Tokens) LanguageAPI.Add(kv.Key, kv.Value);
        }

        /// <summary>
        /// Called after the game has loaded, so Language.GetString reflects what RegisterTokens
        /// added; it logs one warning per unresolved key and a final count.
        /// </summary>
        public static void SelfVerifyTokens()
        {
            int resolved = 0;
            foreach (var kv in Tokens)
            {
                var s = Language.GetString(kv.Key);
                // Resolved means non-empty and different from the key, since an unregistered
                // lookup echoes the key back; with all 17 entries working the summary reads 17/17.
                if (!string.IsNullOrEmpty(s) && s != kv.Key) resolved++;
                else KisamePlugin.Log.LogWarning($"[KisameVerify] Unresolved token: {kv.Key}");
            }
            KisamePlugin.Log.LogInfo($"[KisameVerify] Token verification: {resolved}/{Tokens.Count} resolved.");
        }

        /// <summary>
        /// Keys must exactly match the tokens used in KisameBody, KisameSkills and the SurvivorDef;
        /// the values use the game's color and style tags, which the UI renders. The passive's 10%
        /// and 5% heal and 5-second Drain mirror OnServerDamageDealt, so text and code change
        /// together.
        /// </summary>
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            // === core identity ===
            { "KISAME_NAME", "Kisame" },
            { "KISAME_SUBTITLE", "The Monster of the Hidden Mist" },
            { "KISAME_DESCRIPTION",
                "Kisame is a melee bruiser who fights with Samehada. The blade drinks from whatever it cuts, and the water he throws keeps moving after it leaves his hand.\n\n" +
                "<color=#CCD3E0> ! Samehada is a four-hit combo. The bite marks the target with Drain.\n" +
                " ! Water Shark Bomb sends three sharks that bend toward nearby enemies.\n" +
                " ! Water Body is a short rush. Passing through a Drained enemy refunds it.\n" +
                " ! Great Shark Bullet is a slow shark that swallows enemy projectiles, grows, and bursts.\n</color>" },
            { "KISAME_LORE",
                "\"Samehada is not a sword you swing and forget. It is hungry. Stand in front of it long enough and it will take more than blood.\"" },
            { "KISAME_OUTRO_FLAVOR",
                "..and so he left, Samehada still dripping, already looking for the next thing worth eating." },
            { "KISAME_OUTRO_FAILURE",
                "..and so he sank, and the blade kept chewing on the quiet." },

            // === passive ===
            { "KISAME_PASSIVE_NAME", "Samehada's Appetite" },
            { "KISAME_PASSIVE_DESC",
                "Direct Samehada hits heal Kisame for <style=cIsHealing>10% of that hit</style> (<style=cIsHealing>5%</style> against bosses and " +
                "champions). The bite marks enemies with <style=cIsUtility>Drain</style> for 5 seconds. " +
                "Item procs do not heal." },

            // === primary — Samehada combo ===
            { "KISAME_PRIMARY_NAME", "Samehada" },
            { "KISAME_PRIMARY_DESC",
                "A four-link combo for <style=cIsDamage>240% + 240% + 290% (two cuts) + 440% damage</style>. " +
                "Hold to chain. The last hit is a bite that applies <style=cIsUtility>Drain</style>." },

            // === secondary — Water Shark Bomb ===
            { "KISAME_SECONDARY_NAME", "Water Shark Bomb" },
            { "KISAME_SECONDARY_DESC",
                "Loose <style=cIsDamage>3 sharks</style> that bend toward enemies. Each shark deals " +
                "<style=cIsDamage>340% damage</style> in a small blast on contact, and splashes on " +
                "terrain instead of fizzling." },

            // === utility — Water Body rush ===
            { "KISAME_UTILITY_NAME", "Water Body" },
            { "KISAME_UTILITY_DESC",
                "Dissolve into water and rush <style=cIsUtility>18 meters</style> for <style=cIsDamage>340% damage</style>. " +
                "Kisame cannot be hit during the rush and leaves a slowing wake. Touching a " +
                "<style=cIsUtility>Drained</style> enemy refunds the cooldown." },

            // === special — Great Shark Bullet ===
            { "KISAME_SPECIAL_NAME", "Great Shark Bullet" },
            { "KISAME_SPECIAL_DESC",
                "Send a fast shark that <style=cIsUtility>grows as it travels and eats enemy " +
                "projectiles</style>. It bursts when it reaches an enemy, hits the world, or runs " +
                "out of travel: <style=cIsDamage>1200% damage</style> at its starting size, up to " +
                "<style=cIsDamage>1750%</style> when fully grown. It does not damage anything before the burst." },

            // === skin ===
            { "KISAME_SKIN_NAME", "Hidden Mist" },
        };
    }
}
