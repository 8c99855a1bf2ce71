using UnityEngine;

public class SetActiveOnEditor : MonoBehaviour
{
    public Component[] components;
    public GameObject[] gameObjects;
    public bool activeOnEditor = true;

    private void Start()
    {
        // At Start, every listed object is set to activeOnEditor in the editor and to its opposite
        // in a build.
        bool active = Application.isEditor ? activeOnEditor : !activeOnEditor;
        foreach (var c in components)
            c.gameObject.SetActive(active);

        foreach (var g in gameObjects)
            g.SetActive(active);
    }
}
