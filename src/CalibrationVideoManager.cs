/*
 * Renders this object's camera into a 512×400 texture and publishes it through the static Ready
 * subject, whose one-item replay buffer hands the latest texture to late subscribers. The object
 * stays active only while either hand's profile mode is CALIBRATE, and destruction frees the
 * texture and replaces Ready.
 */
using System;
using CytaZo;
using UnityEngine;
using R3;

public class CalibrationVideoManager : MonoBehaviour
{
    public static ReplaySubject<RenderTexture> Ready = new(1);
    private RenderTexture _renderTexture;
    private IDisposable _subscription;

    private void Start()
    {
        _renderTexture = new RenderTexture(512, 400, 0);
        Camera camera;
        if (TryGetComponent(out camera))
        {
            camera.targetTexture = _renderTexture;
            Ready.OnNext(_renderTexture);
        }
        else
        {
            Debug.LogError("Camera component not found!");
        }

        // Disposed only in OnDestroy, so it keeps running while SetActive(false) hides the object
        // and can show it again.
        _subscription = ProfilePanel.LeftAndRightProfileModes
            .Subscribe(x =>
            {
                gameObject.SetActive(x[Handedness.LEFT] == ProfilePanel.ProfileMode.CALIBRATE ||
                                     x[Handedness.RIGHT] == ProfilePanel.ProfileMode.CALIBRATE);
            });
    }

    private void OnDestroy()
    {
        if (_renderTexture != null)
        {
            _renderTexture.Release();
            Destroy(_renderTexture);
            _renderTexture = null;
        }

        Ready = new ReplaySubject<RenderTexture>();
        _subscription?.Dispose();
    }
}
