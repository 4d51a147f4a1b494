/*
 * Runs the tutorial menu and stores tutorial progress. The count of completed lessons is kept in
 * PlayerPrefs under TutorialLevel. Start turns on that many completion marks, and on each enable
 * the carousel for the current level is shown and cycled through its panels by a coroutine. Play
 * loads the GameSetup resource named after the next level number, writes it to persistence, hands
 * it to CombatSceneParameters and loads the combat scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class TutorialMenuController : MonoBehaviour
  {
    public float CarouselSeconds;
    public List<GameObject> LessonCarousels;
    public List<GameObject> CompletionMarks;

    private Coroutine CarouselCoroutine = null;

    void Start()
    {
      var tutorialLevel = GetTutorialLevel();
      // Level 3 turns on marks 0, 1 and 2. Levels past the list's end are skipped.
      for (int i = 0; i < (int)tutorialLevel; i++)
      {
        if (i < CompletionMarks.Count)
        {
          CompletionMarks[i].SetActive(true);
        }
      }
    }

    void OnEnable()
    {
      InitializeCarousel();
    }

    private void InitializeCarousel()
    {
      // All carousels are reset to off and hidden first, so only the one for the current level
      // ends up active.
      foreach (var c in LessonCarousels)
      {
        foreach (var lerpToggle in c.GetComponentsInChildren<LerpToggle>())
        {
          lerpToggle.IsOn = false;
          lerpToggle.ConversionProportion = 0f;
        }
        c.SetActive(false);
      }

      var tutorialLevel = GetTutorialLevel();
      // The index is the stored level itself; for example, level 2 shows LessonCarousels[2]. If
      // there are too few carousels, none is shown and no coroutine starts.
      if (LessonCarousels != null && LessonCarousels.Count > (int)tutorialLevel)
      {
        var carousel = LessonCarousels[(int)tutorialLevel];

        carousel.SetActive(true);
        // Stops a carousel coroutine left from an earlier enable before starting a new one.
        this.SafeStopCoroutine(ref CarouselCoroutine);

        // find first panel and make it visible
        if (carousel.transform.childCount > 0)
        {
          // The first panel's toggles are snapped fully on so it appears at once instead of fading
          // in.
          foreach (var lerpToggle in carousel.transform.GetChild(0).gameObject.GetComponentsInChildren<LerpToggle>())
          {
            lerpToggle.IsOn = true;
            lerpToggle.ConversionProportion = 1f;
          }
          LerpToggleChildren(carousel.transform.GetChild(0).gameObject, true);
        }

        // then start the coroutine
        CarouselCoroutine = StartCoroutine(DoCarousel(carousel));
      }
    }

    private IEnumerator DoCarousel(GameObject carousel)
    {
      if (carousel.transform.childCount > 0)
      {
        GameObject last = null;

        while (true)
        {
          // Loops over the panels with no end. Each pass turns a panel on and fades it in, fades
          // out the one before, then waits CarouselSeconds. Panels that fade out stay active.
          foreach (var p in carousel.transform)
          {
            var panel = p as Transform;

            panel.gameObject.SetActive(true);
            LerpToggleChildren(panel.gameObject, true);

            if (last != null)
            { LerpToggleChildren(last, false); }

            last = panel.gameObject;

            yield return new WaitForSeconds(CarouselSeconds);
          }
        }
      }
    }

    private void LerpToggleChildren(GameObject obj, bool isOn)
    {
      foreach (var lerpToggle in obj.GetComponentsInChildren<LerpToggle>())
      {
        lerpToggle.IsOn = isOn;
      }
    }

    public void OnPlayClicked()
    {
      var tutorialLevel = GetTutorialLevel();
      // The stored level counts finished lessons, so play loads the next one. With no key saved,
      // GetInt returns 0 and lesson 1 loads.
      var nextLevel = (int)tutorialLevel + 1;
      TutorialMenuController.LoadTutorial(nextLevel);
    }

    public static void SetTutorialLevel(TutorialLevel level)
    {
      PlayerPrefs.SetInt("TutorialLevel", (int)level);
    }

    public static TutorialLevel GetTutorialLevel()
    {
      TutorialLevel completedTutorials = (TutorialLevel)PlayerPrefs.GetInt("TutorialLevel");
      return completedTutorials;
    }

    // scene name is tied to level enum number with padded 0's
    public static string GetSceneName(int tutorialLevel)
    {
      return GetTutorialBaseName(tutorialLevel);
    }

    public static string GetTutorialBaseName(int tutorialLevel)
    {
      // D2 pads to two digits: level 3 gives Tutorial03 and level 12 gives Tutorial12.
      return "Tutorial" + tutorialLevel.ToString("D2");
    }

    public static void PrepareTutorial(int level)
    {
      GameSetup gameSetup = GameSetup.LoadFromResource(GetTutorialBaseName(level));
      gameSetup.SaveFunc = ClientController.StandAloneSaveAdapter;
      gameSetup.WriteToPersistence("GameSetup");

      // pull GameSetup into CombatScene
      if (Application.isPlaying)
      {
        // The setup is handed over only while the app is playing. Outside play it is just written
        // to persistence.
        GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance().GameSetup = gameSetup;
      }
    }

    public static void LoadTutorial(int level)
    {
      PrepareTutorial(level);
      // switch to combat scene, which will load the game
      SceneManager.LoadScene("combat");
    }

    public static AsyncOperation LoadSceneAsync()
    {
      return SceneManager.LoadSceneAsync("TutorialMenu");
    }

  } // public class TutorialMenuController : MonoBehaviour

}
