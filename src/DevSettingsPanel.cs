/*
 * Builds the dev settings list. One second after Start it instantiates a DevOptionItem row for
 * each of six GameManager tuning values, each with a fixed slider range and the current value.
 * Every row change is written straight into GameManager.instance. The static OnChanged event then
 * fires with no arguments, so other code can re-read the settings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DevSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Static, so subscribers need no panel reference; it carries no value, only the fact that some
    /// setting changed.
    /// </summary>
    public static System.Action OnChanged;
    public static DevSettingsPanel instance;

    public Transform contentParent;
    public DevOptionItem devOptionItemPrefab;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        StartCoroutine(CoroutinePopulate());
    }

    IEnumerator CoroutinePopulate()
    {
        // Populate reads GameManager.instance straight away, so it runs after this fixed
        // one-second delay instead of inside Start itself.
        yield return new WaitForSeconds(1f);
        Populate();
    }

    void Populate()
    {
        var puckForce = Instantiate(devOptionItemPrefab, contentParent);
        puckForce.Setup("Puck Force", 40, 120, GameManager.instance.puckForce);
        puckForce.OnChanged += OnPuckForceChanged;

        var puckLaunchMaxLength = Instantiate(devOptionItemPrefab, contentParent);
        puckLaunchMaxLength.Setup("Puck Launch Max Length", 1, 10, GameManager.instance.puckDragClampMax);
        puckLaunchMaxLength.OnChanged += OnPuckDragClampMaxChanged;

        var puckLaunchMinLength = Instantiate(devOptionItemPrefab, contentParent);
        puckLaunchMinLength.Setup("Puck Launch Min Length", 0, 2, GameManager.instance.puckDragMinClamp);
        puckLaunchMinLength.OnChanged += OnPuckDragClampMinChanged;

        var ballDrag = Instantiate(devOptionItemPrefab, contentParent);
        // The row titled Ball Drag edits ballMoveTime, over a range of 0 to 10.
        ballDrag.Setup("Ball Drag", 0, 10, GameManager.instance.ballMoveTime);
        ballDrag.OnChanged += OnBallMoveTimeChanged;

        var puckMass = Instantiate(devOptionItemPrefab, contentParent);
        puckMass.Setup("Puck Mass", 1, 50, GameManager.instance.puckMass);
        puckMass.OnChanged += OnPuckMassChanged;

        var puckDrag = Instantiate(devOptionItemPrefab, contentParent);
        puckDrag.Setup("Puck Drag", 0, 10, GameManager.instance.puckDrag);
        puckDrag.OnChanged += OnPuckDragChanged;
    }

    /// <summary>
    /// Every handler follows this shape: store the value in the matching GameManager field, then
    /// raise OnChanged.
    /// </summary>
    private void OnPuckForceChanged(float value)
    {
        GameManager.instance.puckForce = value;
        OnChanged?.Invoke();
    }
    private void OnPuckDragClampMaxChanged(float value)
    {
        GameManager.instance.puckDragClampMax = value;
        OnChanged?.Invoke();
    }
    private void OnPuckDragClampMinChanged(float value)
    {
        GameManager.instance.puckDragMinClamp = value;
        OnChanged?.Invoke();
    }
    private void OnBallMoveTimeChanged(float value)
    {
        GameManager.instance.ballMoveTime = value;
        OnChanged?.Invoke();
    }
    private void OnPuckMassChanged(float value)
    {
        GameManager.instance.puckMass = value;
        OnChanged?.Invoke();
    }
    private void OnPuckDragChanged(float value)
    {
        GameManager.instance.puckDrag = value;
        OnChanged?.Invoke();
    }
}
