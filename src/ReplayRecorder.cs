using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Records a match to a JSON file during play. Server-only; driven from match lifecycle hooks.
/// Positions are sampled in FixedUpdate so playback is deterministic (no physics re-sim).
/// </summary>
public class ReplayRecorder : MonoBehaviour
{
	public static ReplayRecorder Instance { get; private set; }
	/// <summary>
	/// Flush ends recording for good until the next Begin.
	/// </summary>
	public static bool IsRecording => Instance != null && Instance._recording && !Instance._flushed;

	private readonly List<ReplayEntity> _entities = new List<ReplayEntity>();
	private readonly List<Rigidbody2D> _bodies = new List<Rigidbody2D>();
	private readonly Dictionary<int, int> _instanceIdToEntityId = new Dictionary<int, int>();
	private readonly List<ReplayFrame> _frames = new List<ReplayFrame>();
	private readonly List<ReplayEvent> _events = new List<ReplayEvent>();

	private bool _recording;
	private bool _flushed;
	private int _matchId;
	private bool _isPractice;
	private float _startFixedTime;
	private float _duration;

	/// <summary>
	/// Assigns a unique id (negative space for practice matches).
	/// </summary>
	private static int GeneratePracticeMatchId()
	{
		long unixSec = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// Folding keeps the value within int range; 0 becomes -1 so practice ids are always
		// negative.
		if (unixSec > int.MaxValue)
		{
			unixSec %= int.MaxValue;
		}
		int id = -(int)unixSec;
		if (id == 0)
		{
			id = -1;
		}
		return id;
	}

	/// <summary>
	/// Starts recording for a match. Call once per match on the server after GameManager entities exist.
	/// </summary>
	/// <param name="matchId">Positive event match id, or 0/negative for practice (uses timestamp-based id).</param>
	public static bool StartRecording(int matchId, GameManager gm)
	{
		if (!NetworkServer.active || gm == null)
		{
			return false;
		}

		if (Instance == null)
		{
			GameObject go = new GameObject("ReplayRecorder");
			DontDestroyOnLoad(go);
			Instance = go.AddComponent<ReplayRecorder>();
		}

		Instance.Begin(matchId, gm);
		return true;
	}

	/// <summary>
	/// Stops recording and writes the replay file. Safe to call multiple times.
	/// </summary>
	public static void StopAndFlush()
	{
		if (Instance != null)
		{
			Instance.Flush();
		}
	}

	public static void RecordHit(string kind, float vol, Component source)
	{
		if (!IsRecording)
		{
			return;
		}

		Instance.AddHit(kind, vol, source);
	}

	public static void RecordGoal(Team concedingTeam, int redScore, int blueScore, bool kickoff)
	{
		if (!IsRecording)
		{
			return;
		}

		Instance.AddEvent(new ReplayEvent
		{
			t = Instance.CurrentT(),
			type = "goal",
			kind = "",
			vol = 0f,
			id = -1,
			team = concedingTeam.ToString(),
			redScore = redScore,
			blueScore = blueScore,
			kickoff = kickoff
		});
	}

	public static void RecordReset(bool kickoff)
	{
		if (!IsRecording)
		{
			return;
		}

		Instance.AddEvent(new ReplayEvent
		{
			t = Instance.CurrentT(),
			type = "reset",
			kind = "",
			vol = 0f,
			id = -1,
			team = "",
			redScore = 0,
			blueScore = 0,
			kickoff = kickoff
		});
	}

	/// <summary>
	/// Looks up which body slot a runtime object maps to, so playback can resolve hit sources.
	/// </summary>
	public static bool TryGetEntityId(Component source, out int entityId)
	{
		entityId = -1;
		if (Instance == null || source == null)
		{
			return false;
		}

		return Instance._instanceIdToEntityId.TryGetValue(source.gameObject.GetInstanceID(), out entityId);
	}

	private void Begin(int matchId, GameManager gm)
	{
		// A new match while one is still running writes out the old one first.
		if (_recording && !_flushed)
		{
			Flush();
		}

		// Tutorial mode makes the recording practice but keeps a positive match id.
		_isPractice = matchId <= 0 || GameTutorialManager.tutorialModeEnabled;
		if (matchId <= 0)
		{
			matchId = GeneratePracticeMatchId();
		}
		_matchId = matchId;
		_recording = true;
		_flushed = false;
		_startFixedTime = Time.fixedTime;
		_duration = 0f;
		_entities.Clear();
		_bodies.Clear();
		_instanceIdToEntityId.Clear();
		_frames.Clear();
		_events.Clear();

		if (_isPractice)
		{
			// The practice log is named after the id so that ResolveReplayFilePath can place the
			// replay beside it.
			Logger.SetFileName(_matchId.ToString());
		}

		BuildEntities(gm);
		string kind = _isPractice ? "practice" : "match";
		Logger.Log($"ReplayRecorder started ({kind}) id {_matchId} with {_entities.Count} entities");
	}

