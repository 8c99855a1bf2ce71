/*
 * Serializable records that make up a saved replay: a file holds its entities, one frame per
 * recorded physics step, and timed events; each frame's x, y, vx and vy arrays are indexed by
 * entity id.
 */
using System;

[Serializable]
public class ReplayFile
{
	public int matchId;
	public bool isPractice;
	public float fixedDeltaTime;
	public float duration;
	public ReplayEntity[] entities;
	public ReplayFrame[] frames;
	public ReplayEvent[] events;
	public int version = 1;
}

[Serializable]
public class ReplayEntity
{
	public int id;
	public string type;
	public string team;
}

[Serializable]
public class ReplayFrame
{
	public float t;
	public float[] x;
	public float[] y;
	public float[] vx;
	public float[] vy;
}

[Serializable]
public class ReplayEvent
{
	public float t;
	public string type;
	public string kind;
	public float vol;
	public string team;
	public int redScore;
	public int blueScore;
	public bool kickoff;
	/// <summary>
	/// -1 means the event refers to no entity.
	/// </summary>
	public int id = -1;
}
