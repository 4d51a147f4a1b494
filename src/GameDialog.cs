/*
 * Keeps one dialog instance, created from a prefab on first use. Each Show call pushes a node
 * holding text, opacity and up to three button descriptions onto a stack, displays it, and returns
 * a rising token that identifies it. Hide(token) removes that node wherever it sits in the stack.
 * When the top node goes, the one beneath is shown again. When the stack empties, the panel hides
 * and the GameDialog modal state is cleared, and its end callback deactivates the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrisaTec.Ccg
{
	public class GameDialog : MonoBehaviour
	{
		public Util.XPanel Panel;
		public TextMeshProUGUI Text;
		public ProxyButton[] Buttons;

		/// <summary>
		/// The counter is incremented before use, so the first token is 1 and never collides with
		/// the -1 that Show returns on failure.
		/// </summary>
		int token = 0;

		class ButtonDesc
		{
			public string Text;
			public Action<int> Action;

			public ButtonDesc(string text, Action<int> action)
			{
				this.Text = text;
				this.Action = action;
			}
		}

		class Node
		{
			public int Token;
			public string Text;
			public float Opacity;
			public ButtonDesc[] Buttons;

			public Node(int token, string text, float opacity, ButtonDesc[] buttons)
			{
				this.Token = token;
				this.Text = text;
				this.Opacity = opacity;
				this.Buttons = buttons;
			}
		}

		/// <summary>
		/// The last element is the node on display.
		/// </summary>
		List<Node> stack = new List<Node>();

		static GameDialog instance;

		static bool tryCreateInstance()
		{
			// A new instance is created whenever the cached one no longer exists in the scene.
			if (!BrisaTec.Util.Extensions.ExistsInScene(instance))
			{
				if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.GameDialog != null))
				{
					return false;
				}
				instance = UnityEngine.Object.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.GameDialog);
				if (!XDebug.Verify(instance != null))
				{
					return false;
				}
			}
			return true;
		}

		public static int Show(string text, float autoHideDelay = 0, float opacity = -1)
		{
			if (!tryCreateInstance())
			{
				return -1;
			}
			return instance.show(text, autoHideDelay, opacity);
		}

		public static int Show(string text,
			string button1text, Action<int> button1action = null,
			float autoHideDelay = 0, float opacity = -1)
		{
			if (!tryCreateInstance())
			{
				return -1;
			}
			return instance.show(text, autoHideDelay, opacity,
				new ButtonDesc[] {
					new ButtonDesc(button1text, button1action)
				});
		}

		/// <summary>
		/// This overload and the three-button one take opacity before autoHideDelay, the reverse of
		/// the first two, so positional arguments must follow each signature.
		/// </summary>
		public static int Show(string text,
			string button1text, Action<int> button1action,
			string button2text, Action<int> button2action = null,
			float opacity = -1, float autoHideDelay = 0)
		{
			if (!tryCreateInstance())
			{
				return -1;
			}
			return instance.show(text, autoHideDelay, opacity,
				new ButtonDesc[] {
					new ButtonDesc(button1text, button1action),
					new ButtonDesc(button2text, button2action)
				});
		}

		public static int Show(string text,
			string button1text, Action<int> button1action,
			string button2text, Action<int> button2action,
			string button3text, Action<int> button3action = null,
			float opacity = -1, float autoHideDelay = 0)
		{
			if (!tryCreateInstance())
			{
				return -1;
			}
			return instance.show(text, autoHideDelay, opacity,
				new ButtonDesc[] {
					new ButtonDesc(button1text, button1action),
					new ButtonDesc(button2text, button2action),
					new ButtonDesc(button3text, button3action)
				});
		}

		public static int ShowOk(string text, Action onOk = null)
		{
			// The plain action only hides the dialog. With onOk, hiding runs first, so a dialog
			// shown from the callback lands on a stack that no longer holds this one.
			Action<int> buttonAction = new Action<int>(Hide);
			if (onOk != null)
			{
				buttonAction = new Action<int>(token => {
					Hide(token);
					onOk();
				});
			}
			return Show(text, Localization.Get("OK"), buttonAction);
		}

		public static void Hide(int token)
		{
			if (instance != null)
			{
				instance.hide(token);
			}
		}
		void hide(int token)
		{
			int index = stack.FindIndex(node => node.Token == token);
			if (index >= 0)
			{
				stack.RemoveAt(index);
				// The node below is set up again only if the removed node was the top. For
				// example, with tokens [3,4,5], hiding 5 gives index 2 >= count 2 and token 4 is
				// shown; hiding 3 changes nothing on screen.
				if (index >= stack.Count && index > 0)
				{
					setup(stack[index - 1]);
				}
			}
			if (stack.Count <= 0)
			{
				if (XDebug.Verify(Panel != null))
				{
					Panel.Hide();
				}
				ModalStates.Instance.Clear(ModalState.GameDialog);
			}
		}

		void setup(Node node)
		{
			if (XDebug.Verify(Text != null))
			{
				Text.text = node.Text;
				// Opacity <= 0 (the default is -1) keeps the panel's current alpha, which may
				// still come from an earlier node.
				if (XDebug.Verify(Panel != null) && node.Opacity > 0)
				{
					Panel.ImageColor = new Color(Panel.ImageColor.r, Panel.ImageColor.g, Panel.ImageColor.b, node.Opacity);
				}
			}
			// The loop below assumes no more descriptions than ProxyButtons.
			XDebug.Verify(node.Buttons == null || node.Buttons.Length <= Buttons.Length);
			if (node.Buttons != null)
			{
				for (int i = 0;i < node.Buttons.Length; i++)
				{
					if (XDebug.Verify(Buttons[i] != null))
					{
						Buttons[i].gameObject.SetActive(true);
						Buttons[i].Text = node.Buttons[i].Text;
						if (node.Buttons[i].Action != null)
						{
							// Each handler is bound to this node's token, so a click always hides
							// or reports the node it was built for.
							Action<int> action = node.Buttons[i].Action;
							ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => {
								action(node.Token);
							});
						}
						else
						{
							int tok = node.Token;
							ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => {
								defaultButtonClick(tok);
							});
						}
					}
				}
			}
			// Unused slots are hidden and lose their handlers, so no handler left by a previous
			// node can fire.
			for (int i = node.Buttons == null ? 0 : node.Buttons.Length; i < Buttons.Length; i++)
			{
				if (XDebug.Verify(Buttons[i] != null))
				{
					Buttons[i].gameObject.SetActive(false);
					ProxyButton.VerifySetButtonClickHandler(Buttons[i], null);
				}
			}
		}

		int show(string text, float autoHideDelay, float opacity, ButtonDesc[] buttons = null)
		{
			++token;
			gameObject.SetActive(true);
			// The modal state is set only for the first dialog on an empty stack; later dialogs
			// reuse it.
			if (!ModalStates.Instance.IsActive(ModalState.GameDialog))
			{
				ModalStates.Instance.Set(ModalState.GameDialog, null, onModalEnd);
			}
			Node node = new Node(token, text, opacity, buttons);
			stack.Add(node);
			setup(node);
			if (XDebug.Verify(Panel != null))
			{
				Panel.Show();
			}
			if (autoHideDelay > 0)
			{
				StartCoroutine(hideAfterDelay(autoHideDelay, token));
			}
			BrisaTec.Util.GlobalSingleton<AudioData>.Instance.UiNotificationHigh?.Play2D();
			return token;
		}

		IEnumerator hideAfterDelay(float delay, int tok)
		{
			// The token is taken at start, so the coroutine targets its own node even if newer
			// dialogs were pushed meanwhile.
			yield return new WaitForSeconds(delay);
			// Buttons are clicked only while the node for tok is the one displayed; otherwise it is
			// just removed, which is harmless if it is already gone.
			if (stack.Count <= 0 || stack[stack.Count - 1].Token != tok)
			{
				Hide(tok);
				yield break;
			}
			bool hideHandled = false;
			// The scan runs from the last slot, so the highest active button is clicked; with two
			// buttons, that is button 2.
			for (int i = Buttons.Length - 1; i >= 0; i--)
			{
				if (Buttons[i].gameObject.activeSelf)
				{
					// This acts on the dialog currently displayed, which is the node for tok.
					Buttons[i].Instance.OnPointerClick(null);
					hideHandled = true;
					break;
				}
			}
			if (!hideHandled)
			{
				Hide(tok);
			}
		}

		void defaultButtonClick(int tok)
		{
			Hide(tok);
		}

		/// <summary>
		/// ModalStates calls this when the modal ends; the next show reactivates the object.
		/// </summary>
		void onModalEnd()
		{
			gameObject.SetActive(false);
		}
	}
}
