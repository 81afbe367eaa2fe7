/*
 * Keeps timed injury conditions for the player object it sits on and turns them into per-frame
 * effects: a forced bleeding indicator, damage over time, stamina drain, forced item drops, screen
 * volume weights and a movement lock. The OnDamage overloads roll chances from config values, then
 * add, stack, convert or cap conditions. Update acts only for the local player: it expires timers,
 * applies the effects and eases the post-process volumes. The we* flags record which player fields
 * this component overrode, so releasing restores only those. The add paths look up by type first,
 * keeping one entry per type, and keep HUD slots and gained events in step.
 */
using Frailty.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace Frailty.Manager;

/// <summary>
/// Finds its PlayerControllerB on the same GameObject in Start, so nothing here acts until Start
/// has run.
/// </summary>
public class ConditionManager : MonoBehaviour
{
    // ---------- per-player state ----------
    public List<Condition> conditions = new List<Condition>();
    private PlayerControllerB player;

    /// <summary>
    /// Reads a private PlayerControllerB field; ArmDrop uses it to skip drops within 0.2 s of a
    /// slot switch.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> timeSinceSwitchingSlots =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("timeSinceSwitchingSlots");

    /// <summary>
    /// Read by LegDrain to tell hindered walking from standing still.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> isWalking =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isWalking");

    /// <summary>
    /// May be null if the method is not found; ArmDrop checks this before invoking and starts the
    /// returned IEnumerator as a coroutine on the player.
    /// </summary>
    private static readonly MethodInfo discardRoutine = AccessTools.Method(typeof(PlayerControllerB), "waitToEndOfFrameToDiscard");

    /// <summary>
    /// May be null, in which case Update and every damage hook return early.
    /// </summary>
    private static FrailtyConfig Cfg => FrailtyConfig.Instance;

    // screen / leg / arm state
    private float concussedIntensity;
    /// <summary>
    /// Target weights, either 0 or 1, set in ApplyEffects; ApplyVolumes eases the real volume
    /// weights toward them.
    /// </summary>
    private float blindnessIntensity;
    /// <summary>
    /// True only while this class is forcing bleedingHeavily; on release the field is set back to
    /// criticallyInjured, not to a saved earlier value.
    /// </summary>
    private bool weSetBleeding;
    /// <summary>
    /// Same ownership rule for disableMoveInput, so another system's lock is not cleared unless
    /// this class set it.
    /// </summary>
    private bool weSetMove;
    /// <summary>
    /// Time.time gate that limits paralysis attacks from the Paralyze stack to one roll per second.
    /// </summary>
    private float nextParalysisRoll;
    /// <summary>
    /// Time.time gate between electrocution rolls, spaced by ParalyzeRollInterval.
    /// </summary>
    private float nextParalyzeHitRoll;

    /// <summary>True only while our paralysis has movement locked.</summary>
    internal bool Frozen => weSetMove;

    /// <summary>Laceration / Shortened Life available: scrap settings on **and** usualScrap.</summary>
    internal static bool LacerationAvailable => FrailtyConfig.Instance != null && FrailtyConfig.Instance.LacerationOn.Value && Compat.UsualScrap;

    // rolling damage history, per cause, for the sliding window
    private readonly List<KeyValuePair<float, int>> maulHits = new List<KeyValuePair<float, int>>();
    /// <summary>
    /// Entries are (Time.time of hit, damage); RollBleedTier drops entries older than HitWindow and
    /// sums the rest.
    /// </summary>
    private readonly List<KeyValuePair<float, int>> stabHits = new List<KeyValuePair<float, int>>();

    // fatal bleeding
    private int bleedSyncDamage;
    /// <summary>
    /// Bleed damage counted since the last hurt flash; reset only when a flash fires.
    /// </summary>
    private int flashDamage;
    /// <summary>
    /// Time.time of the last health sync; a sync is forced once more than 5 s have passed.
    /// </summary>
    private float bleedSyncTime;
    // heavy items
    private float nextDrop;
    // steam
    private float nextSteamRoll;

    private void Start()
    {
        player = GetComponent<PlayerControllerB>();
    }

    /// <summary>
    /// Both the player and the network manager must exist; remote copies of this component never
    /// run effects.
    /// </summary>
    internal bool IsLocal => player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Order matters: death is handled first, expired conditions are removed before the HUD and
    /// effects see them, and ApplyVolumes runs on every exit path so the screens keep fading.
    /// </summary>
    private void Update()
    {
        if (player == null || !IsLocal) return;

        // On death, conditions are dropped and every forced field is released, so a respawn starts
        // clean.
        if (player.isPlayerDead)
        {
            if (conditions.Count > 0) ClearAllConditions();
            ResetEffects();
            ApplyVolumes();
            return;
        }

        // While not controlled, effects and expiry pause but the screen weights still ease toward
        // their targets.
        if (!player.isPlayerControlled || Cfg == null) { ApplyVolumes(); return; }

        // Iterates a copy because Expire removes conditions and can add new ones.
        foreach (var c in conditions.ToList())
            if (c.TimeLeft <= 0f) Expire(c);

        // Failures here and in ApplyEffects are logged once per key, so a broken patch neither
        // floods the log nor stops ApplyVolumes.
        try { HUDPatch.UpdateTimes(conditions); } catch (Exception ex) { LogOnce("times", ex); }

        bool suppressed = FrailtyApi.Suppressed();
        try { ApplyEffects(suppressed); } catch (Exception ex) { LogOnce("effects", ex); }

        ApplyVolumes();
    }

