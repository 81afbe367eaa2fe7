// Stand-in for the CustomHUD add-on: its plug-in and the status API that the plug-in's Compat
// reports stamina changes to; the HUD shows the last one.
using BepInEx;

namespace CustomHUD
{
    [BepInPlugin("me.eladnlg.customhud", "CustomHUD", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class StatusApi
    {
        public static float StaminaDelta;

        public static void ReportStaminaDelta(float delta) => StaminaDelta = delta;
    }
}
