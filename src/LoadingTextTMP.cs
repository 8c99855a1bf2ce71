using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(TMP_Text))]
public class LoadingTextTMP : MonoBehaviour
{
    public string baseText = "Loading";
    public char dotChar = '.';
    public int dotCount = 3;

    public float interval = 1f;
    

    private TMP_Text txt;
    private float timer;

    void Start()
    {
        txt = GetComponent<TMP_Text>();
    }

    void Update()
    {
        timer += Time.deltaTime;

        // The timer wraps after dotCount + 1 intervals: with interval 1 and 3 dots, text goes 0, 1,
        // 2, 3 dots and resets at 4 s.
        if (timer >= interval * (dotCount + 1))
            timer = 0f;

        int dots = (int)(timer / interval);

        txt.text = baseText + new string(dotChar, dots);
    }
}
