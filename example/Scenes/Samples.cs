/*
 * Builds the small stand-alone sample scenes and the shared helpers that other scene builders
 * call: keyboard input maps, a particle manager, a platform manager with controller button
 * sprites, and text and prompt labels. Each scene method only creates GameObjects and fills fields
 * on their components, leaving behaviour to those components. Gradients for the face colours come
 * from Range, and the face's hair, brows and beard come from the local Set helper.
 */
using System;
using Rewired;
using TMPro;
using UnityEngine;

/// <summary>Small scenes for the parts that stand alone: the particle pool, controller prompts, granular audio,
/// random hues and meshes, and procedural faces.</summary>
public static partial class Scenes {

    /// <summary>The keyboard map of the input configuration, as Rewired's input manager holds it.</summary>
    public static void ConfigureInput() {
        var maps = ReInput.players.GetSystemPlayer().controllers.maps;
        // Each call binds one action name to one key on the system player's map collection;
        // ConfigureInput runs once from RegisterAll.
        maps.AddKeyboardMap("UIEnter", KeyCode.Return);
        maps.AddKeyboardMap("UICancel", KeyCode.Escape);
        maps.AddKeyboardMap("UIExtra1", KeyCode.Q);
        maps.AddKeyboardMap("UIExtra2", KeyCode.E);
        maps.AddKeyboardMap("Game_Special", KeyCode.F);
    }

    public static GameObject ParticlePrefab(string name, float duration = 1f) => Host.NewPrefab(name, go => {
        var ps = go.AddComponent<ParticleSystem>();
        // MainModule is a struct, but its setters write straight through to the particle system,
        // so setting fields on this local changes the prefab's system.
        var main = ps.main;
        main.duration = duration;
        // With looping off, the system stops after `duration` seconds, which is one second unless
        // a caller passes another value.
        main.loop = false;
    });

    /// <summary>ParticleManager with one container per ParticleType, in enum order.</summary>
    public static ParticleManager AddParticleManager() {
        var pm = new GameObject("ParticleManager").AddComponent<ParticleManager>();
        // Enum.GetValues returns the values in ascending order of their underlying integers.
        var types = (ParticleManager.ParticleType[])Enum.GetValues(typeof(ParticleManager.ParticleType));
        // The array is sized to the number of types, and each container is stored at the index of
        // its type cast to int, so the slots line up with ParticleType when its values run from 0
        // to Length-1.
        pm.particleContainers = new ParticleTypeRef[types.Length];
        foreach (var t in types) {
            var r = Art.Asset<ParticleTypeRef>(t.ToString());
            // The Null type gets an empty pool; every other type pools two instances.
            r.poolSize = t == ParticleManager.ParticleType.Null ? 0 : 2;
            // Only Shockwave and MonsterBlood are set to AlwaysSteal; every other type keeps None.
            r.limitOverride = t == ParticleManager.ParticleType.Shockwave || t == ParticleManager.ParticleType.MonsterBlood
                ? ParticleTypeRef.LimitOverride.AlwaysSteal : ParticleTypeRef.LimitOverride.None;
            // Each container gets its own one-shot prefab named after the type, for example
            // "Shockwave".
            r.particleObject = ParticlePrefab(t.ToString());
            pm.particleContainers[(int)t] = r;
        }
        return pm;
    }

    static void Particles() => AddParticleManager();

