using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// A team piece that draws its aim line, keeps its selection marker and runs timed and deferred
/// resets; only the server records impact hits and relays impact sounds.
/// </summary>
public class Puck : NetworkBehaviour
{
	[HideInInspector] public Rigidbody2D rb;
	private Collider2D col;
	[SyncVar] public bool isSelected;
	public bool NetworkisSelected { get => isSelected; set => SetSyncVar(ref isSelected, value); }
	public LineRenderer lineRenderer;
	[SyncVar] public Team team;
	public GameObject redTeamMarker;
	public GameObject blueTeamMarker;
	public Transform selectedMarker;
	public float markerRotateSpeed;
	public float markerBounceIntensity;
	public float markerBounceSpeed;
	private Vector3 markerStartScale;

	private Vector3 startPosition;

	private float bounceSinA;
	
	public Vector3 lineEnd;
	
	private Coroutine coroutineReset;
	private bool holdingCollisionLock;
	private Coroutine coroutineScheduleReset;
	private void OnValidate()
	{
		UpdateTeam();
	}

	private void Awake()
	{
		UpdateTeam();
		
		// The marker bounce is an offset from this captured scale, so it must be read before any
		// Update changes it.
		markerStartScale = selectedMarker.localScale;
		rb = GetComponent<Rigidbody2D>();
		col = GetComponent<Collider2D>();

		// Captured once; a Reset with no position returns here.
		startPosition = transform.position;
	}

	private void UpdateTeam()
	{
		redTeamMarker.SetActive(team == Team.Red);
		blueTeamMarker.SetActive(team == Team.Blue);
	}

	private void Start()
	{
		GameEvents.OnSelectedPuckChanged += OnSelectedPuckChanged;
		GameManager.OnTeamChanged += OnTeamChanged;

		GameManager.instance.RegisterPuck(this);
	}

	private void OnDestroy()
	{
		GameEvents.OnSelectedPuckChanged -= OnSelectedPuckChanged;
		GameManager.OnTeamChanged -= OnTeamChanged;
		RestoreAfterReset();
		if (GameManager.instance != null)
		{
			GameManager.instance.DisposePuck(this);
		}
	}

	private void Update()
	{
		if (isSelected && lineRenderer != null)
		{
			Vector3 worldMousePos = Camera.main.ScreenToWorldPoint(new Vector3(NetPlayer.curPosition.x, NetPlayer.curPosition.y, Camera.main.nearClipPlane));
			// Convert world space position to local space position relative to this puck
			lineEnd = transform.InverseTransformPoint(worldMousePos);
			// clamp
			float maxMag = GameManager.instance.puckDragClampMax;
			// The aim offset is capped so the stretch factor below stays within 0 to 1.
			lineEnd = Vector2.ClampMagnitude(lineEnd, maxMag);
			
			// 0-1 range based on how stretched the puck is
			if (NetPlayer.localPlayer != null &&
				team == NetPlayer.localPlayer.myTeam &&
				GameManager.instance.SelectedTeam == team)
			{
				// Example: with a clamp of 2 and a drag of 1, this gives 0.5 before the distance
				// multiplier.
				float stretchFactor = lineEnd.magnitude / maxMag;
    			float distanceMul = GameManager.instance.GetCameraStretchDistanceMultiplier(transform.position, 0.3f, 1f);
    			CameraEffects.instance.SetStretchFactor(stretchFactor * distanceMul);
			}

			lineRenderer.positionCount = 2;
			lineRenderer.SetPosition(0, Vector3.zero); // center
			lineRenderer.SetPosition(1, new Vector3(lineEnd.x, lineEnd.y, 0)); // mouse offset
		}

		// update selected marker
		selectedMarker.gameObject.SetActive(GetMarkerVisibility());
		// The marker animates for the whole team whose turn it is, even while hidden.
		if (GameManager.instance.SelectedTeam == team)
		{
			selectedMarker.Rotate(new Vector3(0, 0, 1), markerRotateSpeed * Time.deltaTime);
			bounceSinA += Time.deltaTime * markerBounceSpeed;
			float bounceOffs = Mathf.Sin(bounceSinA) * markerBounceIntensity;
			selectedMarker.localScale = markerStartScale + Vector3.one * bounceOffs;
		}
	}

	private bool GetMarkerVisibility()
	{
		if (GameManager.instance.m_isMoving)
			return false;

		if (NetPlayer.localPlayer == null)
			return false;

		if (NetPlayer.localPlayer.myTeam != team)
			return false;

		if (GameManager.instance.SelectedTeam == team)
		{
			// With no piece picked yet every piece of the team shows its marker; once one is
			// picked only that one does.
			if (GameManager.NoPuckSelected)
				return true;

			return isSelected;
		}

		return false;
	}

	private void OnSelectedPuckChanged(Puck puck)
	{
		NetworkisSelected = puck == this; // toggle on/off if it has been selected
		lineRenderer.enabled = isSelected;

		if (NetPlayer.localPlayer == null) return;
		
		// other team's line doesn't need to be visible
		if (team != NetPlayer.localPlayer.myTeam)
		{
			// The line stays enabled so its state matches the selection, but zero width hides the
			// opponent's aim.
			lineRenderer.widthMultiplier = 0;
		}
	}

	private void OnTeamChanged(Team team)
	{
	}

