/*
 * Runs the smaller sample scenes one at a time: the particle pool, controller-dependent button
 * prompts, a grain audio player, start-time randomizers, face generation and prompt text
 * replacement. Each test loads its scene, advances frames or injects keys and joystick
 * connections, then reads components by scene path.
 */
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using Xunit;

public class SampleTests : Engine {
    [Fact]
    public void ParticlePoolHandsOutReusesAndRefuses() {
        Load("Particles");
        var pm = ParticleManager.Instance;
        // Two distinct BasicExplosion systems come out, and a third request is refused with null,
        // as is the Null type. Shockwave instead hands back its first system on the third request.
        var a = pm.PlayParticles(ParticleManager.ParticleType.BasicExplosion, Vector3.one);
        var b = pm.PlayParticles(ParticleManager.ParticleType.BasicExplosion, Vector3.zero);
        Assert.NotSame(a, b);
        Assert.Null(pm.PlayParticles(ParticleManager.ParticleType.BasicExplosion, Vector3.zero));
        Assert.Null(pm.PlayParticles(ParticleManager.ParticleType.Null, Vector3.zero));
        var s1 = pm.PlayParticles(ParticleManager.ParticleType.Shockwave, Vector3.zero);
        pm.PlayParticles(ParticleManager.ParticleType.Shockwave, Vector3.zero);
        Assert.Same(s1, pm.PlayParticles(ParticleManager.ParticleType.Shockwave, Vector3.up));
        // After 60 frames the first explosion can be handed out again. It plays at the newly
        // requested position.
        Frames(60);
        var reused = pm.PlayParticles(ParticleManager.ParticleType.BasicExplosion, Vector3.up);
        Assert.Same(a, reused);
        Assert.True(reused.isPlaying);
        Assert.Equal(Vector3.up, reused.transform.position);
    }

    [Fact]
    public void ControllerNamePicksSpriteSetAndKeyboardPromptsShowKeys() {
        // The scene is loaded twice with frames between. With no controller, prompts show keys as
        // coloured bold tags such as [ret] and [escap].
        Load("Controllers");
        Frames(3);
        Load("Controllers");
        Frames(2);
        Assert.True(PlatformManager.Instance.noController);
        Assert.StartsWith("<color=#4A60B8FF><size=65%><b>[ret]</b>", Find("Canvas/Select").GetComponent<TMP_Text>().text);
        Assert.Contains("[escap]", Find("Canvas/Navigate").GetComponent<TMP_Text>().text);
        // A joystick named like a DualShock 4 sets the PS4 platform. After a reload, the Select
        // prompt uses ps4_buttons and starts with a sprite tag. An Xbox One name switches the
        // sprites to xbox_buttons.
        ReInput.ConnectJoystick(0, "Sony DualShock 4");
        Assert.Equal(PlatformManager.PlatformType.PS4, PlatformManager.Instance.platform);
        Load("Controllers");
        Frames(2);
        var select = Find("Canvas/Select").GetComponent<TMP_Text>();
        Assert.Equal("ps4_buttons", select.spriteAsset.name);
        Assert.StartsWith("<sprite", select.text);
        ReInput.ConnectJoystick(0, "Xbox One Controller");
        Assert.Equal("xbox_buttons", PlatformManager.Instance.ButtonSprites().name);
    }

    [Fact]
    public void SpacePlaysGrainsWithTheCurvesOverTheDuration() {
        Load("GrainAudio");
        var source = Find("GrainPlayer").GetComponent<AudioSource>();
        Assert.False(source.isPlaying);
        // Space starts playback. At frame 25 the pitch is between 1.4 and 1.6 and the volume is at
        // most 0.55, and 30 frames later playback has stopped.
        Input.TapKey(KeyCode.Space);
        Frames(25);
        Assert.True(source.isPlaying);
        Assert.InRange(source.pitch, 1.4f, 1.6f);
        Assert.InRange(source.volume, 0f, 0.55f);
        Frames(30);
        Assert.False(source.isPlaying);
    }

    [Fact]
    public void HueAndMeshArePickedAtStart() {
        Load("Randomizers");
        // The car body and its trim must carry the same _HueOffset in their property blocks. The
        // tree's collider mesh is its visual mesh's name plus "Collider".
        var block = new MaterialPropertyBlock();
        Find("Car").GetComponent<MeshRenderer>().GetPropertyBlock(block);
        float hue = block.GetFloat("_HueOffset");
        Find("Car/Trim").GetComponent<MeshRenderer>().GetPropertyBlock(block);
        Assert.Equal(hue, block.GetFloat("_HueOffset"));
        var tree = Find("Tree");
        string mesh = tree.GetComponent<MeshFilter>().sharedMesh.name;
        Assert.Contains(mesh, new[] { "Oak", "Pine", "Palm" });
        Assert.Equal(mesh + "Collider", tree.GetComponent<MeshCollider>().sharedMesh.name);
    }

    [Fact]
    public void FaceRandomizesOneHairstyleAndSkinFromItsRange() {
        Load("Faces");
        var person = Object.FindObjectOfType<ProceduralPerson>();
        // One randomization leaves exactly one hairstyle and one pair of eyebrows, and at most one
        // facial hair. The skin's red channel is at least 0.35 and both skin colours are equal.
        // Bone group 1 sits within 0.051 of its reference along x.
        person.RandomizeFaceNow();
        Assert.Single(person.hair, h => h.activeSelf);
        Assert.Single(person.eyebrows, h => h.activeSelf);
        Assert.True(person.facialHair.Count(h => h.activeSelf) <= 1);
        Color skin = person.skinMat.GetColor("_Color");
        Assert.InRange(skin.r, 0.35f, 1f);
        Assert.Equal(skin, person.skinMat.GetColor("_Color2"));
        var rest = person.boneGroups[1].refBone.localPosition;
        Assert.InRange(person.boneGroups[1].bone.localPosition.x - rest.x, -0.051f, 0.051f);
    }

    [Fact]
    public void FirstSceneKeyboardPromptsShowKeysAndMoreActionsThanTagsStopAtTheLastTag() {
        Load("Controllers");
        // The prompt has two sprite tags but three actions. Each tag must be replaced in order by
        // the keyboard key, and the third action has no tag to fill. Over three frames no
        // exception may be logged.
        var go = new GameObject("Prompt");
        var prompt = go.AddComponent<TextMeshProUGUI>();
        prompt.spriteAsset = Find("Canvas/Select").GetComponent<TMP_Text>().spriteAsset;
        prompt.text = "<sprite name=\"A\"> Accept <sprite name=\"B\"> Back";
        go.AddComponent<PlatformSpecificUI>().controllerActions = new[] { PlatformManager.ControllerAction.UIEnter,
            PlatformManager.ControllerAction.UICancel, PlatformManager.ControllerAction.UIExtra1 };
        Assert.DoesNotContain("Exception", Logged(() => Frames(3)));
        Assert.StartsWith("<color=#4A60B8FF><size=65%><b>[ret]</b>", Find("Canvas/Select").GetComponent<TMP_Text>().text);
        Assert.Contains("</color> Accept <color=#4A60B8FF><size=65%><b>[escap]</b>", prompt.text);
    }
}