    /// <summary>
    /// Static, so each key is logged once per process, across all players.
    /// </summary>
    private static readonly HashSet<string> logged = new HashSet<string>();

    private void ApplyVolumes()
    {
        // Lerp factor 2×dt: at 60 fps about 3.3% of the gap closes each frame, so a screen fades
        // in or out over roughly a second or two.
        if (HUDPatch.concussed != null) HUDPatch.concussed.weight = Mathf.Lerp(HUDPatch.concussed.weight, concussedIntensity, 2f * Time.deltaTime);
        if (HUDPatch.blindness != null) HUDPatch.blindness.weight = Mathf.Lerp(HUDPatch.blindness.weight, blindnessIntensity, 2f * Time.deltaTime);
    }

    private void ApplyEffects(bool suppressed)
    {
        float dt = Time.deltaTime;

        // ----- bleeding (forced "critical" indicator) -----
        bool bleeding = HasCondition(ConditionType.Bleeding) || HasCondition(ConditionType.Laceration)
                       || HasCondition(ConditionType.FatalBleeding);
        // Suppression releases the flag like an absent bleed. While bleeding, the regen timer is
        // reset to 1 every frame so it cannot run down.
        if (bleeding && !suppressed)
        {
            player.healthRegenerateTimer = 1f;
            player.bleedingHeavily = true;
            weSetBleeding = true;
        }
        else if (weSetBleeding)
        {
            // Restores the game's own rule: heavy bleeding only while critically injured.
            player.bleedingHeavily = player.criticallyInjured;
            weSetBleeding = false;
        }

        // ----- fatal bleeding -----
        var fat = Get(ConditionType.FatalBleeding);
        // Runs even while suppressed, so the wound's damage budget keeps shrinking.
        if (fat != null) TickFatal(fat, suppressed, dt);

        // ----- legs -----
        if (!suppressed)
        {
            // Broken takes precedence: a drain factor of 1.5 versus 1.2 for a fracture.
            if (HasCondition(ConditionType.BrokenLeg)) LegDrain(1.5f, dt);
            else if (HasCondition(ConditionType.FracturedLeg)) LegDrain(1.2f, dt);
        }

        // ----- arms (drop held object) -----
        if (!suppressed)
        {
            // A broken arm drops items over 15 lb, a fractured one only over 25 lb.
            if (HasCondition(ConditionType.BrokenArm)) ArmDrop(15f);
            else if (HasCondition(ConditionType.FracturedArm)) ArmDrop(25f);
        }

        // ----- screens -----
        blindnessIntensity = (!suppressed && HasCondition(ConditionType.Blindness)) ? 1f : 0f;
        concussedIntensity = (!suppressed && HasCondition(ConditionType.Concussed)) ? 1f : 0f;

        // ----- paralysis (stack of hits) -----
        var par = Get(ConditionType.Paralyze);
        // Rolls only while no Paralysis is running. Chance is per-tier × tier, clamped to 1; with
        // 0.1 per tier at tier 3 that is a 30% chance each second.
        if (par != null && !suppressed && !HasCondition(ConditionType.Paralysis) && Time.time >= nextParalysisRoll)
        {
            nextParalysisRoll = Time.time + 1f;
            float p = Mathf.Clamp01(Cfg.ParalysisChancePerTier.Value * par.tier);
            if (UnityEngine.Random.value < p)
            {
                // Max guards a config with max below min; Range(min, min) then gives min.
                float t = UnityEngine.Random.Range(Cfg.ParalysisMin.Value, Mathf.Max(Cfg.ParalysisMin.Value, Cfg.ParalysisMax.Value));
                // scale: false keeps the time scale off the freeze length.
                AddCondition(ConditionType.Paralysis, t, StackMode.Refresh, scale: false);
            }
        }

        // Suppression lifts an active freeze at once, though the Paralysis condition keeps its
        // timer.
        bool paralysed = !suppressed && HasCondition(ConditionType.Paralysis);
        if (paralysed) { player.disableMoveInput = true; weSetMove = true; }
        else if (weSetMove) { player.disableMoveInput = false; weSetMove = false; }
    }

    /// <summary>
    /// Releases only what this class set; called every frame while dead.
    /// </summary>
    private void ResetEffects()
    {
        blindnessIntensity = concussedIntensity = 0f;
        if (weSetBleeding) { player.bleedingHeavily = player.criticallyInjured; weSetBleeding = false; }
        if (weSetMove) { player.disableMoveInput = false; weSetMove = false; }
    }

    // ---------- effect implementations ----------

