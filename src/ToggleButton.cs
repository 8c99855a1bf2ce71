using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Sits beside a Button on the same object and flips between on and off. Each click raises
/// onToggleValueChanged with the new state; SetIsOn only changes the state shown.
/// </summary>
public class ToggleButton : MonoBehaviour
{
    public bool isOn = true;
    public GameObject onVisual;
    public GameObject offVisual;
    public UnityEvent<bool> onToggleValueChanged = new UnityEvent<bool>();

    private void Awake()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
        Refresh();
    }

    private void OnClick()
    {
        SetIsOn(!isOn);
        onToggleValueChanged.Invoke(isOn);
    }

    public void SetIsOn(bool value)
    {
        isOn = value;
        Refresh();
    }

    private void Refresh()
    {
        if (onVisual != null)
            onVisual.SetActive(isOn);
        if (offVisual != null)
            offVisual.SetActive(!isOn);
    }
}
