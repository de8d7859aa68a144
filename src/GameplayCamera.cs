/*
 * Runs a third-person follow camera whose parent pivot tracks one live player torso, or the
 * midpoint of the first two, and a separate cinematic camera. GetTargets gathers targets lazily
 * and, once, sizes the follow offset and height limits from the first player's bounds. It also
 * fills head, hips and monsterHeight, which Update and RepositionCinemaCamera read, so targets
 * must be found before either runs. Each frame Update moves and turns the pivot, then applies
 * stick input and the AutoFollow or FirstPerson setting. In cinema mode, player two can steer the
 * cinema camera, or it repositions itself around the head.
 */
using UnityEngine;
using Rewired;

public class GameplayCamera : MonoBehaviour {
    /// <summary>
    /// Set in Awake, so the most recently awakened camera is the one other code reaches.
    /// </summary>
    public static GameplayCamera Instance = null;

	public Transform[] targets = null;

    private Transform head;
    private Transform hips;

 	public Transform parent;

	private Camera cam;

	public Camera cinemaCamera;

	private Vector3 refVel = Vector3.zero;

    private float smoothTime = 0.5f;
    /// <summary>
    /// Scaled by the first player's size in GetTargets before it becomes followDistance.
    /// </summary>
    private Vector3 defaultFollowDistance = new Vector3(0, 10, -16);
    private Vector3 followDistance;
    /// <summary>
    /// Limits on followDistance.y; both stay zero until GetTargets computes them from bounds.
    /// </summary>
    private float followPushMin = 0;
    private float followPushMax = 0;
    private float turnSpeed = 45.0f;
    private float moveSpeed = 5.0f;

    private bool cinemaMode = false;
    public bool manualOverride = false;

	/// <summary>
	/// The first player's bounds height; it scales the cinema camera's orbit radius and aim point.
	/// </summary>
	private float monsterHeight = 0;
	private bool boundsSet = false;

	/// <summary>
	/// Manual cinema speeds that build up at half a unit per second while input is held and drop to
	/// zero on release.
	/// </summary>
	private float dollySpeed = 0.0f;
	private float dollyMax = 1.0f;
	private float rotSpeed = 0.0f;
	private float panSpeed = 0.0f;

    void Awake(){
        Instance = this;
    }

    void Start () {
 		parent = transform.parent;
 		cam = GetComponent<Camera> ();
    }

    /// <summary>
    /// Places the rig at once without smoothing, starting from the lowest allowed height.
    /// </summary>
    public void SnapToTarget()
    {
        GetTargets();

        followDistance.y = followPushMin;

        if (targets.Length == 1)
        {
            transform.parent.position = targets[0].position;
            Vector3 f = targets[0].forward;
            f.y = 0;
            // The pivot takes the target's facing flattened onto the ground, so the camera starts
            // behind it.
            transform.parent.forward = f;

            transform.LookAt(targets[0]);
            transform.localPosition = followDistance;
        }
        else if (targets.Length > 1)
        {
            Vector3 focusPoint = Vector3.Lerp(targets[0].position, targets[1].position, 0.5f);
            float targetPointDist = Vector3.Distance(targets[0].position, targets[1].position);
            // The offset grows by a tenth per unit of separation: targets 5 apart turn (0,10,-16)
            // into (0,15,-24).
            Vector3 fd = followDistance + (followDistance * targetPointDist / 10.0f);
            Vector3 f = targets[0].forward;
            f.y = 0;
            transform.parent.forward = f;
            transform.LookAt(focusPoint);
            transform.parent.position = focusPoint;
            transform.localPosition = fd;
        }
    }

    void GetTargets()
    {
        // Rebuilds only when the list is empty, so existing targets persist until ResetTargets
        // clears them.
        if (targets == null || targets.Length == 0)
        {
			PlayerController [] players = FindObjectsOfType<PlayerController>();
            int k = 0;
			// The first pass counts live players so the array can be sized before the second pass
			// fills it.
			for(int i=0; i<players.Length; i++){
				if(players[i].IsAlive){
                    k++;
				}
			}

            if (k > 0)
            {
                targets = new Transform[k];
                int j = 0;
                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i].IsAlive)
                    {
                        targets[j] = players[i].transform.Find("Torso");
                        j++;
                    }
                }

                // Head and hips are looked up beside the first torso, under the same parent.
                head = targets[0].parent.transform.Find("Head");
                hips = targets[0].parent.transform.Find("Hips");

