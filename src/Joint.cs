using UnityEngine;

/// <summary>
/// A bendable limb segment of OrganismGenerator's organisms: while its activator key is held it
/// bends about its local X axis toward maxBend, otherwise back toward minBend.
/// </summary>
public class Joint : MonoBehaviour
{
    public KeyCode activator;
    public float minBend;
    public float maxBend;
    /// <summary>Degrees per second.</summary>
    public float bendSpeed = 90f;

    Quaternion restRotation;
    float bend;

    void Start()
    {
        restRotation = transform.localRotation;
        bend = minBend;
    }

    void Update()
    {
        float target = Input.GetKey(activator) ? maxBend : minBend;
        bend = Mathf.MoveTowards(bend, target, bendSpeed * Time.deltaTime);
        transform.localRotation = restRotation * Quaternion.Euler(bend, 0f, 0f);
    }
}
