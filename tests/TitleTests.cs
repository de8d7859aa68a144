using System.Linq;
using UnityEngine;
using Xunit;

public class TitleTests : Engine {
    [Fact]
    public void OrganismSandboxBuildsKeepsMutatesAndBends() {
        Load("Organisms");
        Input.TapKey(KeyCode.Space);
        Frames(1);
        var first = GameObject.Find("New Organism");
        Assert.InRange(first.transform.childCount, 5 + 4, 10 + 6);
        var limbs = first.GetComponentsInChildren<CharacterJoint>().Where(j => j.name.StartsWith("Limb")).ToArray();
        Assert.True(limbs.Length >= 4 && limbs.Length % 2 == 0);
        Assert.All(limbs, l => Assert.NotNull(l.GetComponentInChildren<AttachPoint>()));
        Input.TapKey(KeyCode.Return);
        Frames(1);
        Assert.False(first.activeSelf);
        var copy = GameObject.Find("New Organism(Clone)");
        Assert.True(copy.GetComponentsInChildren<CharacterJoint>().Length > first.GetComponentsInChildren<CharacterJoint>(true).Length);
        var bender = copy.GetComponentsInChildren<Joint>().First(j => j.activator == KeyCode.Q);
        Frames(1);
        Quaternion rest = bender.transform.localRotation;
        Input.SetKey(KeyCode.Q, true);
        Frames(20);
        Assert.True(Quaternion.Angle(rest, bender.transform.localRotation) > 20f);
        Input.SetKey(KeyCode.Q, false);
        Input.TapKey(KeyCode.T);
        Frames(2);
        Assert.True(copy == null);
        Assert.NotNull(GameObject.Find("New Organism(Clone)"));
    }
}
