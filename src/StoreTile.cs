using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The standard product tile: name and price, the product's info line while hovered, and when
	/// zoomed a buy button for each currency the SKU is sold for. Buying goes through
	/// ClientController.BuyStoreItem (the game server, or the payment handler for real money) and
	/// holds the StoreConfirmationProcessing modal state until the result comes back.
	/// </summary>
	public class StoreTile : MonoBehaviour, IStoreTile, IPointerEnterHandler, IPointerExitHandler
	{
		public Text Title;
		public Text Description;
		public Button ProductButton;
		public GameObject Details;
		public Button BuyGoldButton;
		public Text PriceGoldText;
		public Button BuyMythrilButton;
		public Text PriceMythrilText;
		public Button BuyUsdButton;
		public Text PriceUsdText;
		public RectTransform animRoot;

		public StorePanel StorePanel { get; private set; }

		public StoreDisplayData StoreDisplayData { get; private set; }

		public MonoBehaviour MonoBehaviour => this;

		public bool IsActiveSelf => gameObject.activeSelf;

		public bool IsZoomable => true;

		public RectTransform AnimRoot => animRoot;

		public Vector2 ZoomOffset => Vector2.zero;

		/// <summary>
		/// Shown only for an entry linked to a SKU that is sold for some currency.
		/// </summary>
		public bool IsQualifiedToShow => isOffered(Currency.Gold) || isOffered(Currency.Mythril) || isOffered(Currency.RealMoney);

		/// <summary>
		/// DisplayName, or Name when it is empty, localized.
		/// </summary>
		public static string GetProductName(StoreDisplayData storeDisplayData)
		{
			return Localization.Get(!string.IsNullOrEmpty(storeDisplayData.DisplayName) ? storeDisplayData.DisplayName : storeDisplayData.Name);
		}

		/// <summary>
		/// InfoText, or ProductDescription when it is empty, localized; empty when both are.
		/// </summary>
		public static string GetShortProductDescription(StoreDisplayData storeDisplayData)
		{
			string key = !string.IsNullOrEmpty(storeDisplayData.InfoText) ? storeDisplayData.InfoText : storeDisplayData.ProductDescription;
			return string.IsNullOrEmpty(key) ? string.Empty : Localization.Get(key);
		}

		public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
		{
			this.StorePanel = storePanel;
			this.StoreDisplayData = storeDisplayData;

			if (Title != null)
			{
				Title.text = GetProductName(storeDisplayData);
			}
			if (Description != null)
			{
				Description.text = string.IsNullOrEmpty(storeDisplayData.ProductDescription) ? string.Empty : Localization.Get(storeDisplayData.ProductDescription);
			}

			XPanel.VerifySetButtonClickHandler(ProductButton, () =>
			{
				this.StorePanel.OnPointerClick(this, new PointerEventData(EventSystem.current));
			});
			setupBuyButton(BuyGoldButton, PriceGoldText, Currency.Gold);
			setupBuyButton(BuyMythrilButton, PriceMythrilText, Currency.Mythril);
			setupBuyButton(BuyUsdButton, PriceUsdText, Currency.RealMoney);

			Unzoom();
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		public void OnStoreOpening() { }

		public void OnStoreOpened() { }

		public void OnStoreClosing() { }

		public void OnStoreClosed() { }

		public void OnNotQualifiedToShow()
		{
			SetActive(false);
		}

		public void Zoom()
		{
			if (Details != null)
			{
				Details.SetActive(true);
			}
			StorePanel.SetInfoText(GetProductName(StoreDisplayData), GetShortProductDescription(StoreDisplayData));
		}

		public void Unzoom()
		{
			if (Details != null)
			{
				Details.SetActive(false);
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			StorePanel.SetInfoText(GetProductName(StoreDisplayData), GetShortProductDescription(StoreDisplayData));
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			StorePanel.SetInfoText(null, null);
		}

		/// <summary>
		/// A currency is offered when the SKU has a price in it and the entry's CurrencyFilter,
		/// if it has one, lists it.
		/// </summary>
		private bool isOffered(Currency currency)
		{
			StoreSkuData sku = StoreDisplayData != null ? StoreDisplayData.ItemLink : null;
			if (sku == null)
			{
				return false;
			}

			if (StoreDisplayData.CurrencyFilter != null && StoreDisplayData.CurrencyFilter.Count > 0 && !StoreDisplayData.CurrencyFilter.Contains(currency))
			{
				return false;
			}

			return currency == Currency.RealMoney ? sku.PriceUsd > 0m : sku.GetPrice(currency) > 0;
		}

		private void setupBuyButton(Button button, Text priceText, Currency currency)
		{
			if (button == null)
			{
				return;
			}

			bool offered = isOffered(currency);
			button.gameObject.SetActive(offered);
			if (!offered)
			{
				return;
			}

			StoreSkuData sku = StoreDisplayData.ItemLink;
			if (priceText != null)
			{
				priceText.text = currency == Currency.RealMoney ? string.Format("{0:C}", sku.PriceUsd) : sku.GetPrice(currency).ToString();
			}
			XPanel.VerifySetButtonClickHandler(button, () => buy(currency));
		}

		private void buy(Currency currency)
		{
			if (ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
			{
				return;
			}

			ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing, this);
			GlobalSingleton<ClientController>.Instance.BuyStoreItem(currency, StoreDisplayData.ItemLink.Guid, 1, onPurchaseResult);
		}

		/// <summary>
		/// Success closes the zoom and shows what was granted; a failure shows its error, as text
		/// when ShowError is set and else as a localization key; a cancel just ends processing.
		/// </summary>
		private void onPurchaseResult(PurchaseResult result)
		{
			ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing, this);

			switch (result.Resolution)
			{
				case PurchaseResult.ResolutionT.Succeeded:
					ModalStates.Instance.Clear(ModalState.StoreConfirmation);
					if (result.Rewards != null)
					{
						RewardsController.InstantiateAndShow(null, result.Rewards, () => SceneSingleton<RewardsController>.Instance.Hide());
					}
					break;
				case PurchaseResult.ResolutionT.Failed:
					GameDialog.ShowOk(result.ShowError ? result.Error : Localization.Get(result.Error));
					break;
			}
		}
	}
}
