/*
 * Drives a networked 2D ball. Every peer tracks the ball's distance to the nearest goal and tells
 * the audio manager when it is close. Only the server probes for walls, using four line casts each
 * frame. OnCollisionEnter2D uses those touching flags to push the ball off each touched wall, with
 * a force scaled by impact speed, current slowness and wall count. It then plays a hit sound
 * locally; on the server it also records the hit for replay and relays it to clients. Reset glides
 * the ball back to its spawn pose over a duration while holding a collision lock on GameManager.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Ball : NetworkBehaviour
{
    [HideInInspector]
    public Rigidbody2D rb;
    /// <summary>
    /// Spawn position captured in Awake; every reset ends with the ball here and at identity
    /// rotation.
    /// </summary>
    private Vector3 startPosition;
    public LayerMask wallLayerMask;
    /// <summary>
    /// Distance to the closest Goal, refreshed every frame; stays float.MaxValue when the scene has
    /// no Goal.
    /// </summary>
    public float distToGoal;

    /// <summary>
    /// Length of each of the four wall probes cast from the ball's centre.
    /// </summary>
    public float wallDetectionLength = 0.5f;
    public float wallStuckFixForce = 1f;
    /// <summary>
    /// Ball speed at or above which the anti-stick push drops to zero; see OnCollisionEnter2D.
    /// </summary>
    public float maxWallStuckVelocity = 5f;
    public float nearGoalThreshold = 2.5f;

    private Collider2D col;
    private Coroutine coroutineReset;
    /// <summary>
    /// True only between PushResetCollisionLock and its matching Pop, so the lock count stays
    /// balanced even when a reset is interrupted.
    /// </summary>
    private bool holdingCollisionLock;

    /// <summary>
    /// Set by WallDetection, which runs only on the server, so on clients this class never changes
    /// them.
    /// </summary>
    public bool touchingB;
    public bool touchingL;
    public bool touchingR;
    public bool touchingT;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        col = GetComponent<Collider2D>();
        startPosition = transform.position;
    }

    /// <summary>
    /// Disabling also zeroes linear and angular velocity; enabling restores the collider but leaves
    /// velocity untouched.
    /// </summary>
    public void SetCollisionsEnabled(bool enabled)
    {
        if (col != null) col.enabled = enabled;
        if (rb != null && !enabled)
        {
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0;
        }
    }

    public void Reset(float duration)
    {
        // A reset already running is stopped and its lock released first; otherwise its Pop would
        // never run and the lock would stay pushed.
        if (coroutineReset != null)
        {
            StopCoroutine(coroutineReset);
            RestoreAfterReset();
        }

        coroutineReset = StartCoroutine(CoroutineReset(duration));
    }

    /// <summary>
    /// The lock is taken only when a GameManager exists, and holdingCollisionLock records that so
    /// RestoreAfterReset pops only what was pushed.
    /// </summary>
    IEnumerator CoroutineReset(float duration)
    {
        if (GameManager.instance != null)
        {
            GameManager.instance.PushResetCollisionLock();
            holdingCollisionLock = true;
        }

        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0;
        float t = 0f;
        Vector3 pos1 = transform.position;
        Quaternion rot1 = transform.rotation;
        while (t < duration)
        {
            t += Time.deltaTime;

            // Fraction of the glide done: with duration 1 and t 0.25 the ball sits a quarter of
            // the way from pos1 to startPosition.
            float lerp = Mathf.Clamp01(t / duration);

            transform.position = Vector3.Lerp(pos1, startPosition, lerp);
            transform.rotation = Quaternion.Lerp(rot1, Quaternion.identity, lerp);
            yield return null;
        }

        // Exact snap to the spawn pose; this also covers a duration of zero or less, where the
        // loop body never runs.
        transform.position = startPosition;
        transform.rotation = Quaternion.identity;

        RestoreAfterReset();
    }

    private void RestoreAfterReset()
    {
        if (rb != null)
        {
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0;
        }

        if (holdingCollisionLock && GameManager.instance != null)
        {
            GameManager.instance.PopResetCollisionLock();
            holdingCollisionLock = false;
        }

        coroutineReset = null;
    }

    void Update()
    {
        CheckNearGoal();

        if (!isServer)
        {
            return;
        }

        WallDetection();
    }

    void CheckNearGoal()
    {
        // Searches the whole scene every frame, on server and clients alike.
        var goals = FindObjectsByType<Goal>(FindObjectsSortMode.None);
        float min = float.MaxValue;
        foreach (var g in goals)
        {
            float d = Vector3.Distance(transform.position, g.transform.position);
            if (d < min) min = d;
        }

        distToGoal = min;

        AudioManager.instance.SetIsBallNearGoal(distToGoal < nearGoalThreshold);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        float collisionVelo = collision.relativeVelocity.magnitude;

        // Inverse Lerp so we can apply a stronger force against the wall if it's already moving slowly
        float stuckForceMultiplier = 1 - Mathf.Clamp01(rb.linearVelocity.magnitude / maxWallStuckVelocity);

        int numWallsHit = 0;
        if (touchingB)
        {
            numWallsHit++;
        }
        if (touchingT)
        {
            numWallsHit++;
        }
        if (touchingL)
        {
            numWallsHit++;
        }
        if (touchingR)
        {
            numWallsHit++;
        }
        // Example: speed 2 with maxWallStuckVelocity 5 gives 1 - 0.4 = 0.6, and touching two walls
        // makes it 1.2; with no touching flag set the push is zero.
        stuckForceMultiplier *= numWallsHit;

        // Knock the ball off the wall if it gets stuck
        // as a *force* that scales with the velocity and the amount of walls hit
        // so it's very hard to get stuck in a corner
        if (touchingR)
        {
            // Each touched wall adds its own push, so in a corner two perpendicular forces
            // combine; collision speed 4, wallStuckFixForce 1 and multiplier 1.2 give 4.8 each.
            rb.AddForce(
                Vector2.left
                    * collisionVelo
                    * wallStuckFixForce
                    * stuckForceMultiplier
            );
        }
        if (touchingL)
        {
            rb.AddForce(
                Vector2.right
                    * collisionVelo
                    * wallStuckFixForce
                    * stuckForceMultiplier
            );
        }
        if (touchingT)
        {
            rb.AddForce(
                Vector2.down
                    * collisionVelo
                    * wallStuckFixForce
                    * stuckForceMultiplier
            );
        }
        if (touchingB)
        {
            rb.AddForce(
                Vector2.up
                    * collisionVelo
                    * wallStuckFixForce
                    * stuckForceMultiplier
            );
        }

        // Calculate volume based on collision velocity, up to a maximum velocity
        float maxVolumeVelocity = 5;
        // Collision speed 2.5 gives volume 0.5; speed 5 or more gives full volume.
        float vol = Mathf.Clamp01(collisionVelo / maxVolumeVelocity);

        // Plays locally. Only the server records it for replay and asks the clients to play it.
        if (collision.collider.CompareTag("wall"))
        {
            AudioManager.instance.PlayWallHit(vol);
            if (isServer)
            {
                ReplayRecorder.RecordHit("ball_wall", vol, this);
                RpcWallHitAudio(vol);
            }
            return;
        }
        if (collision.collider.CompareTag("Puck"))
        {
            AudioManager.instance.PlayBallHit(vol);
            if (isServer)
            {
                ReplayRecorder.RecordHit("ball_puck", vol, this);
                RpcBallHitAudio(vol);
            }
            return;
        }
    }

    // The server, a host's own client included, has played these already.
    [ClientRpc]
    void RpcWallHitAudio(float vol)
    {
        if (isServer)
        {
            return;
        }
        AudioManager.instance.PlayWallHit(vol);
    }

    [ClientRpc]
    void RpcBallHitAudio(float vol)
    {
        if (isServer)
        {
            return;
        }
        AudioManager.instance.PlayBallHit(vol);
    }

    /// <summary>
    /// A flag becomes true when anything on wallLayerMask lies within wallDetectionLength of the
    /// centre in that direction, otherwise false.
    /// </summary>
    void WallDetection()
    {
        Vector3 pos = transform.position;

        RaycastHit2D hitLeft = Physics2D.Linecast(
            pos,
            pos + Vector3.left * wallDetectionLength,
            wallLayerMask
        );
        touchingL = hitLeft.collider != null;

        RaycastHit2D hitRight = Physics2D.Linecast(
            pos,
            pos + Vector3.right * wallDetectionLength,
            wallLayerMask
        );
        touchingR = hitRight.collider != null;

        RaycastHit2D hitTop = Physics2D.Linecast(
            pos,
            pos + Vector3.up * wallDetectionLength,
            wallLayerMask
        );
        touchingT = hitTop.collider != null;

        RaycastHit2D hitBottom = Physics2D.Linecast(
            pos,
            pos + Vector3.down * wallDetectionLength,
            wallLayerMask
        );
        touchingB = hitBottom.collider != null;
    }

    void OnDrawGizmos()
    {
        // Red marks a probe that found a wall on the last server check, green one that did not.
        Gizmos.color = touchingL ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.left * wallDetectionLength);

        Gizmos.color = touchingR ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.right * wallDetectionLength);

        Gizmos.color = touchingT ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.up * wallDetectionLength);

        Gizmos.color = touchingB ? Color.red : Color.green;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.down * wallDetectionLength);
    }
}
