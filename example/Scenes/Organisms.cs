/*
 * Builds the organism sandbox scene: an OrganismGenerator on the Default layer with two prefabs.
 * The body prefab is a tagged cube with a box collider, a Rigidbody and a BodyNode child one unit
 * along z. The limb prefab is a Rigidbody root plus a Segment child, with an AttachPoint child one
 * unit along z.
 */
using UnityEngine;

/// <summary>The organism sandbox: OrganismGenerator with its body and limb prefabs.</summary>
public static partial class Scenes {
    static void Organisms() {
        var gen = new GameObject("OrganismGenerator").AddComponent<OrganismGenerator>();
        gen.organismLayer = LayerMask.GetMask("Default");
        gen.basicBody = Host.NewPrefab("Body", go => {
            go.tag = "Body";
            go.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Body");
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>();
            Art.Child("BodyNode", go.transform).transform.localPosition = new Vector3(0, 0, 1);
        });
        gen.basicLimb = Host.NewPrefab("Limb", go => {
            go.tag = "Limb";
            go.AddComponent<Rigidbody>();
            var joint = go.AddComponent<CharacterJoint>();
            go.AddComponent<Joint>();
            var segment = Art.Block("Segment", go.transform, new Vector3(0, 0, 0.5f));
            segment.AddComponent<Joint>();
            // The root's CharacterJoint targets the Segment's own Rigidbody, so the limb root and
            // its segment move as one jointed pair.
            joint.connectedBody = segment.AddComponent<Rigidbody>();
            Art.Child("AttachPoint", go.transform).AddComponent<AttachPoint>().transform.localPosition = new Vector3(0, 0, 1);
        });
    }
}
