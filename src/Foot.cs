/*
 * Drives one leg of a physics-based body through forces on this foot's rigidbody. StepUp lifts the
 * foot forward, ForceDown and Down press it, and Kick swings it; StepUp and Kick also press
 * otherFoot down. Ground landings produce debris, footprints, camera shake and, with the shockwave
 * upgrade, a radial blast; all landings play stomp audio and rumble. UpdateForMutation sets
 * footMassInfluence, which scales every force, and monsterScale, which StepUp divides by, so it
 * must run after the body changes. A severed foot ignores collisions and movement calls.
 */
using UnityEngine;

public class Foot : MonoBehaviour
{
    Rigidbody r;
    CharacterJoint j;
    public Foot otherFoot;

    public float stepForce;
    public MonsterHand.DigitConfiguration[] digitConfigs;
    /// <summary>
    /// Guards ConfigureDigits so toes are spawned once until ResetDigits clears it or a refresh is
    /// requested.
    /// </summary>
    bool digitsConfigured;

    public Transform body;
    public Rigidbody hips;
    public Vector3 hipsStartingForward;

    public bool availableForStep;
    public bool waitingForOtherFoot;

    public float footMassInfluence;
    bool useShockwave;
    public LayerMask shockwaveLayers;

    public KeyCode activator;

    public float monsterScale;
    public bool severed;
    /// <summary>
    /// While true, the next StepUp adds a one-time upward velocity change of 2. ForceDown and Down
    /// set it again.
    /// </summary>
    bool initLift = true;

    ParticleSystem footstepDebris;

    PlayerController pc;
    AudioSource a;

    void Awake()
    {
        r = GetComponent<Rigidbody>();
        j = GetComponent<CharacterJoint>();
        a = gameObject.AddComponent<AudioSource>();
        pc = GetComponentInParent<PlayerController>();
        footstepDebris = GetComponentInChildren<ParticleSystem>();
    }

