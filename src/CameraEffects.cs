/*
 * Adjusts the main camera's orthographic size and orientation through a static instance. While a
 * stretch factor is set, Update eases the size toward a point between minFov and maxFov. Releasing
 * the factor stops that easing and returns the size to minFov with an elastic DOTween bounce.
 * SetUpsideDown turns the camera 180 degrees and moves it to the matching side of the y axis.
 */
using DG.Tweening;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    [SerializeField]
    private float minFov = 5f;

    [SerializeField]
    private float maxFov = 10f;

    [SerializeField]
    private float fovSpeed = 10f;

    [SerializeField]
    private float bounceDuration = 0.35f;

    [SerializeField]
    private float bounceElasticity = 0.7f;

    [SerializeField]
    private float bounceOvershoot = 0.2f;

    private Camera cam;

    [SerializeField]
    private float stretchFactor;

    [SerializeField]
    private bool isBeingStretched;

    void Awake()
    {
        instance = this;
        cam = Camera.main;
    }

    void Update()
    {
        if (isBeingStretched)
        {
            // A factor of 0.5 with sizes 5 and 10 targets 7.5; the factor is not clamped, so
            // values above 1 go past maxFov.
            float targetOrthographicSize = minFov + stretchFactor * (maxFov - minFov);
            cam.orthographicSize = Mathf.Lerp(
                cam.orthographicSize,
                targetOrthographicSize,
                Time.deltaTime * fovSpeed
            );
        }
    }

    public void SetStretchFactor(float stretchFactor)
    {
        this.stretchFactor = stretchFactor;
        this.isBeingStretched = true;
    }

    public void SetUpsideDown(bool isUpsideDown)
    {
        if (isUpsideDown)
        {
            transform.rotation = Quaternion.Euler(0, 0, 180);
            transform.position = new Vector3(
                transform.position.x,
                Mathf.Abs(transform.position.y),
                transform.position.z
            );
        }
        else
        {
            transform.rotation = Quaternion.Euler(0, 0, 0);
            transform.position = new Vector3(
                transform.position.x,
                -Mathf.Abs(transform.position.y),
                transform.position.z
            );
        }
    }

    public void ReleaseStretchFactor()
    {
        stretchFactor = 0f;
        // Clearing the flag stops Update's easing so it does not compete with the tween.
        isBeingStretched = false;

        // Bounce the camera by briefly overshooting then settling
        cam.DOOrthoSize(minFov, bounceDuration)
            .SetEase(Ease.OutElastic, bounceElasticity, bounceOvershoot)
            .OnComplete(() => stretchFactor = 0f);
    }
}
