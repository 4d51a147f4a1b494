/*
 * Runs a debug overlay singleton that is made from a prefab rather than created automatically.
 * Awake starts memory tracking, logs each new memory high-water mark to the server and sizes a
 * 60-slot FPS history. Each Update feeds memory stats with the active scene name. It also counts
 * frames and, once a period passes one second, shifts a new FPS sample into the history. When the
 * panel is visible, it refreshes the panel every frame. BeginWatch and EndWatch separately measure
 * average FPS over an interval and log it.
 */
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace BrisaTec.Ccg {
    public class PerformanceTracker : GlobalSingleton<PerformanceTracker> {
        [Header("Performance Data")]
        public GameObject Panel = null;
        public Text CurFps = null;
        public Text MinFps = null;
        public Text MaxFps = null;
        public Graph Graph = null;
        [Header("Memory Data")]
        public Text CurMem = null;
        public Text MaxMem = null;
        [Header("System Info")]
        public Text Resolution = null;
        public Text Settings = null;

        //How often do we sample FPS and how long do we track the results?
        float[] history = null;
        /// <summary>
        /// These hold the current sampling period and are reset whenever a sample is pushed.
        /// </summary>
        float timeInPeriod;
        float framesInPeriod;

        //Misc timing.
        float watchBegin;
        /// <summary>
        /// Counted on every Update and reset only by BeginWatch.
        /// </summary>
        int watchFrames;

        public static CreationParams GetCreationParams() {
            return new CreationParams {
                AutoInstantiate = false,
                DefaultPrefab = GameDatabase.Instance.prefabs.PerformanceTracker
            };
        }

        public override bool Awake() {
            if (!base.Awake()) {
                return false;
            }

            MemoryChecker.Initialize();
            MemoryChecker.OnNewUsedMemoryHighwaterMark += Instance.onNewUsedMemoryHighwaterMark;

            // Always 60 slots; with one sample per period just over a second, that is about a
            // minute of history.
            int samples = Math.Max(60, 1);

            history = new float[samples];
            for (int i = 0; i < history.Length; ++i)
                history[i] = 0;

            timeInPeriod = 0;
            framesInPeriod = 0;

            watchBegin = Time.unscaledTime;
            return true;
        }

        public void Start() {
            if (Panel != null) {
                Panel.SetActive(false);
            }
        }

        public void SetVisible(bool visible) {
            if (!XDebug.Verify(Panel != null)) {
                return;
            }

            Panel.SetActive(visible);
            // Fills the panel at once instead of waiting for the next Update.
            if (Panel.activeSelf) {
                updatePanelData();
            }
        }

        public bool IsVisible() {
            return Panel != null && Panel.activeSelf;
        }

        public void ToggleVisible() {
            SetVisible(!IsVisible());
        }

        private void updatePanelData() {
            //Update FPS UI.
            float max = 0;
            float min = 0;

            foreach (float f in history) {
                max = XMath.Max(f, max);
                // Max covers every sample. Min skips non-positive entries, such as unfilled zero
                // slots: for [0, 0, 58, 61], min goes 0, 0, 58, 58 and max ends at 61. If every
                // entry is zero, min stays 0.
                min = (min <= 0) ? f : (f <= 0) ? min : XMath.Min(f, min);
            }

            if (XDebug.Verify(Graph != null)) {
                Graph.UpdateData(history, rangeMin: 0, rangeMax: max);
                var mesh = Graph.GetComponent<CanvasMesh>();
                if (mesh) {
                    mesh.Reset();
                }
            }

            if (XDebug.Verify(CurFps != null)) {
                // The newest sample is the last slot. Milliseconds are 1000 divided by fps with a
                // floor of 0.001, so 50 fps shows "50 (20.0ms)".
                float current = history[history.Length - 1];
                CurFps.text = string.Format("{0}<size=12> ({1}ms)</size>", current.ToString("0"), (1000.0f / Mathf.Max(current, 0.001f)).ToString("F1"));
            }

            if (XDebug.Verify(MaxFps != null)) {
                MaxFps.text = max.ToString("0");
            }

            if (XDebug.Verify(MinFps != null)) {
                MinFps.text = min.ToString("0");
            }

            //Update memory UI.
            MemoryStats stats = MemoryChecker.GetMemoryStats();

            if (XDebug.Verify(CurMem != null)) {
                // Bytes become whole megabytes through integer division.
                long value = (stats.usedMemorySize / 1024 / 1024);
                CurMem.text = value.ToString();
            }

            if (XDebug.Verify(MaxMem != null)) {
                long value = (stats.usedMemoryHighwaterMark / 1024 / 1024);
                MaxMem.text = value.ToString();
            }

            if (XDebug.Verify(Resolution != null)) {
                // Shows width, height and refresh rate, with the estimated viewport DPI.
                Resolution.text = string.Format("{0} x {1} x {2} ({3}dpi)", Screen.width, Screen.height, Screen.currentResolution.refreshRate, ScreenSizeCanvasScaler.EstimateViewportDpi());
            }
        }

        private void Update() {
            MemoryChecker.UpdateMemoryStats(SceneManager.GetActiveScene().name);

            if (history != null) {
                // Time.deltaTime follows the time scale, unlike the unscaled clock EndWatch uses.
                timeInPeriod += Time.deltaTime;
                // On the frame that closes a period, framesInPeriod is not incremented, but its
                // delta is counted. For example, 59 frames over 1.01 s gives about 58.4.
                if (timeInPeriod > 1.0) {
                    // Shifts every sample one slot left, dropping the oldest.
                    for (int i = 1; i < history.Length; ++i) {
                        history[i - 1] = history[i];
                    }

                    history[history.Length - 1] = framesInPeriod / timeInPeriod;

                    timeInPeriod = 0;
                    framesInPeriod = 0;
                } else {
                    framesInPeriod += 1;

                }

                if (IsVisible()) {
                    updatePanelData();
                }
            }

            watchFrames += 1;
        }

        public void BeginWatch() {
            watchBegin = Time.unscaledTime;

            watchFrames = 0;
        }

        /// <summary>
        /// Divides frames since BeginWatch by unscaled seconds, so 300 frames over 5 s logs 60.
        /// Both values are rounded before logging. With zero elapsed time, the float division gives
        /// infinity or NaN.
        /// </summary>
        public void EndWatch(string context) {
            float time = Time.unscaledTime - watchBegin;
            float fps = watchFrames / time;

            ClientController.LogToServer(LogLevel.INFO, "FPS for {0} = {1}, time = {2}, resolution = ({3}, {4})",
                context, Mathf.RoundToInt(fps), Mathf.RoundToInt(time), Screen.width, Screen.height);
        }

        private void onNewUsedMemoryHighwaterMark(MemoryStats memoryStats) {
            // Logs at ERROR level in megabytes, with "unknown" when no context was recorded.
            ClientController.LogToServer(LogLevel.ERROR,
                                         "New used memory highwater mark: {0} MB @ {1}",
                                         memoryStats.usedMemoryHighwaterMark / 1024 / 1024,
                                         memoryStats.usedMemoryHighwaterContext ?? "unknown");
        }
    }
}
