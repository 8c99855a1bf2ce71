using UnityEngine;

public class SetActiveOnEditor : MonoBehaviour
{
    public Component[] components;
    public GameObject[] gameObjects;
    public bool activeOnEditor = true;

    private void Start()
    {
        // At Start, every listed object is set to the opposite of activeOnEditor.
        foreach (var c in components)
            c.gameObject.SetActive(!activeOnEditor);

        foreach (var g in gameObjects)
            g.SetActive(!activeOnEditor);
    }
}
