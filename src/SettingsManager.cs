/*
 * Copies the player's saved settings, kept as one float per Setting value, into static fields that
 * the rest of the game reads directly. Start applies SaveManager's loaded playerSettings when a
 * SaveManager exists; otherwise the statics keep their initial values. DefaultSettings builds the
 * saved form of the defaults, and ApplySettings turns that saved form back into typed values.
 */
using System;
using UnityEngine;

/// <summary>
/// The player's settings as the game reads them (static fields), filled in Start from the values
/// SaveManager loaded; DefaultSettings gives the saved form of the defaults.
/// </summary>
public class SettingsManager : MonoBehaviour
{
    /// <summary>Index into PlayerSettings.savedSettings.</summary>
    public enum Setting
    {
        /// <summary>
        /// Each value's position is its index into savedSettings, so reordering or inserting values
        /// changes what existing saved arrays mean.
        /// </summary>
        DamageScaling, GrabToggle, Vibration, InvertCameraHorizontal, InvertCameraVertical, ScreenShake,
        CameraMode, FilterIndex, FilterTweak, AlwaysDay, NoWeather
    }

    public enum GameplayCameraMode
    {
        AutoFollow, Manual, FirstPerson
    }

    /// <summary>0 full damage and drain, 1 half, 2 none.</summary>
    public static float damageScaling;
    public static bool useGrabToggle;
    public static bool vibration = true;
    public static bool invertCameraHorizontal;
    public static bool invertCameraVertical;
    public static bool screenShake = true;
    public static GameplayCameraMode cameraMode = GameplayCameraMode.AutoFollow;
    public static float filterIndex;
    public static float filterTweak;
    public static bool alwaysDay;
    public static bool noWeather;

    void Start()
    {
        if (SaveManager.Instance != null)
        {
            ApplySettings(SaveManager.Instance.playerSettings);
        }
    }

    public static SaveManager.PlayerSettings DefaultSettings()
    {
        SaveManager.PlayerSettings settings = new SaveManager.PlayerSettings();
        // The array has one zeroed slot per Setting value, so every other default is off, damage
        // scaling is 0 and camera mode casts to AutoFollow.
        settings.savedSettings = new float[Enum.GetValues(typeof(Setting)).Length];
        settings.savedSettings[(int)Setting.Vibration] = 1f;
        settings.savedSettings[(int)Setting.ScreenShake] = 1f;
        return settings;
    }

    public static void ApplySettings(SaveManager.PlayerSettings settings)
    {
        // Every Setting value is read by index, so the array must be at least as long as the enum.
        float[] s = settings.savedSettings;
        damageScaling = s[(int)Setting.DamageScaling];
        // Toggles are stored as floats; anything above 0.5 counts as on, so 1 reads true and 0
        // reads false.
        useGrabToggle = s[(int)Setting.GrabToggle] > 0.5f;
        vibration = s[(int)Setting.Vibration] > 0.5f;
        invertCameraHorizontal = s[(int)Setting.InvertCameraHorizontal] > 0.5f;
        invertCameraVertical = s[(int)Setting.InvertCameraVertical] > 0.5f;
        screenShake = s[(int)Setting.ScreenShake] > 0.5f;
        // The float is truncated to an int before the enum cast, so 1 gives Manual and 2 gives
        // FirstPerson.
        cameraMode = (GameplayCameraMode)(int)s[(int)Setting.CameraMode];
        filterIndex = s[(int)Setting.FilterIndex];
        filterTweak = s[(int)Setting.FilterTweak];
        alwaysDay = s[(int)Setting.AlwaysDay] > 0.5f;
        noWeather = s[(int)Setting.NoWeather] > 0.5f;
    }
}
