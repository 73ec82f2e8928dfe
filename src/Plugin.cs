/*
 * BepInEx entry point, which needs LethalLevelLoader. Awake logs the load, then enables scene
 * setup and the landing test and registers the moon, handing over the plugin's folder.
 */
using System.IO;
using BepInEx;

namespace LethalMoon;

[BepInPlugin("com.lethalmoon.plugin", "LethalMoon", "0.1.0")]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        Logger.LogInfo("LethalMoon 0.1.0 loaded");
        SceneSetup.Enable(Logger);
        AutoLandingTest.Enable(Path.GetDirectoryName(Info.Location), Logger);
        BrinebiteMoon.Register(Path.GetDirectoryName(Info.Location), Logger);
    }
}
