/*
 * One editable row of the dev panel: a slider plus text fields for its minimum, maximum and
 * current value, kept in step both ways, with OnChanged raised on each slider change.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

public class DevOptionItem : MonoBehaviour
{
    public TMP_Text txtTitle;
    public TMP_InputField inputMin;
    public TMP_InputField inputMax;
    public TMP_InputField inputValue;
    public Slider slider;
    public UnityAction<float> OnChanged;

    void Awake()
    {
        inputMin.onEndEdit.AddListener(OnEndEditMin);
        inputMax.onEndEdit.AddListener(OnEndEditMax);
        inputValue.onEndEdit.AddListener(OnEndEditValue);
        slider.onValueChanged.AddListener(OnValueChanged);
    }

    public void Setup(string title, float min, float max, float value)
    {
        txtTitle.text = title;
        inputMin.text = min.ToString();
        inputMax.text = max.ToString();
        inputValue.text = value.ToString();
        slider.minValue = min;
        slider.maxValue = max;
        slider.value = value;
    }

    private void OnEndEditMin(string value)
    {
        float.TryParse(value, out float min);
        slider.minValue = min;
    }

    private void OnEndEditMax(string value)
    {
        float.TryParse(value, out float max);
        slider.maxValue = max;
    }

    /// <summary>
    /// Only text that parses moves the slider; the slider's own change callback then rewrites the
    /// field and raises OnChanged.
    /// </summary>
    private void OnEndEditValue(string value)
    {
        if (float.TryParse(value, out float newValue))
        {
            slider.value = newValue;
        }
    }

    private void OnValueChanged(float value)
    {
        // Runs for slider drags and value edits alike, keeping the text field in step and passing
        // the value on.
        inputValue.text = value.ToString();
        OnChanged?.Invoke(value);
    }
}
