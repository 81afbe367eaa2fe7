// Stand-in for the game's round: StartOfRound, the network manager's local player, the HUD and
// the end-of-round report. Round.Begin is the host's part: it sets up a round as the game would
// (players, the local player, the HUD) once the mod loader has loaded the plug-ins.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class PlayerStats
{
    public List<string> playerNotes = new List<string>();
}

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats;
}

public class EndOfGameStatUIElements
{
    public TextMeshProUGUI[] playerNotesText;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int connectedPlayersAmount, livingPlayers;
    public bool shipIsLeaving;
    public AnimationCurve drunknessSpeedEffect = new AnimationCurve(new Keyframe(0f, 1.25f), new Keyframe(1f, 0.25f));
    public EndOfGameStats gameStats;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => livingPlayers = allPlayerScripts.Count(p => !p.isPlayerDead);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts)
        {
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.MakeCriticallyInjured(false);
            if (p.deadBody != null) Destroy(p.deadBody.gameObject);
            p.deadBody = null;
        }
        livingPlayers = allPlayerScripts.Length;
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(100, false);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public GameObject HUDContainer;
    public TextMeshProUGUI[] controlTipLines;
    public StartOfRound playersManager;
    public EndOfGameStatUIElements statsUIElements;
    public int shownHealth = 100, healthFlashes, cameraShakes;
    public float visorCracks;
    public readonly List<string> statusEffects = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => Instance = this;

    /// <summary>
    /// This stub only records the health and counts hurt flashes, where the game updates and
    /// animates its on-screen health display.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        shownHealth = health;
        if (hurtPlayer) healthFlashes++;
    }

    /// <summary>
    /// Visor cracks and camera shakes are only recorded or counted here, where the game changes
    /// what the player sees.
    /// </summary>
    public void SetCracksOnVisor(float playerHealth) => visorCracks = playerHealth;

    public void ShakeCamera(ScreenShakeType shakeType) => cameraShakes++;

    public void DisplayStatusEffect(string statusEffect) => statusEffects.Add(statusEffect);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0)
    {
        for (int i = 0; i < playersManager.allPlayerScripts.Length && i < statsUIElements.playerNotesText.Length; i++)
        {
            var notes = stats.allPlayerStats[i].playerNotes;
            statsUIElements.playerNotesText[i].text = notes.Count == 0 ? "" : "Notes: \n" + string.Concat(notes.Select(n => "* " + n + "\n"));
        }
    }
}

public static class Round
{
    /// <summary>Sets up a round of this many players, of which one is this machine's own.</summary>
    public static StartOfRound Begin(int players = 1, int local = 0)
    {
        NetworkManager.Singleton = new NetworkManager { IsServer = local == 0, IsConnectedClient = true, LocalClientId = (ulong)local };
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new PlayerControllerB[players];
        round.gameStats = new EndOfGameStats { allPlayerStats = new PlayerStats[players] };
        for (int i = 0; i < players; i++)
        {
            var p = new GameObject("Player (" + i + ")", typeof(Collider), typeof(Animator)).AddComponent<PlayerControllerB>();
            p.playerClientId = p.OwnerClientId = (ulong)i;
            p.IsOwner = i == local;
            p.playerUsername = "Player #" + i;
            round.allPlayerScripts[i] = p;
            round.gameStats.allPlayerStats[i] = new PlayerStats();
        }
        round.connectedPlayersAmount = players - 1;
        round.livingPlayers = players;
        network.localPlayerController = round.allPlayerScripts[local];

        var hudObject = new GameObject("Systems");
        hudObject.SetActive(false);
        var hud = hudObject.AddComponent<HUDManager>();
        hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
        hud.HUDContainer.transform.SetParent(hudObject.transform, false);
        hud.controlTipLines = new[] { new GameObject("ControlTip").AddComponent<TextMeshProUGUI>() };
        hud.playersManager = round;
        hud.statsUIElements = new EndOfGameStatUIElements
        {
            playerNotesText = round.allPlayerScripts.Select(p => new GameObject("Notes").AddComponent<TextMeshProUGUI>()).ToArray(),
        };
        hudObject.SetActive(true);
        return round;
    }
}