    private void LegDrain(float factor, float dt)
    {
        // When drunk, the multiplier is |curve(drunkness) − 1.25|, using the game's drunkness
        // speed curve.
        float drunkFactor = 1f;
        if (player.drunkness > 0.02f)
            drunkFactor *= Mathf.Abs(StartOfRound.Instance.drunknessSpeedEffect.Evaluate(player.drunkness) - 1.25f);

        float delta = 0f;
        // Sprinting drains dt / (sprintTime / factor) × carryWeight × drunk. With sprintTime 10,
        // factor 1.5 and carryWeight 1, the meter empties in about 6.7 s. Hindered walking drains
        // half of that, without the carry weight.
        if (player.isSprinting)
            delta = -dt / (player.sprintTime / factor) * player.carryWeight * drunkFactor;
        else if (player.isMovementHindered > 0 && isWalking(player))
            delta = -dt / (player.sprintTime / factor) * drunkFactor * 0.5f;
        // Standing, or walking unhindered, leaves delta at 0, so there is nothing to apply.
        if (delta >= 0f) return;

        float before = player.sprintMeter;
        // The perk scale multiplies the delta before clamping.
        if (Cfg.PerksReduceLegDrain.Value) delta *= Compat.PerkDrainScale(player, delta);
        player.sprintMeter = Mathf.Clamp01(before + delta);
        // Reports the change after clamping, so a meter already at 0 reports 0.
        Compat.ReportStaminaDelta(player.sprintMeter - before);
    }

    /// <summary>
    /// Forces the game's discard routine for heavy items, at most once every 0.5 s.
    /// </summary>
    private void ArmDrop(float maxLb)
    {
        GrabbableObject obj = player.currentlyHeldObjectServer;
        if (obj == null || obj.itemProperties == null) return;

        // (weight − 1) clamped to 0..100, × 105. A weight of 1.2 gives 21 lb: dropped with a
        // broken arm (over 15), kept with a fracture (25 or less).
        float weightLb = Mathf.Clamp(obj.itemProperties.weight - 1f, 0f, 100f) * 105f;
        if (weightLb <= maxLb) return;
        // Skips frames where the player is mid-switch, grabbing, typing, in a special animation or
        // using the item.
        if (timeSinceSwitchingSlots(player) < 0.2f || player.isGrabbingObjectAnimation || player.isTypingChat
            || player.inSpecialInteractAnimation || player.activatingItem) return;
        if (Time.time < nextDrop) return;
        // The cooldown is set only once a drop is actually attempted.
        nextDrop = Time.time + 0.5f;

        if (discardRoutine != null
            && discardRoutine.Invoke(player, null) is IEnumerator routine)
            player.StartCoroutine(routine);
    }

    /// <summary>
    /// Spreads the remaining damage evenly over the remaining time: tick = damageLeft / TimeLeft ×
    /// dt. For 30 damage over 60 s at dt 0.02, that is 0.01 per frame. Fractions build up in
    /// pending until a whole point is applied.
    /// </summary>
    private void TickFatal(Condition c, bool suppressed, float dt)
    {
        // The 0.01 floor avoids dividing by zero at the last moment; Min keeps a tick from
        // exceeding what is left.
        float remaining = Mathf.Max(0.01f, c.TimeLeft);
        float tick = Mathf.Min(c.damageLeft, c.damageLeft / remaining * dt);
        c.damageLeft -= tick;
        // Damage that falls due while suppressed is spent from the budget but never dealt, so it
        // is skipped, not deferred.
        if (suppressed) return;
        c.pending += tick;
        if (c.pending >= 1f)
        {
            int whole = Mathf.FloorToInt(c.pending);
            c.pending -= whole;
            BleedDamage(whole);
        }
    }

    /// <summary>Bleed damage is applied by the owner and synced to the others.</summary>
    private void BleedDamage(int n)
    {
        // Health is changed locally, then sent with HealthSync.
        if (n <= 0 || player.isPlayerDead) return;
        int before = player.health;
        int now = before - n;
        // A lethal tick kills through KillPlayer instead of writing health at or below 0.
        if (now <= 0)
        {
            Plugin.mls.LogInfo("Bled out.");
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
            return;
        }
        player.health = now;

        bool hurt = false;
        int every = Cfg.FatalFlashEvery.Value;
        // A FatalFlashEvery of 0 or less turns off both the hurt flash and the flash counting.
        if (every > 0)
        {
            flashDamage += n;
            // Below 20 HP, only the tick that crosses 20 flashes. Above it, a flash fires every
            // `every` points; with every = 10 and 1-point ticks, every tenth tick flashes.
            if (now < 20) hurt = before >= 20;
            else if (flashDamage >= every) hurt = true;
            if (hurt) flashDamage = 0;
        }
        HUDManager.Instance.UpdateHealthUI(now, hurt);
        HUDManager.Instance.SetCracksOnVisor(now);

        // Marks the player critically injured once, when health first drops below 10.
        if (now < 10 && !player.criticallyInjured) player.MakeCriticallyInjured(true);

        bleedSyncDamage += n;
        // Syncs are batched: after 5 accumulated damage, on every tick below 20 HP, or when 5 s
        // have passed since the last send.
        if (bleedSyncDamage >= 5 || now < 20 || Time.time - bleedSyncTime > 5f)
        {
            HealthSync.Send(player);
            bleedSyncDamage = 0;
            bleedSyncTime = Time.time;
        }
    }

    // ---------- condition add / remove ----------

    private void StartFatal(float scale)
    {
        // The fatal duration is rolled between the configured min and max; Max guards an inverted
        // range.
        float t = UnityEngine.Random.Range(Cfg.FatalTimeMin.Value, Mathf.Max(Cfg.FatalTimeMin.Value, Cfg.FatalTimeMax.Value));
        // Forgiving mode deals 1 HP per interval: 60 s at a 2 s interval gives 30 damage. The 0.1
        // floor avoids a zero divisor.
        float dmg = Cfg.Forgiving.Value
            ? t / Mathf.Max(0.1f, Cfg.ForgivingInterval.Value)
            : UnityEngine.Random.Range(Cfg.FatalDamageMin.Value, Mathf.Max(Cfg.FatalDamageMin.Value, Cfg.FatalDamageMax.Value));
        // Scaling time and damage together keeps the damage rate unchanged.
        t *= scale; dmg *= scale;
        // scale: false because t is already scaled; pending is reset so leftover fractions from an
        // earlier fatal bleed do not carry over.
        var c = AddCondition(ConditionType.FatalBleeding, t, StackMode.Refresh, scale: false);
        if (c != null) { c.damageLeft = dmg; c.pending = 0f; }
    }

