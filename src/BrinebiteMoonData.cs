using System.Collections.Generic;
using System.Linq;

namespace LethalMoon;

internal static partial class BrinebiteMoon
{
    /// <summary>
    /// Gives the moon Titan's enemies, scrap, map objects and power limits. Lists and arrays are
    /// copied, so changing the moon's never changes Titan's.
    /// </summary>
    static void CopyLevelData(SelectableLevel titan, StartOfRound start)
    {
        level.Enemies = new List<SpawnableEnemyWithRarity>(titan.Enemies);
        level.OutsideEnemies = new List<SpawnableEnemyWithRarity>(titan.OutsideEnemies);
        level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>(titan.DaytimeEnemies);
        level.enemySpawnChanceThroughoutDay = titan.enemySpawnChanceThroughoutDay;
        level.outsideEnemySpawnChanceThroughDay = titan.outsideEnemySpawnChanceThroughDay;
        level.daytimeEnemySpawnChanceThroughDay = titan.daytimeEnemySpawnChanceThroughDay;
        level.spawnableScrap = new List<SpawnableItemWithRarity>(titan.spawnableScrap);
        level.minScrap = titan.minScrap;
        level.maxScrap = titan.maxScrap;
        level.spawnableMapObjects = titan.spawnableMapObjects.ToArray();
        level.spawnableOutsideObjects = titan.spawnableOutsideObjects.ToArray();
        level.maxEnemyPowerCount = titan.maxEnemyPowerCount;
        level.maxOutsideEnemyPowerCount = titan.maxOutsideEnemyPowerCount;
        level.maxDaytimeEnemyPowerCount = titan.maxDaytimeEnemyPowerCount;
        // The eclipse rescales the inside and outside limits from Titan's, with or without it.
        LunarEclipse.SetBaseline(titan.maxEnemyPowerCount, titan.maxOutsideEnemyPowerCount);
        log.LogInfo($"BRINEBITE data: copied from {titan.PlanetName} enemies={level.Enemies.Count} " +
            $"outside={level.OutsideEnemies.Count} daytime={level.DaytimeEnemies.Count} scrap={level.spawnableScrap.Count} " +
            $"({level.minScrap}-{level.maxScrap}) power={level.maxEnemyPowerCount}/{level.maxOutsideEnemyPowerCount}/{level.maxDaytimeEnemyPowerCount}");
    }
}
