/*
 * Harmony postfixes wire the body-cam monitor into the truck. After each TruckImpact.Update, a
 * TruckBodyCamController is added to the controller's object if it does not have one yet. After
 * TruckController.OnStartedScreamingGlobal, that component is found and told the truck has taken
 * off.
 */
using HarmonyLib;
using UnityEngine;

namespace WELVOTO.TruckBodyCam;

[HarmonyPatch(typeof(TruckImpact), "Update")]
internal static class TruckImpact_Update_AttachTruckBodyCam_CPatch
{
    private static void Postfix(TruckImpact __instance)
    {
        if (__instance.controller == null)
        {
            return;
        }

        // The postfix runs on every Update call, so this check keeps the count at one component
        // per controller object.
        if (__instance.controller.GetComponent<TruckBodyCamController>() == null)
        {
            __instance.controller.gameObject.AddComponent<TruckBodyCamController>();
            Plugin.Log.LogInfo("Truck monitor listener initialized.");
        }
    }
}

[HarmonyPatch(typeof(TruckController), "OnStartedScreamingGlobal")]
internal static class TruckController_Takeoff_TruckBodyCam_CPatch
{
    private static void Postfix(TruckController __instance)
    {
        if (__instance == null) { return; }
        TruckBodyCamController ctrl = __instance.GetComponent<TruckBodyCamController>();
        // If the component is not on the controller's own object, this falls back to searching its
        // children, including inactive ones.
        if (ctrl == null) { ctrl = __instance.GetComponentInChildren<TruckBodyCamController>(true); }
        if (ctrl != null) { ctrl.OnTruckTakeoff(); }
    }
}
