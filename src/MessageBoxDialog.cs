/*
 * Keeps one persistent modal overlay. It shows either a title-only box, dismissed by clicking it,
 * or a title-and-message box with OK, or with Yes and No when a callback is given. Every show goes
 * through PrepareShow, which kills running tweens, drops any pending callback and moves the
 * overlay to the front. AnimateIn then fades a dimmer to 0.8 alpha while scaling the box up.
 * Hiding plays the reverse sequence and deactivates box and dimmer when it completes. All
 * sequences run on unscaled time, so dialogs animate while the game is paused.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class MessageBoxDialog : MonoBehaviour
{
    public const float ANIMATION_DURATION = 0.25f;

    /// <summary>
    /// Applied to this object's Canvas in Awake, so the dialog draws above canvases with lower
    /// sorting orders.
    /// </summary>
    const int OverlaySortingOrder = 400;

    public static MessageBoxDialog instance;

    public RectTransform dimmer;
    public RectTransform basicMessageBox;

    [Header("MessageBox")]
    public RectTransform messageBox;
    public TMP_Text txtTitle;
    public TMP_Text txtMessage;
    public Button btnOk;
    public Button btnYes;
    public Button btnNo;

    Image dimmerImg;
    TMP_Text basicMessageText;
    Action<bool> onYesOrNo;
    Sequence showHideSequence;
    Canvas overlayCanvas;

    public static bool IsAvailable => instance != null;

    void Awake()
    {
        // Only the first instance survives. Later copies destroy themselves before registering,
        // and their OnEnable and OnDisable skip the scene hook because instance is not them.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        overlayCanvas = GetComponent<Canvas>();
        if (overlayCanvas != null)
            overlayCanvas.sortingOrder = OverlaySortingOrder;

        if (dimmer != null)
            dimmerImg = dimmer.GetComponent<Image>();

        if (basicMessageBox != null)
            basicMessageText = basicMessageBox.GetComponentInChildren<TMP_Text>();
    }

    void OnEnable()
    {
        if (instance != this)
            return;

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDisable()
    {
        if (instance != this)
            return;

        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>
    /// After each scene load the overlay is moved to the end of its sibling order, so it draws
    /// after earlier siblings under the same parent.
    /// </summary>
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        transform.SetAsLastSibling();
    }

    /// <summary>
    /// Both static entry points log a warning and do nothing when no dialog exists, so callers need
    /// not check IsAvailable first.
    /// </summary>
    public static void ShowBasic(string title)
    {
        if (instance == null)
        {
            Debug.LogWarning("MessageBoxDialog missing: " + title);
            return;
        }
        instance.ShowMessageBox(title);
    }

    public static void Show(string title, string message, Action<bool> onResult = null)
    {
        if (instance == null)
        {
            Debug.LogWarning("MessageBoxDialog missing: " + title);
            return;
        }
        instance.ShowMessageBox(title, message, onResult);
    }

    void OnDestroy()
    {
        KillTweens();
        if (instance == this)
            instance = null;
    }

    void Start()
    {
        var basicMsgBoxBtn = basicMessageBox != null ? basicMessageBox.GetComponent<Button>() : null;
        if (basicMsgBoxBtn != null)
            basicMsgBoxBtn.onClick.AddListener(HideMessageBox);

        if (btnOk != null)
            btnOk.onClick.AddListener(HideMessageBox);

        if (btnYes != null)
            btnYes.onClick.AddListener(() => OnQuestionDialog(true));

        if (btnNo != null)
            btnNo.onClick.AddListener(() => OnQuestionDialog(false));
    }

    void OnQuestionDialog(bool val)
    {
        // The callback is cleared before hiding and invoked last, so it fires at most once per
        // show. A dialog it opens kills this hide animation in PrepareShow and takes over.
        var listener = onYesOrNo;
        onYesOrNo = null;
        HideMessageBox();

        if (listener == null)
            return;

        listener(val);
    }

    public void ShowMessageBox(string title)
    {
        PrepareShow();
        // Only one box is shown at a time: the other is stopped, shrunk to zero and deactivated
        // without animation.
        HideBoxImmediate(messageBox);

        if (basicMessageText != null)
            basicMessageText.text = title;

        AnimateIn(basicMessageBox);
    }

    public void ShowMessageBox(string title, string message, Action<bool> onResult = null)
    {
        PrepareShow();
        HideBoxImmediate(basicMessageBox);

        txtTitle.text = title;
        txtMessage.text = message;

        // A non-null callback turns the box into a Yes/No question. Otherwise only OK is shown and
        // onYesOrNo ends up null.
        var isQuestion = onResult != null;
        btnNo.gameObject.SetActive(isQuestion);
        btnYes.gameObject.SetActive(isQuestion);
        btnOk.gameObject.SetActive(!isQuestion);

        onYesOrNo = onResult;

        AnimateIn(messageBox);
    }

    public void HideMessageBox()
    {
        // When both boxes are active, the basic one is hidden instantly and the full box animates
        // out. A lone basic box animates itself.
        var hasBasicMessage = basicMessageBox != null && basicMessageBox.gameObject.activeSelf;
        var hasMessageBox = messageBox != null && messageBox.gameObject.activeSelf;

        if (!hasBasicMessage && !hasMessageBox)
            return;

        if (hasBasicMessage && hasMessageBox)
            HideBoxImmediate(basicMessageBox);

        AnimateOut(hasBasicMessage && !hasMessageBox ? basicMessageBox : messageBox);
    }

    void PrepareShow()
    {
        KillTweens();
        onYesOrNo = null;
        transform.SetAsLastSibling();

        dimmer.gameObject.SetActive(true);
        if (dimmerImg != null)
        {
            var c = dimmerImg.color;
            dimmerImg.color = new Color(c.r, c.g, c.b, 0f);
        }
    }

    void HideBoxImmediate(RectTransform box)
    {
        if (box == null)
            return;

        box.DOKill(false);
        box.localScale = Vector3.zero;
        box.gameObject.SetActive(false);
    }

    void AnimateIn(RectTransform box)
    {
        box.localScale = Vector3.zero;
        box.gameObject.SetActive(true);
        showHideSequence = DOTween.Sequence().SetUpdate(true);

        if (dimmerImg != null)
            showHideSequence.Join(dimmerImg.DOFade(0.8f, ANIMATION_DURATION));

        // Ease.OutBack overshoots slightly past scale 1 before settling.
        showHideSequence.Join(box.DOScale(1f, ANIMATION_DURATION).SetEase(Ease.OutBack));
    }

    void AnimateOut(RectTransform box)
    {
        KillTweens();

        showHideSequence = DOTween.Sequence().SetUpdate(true);
        if (dimmerImg != null)
            showHideSequence.Join(dimmerImg.DOFade(0f, ANIMATION_DURATION));

        showHideSequence.Join(box.DOScale(0f, ANIMATION_DURATION).SetEase(Ease.InBack));
        // Deactivation happens only when the sequence completes. KillTweens kills without
        // completing, so an interrupted hide leaves box and dimmer active.
        showHideSequence.OnComplete(() =>
        {
            if (box != null)
                box.gameObject.SetActive(false);

            if (dimmer != null)
                dimmer.gameObject.SetActive(false);
        });
    }

    void KillTweens()
    {
        // Kill(false) skips completion, so no OnComplete from an earlier hide runs. Tweens started
        // directly on the dimmer image and on both boxes are stopped too.
        if (showHideSequence != null && showHideSequence.IsActive())
            showHideSequence.Kill(false);

        showHideSequence = null;

        if (dimmerImg != null)
            dimmerImg.DOKill(false);

        if (basicMessageBox != null)
            basicMessageBox.DOKill(false);

        if (messageBox != null)
            messageBox.DOKill(false);
    }
}