    /// Heal by `seconds` of the condition's time, keeping its damage rate.
    internal void Shorten(Condition c, float seconds)
    {
        // Null-safe, so Treat can pass Get results for conditions that are absent.
        if (c == null || seconds <= 0f) return;
        float prev = c.TimeLeft;
        // Damage shrinks by the same fraction as the time. 40 damage over 80 s, shortened by 20 s,
        // becomes 30 over 60 s: still 0.5 per second.
        if (c.type == ConditionType.FatalBleeding && prev > 0f) c.damageLeft *= Mathf.Clamp01((prev - seconds) / prev);
        c.duration -= seconds;
        // A condition shortened to zero or less is removed at once instead of waiting for Expire.
        if (c.TimeLeft <= 0f) RemoveCondition(c.type);
    }

    /// <summary>Treatment-kit use (bandage applied). A laceration is covered, not fixed: it turns into a plain
    /// bleed with whatever it had left. Otherwise shorten fatal bleeding / bleeding.</summary>
    internal void Treat(float seconds)
    {
        var lac = Get(ConditionType.Laceration);
        if (lac != null)
        {
            // The covered laceration's stored bleed time, with a 1 s floor.
            float left = Mathf.Max(1f, lac.bleedTime);
            RemoveCondition(ConditionType.Laceration);
            var bl = Get(ConditionType.Bleeding);
            float cur = bl != null ? Mathf.Max(0f, bl.TimeLeft) : 0f;
            // The combined bleed is capped. With a cap of 60, 50 s current and 20 s left,
            // CapBleed(70) = 60, so 10 s is added. The 0.1 floor keeps AddCondition from rejecting
            // the add when already at the cap.
            AddCondition(ConditionType.Bleeding, Mathf.Max(0.1f, CapBleed(cur + left) - cur), StackMode.Add, false);
            Plugin.mls.LogDebug($"Laceration treated: back to Bleeding ({left:0} s).");
            return;
        }

        // Without a laceration, both fatal and plain bleeding are shortened by the full amount.
        Shorten(Get(ConditionType.FatalBleeding), seconds);
        Shorten(Get(ConditionType.Bleeding), seconds);
    }

    // ---------- damage hooks ----------

    public void OnDamage(CauseOfDeath damageType, int damage)
    {
        // Public entry point that runs with both the fall and baboon-hawk flags false.
        OnDamage(damageType, damage, false, false);
    }

    internal void OnDamage(CauseOfDeath cause, int damage, bool fall, bool baboonHawk)
    {
        // Only the owning client rolls conditions; zero-damage hits roll nothing.
        if (!IsLocal || Cfg == null || damage <= 0 || player.isPlayerDead) return;

        // Baboon hawk hits count into the mauling window whatever the cause.
        if (baboonHawk)    { RollBleedTier(maulHits, damage, stabbing: false); return; }

        switch (cause)
        {
            case CauseOfDeath.Gravity:
                // Fall damage picks a leg injury tier from the damage amount.
                RollLegs(damage);
                break;

            case CauseOfDeath.Bludgeoning:
            case CauseOfDeath.Blast:
            case CauseOfDeath.Crushing:
            case CauseOfDeath.Kicking:
            case CauseOfDeath.Inertia:
                // Concussion and arm rolls are independent; one hit can give both.
                if (Cfg.Concussed.Value && Roll(Cfg.ConcussedChance.Value, damage))
                    AddCondition(ConditionType.Concussed, Cfg.ConcussedTime.Value, StackMode.Refresh);
                RollArm(damage);
                break;

            case CauseOfDeath.Mauling:
                RollBleedTier(maulHits, damage, stabbing: false);
                break;

            case CauseOfDeath.Stabbing:
            case CauseOfDeath.Scratching:
                RollBleedTier(stabHits, damage, stabbing: true);
                break;

            case CauseOfDeath.Gunshots:
            case CauseOfDeath.Fan:
            case CauseOfDeath.Snipping:
                // Gunshots bleed whenever Bleeding is on; fan and snipping hits roll a
                // damage-scaled chance.
                if (Cfg.Bleeding.Value && (cause == CauseOfDeath.Gunshots || Roll(Cfg.BleedingChance.Value, damage)))
                    GainBleeding(Cfg.BleedingTime.Value);                       // gunshots always bleed
                break;

            case CauseOfDeath.Strangulation:
                // The coil-head concussion chance is not scaled by damage, and its length is
                // random within the configured range.
                if (Cfg.Concussed.Value && UnityEngine.Random.value < Cfg.CoilHeadConcussChance.Value)
                {
                    float t = UnityEngine.Random.Range(Cfg.CoilHeadConcussMin.Value, Mathf.Max(Cfg.CoilHeadConcussMin.Value, Cfg.CoilHeadConcussMax.Value));
                    AddCondition(ConditionType.Concussed, t, StackMode.Refresh);
                }
                break;

            case CauseOfDeath.Electrocution:
                // Electrocution goes to the paralysis roll, which has its own cooldown.
                RollParalyze();
                break;
        }
    }

