using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Moona;
using BrisaTec.Util;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class PackOpeningController : SceneSingleton<PackOpeningController>
	{
		private List<PackOpeningStack> packOpeningStacks = new List<PackOpeningStack>();

		[Header("Settings")]
		public float StorePadding;
		public float PackDragHeight;
		public float InvalidDropFlyBackSpeed;
		public float PackOpeningStackInitialOffsetY;
		public float PackToSocketTimeDragDrop;
		public float PackToSocketTimeClick;
		public float PackCardDelayBeforeDeal;
		public float PackCardDelayBetweenDealtCards;
		public float PackCardDealCardSoundOffset;
		public float PackCardsTravelSpeed;
		public float HideDelayBetweenCards;
		public float DestroyPackAfterOpenDelay;
		public float NextPackDelay;
		public float DebugCardFetchDelay;
		public float PackOpenCardScaleStart = 1;

		[Header("Components")]
		public ScrollRect PacksGutter;
		public XPanel PacksGutterPanel;
		public RectTransform PacksGutterMoveTarget;
		public PackOpenAltar PackOpenAltar;
		public Button StoreButton;
		public RectTransform StoreContainer;
		public Button StoreBackground;
		public RectTransform NoPacksMessage; // To be displayed where PacksGutter would be
		
		private bool hasShown;

		public PackOpeningStack LastPackOpeningStack { get; set; }

		private bool isStoreActive => XDebug.Verify(StoreBackground != null) && StoreBackground.gameObject.activeSelf;

		/// <summary>
		/// Listens for a store background click and keeps the background hidden at first, because
		/// isStoreActive reads its active state.
		/// </summary>
		private void Start()
		{
			ClientController.ApplicationInitialize();
			StartCoroutine(GetInventoryDelayed());

			TopBar.Init("MainMenu_PacksTitle", true, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);
			SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();

			if (XDebug.Verify(StoreBackground != null))
			{
				StoreBackground.onClick.AddListener(() =>
				{
					OnBackgroundClick();
				});
				StoreBackground.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Unregisters the inventory handler only while the ClientController still exists, since it
		/// can already be torn down during shutdown.
		/// </summary>
		public override void OnDestroy()
		{
			if (GlobalSingleton<ClientController>.IsInstantiated)
			{
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetInventory, onGetInventory);
			}

			base.OnDestroy();
		}

		private System.Collections.IEnumerator GetInventoryDelayed()
		{
			// This is a bit hacky, but sometimes dependencies have not all quite set themselves up, so wait a couple of frames.
			yield return TempObject.WaitForFixedUpdate;
			yield return TempObject.WaitForFixedUpdate;

			// Registration happens after the two-frame wait, so a response cannot arrive before
			// the handler is registered.
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetInventory, onGetInventory);
			if (GlobalSingleton<ClientController>.Instance.HasInventory)
			{
				// A cached inventory is used directly. Otherwise a request is sent, and its
				// response comes back through onGetInventory.
				OnGetInventory(GlobalSingleton<ClientController>.Instance.Inventory, null);
			}
			else
			{
				// Get latest inventory
				GlobalSingleton<ClientController>.Instance.GetInventory();
			}
		}
		
		private void onGetInventory(NetMessage untypedMessage)
		{
			if (XDebug.Verify(untypedMessage is InventoryGetResponse_FeCl))
			{
				OnGetInventory(GlobalSingleton<ClientController>.Instance.Inventory, null);
			}
		}

		private void OnGetInventory(Inventory inventory, string error)
		{
			if (XDebug.Verify(error == null))
			{
				// Only refresh the packs if it is the initial show, or if the store was open.
				// Without this check, if the store was not open, it would show the packs after e.g. opening a pack.
				if (!hasShown || isStoreActive)
				{
					// Instantiate all the PackOpeningStack's
					Dictionary<GUID, PackOpeningStack> typeGuidToPackOpeningStackLookup = new Dictionary<GUID, PackOpeningStack>();
					int coreDecks = 0;
					// Only core booster pack items become stacks. Several items of that type merge
					// into one stack whose Quantity is the sum of theirs.
					foreach (Item item in inventory.Items)
					{
						PackOpeningStack packOpeningStack = null;
						if (item.ItemTypeGuid == Item.CoreBoosterPack)
						{
							if (!typeGuidToPackOpeningStackLookup.TryGetValue(Item.CoreBoosterPack, out packOpeningStack))
							{
								// Create a stack
								packOpeningStack = Instantiate(GameDatabase.Instance.prefabs.PackOpeningStack, PacksGutter.content.transform, false);
								packOpeningStack.Initialize(item.ItemTypeGuid);
								typeGuidToPackOpeningStackLookup.Add(packOpeningStack.ItemTypeGuid, packOpeningStack);
							}
						}

						if (packOpeningStack != null)
						{
							packOpeningStack.Quantity += item.Quantity;
							coreDecks += item.Quantity;
						}
					}
					
					// Clean up old
					foreach (PackOpeningStack pos in packOpeningStacks)
					{
						// A stack may already have destroyed itself, for example through
						// DestroyIfEmpty, so only objects still in the scene are destroyed.
						if (pos.ExistsInScene())
						{
							Destroy(pos.gameObject);
						}
					}
					packOpeningStacks.Clear();

					// Assign new
					packOpeningStacks.AddRange(typeGuidToPackOpeningStackLookup.Values.ToList());

					// Sort the stacks
					packOpeningStacks.Sort(Compare);

					// Set up PacksGutter scroll rect content
					{
						// Fit our PacksGutter to the screen, since we want to be able to adjust its size while content offset is set in the PacksGutterMoveTarget
						// which would break the ratios used for ScrollRect calculations
						RectTransform viewportRectTransform = PacksGutter.viewport.GetComponent<RectTransform>();
						viewportRectTransform.anchorMin = Vector2.zero;
						viewportRectTransform.anchorMax = Vector2.one;
					
						// Calculate total size
						float contentSize = PackOpeningStackInitialOffsetY + StorePadding + StoreButton.GetComponent<RectTransform>().rect.height;
						// An empty inventory reserves room for the no-packs message in place of
						// stacks.
						bool anyStacks = packOpeningStacks.Count > 0;
						if (!anyStacks) contentSize += NoPacksMessage.rect.height;
						foreach (PackOpeningStack stack in packOpeningStacks)
						{
							contentSize += stack.GetComponent<RectTransform>().rect.height;
						}
						RectTransform contentRectTransform = PacksGutter.content.GetComponent<RectTransform>();
						contentRectTransform.sizeDelta = new Vector2(0, contentSize);

						// Position stacks & set siblings
						float totalY = PackOpeningStackInitialOffsetY;
						for (int i = 0; i < packOpeningStacks.Count; ++i)
						{
							PackOpeningStack stack = packOpeningStacks[i];
							stack.UpdateLabel();
							stack.transform.SetSiblingIndex(i);
							float elementSize = stack.GetComponent<RectTransform>().rect.height;
							// Positions are centers measured downward from the top. For example,
							// an offset of 20 and stack heights of 100 and 80 give centers at -70
							// and -160, then totalY is 200.
							stack.transform.localPosition = new Vector3(stack.transform.localPosition.x, -totalY - elementSize * 0.5f, stack.transform.localPosition.z);
							totalY += elementSize;
						}
						
						// Position NoPacksMessage or Store Button
						NoPacksMessage.gameObject.SetActive(!anyStacks);
						if (!anyStacks)
						{
							NoPacksMessage.gameObject.SetActive(true);
							float elementSize = NoPacksMessage.rect.height;
							// The message uses the store button's x so the two line up.
							// StorePadding is applied to the message and the button alike.
							NoPacksMessage.localPosition = new Vector3(StoreButton.transform.localPosition.x, -totalY - elementSize * 0.5f - StorePadding, NoPacksMessage.localPosition.z);
							totalY += elementSize;
						}
						
						// Position Store Button
						float storeButtonElementSize = StoreButton.GetComponent<RectTransform>().rect.height;
						StoreButton.transform.localPosition = new Vector3(StoreButton.transform.localPosition.x, -totalY - storeButtonElementSize * 0.5f - StorePadding, StoreButton.transform.localPosition.z);
						
						// Reset content position...
						contentRectTransform.localPosition = Vector3.zero;
					}
					
					hasShown = true;
				}
			}
			else
			{
				GameDialog.Show(Localization.Get(error), Localization.Get("OK"), (int tok) => { OnBackButtonPressed(); });
			}
		}

		private static int Compare(PackOpeningStack a, PackOpeningStack b)
		{
			// Stacks are ordered by type GUID value, which keeps the order stable across
			// refreshes.
			return a.ItemTypeGuid.value.CompareTo(b.ItemTypeGuid.value);
		}

		public void OnBackButtonPressed()
		{
			GlobalSingleton<ClientController>.Instance.LoadLastScene();
		}

		public void EscapeKeyHandler()
		{
			if (Application.isFocused)
			{
				// An open modal takes the escape key first; the scene is left only when nothing
				// could be escaped.
				if (ModalStates.TryEscape())
				{
					return;
				}

				OnBackButtonPressed();
			}
		}
		
		public void OnStoreButton()
		{
			if (XDebug.Verify(StoreContainer != null))
			{
				if (XDebug.Verify(PacksGutterPanel != null))
				{
					PacksGutterPanel.MoveTo(PacksGutterMoveTarget.anchoredPosition, Vector2.zero, 0.5f);
				}
				
				if (XDebug.Verify(StoreBackground != null))
				{
					StoreBackground.gameObject.SetActive(true);
				}
				
				StorePanel.InstantiateAndShow(StoreContainer);
			}
		}

		public void OnBackgroundClick()
		{
			// Background clicks do nothing while a store purchase is processing. An open
			// confirmation is dismissed first, and only a second click closes the store.
			if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
			{
				if (ModalStates.Instance.IsActive(ModalState.StoreConfirmation))
				{
					ModalStates.Instance.Clear(ModalState.StoreConfirmation);
				}
				else
				{
					// The minimum permission needed to close the store is to be able to do something else that requires ModalStates blocking.
					CloseStore();
				}
			}
		}

		public void CleanupEmptyStacks()
		{
			foreach (PackOpeningStack stack in packOpeningStacks)
			{
				// Stacks already destroyed are skipped, so no call is made on a destroyed object.
				if (stack.ExistsInScene())
				{
					// Safe to call even if it's not empty / does not exist in scene.
					stack.DestroyIfEmpty();
				}
			}
		}

		public void CloseStore()
		{
			if (StorePanel.IsInstantiated)
			{
				StorePanel.Instance.Close();
			}

			if (XDebug.Verify(StoreBackground != null))
			{
				StoreBackground.gameObject.SetActive(false);
			}

			if (XDebug.Verify(PacksGutterPanel != null))
			{
				// Reverses the move made in OnStoreButton over the same 0.5 seconds, sliding the
				// gutter back to the origin.
				PacksGutterPanel.MoveTo(Vector2.zero, PacksGutterMoveTarget.anchoredPosition, 0.5f);
			}
		}
	}
}
