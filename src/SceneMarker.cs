/*
 * Reads settings carried in object names: "@key=value" pieces give a tag and a layer, and an
 * "Entrance_N" prefix gives an entrance number.
 */
namespace LethalMoon;

public static class SceneMarker
{
    /// Reads "name@tag=X@layer=Y" settings.
    public static bool TryParse(string name, out string tag, out string layer)
    {
        tag = null; layer = null;
        var parts = name.Split('@');
        for (var i = 1; i < parts.Length; i++)
        {
            var kv = parts[i].Split('=');
            // Pieces with no single "=" or with a blank value are ignored; "Rock@tag=Tree@layer="
            // gives tag "Tree" and layer null, and a repeated key keeps its last value.
            if (kv.Length != 2 || kv[1].Trim().Length == 0) continue;
            if (kv[0] == "tag") tag = kv[1].Trim();
            else if (kv[0] == "layer") layer = kv[1].Trim();
        }
        return tag != null || layer != null;
    }

    /// Reads the entrance id from "Entrance_N", ignoring any "@" settings.
    public static bool TryParseEntrance(string name, out int id)
    {
        var baseName = name.Split('@')[0];
        // "Entrance_2@tag=X" yields 2; a negative or non-numeric suffix fails with id -1.
        if (baseName.StartsWith("Entrance_") && int.TryParse(baseName.Substring("Entrance_".Length), out id) && id >= 0)
            return true;
        id = -1;
        return false;
    }
}