    public void OnDamage(OtherDamageType damageType)
    {
        // Only steam damage is handled here.
        if (!IsLocal || Cfg == null || damageType != OtherDamageType.Steam) return;
        // No roll while already blind or during the SteamInterval cooldown.
        if (!Cfg.Blindness.Value || HasCondition(ConditionType.Blindness) || Time.time < nextSteamRoll) return;
        nextSteamRoll = Time.time + Cfg.SteamInterval.Value;
        // Damage 0 means the blindness chance is never scaled.
        if (Roll(Cfg.BlindnessChance.Value, 0)) AddCondition(ConditionType.Blindness, Cfg.BlindnessTime.Value, StackMode.Refresh);
    }

    public void OnDeath()
    {
        if (IsLocal) ClearAllConditions();
    }

    /// <summary>
    /// Returns true with the given chance, optionally scaled by how heavy the hit was for the
    /// player's health.
    /// </summary>
    bool Roll(float chance, int damage)
    {
        chance = Mathf.Clamp01(chance);
        if (Cfg.ScaleWithDamage.Value && damage > 0)
        {
            // Health before the hit, with a floor of 1 to avoid dividing by zero.
            float preHp = Mathf.Max(1, player.health + damage);
            // mult = (1 + missing fraction of pre-hit HP) / 2 + damage / preHp / 2. A hit of 40
            // from 100 HP gives 0.5 + 0.2 = 0.7; a hit of 30 from 50 HP gives 0.75 + 0.3, clamped
            // to 1.
            float mult = Mathf.Clamp01((1f + (1f - Mathf.Min(preHp, 100f) / 100f)) / 2f + damage / preHp / 2f);
            chance *= mult;
        }
        return UnityEngine.Random.value < chance;
    }

    private void RollArm(int damage)
    {
        // With a fracture, the broken-arm chance is rolled; otherwise, including when already
        // broken, the fracture chance is used.
        bool frac = HasCondition(ConditionType.FracturedArm);
        bool broke = HasCondition(ConditionType.BrokenArm);
        if (!Roll(frac ? Cfg.BrokenArmChance.Value : Cfg.FracturedArmChance.Value, damage)) return;

        // A first hit fractures; any later success upgrades or refreshes the break. If BrokenArm
        // is off, a fractured arm stays as it is.
        if (!frac && !broke)
        {
            if (Cfg.FracturedArm.Value) AddCondition(ConditionType.FracturedArm, Cfg.FracturedArmTime.Value, StackMode.Refresh);
        }
        else if (Cfg.BrokenArm.Value)
        {
            RemoveCondition(ConditionType.FracturedArm);
            AddCondition(ConditionType.BrokenArm, Cfg.BrokenArmTime.Value, StackMode.Refresh);
        }
    }

    private void RollLegs(int damage)
    {
        int tier = -1;
        // The tier is the highest index whose FallMin the damage reaches.
        for (int i = 0; i < 4; i++) if (damage >= Cfg.FallMin[i].Value) tier = i;
        if (tier < 0) return;

        float carry = Cfg.FractureToBrokenPercent.Value / 100f;
        // Broken is rolled first; the fracture roll happens only when no break was rolled.
        bool broken = Cfg.BrokenLeg.Value && UnityEngine.Random.value < Cfg.FallBrokenChance[tier].Value;
        bool frac = !broken && Cfg.FracturedLeg.Value && UnityEngine.Random.value < Cfg.FallFracChance[tier].Value;
        LogRoll($"Fall damage {damage} (tier {tier + 1}): Broken {Pct(Cfg.FallBrokenChance[tier].Value)} -> {(broken ? "YES" : "no")}, "
              + $"Fractured {Pct(Cfg.FallFracChance[tier].Value)} -> {(frac ? "YES" : broken ? "-" : "no")}");
        if (!broken && !frac) return;

        float scale = FrailtyApi.TimeScale();
        var fractured = Get(ConditionType.FracturedLeg);
        var brokeLeg = Get(ConditionType.BrokenLeg);
        // Times are scaled here; SetCondition then writes the total without further scaling.
        float add = (broken ? Cfg.FallBrokenTime[tier].Value : Cfg.FallFracTime[tier].Value) * scale;
        float total;
        if (broken)
        {
            // An existing break stacks fully. A new break on a fracture keeps only the carry
            // percent of the fracture: add 30 onto 40 s at 50% gives 50 s.
            if (brokeLeg != null) total = brokeLeg.TimeLeft + add;                                   // stacks fully
            else if (fractured != null) total = add + Mathf.Max(0f, fractured.TimeLeft) * carry;
            else total = add;
        }
        else
        {
            // A fracture on a broken leg adds only the carry share. A fracture on a fracture
            // becomes a break when BrokenLeg is on: (40 + 30) × 0.5 = 35 s.
            if (brokeLeg != null) total = brokeLeg.TimeLeft + add * carry;
            else if (fractured != null && Cfg.BrokenLeg.Value) { total = (Mathf.Max(0f, fractured.TimeLeft) + add) * carry; broken = true; }
            else if (fractured != null) total = fractured.TimeLeft + add;
            else total = add;
        }
        // MaxLegTime of 0 means no cap; the 1 s floor keeps a tiny total from being written.
        if (Cfg.MaxLegTime.Value > 0f) total = Mathf.Min(total, Cfg.MaxLegTime.Value);
        total = Mathf.Max(1f, total);

        // An existing break is never downgraded; the fracture entry is removed so both never show
        // at once.
        if (broken || brokeLeg != null)
        {
            RemoveCondition(ConditionType.FracturedLeg);
            SetCondition(ConditionType.BrokenLeg, total);
            LogRoll($"  -> Broken Leg, {total:0} s (had Fractured: {(fractured != null ? fractured.TimeLeft.ToString("0") + " s" : "no")}, had Broken: {(brokeLeg != null ? brokeLeg.TimeLeft.ToString("0") + " s" : "no")})");
        }
        else
        {
            SetCondition(ConditionType.FracturedLeg, total);
            LogRoll($"  -> Fractured Leg, {total:0} s");
        }
    }

