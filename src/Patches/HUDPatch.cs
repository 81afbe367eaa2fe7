/*
 * Builds and drives the condition icon HUD and two full-screen post-processing volumes. A prefix
 * on HUDManager.Awake instantiates the conditions prefab under the HUD container. It finds seven
 * slots inside the prefab and clones the Bleeding slot for the other nine, using icons loaded
 * through Content.Icon. It then adds the two global volumes, starting at weight 0. Get and
 * ParalyzeTier map a condition to its slot. UpdateTimes writes a countdown or a percentage under
 * each visible slot, using timer labels that are created lazily and cached per slot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Text = TMPro.TextMeshProUGUI;

namespace Frailty.Patches
{
    [HarmonyPatch(typeof(HUDManager))]
    internal class HUDPatch
    {
        /// <summary>
        /// These slots are filled in Awake and stay null if their child cannot be found or cloned.
        /// Every reader checks for null.
        /// </summary>
        public static GameObject conditionHud;
        public static Transform bleedingHud;
        public static Transform blindnessHud;
        public static Transform brokenArmHud;
        public static Transform brokenLegHud;
        public static Transform concussedHud;
        public static Transform fracturedArmHud;
        public static Transform fracturedLegHud;

        /// <summary>
        /// Both volumes start at weight 0 and have no visible effect until their weight is raised.
        /// </summary>
        public static Volume concussed;
        public static Volume blindness;

        public static Transform lacerationHud;
        public static Transform fatalBleedingHud;
        public static Transform paralyzeHud;
        public static Transform paralyze2Hud;
        public static Transform paralyze3Hud;
        public static Transform paralysisHud;
        public static Transform infectedHud;
        public static Transform bloomingHud;
        public static Transform paranoidHud;

        /// <summary>
        /// In Unity volume blending, a volume with a higher priority takes precedence over lower
        /// ones.
        /// </summary>
        const float VolumePriority = 36f;

        /// <summary>
        /// Timer labels are scaled by the inverse of this, so 1 / 0.75 is about 1.33.
        /// </summary>
        const float SlotScale = 0.75f;

        [HarmonyPatch(typeof(HUDManager), "Awake"), HarmonyPrefix]
        static void Awake(HUDManager __instance)
        {
            try
            {
                // Labels cached for a previous HUD are dropped so the new slots get their own.
                times.Clear();
                conditionHud = Object.Instantiate(Content.MainContent.LoadAsset<GameObject>("Assets/custom/Frailty/hud/Conditions.prefab"),
                        new Vector3(15.85f, 23.4f, -5.55f), Quaternion.Euler(0, -14.141f, 0), __instance.HUDContainer.transform);
                var hudRect = conditionHud.GetComponent<RectTransform>();
                // Instantiate with a parent treats the position as world space, so the position
                // and rotation are applied again on the RectTransform, here relative to the
                // container's anchors.
                hudRect.anchoredPosition3D = new Vector3(15.85f, 23.4f, -5.55f);
                hudRect.rotation = Quaternion.Euler(0, -14.141f, 0);
                hudRect.localScale = Vector3.one;

                bleedingHud = conditionHud.transform.Find("Bleeding");
                blindnessHud = conditionHud.transform.Find("Blindness");
                brokenArmHud = conditionHud.transform.Find("BrokenArm");
                brokenLegHud = conditionHud.transform.Find("BrokenLeg");
                concussedHud = conditionHud.transform.Find("Concussed");
                fracturedArmHud = conditionHud.transform.Find("FracturedArm");
                fracturedLegHud = conditionHud.transform.Find("FracturedLeg");

                // The clones are copies of bleedingHud, so these calls must come after it is
                // found. If it is missing, each call returns null.
                lacerationHud = CloneSlot("Laceration");
                fatalBleedingHud = CloneSlot("FatalBleeding");
                paralyzeHud = CloneSlot("Paralyze");
                paralyze2Hud = CloneSlot("Paralyze2");
                paralyze3Hud = CloneSlot("Paralyze3");
                paralysisHud = CloneSlot("Paralysis");
                infectedHud = CloneSlot("Infected");
                bloomingHud = CloneSlot("Blooming");
                paranoidHud = CloneSlot("Paranoid");
            }
            catch (Exception e) { Plugin.mls.LogError("Condition icons: " + e); }

            // This is a separate try, so the volumes are still created if the icon setup throws.
            try
            {
                var holder = __instance.gameObject;
                // If the config is missing or KeepHudClear is on, the volumes go on a separate
                // child object on layer 0 instead of the HUD object itself.
                if (FrailtyConfig.Instance == null || FrailtyConfig.Instance.KeepHudClear.Value)
                {
                    holder = new GameObject("FrailtyPlus Effect Volumes") { layer = 0 };
                    holder.transform.SetParent(__instance.transform, false);
                }
                concussed = MakeVolume(holder, "Assets/custom/Frailty/volumes/concussed.asset");
                blindness = MakeVolume(holder, "Assets/custom/Frailty/volumes/blind.asset");
            }
            catch (Exception e) { Plugin.mls.LogError("Effect volumes: " + e); }
        }

        static Volume MakeVolume(GameObject holder, string asset)
        {
            var volume = holder.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.weight = 0;
            volume.priority = VolumePriority;
            volume.sharedProfile = Content.MainContent.LoadAsset<VolumeProfile>(asset);
            return volume;
        }

        static Transform CloneSlot(string name)
        {
            if (bleedingHud == null) return null;
            // The copy goes under the conditions HUD beside the template and starts hidden.
            var copy = Object.Instantiate(bleedingHud.gameObject, conditionHud.transform);
            copy.name = name;
            copy.SetActive(false);
            var icon = Content.Icon(name);
            // Inactive children are searched too. The root's own Image is skipped, and if no icon
            // is found the template's sprites stay.
            foreach (var image in copy.GetComponentsInChildren<Image>(true))
                if (image.gameObject != copy && icon != null)
                {
                    image.sprite = icon;
                    image.preserveAspect = true;
                }
            return copy.transform;
        }

        static readonly Dictionary<Transform, Text> times = new Dictionary<Transform, Text>();

        static Text TimeText(Transform slot)
        {
            // Unity's null check also rejects a cached label that has been destroyed, so it gets
            // rebuilt.
            if (times.TryGetValue(slot, out var t) && t != null) return t;
            var hud = HUDManager.Instance;
            var go = new GameObject("Time", typeof(RectTransform));
            go.transform.SetParent(slot, false);
            var rect = (RectTransform)go.transform;
            // The label is anchored at the slot's center with a bottom-center pivot, so its text
            // sits 18.83 units above the center and grows upward.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.localScale = Vector3.one / SlotScale;
            rect.sizeDelta = new Vector2(55f, 14f);
            rect.anchoredPosition = new Vector2(0, 18.833334f);
            t = go.AddComponent<Text>();
            // The font is borrowed from the first control tip line when it exists; otherwise the
            // TextMeshPro default stays.
            if (hud != null && hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
            {
                t.font = hud.controlTipLines[0].font;
                t.fontSharedMaterial = hud.controlTipLines[0].fontSharedMaterial;
            }
            t.fontSize = 11;
            t.alignment = TextAlignmentOptions.Bottom;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            times[slot] = t;
            return t;
        }

        internal static string FormatTime(float s)
        {
            // Rounds up and clamps negatives to 0. For example, 4.2 gives "5s", 59.5 rounds to 60
            // and gives "1:00", and 125 gives "2:05".
            int t = Mathf.CeilToInt(Mathf.Max(0, s));
            return t < 60 ? t + "s" : (t / 60) + ":" + (t % 60).ToString("00");
        }

        internal static string Percent(float v)
        {
            // The 0.001 keeps float error from pushing an exact value up a step. For example, 0.5
            // gives ceil(49.999), which is 50%, 0.501 gives 51%, and 0 gives 0%.
            return Mathf.CeilToInt(v * 100f - 0.001f) + "%";
        }

        internal static void UpdateTimes(IEnumerable<Frailty.Manager.Condition> conditions)
        {
            // Nothing is drawn before Awake has built the HUD.
            if (conditionHud == null) return;

            foreach (var c in conditions)
            {
                // Paralyze has three slots chosen by tier. Get would always return the first one.
                var slot = c.type == Frailty.Manager.ConditionType.Paralyze
                    ? ParalyzeTier(c.tier) : Get(c.type);
                // Only active slots get a label, so hidden conditions create no text objects.
                if (slot == null || !slot.gameObject.activeSelf) continue;
                var text = TimeText(slot);
                if (text == null) continue;

                // A condition that reports a level shows it as a percentage instead of a clock.
                if (c.percent >= 0f)
                {
                    text.text = Percent(c.percent);
                    // A falling value pulses its alpha between 0.45 and 1, with |sin(3t)|
                    // repeating about every 1.05 s.
                    text.color = new Color(1f, 1f, 1f, c.falling
                        ? 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 3f))
                        : 1f);
                    continue;
                }

                float left = c.TimeLeft;
                // The text is blank when no time is left or when 36000 s (10 hours) or more
                // remain.
                text.text = left > 0f && left < 36000f ? FormatTime(left) : "";
                // The last 5 seconds are dimmed.
                text.color = new Color(1f, 1f, 1f, left <= 5f ? 0.55f : 1f);
            }
        }

        internal static void ClearTimes() { times.Clear(); }

        internal static Transform ParalyzeTier(int tier)
        {
            // Tiers of 3 or more use the third slot, and tier 2 uses the second. Any other value,
            // including 0 or a negative one, uses the first.
            return tier >= 3 ? paralyze3Hud : (tier == 2 ? paralyze2Hud : paralyzeHud);
        }

        internal static Transform Get(Frailty.Manager.ConditionType type)
        {
            switch (type)
            {
                case Frailty.Manager.ConditionType.BrokenLeg: return brokenLegHud;
                case Frailty.Manager.ConditionType.BrokenArm: return brokenArmHud;
                case Frailty.Manager.ConditionType.FracturedLeg: return fracturedLegHud;
                case Frailty.Manager.ConditionType.FracturedArm: return fracturedArmHud;
                case Frailty.Manager.ConditionType.Bleeding: return bleedingHud;
                case Frailty.Manager.ConditionType.Blindness: return blindnessHud;
                case Frailty.Manager.ConditionType.Concussed: return concussedHud;
                case Frailty.Manager.ConditionType.Laceration: return lacerationHud;
                case Frailty.Manager.ConditionType.FatalBleeding: return fatalBleedingHud;
                case Frailty.Manager.ConditionType.Paralyze: return paralyzeHud;
                case Frailty.Manager.ConditionType.Paralysis: return paralysisHud;
                case Frailty.Manager.ConditionType.Infected: return infectedHud;
                case Frailty.Manager.ConditionType.Blooming: return bloomingHud;
                case Frailty.Manager.ConditionType.Paranoid: return paranoidHud;
                // A type with no slot maps to null, which UpdateTimes skips.
                default: return null;
            }
        }
    }
}