                if (!boundsSet)
                {
                    // Sizing uses the first player found and runs only once per camera.
                    Bounds b = players[0].GetComponent<Mutator>().UpdateBounds();
                    float s = Mathf.Max(b.size.y, b.size.z);
                    s = Mathf.Max(s, b.size.x);
                    monsterHeight = b.size.y;

                    // A largest dimension of 5 keeps (0,10,-16); a size of 10 doubles it to
                    // (0,20,-32).
                    followDistance = defaultFollowDistance * s / 5.0f;
                    transform.localPosition = followDistance;

                    // With y = 20 and a torso at height 4 this gives clamp(10, 2, 20) = 10, so the
                    // height range is 10 to 25.
                    followPushMin = Mathf.Clamp(followDistance.y - 10, targets[0].position.y / 2.0f, followDistance.y);
                    followPushMax = followDistance.y + 5;

                    boundsSet = true;
                }
            }
        }
    }

	public void ResetTargets()
	{
		// Only a multi-target list is cleared, so a single surviving target is kept; a list already
		// cleared (a second death in the same frame) stays cleared.
		if (targets != null && targets.Length > 1)
        {
			targets = null;
        }
	}
	
	void Update () {
		// Skipped while paused, but cinema mode keeps running so it can be used on a paused game.
		if (Time.timeScale == 0 && !cinemaMode)
			return;

        GetTargets();
        if (targets == null || targets.Length == 0)
            return;

        float t = Time.deltaTime;

        // Both players' axes are summed, so either can steer and the total can exceed 1.
        float horiz = PlayerManager.Instance.PlayerOne().GetAxis("waxis") + PlayerManager.Instance.PlayerTwo().GetAxis("waxis");
		float vert = PlayerManager.Instance.PlayerOne().GetAxis("zaxis") + PlayerManager.Instance.PlayerTwo().GetAxis("zaxis");
		horiz *= (SettingsManager.invertCameraHorizontal ? -1 : 1);
		vert *= (SettingsManager.invertCameraVertical? -1 : 1);

		// A 0.3 dead zone; beyond it the height changes by up to 5 units per second within the
		// push limits.
		if(Mathf.Abs(vert) > 0.3f) {
			followDistance.y += vert * t * 5.0f;
			followDistance.y = Mathf.Clamp(followDistance.y, followPushMin, followPushMax);
        }

		if(targets.Length == 1) {
            // using look at ensures we have a good base rotation to lerp toward
            Quaternion startRot = transform.rotation;
            transform.LookAt(targets[0]);
            Quaternion endRot = transform.rotation;
            transform.parent.position = Vector3.SmoothDamp(transform.parent.position, targets[0].position, ref refVel, smoothTime);
            // A lerp factor of t*10, about 0.17 per frame at 60 fps, eases toward the look-at
            // rotation.
            transform.rotation = Quaternion.Lerp(startRot, endRot, t * 10);
            transform.localPosition = followDistance;
		}
		else if(targets.Length > 1){

			Vector3 focusPoint = Vector3.Lerp(targets[0].position, targets[1].position, 0.5f);
			float targetPointDist = Vector3.Distance(targets[0].position, targets[1].position);
			Vector3 fd = followDistance + (followDistance * targetPointDist / 10.0f);

            Quaternion startRot = transform.rotation;
            transform.LookAt(focusPoint);
            Quaternion endRot = transform.rotation;
            transform.parent.position = Vector3.SmoothDamp(transform.parent.position, focusPoint, ref refVel, smoothTime);
            // The two-target view turns more slowly, at t*4.
            transform.rotation = Quaternion.Lerp(startRot, endRot, t * 4);
            transform.localPosition = fd;
		}

		if(Mathf.Abs(horiz) > 0.3f){
			// Yaws the pivot around world up by up to 90 degrees per second, opposite to the axis
			// sign.
			parent.RotateAround(parent.position, Vector3.up, 90.0f * t * -horiz);
		}

		float up = 30;
		float down = -20;
		Vector3 rot = parent.localEulerAngles;
		// Euler angles come back in 0 to 360, so 350 is mapped to -10 before clamping pitch to -20
		// to 30.
		if(rot.x > 180){
			rot.x -= 360;
		}
		rot.x = Mathf.Clamp(rot.x, down, up);

		parent.localEulerAngles = rot;

        if (SettingsManager.cameraMode == SettingsManager.GameplayCameraMode.AutoFollow)
        {
            // AutoFollow slowly swings the pivot behind the first target's flat facing.
            Vector3 f = targets[0].forward;
            f.y = 0;
            f.Normalize();

            Quaternion startRot = parent.rotation;
            parent.forward = f;
            Quaternion endRot = parent.rotation;
            parent.rotation = Quaternion.Lerp(startRot, endRot, t * 0.5f);
        }

        if (SettingsManager.cameraMode == SettingsManager.GameplayCameraMode.FirstPerson)
        {
            // First person overrides the placement made earlier in this frame, putting the camera
            // at the head looking forward and down.
            cam.fieldOfView = 60;
            transform.position = head.position;
            Vector3 f = head.forward;
            f.y = -0.5f;
            f.Normalize();
            transform.forward = f;
        }

        // The cinema toggle answers only player one, and only in a running mission that is not
        // over.
        if (PlayerManager.Instance.PlayerOne().GetButtonDown("Game_CinemaCamera") && !GameplayManager.Instance.gameover && GameplayManager.Instance.IsMissionStarted())
        {
			ActivateCinemaCamera(!cinemaMode);
        }

        if (cinemaMode)
        {
            if (manualOverride)
            {
				Vector3 pos = Vector3.zero;
				float aY = PlayerManager.Instance.PlayerTwo().GetAxis("UI_LeftStickVertical");
				float aX = PlayerManager.Instance.PlayerTwo().GetAxis("UI_LeftStickHorizontal");
				float aRX = PlayerManager.Instance.PlayerTwo().GetAxis("UI_RightStickHorizontal");
				float aRY = PlayerManager.Instance.PlayerTwo().GetAxis("UI_RightStickVertical");

				// Panning speed ramps from 0 to 1 over two seconds of held left-stick input.
				if (Mathf.Abs(aY) > 0.1f || Mathf.Abs(aX) > 0.1f)
				{
					panSpeed += t / 2.0f;
					panSpeed = Mathf.Clamp(panSpeed, 0, 1);
				}
				else
				{
					panSpeed = 0;
				}

                float roll = 0f;
				pos = cinemaCamera.transform.up * aY * t * moveSpeed * panSpeed + cinemaCamera.transform.right * aX * t * moveSpeed * panSpeed;
				// The rear shoulder buttons roll the camera, ramping the same way.
				if(PlayerManager.Instance.PlayerTwo().GetButton("UI_RightShoulderRear"))
				{
					rotSpeed += t / 2.0f;
					rotSpeed = Mathf.Clamp(rotSpeed, 0, 1);
					roll = -1f * rotSpeed;
				}
                else if (PlayerManager.Instance.PlayerTwo().GetButton("UI_LeftShoulderRear"))
                {
                    rotSpeed += t / 2.0f;
                    rotSpeed = Mathf.Clamp(rotSpeed, 0, 1);
                    roll = 1f * rotSpeed;
                }
				else
				{
					rotSpeed = 0f;
				}

				// The dolly speed is signed and not reset when switching shoulders, so reversing
				// slows down before moving back.
				if (PlayerManager.Instance.PlayerTwo().GetButton("UI_RightShoulder"))
				{
					dollySpeed += t / 2.0f;
					dollySpeed = Mathf.Clamp(dollySpeed, -dollyMax, dollyMax);
					pos += cinemaCamera.transform.forward * t * dollySpeed * moveSpeed;
				}
				else if (PlayerManager.Instance.PlayerTwo().GetButton("UI_LeftShoulder"))
				{
					dollySpeed -= t / 2.0f;
					dollySpeed = Mathf.Clamp(dollySpeed, -dollyMax, dollyMax);
					pos += cinemaCamera.transform.forward * t * dollySpeed * moveSpeed;
				}
				else
				{
					dollySpeed = 0f;
				}

				if (PlayerManager.Instance.PlayerTwo().GetButton("UI_Up"))
				{
					// Field of view changes by 10 degrees per second and is held between 10 and
					// 75.
					cinemaCamera.fieldOfView -= t * 10;
				}
				else if (PlayerManager.Instance.PlayerTwo().GetButton("UI_Down"))
				{
					cinemaCamera.fieldOfView += t * 10;
				}

				cinemaCamera.fieldOfView = Mathf.Clamp(cinemaCamera.fieldOfView, 10, 75);

				// Right stick and roll rotate in local space at up to 45 degrees per second.
				cinemaCamera.transform.localRotation *= Quaternion.Euler(new Vector3(-aRY * 1f, aRX * 1f, roll) * t * turnSpeed);
				cinemaCamera.transform.position += pos;

				Vector3 camPos = cinemaCamera.transform.position;
				// Keeps the free camera between heights 0.5 and 19.
				camPos.y = Mathf.Clamp(camPos.y, 0.5f, 19);
                cinemaCamera.transform.position = camPos;
            }
            else
            {
                // check if head is getting off screen, reposition
                Vector3 screenPos = cinemaCamera.WorldToViewportPoint(head.position);
                // Outside the central 60 percent of the view counts as leaving the screen.
                if (screenPos.x < 0.2f || screenPos.x > 0.8f || screenPos.y < 0.2f || screenPos.y > 0.8f)
                {
                    RepositionCinemaCamera();
                }
				// Unscaled time keeps the slow zoom going while paused; from 30 it reaches 20
				// after about ten seconds and repositions.
				cinemaCamera.fieldOfView -= Time.unscaledDeltaTime;
				if(cinemaCamera.fieldOfView < 20){
					RepositionCinemaCamera();
				}

                // Any player-two button hands control to manual mode until the next toggle.
                if (PlayerManager.Instance.PlayerTwo().GetAnyButtonDown())
                {
					manualOverride = true;
                }
            }
        }
	}

    /// <summary>
    /// Picks a random point on a circle around the head and aims the cinema camera back at the
    /// body.
    /// </summary>
    void RepositionCinemaCamera()
    {
		cinemaCamera.fieldOfView = 30;

        Vector2 circleOffset2d = Random.insideUnitCircle.normalized;
        // The integer Random.Range gives 10 to 15, scaled by monsterHeight/2.5.
        float radius = Random.Range(10, 16) * (monsterHeight / 2.5f);
        Vector3 circleOffset = head.transform.position + new Vector3(circleOffset2d.x, 0, circleOffset2d.y) * radius;
        circleOffset.y = 20;
        RaycastHit hit;
        // Casts down from height 20 to find ground; on a hit the camera sits radius/20 above it,
        // or else stays at 20.
        if (Physics.Raycast(circleOffset, Vector3.down, out hit))
        {
            Vector3 pos = hit.point;
            pos.y = Mathf.Clamp(pos.y, 1.0f, 100);
            circleOffset = pos + Vector3.up * radius / 20;
        }
        cinemaCamera.transform.position = circleOffset;

        // Aims a quarter of the monster's height below the hips.
        cinemaCamera.transform.LookAt(hips.position + Vector3.down * monsterHeight / 4);

        // Adds a small random roll of -5 to 4 whole degrees.
        cinemaCamera.transform.Rotate(Vector3.forward, Random.Range(-5, 5));
    }

    public void ActivateCinemaCamera(bool activate)
    {
        if (activate)
        {
            // The "Rain" child moves to whichever camera becomes active, keeping the same local
            // offset.
            Transform rain = cam.transform.Find("Rain");
            if (rain != null)
            {
                rain.transform.parent = cinemaCamera.transform;
                rain.transform.localPosition = new Vector3(0, 5, 5);
            }
        }
        else
        {
            Transform rain = cinemaCamera.transform.Find("Rain");
            if (rain != null)
            {
                rain.transform.parent = cam.transform;
                rain.transform.localPosition = new Vector3(0, 5, 5);
            }
        }

		// Each toggle returns to automatic mode and hides the HUD while cinema mode is on.
		manualOverride = false;
        cinemaMode = activate;
        GameplayManager.Instance.ToggleHUDVisibility(!cinemaMode);

        cinemaCamera.GetComponent<MainCamera>().enabled = cinemaMode;
		cam.GetComponent<MainCamera>().enabled = !cinemaMode;
        // Repositioning runs on both activation and deactivation.
        RepositionCinemaCamera();
    }

    public void AdjustCameraHeight (float amount)
    {
        // Uses the same height limits as the stick input in Update.
        followDistance.y += amount;
        followDistance.y = Mathf.Clamp(followDistance.y, followPushMin, followPushMax);
    }

    public Camera GetCamera()
    {
        // Returns whichever camera is currently showing.
        return cinemaMode ? cinemaCamera : cam;
    }
}
