// Stand-in for the AdvancedCompany add-on: its plug-in and the player patch class in which the
// plug-in's Compat finds the stamina perk scale and the two fields it reports leg drain to.
using System.Collections.Generic;
using BepInEx;

namespace AdvancedCompany
{
    [BepInPlugin("com.potatoepet.AdvancedCompany", "AdvancedCompany", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace AdvancedCompany.Patches
{
    public static class PlayerControllerB
    {
        /// <summary>Each player's stamina perk level by client id, filled as their perks arrive.</summary>
        public static readonly Dictionary<ulong, int> StaminaLevels = new Dictionary<ulong, int>();

        /// <summary>The last stamina change another mod reported, and the frame it came in.</summary>
        public static float FrailtyStaminaDelta;
        public static int FrailtyStaminaFrame;

        /// <summary>
        /// Each level makes stamina last a quarter longer, so a drain shrinks by that much. Throws
        /// for a player whose perks have not arrived.
        /// </summary>
        public static float StaminaPerkScale(GameNetcodeStuff.PlayerControllerB player, float delta) =>
            1f / (1f + 0.25f * StaminaLevels[player.playerClientId]);
    }
}
