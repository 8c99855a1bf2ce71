/*
 * Each frame copies origin's text into the TMP_Text on this object, so both show the same string.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class CopyTextTMP : MonoBehaviour
{
	public TMP_Text origin;

    private TMP_Text _text;

    private void Awake() {
        _text = GetComponent<TMP_Text>();
    }

    private void Update() {
        _text.text = origin.text;
    }
}
