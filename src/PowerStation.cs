/*
 * Wires each unpowered reliant structure back to the station with a chain of power-line objects,
 * and tears that chain down when the station is destroyed. ConnectPowerStation walks the block
 * grid from each structure, first along x and then along y. It lays a segment per block and joins
 * the first existing line it meets, or the station itself. Crossed blocks are flagged hasPower,
 * which later paths use both to join and to skip. Lines tied straight to the station go into
 * connectedLines for BeginDestruction.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PowerStation : Destructible
{
	public GameObject powerLinePrefab;
	public List<GameObject> connectedLines;
	public List<ProceduralStructure> reliantStructures;

	public void ConnectPowerStation()
	{
		CityBlock block = GetComponentInParent<CityBlock>();
		block.hasPower = true;
		Point coords = block.GetCoordinates();
		// Farthest structures go first, so blocks flagged by long paths let nearer structures be
		// skipped or join lines already laid.
		List<ProceduralStructure> sorted = reliantStructures.OrderByDescending(x => Vector3.Distance(transform.position, x.transform.position)).ToList();
		for (int i = 0; i < sorted.Count; i++)
		{
			CityBlock structureBlock = sorted[i].GetComponentInParent<CityBlock>();
			Point structureCoords = structureBlock.GetCoordinates();
			int x = structureCoords.x;
			int y = structureCoords.y;
			// Steps head toward the station: a structure at (2,8) with the station at (5,5) gives
			// stepX 1 and stepY -1, walking x to 5 along row 8, then y down to 5.
			int stepX = x < coords.x ? 1 : -1;
			int stepY = y < coords.y ? 1 : -1;
			if(structureBlock.hasPower)
			{
				continue;
			}

			GameObject line = SpawnLine(sorted[i].transform.position, structureBlock.transform);
			structureBlock.hasPower = true;
			bool linked = false;

			while(x != coords.x)
			{
				x += stepX;
				CityBlock next = CityManager.Instance.GetBlockAtCoordinates(new Point(x, y));
				if(next.hasPower || next.objectType == CityManager.CityObjectType.Structure)
				{
					PowerLine existing = next.GetComponentInChildren<PowerLine>();
					if(existing != null)
					{
						line.GetComponent<PowerLine>().connectedPower = existing.gameObject;
						existing.childPower.Add(line);
						linked = true;
						break;
					}
					if(next.objectType != CityManager.CityObjectType.PowerStation)
					{
						line = ExtendLine(line, next);
					}
				}
				else if(x == coords.x)
				{
					line = ExtendLine(line, next);
				}
			}

			if(!linked)
			{
				while(y != coords.y)
				{
					y += stepY;
					CityBlock next = CityManager.Instance.GetBlockAtCoordinates(new Point(x, y));
					// The y walk lays no segments; it stops at the first powered block and joins
					// that block's line or, if it has none, the station.
					if(next.hasPower)
					{
						PowerLine existing = next.GetComponentInChildren<PowerLine>();
						if(existing != null)
						{
							line.GetComponent<PowerLine>().connectedPower = existing.gameObject;
							existing.childPower.Add(line);
						}
						else
						{
							line.GetComponent<PowerLine>().connectedPower = gameObject;
							connectedLines.Add(line);
						}
						break;
					}
				}
			}

			// A path that met nothing leaves its last segment unlinked, so that segment falls back
			// to the station.
			if(line.GetComponent<PowerLine>().connectedPower == null)
			{
				line.GetComponent<PowerLine>().connectedPower = gameObject;
				connectedLines.Add(line);
			}
		}
	}

	GameObject SpawnLine(Vector3 basePosition, Transform parent)
	{
		float halfBlock = CityManager.Instance.BlockSize() / 2f;
		GameObject line = Instantiate(powerLinePrefab);
		line.transform.position = basePosition + Vector3.forward * halfBlock + Vector3.right * halfBlock;
		line.transform.parent = parent;
		return line;
	}

	GameObject ExtendLine(GameObject line, CityBlock block)
	{
		GameObject newLine = SpawnLine(block.transform.position, block.transform);
		line.GetComponent<PowerLine>().connectedPower = newLine;
		newLine.GetComponent<PowerLine>().childPower.Add(line);
		block.hasPower = true;
		return newLine;
	}

	void OnCollisionEnter(Collision collision)
	{
		// Squared relative speed is compared against DestructionForce.
		if(collision.relativeVelocity.sqrMagnitude > DestructionForce)
		{
			BeginDestruction();
		}
	}

	public override void BeginDestruction()
	{
		base.BeginDestruction();
		foreach (GameObject line in connectedLines)
		{
			if(!line)
			{
				continue;
			}
			PowerLine pwl = line.GetComponent<PowerLine>();
			// Only lines still pointing here are flagged as disturbed, but every listed line loses
			// power, and freeing its end segments from kinematics and joints lets them fall.
			if(pwl.connectedPower == gameObject)
			{
				pwl.LineDisturbed();
			}
			pwl.PowerLost();
			for (int i = 0; i < pwl.lineParents.Length; i++)
			{
				if(pwl.finalSegments[i])
				{
					pwl.finalSegments[i].isKinematic = false;
					Destroy(pwl.finalSegments[i].GetComponent<CharacterJoint>());
				}
			}
			foreach (Transform child in line.transform)
			{
				child.gameObject.layer = LayerMask.NameToLayer("Default");
			}
		}
		ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.BuildingDust, transform.position);
		CashOutOnHit();
		Destroy(gameObject);
	}

	public override void ProcessHit(float power)
	{
		if(power > DestructionForce)
		{
			BeginDestruction();
		}
	}
}
