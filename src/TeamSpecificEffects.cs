using UnityEngine;

/// <summary>
/// A (kinda) singleton that handles team specific things like sprite direction and camera orientation
/// </summary>
public class TeamSpecificEffects : MonoBehaviour
{
	public static TeamSpecificEffects instance;

	public Transform[] flipY;
	private void Awake()
	{
		// The last object to wake becomes the instance.
		instance = this;
	}

	public void SetTeamSpecificEffects(Team team)
	{
		foreach (Transform trans in flipY)
		{
			// The absolute y value is taken so that repeated calls set the sign rather than
			// toggling it.
			float absY = Mathf.Abs(trans.localScale.y);
			trans.localScale = new Vector3(trans.localScale.x, team == Team.Blue ? -absY : absY, trans.localScale.z);
		}
		
		// flip camera upside-down
		if (team == Team.Blue)
		{
			CameraEffects.instance.SetUpsideDown(true);
		}
		else
		{
			CameraEffects.instance.SetUpsideDown(false);
		}
	}
}
