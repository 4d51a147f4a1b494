/*
 * Builds and runs a tabbed options screen as one shared instance. InstantiateAndShow either
 * reshows the existing instance or creates one from a prefab and leaves it hidden but active.
 * Start then filters the configured tabs, makes one toggle per tab inside a ToggleGroup, turns the
 * first toggle on and calls Show. Each toggle's handler creates its tab's panel the first time the
 * tab is selected, then shows or hides it. While enabled the panel holds the Options modal state;
 * it raises Closing when Hide begins and Closed when the object is disabled.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class OptionsPanel : XPanel
    {
        /// <summary>
        /// One tab as set in the inspector; the two NonSerialized fields hold the runtime toggle
        /// and the panel, which is created only when the tab is first selected.
        /// </summary>
        [Serializable]
        public class TabItem
        {
            public string TabName;
            public XPanel PanelPrefab;
            /// <summary>
            /// In init, MainMenuOnly tabs are dropped unless a MainMenu2 scene singleton exists,
            /// and DevOnly tabs are dropped unless ClientController exists with AllowStandAlone
            /// set.
            /// </summary>
            public bool MainMenuOnly;
            public bool DevOnly;
            [NonSerialized]
            public XPanel PanelInstance;
            [NonSerialized]
            public Toggle Tab;
        }

        public List<TabItem> Tabs = new List<TabItem>();
        public Toggle TabPrefab;
        public RectTransform TabContainer;
        public RectTransform OptionContainer;

        private static OptionsPanel instance;
        public static OptionsPanel Instance
        {
            get
            {
                return instance;
            }
        }

        public event EventHandler Closing;

        public event EventHandler Closed;

        protected override void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void OnDestroy()
        {
            instance = null;
        }

        public static bool InstantiateAndShow(OptionsPanel prefab, Transform parent, bool immediate = false)
        {
            if (instance != null)
            {
                instance.Show(immediate);
                return true;
            }

            // This is reached only when no instance exists, and creating one needs both a prefab
            // and a parent.
            if (!XDebug.Verify(prefab != null && parent != null))
            {
                return false;
            }

            instance = Instantiate(prefab, parent.transform);
            if (!XDebug.Verify(instance != null))
            {
                return false;
            }
            // The new instance starts hidden and active, so its Start runs init and then makes the
            // first Show.
            instance.Hide(true);
            instance.gameObject.SetActive(true);
            return true;
        }

        protected override void Start()
        {
            init();

            Show();
        }

        public override void Hide(bool immediate = false)
        {
            if (Closing != null)
            {
                Closing(this, null);
            }
            base.Hide(immediate);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            ModalStates.Instance.Set(ModalState.Options);
        }

        protected override void OnDisable()
        {
            ModalStates.Instance.Clear(ModalState.Options);
            if (Closed != null)
            {
                Closed(this, null);
            }
            base.OnDisable();
        }

        private void init()
        {
            GlobalSingleton<SettingsController>.GetOrCreateInstance().Init();

            bool allowDev = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowStandAlone;

            // The loop walks backwards so RemoveAt never shifts entries that are still to be
            // checked. With three tabs where index 1 fails, index 2 is checked before the removal
            // and index 0 after it.
            for (int i = Tabs.Count - 1; i >= 0; i--)
            {
                if (!XDebug.Verify(Tabs[i].PanelPrefab != null))
                {
                    Tabs.RemoveAt(i);
                }
                else if (Tabs[i].MainMenuOnly && !SceneSingleton<MainMenu2>.IsInstantiated)
                {
                    Tabs.RemoveAt(i);
                }
                else if (Tabs[i].DevOnly && !allowDev)
                {
                    Tabs.RemoveAt(i);
                }
            }

            for (int i = 0; i < Tabs.Count; ++i)
            {
                // The index is copied on each iteration so that each listener lambda captures its
                // own tab position rather than the shared loop variable.
                int index = i;

                if (Tabs[i].Tab == null)
                {
                    Tabs[index].Tab = Instantiate(TabPrefab, TabContainer);
                }

                TextMeshProUGUI[] texts = Tabs[i].Tab.GetComponentsInChildren<TextMeshProUGUI>();
                foreach (TextMeshProUGUI text in texts)
                {
                    if (XDebug.Verify(text != null))
                    {
                        text.text = Localization.Get(Tabs[i].TabName);
                    }
                }

                Tabs[i].Tab.onValueChanged.AddListener((value) => onTabValueChanged(index, value));
            }

            // Putting every tab in the parent ToggleGroup keeps one tab on at a time, so switching
            // tabs sends false to the old tab and true to the new one.
            ToggleGroup toggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
            if (XDebug.Verify(toggleGroup != null))
            {
                foreach (TabItem tab in Tabs)
                {
                    Toggle toggle = tab.Tab.GetComponent<Toggle>();
                    if (XDebug.Verify(toggle != null))
                    {
                        toggle.group = toggleGroup;
                    }
                }
            }

            if (Tabs.Count > 0)
            {
                // Turning the first tab on raises its value-changed listener, which creates and
                // shows that tab's panel.
                Tabs[0].Tab.isOn = true;
            }
        }

        private void onTabValueChanged(int index, bool value)
        {
            if (value)
            {
                // Panels are kept in PanelInstance once created, and turning a tab off only hides
                // its panel, so each panel is instantiated at most once.
                if (Tabs[index].PanelPrefab != null && Tabs[index].PanelInstance == null)
                {
                    Tabs[index].PanelInstance = Instantiate(Tabs[index].PanelPrefab, OptionContainer);
                }

                if (Tabs[index].PanelInstance != null)
                {
                    Tabs[index].PanelInstance.Show();
                }
            }
            else if (Tabs[index].PanelInstance != null)
            {
                Tabs[index].PanelInstance.Hide();
            }
        }
    }
}