    /// <summary>Decides the length of the wound and chooses between a lacerating and a non-lacerating bleed.</summary>
    private void RollBleedTier(List<KeyValuePair<float, int>> hits, int damage, bool stabbing)
    {
        // Returns before the hit is recorded, so hits taken while bleeding is off never count
        // toward later tiers.
        if (!Cfg.Bleeding.Value) return;

        float now = Time.time;
        hits.Add(new KeyValuePair<float, int>(now, damage));
        // Pruning runs after adding, so the current hit always counts.
        hits.RemoveAll(h => now - h.Key > Cfg.HitWindow.Value);

        int total = hits.Sum(h => h.Value);
        int tier = -1;
        // The summed window damage picks the highest tier whose BleedMin it reaches.
        for (int i = 0; i < 4; i++) if (total >= Cfg.BleedMin[i].Value) tier = i;
        if (tier < 0) return;

        float time = Cfg.BleedTime[tier].Value * (stabbing ? Cfg.StabTimeMultiplier.Value : 1f);

        float lac = stabbing ? Cfg.StabLacChance[tier].Value : Cfg.LacChance[tier].Value;
        float bleed = Mathf.Clamp01(Cfg.BleedChance[tier].Value + (stabbing ? Cfg.StabExtraChance.Value : 0f));

        // Laceration is rolled first and needs lacerations available; plain bleeding is rolled
        // only if that misses.
        bool toLac = LacerationAvailable && lac > 0f && UnityEngine.Random.value < lac;
        bool toBleed = !toLac && UnityEngine.Random.value < bleed;
        LogRoll($"{(stabbing ? "Stabbing" : "Mauling")} {damage} (total {total} in {Cfg.HitWindow.Value:0} s, tier {tier + 1}): "
                + $"Laceration {Pct(LacerationAvailable ? lac : 0f)} -> {(toLac ? "YES" : "no")}, Bleeding {Pct(bleed)} -> {(toBleed ? "YES" : toLac ? "-" : "no")}");

        if (toLac) GainLaceration(time);
        else if (toBleed) GainBleeding(time);
    }

    /// Fatal -> extended; existing Laceration -> topped up; otherwise plain Bleeding.
    private void GainBleeding(float seconds)
    {
        // Time scale is applied here, so the AddCondition call below passes scale false to avoid
        // scaling twice.
        float eff = seconds * FrailtyApi.TimeScale();
        var fat = Get(ConditionType.FatalBleeding);
        if (fat != null)
        {
            ExtendFatal(fat, eff);                                              // no non-fatal bleeding while Fatal
            return;
        }
        var lac = Get(ConditionType.Laceration);
        if (lac != null)
        {
            lac.bleedTime = CapBleed(lac.bleedTime + eff);
            return;
        }

        // Bleeding caps at MaxBleedingTime; the overflow is lost.
        var b = Get(ConditionType.Bleeding);
        float left = b != null ? Mathf.Max(0f, b.TimeLeft) : 0f;
        // Only the part up to the cap is added; with no existing bleed, left is 0.
        float add = CapBleed(left + eff) - left;
        if (add > 0f) AddCondition(ConditionType.Bleeding, add, StackMode.Add, false);
    }

    /// <summary>The Max Bleeding Time ceiling (0 = unlimited).</summary>
    private static float CapBleed(float seconds)
    {
        float max = Cfg.MaxBleedingTime.Value;
        return max > 0f ? Mathf.Min(seconds, max) : seconds;
    }

    /// Fatal -> extended; existing Laceration -> topped up; otherwise gains **Laceration** with `bleedSeconds`,
    /// swapping out any Bleeding (its remaining time carries over, capped at MaxBleedingTime).
    private void GainLaceration(float bleedSeconds)
    {
        float scale = FrailtyApi.TimeScale();
        float eff = bleedSeconds * scale;
        var fat = Get(ConditionType.FatalBleeding);
        if (fat != null) { ExtendFatal(fat, eff); return; }
        var lac = Get(ConditionType.Laceration);
        if (lac != null) { lac.bleedTime = CapBleed(lac.bleedTime + eff); return; }

        var b = Get(ConditionType.Bleeding);
        float carried = b != null ? Mathf.Max(0f, b.TimeLeft) : 0f;
        if (b != null) RemoveCondition(ConditionType.Bleeding);                  // converting
        // The laceration's own timer comes from LacerationTime; bleedTime is what it turns back
        // into when treated or expired.
        var nl = AddCondition(ConditionType.Laceration, Cfg.LacerationTime.Value * scale, StackMode.Refresh, scale: false);
        if (nl != null) nl.bleedTime = CapBleed(eff + carried);
    }

