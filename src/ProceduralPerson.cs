/*
 * Builds a random face from a reference pose, bone offsets, material colours and optional hair,
 * facial-hair and glasses pieces, then keeps it idle at runtime. Two coroutines pick new head and
 * eye targets every 0.25 to 4 seconds, and Update eases toward them. The eye code expects exactly
 * two eyeballs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ProceduralPerson : MonoBehaviour
{
	[System.Serializable]
	public class BoneGroup
	{
		public Transform bone;
		public Transform refBone;
		public Vector2 scaleRange;
		public Vector2 posRange;
		public Vector2 rotRange;
	}

	public BoneGroup[] boneGroups;

	public GameObject[] eyebrows;
	public GameObject[] facialHair;
	public GameObject[] hair;

    public Material skinMat;
	public Material lipsMat;
	public Material eyesMat;
	public Material hairMat;
	public Material eyelastMat;
	public Material glassesMat;

	public Gradient skinRange;
	public Gradient lipsRange;
	public Gradient eyeRange;
	public Gradient hairRange;

	public Transform[] eyeballs;

	public Transform headBone;
	public MeshFilter glasses;
	public Mesh[] glassesMeshes;

	private Quaternion targetRot;

	private Quaternion baseRot;

	private Quaternion[] eyeTargetRot = new Quaternion[2];

	[ContextMenu("RandomizFaceNow")]
	public void RandomizeFaceNow()
	{
		ResetFace();
		RandomizeBones();
		RandomizeColours();
		RandomizeHair();
	}

	[ContextMenu("ResetFace")]
	void ResetFace()
	{
		for (int i = 0; i < boneGroups.Length; i++)
		{
			boneGroups[i].bone.localScale = Vector3.one;
            boneGroups[i].bone.localPosition = boneGroups[i].refBone.localPosition;
            boneGroups[i].bone.localRotation = boneGroups[i].refBone.localRotation;
		}        
	}

	void RandomizeBones()
	{
		float scale = 1;
		float pos = 0;
		float rot = 0;
		for (int i = 0; i < boneGroups.Length; i++)
		{
			// A bone whose name contains _R reuses the previous bone's scale and offset with its
			// rotation negated, mirroring it, so it must follow its partner in boneGroups: 10
			// degrees becomes -10.
			if(!boneGroups[i].bone.name.Contains("_R"))
			{
				scale = Random.Range(boneGroups[i].scaleRange.x, boneGroups[i].scaleRange.y);
				pos = Random.Range(boneGroups[i].posRange.x, boneGroups[i].posRange.y);
				rot = Random.Range(boneGroups[i].rotRange.x, boneGroups[i].rotRange.y);
			}
			else
			{
				rot *= -1;
			}
			boneGroups[i].bone.localScale = Vector3.one * scale;
			boneGroups[i].bone.localPosition = boneGroups[i].refBone.localPosition + (Vector3.right * pos);
			boneGroups[i].bone.RotateAround(boneGroups[i].bone.position, boneGroups[i].bone.forward, rot);				
		}
	}

	void RandomizeColours()
	{
		float skinTone = Random.value;
		Color skin = skinRange.Evaluate(skinTone);
		skinMat.SetColor("_Color", skin);
        skinMat.SetColor("_Color2", skin);
		Color lips = lipsRange.Evaluate(Random.value);
		lipsMat.SetColor("_Color", lips);
        lipsMat.SetColor("_Color2", lips);
        Color eye = eyeRange.Evaluate(Random.value);
		eyesMat.SetColor("_IrisColor", eye);
        eyesMat.SetColor("_IrisColorOut", eye);
        // Adding skinTone/5 ties hair to skin: a skinTone of 0.5 moves the sample 0.1 further
        // along hairRange.
        Color hair = hairRange.Evaluate(Random.value + (skinTone / 5));
		hairMat.SetColor("_Color", hair);
        hairMat.SetColor("_Color2", hair);
        // A random factor from 0 to 1 darkens the eyelash colour from the skin tone toward black.
        Color eyelast = skin * Random.value;
		eyelastMat.SetColor("_Color", eyelast);
		Color glassesColour = Random.ColorHSV();
		glassesMat.SetColor("_Color", glassesColour);
        glassesMat.SetColor("_Color2", glassesColour);  
	}

	void RandomizeHair()
	{
		for (int i = 0; i < hair.Length; i++)
		{
			hair[i].SetActive(false);
		}
		// Both hair and eyebrows must be non-empty, since one of each is always shown.
		int hairIndex = Random.Range(0, hair.Length);
		hair[hairIndex].SetActive(true);

		for (int i = 0; i < eyebrows.Length; i++)
		{
			eyebrows[i].SetActive(false);
		}
		eyebrows[Random.Range(0, eyebrows.Length)].SetActive(true);

		for (int i = 0; i < facialHair.Length; i++)
		{
			facialHair[i].SetActive(false);
		}
		// Facial-hair odds fall with hairIndex: index 0 shows it 60% of the time, index 3 30%, and
		// index 6 or more never.
		if(Random.value > (0.4f + (float)hairIndex / 10))
		{
			facialHair[Random.Range(0, facialHair.Length)].SetActive(true);
		}
		// Glasses appear 30% of the time; a null mesh hides them.
		if(Random.value > 0.7f)
		{
			glasses.sharedMesh = glassesMeshes[Random.Range(0, glassesMeshes.Length)];
		}
		else
		{
			glasses.sharedMesh = null;
		}
	}

	void Update()
	{
		// The head closes deltaTime/5 of the gap each frame, a slow drift, while the eyes use
		// deltaTime*20 and settle almost at once.
		headBone.rotation = Quaternion.Lerp(headBone.rotation, targetRot, Time.deltaTime / 5);
		for (int i = 0; i < eyeTargetRot.Length; i++)
		{
			eyeballs[i].localRotation = Quaternion.Lerp(eyeballs[i].localRotation, eyeTargetRot[i], Time.deltaTime * 20);
		}
	}

	void Start ()
	{
		baseRot = headBone.rotation;
		targetRot = baseRot;
		StartCoroutine(HeadIdle());
		StartCoroutine(EyesIdle());
	}

	IEnumerator HeadIdle()
	{
		while(true)
		{
			// Moving only 5% of the way toward a random rotation keeps the head swaying slightly
			// around its starting pose.
			targetRot = Quaternion.Lerp(baseRot, Random.rotation, 0.05f);
			yield return new WaitForSeconds(Random.Range(0.25f, 4));
		}
	}

	IEnumerator EyesIdle()
	{
		Quaternion[] eyeballStartRot = new Quaternion[2];
		for (int i = 0; i < eyeballs.Length; i++)
		{
			eyeballStartRot[i] = eyeballs[i].localRotation;
		}
		while(true)
		{
			Quaternion eyeLookRot = Random.rotation;
			for (int i = 0; i < eyeballs.Length; i++)
			{
				// Both eyes share one random look rotation, 2.5% away from their start pose, so
				// they move together; 40% of moves also restart the Blink state from its
				// beginning.
				eyeTargetRot[i] = Quaternion.Lerp(eyeballStartRot[i], eyeLookRot, 0.025f);
			}
			if(Random.value > 0.6f)
			{
				GetComponent<Animator>().Play("Blink", 0, 0);
			}
			yield return new WaitForSeconds(Random.Range(0.25f, 4));
		}
	}
}
