/*
 * Tracks timed and meter-based status conditions on one player and applies their gameplay effects
 * each frame; Update and LateUpdate do work only on the local player's instance, and Start must
 * find the PlayerControllerB first. Damage hooks call OnDamage, which routes each hit by cause to
 * a roll method, and those methods create, stack or upgrade entries through AddCondition and
 * SetCondition. Each Update expires timed entries, mirrors the game's infection and insanity as
 * percent bars, resolves delayed bee and zap rolls, and then drives bleeding, stamina drain, item
 * drops, blindness and concussion overlays and paralysis. LateUpdate reverts any health gain while
 * healing is blocked. HUD slots are shown and hidden alongside every change to the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Frailty.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Frailty.Manager;

public class ConditionManager : MonoBehaviour
{
    /// <summary>
    /// AddCondition, SetCondition and SetPercent each add an entry only when Get finds none, so
    /// they keep one entry per type; Get returns the first match.
    /// </summary>
    public List<Condition> conditions = new List<Condition>();

    private PlayerControllerB player;

    /// <summary>
    /// Target weight that ApplyVolumes eases the concussed HUD volume toward; it is set to 0 or 1
    /// each frame by ApplyEffects.
    /// </summary>
    private float concussedIntensity;

    private float blindnessIntensity;

    /// <summary>
    /// Set only while this component is forcing bleedingHeavily, so it restores the flag only when
    /// it was the one that set it.
    /// </summary>
    private bool weSetBleeding;
    /// <summary>
    /// Same ownership rule for disableMoveInput, so movement is re-enabled only if paralysis
    /// disabled it.
    /// </summary>
    private bool weSetMove;
    /// <summary>
    /// Earliest time of the next paralysis roll; ApplyEffects rolls at most once per second while
    /// Paralyze is active.
    /// </summary>
    private float nextParalysisRoll;

    /// <summary>
    /// Starts far in the past so Time.time minus it already exceeds any escape delay before the
    /// first sting.
    /// </summary>
    private float lastSting = -100f;

    /// <summary>
    /// Electrocution damage summed across stings; UpdateParalyzeSources rolls it as one total once
    /// no sting has landed for the escape delay.
    /// </summary>
    private int beeDamage;

    /// <summary>
    /// Negative means no zap is in progress; otherwise it holds the Time.time the zap began.
    /// </summary>
    private float zapStart = -1f;

    private bool zapGiven;

    /// <summary>
    /// Negative means no health baseline yet, so LateUpdate takes the first reading instead of
    /// comparing.
    /// </summary>
    private int lastHealth = -1;
    private bool wasFrozen;
    private float nextShake;
    private float nextHealSync;
    private bool healSyncPending;
    /// <summary>
    /// Static cache shared by every instance; while it is null the scene search runs at most every
    /// 2 s.
    /// </summary>
    private static CadaverGrowthAI growth;
    private static float nextGrowthSearch;

    /// <summary>
    /// Last percent per type, compared with the next value to detect a falling bar.
    /// </summary>
    private readonly Dictionary<ConditionType, float> lastValue = new Dictionary<ConditionType, float>();
    /// <summary>
    /// Time until which a bar counts as falling after a drop.
    /// </summary>
    private readonly Dictionary<ConditionType, float> fallingUntil = new Dictionary<ConditionType, float>();

    /// <summary>
    /// Reflection accessors for private PlayerControllerB members used by LegDrain and ArmDrop.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> timeSinceSwitchingSlots = AccessTools.FieldRefAccess<PlayerControllerB, float>("timeSinceSwitchingSlots");

    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> isWalking = AccessTools.FieldRefAccess<PlayerControllerB, bool>("isWalking");

    private static readonly MethodInfo discardRoutine = AccessTools.Method(typeof(PlayerControllerB), "waitToEndOfFrameToDiscard");

    /// <summary>
    /// Bleed damage dealt since the last HealthSync.Send, batched so each point does not send its
    /// own sync.
    /// </summary>
    private int bleedSyncDamage;

    private float nextDrop;

    private static readonly HashSet<string> logged = new HashSet<string>();

    /// <summary>
    /// Mauling hits as (time, damage), pruned to the hit window so tiers come from recent total
    /// damage.
    /// </summary>
    private readonly List<KeyValuePair<float, int>> maulHits = new List<KeyValuePair<float, int>>();

    private readonly List<KeyValuePair<float, int>> stabHits = new List<KeyValuePair<float, int>>();

    /// <summary>
    /// Bleed damage since the last health-UI flash.
    /// </summary>
    private int flashDamage;

    private float bleedSyncTime;

    private float nextSteamRoll;

    /// <summary>
    /// Refresh keeps the longer of the remaining and new time; Add sums them.
    /// </summary>
    public enum StackMode { Refresh, Add }

    private static FrailtyConfig Cfg => FrailtyConfig.Instance;

    private void Start()
    {
        player = GetComponent<PlayerControllerB>();
    }

    internal bool IsLocal
    {
        get
        {
            return player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController;
        }
    }

    /// <summary>
    /// Runs every frame but does work only for the local, living, controlled player.
    /// </summary>
    private void Update()
    {
        if (player == null || !IsLocal)
        {
            return;
        }

        // On death, conditions and forced flags are cleared, but ApplyVolumes still runs so the
        // overlays fade out instead of cutting off.
        if (player.isPlayerDead)
        {
            if (conditions.Count > 0)
            {
                ClearAllConditions();
            }

            beeDamage = 0;
            zapStart = -1f;
            ResetEffects();
            ApplyVolumes();
            return;
        }

        // Not controlled or no config yet: conditions are kept untouched and only the overlay fade
        // continues.
        if (!player.isPlayerControlled || Cfg == null)
        {
            ApplyVolumes();
            return;
        }

        // Iterates a copy because Expire removes entries. Only entries with a negative percent are
        // timed here; SetPercent writes values in 0..1, so those bars never expire here and are
        // removed only by SetPercent.
        foreach (Condition c in conditions.ToList())
        {
            if (c.percent < 0f && c.TimeLeft <= 0f)
            {
                Expire(c);
            }
        }

        // Each stage has its own try so one failure does not skip the rest; LogOnce reports each
        // stage's first error only.
        try
        {
            UpdateGameDebuffs();
        }
        catch (Exception ex)
        {
            LogOnce("game debuffs", ex);
        }

        try
        {
            UpdateParalyzeSources();
        }
        catch (Exception ex)
        {
            LogOnce("paralyze", ex);
        }

        try
        {
            HUDPatch.UpdateTimes(conditions);
        }
        catch (Exception ex)
        {
            LogOnce("times", ex);
        }

        bool paused = FrailtyApi.Suppressed();
        try
        {
            ApplyEffects(paused);
        }
        catch (Exception ex)
        {
            LogOnce("effects", ex);
        }

        ApplyVolumes();
    }

    /// <summary>
    /// Lerp with factor 2·dt moves each weight a fraction of the remaining gap per frame; at 60 fps
    /// about 3% of it, so changes fade in and out over roughly a second or two.
    /// </summary>
    private void ApplyVolumes()
    {
        if (HUDPatch.concussed != null)
        {
            HUDPatch.concussed.weight = Mathf.Lerp(HUDPatch.concussed.weight, concussedIntensity, 2f * Time.deltaTime);
        }

        if (HUDPatch.blindness != null)
        {
            HUDPatch.blindness.weight = Mathf.Lerp(HUDPatch.blindness.weight, blindnessIntensity, 2f * Time.deltaTime);
        }
    }

    /// <summary>
    /// With suppressed true, effects are withheld and overlays go to zero, but conditions stay and
    /// fatal bleeding keeps counting down.
    /// </summary>
    private void ApplyEffects(bool suppressed)
    {
        float dt = Time.deltaTime;

        if ((HasCondition(ConditionType.Bleeding) || HasCondition(ConditionType.Laceration) || HasCondition(ConditionType.FatalBleeding)) && !suppressed)
        {
            // Holds the game's regeneration timer at 1 every frame while any bleed is active.
            player.healthRegenerateTimer = 1f;
            player.bleedingHeavily = true;
            weSetBleeding = true;
        }
        else if (weSetBleeding)
        {
            // Restores the flag to the player's critical state rather than false, so the game's
            // own heavy bleeding is kept.
            player.bleedingHeavily = player.criticallyInjured;
            weSetBleeding = false;
        }

        // Fatal bleeding ticks even when suppressed; TickFatal then burns down the remaining
        // damage without dealing it.
        Condition fatal = Get(ConditionType.FatalBleeding);
        if (fatal != null)
        {
            TickFatal(fatal, suppressed, dt);
        }

        if (!suppressed)
        {
            // Broken takes precedence over fractured, draining stamina at 1.5 instead of 1.2 times
            // the base rate.
            if (HasCondition(ConditionType.BrokenLeg))
            {
                LegDrain(1.5f, dt);
            }
            else if (HasCondition(ConditionType.FracturedLeg))
            {
                LegDrain(1.2f, dt);
            }
        }

        if (!suppressed)
        {
            // The broken arm drops anything heavier than 15 lb, the fractured arm only items over
            // 25 lb.
            if (HasCondition(ConditionType.BrokenArm))
            {
                ArmDrop(15f);
            }
            else if (HasCondition(ConditionType.FracturedArm))
            {
                ArmDrop(25f);
            }
        }

        blindnessIntensity = (!suppressed && HasCondition(ConditionType.Blindness)) ? 1f : 0f;
        concussedIntensity = (!suppressed && HasCondition(ConditionType.Concussed)) ? 1f : 0f;

        Condition paralyzeState = Get(ConditionType.Paralyze);
        // While NoFreezeWhileStung is on, no paralysis roll happens within the escape delay after
        // the last electrocution hit.
        bool inClear = Cfg.NoFreezeWhileStung.Value && Time.time - lastSting < Cfg.ParalyzeEscapeDelay.Value;
        if (paralyzeState != null && !suppressed && !inClear && !HasCondition(ConditionType.Paralysis) && Time.time >= nextParalysisRoll)
        {
            nextParalysisRoll = Time.time + 1f;
            // Chance grows linearly with tier; for example 0.1 per tier at tier 3 gives a 30%
            // chance each second.
            float chance = Mathf.Clamp01(Cfg.ParalysisChancePerTier.Value * paralyzeState.tier);
            if (UnityEngine.Random.value < chance)
            {
                // The upper bound is raised to at least the minimum, so a config with min above
                // max yields the minimum.
                float dur = UnityEngine.Random.Range(Cfg.ParalysisMin.Value, Mathf.Max(Cfg.ParalysisMin.Value, Cfg.ParalysisMax.Value));
                AddCondition(ConditionType.Paralysis, dur, StackMode.Refresh, false);
            }
        }

        bool frozen = !suppressed && HasCondition(ConditionType.Paralysis);
        if (frozen)
        {
            player.disableMoveInput = true;
            weSetMove = true;
        }
        else if (weSetMove)
        {
            player.disableMoveInput = false;
            weSetMove = false;
        }
        // First frozen frame plays a flinch; after that the camera shakes every 0.6 s until
        // paralysis ends.
        if (frozen && Cfg.ParalysisShake.Value)
        {
            if (!wasFrozen)
            {
                Flinch();
                nextShake = Time.time + 0.6f;
            }
            else if (Time.time >= nextShake)
            {
                HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
                nextShake = Time.time + 0.6f;
            }
        }
        wasFrozen = frozen;
    }

    /// <summary>
    /// The body Damage trigger is skipped during special or two-handed animations; the quick
    /// special animation and shake always play.
    /// </summary>
    private void Flinch()
    {
        if (!player.inSpecialInteractAnimation && !player.twoHandedAnimation && player.playerBodyAnimator != null)
        {
            player.playerBodyAnimator.SetTrigger("Damage");
        }
        player.specialAnimationWeight = 1f;
        player.PlayQuickSpecialAnimation(0.7f);
        HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
    }

    /// <summary>
    /// True while any of Bleeding, Laceration or FatalBleeding is present.
    /// </summary>
    internal bool Bleeding => HasCondition(ConditionType.Bleeding) || HasCondition(ConditionType.Laceration) || HasCondition(ConditionType.FatalBleeding);

    internal static bool NoHealRule => Cfg != null && Cfg.LacerationOn.Value && Compat.FrailtyMedical;

    /// <summary>
    /// Healing is blocked only for the local, living, controlled, unsuppressed player with a bleed,
    /// and only when the laceration rule and the medical compat are both on.
    /// </summary>
    internal bool HealingBlocked => IsLocal && NoHealRule && Bleeding && !FrailtyApi.Suppressed() && !player.isPlayerDead && player.isPlayerControlled;

    /// <summary>
    /// Makes the current health the baseline, so the next LateUpdate treats it as accepted instead
    /// of reverting a rise.
    /// </summary>
    internal void AcceptHealth()
    {
        if (player != null)
        {
            lastHealth = player.health;
        }
    }

    /// <summary>
    /// Runs after the frame's Update calls and compares health against last frame's value; any rise
    /// while healing is blocked is undone.
    /// </summary>
    private void LateUpdate()
    {
        if (player == null || !IsLocal)
        {
            return;
        }

        int cur = player.health;
        // With no config, a dead or uncontrolled player, or no baseline yet, the current value
        // only becomes the baseline.
        if (Cfg == null || player.isPlayerDead || !player.isPlayerControlled || lastHealth < 0)
        {
            lastHealth = cur;
            return;
        }

        if (cur > lastHealth && HealingBlocked)
        {
            int restore = lastHealth;
            player.health = restore;
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(restore, false);
                HUDManager.Instance.SetCracksOnVisor(restore);
            }

            // Matches BleedDamage: a restored value below 10 also marks the player critically
            // injured.
            if (restore < 10 && !player.criticallyInjured)
            {
                player.MakeCriticallyInjured(true);
            }
            healSyncPending = true;
            LogRoll($"Healing blocked while bleeding: {cur} -> {restore} HP.");
        }
        // Syncs at most every 0.25 s; the pending flag carries a blocked heal until the next
        // allowed send.
        if (healSyncPending && Time.time >= nextHealSync)
        {
            HealthSync.Send(player);
            healSyncPending = false;
            nextHealSync = Time.time + 0.25f;
        }
        lastHealth = player.health;
    }

    /// <summary>Show Infected, Blooming and Paranoid for the game's own debuffs.</summary>
    private void UpdateGameDebuffs()
    {
        // Negative means the debuff is absent, which SetPercent reads as hide.
        float infFrac = -1f;
        float blooFrac = -1f;

        if (Cfg.InfectedOn.Value || Cfg.BloomingOn.Value)
        {
            PlayerInfection inf = LocalInfection();
            if (inf != null && inf.infected)
            {
                // Once the infection meter is full, the bar switches from Infected to Blooming,
                // driven by the burst meter.
                if (inf.infectionMeter >= 1f)
                {
                    blooFrac = Mathf.Clamp01(inf.burstMeter);
                }
                else
                {
                    infFrac = Mathf.Clamp01(inf.infectionMeter);
                }
            }
        }

        // Infected appears at 60% and, once shown, stays at any lower value until the player is no
        // longer infected or starts blooming.
        bool showInf = Cfg.InfectedOn.Value && infFrac >= 0f && (infFrac >= 0.6f || HasCondition(ConditionType.Infected));
        SetPercent(ConditionType.Infected, showInf, infFrac);
        SetPercent(ConditionType.Blooming, Cfg.BloomingOn.Value && blooFrac >= 0f, blooFrac);

        float max = Mathf.Max(1f, player.maxInsanityLevel);
        float insanity = Mathf.Clamp01(player.insanityLevel / max);
        // Paranoid shows at 75% of max insanity and stays until it falls below 70%; for example
        // 0.72 keeps it only if it was already shown. The max is floored at 1 to avoid division by
        // zero.
        bool showPara = Cfg.ParanoidOn.Value && (insanity >= 0.75f || (HasCondition(ConditionType.Paranoid) && insanity >= 0.7f));
        SetPercent(ConditionType.Paranoid, showPara, insanity);
    }

    private PlayerInfection LocalInfection()
    {
        if (growth == null)
        {
            if (Time.time < nextGrowthSearch)
            {
                return null;
            }
            nextGrowthSearch = Time.time + 2f;
            growth = FindObjectOfType<CadaverGrowthAI>();
            if (growth == null)
            {
                return null;
            }
        }
        PlayerInfection[] arr = growth.playerInfections;
        // Infections are indexed by client id; an id outside the array yields null.
        int id = (int)player.playerClientId;
        if (arr == null || id < 0 || id >= arr.Length)
        {
            return null;
        }
        return arr[id];
    }

    /// <summary>Keep a 0..1 condition bar up to date while the game's debuff is up.</summary>
    private void SetPercent(ConditionType type, bool show, float value)
    {
        Condition c = Get(type);
        if (!show)
        {
            if (c != null)
            {
                RemoveCondition(type);
            }
            lastValue.Remove(type);
            return;
        }
        if (c == null)
        {
            // The huge duration keeps TimeLeft positive so the timed expiry in Update never fires;
            // the bar is driven by percent.
            c = new Condition { type = type, startTime = Time.realtimeSinceStartup, duration = 10000000f };
            conditions.Add(c);
            ShowConditionHUD(type);
            FrailtyApi.RaiseGained(type, 0f);
            Plugin.mls.LogDebug($"Player '{player.playerUsername}' got {type} ({value:P0}).");
        }
        // A drop larger than 1e-5 marks the bar falling for the next 0.5 s; removing lastValue on
        // hide means a re-shown bar does not start as falling.
        if (lastValue.TryGetValue(type, out float prev) && value < prev - 1e-5f)
        {
            fallingUntil[type] = Time.time + 0.5f;
        }
        lastValue[type] = value;
        c.percent = value;
        c.falling = fallingUntil.TryGetValue(type, out float until) && Time.time < until;
    }

    private void UpdateParalyzeSources()
    {
        // Bees are rolled once per escape: damage accumulates until no sting lands for the escape
        // delay, then the whole total is rolled.
        if (beeDamage > 0 && Time.time - lastSting >= Cfg.ParalyzeEscapeDelay.Value)
        {
            int total = beeDamage;
            beeDamage = 0;
            RollBees(total);
        }

        if (zapStart >= 0f)
        {
            // A zap running over 120 s is dropped, ending tracking without a roll.
            if (Time.time - zapStart > 120f)
            {
                zapStart = -1f;
                return;
            }
            // zapGiven limits each zap to one Paralyze after ZapGunTime seconds.
            if (!zapGiven && Cfg.ParalyzeOn.Value && Cfg.ZapGunParalyze.Value && Time.time - zapStart >= Cfg.ZapGunTime.Value)
            {
                zapGiven = true;
                LogRoll($"Zap Gun: zapped {Time.time - zapStart:0.0} s -> Paralyze tier 1");
                GiveParalyze(1);
            }
        }
    }

    internal void ZapStarted()
    {
        // Only the first call starts the clock; repeated calls while zapping keep the original
        // start.
        if (zapStart < 0f)
        {
            zapStart = Time.time;
            zapGiven = false;
        }
    }

    internal void ZapStopped() => zapStart = -1f;

    internal bool Frozen => weSetMove;

    private void ResetEffects()
    {
        blindnessIntensity = concussedIntensity = 0f;
        if (weSetBleeding)
        {
            player.bleedingHeavily = player.criticallyInjured;
            weSetBleeding = false;
        }
        if (weSetMove)
        {
            player.disableMoveInput = false;
            weSetMove = false;
        }
    }

    /// <summary>
    /// Drains the sprint meter only while sprinting, or walking while hindered at half rate. With
    /// sprintTime 10, factor 1.5, carryWeight 1 and scale 1, one second of sprinting drains 0.15 of
    /// the meter.
    /// </summary>
    private void LegDrain(float factor, float dt)
    {
        float scale = 1f;
        if (player.drunkness > 0.02f)
        {
            // When drunk, drain is scaled by the distance of the game's drunkness speed curve from
            // 1.25.
            scale *= Mathf.Abs(StartOfRound.Instance.drunknessSpeedEffect.Evaluate(player.drunkness) - 1.25f);
        }

        float delta = 0f;
        if (player.isSprinting)
        {
            delta = -dt / (player.sprintTime / factor) * player.carryWeight * scale;
        }
        else if (player.isMovementHindered > 0 && isWalking(player))
        {
            delta = -dt / (player.sprintTime / factor) * scale * 0.5f;
        }

        if (delta >= 0f)
        {
            return;
        }
        float before = player.sprintMeter;
        if (Cfg.PerksReduceLegDrain.Value)
        {
            delta *= Compat.PerkDrainScale(player, delta);
        }
        // The meter is clamped to 0..1 and only the change actually applied is reported.
        player.sprintMeter = Mathf.Clamp01(before + delta);
        Compat.ReportStaminaDelta(player.sprintMeter - before);
    }

    private void ArmDrop(float maxLb)
    {
        GrabbableObject held = player.currentlyHeldObjectServer;
        if (held == null || held.itemProperties == null)
        {
            return;
        }

        // Converts item weight to pounds as (weight − 1) × 105, clamped to 0..100; weight 1.2
        // gives 21 lb, which a broken arm drops and a fractured arm holds.
        float weightLb = Mathf.Clamp(held.itemProperties.weight - 1f, 0f, 100f) * 105f;
        if (weightLb <= maxLb)
        {
            return;
        }

        // No drop within 0.2 s of switching slots or during grab, chat, special interaction or
        // item use.
        if (timeSinceSwitchingSlots(player) < 0.2f || player.isGrabbingObjectAnimation || player.isTypingChat || player.inSpecialInteractAnimation || player.activatingItem)
        {
            return;
        }

        if (Time.time < nextDrop)
        {
            return;
        }
        // At most one drop attempt every 0.5 s.
        nextDrop = Time.time + 0.5f;

        // Starts the player's private discard coroutine through reflection.
        if (discardRoutine != null && discardRoutine.Invoke(player, null) is IEnumerator routine)
        {
            player.StartCoroutine(routine);
        }
    }

    /// <summary>
    /// Spreads the remaining damage evenly over the remaining time. With 30 left over 15 s and dt
    /// 0.02, each frame removes 0.04; TimeLeft is floored at 0.01 so the last frames deal whatever
    /// remains.
    /// </summary>
    private void TickFatal(Condition c, bool suppressed, float dt)
    {
        float timeLeft = Mathf.Max(0.01f, c.TimeLeft);
        float dmg = Mathf.Min(c.damageLeft, c.damageLeft / timeLeft * dt);
        c.damageLeft -= dmg;
        // While suppressed, the share is still subtracted from damageLeft but never dealt, so that
        // damage is lost.
        if (suppressed)
        {
            return;
        }

        // Fractions accumulate in pending and only whole points are applied, keeping the fraction
        // for later frames.
        c.pending += dmg;
        if (c.pending < 1f)
        {
            return;
        }

        int n = Mathf.FloorToInt(c.pending);
        c.pending -= n;
        BleedDamage(n);
    }

    private void BleedDamage(int n)
    {
        if (n <= 0 || player.isPlayerDead)
        {
            return;
        }

        int prev = player.health;
        int newHealth = player.health - n;
        // Lethal bleed damage sets the bleeding-out cause before KillPlayer.
        if (newHealth <= 0)
        {
            Plugin.mls.LogInfo("Bled out.");
            DeathCause.BleedingOut = true;
            player.KillPlayer(Vector3.zero);
            return;
        }

        player.health = newHealth;
        bool flash = false;
        int every = Cfg.FatalFlashEvery.Value;
        // Flashes the health UI once per FatalFlashEvery points, and once when health first drops
        // below 20; a value of 0 or less disables flashes.
        if (every > 0)
        {
            flashDamage += n;
            if (newHealth < 20)
            {
                flash = prev >= 20;
            }
            else if (flashDamage >= every)
            {
                flash = true;
            }

            if (flash)
            {
                flashDamage = 0;
            }
        }

        HUDManager.Instance.UpdateHealthUI(newHealth, flash);
        HUDManager.Instance.SetCracksOnVisor(newHealth);
        if (newHealth < 10 && !player.criticallyInjured)
        {
            player.MakeCriticallyInjured(true);
        }

        bleedSyncDamage += n;
        // Sends a health sync after 5 accumulated points, on every hit below 20 HP, or when over 5
        // s have passed.
        if (bleedSyncDamage >= 5 || newHealth < 20 || Time.time - bleedSyncTime > 5f)
        {
            HealthSync.Send(player);
            bleedSyncDamage = 0;
            bleedSyncTime = Time.time;
        }
    }

    /// <summary>
    /// Forgiving mode sets damage to one point per ForgivingInterval seconds; 60 s at interval 3
    /// gives 20 damage. The scale multiplies both time and damage, so the rate is unchanged, and
    /// AddCondition gets scale false to avoid scaling twice.
    /// </summary>
    private void StartFatal(float scale)
    {
        float dur = UnityEngine.Random.Range(Cfg.FatalTimeMin.Value, Mathf.Max(Cfg.FatalTimeMin.Value, Cfg.FatalTimeMax.Value));
        float dmg = Cfg.Forgiving.Value
            ? dur / Mathf.Max(0.1f, Cfg.ForgivingInterval.Value)
            : UnityEngine.Random.Range(Cfg.FatalDamageMin.Value, Mathf.Max(Cfg.FatalDamageMin.Value, Cfg.FatalDamageMax.Value));
        dur *= scale;
        dmg *= scale;
        Condition c = AddCondition(ConditionType.FatalBleeding, dur, StackMode.Refresh, false);
        if (c != null)
        {
            c.damageLeft = dmg;
            c.pending = 0f;
        }
    }

    /// <summary>
    /// For fatal bleeding, damageLeft is cut by the same fraction as time so the damage rate is
    /// unchanged; 20 s left shortened by 5 keeps 75% of the damage. The entry is removed if no time
    /// remains.
    /// </summary>
    internal void Shorten(Condition c, float seconds)
    {
        if (c == null || seconds <= 0f)
        {
            return;
        }

        float before = c.TimeLeft;
        if (c.type == ConditionType.FatalBleeding && before > 0f)
        {
            c.damageLeft *= Mathf.Clamp01((before - seconds) / before);
        }
        c.duration -= seconds;
        if (c.TimeLeft <= 0f)
        {
            RemoveCondition(c.type);
        }
    }

    /// <summary>
    /// A laceration is treated first and alone: it turns back into Bleeding with its stored bleed
    /// time, at least 1 s, and nothing is shortened. The added time keeps the total under the cap;
    /// 10 s left, 30 restored and a cap of 25 adds 15.
    /// </summary>
    internal void Treat(float seconds)
    {
        Condition lac = Get(ConditionType.Laceration);
        if (lac != null)
        {
            float restore = Mathf.Max(1f, lac.bleedTime);
            RemoveCondition(ConditionType.Laceration);
            Condition existing = Get(ConditionType.Bleeding);
            float timeLeft = existing != null ? Mathf.Max(0f, existing.TimeLeft) : 0f;
            AddCondition(ConditionType.Bleeding, Mathf.Max(0.1f, CapBleed(timeLeft + restore) - timeLeft), StackMode.Add, false);
            Plugin.mls.LogDebug("Laceration treated: back to Bleeding (" + restore.ToString("0") + " s).");
            return;
        }
        Shorten(Get(ConditionType.FatalBleeding), seconds);
        Shorten(Get(ConditionType.Bleeding), seconds);
    }

    /// <summary>
    /// Forwards with neither the fall nor the baboon hawk flag set.
    /// </summary>
    public void OnDamage(CauseOfDeath damageType, int damage)
    {
        OnDamage(damageType, damage, false, false);
    }

    internal void OnDamage(CauseOfDeath cause, int damage, bool fall, bool baboonHawk)
    {
        if (!IsLocal || Cfg == null || damage <= 0 || player.isPlayerDead)
        {
            return;
        }

        // Baboon hawk hits count as mauling whatever their cause.
        if (baboonHawk)
        {
            RollBleedTier(maulHits, damage, false);
            return;
        }

        // A hit with fallDamage set counts as a fall whatever its cause.
        switch (fall ? CauseOfDeath.Gravity : cause)
        {
            case CauseOfDeath.Gravity:
                RollLegs(damage);
                break;
            case CauseOfDeath.Bludgeoning:
            case CauseOfDeath.Blast:
            case CauseOfDeath.Crushing:
            case CauseOfDeath.Kicking:
            case CauseOfDeath.Inertia:
                if (Cfg.Concussed.Value && Roll(Cfg.ConcussedChance.Value, damage))
                {
                    AddCondition(ConditionType.Concussed, Cfg.ConcussedTime.Value);
                }

                RollArm(damage);
                break;
            case CauseOfDeath.Mauling:
                RollBleedTier(maulHits, damage, false);
                break;
            case CauseOfDeath.Stabbing:
            case CauseOfDeath.Scratching:
                RollBleedTier(stabHits, damage, true);
                break;
            case CauseOfDeath.Gunshots:
            case CauseOfDeath.Fan:
            case CauseOfDeath.Snipping:
                // Gunshots always bleed when bleeding is enabled; Fan and Snipping roll for it.
                if (Cfg.Bleeding.Value && (cause == CauseOfDeath.Gunshots || Roll(Cfg.BleedingChance.Value, damage)))
                {
                    GainBleeding(Cfg.BleedingTime.Value);
                }
                break;
            case CauseOfDeath.Strangulation:
                if (Cfg.Concussed.Value && UnityEngine.Random.value < Cfg.CoilHeadConcussChance.Value)
                {
                    float conTime = UnityEngine.Random.Range(Cfg.CoilHeadConcussMin.Value, Mathf.Max(Cfg.CoilHeadConcussMin.Value, Cfg.CoilHeadConcussMax.Value));
                    AddCondition(ConditionType.Concussed, conTime);
                }
                break;
            case CauseOfDeath.Electrocution:
                if (Cfg.ParalyzeOn.Value)
                {
                    // Electrocution does not roll here; it adds to the bee total that
                    // UpdateParalyzeSources rolls after the escape delay.
                    beeDamage += damage;
                    lastSting = Time.time;
                }
                break;
        }
    }

    /// <summary>
    /// Only Gaz damage can blind. Each attempt starts the SteamInterval cooldown even when the roll
    /// fails, and the zero damage skips damage scaling.
    /// </summary>
    public void OnDamage(OtherDamageType damageType)
    {
        if (!IsLocal || Cfg == null || damageType != OtherDamageType.Gaz)
        {
            return;
        }

        if (!Cfg.Blindness.Value || HasCondition(ConditionType.Blindness) || Time.time < nextSteamRoll)
        {
            return;
        }

        nextSteamRoll = Time.time + Cfg.SteamInterval.Value;
        if (Roll(Cfg.BlindnessChance.Value, 0))
        {
            AddCondition(ConditionType.Blindness, Cfg.BlindnessTime.Value);
        }
    }

    public void OnDeath()
    {
        if (IsLocal)
        {
            ClearAllConditions();
        }
    }

    /// <summary>
    /// With ScaleWithDamage, the chance is multiplied by ((1 + (1 − min(health+damage,100)/100)) /
    /// 2 + damage/(health+damage)/2), clamped to 0..1. Health 60 after a 40 hit gives 0.5 + 0.2 =
    /// 0.7; health 20 after a 30 hit gives 0.75 + 0.3, clamped to 1.
    /// </summary>
    private bool Roll(float chance, int damage)
    {
        chance = Mathf.Clamp01(chance);
        if (Cfg.ScaleWithDamage.Value && damage > 0)
        {
            float denom = Mathf.Max(1, player.health + damage);
            float scale = Mathf.Clamp01((1f + (1f - Mathf.Min(denom, 100f) / 100f)) / 2f + damage / denom / 2f);
            chance *= scale;
        }

        return UnityEngine.Random.value < chance;
    }

    /// <summary>
    /// A fractured arm rolls the broken chance and upgrades, removing the fracture. An arm already
    /// broken rolls the fractured chance and, on success, refreshes BrokenArm.
    /// </summary>
    private void RollArm(int damage)
    {
        bool frac = HasCondition(ConditionType.FracturedArm);
        bool broke = HasCondition(ConditionType.BrokenArm);
        if (!Roll(frac ? Cfg.BrokenArmChance.Value : Cfg.FracturedArmChance.Value, damage))
        {
            return;
        }

        if (!frac && !broke)
        {
            if (Cfg.FracturedArm.Value)
            {
                AddCondition(ConditionType.FracturedArm, Cfg.FracturedArmTime.Value);
            }
        }
        else if (Cfg.BrokenArm.Value)
        {
            RemoveCondition(ConditionType.FracturedArm);
            AddCondition(ConditionType.BrokenArm, Cfg.BrokenArmTime.Value);
        }
    }

    /// <summary>
    /// The tier is the last of the four FallMin thresholds the damage meets, scanning all of them.
    /// Broken is rolled first and fractured only if broken missed; p is the share of time carried
    /// across an upgrade.
    /// </summary>
    private void RollLegs(int damage)
    {
        int tier = -1;
        for (int i = 0; i < 4; i++)
        {
            if (damage >= Cfg.FallMin[i].Value)
            {
                tier = i;
            }
        }

        if (tier < 0)
        {
            return;
        }

        float p = Cfg.FractureToBrokenPercent.Value / 100f;
        bool gotBroken = Cfg.BrokenLeg.Value && UnityEngine.Random.value < Cfg.FallBrokenChance[tier].Value;
        bool gotFrac = !gotBroken && Cfg.FracturedLeg.Value && UnityEngine.Random.value < Cfg.FallFracChance[tier].Value;
        LogRoll($"Fall damage {damage} (tier {tier + 1}): Broken {Pct(Cfg.FallBrokenChance[tier].Value)} -> {(gotBroken ? "YES" : "no")}, Fractured {Pct(Cfg.FallFracChance[tier].Value)} -> {(gotFrac ? "YES" : gotBroken ? "-" : "no")}");
        if (!gotBroken && !gotFrac)
        {
            return;
        }

        float scale = FrailtyApi.TimeScale();
        Condition frac = Get(ConditionType.FracturedLeg);
        Condition broke = Get(ConditionType.BrokenLeg);
        float rolled = (gotBroken ? Cfg.FallBrokenTime[tier].Value : Cfg.FallFracTime[tier].Value) * scale;
        float newTime;
        // New break: stacks on an existing break, or carries p of a fracture's remaining time on
        // top of the roll.
        if (gotBroken)
        {
            newTime = broke != null
                ? broke.TimeLeft + rolled
                : frac != null
                    ? rolled + Mathf.Max(0f, frac.TimeLeft) * p
                    : rolled;
        }
        else if (broke != null)
        {
            newTime = broke.TimeLeft + rolled * p;
        }
        else if (frac != null && Cfg.BrokenLeg.Value)
        {
            newTime = (Mathf.Max(0f, frac.TimeLeft) + rolled) * p;
            gotBroken = true;
        }
        else if (frac != null)
        {
            newTime = frac.TimeLeft + rolled;
        }
        else
        {
            newTime = rolled;
        }

        if (Cfg.MaxLegTime.Value > 0f)
        {
            newTime = Mathf.Min(newTime, Cfg.MaxLegTime.Value);
        }
        // MaxLegTime of 0 or less means no cap; the result is at least 1 s. SetCondition
        // overwrites rather than stacks because newTime already includes any existing time.
        newTime = Mathf.Max(1f, newTime);

        if (gotBroken || broke != null)
        {
            RemoveCondition(ConditionType.FracturedLeg);
            LogRoll($"  -> Broken Leg, {newTime:0} s (had Fractured: {(frac != null ? frac.TimeLeft.ToString("0") + " s" : "no")}, had Broken: {(broke != null ? broke.TimeLeft.ToString("0") + " s" : "no")})");
            SetCondition(ConditionType.BrokenLeg, newTime);
        }
        else
        {
            SetCondition(ConditionType.FracturedLeg, newTime);
            LogRoll($"  -> Fractured Leg, {newTime:0} s");
        }
    }

    /// <summary>
    /// Sums all hits of this kind within HitWindow seconds, so two hits of 15 and 20 count as 35
    /// for the tier. Laceration is rolled first and bleeding only if it missed; stabbing multiplies
    /// time and adds extra bleed chance.
    /// </summary>
    private void RollBleedTier(List<KeyValuePair<float, int>> hits, int damage, bool stabbing)
    {
        if (!Cfg.Bleeding.Value)
        {
            return;
        }

        float now = Time.time;
        hits.Add(new KeyValuePair<float, int>(now, damage));
        hits.RemoveAll(h => now - h.Key > Cfg.HitWindow.Value);
        int total = hits.Sum(h => h.Value);
        int tier = -1;
        for (int i = 0; i < 4; i++)
        {
            if (total >= Cfg.BleedMin[i].Value)
            {
                tier = i;
            }
        }

        if (tier < 0)
        {
            return;
        }

        float time = Cfg.BleedTime[tier].Value * (stabbing ? Cfg.StabTimeMultiplier.Value : 1f);
        float lacChance = stabbing ? Cfg.StabLacChance[tier].Value : Cfg.LacChance[tier].Value;
        float bleedChance = Mathf.Clamp01(Cfg.BleedChance[tier].Value + (stabbing ? Cfg.StabExtraChance.Value : 0f));
        bool gotLac = LacerationAvailable && lacChance > 0f && UnityEngine.Random.value < lacChance;
        bool gotBleed = !gotLac && UnityEngine.Random.value < bleedChance;
        LogRoll($"{(stabbing ? "Stabbing" : "Mauling")} {damage} (total {total} in {Cfg.HitWindow.Value:0} s, tier {tier + 1}): Laceration {Pct(LacerationAvailable ? lacChance : 0f)} -> {(gotLac ? "YES" : "no")}, Bleeding {Pct(bleedChance)} -> {(gotBleed ? "YES" : gotLac ? "-" : "no")}");
        if (gotLac)
        {
            GainLaceration(time);
        }
        else if (gotBleed)
        {
            GainBleeding(time);
        }
    }

    /// <summary>
    /// Lacerations need the laceration setting plus either the medical compat, or the UsualScrap
    /// compat with its option on.
    /// </summary>
    internal static bool LacerationAvailable => FrailtyConfig.Instance != null && FrailtyConfig.Instance.LacerationOn.Value && (Compat.FrailtyMedical || (Compat.UsualScrap && FrailtyConfig.Instance.UsualScrapCompat.Value));

    /// <summary>
    /// While fatal bleeding runs, new bleeding extends it; during a laceration it adds to the
    /// stored bleed time. Otherwise only the part under the cap is added: 20 s left, 15 gained and
    /// a cap of 30 adds 10.
    /// </summary>
    private void GainBleeding(float seconds)
    {
        float scaledGain = seconds * FrailtyApi.TimeScale();
        Condition fatal = Get(ConditionType.FatalBleeding);
        if (fatal != null)
        {
            ExtendFatal(fatal, scaledGain);
            return;
        }

        Condition lac = Get(ConditionType.Laceration);
        if (lac != null)
        {
            lac.bleedTime = CapBleed(lac.bleedTime + scaledGain);
            return;
        }

        Condition existing = Get(ConditionType.Bleeding);
        float timeLeft = existing != null ? Mathf.Max(0f, existing.TimeLeft) : 0f;
        float capped = CapBleed(timeLeft + scaledGain);
        float add = capped - timeLeft;
        if (add > 0f)
        {
            AddCondition(ConditionType.Bleeding, add, StackMode.Add, false);
        }
    }

    /// <summary>
    /// A cap of 0 or less means no cap.
    /// </summary>
    private static float CapBleed(float seconds)
    {
        float cap = Cfg.MaxBleedingTime.Value;
        return cap <= 0f ? seconds : Mathf.Min(seconds, cap);
    }

    /// <summary>
    /// A new laceration replaces plain bleeding and carries its remaining time into bleedTime; the
    /// laceration's own timer is LacerationTime, scaled.
    /// </summary>
    private void GainLaceration(float bleedSeconds)
    {
        float scale = FrailtyApi.TimeScale();
        float scaledBleed = bleedSeconds * scale;
        Condition fatal = Get(ConditionType.FatalBleeding);
        if (fatal != null)
        {
            ExtendFatal(fatal, scaledBleed);
            return;
        }

        Condition lac = Get(ConditionType.Laceration);
        if (lac != null)
        {
            lac.bleedTime = CapBleed(lac.bleedTime + scaledBleed);
            return;
        }

        Condition existing = Get(ConditionType.Bleeding);
        float timeLeft = existing != null ? Mathf.Max(0f, existing.TimeLeft) : 0f;
        if (existing != null)
        {
            RemoveCondition(ConditionType.Bleeding);
        }

        Condition newLac = AddCondition(ConditionType.Laceration, Cfg.LacerationTime.Value * scale, StackMode.Refresh, false);
        if (newLac != null)
        {
            newLac.bleedTime = CapBleed(scaledBleed + timeLeft);
        }
    }

    /// <summary>
    /// Extra time adds damage at the current rate, so the rate stays the same; 10 damage over 20 s
    /// plus 10 s adds 5. MaxFatalTime caps the total remaining time.
    /// </summary>
    private void ExtendFatal(Condition fatal, float seconds)
    {
        float curTime = Mathf.Max(0.01f, fatal.TimeLeft);
        float cap = Cfg.MaxFatalTime.Value;
        if (cap > 0f)
        {
            seconds = Mathf.Min(seconds, Mathf.Max(0f, cap - curTime));
        }

        if (seconds <= 0f)
        {
            return;
        }

        fatal.damageLeft += fatal.damageLeft / curTime * seconds;
        fatal.duration += seconds;
        FrailtyApi.RaiseGained(ConditionType.FatalBleeding, seconds);
    }

    /// <summary>
    /// The tier is the highest of three thresholds the total meets; below the first no roll is
    /// made.
    /// </summary>
    private void RollBees(int total)
    {
        if (!Cfg.ParalyzeOn.Value)
        {
            return;
        }

        int tier = 0;
        for (int i = 0; i < 3; i++)
        {
            if (total >= Cfg.ParalyzeMin[i].Value)
            {
                tier = i + 1;
            }
        }

        if (tier == 0)
        {
            LogRoll($"Bees: {total} damage before getting away -> below tier 1, no roll");
            return;
        }

        float chance = Mathf.Clamp01(Cfg.ParalyzeTierChance[tier - 1].Value);
        bool hit = UnityEngine.Random.value < chance;
        LogRoll($"Bees: {total} damage before getting away (tier {tier}): Paralyze {Pct(chance)} -> {(hit ? "YES" : "no")}");
        if (hit)
        {
            GiveParalyze(tier);
        }
    }

    /// <summary>Bees or Zap Gun: give or upgrade Paralyze. Keeps the longer time and higher tier.</summary>
    private void GiveParalyze(int tier)
    {
        // The tier is kept between 1 and ParalyzeMaxTier, itself clamped to 1..3.
        tier = Mathf.Clamp(tier, 1, Mathf.Clamp(Cfg.ParalyzeMaxTier.Value, 1, 3));
        float dur = Cfg.ParalyzeTime.Value * FrailtyApi.TimeScale();
        if (dur <= 0f)
        {
            return;
        }

        Condition p = Get(ConditionType.Paralyze);
        if (p == null)
        {
            Condition c = AddCondition(ConditionType.Paralyze, dur, StackMode.Refresh, false);
            if (c != null)
            {
                c.tier = tier;
                ShowConditionHUD(ConditionType.Paralyze);
            }
            return;
        }

        // An existing Paralyze keeps the higher tier and the longer time, and the HUD is re-shown
        // so the slot matches the tier.
        p.tier = Mathf.Max(p.tier, tier);
        p.duration = Mathf.Max(dur, p.TimeLeft);
        p.startTime = Time.realtimeSinceStartup;
        FrailtyApi.RaiseGained(ConditionType.Paralyze, dur);
        ShowConditionHUD(ConditionType.Paralyze);
    }

    /// <summary>
    /// An expiring laceration escalates to fatal bleeding when lacerations are available, otherwise
    /// it becomes Bleeding with its stored time, at least 1 s.
    /// </summary>
    private void Expire(Condition c)
    {
        if (c.type == ConditionType.Laceration)
        {
            RemoveCondition(ConditionType.Laceration);
            if (LacerationAvailable)
            {
                StartFatal(FrailtyApi.TimeScale());
            }
            else
            {
                AddCondition(ConditionType.Bleeding, Mathf.Max(1f, c.bleedTime), StackMode.Add, false);
            }
            return;
        }

        RemoveCondition(c.type);
    }

    public Condition Get(ConditionType type)
    {
        for (int i = 0; i < conditions.Count; i++)
        {
            if (conditions[i].type == type)
            {
                return conditions[i];
            }
        }
        return null;
    }

    public bool HasCondition(ConditionType type)
    {
        return Get(type) != null;
    }

    /// <summary>
    /// Returns null for a dead player or when the time, after optional TimeScale scaling, is not
    /// positive. An existing entry restarts now: Add gives 5 left + 10 = 15 s, Refresh gives max(5,
    /// 10) = 10 s. RaiseGained reports the seconds added, not the total.
    /// </summary>
    public Condition AddCondition(ConditionType type, float seconds, StackMode mode = StackMode.Refresh, bool scale = true)
    {
        if (player == null || player.isPlayerDead || seconds <= 0f)
        {
            return null;
        }
        if (scale)
        {
            seconds *= FrailtyApi.TimeScale();
        }
        if (seconds <= 0f)
        {
            return null;
        }
        float now = Time.realtimeSinceStartup;
        Condition c = Get(type);
        if (c == null)
        {
            c = new Condition { type = type, startTime = now, duration = seconds };
            conditions.Add(c);
        }
        else
        {
            float remaining = Mathf.Max(0f, c.TimeLeft);
            c.startTime = now;
            c.duration = mode == StackMode.Add ? remaining + seconds : Mathf.Max(remaining, seconds);
        }
        ShowConditionHUD(type);
        FrailtyApi.RaiseGained(type, seconds);
        Plugin.mls.LogDebug($"Player '{player.playerUsername}' got {type} ({c.duration:0.0} s).");
        return c;
    }

    /// <summary>
    /// Overwrites the start and duration outright, with no dead-player or positive-time check;
    /// callers pass an already combined time.
    /// </summary>
    private void SetCondition(ConditionType type, float seconds)
    {
        Condition c = Get(type);
        if (c == null)
        {
            c = new Condition { type = type };
            conditions.Add(c);
        }
        c.startTime = Time.realtimeSinceStartup;
        c.duration = seconds;
        ShowConditionHUD(type);
        FrailtyApi.RaiseGained(type, seconds);
    }

    /// <summary>
    /// HUD and overlay targets are touched only on the local instance; zeroing the target lets
    /// ApplyVolumes fade the overlay from the next frame.
    /// </summary>
    public void RemoveCondition(ConditionType type, bool cured = false)
    {
        Condition c = Get(type);
        if (c == null)
        {
            return;
        }

        conditions.Remove(c);
        if (IsLocal)
        {
            HideConditionHUD(type);
            if (type == ConditionType.Blindness)
            {
                blindnessIntensity = 0f;
            }
            if (type == ConditionType.Concussed)
            {
                concussedIntensity = 0f;
            }
        }
        Plugin.mls.LogDebug($"Player '{player?.playerUsername}' lost {type}{(cured ? " (cured)" : "")}.");
    }

    /// <summary>
    /// Also clears both hit windows so old hits cannot count toward a later tier.
    /// </summary>
    public void ClearAllConditions()
    {
        foreach (Condition c in conditions.ToList())
        {
            RemoveCondition(c.type);
        }

        maulHits.Clear();
        stabHits.Clear();
    }

    /// <summary>
    /// These four methods apply the change directly on this instance, with no time scaling.
    /// </summary>
    public void AddConditionServerRpc(ConditionType type, float duration)
    {
        AddCondition(type, duration, StackMode.Refresh, false);
    }

    public void AddConditionClientRpc(ConditionType type, float duration)
    {
        AddCondition(type, duration, StackMode.Refresh, false);
    }

    public void RemoveConditionServerRpc(ConditionType type)
    {
        RemoveCondition(type);
    }

    public void RemoveConditionClientRpc(ConditionType type)
    {
        RemoveCondition(type);
    }

    /// <summary>
    /// Paralyze uses the slot for its current tier and hides the other tier slots. The shown slot
    /// is moved first among its siblings; any exception is swallowed.
    /// </summary>
    private void ShowConditionHUD(ConditionType type)
    {
        if (!IsLocal)
        {
            return;
        }

        Transform hud = HUDPatch.Get(type);
        if (type == ConditionType.Paralyze)
        {
            hud = HUDPatch.ParalyzeTier(Get(ConditionType.Paralyze)?.tier ?? 1);
            for (int t = 1; t <= 3; t++)
            {
                Transform slot = HUDPatch.ParalyzeTier(t);
                if (slot != null && slot != hud && slot.gameObject.activeSelf)
                {
                    HideSlot(slot);
                }
            }
        }
        if (hud == null)
        {
            return;
        }

        try
        {
            hud.SetAsFirstSibling();
            hud.gameObject.SetActive(true);
            Animator anim = hud.GetComponent<Animator>();
            if (anim != null)
            {
                anim.SetBool("Visible", true);
            }
        }
        catch
        {
        }
    }

    private void HideConditionHUD(ConditionType type)
    {
        // Paralyze hides all three tier slots, since it may occupy any of them.
        if (type == ConditionType.Paralyze)
        {
            for (int t = 1; t <= 3; t++)
            {
                HideSlot(HUDPatch.ParalyzeTier(t));
            }
            return;
        }
        HideSlot(HUDPatch.Get(type));
    }

    /// <summary>
    /// Without an animator, or when already inactive in the hierarchy, the slot is turned off at
    /// once; otherwise Visible is cleared and WaitFade turns it off after the fade.
    /// </summary>
    private void HideSlot(Transform hud)
    {
        if (hud == null)
        {
            return;
        }

        try
        {
            Animator anim = hud.GetComponent<Animator>();
            if (anim == null || !hud.gameObject.activeInHierarchy)
            {
                hud.gameObject.SetActive(false);
                return;
            }

            anim.SetBool("Visible", false);
            StartCoroutine(WaitFade(anim));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Waits until animator layer 1 finishes its state, then deactivates only if Visible is still
    /// false, so a slot re-shown during the fade stays on.
    /// </summary>
    public IEnumerator WaitFade(Animator anim)
    {
        yield return new WaitUntil(() => anim == null || !anim.gameObject.activeInHierarchy || anim.GetCurrentAnimatorStateInfo(1).normalizedTime >= 1f);
        if (anim != null && !anim.GetBool("Visible"))
        {
            anim.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Rounds a 0..1 value to a whole percent; 0.256 gives "26%".
    /// </summary>
    private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";

    private static void LogRoll(string text)
    {
        if (Cfg != null && Cfg.LogRolls.Value)
        {
            Plugin.mls.LogInfo(text);
        }
    }

    /// <summary>
    /// The key set is static, so each key is logged once across all instances.
    /// </summary>
    private static void LogOnce(string key, Exception e)
    {
        if (logged.Add(key))
        {
            Plugin.mls.LogError("FrailtyPlus " + key + ": " + e);
        }
    }
}
