/*
 * Builds the condition HUD when HUDManager wakes. It adds the prefab's icon slots, clones extra
 * slots for conditions the prefab lacks, and creates two global post-processing volumes. Get and
 * ParalyzeTier map a condition to its slot. UpdateTimes then writes a countdown caption under each
 * visible slot. TimeText creates each caption lazily and caches it per slot in times, which
 * ClearTimes empties whenever a new HUD is built. All state is static, so only the most recently
 * awakened HUD is referenced.
 */
using Frailty.Manager;
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Frailty.Patches;

[HarmonyPatch(typeof(HUDManager))]
class HUDPatch
{
    public static GameObject conditionHud;
    public static Transform bleedingHud;
    public static Transform blindnessHud;
    public static Transform brokenArmHud;
    public static Transform brokenLegHud;
    public static Transform concussedHud;
    public static Transform fracturedArmHud;
    public static Transform fracturedLegHud;
    public static Volume concussed;
    public static Volume blindness;
    // New conditions: their HUD slots are cloned below (and hidden), not in the prefab.
    public static Transform lacerationHud;
    public static Transform fatalBleedingHud;
    public static Transform paralyzeHud;
    public static Transform paralyze2Hud;
    public static Transform paralyze3Hud;
    public static Transform paralysisHud;

    [HarmonyPatch(typeof(HUDManager), "Awake")]
    [HarmonyPrefix]
    static void Awake(HUDManager __instance)
    {
        try
        {
            // Captions cached for an earlier HUD belong to slots that no longer exist, so the
            // cache is cleared before new slots are made.
            ClearTimes();
            // Instantiate with a parent treats the position and rotation as world values. The
            // RectTransform lines below set them again relative to the HUD container.
            conditionHud = UnityEngine.Object.Instantiate(Content.MainContent.LoadAsset<GameObject>("Assets/custom/Frailty/hud/Conditions.prefab"), new Vector3(15.85f, 23.4f, -5.55f), Quaternion.Euler(0, -14.141f, 0), __instance.HUDContainer.transform);
            RectTransform rt = conditionHud.GetComponent<RectTransform>();
            rt.anchoredPosition3D = new Vector3(15.85f, 23.4f, -5.55f);
            rt.rotation = Quaternion.Euler(0, -14.141f, 0);
            // Show it at full size.
            rt.localScale = Vector3.one;
            // Find returns null for a child the prefab lacks. Get then returns null, and
            // UpdateTimes skips that slot.
            bleedingHud = conditionHud.transform.Find("Bleeding");
            blindnessHud = conditionHud.transform.Find("Blindness");
            brokenArmHud = conditionHud.transform.Find("BrokenArm");
            brokenLegHud = conditionHud.transform.Find("BrokenLeg");
            concussedHud = conditionHud.transform.Find("Concussed");
            fracturedArmHud = conditionHud.transform.Find("FracturedArm");
            fracturedLegHud = conditionHud.transform.Find("FracturedLeg");
            // The clones copy the Bleeding slot, so bleedingHud must be found before these calls.
            // Otherwise every clone is null.
            lacerationHud = CloneSlot("Laceration");
            fatalBleedingHud = CloneSlot("FatalBleeding");
            paralyzeHud = CloneSlot("Paralyze");
            paralyze2Hud = CloneSlot("Paralyze2");
            paralyze3Hud = CloneSlot("Paralyze3");
            paralysisHud = CloneSlot("Paralysis");
        }
        catch (Exception exc) { Plugin.mls.LogError("Condition icons: " + exc); }
        try
        {
            // The visual-effect volumes live on the HUD's own object, or on a separate layer-0 object
            // when the HUD is kept clear (or there is no config).
            GameObject holder = __instance.gameObject;
            if (FrailtyConfig.Instance == null || FrailtyConfig.Instance.KeepHudClear.Value)
            {
                holder = new GameObject("FrailtyPlus Effect Volumes") { layer = 0 };
                holder.transform.SetParent(__instance.transform, false);
            }
            // Both volumes go on the same holder. A failure here is logged separately and doesn't
            // undo the icon slots.
            concussed = MakeVolume(holder, "Assets/custom/Frailty/volumes/concussed.asset");
            blindness = MakeVolume(holder, "Assets/custom/Frailty/volumes/blind.asset");
        }
        catch (Exception exc) { Plugin.mls.LogError("Effect volumes: " + exc); }
    }

    // A global post-processing volume, starting unweighted.
    const float VolumePriority = 36f; // above typical gameplay volumes
    /// <summary>
    /// Countdown captions are scaled by 1 / 0.75, which is about 1.33, to cancel the slot's scale.
    /// </summary>
    const float SlotScale = 0.75f;    // scale undone by the countdown captions
    /// <summary>
    /// Captions keyed by the slot they sit under.
    /// </summary>
    private static readonly Dictionary<Transform, TextMeshProUGUI> times = new Dictionary<Transform, TextMeshProUGUI>();

    private static Volume MakeVolume(GameObject holder, string asset)
    {
        Volume v = holder.AddComponent<Volume>();
        v.isGlobal = true;
        // With weight 0 the profile has no visible effect until the weight is raised.
        v.weight = 0f;
        v.priority = VolumePriority;
        v.sharedProfile = Content.MainContent.LoadAsset<VolumeProfile>(asset);
        return v;
    }

