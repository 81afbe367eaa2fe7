/*
 * Declares every Frailty setting and binds it into the BepInEx config file in one constructor.
 * Most settings are CSync SyncedEntry values bound with BindSyncedEntry, and the host's values are
 * used for them. A few are plain ConfigEntry values bound with Bind, and each player keeps their
 * own. Tiered settings are bound in loops into fixed-size arrays, then copied into numbered fields
 * that carry SyncedEntryField, because the arrays carry no such attribute. The constructor stores
 * itself in the static Instance first and passes itself to ConfigManager.Register only after every
 * entry is assigned.
 */
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace Frailty
{
    // All settings are synced between the host and every client (CSync): the host's values are used,
    // joining players get the host's config, and players cannot change them themselves.
    public class FrailtyConfig : SyncedConfig2<FrailtyConfig>
    {
        /// <summary>
        /// Set by the constructor to the object being built, so each new construction replaces the
        /// previous one. It is null until a FrailtyConfig has been created.
        /// </summary>
        public static FrailtyConfig Instance { get; private set; }

        // Local setting (not synced): with it on, blindness and concussion leave the HUD readable.
        public ConfigEntry<bool> KeepHudClear;

        // Section names of the settings.
        private const string Effects = "Display";
        /// <summary>
        /// Injuries and Other both resolve to "General", so their entries share one section.
        /// BepInEx tells entries apart by section plus key, so a new key added to either block must
        /// not repeat a key already used in "General".
        /// </summary>
        private const string Injuries = "General";
        private const string Chances = "Hits";
        /// <summary>
        /// Alias of Chances, so every duration entry is written under the "Hits" section next to
        /// the chances rather than in a section of its own.
        /// </summary>
        private const string Times = Chances;
        private const string Fall = "Fall damage";
        private const string Bleed = "Bleeding";
        private const string Lac = Bleed;
        /// <summary>
        /// Used as the section name for the Paralyze tuning entries, and also as the key of the
        /// Paralyze on/off toggle inside the Injuries section.
        /// </summary>
        private const string Para = "Paralyze";
        private const string Other = "General";
        private const string Infection = "Cadaver Infection";

        /* ---- Injuries ---- */
        [field: SyncedEntryField] public SyncedEntry<bool> FracturedLeg { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> BrokenLeg { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> FracturedArm { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> BrokenArm { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> Bleeding { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> Blindness { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> Concussed { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> ParalyzeOn { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> InfectedOn { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> BloomingOn { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> ParanoidOn { get; private set; }

        /* ---- Chances ---- */
        [field: SyncedEntryField] public SyncedEntry<float> FracturedArmChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BrokenArmChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BleedingChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BlindnessChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ConcussedChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> ScaleWithDamage { get; private set; }

        /* ---- Times ---- */
        [field: SyncedEntryField] public SyncedEntry<float> FracturedArmTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BrokenArmTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BleedingTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> BlindnessTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ConcussedTime { get; private set; }
        /// <summary>
        /// Min and Max are each clamped to 1..120 on their own, and this class does not require Min
        /// to be at most Max.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussMin { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussMax { get; private set; }

        /* ---- Fall damage ---- */
        [field: SyncedEntryField] public SyncedEntry<float> FractureToBrokenPercent { get; private set; }
        /// <summary>
        /// The default of 0 means no limit, which is why this range starts at 0 while the other
        /// time ranges start at 1.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<float> MaxLegTime { get; private set; }

        // Tier n uses index n-1. Each tier has its own min / chance / time (Broken Leg is rolled first;
        // if it fails, Fractured Leg is rolled).
        public readonly SyncedEntry<int>[] FallMin = new SyncedEntry<int>[4];
        public readonly SyncedEntry<float>[] FallFracChance = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] FallFracTime = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] FallBrokenChance = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] FallBrokenTime = new SyncedEntry<float>[4];

        /// <summary>
        /// These hold the same entries as the arrays above and are assigned from them after the
        /// binding loop. They carry SyncedEntryField and the arrays do not. Adding a tier means
        /// growing each array, its default table and the loop bound, and also adding a numbered
        /// field and its assignment.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> FallMin1, FallMin2, FallMin3, FallMin4;
        [SyncedEntryField] public SyncedEntry<float> FallFracChance1, FallFracChance2, FallFracChance3, FallFracChance4;
        [SyncedEntryField] public SyncedEntry<float> FallFracTime1, FallFracTime2, FallFracTime3, FallFracTime4;
        [SyncedEntryField] public SyncedEntry<float> FallBrokenChance1, FallBrokenChance2, FallBrokenChance3, FallBrokenChance4;
        [SyncedEntryField] public SyncedEntry<float> FallBrokenTime1, FallBrokenTime2, FallBrokenTime3, FallBrokenTime4;

        /* ---- Bleeding ---- */
        [field: SyncedEntryField] public SyncedEntry<float> HitWindow { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> StabExtraChance { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> StabTimeMultiplier { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> LacerationOn { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> UsualScrapCompat { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> LacerationTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> Forgiving { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> FatalDamageMin { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> FatalDamageMax { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> FatalTimeMin { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> FatalTimeMax { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ForgivingInterval { get; private set; }
        /// <summary>
        /// Both take time off bleeding and both accept 0..600, so 0 removes no time.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<float> BandageSeconds { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MedkitSecondsPerSecond { get; private set; }
        /// <summary>
        /// Both caps use 0 as no limit. The defaults are 240 seconds for Fatal Bleeding and 180
        /// seconds for Bleeding.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<float> MaxFatalTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MaxBleedingTime { get; private set; }

        /// <summary>
        /// Bleeding tiers follow the same layout as fall damage, with tier n at index n-1 and four
        /// tiers in each array.
        /// </summary>
        public readonly SyncedEntry<int>[] BleedMin = new SyncedEntry<int>[4];
        public readonly SyncedEntry<float>[] BleedChance = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] BleedTime = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] LacChance = new SyncedEntry<float>[4];
        public readonly SyncedEntry<float>[] StabLacChance = new SyncedEntry<float>[4];

        /// <summary>
        /// Numbered copies that carry SyncedEntryField, filled from the arrays after the Bleeding
        /// loop.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> BleedMin1, BleedMin2, BleedMin3, BleedMin4;
        [SyncedEntryField] public SyncedEntry<float> BleedChance1, BleedChance2, BleedChance3, BleedChance4;
        [SyncedEntryField] public SyncedEntry<float> BleedTime1, BleedTime2, BleedTime3, BleedTime4;
        [SyncedEntryField] public SyncedEntry<float> LacChance1, LacChance2, LacChance3, LacChance4;
        [SyncedEntryField] public SyncedEntry<float> StabLacChance1, StabLacChance2, StabLacChance3, StabLacChance4;

        /* ---- Paralyze ---- */
        [field: SyncedEntryField] public SyncedEntry<float> ParalyzeEscapeDelay { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> NoFreezeWhileStung { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> ZapGunParalyze { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ZapGunTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ParalyzeTime { get; private set; }
        /// <summary>
        /// Clamped by RI to 1..3, matching the three ParalyzeMin and ParalyzeTierChance slots.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<int> ParalyzeMaxTier { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ParalysisChancePerTier { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ParalysisMin { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ParalysisMax { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ParalysisLookSpeed { get; private set; }

        // Paralyze tier n uses index n-1.
        public readonly SyncedEntry<int>[] ParalyzeMin = new SyncedEntry<int>[3];
        public readonly SyncedEntry<float>[] ParalyzeTierChance = new SyncedEntry<float>[3];

        /// <summary>
        /// Numbered copies that carry SyncedEntryField, assigned from the two arrays after the
        /// Paralyze loop.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> ParalyzeMin1, ParalyzeMin2, ParalyzeMin3;
        [SyncedEntryField] public SyncedEntry<float> ParalyzeTierChance1, ParalyzeTierChance2, ParalyzeTierChance3;

        /* ---- Other ---- */
        [field: SyncedEntryField] public SyncedEntry<float> SteamInterval { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<bool> PerksReduceLegDrain { get; private set; }

        // Client-side only (not synced) settings.
        public ConfigEntry<int> FatalFlashEvery;
        public ConfigEntry<bool> ParalysisShake;
        public ConfigEntry<bool> InfectionWarnings;
        public ConfigEntry<bool> LogRolls;

        /// <summary>
        /// Suffix appended to every probability description so the file states the 0..1 scale.
        /// </summary>
        private const string Pct = " (0 to 1, e.g. 0.25 = 25%)";

        /// <summary>
        /// Wraps a description with an AcceptableValueRange. BepInEx clamps a float entry into
        /// [min, max] when the file holds a value outside it, and config editors can show the
        /// range.
        /// </summary>
        private static ConfigDescription R(string desc, float min, float max)
            => new ConfigDescription(desc, new AcceptableValueRange<float>(min, max));

        /// <summary>
        /// Integer counterpart of R, used for damage thresholds, the max tier and the flash count.
        /// </summary>
        private static ConfigDescription RI(string desc, int min, int max)
            => new ConfigDescription(desc, new AcceptableValueRange<int>(min, max));

        /// <summary>
        /// Passes an identifier string for this config to the CSync base. The binding runs block by
        /// block, the client-only entries follow, and registration comes last.
        /// </summary>
        public FrailtyConfig(ConfigFile cfg) : base("Chaos.Frailty")
        {
            // Assigned before any binding, so Instance already points at this object while later
            // entries are still null.
            Instance = this;

            // Plain Bind, so the value is read from this player's file and never synced. Keys and
            // sections are the names written to the .cfg file. Renaming either makes BepInEx treat
            // it as a new entry with its default, and the old value is left behind.
            KeepHudClear = cfg.Bind(Effects, "Keep HUD clear", true, "Client side only (your own setting, not synced). Blindness (glare) and concussion (blur, red tint, dark edges) only affect the game view, so your HUD stays readable. Off = Frailty's original: the whole screen, HUD included. Takes effect the next time you join a lobby.");

            /* ---- Injuries ---- */
            FracturedLeg = cfg.BindSyncedEntry(Injuries, "Fractured Leg", true, "Can players fracture their legs (fall damage)?");
            BrokenLeg = cfg.BindSyncedEntry(Injuries, "Broken Leg", true, "Can players break their legs (fall damage)?");
            FracturedArm = cfg.BindSyncedEntry(Injuries, "Fractured Arm", true, "Can players fracture their arms (hits, blasts, kicks, crushing)?");
            BrokenArm = cfg.BindSyncedEntry(Injuries, "Broken Arm", true, "Can players break their arms?");
            Bleeding = cfg.BindSyncedEntry(Injuries, "Bleeding", true, "Can players bleed?");
            Blindness = cfg.BindSyncedEntry(Injuries, "Blindness", true, "Can steam valves blind players?");
            Concussed = cfg.BindSyncedEntry(Injuries, "Concussed", true, "Can players get concussed?");
            // The key is the Para constant inside the Injuries section, so it does not collide
            // with the tuning entries that use Para as their section.
            ParalyzeOn = cfg.BindSyncedEntry(Injuries, Para, true, "Can Circuit Bees (electrocution) and a teammate's Zap Gun give Paralyze?");
            // Infected and Blooming go to the Cadaver Infection section, while Paranoid below
            // stays in Injuries.
            InfectedOn = cfg.BindSyncedEntry(Infection, "Infected", true, "Show Infected when the game's Cadaver infection reaches 60% (the % under the icon is the game's infection meter).");
            BloomingOn = cfg.BindSyncedEntry(Infection, "Blooming", true, "Show Blooming in the Cadaver burst stage (the % under the icon: it bursts at 100%).");
            ParanoidOn = cfg.BindSyncedEntry(Injuries, "Paranoid", true, "Show Paranoid when the game's paranoia (insanity) reaches 75% of its max; it hides again below 70%.");

            /* ---- Chances ---- */
            FracturedArmChance = cfg.BindSyncedEntry(Chances, "Fractured Arm Chance", 0.20f, R("Chance per hit (bludgeoning, blast, kick, inertia, crushing) to fracture an arm" + Pct, 0f, 1f));
            BrokenArmChance = cfg.BindSyncedEntry(Chances, "Broken Arm Chance", 0.20f, R("Chance per hit to turn a fractured arm into a broken one" + Pct, 0f, 1f));
            BleedingChance = cfg.BindSyncedEntry(Chances, "Bleeding Chance", 0.25f, R("Chance to bleed from the Fan, Snipping (Barber) and other bleeding hits that are not Mauling / Stabbing. Gunshots always bleed" + Pct, 0f, 1f));
            BlindnessChance = cfg.BindSyncedEntry(Chances, "Blindness Chance", 0.10f, R("Chance per roll near a burst steam valve" + Pct, 0f, 1f));
            ConcussedChance = cfg.BindSyncedEntry(Chances, "Concussed Chance", 0.10f, R("Chance per hit (bludgeoning, blast, kick, inertia, crushing) to get concussed" + Pct, 0f, 1f));
            CoilHeadConcussChance = cfg.BindSyncedEntry(Chances, "Coil-Head Concussion Chance", 1f, R("Chance that a Coil-Head hit (strangulation) concusses you" + Pct, 0f, 1f));
            ScaleWithDamage = cfg.BindSyncedEntry(Chances, "Scale chance with damage", false, "Off: every matching hit uses the chance above. On: the chance is lower while you are healthy and hits are small, and reaches the full chance when you are badly hurt or take a big hit (Frailty's original idea). Fall damage and bleeding use their own tiers and are not scaled.");

            /* ---- Times ---- */
            FracturedArmTime = cfg.BindSyncedEntry(Times, "Fractured Arm Time", 120f, R("Seconds a fractured arm lasts.", 1f, 3600f));
            BrokenArmTime = cfg.BindSyncedEntry(Times, "Broken Arm Time", 180f, R("Seconds a broken arm lasts.", 1f, 3600f));
            BleedingTime = cfg.BindSyncedEntry(Times, "Bleeding Time", 45f, R("Seconds of bleeding from Gunshots, the Fan and Snipping.", 1f, 3600f));
            BlindnessTime = cfg.BindSyncedEntry(Times, "Blindness Time", 15f, R("Seconds blindness lasts.", 1f, 600f));
            ConcussedTime = cfg.BindSyncedEntry(Times, "Concussed Time", 30f, R("Seconds a concussion from hits lasts.", 1f, 600f));
            CoilHeadConcussMin = cfg.BindSyncedEntry(Times, "Coil-Head Concussion Min", 5f, R("Coil-Head concussion lasts a random time between Min and Max seconds.", 1f, 120f));
            CoilHeadConcussMax = cfg.BindSyncedEntry(Times, "Coil-Head Concussion Max", 10f, R("Coil-Head concussion lasts a random time between Min and Max seconds.", 1f, 120f));

            /* ---- Fall damage ---- */
            int[] fallMin = { 10, 30, 50, 80 };
            float[] fallFracC = { 0.10f, 0.15f, 0.25f, 0.30f };
            float[] fallFracT = { 20f, 40f, 60f, 120f };
            float[] fallBrokenC = { 0f, 0f, 0.10f, 0.25f };
            float[] fallBrokenT = { 0f, 0f, 90f, 150f };
            for (int i = 0; i < 4; i++)
            {
                // Builds the key prefix. For example, i = 2 gives "Tier 3 " and keys such as "Tier
                // 3 minimum damage".
                string T = "Tier " + (i + 1) + " ";
                FallMin[i] = cfg.BindSyncedEntry(Fall, T + "minimum damage", fallMin[i],
                    RI("Fall damage actually taken (after damage reduction) needed for this tier. Below Tier 1 nothing happens.", 1, 100));
                FallFracChance[i] = cfg.BindSyncedEntry(Fall, T + "Fractured Leg chance", fallFracC[i],
                    R("Chance of a Fractured Leg" + Pct + ". Rolled after Broken Leg.", 0f, 1f));
                FallFracTime[i] = cfg.BindSyncedEntry(Fall, T + "Fractured Leg time", fallFracT[i],
                    R("Seconds the Fractured Leg lasts.", 1f, 3600f));
                FallBrokenChance[i] = cfg.BindSyncedEntry(Fall, T + "Broken Leg chance", fallBrokenC[i],
                    R("Chance of a Broken Leg" + Pct + ". Rolled first.", 0f, 1f));
                // The Broken Leg time range starts at 1, so a 0 in the table becomes a default of
                // 90. For example, fallBrokenT[0] = 0 yields 90, while fallBrokenT[3] = 150 stays
                // 150.
                FallBrokenTime[i] = cfg.BindSyncedEntry(Fall, T + "Broken Leg time", fallBrokenT[i] > 0 ? fallBrokenT[i] : 90f,
                    R("Seconds the Broken Leg lasts.", 1f, 3600f));
            }
            // These copies must run after the loop, because before it the array slots are still
            // null and the numbered fields would be left null.
            FallMin1 = FallMin[0]; FallMin2 = FallMin[1]; FallMin3 = FallMin[2]; FallMin4 = FallMin[3];
            FallFracChance1 = FallFracChance[0]; FallFracChance2 = FallFracChance[1]; FallFracChance3 = FallFracChance[2]; FallFracChance4 = FallFracChance[3];
            FallFracTime1 = FallFracTime[0]; FallFracTime2 = FallFracTime[1]; FallFracTime3 = FallFracTime[2]; FallFracTime4 = FallFracTime[3];
            FallBrokenChance1 = FallBrokenChance[0]; FallBrokenChance2 = FallBrokenChance[1]; FallBrokenChance3 = FallBrokenChance[2]; FallBrokenChance4 = FallBrokenChance[3];
            FallBrokenTime1 = FallBrokenTime[0]; FallBrokenTime2 = FallBrokenTime[1]; FallBrokenTime3 = FallBrokenTime[2]; FallBrokenTime4 = FallBrokenTime[3];
            FractureToBrokenPercent = cfg.BindSyncedEntry(Fall, "Fracture to Broken conversion %", 100f,
                R("When a leg injury upgrades or stacks, the Fractured time carried over counts this much (100 = all of it). Fractured + Fractured = Broken.", 0, 200));
            MaxLegTime = cfg.BindSyncedEntry(Fall, "Max leg injury time", 0f,
                R("Longest a leg injury can last after stacking, in seconds. 0 = no limit.", 0, 3600));

            /* ---- Bleeding ---- */
            int[] bleedMin = { 10, 30, 50, 80 };
            float[] bleedC = { 0.15f, 0.25f, 0.35f, 0.40f };
            float[] bleedT = { 20f, 45f, 60f, 90f };
            float[] lacC = { 0f, 0f, 0.10f, 0.25f };
            float[] stabLacC = { 0f, 0.10f, 0.25f, 0.40f };
            for (int i = 0; i < 4; i++)
            {
                string T = "Tier " + (i + 1) + " ";
                // Uses the same key texts as the fall loop, such as "Tier 1 minimum damage", but
                // in the Bleeding section, so section plus key stays unique.
                BleedMin[i] = cfg.BindSyncedEntry(Bleed, T + "minimum damage", bleedMin[i],
                    RI("Damage needed for this tier. Hits of the same kind within the hit window are added up. Below Tier 1 nothing happens.", 1, 200));
                BleedChance[i] = cfg.BindSyncedEntry(Bleed, T + "Bleeding chance", bleedC[i],
                    R("Chance of Bleeding" + Pct + ".", 0f, 1f));
                BleedTime[i] = cfg.BindSyncedEntry(Bleed, T + "Bleeding time", bleedT[i],
                    R("Seconds of Bleeding.", 1f, 3600f));
                LacChance[i] = cfg.BindSyncedEntry(Bleed, T + "Laceration chance", lacC[i],
                    R("Chance of a Laceration instead (Mauling, Baboon Hawk)" + Pct + ". Rolled first. Needs FrailtyMedical.", 0f, 1f));
                StabLacChance[i] = cfg.BindSyncedEntry(Bleed, T + "Laceration chance (Stabbing)", stabLacC[i],
                    R("Chance of a Laceration from Stabbing / Scratching" + Pct + ". Rolled first. Needs FrailtyMedical.", 0f, 1f));
            }
            // Runs after the Bleeding loop for the same reason as the fall-damage copies, since
            // the array slots are only filled by then.
            BleedMin1 = BleedMin[0]; BleedMin2 = BleedMin[1]; BleedMin3 = BleedMin[2]; BleedMin4 = BleedMin[3];
            BleedChance1 = BleedChance[0]; BleedChance2 = BleedChance[1]; BleedChance3 = BleedChance[2]; BleedChance4 = BleedChance[3];
            BleedTime1 = BleedTime[0]; BleedTime2 = BleedTime[1]; BleedTime3 = BleedTime[2]; BleedTime4 = BleedTime[3];
            LacChance1 = LacChance[0]; LacChance2 = LacChance[1]; LacChance3 = LacChance[2]; LacChance4 = LacChance[3];
            StabLacChance1 = StabLacChance[0]; StabLacChance2 = StabLacChance[1]; StabLacChance3 = StabLacChance[2]; StabLacChance4 = StabLacChance[3];
            HitWindow = cfg.BindSyncedEntry(Bleed, "Hit window", 3f,
                R("Hits of the same kind within this many seconds are added up to pick the tier.", 0f, 10f));
            StabExtraChance = cfg.BindSyncedEntry(Bleed, "Stabbing extra Bleeding chance", 0.10f,
                R("Stabbing / Scratching: added to the Bleeding chance of every tier" + Pct + ".", 0f, 1f));
            // The range is 0.1..5. For example, with the default 1.5 the 45-second Bleeding Time
            // becomes 67.5 seconds for Stabbing or Scratching, as the description states.
            StabTimeMultiplier = cfg.BindSyncedEntry(Bleed, "Stabbing Bleeding time multiplier", 1.5f,
                R("Stabbing / Scratching: Bleeding lasts this many times longer.", 0.1f, 5f));
            LacerationOn = cfg.BindSyncedEntry(Bleed, "Enable Laceration, Fatal Bleeding and no healing while bleeding", true,
                "Needs FrailtyMedical. On: Laceration and Fatal Bleeding can happen, and while you have Bleeding, Laceration or Fatal Bleeding only a Bandage, the First Aid Kit or Epinephrine can heal you (TZP and other healing do nothing). Off: all three are off - those rolls give normal Bleeding and healing works while you bleed. Without FrailtyMedical this does nothing.");
            UsualScrapCompat = cfg.BindSyncedEntry(Bleed, "UsualScrap compatibility", false,
                "Needs UsualScrap. On: UsualScrap's Bandages and Medical Kit treat bleeding (Laceration back to Bleeding, Bleeding / Fatal Bleeding end sooner), they heal you while you bleed, and Laceration / Fatal Bleeding can happen even without FrailtyMedical (if the setting above is on). Off: UsualScrap's items are plain heals.");
            LacerationTime = cfg.BindSyncedEntry(Bleed, "Laceration time", 20f,
                R("Seconds before a Laceration turns into Fatal Bleeding. A Bandage or First Aid Kit turns it back into Bleeding.", 1f, 600f));
            Forgiving = cfg.BindSyncedEntry(Bleed, "Forgiving Fatal Bleeding", false,
                "Off: Fatal Bleeding deals a random total (Min..Max damage) over a random time (Min..Max seconds), so it kills unless you heal or treat it. On: only 1 HP every few seconds (interval below) instead.");
            // The damage and time Min/Max pairs are clamped independently, and this class does not
            // require Min to be at most Max.
            FatalDamageMin = cfg.BindSyncedEntry(Bleed, "Fatal Bleeding damage Min", 150f, R("Smallest total damage.", 1f, 1000f));
            FatalDamageMax = cfg.BindSyncedEntry(Bleed, "Fatal Bleeding damage Max", 200f, R("Largest total damage.", 1f, 1000f));
            FatalTimeMin = cfg.BindSyncedEntry(Bleed, "Fatal Bleeding time Min", 60f, R("Shortest time in seconds.", 1f, 3600f));
            FatalTimeMax = cfg.BindSyncedEntry(Bleed, "Fatal Bleeding time Max", 180f, R("Longest time in seconds.", 1f, 3600f));
            ForgivingInterval = cfg.BindSyncedEntry(Bleed, "Forgiving interval", 3f,
                R("Forgiving Fatal Bleeding: seconds between each 1 HP of damage.", 0.5f, 30f));
            // With the default of 20, two Bandage uses take 40 seconds off, as the description
            // states.
            BandageSeconds = cfg.BindSyncedEntry(Bleed, "Bandage seconds per use", 20f,
                R("Each Bandage use takes this many seconds off Bleeding / Fatal Bleeding (and turns a Laceration back into Bleeding).", 0f, 600f));
            // With the default of 20, three seconds of Medical Kit healing take 60 seconds off, as
            // the description states.
            MedkitSecondsPerSecond = cfg.BindSyncedEntry(Bleed, "Medical Kit seconds per second", 20f,
                R("While the Medical Kit is actually healing you, every second of healing takes this many seconds off Bleeding / Fatal Bleeding.", 0f, 600f));
            MaxFatalTime = cfg.BindSyncedEntry(Bleed, "Max Fatal Bleeding time", 240f,
                R("Hits during Fatal Bleeding add time (and damage) to it, up to this many seconds left. 0 = no limit.", 0f, 3600f));
            // Accepts 0..3600, where 0 means no limit.
            MaxBleedingTime = cfg.BindSyncedEntry(Bleed, "Max Bleeding time", 180f,
                R("Bleeding stacks its time up to this many seconds (also the Bleeding a Laceration turns back into). 0 = no limit.", 0f, 3600f));

            /* ---- Paralyze ---- */
            ParalyzeEscapeDelay = cfg.BindSyncedEntry(Para, "Escape delay", 2f,
                R("Circuit Bee damage is added up; this many seconds after the last sting (you got away) ONE roll is made on the total.", 0.5f, 10f));
            // Default tables for the three Paralyze tiers. Thresholds accept up to 500 damage, and
            // the tier 3 chance defaults to 1.0.
            int[] paraMin = { 10, 30, 60 };
            float[] paraC = { 0.40f, 0.75f, 1.0f };
            for (int i = 0; i < 3; i++)
            {
                string T = "Tier " + (i + 1) + " ";
                // The key reads "Tier n Min damage", which differs from the "minimum damage" keys
                // in the other sections. The description text embeds the tier number.
                ParalyzeMin[i] = cfg.BindSyncedEntry(Para, T + "Min damage", paraMin[i],
                    RI("Bee damage taken before getting away needed for Paralyze tier " + (i + 1) + ".", 1, 500));
                ParalyzeTierChance[i] = cfg.BindSyncedEntry(Para, T + "Chance", paraC[i],
                    R("Chance of Paralyze tier " + (i + 1) + Pct + ".", 0f, 1f));
            }
            // Runs after the Paralyze loop so the numbered fields receive bound entries rather
            // than null.
            ParalyzeMin1 = ParalyzeMin[0]; ParalyzeMin2 = ParalyzeMin[1]; ParalyzeMin3 = ParalyzeMin[2];
            ParalyzeTierChance1 = ParalyzeTierChance[0]; ParalyzeTierChance2 = ParalyzeTierChance[1]; ParalyzeTierChance3 = ParalyzeTierChance[2];
            NoFreezeWhileStung = cfg.BindSyncedEntry(Para, "No freeze while stung", true,
                "On: no Paralysis freezes while bees are still stinging you (within the escape delay of a sting). The freezes start once you got out.");
            ZapGunParalyze = cfg.BindSyncedEntry(Para, "Zap Gun gives Paralyze", true,
                "Being zapped by a teammate's Zap Gun for the time below gives Paralyze tier 1.");
            ZapGunTime = cfg.BindSyncedEntry(Para, "Zap Gun time", 1f,
                R("Seconds of being zapped needed for Paralyze tier 1.", 0.1f, 30f));
            ParalyzeTime = cfg.BindSyncedEntry(Para, "Paralyze time", 60f,
                R("Seconds Paralyze lasts. Getting it again: the higher tier is kept and the time starts over.", 1f, 600f));
            // The default of 3 allows every tier that the arrays hold.
            ParalyzeMaxTier = cfg.BindSyncedEntry(Para, "Max tier", 3,
                RI("Highest Paralyze tier (1 to 3).", 1, 3));
            // The description gives this value times the tier. For example, 0.05 gives 0.05, 0.10
            // and 0.15 per second for tiers 1 to 3.
            ParalysisChancePerTier = cfg.BindSyncedEntry(Para, "Paralysis chance per tier", 0.05f,
                R("Every second while Paralyzed: this chance x tier to get Paralysis (tier 1/2/3 = 5/10/15%)" + Pct + ".", 0f, 1f));
            ParalysisMin = cfg.BindSyncedEntry(Para, "Paralysis Min", 1f,
                R("Paralysis (can't move) lasts a random time between Min and Max seconds.", 0.1f, 30f));
            ParalysisMax = cfg.BindSyncedEntry(Para, "Paralysis Max", 2f,
                R("Paralysis (can't move) lasts a random time between Min and Max seconds.", 0.1f, 30f));
            // The 0..1 range means the camera can turn at most at normal speed during Paralysis.
            ParalysisLookSpeed = cfg.BindSyncedEntry(Para, "Paralysis camera speed", 0.35f,
                R("How fast the camera turns during Paralysis (1 = normal).", 0f, 1f));

            /* ---- Other ---- */
            SteamInterval = cfg.BindSyncedEntry(Other, "Steam blindness roll interval", 1f,
                R("Seconds between blindness rolls while you stand near a burst steam valve (Frailty rolled every frame). No rolls while already blind.", 0.25f, 10f));
            PerksReduceLegDrain = cfg.BindSyncedEntry(Other, "AdvancedCompany perks reduce leg drain", true,
                "Needs AdvancedCompany. On: Sprint endurance / Bodybuilder perks reduce the extra stamina drain from leg injuries, like they reduce normal drain.");

            // Client-side only (not synced).
            FatalFlashEvery = cfg.Bind(Effects, "Fatal Bleeding red flash", 5,
                RI("Client side only. Your screen flashes red (like a small hit, no sound or flinch) every this many HP Fatal Bleeding takes. 0 = no flash.", 0, 50));
            InfectionWarnings = cfg.Bind(Infection, "Infection warnings in multiplayer", true,
                "Client side only. The Cadaver infection's single player warnings in multiplayer too: the air filter quality % (and \"Filter inoperative!\") while you stand in the plants, the high fever warnings with their effect on your screen, the vines in your head sound, and the last \"FOREIGN BODIES DETECTED\" warning before it bursts. The game only shows these when you play alone. Off: multiplayer as the game has it.");
            ParalysisShake = cfg.Bind(Effects, "Paralysis shake", true,
                "Client side only. While you have Paralysis your view jolts like a hit (no red flash, no sound) and shakes a little.");
            LogRolls = cfg.Bind(Other, "Log injury rolls", false,
                "Client side only. Write every fall damage / bleeding roll to the BepInEx log (damage, tier, chance, result), to check the numbers while testing.");

            // Comes after every synced and local entry is bound, so all the fields are assigned
            // when this object is registered.
            ConfigManager.Register(this);
        }
    }
}
