/*
 * Plays short text emotes for all players: any peer can call SendTextEmote, the server relays the
 * text to every client through a ClientRpc, and each peer spawns a label that pops in, drifts,
 * shrinks out and is destroyed.
 */
using System;
using System.Collections;
using Mirror;
using TMPro;
using UnityEngine;
using DG.Tweening;
using Random = UnityEngine.Random;

public class NetEmotes : NetworkBehaviour
{

    public GameObject textEmotePrefab;

    public Transform textEmotesParent;

    /// <summary>
    /// Holds whichever NetEmotes ran Awake last.
    /// </summary>
    public static NetEmotes instance;
    public float textEmoteDuration = 5f;
    public Vector3 textEmoteMovement = new Vector3(0f, 100f, 0f);

    void Awake()
    {
        instance = this;
    }
    
    public void SendTextEmote(string txtName) {
        // A client cannot call a ClientRpc, so it asks the server through the Command. A host's own
        // client gets the ClientRpc too, so only a server without one shows it directly.
        if(isServer) {
            RpcSendTextEmote(txtName);
            if (!isClient)
                ShowTextEmote(txtName);
        }
        else {
            CmdSendTextEmote(txtName);
        }
    }
    
    [Command]
    void CmdSendTextEmote(string txtName) {
        RpcSendTextEmote(txtName);
    }
    
    [ClientRpc]
    void RpcSendTextEmote(string txtName) {
        ShowTextEmote(txtName);
    }

    void ShowTextEmote(string txtName) {
        Debug.Log("Showing text emote: " + txtName);
        GameObject textEmote = Instantiate(textEmotePrefab, textEmotesParent);
        
        TMP_Text label = textEmote.GetComponentInChildren<TMP_Text>();
        // Rich text is off so tags in a player's text show as typed instead of changing the
        // label's formatting.
        label.richText = false;
        label.text = txtName;
        // Starts at zero scale so the routine can grow it into view.
        textEmote.transform.localScale = new Vector3(0f, 0f, 0f);
        
        StartCoroutine(TextEmoteRoutine(textEmote));
    }

    /// <summary>
    /// Grows in over 0.5 s while drifting by textEmoteMovement across textEmoteDuration. Then it
    /// shrinks out over another 0.5 s and is destroyed, so with the default 5 s each emote lasts
    /// 5.5 s.
    /// </summary>
    IEnumerator TextEmoteRoutine(GameObject textEmote) {
        textEmote.transform.DOScale(1f, 0.5f).SetEase(Ease.OutBack);
        textEmote.transform.DOMove(textEmote.transform.position + textEmoteMovement, textEmoteDuration).SetEase(Ease.OutBack);
        
        
        yield return new WaitForSeconds(textEmoteDuration);

        textEmote.transform.DOScale(0f, 0.5f).SetEase(Ease.InBack);
        yield return new WaitForSeconds(0.5f);
        Destroy(textEmote);
    }
}