	private void BuildEntities(GameManager gm)
	{
		// The ball, when present, takes slot 0, and pucks follow in the sorted order.
		if (gm.ball != null)
		{
			RegisterEntity(gm.ball.gameObject, gm.ball, "ball", "");
		}

		// GameManager.pucks is appended on Puck Start() — order can vary between replays sharing
		// the same seed. Sort by team, then by position, so slots stay stable.
		List<Puck> sortedPucks = new List<Puck>(gm.pucks);
		// A destroyed or missing puck has no team or position to compare, so it is left out first.
		sortedPucks.RemoveAll(puck => puck == null);
		sortedPucks.Sort((a, b) =>
		{
			int teamCmp = a.team.CompareTo(b.team);
			if (teamCmp != 0) return teamCmp;
			int xCmp = a.transform.position.x.CompareTo(b.transform.position.x);
			if (xCmp != 0) return xCmp;
			return a.transform.position.y.CompareTo(b.transform.position.y);
		});

		foreach (Puck puck in sortedPucks)
		{
			if (puck == null || puck.rb == null)
			{
				continue;
			}

			RegisterEntity(puck.gameObject, puck.rb, "puck", puck.team.ToString());
		}
	}

	private void RegisterEntity(GameObject go, Rigidbody2D rb, string type, string team)
	{
		// The id equals the list index, which is what indexes the frame arrays.
		int id = _entities.Count;
		_entities.Add(new ReplayEntity
		{
			id = id,
			type = type,
			team = team ?? ""
		});
		_bodies.Add(rb);
		// A repeated object overwrites its map entry but still adds a new slot.
		_instanceIdToEntityId[go.GetInstanceID()] = id;
	}

	private float CurrentT()
	{
		return Time.fixedTime - _startFixedTime;
	}

	private void FixedUpdate()
	{
		if (!_recording || _flushed || !NetworkServer.active)
		{
			return;
		}

		int n = _bodies.Count;
		if (n == 0)
		{
			return;
		}

		// compacted positions
		ReplayFrame frame = new ReplayFrame
		{
			t = CurrentT(),
			x = new float[n],
			y = new float[n],
			vx = new float[n],
			vy = new float[n]
		};

		for (int i = 0; i < n; i++)
		{
			Rigidbody2D rb = _bodies[i];
			// A body destroyed since registration keeps its slot, with zeros in it.
			if (rb == null)
			{
				continue;
			}

			Vector2 p = rb.position;
			Vector2 v = rb.linearVelocity;
			frame.x[i] = p.x;
			frame.y[i] = p.y;
			frame.vx[i] = v.x;
			frame.vy[i] = v.y;
		}

		_duration = frame.t;
		_frames.Add(frame);
	}

	private void AddHit(string kind, float vol, Component source)
	{
		int entityId = -1;
		if (source != null)
		{
			// An unknown source leaves the id at -1.
			_instanceIdToEntityId.TryGetValue(source.gameObject.GetInstanceID(), out entityId);
		}

		AddEvent(new ReplayEvent
		{
			t = CurrentT(),
			type = "hit",
			kind = kind ?? "",
			vol = vol,
			id = entityId,
			team = "",
			redScore = 0,
			blueScore = 0,
			kickoff = false
		});
	}

	private void AddEvent(ReplayEvent ev)
	{
		_events.Add(ev);
	}

	private void Flush()
	{
		if (!_recording || _flushed)
		{
			return;
		}

		_flushed = true;
		_recording = false;
		// Covers a stop that comes before any frame was sampled.
		_duration = Mathf.Max(_duration, CurrentT());

		ReplayFile file = new ReplayFile
		{
			version = 1,
			matchId = _matchId,
			isPractice = _isPractice,
			fixedDeltaTime = Time.fixedDeltaTime,
			duration = _duration,
			entities = _entities.ToArray(),
			frames = _frames.ToArray(),
			events = _events.ToArray()
		};

		try
		{
			string path = ResolveReplayFilePath();
			string json = JsonUtility.ToJson(file);
			System.IO.File.WriteAllText(path, json);
			Logger.Log($"ReplayRecorder wrote {path} ({_frames.Count} frames, {_events.Count} events, duration {_duration:F2}s)");
		}
		catch (System.Exception e)
		{
			Logger.Log($"ReplayRecorder flush failed: {e.Message}");
		}
	}

	/// <summary>
	/// Returns the full path for the replay <c>.json</c> file.
	/// In practice mode the file lives inside the log directory using the same basename
	/// as the log file (e.g. <c>logs/12345.json</c>) so the server-side cleanup loop can
	/// track and age it alongside the log.
	/// In vs-server mode a standalone file is written to the log directory.
	/// </summary>
	private string ResolveReplayFilePath()
	{
		string baseId = _matchId.ToString();
		string logPath = Logger.instance != null ? Logger.instance.LogFilePath : null;
		if (!string.IsNullOrEmpty(logPath) &&
			System.IO.Path.GetFileNameWithoutExtension(logPath) == baseId)
		{
			return System.IO.Path.ChangeExtension(logPath, ".json");
		}

		// vs-server or any other case where the log file has a different name
		return System.IO.Path.Combine(Logger.GetLogsDirectory(), baseId + ".json");
	}

	private void OnDestroy()
	{
		if (Instance == this)
		{
			// A recording still running when the object is destroyed gets written out.
			Flush();
			Instance = null;
		}
	}
}
