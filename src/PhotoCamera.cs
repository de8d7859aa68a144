/*
 * Free-flying photo camera driven by player one's input while photo mode is active. EnterPhotoMode
 * copies the main camera's position, rotation and field of view and enables this camera.
 * ExitPhotoMode disables it and restores the default culling mask. Each frame in photo mode,
 * sticks and shoulder buttons move, turn, roll and dolly the camera, and other buttons change
 * filters, shift the time of day, zoom and toggle the titan-only view. Pressing 1 saves a
 * screenshot at any time, and the notification follows one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using TMPro;

public class PhotoCamera : MonoBehaviour {

    public LayerMask defaultLayerMask;
    public LayerMask titanIsolationMask;

    [Serializable]
	public class PostFilter {
		public Shader shader;
	}

	public static PhotoCamera Instance;

    public bool photoModeActive;
	public PostFilter[] postFilters;

	public CustomPostEffects postEffects;

	int currentFilterIndex = 0;
	/// <summary>
	/// Signed forward speed, built up while a shoulder button is held, kept within plus or minus
	/// dollyMax, and reset to 0 on release.
	/// </summary>
	float dollySpeed = 0;

	bool trailerCapture = false;

    /// <summary>
    /// Set on capture and cleared by the next Update. The notification therefore starts after the
    /// frame that the screenshot captures.
    /// </summary>
    bool showNotificationNextFrame;

	/// <summary>
	/// Degrees per second at full stick, and units per second at full stick.
	/// </summary>
	float turnSpeed = 45;
	float moveSpeed = 5;

	float dollyMax = 1;

    int currentVisibilityMode = 0; //0 = default, 1 = show titan only

	Camera cam;

	void Awake () {
		Instance = this;
		cam = GetComponent<Camera> ();
		// Falls back to a child component when none is assigned.
		if(postEffects == null) {
			postEffects = GetComponentInChildren<CustomPostEffects>();
		}
	}

	IEnumerator Start () 
	{
        // Waits one frame so that VisualManager.Instance and its filters can be read. It then
        // restores the saved filter and tweak from SettingsManager.
        yield return null;
        postFilters = VisualManager.Instance.postFilters;
		SetFilter (SettingsManager.filterIndex);
		SetTweak (SettingsManager.filterTweak);
	}

	public void EnterPhotoMode() {
		photoModeActive = true;
		cam.enabled = true;
        // Starts from the view that was in play.
        transform.position = MainCamera.Instance.transform.position;
        transform.rotation = MainCamera.Instance.transform.rotation;
        cam.fieldOfView = MainCamera.Instance.GetCamera().fieldOfView;
    }

    public void ExitPhotoMode() {
        photoModeActive = false;
        cam.enabled = false;
        currentVisibilityMode = 0;
        cam.cullingMask = defaultLayerMask;
    }

	void Update () 
    {
        if (showNotificationNextFrame) {
            showNotificationNextFrame = false;
            if (NotificationManager.Instance) {
                NotificationManager.Instance.NewBasicNotification("SCREENSHOT SAVED", NotificationManager.NotificationType.Success);
            }
        }

        if (photoModeActive) {
            Vector3 translation = Vector3.zero;
            
            float vert = PlayerManager.Instance.PlayerOne().GetAxis("UI_LeftStickVertical");
            float hori = PlayerManager.Instance.PlayerOne().GetAxis("UI_LeftStickHorizontal");
            float rh = PlayerManager.Instance.PlayerOne().GetAxis("UI_RightStickHorizontal");
            float rv = PlayerManager.Instance.PlayerOne().GetAxis("UI_RightStickVertical");
            float rollSpeed = 0;
            if (PlayerManager.Instance.PlayerOne().GetButton("UI_RightShoulderRear")) {
                rollSpeed = -1;
            }
            else if(PlayerManager.Instance.PlayerOne().GetButton("UI_LeftShoulderRear")) {            
                rollSpeed = 1;
            } 

            // Unscaled time keeps the camera moving at the same rate whatever Time.timeScale is.
            float deltaTime = Time.unscaledDeltaTime;

            // The left stick moves along the camera's up and right axes only; forward motion comes
            // from the dolly alone.
            translation = (transform.up * vert * deltaTime * moveSpeed) + (transform.right * hori * deltaTime * moveSpeed);
            // The right stick pitches (vertical inverted) and yaws, and the rear shoulders roll.
            // Holding rh = 1 for 0.5 s yaws 1 × 0.5 × 45 = 22.5 degrees.
            transform.localRotation *= Quaternion.Euler(new Vector3(-rv*1f, rh*1f, rollSpeed) * deltaTime * turnSpeed);
            
            if (PlayerManager.Instance.PlayerOne().GetButton("UI_RightShoulder")) {
                // Speed rises by 1 per second, so it reaches dollyMax = 1 after a second of
                // holding. Forward movement then peaks at 1 × moveSpeed = 5 units per second.
                // Switching shoulders ramps the speed back through zero.
                dollySpeed += deltaTime;
                dollySpeed = Mathf.Clamp(dollySpeed, -dollyMax, dollyMax);
                translation += transform.forward * deltaTime * dollySpeed * moveSpeed;
            }
            else if (PlayerManager.Instance.PlayerOne().GetButton("UI_LeftShoulder")) {
                dollySpeed -= deltaTime;
                dollySpeed = Mathf.Clamp(dollySpeed, -dollyMax, dollyMax);
                translation += transform.forward * deltaTime * dollySpeed * moveSpeed;
            }
            else {
                dollySpeed = 0;
            }

            if (PlayerManager.Instance.PlayerOne().GetButtonDown("UIExtra2")) {
                ToggleVisibilityMode();
            }
            // With UIEnter held, left and right tweak the filter continuously. With UIExtra1 held,
            // each press shifts the time by one step. Otherwise each press cycles the filter.
            if (PlayerManager.Instance.PlayerOne().GetButton("UIEnter")) {
                if (PlayerManager.Instance.PlayerOne().GetButton("UI_Left")) {
                    TweakFilter(-Time.unscaledDeltaTime);
                }

                else if(PlayerManager.Instance.PlayerOne().GetButton("UI_Right")) {
                    TweakFilter(Time.unscaledDeltaTime);
                }
            }
            else if (PlayerManager.Instance.PlayerOne().GetButton("UIExtra1")) {
                if (PlayerManager.Instance.PlayerOne().GetButtonDown("UI_Left")) {
                    EnvironmentManager.Instance.AdjustTime(-1);
                }
                else if (PlayerManager.Instance.PlayerOne().GetButtonDown("UI_Right")) {
                    EnvironmentManager.Instance.AdjustTime(1);
                }
            }
            else {
                if (PlayerManager.Instance.PlayerOne().GetButtonDown("UI_Left")) {
                    ChangeFilter(-1);
                }
                else if (PlayerManager.Instance.PlayerOne().GetButtonDown("UI_Right")) {
                    ChangeFilter(1);
                }
            }
            
            if (PlayerManager.Instance.PlayerOne().GetButton("UI_Up")) {
                // The field of view changes 10 degrees per second and is then clamped to 10 to 75.
                cam.fieldOfView -= deltaTime * 10f;
            }
            else if (PlayerManager.Instance.PlayerOne().GetButton("UI_Down")) {
                cam.fieldOfView += deltaTime * 10f;
            }
            cam.fieldOfView = Mathf.Clamp(cam.fieldOfView, 10, 75);

            transform.position += translation;
            Vector3 newPos = transform.position;
            // Only height is bounded, between 0.5 and 19; horizontal movement is free.
            newPos.y = Mathf.Clamp(newPos.y, 0.5f, 19);
            transform.position = newPos;
		}
		// Outside the photo-mode check, so a capture works in any mode.
		if (Input.GetKeyDown (KeyCode.Alpha1)) 
        {
			// Slashes are replaced because they cannot appear in a file name. The file-time value
			// adds a 100-nanosecond tick count that separates captures made on the same day.
			string dateTime = DateTime.Now.ToShortDateString ();

			dateTime = dateTime.Replace ("/", "-");
			string time = System.DateTime.Now.ToFileTime ().ToString ();

			// A scale factor of 1 saves at screen resolution.
			ScreenCapture.CaptureScreenshot(Utilities.GetScreenshotSavePath() + "/TTT_Capture" + dateTime + "_" + time + ".png", 1);
			showNotificationNextFrame = true;
		}
	}

	public void TweakFilter(float amount) {
		postEffects.TweakFilter (amount);
	}

	public void SetTweak(float amount) {
		postEffects.SetTweak (amount);
	}

	public void ChangeFilter(int direction) {
		currentFilterIndex += direction;
		currentFilterIndex = Utilities.ModInt (currentFilterIndex, postFilters.Length);
		postEffects.ChangeShader (postFilters [currentFilterIndex]);
	}

	public void SetFilter(float filterIndex) {
		// Truncates toward zero, so a stored 2.7 selects index 2 before the ModInt step.
		currentFilterIndex = (int)filterIndex;
		currentFilterIndex = Utilities.ModInt (currentFilterIndex, postFilters.Length);
		postEffects.ChangeShader (postFilters [currentFilterIndex]);
	}

    /// <summary>
    /// Alternates 0, 1, 0. Mode 1 uses the titan isolation mask, and any other value uses the
    /// default mask.
    /// </summary>
    public void ToggleVisibilityMode() {
        currentVisibilityMode++;
        currentVisibilityMode %= 2;
        switch (currentVisibilityMode) {
            default:
                cam.cullingMask = defaultLayerMask;
                break;
            case 1:
                cam.cullingMask = titanIsolationMask;
                break;
        }
    }
}