    /// <summary>An existing fatal bleed grows by `seconds` at its current damage rate, capped at MaxFatalTime.</summary>
    private void ExtendFatal(Condition fatal, float seconds)
    {
        // The 0.01 floor guards the rate division below.
        float left = Mathf.Max(0.01f, fatal.TimeLeft);
        float cap = Cfg.MaxFatalTime.Value;
        // With a cap, the extension is cut to what fits: at cap 45 with 40 s left, at most 5 s is
        // added.
        if (cap > 0f) seconds = Mathf.Min(seconds, Mathf.Max(0f, cap - left));      // already near the cap
        if (seconds <= 0f) return;
        // Damage grows at the current rate: 20 damage over 40 s extended by 10 s adds 5.
        fatal.damageLeft += fatal.damageLeft / left * seconds;
        fatal.duration += seconds;
        FrailtyApi.RaiseGained(ConditionType.FatalBleeding, seconds);
    }

    /// <summary>Rolls paralysis for a hit. Cooldown between rolls; tier accumulates.</summary>
    private void RollParalyze()
    {
        if (!Cfg.ParalyzeOn.Value || Time.time < nextParalyzeHitRoll) return;
        // The cooldown starts before the chance roll, so misses also use it up.
        nextParalyzeHitRoll = Time.time + Cfg.ParalyzeRollInterval.Value;
        if (UnityEngine.Random.value >= Cfg.ParalyzeChance.Value) return;

        float scale = FrailtyApi.TimeScale();
        float add = Cfg.ParalyzeTime.Value * scale;
        var c = Get(ConditionType.Paralyze);
        if (c == null)
        {
            var fresh = AddCondition(ConditionType.Paralyze, add, StackMode.Refresh, scale: false);
            if (fresh != null) fresh.tier = 1;
        }
        else
        {
            // Tier climbs by one per successful hit, capped by ParalyzeMaxTier (at least 1); the
            // HUD has icons for tiers 1 to 3.
            c.tier = Mathf.Min(c.tier + 1, Mathf.Max(1, Cfg.ParalyzeMaxTier.Value));
            // Restacking cannot exceed one fresh ParalyzeTime: with add 10, 4 s left and 3 extra,
            // the new time is 7 s.
            float total = Mathf.Min(add, c.TimeLeft + Cfg.ParalyzeExtraTime.Value * scale);
            // Written directly, bypassing AddCondition, so the gained event and HUD refresh are
            // raised here.
            c.startTime = Time.realtimeSinceStartup; c.duration = total;
            FrailtyApi.RaiseGained(ConditionType.Paralyze, total);
            ShowConditionHUD(ConditionType.Paralyze);
        }
    }

    private void Expire(Condition c)
    {
        // a laceration ran out -> Fatal, or (lacerations unavailable) back to plain bleeding
        // with what was left - never a re-roll.
        if (c.type == ConditionType.Laceration)
        {
            RemoveCondition(ConditionType.Laceration);
            // With lacerations available, an expired laceration always becomes a fatal bleed;
            // otherwise its stored bleed time becomes plain bleeding, at least 1 s.
            if (LacerationAvailable) StartFatal(FrailtyApi.TimeScale());
            else AddCondition(ConditionType.Bleeding, Mathf.Max(1f, c.bleedTime), StackMode.Add, false);
        }
        else RemoveCondition(c.type);
    }

    // ---------- queries / mutation ----------

    public Condition Get(ConditionType type)
    {
        // Linear scan returning the first entry of that type.
        for (int i = 0; i < conditions.Count; i++) if (conditions[i].type == type) return conditions[i];
        return null;
    }

    public bool HasCondition(ConditionType type) => Get(type) != null;

    /// <summary>Adds (or refreshes / accumulates) a condition. `seconds` may be scaled by Shortened Life.</summary>
    public Condition AddCondition(ConditionType type, float seconds, StackMode mode = StackMode.Refresh, bool scale = true)
    {
        // Dead players and non-positive times get nothing; callers must handle a null result.
        if (player == null || player.isPlayerDead || seconds <= 0f) return null;
        if (scale) seconds *= FrailtyApi.TimeScale();
        // Checked again because a time scale of 0 or less can zero the duration.
        if (seconds <= 0f) return null;

        // Condition times use realtimeSinceStartup, while the roll cooldowns in this class use
        // Time.time.
        float now = Time.realtimeSinceStartup;
        var c = Get(type);
        if (c == null)
        {
            c = new Condition { type = type, startTime = now, duration = seconds };
            conditions.Add(c);
        }
        else
        {
            float left = Mathf.Max(0f, c.TimeLeft);
            c.startTime = now;
            // Refresh keeps the longer of remaining and new (8 left, 5 new gives 8); Add sums them
            // (13).
            c.duration = mode == StackMode.Add ? left + seconds : Mathf.Max(left, seconds);
        }

        ShowConditionHUD(type);
        // The event carries the seconds added, not the resulting duration.
        FrailtyApi.RaiseGained(type, seconds);
        Plugin.mls.LogDebug($"Player '{player.playerUsername}' got {type} ({c.duration:0.0} s).");
        return c;
    }