    static TMP_Text Text(string name, Transform parent, string text) {
        var go = Art.Child(name, parent);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>
    /// Both sprite assets are static readonly, so they are loaded once when the Scenes class is
    /// initialised and then shared by the platform manager and every prompt.
    /// </summary>
    static readonly TMP_SpriteAsset xboxSprites = Art.Asset<TMP_SpriteAsset>("xbox_buttons"), ps4Sprites = Art.Asset<TMP_SpriteAsset>("ps4_buttons");

    public static PlatformManager AddPlatformManager() {
        var pm = new GameObject("PlatformManager").AddComponent<PlatformManager>();
        // The order is Xbox sprites at index 0, then PS4 sprites at index 1.
        pm.buttonSprites = new[] { xboxSprites, ps4Sprites };
        return pm;
    }
    static TMP_Text Prompt(string name, Transform parent, string text) {
        var t = Text(name, parent, text);
        // Prompts start on the Xbox sprite asset, so the <sprite name="..."> tags in their text
        // resolve against it.
        t.spriteAsset = xboxSprites;
        return t;
    }

    static void Controllers() {
        AddPlatformManager();
        var canvas = new GameObject("Canvas").transform;
        // A prompt with one action sets controllerAction, while the two-button prompt below fills
        // the controllerActions array in the same order as its sprite tags, A then B.
        Prompt("Select", canvas, "<sprite name=\"A\"> Select").gameObject.AddComponent<PlatformSpecificUI>().controllerAction = PlatformManager.ControllerAction.UIEnter;
        var both = Prompt("Navigate", canvas, "<sprite name=\"A\"> Accept <sprite name=\"B\"> Back").gameObject.AddComponent<PlatformSpecificUI>();
        both.controllerActions = new[] { PlatformManager.ControllerAction.UIEnter, PlatformManager.ControllerAction.UICancel };
    }

    static void GrainAudio() {
        var go = new GameObject("GrainPlayer");
        go.AddComponent<AudioSource>();
        var g = go.AddComponent<AudioGrainPlayer>();
        // A three-second clip is played as grains over one second, with volume falling linearly
        // from 1 to 0 and pitch rising from 1 to 2 across curve time 0 to 1.
        g.grainSource = Art.Clip("Rumble", 3f);
        g.duration = 1f;
        g.volumeCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        g.pitchCurve = AnimationCurve.Linear(0f, 1f, 1f, 2f);
    }

    static void Randomizers() {
        // The trim is a child block one unit above the car, listed as the car's included object.
        var car = Art.Block("Car", null, Vector3.zero);
        var trim = Art.Block("Trim", car.transform, Vector3.up);
        car.AddComponent<MaterialInstancer>().includedObjects = new[] { trim };
        var tree = Art.Block("Tree", null, new Vector3(3, 0, 0), false);
        tree.AddComponent<MeshCollider>();
        var r = tree.AddComponent<MeshRandomizer>();
        // Render meshes and collider meshes are paired by index: 0 Oak, 1 Pine, 2 Palm.
        r.meshes = new[] { Art.Cube("Oak"), Art.Cube("Pine", 2f), Art.Cube("Palm", 3f) };
        r.colliderMeshes = new[] { Art.Cube("OakCollider"), Art.Cube("PineCollider", 2f), Art.Cube("PalmCollider", 3f) };
    }

    /// <summary>
    /// Builds a two-key gradient from a at time 0 to b at time 1, fully opaque at both ends;
    /// evaluating it at 0.5 gives the colour halfway between them.
    /// </summary>
    static Gradient Range(Color a, Color b) {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return g;
    }

    static void Faces() {
        var person = new GameObject("Person");
        person.AddComponent<Animator>();
        var p = person.AddComponent<ProceduralPerson>();
        var head = Art.Child("Head", person.transform);
        var refs = Art.Child("Reference", person.transform);
        p.headBone = head.transform;
        string[] bones = { "Nose", "Brow_L", "Brow_R", "Cheek_L", "Cheek_R" };
        p.boneGroups = new ProceduralPerson.BoneGroup[bones.Length];
        // Each face bone gets a twin under Reference at the same local position, stepped 0.1 along
        // x: Nose at 0, Brow_L at 0.1, and so on to Cheek_R at 0.4.
        for (int i = 0; i < bones.Length; i++) {
            var bone = Art.Child(bones[i], head.transform);
            var rb = Art.Child(bones[i], refs.transform);
            rb.transform.localPosition = bone.transform.localPosition = new Vector3(i * 0.1f, 0.2f, 0.3f);
            p.boneGroups[i] = new ProceduralPerson.BoneGroup {
                bone = bone.transform, refBone = rb.transform,
                scaleRange = new Vector2(0.8f, 1.2f), posRange = new Vector2(-0.05f, 0.05f), rotRange = new Vector2(-10f, 10f)
            };
        }
        p.eyeballs = new[] { Art.Child("EyeLeft", head.transform).transform, Art.Child("EyeRight", head.transform).transform };
        p.skinMat = Art.Material("Skin"); p.lipsMat = Art.Material("Lips"); p.eyesMat = Art.Material("Eyes");
        p.hairMat = Art.Material("Hair"); p.eyelastMat = Art.Material("Eyelash"); p.glassesMat = Art.Material("Glasses");
        Art.Block("Face", head.transform, Vector3.zero, false).GetComponent<MeshRenderer>().sharedMaterial = p.skinMat;
        // Set makes `count` blocks named n0 to n(count-1), each one unit above the head origin,
        // and gives every one of them the hair material, including the eyebrows and beard.
        GameObject[] Set(string n, int count) {
            var a = new GameObject[count];
            for (int i = 0; i < count; i++) {
                a[i] = Art.Block(n + i, head.transform, Vector3.up, false);
                a[i].GetComponent<MeshRenderer>().sharedMaterial = p.hairMat;
            }
            return a;
        }
        p.hair = Set("Hair", 4);
        p.eyebrows = Set("Eyebrows", 2);
        p.facialHair = Set("Beard", 2);
        var glasses = Art.Block("Glasses", head.transform, Vector3.forward, false);
        glasses.GetComponent<MeshRenderer>().sharedMaterial = p.glassesMat;
        p.glasses = glasses.GetComponent<MeshFilter>();
        p.glassesMeshes = new[] { Art.Cube("RoundGlasses"), Art.Cube("SquareGlasses") };
        // Each Range runs from a light colour at 0 to a dark one at 1.
        p.skinRange = Range(new Color(1f, 0.85f, 0.7f), new Color(0.35f, 0.2f, 0.1f));
        p.lipsRange = Range(new Color(0.9f, 0.5f, 0.5f), new Color(0.5f, 0.2f, 0.2f));
        p.eyeRange = Range(new Color(0.3f, 0.5f, 0.9f), new Color(0.3f, 0.2f, 0.1f));
        p.hairRange = Range(new Color(0.95f, 0.85f, 0.5f), new Color(0.05f, 0.05f, 0.05f));
    }
}
