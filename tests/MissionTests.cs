using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using Xunit;

public class MissionTests : Engine {
    [Fact]
    public void Loads() {
        Load("Mission");
        Frames(10);
    }
}