    /// <summary>Overwrites the timer with an exact value.</summary>
    private void SetCondition(ConditionType type, float seconds)
    {
        // Unlike AddCondition, there is no dead or non-positive check; the value is written as
        // given.
        var c = Get(type);
        bool isNew = c == null;
        if (isNew)
        {
            c = new Condition { type = type };
            conditions.Add(c);
        }
        c.startTime = Time.realtimeSinceStartup;
        c.duration = seconds;
        ShowConditionHUD(type);
        FrailtyApi.RaiseGained(type, seconds);
    }

    public void RemoveCondition(ConditionType type, bool cured = false)
    {
        var c = Get(type);
        if (c == null) return;
        // The cured flag only changes the log line.
        conditions.Remove(c);

        // HUD and screen targets are touched only for the local player.
        if (IsLocal)
        {
            HideConditionHUD(type);
            if (type == ConditionType.Blindness) blindnessIntensity = 0f;
            if (type == ConditionType.Concussed) concussedIntensity = 0f;
        }
        Plugin.mls.LogDebug($"Player '{player?.playerUsername}' lost {type}{(cured ? " (cured)" : "")}.");
    }

    public void ClearAllConditions()
    {
        // Removes through a copy so the list can change; the hit windows are emptied too, so old
        // hits no longer count toward a bleed tier.
        foreach (var c in conditions.ToList()) RemoveCondition(c.type);
        maulHits.Clear(); stabHits.Clear();
    }

    // ---------- networking ----------

    public void AddConditionServerRpc(ConditionType type, float duration) => AddCondition(type, duration, StackMode.Refresh, scale: false);
    /// <summary>
    /// Each of these calls the local add or remove directly, using the given duration unscaled.
    /// </summary>
    public void AddConditionClientRpc(ConditionType type, float duration) => AddCondition(type, duration, StackMode.Refresh, scale: false);
    public void RemoveConditionServerRpc(ConditionType type) => RemoveCondition(type);
    public void RemoveConditionClientRpc(ConditionType type) => RemoveCondition(type);

    // ---------- HUD ----------

    private void ShowConditionHUD(ConditionType type)
    {
        if (!IsLocal) return;

        var hud = HUDPatch.Get(type);
        if (type == ConditionType.Paralyze)
        {
            // Paralyze shows the icon for its current tier, defaulting to 1.
            int tier = Get(ConditionType.Paralyze)?.tier ?? 1;
            hud = HUDPatch.ParalyzeTier(tier);
            // only one tier icon at a time
            for (int i = 1; i <= 3; i++)
            {
                var other = HUDPatch.ParalyzeTier(i);
                // Only one paralysis tier icon is shown at a time.
                if (other != null && other != hud && other.gameObject.activeSelf) HideSlot(other);
            }
        }
        if (hud == null) return;
        try
        {
            // Moves the slot to the first position among its siblings before showing it;
            // exceptions are swallowed so HUD trouble never stops condition logic.
            hud.SetAsFirstSibling();
            hud.gameObject.SetActive(true);
            var anim = hud.GetComponent<Animator>();
            if (anim != null) anim.SetBool("Visible", true);
        }
        catch { }
    }

    private void HideConditionHUD(ConditionType type)
    {
        if (type == ConditionType.Paralyze)
        {
            // Removing Paralyze hides all three tier icons.
            for (int i = 1; i <= 3; i++) HideSlot(HUDPatch.ParalyzeTier(i));
            return;
        }
        HideSlot(HUDPatch.Get(type));
    }

    private void HideSlot(Transform hud)
    {
        if (hud == null) return;
        try
        {
            var anim = hud.GetComponent<Animator>();
            // With no animator, or when already inactive in the hierarchy, the slot is switched
            // off at once instead of faded.
            if (anim == null || !hud.gameObject.activeInHierarchy)
            {
                hud.gameObject.SetActive(false);
                return;
            }
            anim.SetBool("Visible", false);
            // The coroutine runs on this component, so it stops if this component is disabled or
            // destroyed.
            StartCoroutine(WaitFade(anim));
        }
        catch { }
    }

    /// Waits for the slot's fade-out to finish, then deactivates it.
    public IEnumerator WaitFade(Animator anim)
    {
        // Done once animator layer 1 finishes its state, or the animator is gone or inactive.
        yield return new WaitUntil(() => anim == null || !anim.gameObject.activeInHierarchy
                                         || anim.GetCurrentAnimatorStateInfo(1).normalizedTime >= 1f);
        // Checks Visible again so a slot shown during the fade is not switched off.
        if (anim != null && !anim.GetBool("Visible")) anim.gameObject.SetActive(false);
    }

    // ---------- debug log ----------
    private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";
    /// <summary>
    /// Roll logging is controlled by the LogRolls config value.
    /// </summary>
    private static void LogRoll(string text) { if (Cfg != null && Cfg.LogRolls.Value) Plugin.mls.LogInfo(text); }
    /// <summary>
    /// HashSet.Add returns false for a key already logged, so each key logs once.
    /// </summary>
    private static void LogOnce(string key, Exception e) { if (logged.Add(key)) Plugin.mls.LogError($"FrailtyPlus {key}: {e}"); }

    /// <summary>
    /// Only matters when the condition already exists: Refresh keeps the longer time, Add sums
    /// them.
    /// </summary>
    public enum StackMode
    {
        Refresh,
        Add
    }
}
