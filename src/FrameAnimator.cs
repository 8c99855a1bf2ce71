/*
 * Steps the sprite of the Image on this object through a frame list at frameRate frames per
 * second. Frames advance only from Update while the application is playing, as normal playback
 * that loops or stops on the last frame, or as a one-pass preview started by toggling preview in
 * the Inspector. Play, Stop and ResetToFirstFrame control playback from other code, and
 * currentFrame is clamped before each sprite is shown.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public class FrameAnimator : MonoBehaviour
{
    public Sprite[] sprites;

    public float frameRate = 10f;
    public bool loop = true;

    public bool preview = false;

    public bool isPlaying;
    public int currentFrame;

    float m_frameTimer;
    bool m_previewPlaying;

    private Image m_img;
    private Image img
    {
        get
        {
            // The Image is looked up on first use and again if the cached one was destroyed.
            if (m_img == null)
            {
                m_img = GetComponent<Image>();
            }
            return m_img;
        }
    }

    void OnValidate()
    {
        if (preview)
        {
            preview = false;
            StartPreviewOnce();
        }
    }

    void OnEnable()
    {
    }

    private void OnDisable()
    {
        
    }

    void Start()
    {
        if (sprites == null || sprites.Length == 0)
        {
            return;
        }
        currentFrame = Mathf.Clamp(currentFrame, 0, sprites.Length - 1);
        ApplyCurrentFrame();
    }

    void Update()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        TickAnimation(Time.deltaTime);
    }

    void TickAnimation(float deltaTime)
    {
        if (frameRate <= 0f || sprites == null || sprites.Length == 0)
        {
            return;
        }
        // A running preview advances even when isPlaying is false.
        if (!(Application.isPlaying ? (m_previewPlaying || isPlaying) : m_previewPlaying))
        {
            return;
        }

        m_frameTimer += deltaTime;
        float sec = 1f / frameRate;
        // Leftover time carries over, and a long frame can advance several sprites: at 10 fps with
        // 0.25 s elapsed, two frames advance and 0.05 s remains.
        while (m_frameTimer >= sec)
        {
            m_frameTimer -= sec;
            if (m_previewPlaying)
            {
                AdvancePreviewFrame();
            }
            else
            {
                AdvanceFrame();
            }
        }
    }

    public void Play(bool restart = false)
    {
        if (sprites == null || sprites.Length == 0)
        {
            return;
        }
        // Without restart, playback resumes from the current frame and the partly elapsed time.
        if (restart)
        {
            currentFrame = 0;
            m_frameTimer = 0f;
            ApplyCurrentFrame();
        }
        isPlaying = true;
    }

    public void Stop()
    {
        // The frame shown is kept; only the timer is cleared.
        isPlaying = false;
        m_frameTimer = 0f;
    }

    public void ResetToFirstFrame()
    {
        currentFrame = 0;
        m_frameTimer = 0f;
        ApplyCurrentFrame();
    }

    void StartPreviewOnce()
    {
        if (sprites == null || sprites.Length == 0)
        {
            return;
        }
        // Normal playback is turned off so the preview alone moves the frame counter.
        isPlaying = false;
        m_previewPlaying = true;
        m_frameTimer = 0f;
        currentFrame = 0;
        ApplyCurrentFrame();
    }

    // Preview: show every frame once and stop on the last frame.
    void AdvancePreviewFrame()
    {
        currentFrame++;
        if (currentFrame >= sprites.Length)
        {
            currentFrame = sprites.Length - 1;
            m_previewPlaying = false;
        }
        ApplyCurrentFrame();
    }

    // Play mode: loop or stop after the last frame.
    void AdvanceFrame()
    {
        currentFrame++;
        if (currentFrame >= sprites.Length)
        {
            if (loop)
            {
                currentFrame = 0;
            }
            else
            {
                currentFrame = sprites.Length - 1;
                isPlaying = false;
            }
        }
        ApplyCurrentFrame();
    }

    void ApplyCurrentFrame()
    {
        if (img == null || sprites == null || sprites.Length == 0)
        {
            return;
        }
        // Clamping covers a currentFrame set out of range in the Inspector or by other code.
        currentFrame = Mathf.Clamp(currentFrame, 0, sprites.Length - 1);
        img.sprite = sprites[currentFrame];
    }
}
