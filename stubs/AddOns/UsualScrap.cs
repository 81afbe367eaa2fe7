// Stand-in for the UsualScrap add-on: its plug-in and the Bandages and Medical Kit items, with the
// members that the plug-in's Compat finds by name and patches. A bandage use heals its hurt
// holder and uses one of its three charges, the last one dropping and destroying it; a tick of
// the kit heals its holder or another player from its charge.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace UsualScrap
{
    [BepInPlugin("Emil.UsualScrap", "UsualScrap", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace UsualScrap.Behaviors
{
    public class BandagesScript : GrabbableObject
    {
        public int uses = 3;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (buttonDown && playerHeldBy != null && playerHeldBy.health < 100) HealServerRpc();
        }

        /// <summary>The server's answer is the heal on every side; here there is one side.</summary>
        public void HealServerRpc() => Heal();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal()
        {
            if (playerHeldBy == null) return;
            playerHeldBy.health = Mathf.Min(100, playerHeldBy.health + 20);
            if (uses > 1)
            {
                uses--;
                return;
            }
            if (heldByPlayerOnServer) playerHeldBy.DiscardHeldObject();
            Destroy(gameObject);
        }
    }

    public class MedicalKitScript : GrabbableObject
    {
        public int charge = 100;

        /// <summary>One tick of healing: up to 10 HP off the charge, to the holder or to another player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal(int playerID, bool otherplayer)
        {
            var player = otherplayer ? StartOfRound.Instance.allPlayerScripts[playerID] : playerHeldBy;
            int amount = Mathf.Min(Mathf.Min(10, charge), 100 - player.health);
            player.health += amount;
            charge -= amount;
        }
    }
}
