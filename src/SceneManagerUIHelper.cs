/*
 * Public methods for UI callbacks that load a scene by name or quit the application.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneManagerUIHelper : MonoBehaviour
{
    public void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }

	public void Quit()
	{
		Application.Quit();
	}
}