	private void OnCollisionEnter2D(Collision2D collision)
	{
		// ignore puck-wall or puck-ball collisions
		if (!collision.collider.CompareTag("Puck")) return;
		
		// only handle collision once
		if (gameObject.GetInstanceID() >= collision.gameObject.GetInstanceID()) return;

		// relative velocity magnitude is speed of impact
		float impactSpeed = collision.relativeVelocity.magnitude;
		Debug.Log("Puck collision speed: " + impactSpeed);

		// map to [0.1f, 1f]
		const float maxExpectedSpeed = 5f;
		// Example: an impact at 2.5 gives a volume of 0.5; soft touches still play at 0.1 and
		// anything at 5 or faster plays at 1.
		float vol = Mathf.Clamp(impactSpeed / maxExpectedSpeed, 0.1f, 1f);

		if (AudioManager.instance != null)
		{
			AudioManager.instance.PlayPuckHit(vol);
			// Only the server records the hit and broadcasts it, so clients do not record or relay
			// duplicates.
			if (isServer)
			{
				ReplayRecorder.RecordHit("puck_puck", vol, this);
				RpcPuckHitAudio(vol);
			}
		}
	}

	[ClientRpc]
	private void RpcPuckHitAudio(float vol)
	{
		// The server, a host's own client included, has played it already.
		if (isServer) return;
		AudioManager.instance.PlayPuckHit(vol);
	}

	public void Reset(Vector3? position = null, float duration = 0.5f)
	{
		// scheduled resets tick until the puck can actually respawn; explicit resets clear that retry.
		UnscheduleReset();

		Vector3 pos = position ?? startPosition;

		if (coroutineReset != null)
		{
			StopCoroutine(coroutineReset);
			// Stopping the coroutine mid-move would keep the collision lock held, so it is
			// released before the new reset takes it.
			RestoreAfterReset();
		}

		coroutineReset = StartCoroutine(CoroutineReset(pos, duration));
	}

	/// <summary>
	/// Toggle puck collider (e.g. disable during in-goal reset to avoid physics explosion).
	/// </summary>
	public void SetCollisionsEnabled(bool enabled)
	{
		if (col != null)
			col.enabled = enabled;
		if (rb != null && !enabled)
		{
			rb.linearVelocity = Vector2.zero;
			rb.angularVelocity = 0f;
		}
	}

	/// <summary>
	/// Schedule a reset to wait until the game is not moving.
	/// This allows the reset to properly wait on the server even if the game is paused for replay to finish its celebration
	/// </summary>
	public void ScheduleReset(Vector3 position, float duration = 0.5f)
	{
		UnscheduleReset(); // chaining resets works, but effectively doesn't do anything

		coroutineScheduleReset = StartCoroutine(CoroutineScheduleReset(position, duration));
	}

	public void UnscheduleReset()
	{
		if (coroutineScheduleReset != null)
		{
			StopCoroutine(coroutineScheduleReset);
			coroutineScheduleReset = null;
		}
	}

	public void CancelInGoalReset()
	{
		UnscheduleReset();

		if (coroutineReset != null)
		{
			StopCoroutine(coroutineReset);
			RestoreAfterReset();
		}
	}

	private IEnumerator CoroutineScheduleReset(Vector3 position, float duration)
	{
		// Re-check the current resume gate every frame instead of only listening for movement transitions,
		// otherwise the last pending puck can miss the transition and leave server/client state out of sync.
		while (GameManager.isMoving)
		{
			// If goals stop being processed while waiting, the pending reset is dropped.
			if (GameManager.instance != null && !GameManager.instance.CanProcessGoal)
				yield break;

			yield return null;
		}

		if (GameManager.instance != null && !GameManager.instance.CanProcessGoal)
			yield break;

		coroutineScheduleReset = null;
		Debug.Log("Resetting puck", gameObject);

		Vector3 dirToOriginalPos = position - transform.position;
		Vector3 dirToOrigin = Vector3.zero - transform.position;

		dirToOriginalPos.Normalize();
		dirToOrigin.Normalize();

		// The respawn point is pushed 1.25 units along the drop direction, swung to within 30
		// degrees of the direction toward the origin.
		float maxResetAngleDeg = 30f;
		float angle = Vector3.Angle(dirToOriginalPos, dirToOrigin);
		if (angle > maxResetAngleDeg)
		{
			// Example: at 60 degrees off, the slerp goes halfway from the origin direction, which
			// yields 30 degrees.
			dirToOriginalPos = Vector3.Slerp(dirToOrigin, dirToOriginalPos, maxResetAngleDeg / angle).normalized;
		}

		position = position + dirToOriginalPos * 1.25f;

		Reset(position, duration);
	}

	private IEnumerator CoroutineReset(Vector3 pos, float duration)
	{
        if (GameManager.instance != null)
        {
            // Every push is paired with exactly one pop in RestoreAfterReset, which the flag
            // guards.
            GameManager.instance.PushResetCollisionLock();
            holdingCollisionLock = true;
        }

        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;

        float t = 0f;
        
        Vector3 pos1 = transform.position;
        Quaternion rot1 = transform.rotation;
        
        while (t < duration)
        {
	        t += Time.deltaTime;
	        // The clamp keeps the last frame from overshooting when deltaTime jumps past the
	        // duration.
	        float time = Mathf.Clamp01(t / duration);
            
            transform.position = Vector3.Lerp(pos1, pos, time);
            transform.rotation = Quaternion.Lerp(rot1, Quaternion.identity, time);

            yield return null;
        }

        // The end pose is snapped after the loop, so the target is reached exactly even when
        // duration is 0.
        transform.position = pos;
		transform.rotation = Quaternion.identity;
		RestoreAfterReset();
	}

	private void RestoreAfterReset()
	{
		if (rb != null)
		{
			rb.linearVelocity = Vector2.zero;
			rb.angularVelocity = 0f;
		}

		// The flag keeps a lock from being popped twice across OnDestroy, cancel and restart.
		if (holdingCollisionLock && GameManager.instance != null)
		{
			GameManager.instance.PopResetCollisionLock();
			holdingCollisionLock = false;
		}

		coroutineReset = null;
	}
}
