/*
 * Declares two plain enumerations: one listing condition kinds, and one listing other damage
 * kinds.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Frailty.Manager;

/// <summary>
/// Members get default integer values from zero in declaration order, so inserting or reordering
/// members changes their numbers.
/// </summary>
public enum ConditionType
{
    BrokenLeg,
    BrokenArm,
    FracturedLeg,
    FracturedArm,
    Bleeding,
    Blindness,
    Concussed,
    Laceration,
    FatalBleeding,
    Paralyze,
    Paralysis,
    Infected,
    Blooming,
    Paranoid
}

public enum OtherDamageType
{
    Gaz
}
