// Stand-in for the text library (TMPro: TMP_Text, TMP_InputField): text holders, no layout or drawing.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text = "";
        public bool richText = true;
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        /// <summary>
        /// Nothing here raises onEndEdit; the library raises it when editing ends.
        /// </summary>
        public SubmitEvent onEndEdit = new SubmitEvent();

        string m_Text = "";
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
