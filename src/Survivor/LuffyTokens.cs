/*
 * Registers every display string for the character with R2API's LanguageAPI, under keys that start
 * with LUFFYMOD_LUFFY_. Skill descriptions are built when Init runs from numbers in
 * LuffyStaticValues and LuffyConfig, formatted by Pct and Num and wrapped by Dmg and Util in the
 * game's rich-text styles. The text therefore shows the values as they stand at that moment. The
 * keys must match the token strings that the body, skill and skin setup pass around.
 */
using System.Globalization;
using R2API;

namespace LuffyMod.Survivor
{
    internal static class LuffyTokens
    {
        public const string PREFIX = "LUFFYMOD_LUFFY_";

        /// <summary>
        /// Turns a coefficient into a whole percentage: 2.5 gives "250%" and 0.8 gives "80%";
        /// fractions of a percent are rounded away.
        /// </summary>
        private static string Pct(float coefficient)
        {
            return (coefficient * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 4 gives "4", 0.75 gives "0.75" and 1.234
        /// gives "1.23". Invariant culture keeps the decimal point a dot in every locale.
        /// </summary>
        private static string Num(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // The game's damage and utility text styles.
        private static string Dmg(string s)  { return "<style=cIsDamage>" + s + "</style>"; }
        private static string Util(string s) { return "<style=cIsUtility>" + s + "</style>"; }

        internal static void Init()
        {
            // An opening sentence in the normal colour, followed by tips tinted with a colour tag
            // and separated by blank lines.
            string desc =
                "Luffy is a rubber-bodied brawler who stretches his limbs to fight at range and swing across the stage." +
                "<color=#CCD3E0>" + "\n\n" +
                "< ! > Gum-Gum Pistol has no cooldown - keep punching from a safe distance." + "\n\n" +
                "< ! > Gum-Gum Gatling lets you keep moving; aim it at the biggest crowd." + "\n\n" +
                "< ! > Gum-Gum Rocket hits harder the faster you are travelling - grapple from far away for full damage." + "\n\n" +
                "< ! > Gear Second boosts every other skill: faster Pistol and Gatling, a faster and stronger Rocket." + "\n\n" +
                "< ! > Dealing and taking damage fills the Gum-Gum Giant Gatling meter. Press the Ultimate key (default X) when it is full." +
                "</color>" + "\n\n";

            // Each Add binds a key to its text; these keys are the ones set on the body and the
            // SurvivorDef.
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_NAME", "Monkey D. Luffy");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_DESCRIPTION", desc);
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_SUBTITLE", "Captain of the Straw Hats");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_LORE", "A rubber man in a straw hat, who swore he would become King of the Pirates.");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_OUTRO_FLAVOR", "..and so he left, already shouting about the next adventure.");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_OUTRO_FAILURE", "..and so he vanished, his hat drifting on the wind.");

            // Skin names.
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_DEFAULT_SKIN_NAME", "Straw Hat");
            // LuffySkins prepends LUFFYMOD_LUFFY_ to the suffix it is given, so these four keys
            // must stay equal to that prefix plus the suffix passed there.
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_MARINEFORD_SKIN_NAME", "Marineford");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_ALABASTA_SKIN_NAME", "Alabasta");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_STAMPEDE_SKIN_NAME", "Stampede");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_MASTERY_SKIN_NAME", "Long Ring Long Land");

            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_PASSIVE_NAME", "Rubber Body");
            // This text only describes the passive; the immunity itself comes from the
            // IgnoreFallDamage body flag.
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_PASSIVE_DESCRIPTION", "Luffy's rubber body is " + Util("immune to fall damage") + ".");

            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_PRIMARY_PISTOL_NAME", "Gum-Gum Pistol");
            // The two values come from different places: range from LuffyStaticValues and damage
            // from LuffyConfig.
            R2API.LanguageAPI.Add(
                "LUFFYMOD_LUFFY_PRIMARY_PISTOL_DESCRIPTION",
                "Stretch an arm forward up to " + Util(Num(LuffyStaticValues.pistolRange) + "m") +
                ". The fist hits the first enemy and everything around it for " + Dmg(Pct(LuffyMod.Modules.LuffyConfig.PistolDamageCoefficient) + " damage") + " and " + Util("knocks back") + " non-boss enemies. Alternates arms. Attack speed increases punch rate.");

            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_SECONDARY_GATLING_NAME", "Gum-Gum Gatling");
            R2API.LanguageAPI.Add(
                "LUFFYMOD_LUFFY_SECONDARY_GATLING_DESCRIPTION",
                "Unleash an aimed barrage for " + Util(Num(LuffyStaticValues.gatlingDuration) + " seconds") +
                ", throwing " + Dmg(Num(LuffyStaticValues.gatlingPunchesPerSecond) + " punches per second") +
                " for " + Dmg(Pct(LuffyStaticValues.gatlingDamageCoefficient) + " damage") + " each. " +
                Util("Attack speed adds more punches") + " without shortening the barrage. " +
                Util("Fly freely with your movement keys while punching") + ". Cooldown starts when the barrage ends.");

            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_UTILITY_ROCKET_NAME", "Gum-Gum Rocket");
            R2API.LanguageAPI.Add(
                "LUFFYMOD_LUFFY_UTILITY_ROCKET_DESCRIPTION",
                "Fire both arms up to " + Util(Num(LuffyStaticValues.rocketRange) + "m") +
                " to grab terrain or an enemy and " + Util("launch yourself") + " toward it. On impact, deal " +
                Dmg(Pct(LuffyStaticValues.rocketMinDamageCoefficient) + "-" + Pct(LuffyStaticValues.rocketMaxDamageCoefficient) + " damage") + " in an area, depending on your speed. " + Util("Hold to stay attached") + ".");

            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_SPECIAL_GEAR2_NAME", "Gear Second");
            R2API.LanguageAPI.Add(
                "LUFFYMOD_LUFFY_SPECIAL_GEAR2_DESCRIPTION",
                "Instantly pump your blood into overdrive for " + Util(Num(LuffyStaticValues.gear2Duration) + " seconds") +
                ", gaining " + Util("+" + Pct(LuffyStaticValues.gear2MoveSpeedBonus) + " movement speed") +
                ", " + Dmg("+" + Pct(LuffyStaticValues.gear2AttackSpeedBonus) + " attack speed") + " and " + Dmg("+" + Pct(LuffyStaticValues.gear2DamageBonus) + " damage") + ".");

            // Ultimate slot and skill.
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_ULTIMATE_SLOT", "Ultimate");
            R2API.LanguageAPI.Add("LUFFYMOD_LUFFY_ULTIMATE_GIANTGATLING_NAME", "Gum-Gum Giant Gatling");
            // The key name is read from LuffyConfig when Init runs and shown in brackets; if the
            // setting changes later, the text still shows the old name.
            R2API.LanguageAPI.Add(
                "LUFFYMOD_LUFFY_ULTIMATE_GIANTGATLING_DESCRIPTION",
                "<style=cIsUtility>Ultimate.</style> Charges as you " + Dmg("deal") + " and " + Util("take") + " damage; press " +
                Util("[" + LuffyMod.Modules.LuffyConfig.UltimateKeyName + "]") + " when full. " +
                "Inflate both arms into giant fists and become " + Util("invincible") + ", leap into the air and pound the aimed area " +
                Dmg(Num(LuffyStaticValues.giantHitsPerSecond) + " times per second") + " for " + Util(Num(LuffyStaticValues.giantBarrageDuration) + " seconds") + " (" +
                Dmg(Pct(LuffyStaticValues.giantBarrageDamageCoefficient) + " damage") + " each, 12m area) while giant fists rain down on it.");
        }
    }
}
