/*
 * Keeps the first instance as a static singleton, destroys later duplicates, and shows the
 * application version on start.
 */
using UnityEngine;
using TMPro;

public class StatCanvas : MonoBehaviour
{
	public static StatCanvas instance;
	public TMP_Text txtVersion;

	private void Awake()
	{
		if (instance != null)
		{
			Destroy(gameObject);
			return;
		}

		instance = this;
	}

	private void Start()
	{
		txtVersion.text = $"v {Application.version}";
	}
}
