/*
 * Points its power line at a neighbouring supply and triggers that line's connection setup;
 * GetConnectedCoordinates reports where the linked supply sits, or Vector3.zero if there is none.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PowerSupply : MonoBehaviour
{
	public Transform[] cableMounts;	

	public void LinkExtendedPower(LevelObject source)
	{
        PowerLine pwl = GetComponentInChildren<PowerLine>();
        if(pwl != null)
        {
            pwl.connectedPower = source.gameObject;
        }
	}

	public void ConfigureLines()
	{
		PowerLine pwl = GetComponent<PowerLine>();
		if(pwl != null && pwl.connectedPower != null)
		{
			pwl.SetupConnection();
		}
	}

	GameObject GetConnectedObject()
	{
		PowerLine pwl = GetComponent<PowerLine>();
		if(pwl != null)
		{
			return pwl.connectedPower.GetComponentInChildren<PowerSupply>().gameObject;
		}
		return null;
	}

	public Vector3 GetConnectedCoordinates()
	{
		GameObject connected = GetConnectedObject();
		if(connected)
		{
			return connected.transform.position;
		}
		return Vector3.zero;
	}

	public IEnumerator TryToConnectFromCoordinates(Vector3 coord)
	{
		// Waits until the frame ends, then links to the first supply inside a 2-unit cube at
		// coord; setup is attempted either way but only acts when a link exists.
		yield return new WaitForEndOfFrame();
		var colliders = Physics.OverlapBox(coord, Vector3.one);
		for (int i = 0; i < colliders.Length; i++)
		{
			if(colliders[i].GetComponent<PowerSupply>())
			{
				LinkExtendedPower(colliders[i].GetComponentInParent<LevelObject>());
				break;
			}
		}
		ConfigureLines();
	}
}
