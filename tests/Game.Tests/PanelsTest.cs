using System.Collections.Generic;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class PanelsTest
    {
        // The modal states the menus rest on: the newest state is on top, Escape closes the top
        // one it does not pass over (running its end function), a blocked or must-stay state uses
        // Escape up without closing, and a hard reset drops everything without end functions.
        [Fact]
        public void ModalStatesKeepTheirOrderAndEscapeClosesTheTop()
        {
            ModalStates states = ModalStates.Instance;
            states.HardReset();
            var ended = new List<string>();
            try
            {
                states.Set(ModalState.CardZoom, "zoom", () => ended.Add("zoom"));
                states.Set(ModalState.MainMenu, "menu", () => ended.Add("menu"));
                states.Set(ModalState.Options, "options", () => ended.Add("options"));
                Assert.Equal(ModalState.Options, states.Mode);
                Assert.Equal("options", states.Actor);

                Assert.True(ModalStates.TryEscape());
                Assert.Equal(new[] { "options" }, ended);
                Assert.Equal(ModalState.MainMenu, states.Mode);

                // The main menu is passed over: the zoom below it is closed.
                Assert.True(ModalStates.TryEscape());
                Assert.Equal(new[] { "options", "zoom" }, ended);
                Assert.Equal(ModalState.MainMenu, states.Mode);
                Assert.False(ModalStates.TryEscape());

                states.Set(ModalState.StoreConfirmationProcessing, "buying");
                Assert.True(ModalStates.TryEscape());
                Assert.True(states.IsActive(ModalState.StoreConfirmationProcessing));
                states.Clear(ModalState.StoreConfirmationProcessing);

                states.Set(ModalState.GameDialog, "dialog", () => ended.Add("dialog"));
                states.DisableClickToClear(ModalState.GameDialog);
                Assert.True(ModalStates.TryEscape());
                Assert.Equal(ModalState.GameDialog, states.Mode);

                // Suppressed states are skipped by Mode and by Escape.
                states.Suppress(ModalState.GameDialog, "dialog");
                Assert.Equal(ModalState.MainMenu, states.Mode);
                Assert.False(ModalStates.TryEscape());

                states.HardReset();
                Assert.False(states.IsActive());
                Assert.Equal(ModalState.None, states.Mode);
                Assert.Equal(new[] { "options", "zoom" }, ended);
            }
            finally
            {
                states.HardReset();
            }
        }

        // A band panel shown from its prefab holds the load-in state with itself as actor;
        // a panel pushed over it suppresses that entry, popping the top one clears its entry, and
        // showing the lower one again brings its entry back. Clearing the state hides the panel.
        [Fact]
        public void BandPanelsShownAndHiddenKeepTheModalStack()
        {
            ModalStates states = ModalStates.Instance;
            states.HardReset();
            var parent = new GameObject("LoadInPanelParent", typeof(RectTransform)).transform;
            var storePrefab = new GameObject("StoreBand", typeof(RectTransform));
            storePrefab.SetActive(false);
            StoreBandPanel storeBand = storePrefab.AddComponent<StoreBandPanel>();
            var missionsPrefab = new GameObject("MissionsBand", typeof(RectTransform));
            missionsPrefab.SetActive(false);
            DailyMissionsBandPanel missionsBand = missionsPrefab.AddComponent<DailyMissionsBandPanel>();
            try
            {
                Assert.True(StoreBandPanel.InstantiateAndShow(EPanel.Store, storeBand, parent, true));
                StoreBandPanel store = StoreBandPanel.Instance;
                Assert.NotSame(storeBand, store);
                Assert.Same(parent, store.transform.parent);
                Assert.True(store.PanelShown && store.gameObject.activeSelf);
                Assert.Equal(ModalState.MainMenuLoadInPanel, states.Mode);
                Assert.Same(store, states.Actor);

                StoreBandPanel.HideIfVisible(false);
                Assert.True(DailyMissionsBandPanel.InstantiateAndShow(EPanel.DailyMissions, missionsBand, parent, true));
                DailyMissionsBandPanel missions = DailyMissionsBandPanel.Instance;
                Assert.False(store.gameObject.activeSelf);
                Assert.Same(missions, states.Actor);
                Assert.True(states.IsActive(ModalState.MainMenuLoadInPanel, store));
                Assert.False(states.IsActiveAndUnsuppressed(ModalState.MainMenuLoadInPanel, store));

                DailyMissionsBandPanel.HideIfVisible(true);
                Assert.False(missions.gameObject.activeSelf);
                Assert.False(states.IsActive(ModalState.MainMenuLoadInPanel, missions));

                Assert.True(StoreBandPanel.InstantiateAndShow(EPanel.Store, storeBand, parent, false));
                Assert.Same(store, StoreBandPanel.Instance);
                Assert.True(store.gameObject.activeSelf);
                Assert.Same(store, states.Actor);

                states.Clear(ModalState.MainMenuLoadInPanel, store);
                Assert.True(store.PanelHidden);
                Assert.False(store.gameObject.activeSelf);
                Assert.False(states.IsActive());
            }
            finally
            {
                states.HardReset();
                Object.DestroyImmediate(parent.gameObject);
                Object.DestroyImmediate(storePrefab);
                Object.DestroyImmediate(missionsPrefab);
            }
        }

        // A LerpToggle fades what it drives from off to on over TransitionSec of frames, turns
        // back from where it is when switched midway, and tells its listener once it gets there.
        [Fact]
        public void LerpToggleReachesItsEndStateOverFrames()
        {
            var go = new GameObject("Fader");
            CanvasGroup group = go.AddComponent<CanvasGroup>();
            LerpToggle toggle = go.AddComponent<LerpToggle>();
            toggle.TransitionSec = 0.4f;
            toggle.AlphaOn = 0.8f;
            var completed = new List<bool>();
            try
            {
                EngineHost.Step(0.1f);
                Assert.Equal(0f, group.alpha);

                toggle.SetIsOnWithComplete(true, (sender, args) => completed.Add(args.IsOn));
                EngineHost.Step(0.1f);
                EngineHost.Step(0.1f);
                Assert.True(toggle.IsLerping);
                Assert.Equal(0.4f, group.alpha, 3);
                Assert.Empty(completed);

                EngineHost.Step(0.1f);
                EngineHost.Step(0.1f);
                Assert.True(toggle.IsLerpComplete);
                Assert.Equal(0.8f, group.alpha, 3);
                Assert.Equal(new[] { true }, completed);

                toggle.IsOn = false;
                EngineHost.Step(0.1f);
                EngineHost.Step(0.1f);
                toggle.IsOn = true;
                EngineHost.Step(0.1f);
                Assert.Equal(0.6f, group.alpha, 3);
                EngineHost.Step(0.1f);
                Assert.Equal(0.8f, group.alpha, 3);
                Assert.Equal(new[] { true, true }, completed);

                toggle.SnapTo(0f);
                Assert.Equal(0f, group.alpha);
                Assert.False(toggle.IsOn);
                Assert.Equal(2, completed.Count);
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }
    }
}
