using UnityEngine;

/// <summary>
/// A jointed monster part: which part and group it is, the body it hangs from, its base mass, and
/// the scale and socket rotation that mutation changes and saves keep.
/// </summary>
public class MutablePart : MonoBehaviour
{
    [System.Serializable]
    public class PartData
    {
        public string name;
        public MonsterData.SavedVector3 rotation;
        public MonsterData.SavedVector3 scale;
    }

    public Rigidbody defaultConnection;
    public Mutator.BodyPart bodyPart;
    public Mutator.PartGroup partGroup;
    public float baseMass = 1f;

    /// <summary>Last mutated or loaded local scale.</summary>
    public Vector3 scale;
    /// <summary>Local euler angles of the socket this part sits on (the child of defaultConnection named like it).</summary>
    public Vector3 rotation;
    /// <summary>The socket's local rotation when configured; mutation keeps drift from it within bounds.</summary>
    public Quaternion startingLocalRotation;

    /// <summary>Records the starting scale and socket pose.</summary>
    public void Configure()
    {
        scale = transform.localScale;
        Transform socket = defaultConnection != null ? defaultConnection.transform.Find(name) : null;
        Transform posed = socket != null ? socket : transform;
        startingLocalRotation = posed.localRotation;
        rotation = posed.localEulerAngles;
    }

    /// <summary>Gives this part the monster's own copies of its body part's render and collider meshes.</summary>
    public void GetMeshToAssign()
    {
        Mutator mutator = GetComponentInParent<Mutator>();
        GetComponentInChildren<MeshFilter>(true).sharedMesh = mutator.meshInstances[(int)bodyPart];
        MeshCollider meshCollider = GetComponentInChildren<MeshCollider>(true);
        if (meshCollider != null)
        {
            meshCollider.sharedMesh = mutator.meshColliderInstances[(int)bodyPart];
        }
    }

    public PartData MakeSaveablePartData()
    {
        PartData data = new PartData();
        data.name = name;
        data.rotation = Utilities.SavedVector3FromVector3(rotation);
        data.scale = Utilities.SavedVector3FromVector3(transform.localScale);
        return data;
    }

    /// <summary>Applies the saved scale now; the rotation is put on the socket by Mutator.MutateFromData.</summary>
    public void LoadPartData(PartData data)
    {
        rotation = Utilities.Vector3FromSavedVector3(data.rotation);
        scale = Utilities.Vector3FromSavedVector3(data.scale);
        transform.localScale = scale;
    }
}
