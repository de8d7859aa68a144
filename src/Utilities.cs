using UnityEngine;

/// <summary>
/// Shared helper functions.
/// </summary>
public static class Utilities {

    /// <summary>Wraps value into [0, mod), so -1 becomes mod - 1.</summary>
    public static float ModFloat(float value, float mod) {
        return ((value % mod) + mod) % mod;
    }
}
