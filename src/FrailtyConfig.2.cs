/*
 * Declares and binds every Frailty setting on a BepInEx config file, making a CSync synced config
 * so the host's injury switches, chances, times and tier tables reach the clients. The constructor
 * does all the work. It stores itself in the static Instance, then binds each entry with a
 * section, key, default and, for numbers, an allowed range built by R or RI. It hands the finished
 * object to ConfigManager.Register as its last step. KeepHudClear, FatalFlashEvery and LogRolls
 * are bound with plain Bind and stay local to each player. Fall damage and bleeding tiers are
 * bound in loops into four-slot arrays and then copied into numbered fields that carry the sync
 * mark, so other code can index by tier while CSync still finds each entry.
 */
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace Frailty;

/// <summary>
/// Derives from CSync's SyncedConfig2 with itself as the type argument; members marked
/// SyncedEntryField are the ones CSync syncs, which is why each unmarked tier array below is paired
/// with marked numbered fields.
/// </summary>
public class FrailtyConfig : SyncedConfig2<FrailtyConfig>
{
    // Descriptions show the percent both ways ("0.25 = 25%").
    private const string Pct = " (0 to 1, e.g. 0.25 = 25%)";

    /// <summary>
    /// Assigned as the first step of the constructor, so it refers to the most recently constructed
    /// FrailtyConfig; until one is built it holds null despite the null! initializer.
    /// </summary>
    public static FrailtyConfig Instance { get; private set; } = null!;

    // config file sections, in order
    private const string Effects = "1. Effects";
    /// <summary>
    /// Each constant is a section heading written into the config file; the leading number keeps
    /// the headings in this order wherever names are sorted as text, and each Bind call picks its
    /// section by these constants, not by where the member is declared.
    /// </summary>
    private const string Injuries = "2. Injuries";
    private const string Chances = "3. Chances";
    private const string Times = "4. Times";
    private const string Fall = "5. Fall damage";
    private const string Bleed = "6. Bleeding";
    private const string Lac = "7. Laceration and Fatal Bleeding";
    private const string Para = "8. Paralyze";
    /// <summary>
    /// Holds the steam roll interval, the AdvancedCompany switch and the local LogRolls entry;
    /// FatalFlashEvery, though declared in this group, is bound under Effects.
    /// </summary>
    private const string Other = "9. Other";

    /// <summary>
    /// Client side only (your own setting, not synced). Blindness (glare) and
    /// concussion (blur, red tint, dark edges) only affect the game view, so your HUD
    /// stays readable. Off = Frailty's original: the whole screen, HUD included.
    /// </summary>
    public ConfigEntry<bool> KeepHudClear = null!;

    // ---------------- injuries on / off ----------------
    [field: SyncedEntryField] public SyncedEntry<bool> FracturedLeg { get; private set; } = null!;
    /// <summary>
    /// The field: target puts the sync mark on the hidden backing field of each auto-property, and
    /// the private setter leaves assignment to the constructor alone.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<bool> BrokenLeg { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> FracturedArm { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> BrokenArm { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> Bleeding { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> Blindness { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> Concussed { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> ParalyzeOn { get; private set; } = null!;