    private void Start()
    {
        useShockwave = GetComponentInParent<MonsterData>().HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_shockwave);
    }


    private void OnCollisionEnter(Collision collision)
    {
        if(severed == true)
        {
            return;
        }

        // Landings before the mission starts, or at any time while a LabSpawner exists, produce no
        // effects.
        if (GameplayManager.Instance != null)
        {
            if (GameplayManager.Instance.IsMissionStarted() == false)
            {
                return;
            }
        }

        if(LabSpawner.Instance != null)
        {
            return;
        }

        string layerName = LayerMask.LayerToName(collision.gameObject.layer);
        // Debris, footprints, shake and shockwave apply only to the Ground and Terrain layers; the
        // stomp sound and rumble below run for any collision.
        if(layerName=="Ground" || layerName=="Terrain")
        {
            if(collision.relativeVelocity.y > 2f)
            {
                if (footstepDebris.isPlaying == false)
                {
                    AudioManager.Instance.PlaySound(AudioManager.SoundType.FootstepCrunches, transform.position, 0.5f);
                    footstepDebris.Play();
                }
                if (FootPrinter.Instance)
                {
                    FootPrinter.Instance.MakeFootprint(transform.position, transform.forward);
                }
            }

            // Shake strength is the raw vertical relative speed, with no threshold.
            MainCamera.Instance.ScreenShake(collision.relativeVelocity.y);

            if(useShockwave == true)
            {
                if(collision.relativeVelocity.y > 5f)
                {
                    MakeShockwave(collision.relativeVelocity.y);
                }
            }
        }

        // Volume is vertical relative speed over 5, so a landing at 2.5 plays at 0.5. A louder
        // landing replaces a quieter one still playing.
        float vol = collision.relativeVelocity.y/5f;

        if (!a.isPlaying || vol > a.volume)
        {
            a.clip = AudioManager.Instance.footstomps[Random.Range(0, AudioManager.Instance.footstomps.Length)];
            a.volume = vol;
            a.Play();
        }

        // The name decides the rumble side: a name containing Left drives the first value, any
        // other name the second.
        if(gameObject.name.Contains("Left"))
        {
            pc.Rumble(vol, 0f, 0.25f);
        }
        else
        {
            pc.Rumble(0f, vol, 0.25f);
        }
    }

    void MakeShockwave(float impactForce)
    {
        // The shockwave radius is impact speed over 4, e.g. 8 gives 2. The same value scales the
        // particle effect.
        float scale = impactForce/4f;

        AudioManager.Instance.PlaySound(AudioManager.SoundType.Shockwave, transform.position, 0.65f);

        ParticleSystem shockwave = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.Shockwave);
        if (shockwave != null)
        {
            shockwave.transform.position = transform.position;
            shockwave.transform.localScale = Vector3.one * scale;
            shockwave.Play();
        }

        Collider[] hitColliders = Physics.OverlapSphere(transform.position, scale, shockwaveLayers);

        for(int i=0; i<hitColliders.Length; i++)
        {
            // Rigidbodies are looked up on parents, but Destructible only on the collider itself.
            // Each overlapping collider applies an explosion force of 10 × impact speed.
            Rigidbody r = hitColliders[i].GetComponentInParent<Rigidbody>();
            if(r)
            {
                r.AddExplosionForce(impactForce * 10f, transform.position, scale);
            }

            Destructible d = hitColliders[i].GetComponent<Destructible>();
            if(d)
            {
                d.ProcessHit(impactForce);
            }
        }
    }

    public void UpdateForMutation()
    {
        // Total body mass over 5 becomes the multiplier for every foot force.
        footMassInfluence = GetComponentInParent<Mutator>().totalMass/5f;
        useShockwave = GetComponentInParent<MonsterData>().HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_shockwave);

        // The foot spacing measured here is the reference that StepUp's spacing ratio compares
        // against.
        monsterScale = Vector3.Distance(transform.position, otherFoot.transform.position);
    }

    public void StepUp(Vector3 forward)
    {
        if(severed == true)
        {
            return;
        }

        if (initLift)
        {
            initLift = false;
            r.AddForce(Vector3.up * 2, ForceMode.VelocityChange);
        }
        
        // Every step presses the other foot down first.
        otherFoot.ForceDown();

        Vector3 awayFromOtherFoot = (transform.position - otherFoot.transform.position).normalized;

        float distance = Vector3.Distance(transform.position, otherFoot.transform.position);

        // The spacing is clamped to 0.1–5 and divided by monsterScale, giving about 1 at the
        // measured spacing. The sideways term divides by this, so feet at half that spacing push
        // apart twice as hard.
        float scalingFactor = Mathf.Clamp(distance, 0.1f, 5f);
        scalingFactor /= monsterScale;

        // VelocityChange ignores mass, so dividing by r.mass makes a heavier foot gain less speed
        // for the same footMassInfluence.
        r.AddForce((Vector3.up * 0.75f + forward*1.75f + (awayFromOtherFoot*0.75f)/scalingFactor) * 0.14f * footMassInfluence/r.mass, ForceMode.VelocityChange);
    }

    public void ForceDown(bool reset = false)
    {
        if(severed == true)
        {
            return;
        }

        initLift = true;

        Vector3 vel = r.velocity;
        // Normalising before zeroing y keeps only the horizontal part of the unit direction. The
        // drag term is therefore at most footMassInfluence / 3 and shrinks when the foot moves
        // mostly vertically.
        vel.Normalize();
        vel.y = 0;

        r.AddForce((-Vector3.up * 5f * footMassInfluence+ vel * footMassInfluence)/3f, ForceMode.Impulse);
    }

    public void Down()
    {
        if(severed == true)
        {
            return;
        }

        initLift = true;
        r.AddForce(-Vector3.up * footMassInfluence/3f, ForceMode.Impulse);
    }

    public void Kick()
    {
        if(severed == true)
        {
            return;
        }

        AudioManager.Instance.PlaySound(AudioManager.SoundType.KickPunch, transform.position, 1f);

        // The foot's forward is flattened so the kick's forward part stays horizontal; the upward
        // part is added separately.
        Vector3 forward = transform.forward;
        forward.y = 0;
        forward.Normalize();

        r.AddForce(forward * footMassInfluence * 5f + Vector3.up * footMassInfluence * 5f, ForceMode.VelocityChange);

        // If the other foot is severed, the recoil goes to the torso instead, pushing it backward
        // and down.
        if(otherFoot.severed == false)
        {
            otherFoot.ForceDown();
        }
        else
        {
            pc.torso.AddForce(-forward * footMassInfluence * 5f + Vector3.down * footMassInfluence * 5f, ForceMode.VelocityChange);
        }
    }

    public void ResetDigits()
    {
        digitsConfigured = false;
    }

    public void ConfigureDigits(int configIndex, int segments, bool refresh = false)
    {
        // The flag is set after this block even when nothing was built, so later calls without
        // refresh do nothing.
        if(!digitsConfigured || refresh)
        {
            PlayerController pc = GetComponentInParent<PlayerController>();
            MonsterData md = GetComponentInParent<MonsterData>();

            bool clawsAcquired = md.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_clawsFeet);

            Mutator m = GetComponentInParent<Mutator>();

            Vector3 digitScale = Vector3.one;

            // Every toe takes the scale of the first Digit part found under the Mutator, or stays
            // at one if none exists.
            MutablePart[] toeMutableParts = m.GetComponentsInChildren<MutablePart>();
            for (int i = 0; i < toeMutableParts.Length; i++)
            {
                if (toeMutableParts[i].bodyPart == Mutator.BodyPart.Digit)
                {
                    digitScale = toeMutableParts[i].transform.localScale;
                    break;
                }
            }

            r = GetComponent<Rigidbody>();
            MutablePart myMutablePart = GetComponent<MutablePart>();

            Material mat = m.GetMonsterMaterial();
            Mesh digitMesh = m.meshInstances[(int)Mutator.BodyPart.Digit];

            foreach (Transform t in digitConfigs[configIndex].digitSlots)
            {
                GameObject newToe = Instantiate(MonsterManager.Instance.digitPrefab);
                newToe.name = t.name;
                newToe.transform.position = t.position;
                newToe.transform.rotation = t.rotation;
                // Toes are parented to the player root rather than to the foot; only the joint
                // ties them to this foot's rigidbody.
                newToe.transform.parent = pc.transform;

                newToe.transform.localScale = digitScale;

                CharacterJoint cj = newToe.GetComponent<CharacterJoint>();
                cj.connectedBody = r;
                cj.anchor = Vector3.zero;

                newToe.GetComponentInChildren<MeshRenderer>().sharedMaterial = mat;
                newToe.GetComponentInChildren<MeshFilter>().sharedMesh = digitMesh;

                MutablePart mp = newToe.GetComponent<MutablePart>();
                mp.partGroup = Mutator.PartGroup.Legs;
                mp.defaultConnection = r;
                mp.rotation = t.localEulerAngles;

                // Toes in slots whose name contains _O get their mesh collider disabled.
                if (t.name.Contains("_O"))
                {
                    newToe.GetComponentInChildren<MeshCollider>().enabled = false;
                }

                // Claws appear only on single-segment toes, and only once the feet claw upgrade is
                // owned.
                if (segments == 1 && clawsAcquired == true)
                {
                    newToe.transform.Find("Claw").gameObject.SetActive(true);
                }
            }
        }

        digitsConfigured = true;
    }
}
