using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The player object of each connection: holds its team, turns the local player's touches on the
/// game input panel into puck selection and shots on the server, and relays emotes.
/// </summary>
public class NetPlayer : NetworkBehaviour
{
    public static NetPlayer localPlayer;
    public static NetPlayer RedPlayer;
    public static NetPlayer BluePlayer;

    /// <summary>Screen position of the local pointer; pucks draw their aim line toward it.</summary>
    public static Vector2 curPosition;

    [SyncVar] public Team myTeam;
    public Team NetworkmyTeam { get => myTeam; set => SetSyncVar(ref myTeam, value); }

    private EventTrigger inputPanel;
    private readonly List<EventTrigger.Entry> inputEntries = new List<EventTrigger.Entry>();

    public override void OnStartServer()
    {
        Team team = ChooseTeam();
        NetworkmyTeam = team;
        // The console's leave finds a simulated connection by the team it took.
        if (connectionToClient != null)
            connectionToClient.authenticationData = team.ToString();

        if (team == Team.Red)
            RedPlayer = this;
        else
            BluePlayer = this;

        Logger.Log($"NetPlayer: connection {(connectionToClient != null ? connectionToClient.connectionId : -1)} takes {team}");
        if (GameManager.instance != null)
            GameManager.instance.OnMatchPlayerTeamAssigned(team);
    }

    /// <summary>
    /// The host's own player takes the team set at launch; any other player the team it asked for
    /// when free, else the first team not yet taken.
    /// </summary>
    private Team ChooseTeam()
    {
        if (connectionToClient != null && connectionToClient == NetworkServer.localConnection)
            return GameManager.MyTeam;

        bool redTaken = false;
        bool blueTaken = false;
        foreach (NetPlayer p in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
        {
            if (p == this)
                continue;
            if (p.myTeam == Team.Red)
                redTaken = true;
            else
                blueTaken = true;
        }

        string asked = connectionToClient != null ? connectionToClient.authenticationData as string : null;
        if (string.Equals(asked, "blue", StringComparison.OrdinalIgnoreCase) && !blueTaken)
            return Team.Blue;
        if (string.Equals(asked, "red", StringComparison.OrdinalIgnoreCase) && !redTaken)
            return Team.Red;
        return !redTaken ? Team.Red : (!blueTaken ? Team.Blue : Team.Red);
    }

    public override void OnStopServer()
    {
        if (GameManager.instance != null)
            GameManager.instance.OnDedicatedMatchPlayerDisconnected(myTeam);
    }

    public override void OnStartClient()
    {
        if (GameManager.instance != null)
            GameManager.instance.OnLocalPlayerJoinedMatch();
    }

    public override void OnStartLocalPlayer()
    {
        localPlayer = this;
        Logger.Log($"NetPlayer: local player is {myTeam}");

        if (TeamSpecificEffects.instance != null)
            TeamSpecificEffects.instance.SetTeamSpecificEffects(myTeam);

        if (GameCanvas.instance != null && GameCanvas.instance.gameInputPanel != null)
        {
            inputPanel = GameCanvas.instance.gameInputPanel;
            AddInput(EventTriggerType.PointerDown, OnPointerDown);
            AddInput(EventTriggerType.Drag, OnDrag);
            AddInput(EventTriggerType.PointerUp, OnPointerUp);
        }
    }

    private void AddInput(EventTriggerType type, Action<BaseEventData> handler)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(data => handler(data));
        inputPanel.triggers.Add(entry);
        inputEntries.Add(entry);
    }

    private void OnDestroy()
    {
        if (inputPanel != null)
        {
            foreach (EventTrigger.Entry entry in inputEntries)
                inputPanel.triggers.Remove(entry);
        }
        inputEntries.Clear();
    }

    private void OnPointerDown(BaseEventData data)
    {
        curPosition = ((PointerEventData)data).position;

        GameManager gm = GameManager.instance;
        if (gm == null || !gm.gameStarted || gm.isGameEnded || gm.SelectedTeam != myTeam || gm.m_isMoving)
            return;

        CmdSelectPuck(PointerWorldPoint());
    }

    private void OnDrag(BaseEventData data)
    {
        curPosition = ((PointerEventData)data).position;
    }

    private void OnPointerUp(BaseEventData data)
    {
        curPosition = ((PointerEventData)data).position;

        Puck puck = GameManager.SelectedPuck;
        if (puck == null || puck.team != myTeam)
            return;

        // Measured as the puck draws its aim line: the pointer in the puck's local space, clamped.
        Vector3 local = puck.transform.InverseTransformPoint(PointerWorldPoint());
        Vector2 drag = Vector2.ClampMagnitude(new Vector2(local.x, local.y), GameManager.instance.puckDragClampMax);
        CmdShoot(drag);
    }

    private static Vector3 PointerWorldPoint()
    {
        return Camera.main.ScreenToWorldPoint(new Vector3(curPosition.x, curPosition.y, Camera.main.nearClipPlane));
    }

    /// <summary>
    /// Server: selects the nearest own puck within reach of the touched point, in this player's
    /// turn with the game started and nothing moving.
    /// </summary>
    [Command]
    private void CmdSelectPuck(Vector2 worldPoint)
    {
        GameManager gm = GameManager.instance;
        if (!gm.gameStarted || gm.isGameEnded || gm.SelectedTeam != myTeam || GameManager.isMoving)
            return;

        Puck puck = gm.GetClosestPuck(worldPoint);
        if (puck != null)
            GameManager.SelectedPuck = puck;
    }

    [Command]
    private void CmdShoot(Vector2 drag)
    {
        if (GameManager.instance.SelectedTeam != myTeam)
            return;

        GameManager.instance.OnPointerUp(drag);
    }

    public void SendTextEmote(string text)
    {
        CmdSendTextEmote(text);
    }

    public void SendEmojiEmote(int id)
    {
        CmdSendEmojiEmote(id);
    }

    [Command]
    private void CmdSendTextEmote(string text)
    {
        RpcShowTextEmote(text);
    }

    [Command]
    private void CmdSendEmojiEmote(int id)
    {
        RpcShowEmojiEmote(id);
    }

    [ClientRpc]
    private void RpcShowTextEmote(string text)
    {
        if (GameCanvas.instance != null)
            GameCanvas.instance.ShowTextEmote(text, myTeam);
    }

    [ClientRpc]
    private void RpcShowEmojiEmote(int id)
    {
        if (GameCanvas.instance != null)
            GameCanvas.instance.ShowEmojiEmote(id, myTeam);
    }
}