    // ---------------- chances (0 to 1) ----------------
    [field: SyncedEntryField] public SyncedEntry<float> FracturedArmChance { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> BrokenArmChance { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> BleedingChance { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> BlindnessChance { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ConcussedChance { get; private set; } = null!;
    /// <summary>
    /// Defaults to 1, unlike the 0.1 concussion chance for other hits, so with stock settings every
    /// Coil-Head hit concusses.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussChance { get; private set; } = null!;
    /// <summary>
    /// A switch, not a chance, though it sits with the chances; its bound description says fall
    /// damage and bleeding tiers ignore it.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<bool> ScaleWithDamage { get; private set; } = null!;

    // ---------------- times (seconds) ----------------
    [field: SyncedEntryField] public SyncedEntry<float> FracturedArmTime { get; private set; } = null!;
    /// <summary>
    /// Time entries are seconds clamped by R to at least 1, so none of these injuries can be set to
    /// last 0 s; arm and bleeding times reach 3600 s, blindness and concussion only 600 s.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> BrokenArmTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> BleedingTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> BlindnessTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ConcussedTime { get; private set; } = null!;
    /// <summary>
    /// Min and Max are clamped each on its own 1..120 range; the bound description says the
    /// concussion lasts a random time between them.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussMin { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> CoilHeadConcussMax { get; private set; } = null!;
    /// <summary>
    /// When a leg injury upgrades or stacks, the Fractured time carried over counts
    /// this many percent (100 = all of it). Fractured + Fractured = Broken.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> FractureToBrokenPercent { get; private set; } = null!;
    /// <summary>Longest a leg injury can last after stacking, 0 = no limit.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> MaxLegTime { get; private set; } = null!;

    // ---------------- 5. Fall damage (per tier) ----------------
    // A tier needs at least this much fall damage (after damage reduction), then the
    // legs are rolled Broken first, then Fractured.
    public readonly SyncedEntry<int>[] FallMin = new SyncedEntry<int>[4];
    /// <summary>
    /// Slot i holds tier i + 1; the arrays are readonly, so they are never replaced, and one loop
    /// in the constructor fills all four slots of every fall array together.
    /// </summary>
    public readonly SyncedEntry<float>[] FallFracChance = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] FallFracTime = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] FallBrokenChance = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] FallBrokenTime = new SyncedEntry<float>[4];
    /// <summary>
    /// Each numbered field receives the entry stored in the matching array slot right after the
    /// fall loop, e.g. FallMin3 gets FallMin[2]; these fields carry the sync mark the arrays lack.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> FallMin1 = null!;
    [SyncedEntryField] public SyncedEntry<int> FallMin2 = null!;
    [SyncedEntryField] public SyncedEntry<int> FallMin3 = null!;
    [SyncedEntryField] public SyncedEntry<int> FallMin4 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracChance1 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracChance2 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracChance3 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracChance4 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracTime1 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracTime2 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracTime3 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallFracTime4 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenChance1 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenChance2 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenChance3 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenChance4 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenTime1 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenTime2 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenTime3 = null!;
    [SyncedEntryField] public SyncedEntry<float> FallBrokenTime4 = null!;

    // ---------------- 6. Bleeding (per tier) ----------------
    // Damage first (same-kind hits in the hit window are added up), then the roll:
    // Laceration, Bleeding, or nothing. Below Tier 1 nothing happens.
    public readonly SyncedEntry<int>[] BleedMin = new SyncedEntry<int>[4];
    /// <summary>
    /// Indexed like the fall arrays, slot 0 being Tier 1; by its bound description, StabLacChance
    /// is the Laceration roll for Stabbing / Scratching hits, while LacChance covers Mauling and
    /// Baboon Hawk hits.
    /// </summary>
    public readonly SyncedEntry<float>[] BleedChance = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] BleedTime = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] LacChance = new SyncedEntry<float>[4];
    public readonly SyncedEntry<float>[] StabLacChance = new SyncedEntry<float>[4];
    /// <summary>
    /// Filled slot by slot from BleedMin, BleedChance, BleedTime, LacChance and StabLacChance after
    /// the bleeding loop.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> BleedMin1 = null!;
    [SyncedEntryField] public SyncedEntry<int> BleedMin2 = null!;
    [SyncedEntryField] public SyncedEntry<int> BleedMin3 = null!;
    [SyncedEntryField] public SyncedEntry<int> BleedMin4 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedChance1 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedChance2 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedChance3 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedChance4 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedTime1 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedTime2 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedTime3 = null!;
    [SyncedEntryField] public SyncedEntry<float> BleedTime4 = null!;
    [SyncedEntryField] public SyncedEntry<float> LacChance1 = null!;
    [SyncedEntryField] public SyncedEntry<float> LacChance2 = null!;
    [SyncedEntryField] public SyncedEntry<float> LacChance3 = null!;
    [SyncedEntryField] public SyncedEntry<float> LacChance4 = null!;
    [SyncedEntryField] public SyncedEntry<float> StabLacChance1 = null!;
    [SyncedEntryField] public SyncedEntry<float> StabLacChance2 = null!;
    [SyncedEntryField] public SyncedEntry<float> StabLacChance3 = null!;
    [SyncedEntryField] public SyncedEntry<float> StabLacChance4 = null!;
    /// <summary>
    /// One hit window shared by all four bleeding tiers, not stored per tier like the entries
    /// above.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> HitWindow { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> StabExtraChance { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> StabTimeMultiplier { get; private set; } = null!;

    // ---------------- 7. Laceration and Fatal Bleeding ----------------
    [field: SyncedEntryField] public SyncedEntry<bool> LacerationOn { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> LacerationTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<bool> Forgiving { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> FatalDamageMin { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> FatalDamageMax { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> FatalTimeMin { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> FatalTimeMax { get; private set; } = null!;
    /// <summary>Seconds between each 1 HP of damage taken during forgiving Fatal Bleeding.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> ForgivingInterval { get; private set; } = null!;
    /// <summary>Seconds taken off Bleeding / Fatal Bleeding on each Bandage use.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> BandageSeconds { get; private set; } = null!;
    /// <summary>Seconds taken off per second of Medical Kit healing.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> MedkitSecondsPerSecond { get; private set; } = null!;
    /// <summary>Cap for stacked Fatal Bleeding, seconds left. 0 = no limit.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> MaxFatalTime { get; private set; } = null!;
    /// <summary>Cap for stacked Bleeding, seconds left. 0 = no limit.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> MaxBleedingTime { get; private set; } = null!;

    // ---------------- 8. Paralyze (Circuit Bees) ----------------
    [field: SyncedEntryField] public SyncedEntry<float> ParalyzeChance { get; private set; } = null!;
    /// <summary>
    /// Limits how often bee hits are rolled; bound with a 0..10 s range and a 1 s default.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> ParalyzeRollInterval { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ParalyzeTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ParalyzeExtraTime { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<int> ParalyzeMaxTier { get; private set; } = null!;
    /// <summary>
    /// Multiplied by the current Paralyze tier, per its bound description.
    /// </summary>
    [field: SyncedEntryField] public SyncedEntry<float> ParalysisChancePerTier { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ParalysisMin { get; private set; } = null!;
    [field: SyncedEntryField] public SyncedEntry<float> ParalysisMax { get; private set; } = null!;
    /// <summary>How fast the camera turns during Paralysis. 1 = normal.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> ParalysisLookSpeed { get; private set; } = null!;

    // ---------------- 9. Other ----------------
    /// <summary>Seconds between blindness rolls while you stand near a burst steam valve.</summary>
    [field: SyncedEntryField] public SyncedEntry<float> SteamInterval { get; private set; } = null!;
    /// <summary>Needs AdvancedCompany: when on, its Sprint endurance / Bodybuilder
    /// perks reduce the extra stamina drain from leg injuries, just like they
    /// reduce normal drain.</summary>
    [field: SyncedEntryField] public SyncedEntry<bool> PerksReduceLegDrain { get; private set; } = null!;
    /// <summary>Client side only (your own setting, not synced): your screen flashes red
    /// (like a small hit) every this many HP Fatal Bleeding takes. 0 = no flash.</summary>
    public ConfigEntry<int> FatalFlashEvery = null!;

    /// <summary>Client side only (your own setting, not synced): write every fall damage /
    /// bleeding roll to the BepInEx log (damage, tier, chance, result).</summary>
    public ConfigEntry<bool> LogRolls = null!;

    /// <summary>
    /// Wraps a description with an AcceptableValueRange, which makes BepInEx clamp the float into
    /// min..max and print the allowed range in the config file; every bounded float entry goes
    /// through it.
    /// </summary>
    private static ConfigDescription R(string desc, float min, float max) =>
        new(desc, new AcceptableValueRange<float>(min, max));

    /// <summary>
    /// Integer form of R, used for the tier minimum damages, the Paralyze max tier and the red
    /// flash count.
    /// </summary>
    private static ConfigDescription RI(string desc, int min, int max) =>
        new(desc, new AcceptableValueRange<int>(min, max));

    /// <summary>
    /// The caller supplies the ConfigFile; the string is handed unchanged to the SyncedConfig2 base
    /// constructor.
    /// </summary>
    public FrailtyConfig(ConfigFile cfg) : base("Chaos.Frailty")
    {
        // Assigned before any binding, so Instance is already set while the rest of the
        // constructor runs.
        Instance = this;

        // Bound with Bind rather than BindSyncedEntry, so each player keeps their own value; its
        // description says the change applies on the next lobby join.
        KeepHudClear = cfg.Bind(Effects, "Keep HUD clear", true,
            "Client side only (your own setting, not synced). Blindness (glare) and " +
            "concussion (blur, red tint, dark edges) only affect the game view, so your HUD " +
            "stays readable. Off = Frailty's original: the whole screen, HUD included. " +
            "Takes effect the next time you join a lobby.");

        // BindSyncedEntry, a CSync extension on ConfigFile, binds a synced entry under the given
        // section, key and default; the on/off switches pass a plain string description with no
        // range.
        FracturedLeg = cfg.BindSyncedEntry(Injuries, "Fractured Leg", true, "Can players fracture their legs (fall damage)?");
        BrokenLeg = cfg.BindSyncedEntry(Injuries, "Broken Leg", true, "Can players break their legs (fall damage)?");
        FracturedArm = cfg.BindSyncedEntry(Injuries, "Fractured Arm", true, "Can players fracture their arms (hits, blasts, kicks, crushing)?");
        BrokenArm = cfg.BindSyncedEntry(Injuries, "Broken Arm", true, "Can players break their arms?");
        Bleeding = cfg.BindSyncedEntry(Injuries, "Bleeding", true, "Can players bleed?");
        Blindness = cfg.BindSyncedEntry(Injuries, "Blindness", true, "Can steam valves blind players?");
        Concussed = cfg.BindSyncedEntry(Injuries, "Concussed", true, "Can players get concussed?");
        ParalyzeOn = cfg.BindSyncedEntry(Injuries, "Paralyze", true, "Can Circuit Bees (electrocution) give Paralyze?");

        // Each chance goes through R with 0..1, so out-of-range values in the file are clamped,
        // and Pct appends the same percent hint to every description.
        FracturedArmChance = cfg.BindSyncedEntry(Chances, "Fractured Arm Chance", 0.2f, R("Chance per hit (bludgeoning, blast, kick, inertia, crushing) to fracture an arm" + Pct, 0f, 1f));
        BrokenArmChance = cfg.BindSyncedEntry(Chances, "Broken Arm Chance", 0.2f, R("Chance per hit to turn a fractured arm into a broken one" + Pct, 0f, 1f));
        // The description states that Gunshots always bleed, so this chance covers only the other
        // bleeding hits that are not Mauling or Stabbing.
        BleedingChance = cfg.BindSyncedEntry(Chances, "Bleeding Chance", 0.25f,
            R("Chance to bleed from the Fan, Snipping (Barber) and other bleeding hits that are not Mauling / Stabbing. Gunshots always bleed" + Pct, 0f, 1f));
        BlindnessChance = cfg.BindSyncedEntry(Chances, "Blindness Chance", 0.1f, R("Chance per roll near a burst steam valve" + Pct, 0f, 1f));
        ConcussedChance = cfg.BindSyncedEntry(Chances, "Concussed Chance", 0.1f, R("Chance per hit (bludgeoning, blast, kick, inertia, crushing) to get concussed" + Pct, 0f, 1f));
        CoilHeadConcussChance = cfg.BindSyncedEntry(Chances, "Coil-Head Concussion Chance", 1f, R("Chance that a Coil-Head hit (strangulation) concusses you" + Pct, 0f, 1f));
        ScaleWithDamage = cfg.BindSyncedEntry(Chances, "Scale chance with damage", false,
            "Off: every matching hit uses the chance above. On: the chance is lower while " +
            "you are healthy and hits are small, and reaches the full chance when you are " +
            "badly hurt or take a big hit (Frailty's original idea). Fall damage and bleeding " +
            "use their own tiers and are not scaled.");

        FracturedArmTime = cfg.BindSyncedEntry(Times, "Fractured Arm Time", 120f, R("Seconds a fractured arm lasts.", 1f, 3600f));
        BrokenArmTime = cfg.BindSyncedEntry(Times, "Broken Arm Time", 180f, R("Seconds a broken arm lasts.", 1f, 3600f));
        BleedingTime = cfg.BindSyncedEntry(Times, "Bleeding Time", 45f, R("Seconds of bleeding from Gunshots, the Fan and Snipping.", 1f, 3600f));
        BlindnessTime = cfg.BindSyncedEntry(Times, "Blindness Time", 15f, R("Seconds blindness lasts.", 1f, 600f));
        ConcussedTime = cfg.BindSyncedEntry(Times, "Concussed Time", 30f, R("Seconds a concussion from hits lasts.", 1f, 600f));
        CoilHeadConcussMin = cfg.BindSyncedEntry(Times, "Coil-Head Concussion Min", 5f, R("Coil-Head concussion lasts a random time between Min and Max seconds.", 1f, 120f));
        CoilHeadConcussMax = cfg.BindSyncedEntry(Times, "Coil-Head Concussion Max", 10f, R("Coil-Head concussion lasts a random time between Min and Max seconds.", 1f, 120f));

        // ---------------- 5. Fall damage (per tier) ----------------
        // a Broken Leg time of 0 here defaults to 90 s
        int[] fMin = { 10, 30, 50, 80 };
        float[] fFrac = { 0.1f, 0.15f, 0.25f, 0.3f };
        float[] fFracT = { 20, 40, 60, 120 };
        // With these defaults Tiers 1 and 2 have a 0 Broken Leg chance, so only falls reaching the
        // Tier 3 minimum of 50 damage can break a leg.
        float[] fBrk = { 0f, 0f, 0.1f, 0.25f };
        // Zeros here cannot be stored as they are, since Broken Leg time is limited to 1..3600;
        // the loop replaces each 0 with 90.
        float[] fBrkT = { 0f, 0f, 90f, 150f };
        // One pass per tier binds all five fall entries, with keys built from the prefix; i = 1
        // gives keys such as "Tier 2 minimum damage" and "Tier 2 Broken Leg chance".
        for (int i = 0; i < 4; i++)
        {
            string p = $"Tier {i + 1} ";
            // Each tier minimum is clamped to 1..100 on its own; with defaults 10, 30, 50 and 80
            // and the at-least rule above, 55 damage reaches Tier 3 but not Tier 4.
            FallMin[i] = cfg.BindSyncedEntry(Fall, p + "minimum damage", fMin[i],
                RI("Fall damage actually taken (after damage reduction) needed for this tier. Below Tier 1 nothing happens.", 1, 100));
            FallFracChance[i] = cfg.BindSyncedEntry(Fall, p + "Fractured Leg chance", fFrac[i],
                R("Chance of a Fractured Leg" + Pct + ". Rolled after Broken Leg.", 0f, 1f));
            FallFracTime[i] = cfg.BindSyncedEntry(Fall, p + "Fractured Leg time", fFracT[i],
                R("Seconds the Fractured Leg lasts.", 1f, 3600f));
            FallBrokenChance[i] = cfg.BindSyncedEntry(Fall, p + "Broken Leg chance", fBrk[i],
                R("Chance of a Broken Leg" + Pct + ". Rolled first.", 0f, 1f));
            // Worked through with the table above: Tiers 1 and 2 become 90 s, Tier 3 keeps 90 s
            // and Tier 4 keeps 150 s.
            FallBrokenTime[i] = cfg.BindSyncedEntry(Fall, p + "Broken Leg time", fBrkT[i] > 0 ? fBrkT[i] : 90f,
                R("Seconds the Broken Leg lasts.", 1f, 3600f));
        }
        // Runs after the loop because the slots are only filled there; before it, these fields
        // would receive null.
        FallMin1 = FallMin[0]; FallMin2 = FallMin[1]; FallMin3 = FallMin[2]; FallMin4 = FallMin[3];
        FallFracChance1 = FallFracChance[0]; FallFracChance2 = FallFracChance[1]; FallFracChance3 = FallFracChance[2]; FallFracChance4 = FallFracChance[3];
        FallFracTime1 = FallFracTime[0]; FallFracTime2 = FallFracTime[1]; FallFracTime3 = FallFracTime[2]; FallFracTime4 = FallFracTime[3];
        FallBrokenChance1 = FallBrokenChance[0]; FallBrokenChance2 = FallBrokenChance[1]; FallBrokenChance3 = FallBrokenChance[2]; FallBrokenChance4 = FallBrokenChance[3];
        FallBrokenTime1 = FallBrokenTime[0]; FallBrokenTime2 = FallBrokenTime[1]; FallBrokenTime3 = FallBrokenTime[2]; FallBrokenTime4 = FallBrokenTime[3];

        // Bound in the Fall section though declared with the times; its 0..200 range lets carried
        // Fractured time count for nothing, all of it, or double.
        FractureToBrokenPercent = cfg.BindSyncedEntry(Fall, "Fracture to Broken conversion %", 100f,
            R("When a leg injury upgrades or stacks, the Fractured time carried over counts this much (100 = all of it). Fractured + Fractured = Broken.", 0f, 200f));
        // Default 0 means no cap; any other value caps stacked leg time, up to 3600 s.
        MaxLegTime = cfg.BindSyncedEntry(Fall, "Max leg injury time", 0f,
            R("Longest a leg injury can last after stacking, in seconds. 0 = no limit.", 0f, 3600f));

        // ---------------- 6. Bleeding (per tier) ----------------
        int[] bMin = { 10, 30, 50, 80 };
        float[] bChance = { 0.15f, 0.25f, 0.35f, 0.4f };
        float[] bTime = { 20, 45, 60, 90 };
        // Maulings have no Laceration chance in Tiers 1 and 2 here, while the Stabbing table below
        // starts at 0.1 in Tier 2, so stabs can lacerate at lower damage.
        float[] bLac = { 0f, 0f, 0.1f, 0.25f };
        float[] bStab = { 0f, 0.1f, 0.25f, 0.4f };
        // Same pattern as the fall loop; keys such as "Tier 1 minimum damage" repeat the fall keys
        // but live in the Bleeding section, so they are separate entries.
        for (int i = 0; i < 4; i++)
        {
            string p = $"Tier {i + 1} ";
            // Range 1..200, twice the fall range; by the description, two 20-damage hits of one
            // kind within the 3 s default window add up to 40, which reaches Tier 2 (30) but not
            // Tier 3 (50).
            BleedMin[i] = cfg.BindSyncedEntry(Bleed, p + "minimum damage", bMin[i],
                RI("Damage needed for this tier. Hits of the same kind within the hit window are added up. Below Tier 1 nothing happens.", 1, 200));
            BleedChance[i] = cfg.BindSyncedEntry(Bleed, p + "Bleeding chance", bChance[i], R("Chance of Bleeding" + Pct + ".", 0f, 1f));
            BleedTime[i] = cfg.BindSyncedEntry(Bleed, p + "Bleeding time", bTime[i], R("Seconds of Bleeding.", 1f, 3600f));
            LacChance[i] = cfg.BindSyncedEntry(Bleed, p + "Laceration chance", bLac[i],
                R("Chance of a Laceration instead (Mauling, Baboon Hawk)" + Pct + ". Rolled first. Needs UsualScrap.", 0f, 1f));
            StabLacChance[i] = cfg.BindSyncedEntry(Bleed, p + "Laceration chance (Stabbing)", bStab[i],
                R("Chance of a Laceration from Stabbing / Scratching" + Pct + ". Rolled first. Needs UsualScrap.", 0f, 1f));
        }
        // Like the fall copies above, this must follow the loop that fills the slots.
        BleedMin1 = BleedMin[0]; BleedMin2 = BleedMin[1]; BleedMin3 = BleedMin[2]; BleedMin4 = BleedMin[3];
        BleedChance1 = BleedChance[0]; BleedChance2 = BleedChance[1]; BleedChance3 = BleedChance[2]; BleedChance4 = BleedChance[3];
        BleedTime1 = BleedTime[0]; BleedTime2 = BleedTime[1]; BleedTime3 = BleedTime[2]; BleedTime4 = BleedTime[3];
        LacChance1 = LacChance[0]; LacChance2 = LacChance[1]; LacChance3 = LacChance[2]; LacChance4 = LacChance[3];
        StabLacChance1 = StabLacChance[0]; StabLacChance2 = StabLacChance[1]; StabLacChance3 = StabLacChance[2]; StabLacChance4 = StabLacChance[3];

        // 0..10 s with a 3 s default.
        HitWindow = cfg.BindSyncedEntry(Bleed, "Hit window", 3f, R("Hits of the same kind within this many seconds are added up to pick the tier.", 0f, 10f));
        // Worked through its description: a Tier 2 stab rolls 0.25 + 0.1 = 0.35 for Bleeding.
        StabExtraChance = cfg.BindSyncedEntry(Bleed, "Stabbing extra Bleeding chance", 0.1f, R("Stabbing / Scratching: added to the Bleeding chance of every tier" + Pct + ".", 0f, 1f));
        // Worked through its description: with the 1.5 default, a stab's Tier 2 Bleeding lasts 45
        // × 1.5 = 67.5 s instead of 45 s.
        StabTimeMultiplier = cfg.BindSyncedEntry(Bleed, "Stabbing Bleeding time multiplier", 1.5f, R("Stabbing / Scratching: Bleeding lasts this many times longer.", 0.1f, 5f));

        // ---------------- 7. Laceration and Fatal Bleeding ----------------
        LacerationOn = cfg.BindSyncedEntry(Lac, "Enable Laceration and Fatal Bleeding", true, "Only works when UsualScrap is installed (its Bandages / Medical Kit are the only cure). Without it, those rolls give normal Bleeding.");
        LacerationTime = cfg.BindSyncedEntry(Lac, "Laceration time", 20f, R("Seconds before a Laceration turns into Fatal Bleeding. A Bandage or Medical Kit turns it back into Bleeding.", 1f, 600f));
        // By its description, with Forgiving off and the defaults below, Fatal Bleeding deals
        // 150..200 HP over 60..180 s, e.g. 180 HP over 120 s is 1.5 HP per second; on, the 3 s
        // interval gives 1 HP every 3 s.
        Forgiving = cfg.BindSyncedEntry(Lac, "Forgiving Fatal Bleeding", false,
            "Off: Fatal Bleeding deals a random total (Min..Max damage) over a random time " +
            "(Min..Max seconds), so it kills unless you heal or treat it. On: only 1 HP " +
            "every few seconds (interval below) instead.");
        // Min and Max for damage and for time are separate entries, each clamped on its own range.
        FatalDamageMin = cfg.BindSyncedEntry(Lac, "Fatal Bleeding damage Min", 150f, R("Smallest total damage.", 1f, 1000f));
        FatalDamageMax = cfg.BindSyncedEntry(Lac, "Fatal Bleeding damage Max", 200f, R("Largest total damage.", 1f, 1000f));
        FatalTimeMin = cfg.BindSyncedEntry(Lac, "Fatal Bleeding time Min", 60f, R("Shortest time in seconds.", 1f, 3600f));
        FatalTimeMax = cfg.BindSyncedEntry(Lac, "Fatal Bleeding time Max", 180f, R("Longest time in seconds.", 1f, 3600f));
        // The lowest allowed 0.5 s means forgiving mode deals at most 2 HP per second.
        ForgivingInterval = cfg.BindSyncedEntry(Lac, "Forgiving interval", 3f, R("Forgiving Fatal Bleeding: seconds between each 1 HP of damage.", 0.5f, 30f));
        // Both amounts allow 0; with the 20 s default, one Bandage use brings 45 s of Bleeding
        // down to 25 s.
        BandageSeconds = cfg.BindSyncedEntry(Lac, "Bandage seconds per use", 20f,
            R("Each Bandage use takes this many seconds off Bleeding / Fatal Bleeding (and turns a Laceration back into Bleeding).", 0f, 600f));
        MedkitSecondsPerSecond = cfg.BindSyncedEntry(Lac, "Medical Kit seconds per second", 20f,
            R("While the Medical Kit is actually healing you, every second of healing takes this many seconds off Bleeding / Fatal Bleeding.", 0f, 600f));
        // Default 240 s of Fatal Bleeding left; 0 means no cap.
        MaxFatalTime = cfg.BindSyncedEntry(Lac, "Max Fatal Bleeding time", 240f,
            R("Hits during Fatal Bleeding add time (and damage) to it, up to this many seconds left. 0 = no limit.", 0f, 3600f));
        // Declared with the Laceration entries but bound in the Bleeding section, so it appears
        // under the Bleeding heading in the file.
        MaxBleedingTime = cfg.BindSyncedEntry(Bleed, "Max Bleeding time", 180f,
            R("Bleeding stacks its time up to this many seconds (also the Bleeding a Laceration turns back into). 0 = no limit.", 0f, 3600f));

        // ---------------- 8. Paralyze (Circuit Bees) ----------------
        ParalyzeChance = cfg.BindSyncedEntry(Para, "Chance per bee hit", 0.1f, R("Chance a Circuit Bee hit gives (or raises) Paralyze" + Pct + ".", 0f, 1f));
        // With bees hitting every 0.4 s, as the description says, the 1 s default allows at most
        // one roll per two or three hits.
        ParalyzeRollInterval = cfg.BindSyncedEntry(Para, "Roll interval", 1f, R("At most one roll per this many seconds (bees hit every 0.4 s).", 0f, 10f));
        ParalyzeTime = cfg.BindSyncedEntry(Para, "Paralyze time", 60f, R("Seconds Paralyze lasts (also the most it can have).", 1f, 600f));
        // ParalyzeTime also caps the total: with defaults, 55 s left plus 10 s gives 60, not 65.
        ParalyzeExtraTime = cfg.BindSyncedEntry(Para, "Extra time per tier", 10f, R("Another successful roll: +1 tier and this many seconds (up to Paralyze time).", 0f, 600f));
        // Bound through RI with 1..10; the description says the tier only rises and Paralyze ends
        // when its time runs out.
        ParalyzeMaxTier = cfg.BindSyncedEntry(Para, "Max tier", 3, RI("Highest Paralyze tier. The tier never drops; Paralyze ends when its time runs out.", 1, 10));
        // Worked through: 0.05 × tier 3 = 0.15 per second; at the highest allowed tier of 10 the
        // same entry gives 0.5.
        ParalysisChancePerTier = cfg.BindSyncedEntry(Para, "Paralysis chance per tier", 0.05f,
            R("Every second while Paralyzed: this chance x tier to get Paralysis (tier 1/2/3 = 5/10/15%)" + Pct + ".", 0f, 1f));
        // Min and Max are separate entries, each clamped to 0.1..30.
        ParalysisMin = cfg.BindSyncedEntry(Para, "Paralysis Min", 1f, R("Paralysis (can't move) lasts a random time between Min and Max seconds.", 0.1f, 30f));
        ParalysisMax = cfg.BindSyncedEntry(Para, "Paralysis Max", 2f, R("Paralysis (can't move) lasts a random time between Min and Max seconds.", 0.1f, 30f));
        // Limited to 0..1, so the camera can be slowed or stopped (0) during Paralysis but never
        // turned faster than normal.
        ParalysisLookSpeed = cfg.BindSyncedEntry(Para, "Paralysis camera speed", 0.35f, R("How fast the camera turns during Paralysis (1 = normal).", 0f, 1f));

        // ---------------- 9. Other ----------------
        SteamInterval = cfg.BindSyncedEntry(Other, "Steam blindness roll interval", 1f, R("Seconds between blindness rolls while you stand near a burst steam valve (Frailty rolled every frame). No rolls while already blind.", 0.25f, 10f));
        // A synced switch with a plain description; the description says it needs AdvancedCompany.
        PerksReduceLegDrain = cfg.BindSyncedEntry(Other, "AdvancedCompany perks reduce leg drain", true, "Needs AdvancedCompany. On: Sprint endurance / Bodybuilder perks reduce the extra stamina drain from leg injuries, like they reduce normal drain.");
        // Plain Bind, so each player keeps their own value, and it is placed under Effects; 0
        // turns the flash off, and with the default 5, a 150 HP Fatal Bleeding flashes 30 times.
        FatalFlashEvery = cfg.Bind(Effects, "Fatal Bleeding red flash", 5,
            RI("Client side only. Your screen flashes red (like a small hit, no sound or flinch) every this many HP Fatal Bleeding takes. 0 = no flash.", 0, 50));
        // Plain Bind, local to each player, placed under Other next to the synced entries of that
        // section.
        LogRolls = cfg.Bind(Other, "Log injury rolls", false, "Client side only. Write every fall damage / bleeding roll to the BepInEx log (damage, tier, chance, result), to check the numbers while testing.");

        // Comes last, so every marked field and property already holds its bound entry when the
        // object is handed to CSync.
        ConfigManager.Register(this);
    }
}
