/*
 * Lets the player turn card copies above the per-deck maximum into essence. Show sets placeholder
 * text, registers a crafting modal state whose clearing hides the panel, and starts
 * retrieveUnmakeInfo. That coroutine totals the surplus locally in standalone mode, or asks the
 * server with the info flag set to true. Confirming runs autoUnmakeClient, which sends the same
 * request with false. It then plays per-card effects and updates essence and card counts. Finally
 * it clears the modal state, and that closes the panel through Hide.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class AutoUnmakePanel : XPanel
	{
		public UnityEngine.UI.Text CardCount;
		public UnityEngine.UI.Text Essence;
		public ProxyButton OKButton;
		public ProxyButton CancelButton;
		public float PerTime = 0.10f;
		public int MaxOffScreenFx = 20;

		CardCollectionUi collection;
		Coroutine retrieveInfo;
		Coroutine unmakeCoroutine;

		public void Show(CardCollectionUi collection, bool immediate = false)
		{
			if (XDebug.Verify(collection != null) == false)
			{
				return;
			}

			this.collection = collection;

			// Initially set the values to empty, while we wait on the server
			if (XDebug.Verify(CardCount != null))
			{
				CardCount.text = "...";
			}
			if (XDebug.Verify(Essence != null))
			{
				Essence.text = "...";
			}
			ProxyButton.VerifySetButtonInteractable(OKButton, false);
			ProxyButton.VerifySetButtonClickHandler(CancelButton, clickCancel);
			ProxyButton.VerifySetButtonInteractable(CancelButton, true);

			this.collection = collection;

			// When the modal state is cleared, close this window
			ModalStates.Instance.Set(ModalState.Crafting, null, ()=>{Hide(false);});

			base.Show(immediate);

			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref retrieveInfo, retrieveUnmakeInfo());
		}

		float lastUpdate;
		/// <summary>
		/// Runs at most once a second, cycling the placeholders from "..." to "." and back while
		/// the server reply is pending. Once real numbers replace the placeholder, no branch
		/// matches and the text stays put.
		/// </summary>
		public void Update()
		{
			if (Time.time - lastUpdate < 1.0f)
			{
				return;
			}

			if (XDebug.Verify(CardCount != null && Essence != null))
			{
				// Make the loading text dance
				if (CardCount.text == "...")
				{
					CardCount.text = ".";
					Essence.text = ".";
				}
				else if (CardCount.text == "..")
				{
					CardCount.text = "..";
					Essence.text = "..";
				}
				else if (CardCount.text == ".")
				{
					CardCount.text = "...";
					Essence.text = "...";
				}
			}

			lastUpdate = Time.time;
		}

		/// <summary>
		/// Restores top-bar interaction, which autoUnmakeClient disabled, and refreshes the
		/// collection's card count display.
		/// </summary>
		public override void Hide(bool immediate = false)
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref retrieveInfo);
			base.Hide(immediate);
			TopBar.Instance.SetInteractable(true);
			collection?.UpdateCardCount(null);
		}

		IEnumerator retrieveUnmakeInfo()
		{
			var cards = 0;
			var essence = 0;

			if (ClientController.Instance.IsStandAlone)
			{
				getValues(out cards, out essence);
			}
			else
			{
				var gotResponse = false;
				var token = ClientController.Instance.RegisterMessageHandler(this, (umsg, tok) =>
				{
					switch (umsg.EMessage)
					{
						case EMessage.AutoUnmake:
							if (XDebug.Verify(umsg is AutoUnmake_FeCl) && umsg is AutoUnmake_FeCl aucm)
							{
								cards = aucm.Count;
								essence = aucm.Essence;
							}
							break;
					}
					// Set for any message, not just AutoUnmake, so an unexpected reply ends the
					// wait with both totals still 0, and the zero check below then closes the
					// panel.
					gotResponse = true;
				});

				ClientController.Instance.Send(new AutoUnmake_ClFe(token, true));

				yield return new WaitUntil(() => { return gotResponse; });

				// If there is nothing to unmake, close the panel
				if(cards == 0)
				{
					ModalStates.Instance.Clear(ModalState.Crafting);
					yield break;
				}
			}

			// Setup the UI
			if (XDebug.Verify(CardCount != null))
			{
				CardCount.text = cards.ToString();
			}
			if (XDebug.Verify(Essence != null))
			{
				// Uses group separators, so 12345 shows as "12,345" under an English culture.
				Essence.text = string.Format("{0:n0}", essence);
			}
			ProxyButton.VerifySetButtonClickHandler(OKButton, clickOk);
			ProxyButton.VerifySetButtonInteractable(OKButton, true);

			yield return null;
		}

		void clickCancel()
		{
			ModalStates.Instance.Clear(ModalState.Crafting);
		}

		void clickOk()
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref unmakeCoroutine, autoUnmakeClient());
		}

		IEnumerator autoUnmakeClient()
		{
			if (XDebug.Verify(collection != null) == false)
			{
				yield break;
			}

			ProxyButton.VerifySetButtonInteractable(OKButton, false);
			ProxyButton.VerifySetButtonInteractable(CancelButton, false);
			TopBar.Instance.SetInteractable(false);

			NetMessage response = null;
			var token = ClientController.Instance.RegisterMessageHandler(this, (umsg, tok) =>
			{
				response = umsg;
			});

			ClientController.Instance.Send(new AutoUnmake_ClFe(token, false));

			yield return new WaitUntil(() => { return response != null; });

			if (XDebug.Verify(response.EMessage == EMessage.AutoUnmake) == false)
			{
				ModalStates.Instance.Clear(ModalState.Crafting);
				yield break;
			}

			var msg = response as AutoUnmake_FeCl;
			if (XDebug.Verify(msg != null && msg.Cards != null) == false)
			{
				ModalStates.Instance.Clear(ModalState.Crafting);
				yield break;
			}

			var offScreenFxCount = 0;

			// Slowly update the essence amount and play fx
			var essence = msg.Essence;
			ClientController.Instance.LocalUpdateEssence(essence);
			foreach (var card in msg.Cards)
			{
				var guid = card.guid;
				var data = CardDatabase.Instance.GetCardData(guid);
				if (XDebug.Verify(data != null))
				{
					var max = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
					essence += card.essence;
					ClientController.Instance.LocalUpdateEssence(essence);
					// Each card is brought down to its rarity's deck maximum both in the client
					// collection and in the collection view.
					ClientController.Instance.Collection.SetCardCount(guid, max);
					collection.Cards.SetCardCount(guid, max);
					ClientController.Instance.Collection.SetIsNew(guid, false);

					// Find the source component to play it from
					var fromCard = collection.FindCard(guid) as EditorCard;

					// We have to grab the transform to animate off of first, since the card could be recycled
					if (fromCard != null)
					{
						var isInView = collection.IsInView(fromCard);
						// In-view cards always animate. Only the first MaxOffScreenFx off-screen
						// cards do: with the default of 20, 30 off-screen cards animate 20 and
						// update the other 10 at once, without the PerTime delay.
						if(isInView || offScreenFxCount < MaxOffScreenFx)
						{
							// Play the fx
							var p = new FxParams(fromCard.gameObject, TopBar.Instance.EssenceIcon, null);
							var fxRoot = FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.UnmakeFx, p);
							StartCoroutine(delayedUpdateCardAfterUnmake(fromCard, fxRoot.ContactTime));
							if(!isInView)
							{
								offScreenFxCount++;
							}
							yield return new WaitForSeconds(PerTime);
						}
						else
						{
							StartCoroutine(delayedUpdateCardAfterUnmake(fromCard, 0));
						}
					}
				}
			}

			// The pause before clearing the modal state gives the remaining effects time to finish
			// before the panel hides.
			yield return new WaitForSeconds(2.0f);

			ModalStates.Instance.Clear(ModalState.Crafting);
		}

		/// <summary>
		/// Splits the effect's contact time in half: the count updates midway, and the new, owned
		/// and gallery state updates at contact. A wait of 0 applies both at once.
		/// </summary>
		IEnumerator delayedUpdateCardAfterUnmake(EditorCard card, float wait)
		{
			yield return new WaitForSeconds(wait / 2.0f);
			var count = ClientController.Instance.Collection.GetCardCount(card.Guid);
			card.SetupCount(count);

			yield return new WaitForSeconds(wait / 2.0f);
			card.IsNew = false;
			card.SetupNewVfx();
			card.IsOwned = count != 0;
			card.AllowGallery = card.IsOwned;
			card.SetupGalleryButton();
		}

		/// <summary>
		/// Standalone counterpart of the server totals: it sums the copies above each card's rarity
		/// maximum. For example, 5 copies with a maximum of 3 add 2 cards and twice that card's
		/// unmake amount.
		/// </summary>
		void getValues(out int cards, out int essence)
		{
			cards = 0;
			essence = 0;

			if (XDebug.Verify(collection != null && collection.Cards != null) == false)
			{
				return;
			}

			foreach (var kv in collection.Cards)
			{
				var guid = kv.Key;
				var count = kv.Value;

				var data = CardDatabase.Instance.GetCardData(guid);
				if (XDebug.Verify(data != null))
				{
					var max = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
					if (count > max)
					{
						var c = (int)(count - max);
						cards += c;
						essence += ClientController.Instance.GetUnmakeAmount(data) * c;
					}
				}
			}
		}
	}
}
