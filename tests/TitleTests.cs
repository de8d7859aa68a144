/*
 * Checks the title menu, credits, notifications, the organism sandbox and the save layer. It
 * drives buttons through their onClick events and reads SaveManager and SettingsManager directly.
 * Restart resets the host, registers every scene and opens the title again, so anything read
 * afterwards is what the save layer stored before the reset.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TitleTests : Engine {
    static void Restart() {
        Host.Reset();
        Scenes.RegisterAll();
        Load("TitleScreen");
        Frames(2);
    }

    [Fact]
    public void TitleButtonsLoadTheirScenes() {
        Load("TitleScreen");
        Assert.Equal("TitleScreen", Host.ActiveScene);
        Find("TitleMenu/Credits").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Frames(1);
        Assert.Equal("Credits", Host.ActiveScene);
    }

    [Fact]
    public void PlayAfterTheCityEditorOpensTheLabAsFromAFreshTitle() {
        Load("TitleScreen");
        // The city editor sets an active monster. Quitting it and then pressing Lab must show the
        // main lab panel with no save prompt once LabSpawner has initialized.
        Find("TitleMenu/LevelEditor").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Frames(5);
        Assert.NotNull(MonsterManager.Instance.activeMonster);
        LevelEditorTool.Instance.QuitGame();
        Frames(5);
        Find("TitleMenu/Lab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Until(() => LabSpawner.Instance && LabSpawner.Instance.initialized);
        Assert.True(Find("Canvas/MainLab").activeSelf);
        Assert.False(Find("Canvas/SavePrompt").activeSelf);
    }

    [Fact]
    public void FirstRunHasPaddedDefaultSettingsAndAChangedSettingHoldsAfterARestart() {
        Load("TitleScreen");
        Frames(2);
        // Saved settings must hold one entry per Setting value on first run and again after a
        // restart. Vibration starts on, and saving it as 0 keeps it off after Restart.
        int count = System.Enum.GetValues(typeof(SettingsManager.Setting)).Length;
        Assert.Equal(count, SaveManager.Instance.playerSettings.savedSettings.Length);
        Assert.True(SettingsManager.vibration);
        SaveManager.Instance.AdjustGameSetting(SettingsManager.Setting.Vibration, 0f);
        SaveManager.Instance.SavePlayerSettings();
        Restart();
        Assert.False(SettingsManager.vibration);
        Assert.Equal(count, SaveManager.Instance.playerSettings.savedSettings.Length);
    }

    [Fact]
    public void ProgressComesBackFromTheCloudCopy() {
        Load("TitleScreen");
        // Seven tokens are saved, and then the local GameProgress file under the save path is
        // deleted. After Restart the seven tokens must come back.
        SaveManager.Instance.AdjustLabTokens(7);
        SaveManager.Instance.SaveGameProgress();
        System.IO.File.Delete(Utilities.GetSavePath(SaveManager.saveVersion) + "/GameProgress");
        Restart();
        Assert.Equal(7, SaveManager.Instance.TotalLabTokens());
    }

    [Fact]
    public void CreativeModeChangesNoProgressAndClearSaveDataWipesItForGood() {
        Load("TitleScreen");
        SaveManager.Instance.AdjustLabTokens(3);
        SaveManager.Instance.SaveGameProgress();
        // In creative mode neither the token change nor the fuel change shows in the totals. The
        // finally block turns creative mode off even if an assertion fails.
        SaveManager.Instance.SetCreativeMode(true);
        try {
            SaveManager.Instance.AdjustLabTokens(50);
            SaveManager.Instance.AdjustFuelLevel(-1f);
            Assert.Equal(3, SaveManager.Instance.TotalLabTokens());
            Assert.Equal(1f, SaveManager.Instance.FuelLevel());
        } finally { SaveManager.Instance.SetCreativeMode(false); }
        // Clear Data keeps the title scene and zeroes the tokens, and they are still zero after
        // Restart.
        Find("TitleMenu/ClearData").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Frames(1);
        Assert.Equal("TitleScreen", Host.ActiveScene);
        Assert.Equal(0, SaveManager.Instance.TotalLabTokens());
        Restart();
        Assert.Equal(0, SaveManager.Instance.TotalLabTokens());
    }

    [Fact]
    public void CreditsScrollThenReturnAndEnterSkips() {
        Load("Credits");
        var bar = Object.FindObjectOfType<UnityEngine.UI.Scrollbar>();
        // Credits scroll partway in 200 frames and return to the title by 300 more. Holding
        // UIEnter returns to the title within two frames.
        Frames(200);
        Assert.InRange(bar.value, 0.2f, 0.9f);
        Frames(300);
        Assert.Equal("TitleScreen", Host.ActiveScene);
        Load("Credits");
        Rewired.ReInput.players.GetPlayer(0).SetButton("UIEnter", true);
        Frames(2);
        Assert.Equal("TitleScreen", Host.ActiveScene);
    }

    [Fact]
    public void ANotificationReplacesTheOneOnScreen() {
        Load("TitleScreen");
        // The second notification replaces the first: its upper-cased text, the success icon and
        // the Enable animator state are what remain.
        NotificationManager.Instance.NewBasicNotification("not enough fuel", NotificationManager.NotificationType.Error);
        NotificationManager.Instance.NewBasicNotification("titan saved", NotificationManager.NotificationType.Success);
        var note = NotificationManager.Instance.basicNotification;
        Assert.Equal("TITAN SAVED", note.GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Equal("IconSuccess", note.transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite.name);
        Assert.Equal("Enable", note.GetComponent<Animator>().currentStateName);
    }
    [Fact]
    public void OrganismSandboxBuildsKeepsMutatesAndBends() {
        Load("Organisms");
        // Space builds "New Organism" with between 9 and 16 children, and an even number of at
        // least four Limb joints, each with an AttachPoint.
        Input.TapKey(KeyCode.Space);
        Frames(1);
        var first = GameObject.Find("New Organism");
        Assert.InRange(first.transform.childCount, 5 + 4, 10 + 6);
        var limbs = first.GetComponentsInChildren<CharacterJoint>().Where(j => j.name.StartsWith("Limb")).ToArray();
        Assert.True(limbs.Length >= 4 && limbs.Length % 2 == 0);
        Assert.All(limbs, l => Assert.NotNull(l.GetComponentInChildren<AttachPoint>()));
        // Return hides the original and builds a clone with more CharacterJoints than the original
        // has, counting inactive ones.
        Input.TapKey(KeyCode.Return);
        Frames(1);
        Assert.False(first.activeSelf);
        var copy = GameObject.Find("New Organism(Clone)");
        Assert.True(copy.GetComponentsInChildren<CharacterJoint>().Length > first.GetComponentsInChildren<CharacterJoint>(true).Length);
        // Holding Q for 20 frames must turn the joint bound to Q more than 20 degrees from its
        // rest rotation.
        var bender = copy.GetComponentsInChildren<Joint>().First(j => j.activator == KeyCode.Q);
        Frames(1);
        Quaternion rest = bender.transform.localRotation;
        Input.SetKey(KeyCode.Q, true);
        Frames(20);
        Assert.True(Quaternion.Angle(rest, bender.transform.localRotation) > 20f);
        Input.SetKey(KeyCode.Q, false);
        // T destroys the current clone and leaves a new one with the same name.
        Input.TapKey(KeyCode.T);
        Frames(2);
        Assert.True(copy == null);
        Assert.NotNull(GameObject.Find("New Organism(Clone)"));
    }

    [Fact]
    public void MutatingWithUnconnectedLimbJointsResizes() {
        Load("Organisms");
        // The generator's basic limb prefab has its CharacterJoint unlinked before building. A
        // mutation must then log no exception.
        Find("OrganismGenerator").GetComponent<OrganismGenerator>().basicLimb.GetComponent<CharacterJoint>().connectedBody = null;
        Input.TapKey(KeyCode.Space);
        Frames(1);
        Assert.DoesNotContain("Exception", Logged(() => { Input.TapKey(KeyCode.Return); Frames(1); }));
    }
}
