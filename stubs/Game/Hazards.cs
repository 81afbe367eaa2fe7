// Stand-ins for the game's items, enemies and hazards that the plug-in patches or reads. Each
// patched method does its plain work on the local player from inside itself (a turret shoots,
// a mine blows up, the Cadaver growth infects), so the plug-in's patches around it see it run.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isHeldByEnemy, heldByPlayerOnServer;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    protected static PlayerControllerB LocalPlayer =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>Hits the local player within 15 m in front of the barrel; the closer, the harder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        var p = LocalPlayer;
        if (p == null || p.isPlayerDead) return;
        float distance = Vector3.Distance(p.transform.position, shotgunPosition);
        if (distance >= 15f || Vector3.Dot(p.transform.position - shotgunPosition, shotgunForward) < 0f) return;
        p.DamagePlayer(distance < 3.7f ? 100 : distance < 6f ? 40 : 20, true, true, CauseOfDeath.Gunshots);
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;

    /// <summary>The player behind the collider, if alive and in control.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var p = other != null ? other.GetComponent<PlayerControllerB>() : null;
        return p == null || inKillAnimation || p.isPlayerDead || !p.isPlayerControlled ? null : p;
    }
}

public class BaboonBirdAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithPlayer(Collider other)
    {
        var p = MeetsStandardPlayerCollisionConditions(other);
        if (p != null) p.DamagePlayer(30, true, true, CauseOfDeath.Stabbing);
    }
}

public class PlayerInfection
{
    public bool infected, severe;
    public float infectionMeter, burstMeter, healing;
}

/// <summary>
/// Holds an infection per player (by client id). Standing within 3 m raises the local player's
/// immunity timer (the air filter filling); at 4 the player is infected. An infection grows its
/// meter (healing takes it down), then the burst meter. While the local player is infected, the
/// fever signs meter fills over 20 s and is emptied when the signs are due.
/// </summary>
public class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections;
    public AudioSource vinesInHeadAudio;
    public AudioClip[] vinesInHeadSFX;
    float localPlayerImmunityTimer;
    float showSignsMeter;

    static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    void Awake()
    {
        playerInfections = new PlayerInfection[StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts.Length : 0];
        for (int i = 0; i < playerInfections.Length; i++) playerInfections[i] = new PlayerInfection();
    }

    void Update()
    {
        InfectPlayers();
        ProgressPlayerInfections();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void InfectPlayers()
    {
        var p = Local;
        if (p == null || p.isPlayerDead || playerInfections == null) return;
        if (Vector3.Distance(p.transform.position, transform.position) >= 3f)
        {
            localPlayerImmunityTimer = Mathf.Max(0f, localPlayerImmunityTimer - Time.deltaTime);
            return;
        }
        localPlayerImmunityTimer += Time.deltaTime;
        if (localPlayerImmunityTimer >= 4f) playerInfections[p.playerClientId].infected = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ProgressPlayerInfections()
    {
        if (playerInfections == null) return;
        foreach (var info in playerInfections)
        {
            if (info == null || !info.infected) continue;
            if (info.healing > 0) info.infectionMeter = Mathf.Max(0f, info.infectionMeter - Time.deltaTime * 0.02f);
            else if (info.infectionMeter < 1f) info.infectionMeter = Mathf.Min(1f, info.infectionMeter + Time.deltaTime * 0.01f);
            else info.burstMeter = Mathf.Min(1f, info.burstMeter + Time.deltaTime * 0.02f);
        }
        var p = Local;
        if (p == null || (int)p.playerClientId >= playerInfections.Length || playerInfections[p.playerClientId]?.infected != true) return;
        showSignsMeter += Time.deltaTime / 20f;
        if (showSignsMeter >= 1f) showSignsMeter = 0f;
    }

    void DisplayFeverStatusEffect(int playerId, float intensity)
    {
        if (HUDManager.Instance != null) HUDManager.Instance.DisplayStatusEffect("HIGH FEVER DETECTED!");
    }
}

public class Turret : NetworkBehaviour
{
    public PlayerControllerB targetPlayerWithRotation;
    public bool turretActive = true;
    float turretInterval;

    /// <summary>Fires at its target every 0.21 s; a shot at the local player takes 50 HP.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!turretActive || targetPlayerWithRotation == null) return;
        turretInterval += Time.deltaTime;
        if (turretInterval < 0.21f) return;
        turretInterval = 0f;
        if (targetPlayerWithRotation == GameNetworkManager.Instance.localPlayerController)
            targetPlayerWithRotation.DamagePlayer(50, true, true, CauseOfDeath.Gunshots);
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>Kills the local player within 6 m, takes 50 HP within 11 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (p == null || p.isPlayerDead) return;
        float distance = Vector3.Distance(p.transform.position, transform.position);
        if (distance < 6f) p.KillPlayer(Vector3.up * 20f, true, CauseOfDeath.Blast);
        else if (distance < 11f) p.DamagePlayer(50, true, true, CauseOfDeath.Blast);
    }
}

public class SpikeRoofTrap : NetworkBehaviour
{
    public bool slammingDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (slammingDown && p != null && p == GameNetworkManager.Instance.localPlayerController && !p.isPlayerDead)
            p.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
    }
}

public class StormyWeather : MonoBehaviour
{
    /// <summary>Kills the local player within 5 m of the strike.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (p != null && !p.isPlayerDead && Vector3.Distance(p.transform.position, strikePosition) < 5f)
            p.KillPlayer(Vector3.up, true, CauseOfDeath.Blast);
    }
}

public class SteamValveHazard : NetworkBehaviour
{
    public AudioSource valveAudio;
    bool valveHasBurst;
    bool valveHasBeenRepaired;

    public void BurstValve() => valveHasBurst = true;

    public void FixValve() => valveHasBeenRepaired = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (valveHasBurst && !valveHasBeenRepaired && valveAudio != null && !valveAudio.isPlaying) valveAudio.Play();
    }
}
