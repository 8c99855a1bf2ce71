/*
 * Detects goals on the server through 2D triggers. Each goal stores itself in a static slot by
 * team, so one goal per team is held. A Player entering reports this goal's team to GameManager; a
 * Puck entering schedules a reset, and leaving cancels it.
 */
using UnityEngine;
using Mirror;

public class Goal : NetworkBehaviour
{
    public static Goal RedGoal;
    public static Goal BlueGoal;

    public Team team;

    void Awake()
    {
        // Any team other than Red is stored as BlueGoal.
        if (team == Team.Red)
            RedGoal = this;
        else
            BlueGoal = this;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Only the server reacts, so scoring and resets come from one place.
        if (!isServer)
            return;

        if (GameManager.instance != null && GameManager.instance.AreResetCollisionsDisabled)
            return;

        if (collision.gameObject.CompareTag("Player"))
        {
            if (GameManager.instance == null || !GameManager.instance.CanProcessGoal)
                return;

            Debug.Log($"GOAL! {team}", gameObject);
            Debug.Log(collision.gameObject.GetComponent<Ball>().name);
            GameManager.instance.OnGoal(team);
        }
        else if (collision.gameObject.CompareTag("Puck"))
        {
            if (GameManager.instance == null || !GameManager.instance.CanProcessGoal)
                return;

            Debug.Log("Puck goal", gameObject);
            Puck puck = collision.gameObject.GetComponent<Puck>();
            Debug.Log(puck.name);
            // Resets at the entry position after 0.5 s unless the puck leaves first.
            puck.ScheduleReset(collision.transform.position, 0.5f);
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!isServer)
            return;

        if (collision.gameObject.CompareTag("Puck"))
        {
            // Exit ignores CanProcessGoal, so a pending reset can still be cancelled while goals
            // are blocked.
            if (GameManager.instance != null && GameManager.instance.AreResetCollisionsDisabled)
                return;

            Debug.Log("Puck exit goal", gameObject);
            Puck puck = collision.gameObject.GetComponent<Puck>();
            Debug.Log(puck.name);
            puck.UnscheduleReset();
        }
    }
}
