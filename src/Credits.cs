/*
 * Plays a looping credits sequence on a panel, with each page shown and hidden through an
 * XPanelFade component. Each page has a title, a set of names and an optional sub panel. Show
 * activates the object, builds the page list once and starts the runCredits coroutine, but only if
 * that coroutine is not already running. getNextPage steps through the pages in a cycle and skips
 * any page whose display predicate returns false. When the index wraps around to the start,
 * runCredits waits longer before the first page. Hide stops the coroutine and fades out before
 * hiding the sub panels and deactivating the object.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class Credits : XPanel
    {
        public Text Title;
        public Text[] Names;
        public GameObject Logo;
        public GameObject Jaro;

        /// <summary>
        /// Seconds to wait before the first page of each pass, used whenever the next page index
        /// wraps to a lower value.
        /// </summary>
        public const float InitialAttack = 15f;
        public const float DefaultLinger = 4f;
        public const float ArtistLinger = 3f;
        public const float ThanksLinger = 2.5f;
        /// <summary>
        /// Seconds to wait before each page that follows another page within the same pass.
        /// </summary>
        public const float Rest = 1f;
        /// <summary>
        /// Fade duration in seconds, used whenever a page's FadeTo is negative.
        /// </summary>
        public const float DefaultFade = 0.5f;

        /// <summary>
        /// Holds one credits screen. The short constructor sets FadeTo to -1 and SubPanel to null,
        /// so the page uses DefaultFade and has no extra panel.
        /// </summary>
        private class Page
        {
            public string Title;
            public String[] Names;
            public GameObject SubPanel;
            public float Linger;
            public float FadeTo;
            /// <summary>
            /// A null predicate means the page is always shown. Otherwise getNextPage skips the
            /// page whenever the predicate returns false.
            /// </summary>
            public Func<bool> FnDisplay;

            public Page(string title, float linger, params String[] args) { Title = title; Names = args; Linger = linger; SubPanel = null; FadeTo = -1f; }
            public Page(string title, GameObject subPanel, float linger, float fadeTo, params String[] args) { Title = title; Names = args; Linger = linger; FadeTo = fadeTo; SubPanel = subPanel; }
        }

        private List<Page> Pages;

        Coroutine runCreditsCoroutine;
        int pageIndex;

        XPanelFade fade;

        void init()
        {
            // The fade component is fetched again on every Show, but the page list below is built
            // only once.
            fade = GetComponent<XPanelFade>();

            // List Credits ordering here
            if (Pages == null)
            {
                Pages = new List<Page>
                {
                    new Page("Created by", Logo, DefaultLinger, DefaultFade),
                    new Page("Programming", DefaultLinger, "Alan Rook", "Bryce Talbot"),
                    new Page("Programming", DefaultLinger, "Dale Fenwick", "Owen Petrak"),
                    new Page("Art", DefaultLinger, "Kestrel", "Victor Hale", "Nolan Serrat"),
                    new Page("Game Design", DefaultLinger, "Anton Mercer", "Reid Calloway"),
                    new Page("Community", DefaultLinger, "Sam Whitford", "Lewis 'nitro' Barrow"),
                    new Page("Sound", DefaultLinger, "Sample Sound Works, Inc.", "Morgan Tully"),
                    new Page("Sound", DefaultLinger, "Ruben de Wit", "Lena Koppel"),
                    new Page("Music by", DefaultLinger, "Edgar Lowell FINCH"),

                    new Page("Featuring Art by", ArtistLinger, "ARDI Prasetyo", "Gerald K Fong", "Simon Marsh"),
                    new Page("Featuring Art by", ArtistLinger, "Dmitri VOLKOV", "Marcus Lau", "Diego Ortega"),
                    new Page("Featuring Art by", ArtistLinger, "Hugo Ramos", "Rizal Hartono", "Dedi Kusuma"),
                    new Page("Featuring Art by", ArtistLinger, "Conrad HO", "Teddy Gunawan"),
                    new Page("Featuring Art by", ArtistLinger, "OLEG Petrenko", "Tobias Rand"),
                    new Page("Featuring Art by", ArtistLinger, "FABIO Ricci", "Lukas Brenner", "Harold FINCHLEY"),
                    new Page("Featuring Art by", ArtistLinger, "Wesley Goh", "Grant Holloway", "Yudha Pratama"),
                    new Page("Featuring Art by", ArtistLinger, "Mateo Vargas", "Kestrel"),
                    new Page("Featuring Art by", ArtistLinger, "Mei Lam", "Olga Sokolova"),
                    new Page("Featuring Art by", ArtistLinger, "NICO Salas", "Ethan Pryce", "Oscar MENDEZ"),
                    new Page("Featuring Art by", ArtistLinger, "Darnell Hughes", "Trevor Quinn", "Brandon TRAN"),
                    new Page("Featuring Art by", ArtistLinger, "Somchai Boonma", "Tiago Moreira", "Ray Dunmore"),
                    new Page("Featuring Art by", ArtistLinger, "Carl Weston", "Mina PARK", "Andre Wibowo"),
                    new Page("Featuring Art by", ArtistLinger, "Rendy Halim", "Sari Dewanti", "Galih Nugroho"),
                    new Page("Featuring Art by", ArtistLinger, "Eero Virtanen", "Pavel Orlov", "HaoRan Zhou"),
                    new Page("Featuring Art by", ArtistLinger, "Stefan Hartmann", "Marek Nowicki", "Javier Soto"),
                    new Page("Featuring Art by", ArtistLinger, "Casey Lim", "Agus Wirawan"),
                    new Page("Featuring Art by", ArtistLinger, "Omid Karimi", "Natalia Belova"),
                    new Page("Featuring Art by", ArtistLinger, "Pieter Vos", "Jörg Bäcker", "Radek Novák"),
                    new Page("Featuring Art by", ArtistLinger, "ZhiWei Gao", "Bayu Ong"),
                    new Page("Featuring Art by", ArtistLinger, "Bruno Costa", "KEN Morita", "and Haneul Baek"),

                    new Page("Voiced by", ArtistLinger, "HOPE Leung", "Blake Turner", "Rory DELACRUZ"),
                    new Page("Voiced by", ArtistLinger, "Nora Whitman", "Kelsey YIP", "Derek Hollis"),

                    new Page("Special thanks to", ThanksLinger, "Martin Kessler", "Frank Doyle"),
                    new Page("Special thanks to", ThanksLinger, "Gunther Albrecht", "Ralf Albrecht", "Stuart Bennett"),
                    new Page("Game Babies", ThanksLinger, "Comet Talbot", "Klara Nováková"),

                    new Page("In Memory of", DefaultLinger, "Elaine Rook", "Doris Calloway", "Walter Serrat"),
                    new Page("In Memory of", DefaultLinger, "Pepper", "Biscuit"),
                    new Page("In Memory of", DefaultLinger, "Shadow", "Ziggy")
                };
                // For example, with N pages, getNextPage(N) increments to N+1, which is at least
                // N, so it wraps to 0. Since N > 0, the first wait is InitialAttack.
                pageIndex = Pages.Count; // Start at end so initial attack is from top
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            MonoBehaviourUtil.SafeStopCoroutine(this, ref runCreditsCoroutine);
        }

        IEnumerator runCredits()
        {
            // Stops the sequence before any fading when the fade component or the title label is
            // missing.
            if (!XDebug.Verify(null != fade && null != Title))
                yield break;
            // Starts fully transparent so the first page fades in from nothing.
            fade.Alpha = 0f;
            for (;;)
            {
                int nextPage = getNextPage(pageIndex);
                // For example, moving from index 4 to 5 waits Rest (1s). Moving from the last page
                // back to 0 waits InitialAttack (15s), because the old index is larger than the
                // new one.
                float initialDelay = pageIndex > nextPage ? InitialAttack : Rest;
                pageIndex = nextPage;
                yield return new WaitForSeconds(initialDelay);
                var curPage = Pages[pageIndex];
                Title.text = Localization.Get(curPage.Title);
                if (curPage.SubPanel != null)
                    curPage.SubPanel.SetActive(true);
                // If a page has more names than there are labels, the label text is left
                // unchanged, but the page is still faded in.
                if (XDebug.Verify(Names.Length >= curPage.Names.Length))
                    for (int i = 0; i < Names.Length; i++)
                        Names[i].text = i < curPage.Names.Length ? curPage.Names[i] : "";
                var fadeTime = curPage.FadeTo < 0f ? DefaultFade : curPage.FadeTo;
                fade.FadeTo(1f, 0f, fadeTime);
                // Waiting for the fade to finish means the linger time starts once the page is
                // fully shown.
                yield return new WaitForSeconds(fadeTime);
                // A zero or negative linger falls back to DefaultLinger. For example, an artist
                // page takes 1 + 0.5 + 3 + 0.5 = 5 seconds in total.
                var linger = curPage.Linger <= 0f ? DefaultLinger : curPage.Linger;
                yield return new WaitForSeconds(linger);
                fade.FadeTo(0f, 1f, fadeTime);
                yield return new WaitForSeconds(fadeTime);
                // The sub panel is hidden only after the fade-out, so it disappears together with
                // the page.
                if (curPage.SubPanel != null)
                    curPage.SubPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Always moves at least one step forward from cur, wrapping past the last index to 0,
        /// until it reaches a page whose predicate is null or returns true.
        /// </summary>
        int getNextPage(int cur)
        {
            Page page;
            do
            {
                ++cur;
                if (cur >= Pages.Count)
                    cur = 0;
                page = Pages[cur];
            } while (null != page.FnDisplay && !page.FnDisplay());
            return cur;
        }

        public override void Show(bool immediate = false)
        {
            // A Show call while the sequence is running does nothing. The existing coroutine keeps
            // its current place.
            if (runCreditsCoroutine == null)
            {
                MonoBehaviourUtil.SetGameObjectActive(this, true);
                init();
                runCreditsCoroutine = StartCoroutine(runCredits());
            }
        }

        public override void Hide(bool immediate)
        {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref runCreditsCoroutine);
            // Without a fade component the panel is hidden immediately. Otherwise the sub panels
            // and the object are hidden in the callback after a DefaultFade fade-out.
            if (fade == null)
            {
                hideSubPanels();
                MonoBehaviourUtil.SetGameObjectActive(this, false);
            }
            else
                fade.FadeTo(0f, 1f, DefaultFade, () => { hideSubPanels(); MonoBehaviourUtil.SetGameObjectActive(this, false); });
        }

        private void hideSubPanels()
        {
            // Pages is null when Hide runs before any Show has called init.
            if (Pages == null)
                return;
            foreach (var page in Pages)
                if (page.SubPanel != null)
                    page.SubPanel.SetActive(false);
        }

    }
}
