using BepInEx;

namespace WELVOTO.TruckBodyCam;

[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed partial class Plugin : BaseUnityPlugin
{
}