    // Clones the (known-good) Bleeding slot under the conditions hud, hiding it until needed. Used only for conditions the prefab lacks,
    // keeping the art and scale identical to the originals.
    private static Transform CloneSlot(string name)
    {
        if (bleedingHud == null) return null;
        // The clone keeps Bleeding's art. If no icon resource exists for this name, the slot shows
        // the bleeding picture.
        GameObject obj = UnityEngine.Object.Instantiate(bleedingHud.gameObject, conditionHud.transform);
        obj.name = name;
        obj.SetActive(false); // shown when the condition is active

        // Swap in (lazily decoded, cached) icon.
        Sprite icon = Content.Icon(name);
        foreach (Image img in obj.GetComponentsInChildren<Image>(true))
        {
            if (img.gameObject == obj) continue; // the slot's background box, not the icon
            // Swap in the slot's own art if we have it.
            if (icon != null)
            {
                img.sprite = icon;
                img.preserveAspect = true;
            }
        }
        return obj.transform;
    }

    // A white countdown caption under a condition's icon, made on first use from the HUD's own tip text so it
    // matches the game's font.
    private static TextMeshProUGUI TimeText(Transform slot)
    {
        // The null check also catches captions that Unity has destroyed, and rebuilds them.
        if (times.TryGetValue(slot, out TextMeshProUGUI t) && t != null) return t;
        HUDManager hm = HUDManager.Instance;
        GameObject o = new GameObject("Time", typeof(RectTransform));
        o.transform.SetParent(slot, false);
        RectTransform rt = (RectTransform)o.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // Pivoted at its bottom, so growing from "23s" to "1:23" keeps its baseline fixed.
        rt.pivot = new Vector2(0.5f, 0f);
        // Undoes the slot's scale.
        rt.localScale = Vector3.one / SlotScale;
        // The caption is a 55 by 14 box placed 18.83 units above the slot's centre, pivoted at its
        // bottom edge.
        rt.sizeDelta = new Vector2(55f, 14f);
        rt.anchoredPosition = new Vector2(0f, 18.833334f);
        t = o.AddComponent<TextMeshProUGUI>();
        // Without a tip line to copy from, TextMeshPro's default font and material stay in place.
        if (hm != null && hm.controlTipLines != null && hm.controlTipLines.Length > 0 && hm.controlTipLines[0] != null)
        {
            t.font = hm.controlTipLines[0].font;
            t.fontSharedMaterial = hm.controlTipLines[0].fontSharedMaterial;
        }
        t.fontSize = 11f;
        t.alignment = TextAlignmentOptions.Bottom;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        times[slot] = t;
        return t;
    }

    // Compact countdown: "12s" under a minute, else "m:ss".
    internal static string FormatTime(float s)
    {
        // Rounds up, so part of a second counts as a whole one. 59.2 becomes 60 and shows "1:00".
        // 83.4 becomes 84 and shows "1:24". 0.3 shows "1s". Negative input shows "0s".
        int t = Mathf.CeilToInt(Mathf.Max(0f, s));
        return t >= 60 ? $"{t / 60}:{t % 60:00}" : t + "s";
    }

    // Refresh each shown condition's countdown from its own timer.
    internal static void UpdateTimes(IEnumerable<Condition> conditions)
    {
        if (conditionHud == null) return;
        foreach (Condition c in conditions)
        {
            Transform slot = c.type == ConditionType.Paralyze ? ParalyzeTier(c.tier) : Get(c.type);
            // Only slots that are currently shown get a caption. Hidden slots keep whatever text
            // they had.
            if (slot == null || !slot.gameObject.activeSelf) continue;
            TextMeshProUGUI tmp = TimeText(slot);
            if (tmp == null) continue;
            float left = c.TimeLeft;
            // Example: a condition with 40000 seconds left shows no caption, while 125 seconds
            // shows "2:05".
            tmp.text = left > 0f && left < 36000f ? FormatTime(left) : ""; // no countdown for permanent conditions
            // The caption drops to 55% opacity for the last 5 seconds.
            tmp.color = new Color(1f, 1f, 1f, left <= 5f ? 0.55f : 1f); // dimmer as it nears burning off
        }
    }

    // Erase timer texts.
    internal static void ClearTimes() => times.Clear();

    // The Paralyze icon shown for a given stage (3 replaces 2 replaces 1).
    // Higher tiers keep tier 3's icon.
    internal static Transform ParalyzeTier(int tier) => tier >= 3 ? paralyze3Hud : (tier == 2 ? paralyze2Hud : paralyzeHud);

    /// <summary>
    /// Any type not listed returns null, which callers treat as "no slot".
    /// </summary>
    internal static Transform Get(ConditionType type)
    {
        switch (type)
        {
            case ConditionType.BrokenLeg: return brokenLegHud;
            case ConditionType.BrokenArm: return brokenArmHud;
            case ConditionType.FracturedLeg: return fracturedLegHud;
            case ConditionType.FracturedArm: return fracturedArmHud;
            case ConditionType.Bleeding: return bleedingHud;
            case ConditionType.Blindness: return blindnessHud;
            case ConditionType.Concussed: return concussedHud;
            case ConditionType.Laceration: return lacerationHud;
            case ConditionType.FatalBleeding: return fatalBleedingHud;
            case ConditionType.Paralyze: return paralyzeHud; // tier slots are picked via ParalyzeTier()
            case ConditionType.Paralysis: return paralysisHud;
        }
        return null;
    }
}
