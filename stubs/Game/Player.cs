// Stand-in for the game's player controller, written from what the plug-in reads and patches.
// The patched methods do their plain work (damage lowers health and kills at 0, a kill spawns a
// body with a scan node, the discard coroutine drops the held item) and are never inlined, so
// that Harmony's patches see them run.
#pragma warning disable CS0169, CS0414 // isWalking and timeSinceSwitchingSlots are read by name.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping, Scratching, Clawing,
}

public enum ScreenShakeType { Small }

public interface IShockableWithGun
{
    void ShockWithGun(GameNetcodeStuff.PlayerControllerB shockedByPlayer);
    void StopShockingWithGun();
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public GameNetcodeStuff.PlayerControllerB playerScript;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IShockableWithGun
    {
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled = true;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public float healthRegenerateTimer;
        public bool bleedingHeavily, criticallyInjured;
        public bool disableMoveInput, isJumping;
        public bool inSpecialInteractAnimation, twoHandedAnimation, isGrabbingObjectAnimation, isTypingChat, activatingItem;
        public Animator playerBodyAnimator;
        public float specialAnimationWeight, quickSpecialAnimationTime;
        public float insanityLevel, maxInsanityLevel = 50f, drunkness;
        public bool isSprinting;
        bool isWalking;
        public int isMovementHindered;
        public float sprintMeter = 1f, sprintTime = 11f, carryWeight = 1f;
        float timeSinceSwitchingSlots = 1f;
        public GrabbableObject currentlyHeldObjectServer;
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB shockedBy;
        public Vector2 lookTurned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            playerBodyAnimator = GetComponent<Animator>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // The game's DamagePlayer also returns at once for a player this client doesn't own;
            // this stub damages any player and ignores hasDamageSFX, callRPC and fallDamage.
            if (isPlayerDead) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
            if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, damageNumber > 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (StartOfRound.Instance != null) StartOfRound.Instance.livingPlayers--;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            // This stub builds an empty object holding only DeadBodyInfo and a scan node, where
            // the game instantiates a ragdoll prefab.
            var body = new GameObject(deadPlayerController.playerUsername + " body");
            body.transform.position = deadPlayerController.transform.position + positionOffset;
            var info = body.AddComponent<DeadBodyInfo>();
            info.playerObjectId = playerId;
            info.playerScript = deadPlayerController;
            var node = new GameObject("ScanNode");
            node.transform.SetParent(body.transform, false);
            var scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = "Body of " + deadPlayerController.playerUsername;
            scan.subText = "Cause of death: " + (CauseOfDeath)causeOfDeath;
            deadPlayerController.deadBody = info;
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        public void PlayQuickSpecialAnimation(float animTime) => quickSpecialAnimationTime = animTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateNormalLookingInput(Vector2 inputVector) => lookTurned += inputVector;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateSmoothLookingInput(Vector2 inputVector) => lookTurned += inputVector;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!isPlayerDead && isPlayerControlled) isJumping = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IShockableWithGun.ShockWithGun(PlayerControllerB shockedByPlayer) => shockedBy = shockedByPlayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IShockableWithGun.StopShockingWithGun() => shockedBy = null;

        IEnumerator waitToEndOfFrameToDiscard()
        {
            yield return new WaitForEndOfFrame();
            DiscardHeldObject();
        }

        /// <summary>
        /// The game's DiscardHeldObject also drops the item into the world and syncs it to other
        /// clients; this stub only clears the hold flags and lowers carryWeight.
        /// </summary>
        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            item.playerHeldBy = null;
            item.isHeld = item.heldByPlayerOnServer = false;
            if (item.itemProperties != null) carryWeight = Mathf.Max(1f, carryWeight - (item.itemProperties.weight - 1f));
            currentlyHeldObjectServer = null;
        }
    }
}
