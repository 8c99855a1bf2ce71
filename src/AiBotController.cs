/*
 * Plays one team of a turn-based puck game on a Mirror server. When GameManager reports that the
 * turn has passed to that team, a coroutine waits for motion to stop and for a set delay. It then
 * predicts each puck's shot with a small circle-cast simulation and sends each path to clients,
 * which animate it as a puck line followed by a ball line. Next it scores every puck on four
 * weighted terms and fires the best one through GameManager.OnPointerUp. Setup must run first
 * because Awake disables the component. PredictTrajectory fills the two shared path buffers, and
 * trajectory scoring reads them, so scoring must come right after a prediction.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class AiBotController : NetworkBehaviour
{
    /// <summary>
    /// Separate from MonoBehaviour.enabled: Update and OnTeamChanged both require this flag and
    /// also require running on the server.
    /// </summary>
    public bool isEnabled;
    public Team aiTeam;
    /// <summary>
    /// Filled once by RefreshAiPucks during Setup. Entries can become null when pucks are
    /// destroyed, and every loop over the list skips nulls.
    /// </summary>
    public List<Puck> aiPucks;
    /// <summary>
    /// Handle of the running TakeAiTurn. OnTeamChanged stops it before starting a new one, so only
    /// one turn sequence runs at a time.
    /// </summary>
    Coroutine aiTurnCoroutine;
    /// <summary>
    /// Client-side handle of the preview animation. HideTrajectoryPreview stops it and clears it.
    /// </summary>
    Coroutine trajectoryPreviewCoroutine;

    [Tooltip("Pause after turn switches before trajectory previews begin.")]
    public float aiTurnDelay = 5f;
    [Tooltip("How long each puck trajectory preview is shown.")]
    public float trajectoryPreviewDuration = 2f;
    /// <summary>
    /// With the defaults of 2 s and 0.4, the puck path grows over the first 0.8 s and the ball path
    /// over the remaining 1.2 s. ClientAnimateTrajectoryPreview clamps the value to the same range
    /// again.
    /// </summary>
    [Tooltip("Share of preview duration used to reveal the puck path before the ball path.")]
    [Range(0.1f, 0.9f)]
    public float puckCastDurationRatio = 0.4f;
    /// <summary>
    /// At SimDt = 1/60 this gives 180 steps. The puck path gains a point every second step, so the
    /// 96-point cap would only be reached after about 190 steps, and the time limit ends the loop
    /// first with the defaults.
    /// </summary>
    [Tooltip("Max simulated seconds per trajectory.")]
    public float trajectorySimMaxTime = 3f;

    [Header("Trajectory visuals")]
    public Color puckTrajectoryColor = new Color(1f, 0.85f, 0.2f, 0.9f);
    public Color ballTrajectoryColor = new Color(0.9f, 0.95f, 1f, 0.9f);
    public float trajectoryLineWidth = 0.08f;
    public int trajectorySortingOrder = 30;

    [Header("Shot scoring weights")]
    public float ballProximityWeight = 1f;
    public float ballBetweenGoalWeight = 1.5f;
    public float trajectoryGoalWeight = 2f;
    public float obstaclePushWeight = 0.75f;
    [Tooltip("Ball within this distance of a blocking puck scores obstacle-push potential.")]
    public float obstacleNearBallDistance = 2f;
    [Tooltip("Any predicted path point within this distance of our own goal is penalized.")]
    public float ownGoalDangerDistance = 3.5f;

    /// <summary>
    /// Every PredictTrajectory call clears and overwrites both buffers. TakeAiTurn copies them into
    /// arrays before sending them to clients, because the next prediction would replace their
    /// contents.
    /// </summary>
    readonly List<Vector2> puckPathBuffer = new List<Vector2>();
    readonly List<Vector2> ballPathBuffer = new List<Vector2>();
    /// <summary>
    /// Created lazily on the machine that draws the preview. They stay null if the sprite shader is
    /// missing, and every drawing helper accepts null lines.
    /// </summary>
    LineRenderer puckTrajectoryLine;
    LineRenderer ballTrajectoryLine;

    void Awake()
    {
        // Keeps Update and the OnEnable subscription off until Setup sets enabled = true, which
        // triggers OnEnable.
        enabled = false;
    }

    void OnEnable()
    {
        GameManager.OnTeamChanged += OnTeamChanged;
    }

    void OnDisable()
    {
        // Unsubscribing, stopping both coroutines and hiding the lines means that disabling the
        // component mid-turn cancels any pending shot and clears the preview.
        GameManager.OnTeamChanged -= OnTeamChanged;

        if (aiTurnCoroutine != null)
        {
            StopCoroutine(aiTurnCoroutine);
            aiTurnCoroutine = null;
        }

        if (trajectoryPreviewCoroutine != null)
        {
            StopCoroutine(trajectoryPreviewCoroutine);
            trajectoryPreviewCoroutine = null;
        }

        HideTrajectoryPreview();
    }

    void Update()
    {
        // Runs only on the server. Each frame this redraws the per-puck debug lines from
        // AnalyzePucks.
        if (!isEnabled || !isServer)
            return;
        if (aiPucks == null || aiPucks.Count == 0)
            return;

        AnalyzePucks();
    }

    /// <summary>
    /// Either field can remain null after this call if CreateTrajectoryLine fails, so callers go
    /// through null-tolerant helpers.
    /// </summary>
    void EnsureTrajectoryLines()
    {
        if (puckTrajectoryLine == null)
            puckTrajectoryLine = CreateTrajectoryLine("PuckTrajectory", puckTrajectoryColor);
        if (ballTrajectoryLine == null)
            ballTrajectoryLine = CreateTrajectoryLine("BallTrajectory", ballTrajectoryColor);
    }

    LineRenderer CreateTrajectoryLine(string name, Color color)
    {
        // Reuses a child of the same name rather than adding a second one. If that child has no
        // LineRenderer, null is returned and no new child is made.
        Transform existing = transform.Find(name);
        if (existing != null)
        {
            LineRenderer existingLine = existing.GetComponent<LineRenderer>();
            if (existingLine != null)
                existingLine.sortingOrder = trajectorySortingOrder;
            return existingLine;
        }

        // Without this shader no line is created, and the preview is simply not drawn on this
        // machine.
        Shader lineShader = Shader.Find("Sprites/Default");
        if (lineShader == null)
            return null;

        var lineObject = new GameObject(name);
        // The line uses world-space positions, so moving the parent does not shift the drawn path.
        lineObject.transform.SetParent(transform, false);

        var line = lineObject.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.startWidth = trajectoryLineWidth;
        line.endWidth = trajectoryLineWidth;
        line.numCapVertices = 4;
        line.sortingOrder = trajectorySortingOrder;
        line.material = new Material(lineShader);
        line.startColor = color;
        line.endColor = color;
        line.positionCount = 0;
        // Starts hidden and empty until a preview supplies points.
        line.enabled = false;
        return line;
    }

    /// <summary>
    /// Scores each puck fully, including the simulated trajectory, so each call reruns
    /// PredictTrajectory once per puck. The strict &gt; keeps the earlier puck when scores tie. The
    /// result is null only when no non-null puck exists.
    /// </summary>
    public Puck GetBestPuck()
    {
        PuckShotScore best = default;
        // Starting from float.MinValue means the first non-null puck is always taken, even if
        // negative weights make every total negative.
        best.totalScore = float.MinValue;

        foreach (Puck puck in aiPucks)
        {
            if (puck == null)
                continue;

            PuckShotScore score = ScorePuck(puck);
            if (score.totalScore > best.totalScore)
                best = score;
        }

        if (best.puck != null)
        {
            Logger.Log(
                $"AI best puck {best.puck.name}: total={best.totalScore:F2} " +
                $"(prox={best.ballProximityScore:F2}, between={best.ballBetweenGoalScore:F2}, " +
                $"traj={best.trajectoryGoalScore:F2}, push={best.obstaclePushScore:F2})");
        }

        return best.puck;
    }

    /// <summary>
    /// Holds the four unweighted component scores, each in [0, 1], alongside their weighted total.
    /// </summary>
    struct PuckShotScore
    {
        public Puck puck;
        public float totalScore;
        public float ballProximityScore;
        public float ballBetweenGoalScore;
        public float trajectoryGoalScore;
        public float obstaclePushScore;
    }

    /// <summary>
    /// If the GameManager or the ball is missing, the puck comes back with an all-zero score, so
    /// GetBestPuck can still select it.
    /// </summary>
    PuckShotScore ScorePuck(Puck puck)
    {
        GameManager gm = GameManager.instance;
        var result = new PuckShotScore { puck = puck };

        if (gm == null || gm.ball == null || puck == null)
            return result;

        Vector2 puckPos = puck.transform.position;
        Vector2 ballPos = gm.ball.position;
        Vector2 attackGoalPos = GetAttackGoalPosition();
        Vector2 ownGoalPos = GetDefendedGoalPosition();
        // Normalises distances against twice the field size, with a floor of 1. For example, with
        // fieldSize 10 the limit is 20, and a puck 5 away from the ball gets a proximity score of
        // 0.75.
        float maxDist = Mathf.Max(gm.fieldSize * 2f, 1f);

        float centerDist = Vector2.Distance(puckPos, ballPos);
        result.ballProximityScore = 1f - Mathf.Clamp01(centerDist / maxDist);
        result.ballBetweenGoalScore = ScoreBallBetweenPuckAndGoal(puckPos, ballPos, attackGoalPos);
        result.obstaclePushScore = ScoreObstaclePushPotential(puck, puckPos, ballPos);

        // Must come before ScoreTrajectoryTowardGoal, which reads the buffers this call fills.
        PredictTrajectory(puck, puckPathBuffer, ballPathBuffer);
        result.trajectoryGoalScore = ScoreTrajectoryTowardGoal(ballPos, attackGoalPos, ownGoalPos);

        result.totalScore =
            result.ballProximityScore * ballProximityWeight
            + result.ballBetweenGoalScore * ballBetweenGoalWeight
            + result.trajectoryGoalScore * trajectoryGoalWeight
            + result.obstaclePushScore * obstaclePushWeight;

        return result;
    }

    Vector2 GetAttackGoalPosition()
    {
        // The goal paired with aiTeam is the target, taken either from the Goal.RedGoal or
        // Goal.BlueGoal static or from a scene search matching g.team == aiTeam. Vector2.zero is
        // returned when none is found.
        Goal goal = aiTeam == Team.Red ? Goal.RedGoal : Goal.BlueGoal;
        if (goal != null)
            return goal.transform.position;

        foreach (Goal g in FindObjectsByType<Goal>(FindObjectsSortMode.None))
        {
            if (g != null && g.team == aiTeam)
                return g.transform.position;
        }

        return Vector2.zero;
    }

    Vector2 GetDefendedGoalPosition()
    {
        // Returns the goal not matched by aiTeam. A zero result turns off the own-goal penalty in
        // ScoreTrajectoryTowardGoal.
        Goal goal = aiTeam == Team.Red ? Goal.BlueGoal : Goal.RedGoal;
        if (goal != null)
            return goal.transform.position;

        foreach (Goal g in FindObjectsByType<Goal>(FindObjectsSortMode.None))
        {
            if (g != null && g.team != aiTeam)
                return g.transform.position;
        }

        return Vector2.zero;
    }

    /// <summary>
    /// Scores how well the ball sits on the puck's shot line toward the goal. On that line the
    /// score is (along / puckGoalDist)². For example, with the puck at (0,0), the goal at (10,0)
    /// and the ball at (4,0): alignment is 0.4, proximity is 1 − 6/10 = 0.4, and the score is 0.16.
    /// Moving the ball to (9,0) gives 0.81.
    /// </summary>
    static float ScoreBallBetweenPuckAndGoal(Vector2 puckPos, Vector2 ballPos, Vector2 goalPos)
    {
        Vector2 puckToGoal = goalPos - puckPos;
        float puckGoalDist = puckToGoal.magnitude;
        // A puck sitting on the goal point would make the normalisation divide by zero.
        if (puckGoalDist < 0.01f)
            return 0f;

        float ballAlongShot = Vector2.Dot(ballPos - puckPos, puckToGoal.normalized);
        // The ball is level with or behind the puck relative to the goal.
        if (ballAlongShot <= 0f)
            return 0f;

        float ballGoalDist = Vector2.Distance(ballPos, goalPos);
        // The ball is no closer to the goal than the puck, so hitting it would not advance it.
        if (ballGoalDist >= puckGoalDist)
            return 0f;

        float alignment = Mathf.Clamp01(ballAlongShot / puckGoalDist);
        float proximityToGoal = 1f - Mathf.Clamp01(ballGoalDist / puckGoalDist);
        return alignment * proximityToGoal;
    }

    /// <summary>
    /// Returns 1 when nothing blocks the line from puck to ball. Otherwise it returns the best
    /// nearness to the ball among the blockers, so a puck can still score when it could knock an
    /// obstacle into the ball.
    /// </summary>
    float ScoreObstaclePushPotential(Puck puck, Vector2 puckPos, Vector2 ballPos)
    {
        if (HasDirectLineToBall(puck, puckPos, ballPos))
            return 1f;

        RaycastHit2D[] hits = Physics2D.LinecastAll(puckPos, ballPos);
        float best = 0f;

        foreach (RaycastHit2D hit in hits)
        {
            if (hit.collider == null || hit.collider.transform == puck.transform)
                continue;
            if (hit.collider.GetComponent<Ball>() != null)
                continue;

            float distToBall = Vector2.Distance(hit.point, ballPos);
            // nearness = 1 − distance / obstacleNearBallDistance. The Mathf.Max guard keeps a zero
            // setting from dividing by zero.
            float nearness = 1f - Mathf.Clamp01(distToBall / Mathf.Max(obstacleNearBallDistance, 0.01f));
            if (nearness > best)
                best = nearness;
        }

        return best;
    }

    /// <summary>
    /// Prefers the predicted ball path: 70% for how well its final heading points at the goal and
    /// 30% for how much closer it ends up. For example, a ball starting 10 from the goal that ends
    /// 4 away heading straight at it scores 0.7 + 0.3 × 0.6 = 0.88. If the ball is never hit, only
    /// the puck's final heading counts, scaled by 0.35. If neither path has two points, the score
    /// is 0.
    /// </summary>
    float ScoreTrajectoryTowardGoal(Vector2 ballStartPos, Vector2 goalPos, Vector2 defendedGoalPos)
    {
        // A zero goal position means GetAttackGoalPosition found no goal.
        if (goalPos.sqrMagnitude < 0.0001f)
            return 0f;

        float towardScore = 0f;
        Vector2 movementDir = Vector2.zero;
        Vector2 finalPathPoint;
        float ownGoalProximity;

        if (ballPathBuffer.Count >= 2)
        {
            Vector2 end = ballPathBuffer[ballPathBuffer.Count - 1];
            Vector2 prev = ballPathBuffer[ballPathBuffer.Count - 2];
            movementDir = end - prev;
            // Identical last two points mean the body has stopped, so it has no heading to score.
            if (movementDir.sqrMagnitude < 0.0001f)
                return 0f;

            movementDir.Normalize();
            Vector2 toGoalFromEnd = (goalPos - end).normalized;
            float alignment = Mathf.Max(0f, Vector2.Dot(movementDir, toGoalFromEnd));

            float originalDist = Vector2.Distance(ballStartPos, goalPos);
            float remainingDist = Vector2.Distance(end, goalPos);
            float positionGain = originalDist > 0.01f
                ? Mathf.Clamp01(1f - remainingDist / originalDist)
                : 0f;

            towardScore = alignment * 0.7f + positionGain * 0.3f;
        }
        else if (puckPathBuffer.Count >= 2)
        {
            Vector2 end = puckPathBuffer[puckPathBuffer.Count - 1];
            Vector2 prev = puckPathBuffer[puckPathBuffer.Count - 2];
            movementDir = end - prev;
            if (movementDir.sqrMagnitude < 0.0001f)
                return 0f;

            movementDir.Normalize();
            Vector2 toGoalFromEnd = (goalPos - end).normalized;
            towardScore = Mathf.Max(0f, Vector2.Dot(movementDir, toGoalFromEnd)) * 0.35f;
        }

        // When a defended goal is known, the result is multiplied by two factors: one minus how
        // directly the final heading points at that goal, and one minus the worst path danger near
        // it.
        if (towardScore <= 0f || defendedGoalPos.sqrMagnitude < 0.0001f)
            return towardScore;

        // A positive towardScore means one of the branches above ran, so the buffer indexed here
        // has at least two points.
        finalPathPoint = ballPathBuffer.Count >= 2
            ? ballPathBuffer[ballPathBuffer.Count - 1]
            : puckPathBuffer[puckPathBuffer.Count - 1];

        Vector2 toOwnGoal = (defendedGoalPos - finalPathPoint).normalized;
        float towardOwnGoal = Mathf.Max(0f, Vector2.Dot(movementDir, toOwnGoal));
        ownGoalProximity = GetTrajectoryOwnGoalProximity(defendedGoalPos);

        // For example, a towardScore of 0.88 with no heading toward the own goal and a worst
        // danger of 0.25 gives 0.88 × 1 × 0.75 = 0.66.
        return towardScore * (1f - towardOwnGoal) * (1f - ownGoalProximity);
    }

    /// <summary>
    /// Takes the worst danger over every point of both paths, so a single pass near the own goal is
    /// enough to suppress an otherwise good shot.
    /// </summary>
    float GetTrajectoryOwnGoalProximity(Vector2 defendedGoalPos)
    {
        float proximityRadius = Mathf.Max(ownGoalDangerDistance, 0.01f);
        float worst = 0f;

        for (int i = 0; i < puckPathBuffer.Count; i++)
            worst = Mathf.Max(worst, GetPointOwnGoalDanger(puckPathBuffer[i], defendedGoalPos, proximityRadius));

        for (int i = 0; i < ballPathBuffer.Count; i++)
            worst = Mathf.Max(worst, GetPointOwnGoalDanger(ballPathBuffer[i], defendedGoalPos, proximityRadius));

        return worst;
    }

    static float GetPointOwnGoalDanger(Vector2 point, Vector2 defendedGoalPos, float radius)
    {
        // With radius 3.5, a point 1.75 away gives t = 0.5 and a danger of 0.25.
        float dist = Vector2.Distance(point, defendedGoalPos);
        if (dist >= radius)
            return 0f;

        // Strongest penalty when the path arrives at the goal; fades with distance.
        float t = 1f - dist / radius;
        return t * t;
    }

    /// <summary>
    /// A lighter version of ScorePuck: it skips the trajectory term and never calls
    /// PredictTrajectory, so the shared buffers are left untouched. It draws one Debug.DrawLine per
    /// puck toward the ball and returns the highest-scoring puck.
    /// </summary>
    public Puck AnalyzePucks()
    {
        if (GameManager.instance == null || GameManager.instance.ball == null)
            return null;

        Vector2 ballPos = GameManager.instance.ball.position;
        Vector2 attackGoal = GetAttackGoalPosition();
        float maxDist = Mathf.Max(GameManager.instance.fieldSize * 2f, 1f);

        Puck bestPuck = null;
        float bestScore = float.MinValue;

        foreach (Puck puck in aiPucks)
        {
            if (puck == null)
                continue;

            Vector2 puckPos = puck.transform.position;
            bool hasDirectLine = HasDirectLineToBall(puck, puckPos, ballPos);
            float proximity = 1f - Mathf.Clamp01(Vector2.Distance(puckPos, ballPos) / maxDist);
            float between = ScoreBallBetweenPuckAndGoal(puckPos, ballPos, attackGoal);
            float push = ScoreObstaclePushPotential(puck, puckPos, ballPos);
            float score = proximity * ballProximityWeight
                + between * ballBetweenGoalWeight
                + push * obstaclePushWeight;

            // The colour is normalised by the best score reachable without the trajectory term,
            // which is 5.25 − 2 = 3.25 with the defaults. A score of 1.625 therefore lands halfway
            // between red and green, and Color.Lerp clamps anything outside the range.
            Color lineColor = Color.Lerp(Color.red, Color.green, score / Mathf.Max(GetMaxPossibleScore() - trajectoryGoalWeight, 0.01f));
            // A blocked puck that can still push an obstacle onto the ball is tinted toward cyan
            // in proportion to its push score.
            if (!hasDirectLine && push > 0.25f)
                lineColor = Color.Lerp(lineColor, Color.cyan, push);

            Debug.DrawLine(puckPos, ballPos, lineColor);

            if (score > bestScore)
            {
                bestScore = score;
                bestPuck = puck;
            }
        }

        return bestPuck;
    }

    float GetMaxPossibleScore()
    {
        return ballProximityWeight + ballBetweenGoalWeight + trajectoryGoalWeight + obstaclePushWeight;
    }

    /// <summary>
    /// Fallback used by TakeAiTurn when GetBestPuck returns null. Distance is measured in 2D, so z
    /// is ignored.
    /// </summary>
    Puck GetClosestPuckToBall()
    {
        if (GameManager.instance == null || GameManager.instance.ball == null)
            return null;

        Vector3 ballPos = GameManager.instance.ball.position;
        Puck closest = null;
        float closestDist = float.MaxValue;

        foreach (Puck puck in aiPucks)
        {
            if (puck == null)
                continue;

            float dist = Vector2.Distance(puck.transform.position, ballPos);
            if (dist < closestDist)
            {
                closestDist = dist;
                closest = puck;
            }
        }

        return closest;
    }

    /// <summary>
    /// Returns false as soon as the linecast hits any collider other than the puck's own transform
    /// or a Ball. Trigger colliders are not filtered out here, unlike in the circle casts of the
    /// simulation.
    /// </summary>
    bool HasDirectLineToBall(Puck puck, Vector3 from, Vector3 to)
    {
        RaycastHit2D[] hits = Physics2D.LinecastAll(from, to);

        foreach (RaycastHit2D hit in hits)
        {
            if (hit.collider == null || hit.collider.transform == puck.transform)
                continue;

            if (hit.collider.GetComponent<Ball>() == null)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Starts a turn only on the server, only for the AI's own team, and only once the game has
    /// started. Any earlier turn coroutine is stopped so that repeated notifications cannot queue
    /// two shots.
    /// </summary>
    void OnTeamChanged(Team team)
    {
        if (!isEnabled || !isServer)
            return;

        if (team != aiTeam)
            return;

        if (GameManager.instance == null || !GameManager.instance.gameStarted)
            return;

        if (aiTurnCoroutine != null)
            StopCoroutine(aiTurnCoroutine);

        aiTurnCoroutine = StartCoroutine(TakeAiTurn());
    }

    IEnumerator TakeAiTurn()
    {
        // Yields one frame before reading GameManager state.
        yield return null;

        GameManager gm = GameManager.instance;
        // Waits until the pucks and ball in play have stopped moving, as reported by m_isMoving.
        while (gm != null && gm.m_isMoving)
            yield return null;

        if (gm == null || !gm.gameStarted)
            yield break;

        if (gm.SelectedTeam != aiTeam)
            yield break;

        if (aiTurnDelay > 0f)
            yield return new WaitForSeconds(aiTurnDelay);

        // Checked again after the delay, since the turn or the motion state may have changed while
        // waiting.
        if (gm == null || gm.SelectedTeam != aiTeam)
            yield break;
        if (gm.m_isMoving)
            yield break;

        // Each preview runs PredictTrajectory and copies the buffers to arrays before sending
        // them, because the next prediction and GetBestPuck overwrite the buffers. The turn is
        // abandoned if control passes away or something starts moving during a preview.
        foreach (Puck puck in aiPucks)
        {
            if (puck == null)
                continue;

            PredictTrajectory(puck, puckPathBuffer, ballPathBuffer);
            Vector2[] puckPoints = puckPathBuffer.ToArray();
            Vector2[] ballPoints = ballPathBuffer.ToArray();
            yield return AnimateTrajectoryPreview(puckPoints, ballPoints);

            if (gm == null || gm.SelectedTeam != aiTeam || gm.m_isMoving)
            {
                HideTrajectoryPreview();
                RpcHideTrajectoryPreview();
                yield break;
            }

            // Clears this puck's lines on the server and on all clients before the next preview.
            HideTrajectoryPreview();
            RpcHideTrajectoryPreview();
        }

        // GetBestPuck simulates every puck again. The closest puck is used only when no score
        // produced a puck.
        Puck shootingPuck = GetBestPuck();
        if (shootingPuck == null)
            shootingPuck = GetClosestPuckToBall();

        if (shootingPuck == null)
            yield break;

        // The shot goes through GameManager with the vector from ComputeLaunchDirection, the same
        // one GetLaunchVelocity used for the preview, so the preview and the shot start from the
        // same input.
        GameManager.SelectedPuck = shootingPuck;
        Vector2 launchDir = ComputeLaunchDirection(shootingPuck);
        gm.OnPointerUp(launchDir);
        aiTurnCoroutine = null;
    }

    /// <summary>
    /// A kinematic simulation in fixed SimDt steps. Until the shooter touches the ball, which is
    /// held at rest, it moves with circle casts against every collider. After impact, each body
    /// only reflects off non-ball colliders. Puck points are recorded every second step. The ball
    /// path is simulated again separately, starting from the impact state.
    /// </summary>
    void PredictTrajectory(Puck shootingPuck, List<Vector2> puckPath, List<Vector2> ballPath)
    {
        // Cleared first so that every early return leaves both paths empty, which the scoring and
        // preview code treat as having no data.
        puckPath.Clear();
        ballPath.Clear();

        GameManager gm = GameManager.instance;
        if (gm == null || gm.ball == null || shootingPuck == null || shootingPuck.rb == null)
            return;

        Collider2D shooterCollider = shootingPuck.GetComponent<Collider2D>();
        Collider2D ballCollider = gm.ball.GetComponent<Collider2D>();
        if (shooterCollider == null || ballCollider == null)
            return;

        float shooterRadius = GetColliderRadius(shooterCollider, shootingPuck.transform);
        float ballRadius = GetColliderRadius(ballCollider, gm.ball.transform);
        // Floors keep the impulse and velocity divisions finite for zero-mass bodies.
        float shooterMass = Mathf.Max(shootingPuck.rb.mass, 0.01f);
        float ballMass = Mathf.Max(gm.ball.mass, 0.01f);
        float shooterBounce = GetBounciness(shooterCollider);
        float ballBounce = GetBounciness(ballCollider);

        Vector2 shooterPos = shootingPuck.transform.position;
        Vector2 shooterVel = GetLaunchVelocity(shootingPuck);
        Vector2 ballPos = gm.ball.position;
        Vector2 ballVel = Vector2.zero;
        bool ballReleased = false;

        puckPath.Add(shooterPos);

        float simTime = 0f;
        int step = 0;
        Vector2 ballPathStartPos = ballPos;
        Vector2 ballPathStartVel = Vector2.zero;

        // Ends at the time limit, at the 96-point cap on the puck path, or once both bodies have
        // stopped.
        while (simTime < trajectorySimMaxTime && puckPath.Count < MaxPathPoints)
        {
            simTime += SimDt;
            step++;

            bool shooterMoving = shooterVel.sqrMagnitude > 0.0001f;
            bool ballMoving = ballReleased && ballVel.sqrMagnitude > 0.0001f;

            if (!shooterMoving && !ballMoving)
                break;

            bool ballWasReleased = ballReleased;

            // Before impact, AdvanceShootingPuck handles contact with the ball. Afterwards the two
            // bodies are never tested against each other again.
            if (!ballReleased && shooterMoving)
            {
                AdvanceShootingPuck(
                    ref shooterPos, ref shooterVel, shooterRadius, shootingPuck.rb.linearDamping, SimDt,
                    shooterCollider, shooterMass, shooterBounce,
                    ref ballPos, ref ballVel, ref ballReleased, ballRadius, ballMass, ballBounce);
            }
            else
            {
                if (shooterMoving)
                    AdvanceWallsOnly(ref shooterPos, ref shooterVel, shooterRadius, shootingPuck.rb.linearDamping, SimDt,
                        shooterCollider, shooterBounce);

                if (ballReleased && ballMoving)
                    AdvanceWallsOnly(ref ballPos, ref ballVel, ballRadius, gm.ball.linearDamping, SimDt,
                        ballCollider, ballBounce);
            }

            // Records the ball's position and velocity on the step of impact, after separation, as
            // the starting state for SimulateBallPathAfterImpact.
            if (ballReleased && !ballWasReleased)
            {
                ballPathStartPos = ballPos;
                ballPathStartVel = ballVel;
            }

            // Halves the number of puck samples to about 30 per simulated second.
            if (step % 2 == 0)
                puckPath.Add(shooterPos);
        }

        if (ballReleased)
            SimulateBallPathAfterImpact(gm, ballCollider, ballRadius, ballBounce, ballPathStartPos, ballPathStartVel, ballPath);

        // If the loop ended before a second sample, a point 0.5 units along the velocity gives the
        // preview a visible segment.
        if (puckPath.Count == 1 && shooterVel.sqrMagnitude > 0.0001f)
            puckPath.Add(shooterPos + shooterVel.normalized * 0.5f);
    }

    /// <summary>
    /// The ball gets its own full time budget and point cap, counted from the moment of impact
    /// rather than from the start of the shot.
    /// </summary>
    void SimulateBallPathAfterImpact(GameManager gm, Collider2D ballCollider, float ballRadius, float ballBounce,
        Vector2 ballPos, Vector2 ballVel, List<Vector2> ballPath)
    {
        ballPath.Clear();
        AppendBallPathPoint(ballPath, ballPos);

        float simTime = 0f;

        while (simTime < trajectorySimMaxTime && ballPath.Count < MaxPathPoints)
        {
            if (ballVel.sqrMagnitude <= 0.0001f)
                break;

            simTime += SimDt;

            AdvanceWallsOnly(ref ballPos, ref ballVel, ballRadius, gm.ball.linearDamping, SimDt,
                ballCollider, ballBounce);

            AppendBallPathPoint(ballPath, ballPos);
        }

        // A ball that moved less than 0.05 still gets a direction stub of length max(speed × 0.35,
        // 0.75). For example, speed 4 gives 1.4 units.
        if (ballPath.Count == 1 && ballVel.sqrMagnitude > 0.0001f)
            AppendBallPathPoint(ballPath, ballPos + ballVel.normalized * Mathf.Max(ballVel.magnitude * 0.35f, 0.75f));
    }

    /// <summary>
    /// Drops points within 0.05 of the previous one, so a slowing ball does not pile up
    /// near-duplicate points and use up the 96-point cap.
    /// </summary>
    static void AppendBallPathPoint(List<Vector2> ballPath, Vector2 point)
    {
        if (ballPath.Count > 0 && Vector2.Distance(ballPath[ballPath.Count - 1], point) < 0.05f)
            return;

        ballPath.Add(point);
    }

    /// <summary>
    /// Advances one step: damping, then a circle cast along the step that stops at the nearest
    /// non-trigger collider other than the shooter itself. The ball's collider is still at the
    /// scene position matching ballPos, since the ball has not moved before release. On any hit,
    /// the rest of the step's distance is dropped.
    /// </summary>
    void AdvanceShootingPuck(ref Vector2 pos, ref Vector2 vel, float radius, float damping, float dt,
        Collider2D selfCollider, float selfMass, float selfBounce,
        ref Vector2 ballPos, ref Vector2 ballVel, ref bool ballReleased, float ballRadius, float ballMass, float ballBounce)
    {
        ApplyDamping(ref vel, damping, dt);

        if (vel.sqrMagnitude < 0.0001f)
            return;

        Vector2 moveDelta = vel * dt;
        float moveDist = moveDelta.magnitude;
        Vector2 moveDir = moveDelta / moveDist;

        RaycastHit2D[] hits = Physics2D.CircleCastAll(pos, radius * 0.98f, moveDir, moveDist);
        RaycastHit2D? firstHit = null;
        float firstDist = float.MaxValue;

        foreach (RaycastHit2D hit in hits)
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider == selfCollider)
                continue;

            if (hit.distance < firstDist)
            {
                firstDist = hit.distance;
                firstHit = hit;
            }
        }

        if (firstHit.HasValue)
        {
            RaycastHit2D hit = firstHit.Value;
            // Places the centre one radius out from the contact point along the surface normal.
            pos = hit.point + hit.normal * radius;

            if (hit.collider.GetComponent<Ball>() != null && !ballReleased)
            {
                // Restitution is the mean of the two bouncinesses, for example (0.8 + 0.6) / 2 =
                // 0.7.
                float restitution = (selfBounce + ballBounce) * 0.5f;
                ResolveCircleCollision(ref vel, selfMass, ref ballVel, ballMass, pos, ballPos, restitution);
                ballReleased = true;
                SeparateCircles(ref pos, radius, ref ballPos, ballRadius);
            }
            else
            {
                float wallBounce = GetBounciness(hit.collider);
                // Reflects off the surface, scaled only by that collider's bounciness, or 0.8 when
                // it has no material.
                vel = Vector2.Reflect(vel, hit.normal) * wallBounce;
            }

            return;
        }

        pos += moveDelta;

        if (!ballReleased)
        {
            // Catches contact with the ball that the cast did not report, by checking whether the
            // two circles overlap after the move.
            float distToBall = Vector2.Distance(pos, ballPos);
            if (distToBall < radius + ballRadius)
            {
                float restitution = (selfBounce + ballBounce) * 0.5f;
                ResolveCircleCollision(ref vel, selfMass, ref ballVel, ballMass, pos, ballPos, restitution);
                ballReleased = true;
                SeparateCircles(ref pos, radius, ref ballPos, ballRadius);
            }
        }
    }

    /// <summary>
    /// Same stepping as AdvanceShootingPuck, but Ball colliders are ignored, so bodies after impact
    /// only interact with walls and other scene colliders.
    /// </summary>
    void AdvanceWallsOnly(ref Vector2 pos, ref Vector2 vel, float radius, float damping, float dt,
        Collider2D selfCollider, float selfBounce)
    {
        ApplyDamping(ref vel, damping, dt);

        if (vel.sqrMagnitude < 0.0001f)
            return;

        Vector2 moveDelta = vel * dt;
        float moveDist = moveDelta.magnitude;
        Vector2 moveDir = moveDelta / moveDist;

        RaycastHit2D[] hits = Physics2D.CircleCastAll(pos, radius * 0.98f, moveDir, moveDist);
        RaycastHit2D? firstHit = null;
        float firstDist = float.MaxValue;

        foreach (RaycastHit2D hit in hits)
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider == selfCollider)
                continue;
            if (hit.collider.GetComponent<Ball>() != null)
                continue;

            if (hit.distance < firstDist)
            {
                firstDist = hit.distance;
                firstHit = hit;
            }
        }

        if (firstHit.HasValue)
        {
            RaycastHit2D hit = firstHit.Value;
            pos = hit.point + hit.normal * radius;
            float wallBounce = GetBounciness(hit.collider);
            vel = Vector2.Reflect(vel, hit.normal) * wallBounce;
            return;
        }

        pos += moveDelta;
    }

    /// <summary>
    /// Applies the factor 1 / (1 + damping × dt) each step. For example, damping 1 at 60 Hz
    /// multiplies speed by about 0.9836 per step.
    /// </summary>
    static void ApplyDamping(ref Vector2 vel, float damping, float dt)
    {
        if (damping <= 0f)
            return;

        vel *= 1f / (1f + damping * dt);
    }

    /// <summary>
    /// Applies an impulse along the line between the centres. For example, with equal masses of 1,
    /// A moving at 5 toward a resting B and restitution 1: approachSpeed is −5, the impulse is 5, A
    /// stops and B leaves at 5.
    /// </summary>
    static void ResolveCircleCollision(ref Vector2 velA, float massA, ref Vector2 velB, float massB,
        Vector2 posA, Vector2 posB, float restitution)
    {
        Vector2 normal = posB - posA;
        // When the centres coincide, an arbitrary up normal avoids normalising a zero vector.
        if (normal.sqrMagnitude < 0.0001f)
            normal = Vector2.up;
        normal.Normalize();

        float approachSpeed = Vector2.Dot(velB - velA, normal);
        // Bodies that are already separating are left unchanged.
        if (approachSpeed > 0f)
            return;

        Vector2 impulse = -(1f + restitution) * approachSpeed / (1f / massA + 1f / massB) * normal;
        velA -= impulse / massA;
        velB += impulse / massB;
    }

    /// <summary>
    /// Moves each circle by half the overlap along the line between centres. For example, radii 0.5
    /// and 0.5 at distance 0.8 overlap by 0.2, so each moves 0.1. The ball's moved position becomes
    /// the start of its path.
    /// </summary>
    static void SeparateCircles(ref Vector2 posA, float radiusA, ref Vector2 posB, float radiusB)
    {
        Vector2 delta = posB - posA;
        float dist = delta.magnitude;
        float minDist = radiusA + radiusB;
        float overlap = minDist - dist;

        if (overlap <= 0f)
            return;

        Vector2 normal = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector2.up;
        posA -= normal * (overlap * 0.5f);
        posB += normal * (overlap * 0.5f);
    }

    /// <summary>
    /// A circle's radius is scaled by the larger absolute axis of lossyScale, and the collider
    /// offset is not included. Any other collider shape uses 0.45.
    /// </summary>
    static float GetColliderRadius(Collider2D collider, Transform t)
    {
        if (collider is CircleCollider2D circle)
        {
            float scale = Mathf.Max(Mathf.Abs(t.lossyScale.x), Mathf.Abs(t.lossyScale.y));
            return circle.radius * scale;
        }
        return 0.45f;
    }

    static float GetBounciness(Collider2D collider)
    {
        if (collider != null && collider.sharedMaterial != null)
            return collider.sharedMaterial.bounciness;
        return 0.8f;
    }

    /// <summary>
    /// impulse = puckForce × puckForceCurve(|launchDir|). The velocity is −launchDir × impulse /
    /// mass, so speed grows with both the curve value and the vector's length. For example, with
    /// length 4, force 10, a curve value of 1 and mass 2, the speed is 20.
    /// </summary>
    Vector2 GetLaunchVelocity(Puck puck)
    {
        GameManager gm = GameManager.instance;
        Vector2 launchDir = ComputeLaunchDirection(puck);
        float impulse = gm.puckForce * gm.puckForceCurve.Evaluate(launchDir.magnitude);
        return -launchDir * impulse / Mathf.Max(puck.rb.mass, 0.01f);
    }

    /// <summary>
    /// Places a drag point 4 world units from the puck on the side away from the ball, converts it
    /// into the puck's local space and clamps it to length 4. For an unrotated, unscaled puck,
    /// negating the result points at the ball. If the puck and ball coincide, the direction is
    /// zero.
    /// </summary>
    Vector2 ComputeLaunchDirection(Puck puck)
    {
        Vector2 puckPos = puck.transform.position;
        Vector2 ballPos = GameManager.instance.ball.position;
        Vector2 dirToBall = (puckPos - ballPos).normalized;
        Vector2 dragPoint = puckPos + dirToBall * MaxLaunchDirectionMagnitude;
        Vector2 localDrag = puck.transform.InverseTransformPoint(dragPoint);

        return Vector2.ClampMagnitude(localDrag, MaxLaunchDirectionMagnitude);
    }

    /// <summary>
    /// Simulation steps run at 60 Hz. MaxPathPoints caps the puck path loop and the ball path loop.
    /// </summary>
    const float SimDt = 1f / 60f;
    const float MaxLaunchDirectionMagnitude = 4f;
    const int MaxPathPoints = 96;

    /// <summary>
    /// The server only triggers the client animation and then waits the same duration. The clients
    /// time their animations independently.
    /// </summary>
    IEnumerator AnimateTrajectoryPreview(Vector2[] puckPoints, Vector2[] ballPoints)
    {
        RpcAnimateTrajectoryPreview(puckPoints, ballPoints);
        yield return new WaitForSeconds(Mathf.Max(trajectoryPreviewDuration, 0.01f));
    }

    /// <summary>
    /// Runs on every client, including a host. Any preview already animating is stopped before the
    /// new one starts.
    /// </summary>
    [ClientRpc]
    void RpcAnimateTrajectoryPreview(Vector2[] puckPoints, Vector2[] ballPoints)
    {
        if (trajectoryPreviewCoroutine != null)
            StopCoroutine(trajectoryPreviewCoroutine);

        trajectoryPreviewCoroutine = StartCoroutine(ClientAnimateTrajectoryPreview(puckPoints, ballPoints));
    }

    /// <summary>
    /// Draws the puck path over the first part of the duration, then the ball path over the rest,
    /// and finally leaves both complete lines visible until they are hidden. For example, with a
    /// phase of 0.4 at t = 0.6, the puck line is full and the ball line shows (0.6 − 0.4) / 0.6 ≈
    /// 33%.
    /// </summary>
    IEnumerator ClientAnimateTrajectoryPreview(Vector2[] puckPoints, Vector2[] ballPoints)
    {
        EnsureTrajectoryLines();
        // This runs inside StartCoroutine's first synchronous step, before the new handle is
        // assigned, so it stops only an earlier handle and clears both lines.
        HideTrajectoryPreview();

        float duration = Mathf.Max(trajectoryPreviewDuration, 0.01f);
        float puckPhase = Mathf.Clamp(puckCastDurationRatio, 0.1f, 0.9f);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            if (t < puckPhase)
            {
                float progress = t / puckPhase;
                SetPartialLine(puckTrajectoryLine, puckPoints, puckTrajectoryColor, progress);
                SetPartialLine(ballTrajectoryLine, ballPoints, ballTrajectoryColor, 0f);
            }
            else
            {
                SetPartialLine(puckTrajectoryLine, puckPoints, puckTrajectoryColor, 1f);
                float ballProgress = (t - puckPhase) / (1f - puckPhase);
                SetPartialLine(ballTrajectoryLine, ballPoints, ballTrajectoryColor, ballProgress);
            }

            yield return null;
        }

        ApplyTrajectoryPreview(puckPoints, ballPoints);
        trajectoryPreviewCoroutine = null;
    }

    /// <summary>
    /// Draws the prefix of the polyline whose length is progress × total length, ending at an
    /// interpolated point. For example, with points (0,0), (2,0), (4,0) and progress 0.75, the
    /// target is 3, so the line shows (0,0), (2,0), (3,0).
    /// </summary>
    static void SetPartialLine(LineRenderer line, Vector2[] points, Color color, float progress)
    {
        if (line == null)
            return;

        if (points == null || points.Length == 0)
        {
            line.positionCount = 0;
            line.enabled = false;
            return;
        }

        line.enabled = true;
        line.startColor = color;
        line.endColor = color;

        // A progress of zero hides the line even though it was just enabled above.
        if (progress <= 0f)
        {
            line.positionCount = 0;
            line.enabled = false;
            return;
        }

        if (points.Length == 1)
        {
            line.positionCount = 1;
            line.SetPosition(0, new Vector3(points[0].x, points[0].y, 0f));
            return;
        }

        if (progress >= 1f)
        {
            SetLinePositions(line, points, color);
            return;
        }

        float totalLength = 0f;
        for (int i = 1; i < points.Length; i++)
            totalLength += Vector2.Distance(points[i - 1], points[i]);

        // A polyline of zero length cannot be measured out, so it is drawn whole.
        if (totalLength < 0.0001f)
        {
            SetLinePositions(line, points, color);
            return;
        }

        float targetLength = totalLength * progress;
        float accumulated = 0f;
        int endIndex = 1;

        // Finds the first segment that reaches the target length. endIndex counts the points to
        // draw, including that segment's end.
        for (int i = 1; i < points.Length; i++)
        {
            float segmentLength = Vector2.Distance(points[i - 1], points[i]);
            if (accumulated + segmentLength >= targetLength)
            {
                endIndex = i + 1;
                break;
            }

            endIndex = i + 1;
            accumulated += segmentLength;
        }

        line.positionCount = endIndex;
        line.SetPosition(0, new Vector3(points[0].x, points[0].y, 0f));

        accumulated = 0f;
        for (int i = 1; i < endIndex; i++)
        {
            if (i < endIndex - 1)
            {
                line.SetPosition(i, new Vector3(points[i].x, points[i].y, 0f));
                accumulated += Vector2.Distance(points[i - 1], points[i]);
            }
            else
            {
                // The last drawn point is moved back along its segment so the line stops exactly
                // at targetLength.
                float segmentLength = Vector2.Distance(points[i - 1], points[i]);
                float remaining = targetLength - accumulated;
                float segmentT = segmentLength > 0.0001f ? remaining / segmentLength : 1f;
                Vector2 partialPoint = Vector2.Lerp(points[i - 1], points[i], segmentT);
                line.SetPosition(i, new Vector3(partialPoint.x, partialPoint.y, 0f));
            }
        }
    }

    /// <summary>
    /// Draws both complete paths at once on every client, without animation.
    /// </summary>
    [ClientRpc]
    void RpcShowTrajectoryPreview(Vector2[] puckPoints, Vector2[] ballPoints)
    {
        ApplyTrajectoryPreview(puckPoints, ballPoints);
    }

    void ApplyTrajectoryPreview(Vector2[] puckPoints, Vector2[] ballPoints)
    {
        EnsureTrajectoryLines();
        SetLinePositions(puckTrajectoryLine, puckPoints, puckTrajectoryColor);
        SetLinePositions(ballTrajectoryLine, ballPoints, ballTrajectoryColor);
    }

    [ClientRpc]
    void RpcHideTrajectoryPreview()
    {
        HideTrajectoryPreview();
    }

    /// <summary>
    /// Stops any running animation, then empties and disables both lines. It does nothing for lines
    /// that were never created.
    /// </summary>
    void HideTrajectoryPreview()
    {
        if (trajectoryPreviewCoroutine != null)
        {
            StopCoroutine(trajectoryPreviewCoroutine);
            trajectoryPreviewCoroutine = null;
        }

        if (puckTrajectoryLine != null)
        {
            puckTrajectoryLine.positionCount = 0;
            puckTrajectoryLine.enabled = false;
        }

        if (ballTrajectoryLine != null)
        {
            ballTrajectoryLine.positionCount = 0;
            ballTrajectoryLine.enabled = false;
        }
    }

    /// <summary>
    /// A null or empty point array leaves the line exactly as it was.
    /// </summary>
    static void SetLinePositions(LineRenderer line, Vector2[] points, Color color)
    {
        if (line == null || points == null || points.Length == 0)
            return;

        line.enabled = true;
        line.startColor = color;
        line.endColor = color;
        line.positionCount = points.Length;

        for (int i = 0; i < points.Length; i++)
            line.SetPosition(i, new Vector3(points[i].x, points[i].y, 0f));
    }

    /// <summary>
    /// aiTeam must be set before RefreshAiPucks, which filters on it. Setting enabled = true
    /// triggers OnEnable, which subscribes to team changes.
    /// </summary>
    public void Setup(Team team)
    {
        aiTeam = team;
        RefreshAiPucks();
        isEnabled = true;
        enabled = true;
    }

    /// <summary>
    /// Takes a snapshot of the pucks present at call time, so pucks spawned later are not included
    /// until Setup runs again.
    /// </summary>
    void RefreshAiPucks()
    {
        aiPucks = new List<Puck>();
        foreach (Puck puck in FindObjectsByType<Puck>(FindObjectsSortMode.None))
        {
            if (puck.team == aiTeam)
                aiPucks.Add(puck);
        }
    }
}
