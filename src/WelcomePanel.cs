/*
 * Runs a four-question welcome survey in a single modal panel and turns the answers into a game
 * difficulty. InstantiateAndShow creates the one static instance or reuses it. Start then wires
 * the four option buttons, shows the panel and reports the Init stage. Each click sends the stage
 * and the chosen option's localization key, records the Hearth and Magic answers in two flags and
 * fires the animator's Advance trigger. onStageComplete steps Stage through Init, Begin, Hearth,
 * Magic, End and Close and redraws the text and animator bools for the new stage. Answering the
 * End question sends the difficulty and survey flags before the Close trigger plays.
 */
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public class WelcomePanel : XPanel
    {
        /// <summary>
        /// Question label; OptionTextA to OptionTextD hold the four option labels, which
        /// updateButtonText fills for the current stage.
        /// </summary>
        public Text Text;
        public Text OptionTextA;
        public Text OptionTextB;
        public Text OptionTextC;
        public Text OptionTextD;
        public ProxyButton ButtonA;
        public ProxyButton ButtonB;
        public ProxyButton ButtonC;
        public ProxyButton ButtonD;
        /// <summary>
        /// Drives the character and question visuals through the hashed bool and trigger parameters
        /// below.
        /// </summary>
        public Animator Animator;

        /// <summary>
        /// Current survey step. Start sets it to Init and advanceStage moves it forward one step
        /// per call, stopping at Close because Close has no case there.
        /// </summary>
        private WelcomeStage Stage;
        /// <summary>
        /// Answer flags filled by clickButton at the Hearth and Magic stages and read by
        /// sendResults. Both start false, so a question that was never answered counts as no.
        /// </summary>
        private bool playedHearthstone = false;
        private bool playedMagic = false;

        /// <summary>
        /// Parameter names are hashed once here, so each SetBool or SetTrigger call passes an int
        /// instead of a string.
        /// </summary>
        private readonly static int AnimatorTriggerAdvance = Animator.StringToHash("Advance");
        private readonly static int AnimatorBoolShowAxol = Animator.StringToHash("Show Axol");
        private readonly static int AnimatorBoolShowSapo = Animator.StringToHash("Show Sapo");
        private readonly static int AnimatorBoolShowQuestion = Animator.StringToHash("Show Question");
        private readonly static int AnimatorTriggerClose = Animator.StringToHash("Close");

        /// <summary>
        /// The one live panel behind the static accessors. Awake claims it only when it is empty,
        /// and InstantiateAndShow assigns it on creation.
        /// </summary>
        private static WelcomePanel instance;

        public static bool IsInstantiated { get { return instance != null; } }
        public static WelcomePanel Instance { get { return instance; } }

        protected override void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        protected override void Start()
        {
            // Button handlers are attached before the first stage is drawn, so every later stage
            // already responds to clicks.
            init();

            instance.Show(false);

            Stage = WelcomeStage.Init;
            // The survey start is reported with the Init stage and a null answer before any
            // question is shown.
            GlobalSingleton<ClientController>.Instance.SendIntroSurveyResponse(Stage, null);
            setupCurrentStage();
        }

        /// <summary>
        /// Clears the static reference, so IsInstantiated reports false once the panel is
        /// destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            instance = null;
        }

        private void init()
        {
            // Each button passes a fixed index, 0 for A through 3 for D. getButtonTextKey and
            // clickButton map that index to the option for the current stage.
            ProxyButton.VerifySetButtonClickHandler(ButtonA, delegate { clickButton(0); });
            ProxyButton.VerifySetButtonClickHandler(ButtonB, delegate { clickButton(1); });
            ProxyButton.VerifySetButtonClickHandler(ButtonC, delegate { clickButton(2); });
            ProxyButton.VerifySetButtonClickHandler(ButtonD, delegate { clickButton(3); });
        }

        /// <summary>
        /// Returns true when a panel is shown or created, and false when the prefab or parent is
        /// missing or instantiation fails. An existing instance is only re-registered as the modal
        /// panel and shown. A new one is created hidden and activated, and its own Start later
        /// shows it and begins the survey.
        /// </summary>
        public static bool InstantiateAndShow(WelcomePanel prefab, Transform parent, bool pushed, bool immediate = false)
        {
            if (instance != null)
            {
                ClientController.SetModalStateForPanel(EPanel.Welcome, ModalState.WelcomePanel, instance, pushed: pushed);
                instance.Show(immediate);
                return true;
            }
            if (!XDebug.Verify(prefab != null && parent != null))
                return false;
            instance = Instantiate(prefab, parent.transform);
            if (!XDebug.Verify(instance != null))
                return false;

            instance.Hide(true);
            instance.gameObject.SetActive(true);
            ClientController.SetModalStateForPanel(EPanel.Welcome, ModalState.WelcomePanel, instance, pushed: pushed);
            return true;
        }

        /// <summary>
        /// Also hides the top bar's currency panel while the survey is up; hide() turns it back on.
        /// </summary>
        public override void Show(bool immediate = false)
        {
            base.Show(immediate);
            if (TopBar.IsInstantiated)
            {
                TopBar.Instance.ShowCurrencyPanel(false);
            }
        }

        /// <summary>
        /// The modal state is released before the base hide runs. popped goes to the modal-state
        /// call and immediate goes to the base hide.
        /// </summary>
        public void Hide(bool popped, bool immediate)
        {
            ClientController.ClearOrSuppressModalStateForPanel(ModalState.WelcomePanel, instance, popped: popped);
            base.Hide(immediate);
        }

        /// <summary>
        /// Leaves the survey. It pops the Welcome panel from the main menu, then either starts
        /// BeginStory001 right away or shows the profile and main menu, and it restores the
        /// currency panel that Show hid.
        /// </summary>
        void hide()
        {
            if (MainMenu2.IsInstantiated)
            {
                MainMenu2.Instance.PopPanel(EPanel.Welcome, false, false);

                if (MainMenu2.Instance.ShouldStartStory001Immediately)
                {
                    MainMenu2.Instance.BeginStory001();
                }
                else
                {
                    MainMenu2.Instance.ShowPlayerProfileAndMainMenu();
                }
            }
            if (TopBar.IsInstantiated)
            {
                TopBar.Instance.ShowCurrencyPanel(true);
            }
        }

        /// <summary>
        /// Moves to the next stage. clickButton itself only fires the Advance trigger, so Stage
        /// changes only when this method runs.
        /// </summary>
        private void onStageComplete()
        {
            advanceStage();
        }

        /// <summary>
        /// Moves one step per call; for example, Hearth becomes Magic. At Close no case matches, so
        /// Stage stays Close and the Close setup (clear the bools, fire the Close trigger) runs
        /// again.
        /// </summary>
        private void advanceStage()
        {
            switch (Stage)
            {
                case WelcomeStage.Init:
                    Stage = WelcomeStage.Begin;
                    break;
                case WelcomeStage.Begin:
                    Stage = WelcomeStage.Hearth;
                    break;
                case WelcomeStage.Hearth:
                    Stage = WelcomeStage.Magic;
                    break;
                case WelcomeStage.Magic:
                    Stage = WelcomeStage.End;
                    break;
                case WelcomeStage.End:
                    Stage = WelcomeStage.Close;
                    break;
            }

            setupCurrentStage();
        }

        /// <summary>
        /// Draws the screen from Stage alone. Question stages load the question and all four option
        /// labels. The animator bools choose the character: Axol at Begin, Sapo at Magic, and Axol
        /// again at End, while Hearth keeps what Begin set. Init and Close clear all three bools,
        /// and Close also fires the Close trigger.
        /// </summary>
        private void setupCurrentStage()
        {
            switch (Stage)
            {
                case WelcomeStage.Init:
                    Animator.SetBool(AnimatorBoolShowAxol, false);
                    Animator.SetBool(AnimatorBoolShowSapo, false);
                    Animator.SetBool(AnimatorBoolShowQuestion, false);
                    break;
                case WelcomeStage.Begin:
                    Text.text = Localization.Get("MainMenu_WelcomeQuestionIntro");
                    updateButtonText();
                    Animator.SetBool(AnimatorBoolShowAxol, true);
                    Animator.SetBool(AnimatorBoolShowQuestion, true);
                    break;
                case WelcomeStage.Hearth:
                    Text.text = Localization.Get("MainMenu_WelcomeQuestionHearth");
                    updateButtonText();
                    break;
                case WelcomeStage.Magic:
                    Text.text = Localization.Get("MainMenu_WelcomeQuestionMagic");
                    updateButtonText();
                    Animator.SetBool(AnimatorBoolShowAxol, false);
                    Animator.SetBool(AnimatorBoolShowSapo, true);
                    break;
                case WelcomeStage.End:
                    Text.text = Localization.Get("MainMenu_WelcomeQuestionEnd");
                    updateButtonText();
                    Animator.SetBool(AnimatorBoolShowAxol, true);
                    Animator.SetBool(AnimatorBoolShowSapo, false);
                    break;
                case WelcomeStage.Close:
                    Animator.SetBool(AnimatorBoolShowAxol, false);
                    Animator.SetBool(AnimatorBoolShowSapo, false);
                    Animator.SetBool(AnimatorBoolShowQuestion, false);
                    Animator.SetTrigger(AnimatorTriggerClose);
                    break;
            }
        }

        private void updateButtonText()
        {
            OptionTextA.text = Localization.Get(getButtonTextKey(0));
            OptionTextB.text = Localization.Get(getButtonTextKey(1));
            OptionTextC.text = Localization.Get(getButtonTextKey(2));
            OptionTextD.text = Localization.Get(getButtonTextKey(3));
        }

        /// <summary>
        /// Maps a stage and a button index from 0 to 3 to the localization key of that option; for
        /// example, Magic with index 2 gives MainMenu_WelcomeQuestionMagicC. Any other index, and
        /// the Init and Close stages, log a warning and return null.
        /// </summary>
        private string getButtonTextKey(int buttonIndex)
        {
            switch (Stage)
            {
                case WelcomeStage.Begin:
                    switch (buttonIndex)
                    {
                        case 0:
                            return "MainMenu_WelcomeQuestionIntroA";
                        case 1:
                            return "MainMenu_WelcomeQuestionIntroB";
                        case 2:
                            return "MainMenu_WelcomeQuestionIntroC";
                        case 3:
                            return "MainMenu_WelcomeQuestionIntroD";
                        default:
                            XDebug.LogWarning("Survey stage: {0} unhandled button index: {1}", Stage, buttonIndex);
                            break;
                    }
                    break;

                case WelcomeStage.Hearth:
                    switch (buttonIndex)
                    {
                        case 0:
                            return "MainMenu_WelcomeQuestionHearthA";
                        case 1:
                            return "MainMenu_WelcomeQuestionHearthB";
                        case 2:
                            return "MainMenu_WelcomeQuestionHearthC";
                        case 3:
                            return "MainMenu_WelcomeQuestionHearthD";
                        default:
                            XDebug.LogWarning("Survey stage: {0} unhandled button index: {1}", Stage, buttonIndex);
                            break;
                    }
                    break;

                case WelcomeStage.Magic:
                    switch (buttonIndex)
                    {
                        case 0:
                            return "MainMenu_WelcomeQuestionMagicA";
                        case 1:
                            return "MainMenu_WelcomeQuestionMagicB";
                        case 2:
                            return "MainMenu_WelcomeQuestionMagicC";
                        case 3:
                            return "MainMenu_WelcomeQuestionMagicD";
                        default:
                            XDebug.LogWarning("Survey stage: {0} unhandled button index: {1}", Stage, buttonIndex);
                            break;
                    }
                    break;

                case WelcomeStage.End:
                    switch (buttonIndex)
                    {
                        case 0:
                            return "MainMenu_WelcomeQuestionEndA";
                        case 1:
                            return "MainMenu_WelcomeQuestionEndB";
                        case 2:
                            return "MainMenu_WelcomeQuestionEndC";
                        case 3:
                            return "MainMenu_WelcomeQuestionEndD";
                        default:
                            XDebug.LogWarning("Survey stage: {0} unhandled button index: {1}", Stage, buttonIndex);
                            break;
                    }
                    break;

                default:
                    XDebug.LogWarning("Unhandled survey stage: {0}", Stage);
                    break;
            }

            return null;
        }

        /// <summary>
        /// The response is sent before the flags change and before Stage moves, so it carries the
        /// stage the question was asked in and the key of the option the player saw.
        /// </summary>
        private void clickButton(int button)
        {
            GlobalSingleton<ClientController>.Instance.SendIntroSurveyResponse(Stage, getButtonTextKey(button));
            switch (Stage)
            {
                // At Hearth only option A (index 0) counts as not played; B, C and D all set the
                // flag.
                case WelcomeStage.Hearth:
                    switch (button)
                    {
                        case 0:
                            playedHearthstone = false;
                            break;
                        case 1:
                        case 2:
                        case 3:
                            playedHearthstone = true;
                            break;
                    }
                    break;

                // At Magic, options A and B count as not played, and C and D count as played.
                case WelcomeStage.Magic:
                    switch (button)
                    {
                        case 0:
                        case 1:
                            playedMagic = false;
                            break;
                        case 2:
                        case 3:
                            playedMagic = true;
                            break;
                    }
                    break;

                // The final answer sends the results right away; the close animation follows once
                // the stage advances.
                case WelcomeStage.End:
                    sendResults();
                    break;
            }

            Animator.SetTrigger(AnimatorTriggerAdvance);
        }

        private void sendResults()
        {
            // Either game counts as experience: yes to one of them gives Hard, no to both gives
            // Easy.
            var difficulty = (playedHearthstone || playedMagic) ? GameDifficulty.Hard : GameDifficulty.Easy;
            GlobalSingleton<ClientController>.Instance.SetDifficulty(difficulty);
            GlobalSingleton<ClientController>.Instance.SetPlayerSurvey(new PlayerSurvey
            {
                PlayedHearthstone = playedHearthstone,
                PlayedMagicTheGathering = playedMagic
            });
        }
    }
}
