/*
 * Camera helper. Each LateUpdate it publishes flattened forward and right vectors for movement,
 * taken from the gameplay camera when one exists, and applies a decaying screen-shake offset. It
 * removes the previous frame's shake only if nothing else moved the camera in between. Two
 * coroutines animate field of view around the value read in Awake. Both do nothing when a gameplay
 * manager exists and more than one player is active.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MainCamera : MonoBehaviour
{
    public static MainCamera Instance;

    private Vector3 shakeOffset;
    // Last frame's offset and the position it left; it comes off again unless the camera was placed since.
    private Vector3 appliedOffset;
    private Vector3 shakenPosition;
    public Vector3 cameraForward = Vector3.zero;
    public Vector3 cameraRight = Vector3.zero;
    float defaultFOV;

    Camera c;

    void Awake()
    {
        c = GetComponent<Camera>();
        defaultFOV = c.fieldOfView;
    }

    void OnEnable()
    {
        Instance = this;

        if (c != null)
        {
            c.enabled = true;
        }
    }

    void OnDisable()
    {
        if (c != null)
        {
            c.enabled = false;
        }
    }

    private void LateUpdate()
    {
        Transform baseTransf = transform;

        if (GameplayCamera.Instance != null)
        {
            baseTransf = GameplayCamera.Instance.GetCamera().transform;
        }

        cameraRight = baseTransf.right;
        cameraForward = baseTransf.forward;
        // y is zeroed without renormalising, so a tilted camera gives a shorter vector; e.g.
        // forward (0, -0.5, 0.866) becomes (0, 0, 0.866).
        cameraForward.y = 0;

        if (transform.localPosition == shakenPosition)
        {
            transform.localPosition -= appliedOffset;
        }

        // The direction is randomised each frame while the length decays; at 60 fps the factor is
        // about 0.067, keeping roughly 93% per frame. Unscaled time keeps the decay going when
        // time is slowed.
        shakeOffset = Random.rotation * shakeOffset;
        shakeOffset = Vector3.Lerp(shakeOffset, Vector3.zero, Time.unscaledDeltaTime * 4f);

        transform.localPosition += shakeOffset;
        appliedOffset = shakeOffset;
        shakenPosition = transform.localPosition;
    }

    public void ScreenShake(float magnitude)
    {
        if (SettingsManager.screenShake)
        {
            // Replaces any current shake rather than adding to it; a magnitude of 50 gives an
            // offset of length 0.5.
            shakeOffset = Random.onUnitSphere * (magnitude / 100f);
        }
    }

    /// <summary>
    /// Narrows the view by 10 degrees over inTime and widens it back over outTime; Lerp clamps, so
    /// a timer overshooting 1 still ends exactly on each target.
    /// </summary>
    public IEnumerator PunchIn(float delayTime, float inTime, float outTime)
    {
        if (GameplayManager.Instance != null)
        {
            if (PlayerManager.Instance.GetActivePlayerCount() > 1)
            {
                yield break;
            }
        }

        yield return new WaitForSeconds(delayTime);

        float targetFOV = defaultFOV - 10;
        float timer = 0;

        while (timer < 1)
        {
            timer += Time.deltaTime / inTime;
            c.fieldOfView = Mathf.Lerp(defaultFOV, targetFOV, timer);
            yield return null;
        }

        timer = 0;

        while (timer < 1)
        {
            timer += Time.deltaTime / outTime;
            c.fieldOfView = Mathf.Lerp(targetFOV, defaultFOV, timer);
            yield return null;
        }
    }

    public IEnumerator DynamicTreatment(Rigidbody target)
    {
        if (GameplayManager.Instance != null)
        {
            if (PlayerManager.Instance.GetActivePlayerCount() > 1)
            {
                yield break;
            }
        }

        float timer = 0;
        float minFOV = defaultFOV - 6;
        float maxFOV = defaultFOV;
        float time = 1;
        float change = 0;
        float activeChange = 0;

        while (timer < 1)
        {
            timer += Time.deltaTime / time;

            float velThisFrame = target.velocity.magnitude / 10;

            // The target rises at once but only falls once speed drops below a third of it; e.g.
            // with change at 3, a value of 1.5 keeps 3 while 0.9 replaces it.
            if (velThisFrame > change)
            {
                change = velThisFrame;
            }
            else if(velThisFrame < change / 3)
            {
                change = velThisFrame;
            }

            activeChange = Mathf.Lerp(activeChange, change, Time.deltaTime * 3);
            // Lerp clamps, so speeds of 10 or more give the full 6-degree narrowing.
            c.fieldOfView = Mathf.Lerp(maxFOV, minFOV, activeChange);
            yield return null;
        }

        timer = 0;
        float currentFOV = c.fieldOfView;

        while (timer < 1)
        {
            timer += Time.deltaTime / 0.5f;
            c.fieldOfView = Mathf.Lerp(currentFOV, defaultFOV, timer);
            yield return null;
        }
    }

    public Camera GetCamera()
    {
        return c;
    }
}
