/*
 * Lays out a scrollable strip or grid of card-editor objects inside a Unity ScrollRect, or a
 * compact list of slug objects in place of the cards. Filtering runs on a worker thread over one
 * static, sorted list of every card GUID. The results return through the main-thread dispatcher,
 * and existing card objects keyed by GUID are reused before new ones are created.
 * OnRectTransformDimensionsChange derives cell and scale sizes from the viewport and flags a
 * resize. Update then resizes the content, activates only the cards in view, and animates
 * scrolling toward a target. Layout treats the first pathCardCount cards and slugs as path cards,
 * placed in a separate leading column or band. Init must run before the other members are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Input handler interfaces are implemented with empty virtual methods, so subclasses decide
	/// what pointer presses do.
	/// </summary>
	public class CardScrollUi : MonoBehaviour, IPointerUpHandler, IEventSystemHandler, IPointerDownHandler
	{
		/// <summary>
		/// Bundles the filter arguments into one object, because both ThreadPool.QueueUserWorkItem
		/// and Thread.Start hand the worker a single object parameter.
		/// </summary>
		private class FilterParams
		{
			public Func<GUID, EditorCardInfo> GetEditorCardInfo;

			public FilterInfo Filter;

			public Action<CardFilterResult> Callback;

			public CancellationToken CancellationToken;
		}

		public IEditorCardContainer container;

		public ScrollRect scrollrect;

		/// <summary>
		/// Margins are fractions. Card placement multiplies them by the card scale, while column
		/// fitting in OnRectTransformDimensionsChange multiplies them by the viewport axis size.
		/// </summary>
		public Margin Borders = new Margin(0.02f, 0.03f, 0.03f, 0.012f);

		public Margin PathBorders = new Margin(0f, 0f, 0f, 0f);

		public Margin SlugBorders = new Margin(0.005f, 0.005f, 0f, 0f);

		public Margin PathSlugBorders = new Margin(0f, 0f, 0f, 0f);

		/// <summary>
		/// Multiplied by the viewport size on ScaleAxis to give a uniform card scale; for example,
		/// a viewport height of 800 gives a scale of 0.26 * 800 = 208.
		/// </summary>
		public float DefaultCardScaler = 0.26f;

		/// <summary>
		/// Cell size is this vector multiplied by the computed card scale, so cells grow and shrink
		/// with the viewport.
		/// </summary>
		public Vector3 defaultCellScaler;

		public float DefaultSlugScale;

		public Vector3 DefaultSlugSpacing;

		/// <summary>
		/// Left at zero, it leaves the path card scale and cell untouched when the viewport
		/// changes.
		/// </summary>
		public float DefaultPathCardScaler;

		public Vector3 DefaultPathCellScaler = Vector3.zero;

		public float DefaultPathSlugScale;

		public Vector3 DefaultPathSlugSpacing;

		/// <summary>
		/// Slugs per column in horizontal slug mode; zero puts every regular slug into one column.
		/// </summary>
		public int SlugRows;

		/// <summary>
		/// Velocity added per page step for each 1000 units of viewport size along the scroll axis.
		/// </summary>
		public float PageScrollVelocity = 2000f;

		public float MaxPageScrollVelocity = 10000f;

		/// <summary>
		/// Distance the selected card is moved along the line from the camera to its grid position.
		/// </summary>
		public float SelectedOffset = 1f;

		public float CardOffsetZ;

		/// <summary>
		/// Guards the one-time build of fullCardList, which worker threads later read without
		/// locking.
		/// </summary>
		public static object fullCardListLock = new object();

		/// <summary>
		/// GUIDs of every card in the database in CardData.Sort order; filter results come out in
		/// this order.
		/// </summary>
		public static List<GUID> fullCardList;

		private List<BaseEditorCard> cards = new List<BaseEditorCard>();

		private List<BaseCardSlug> slugs = new List<BaseCardSlug>();

		private int gridwidth = 1;

		private int gridheight = 1;

		/// <summary>
		/// Number of leading entries in cards that are path cards; grid and slug placement give
		/// these indices their own column or band.
		/// </summary>
		private int pathCardCount;

		/// <summary>
		/// The three recycle caches are keyed by the GUID a card showed before refiltering; entries
		/// left unused stay deactivated in them for later reuse.
		/// </summary>
		private Dictionary<GUID, EditorCard> cardsToRecycle;

		private Dictionary<GUID, EditorCardEx> fullArtCardsToRecycle;

		private Dictionary<GUID, EditorPathCard> pathCardsToRecycle;

		/// <summary>
		/// Viewport and content sizes cached in content units; placement uses contentrect.height to
		/// turn distance from the top edge into a local y.
		/// </summary>
		private Rect viewportrect;

		private Rect contentrect;

		private Vector3 cardscale;

		private Vector2 cardcell;

		private Vector3 pathcardscale;

		private Vector2 pathcardcell;

		private Vector3 slugscale;

		private Margin slugborder;

		private Vector2 slugcell;

		private Vector3 pathslugscale;

		private Vector2 pathslugcell;

		private Margin pathslugborder;

		/// <summary>
		/// Set by OnRectTransformDimensionsChange and handled on the next Update.
		/// </summary>
		private bool resizeContentRequired;

		/// <summary>
		/// Set after every resize so the following Update calls Setup on every visible card.
		/// </summary>
		private bool refreshRequired;

		private bool slugMode;

		/// <summary>
		/// Auto-scroll state: scrollTarget is a normalized position, and scrollingVelocity is in
		/// normalized units per second, reset to zero when a new target is set.
		/// </summary>
		private bool scrollingToTarget;

		private float scrollTarget;

		private float scrollingVelocity;

		/// <summary>
		/// Lets Update detect the first frame on which free scrolling has slowed below the
		/// HasVelocity threshold.
		/// </summary>
		private bool prevFrameHadScrollVelocity;

		/// <summary>
		/// selectedCard is the one pushed forward and the one that blocks scrolling while not idle;
		/// lastSelectedCard is the card kept in view across refilters and removals.
		/// </summary>
		[NonSerialized]
		protected BaseEditorCard selectedCard;

		[NonSerialized]
		private BaseEditorCard lastSelectedCard;

		/// <summary>
		/// Source for the most recent filter; a later filter cancels it so stale results are
		/// dropped.
		/// </summary>
		private CancellationTokenSource ApplyFilterCancel;

		public ScrollRect ScrollRect => scrollrect;

		public RectTransform Content => scrollrect.content;

		public float CellWidth => cardcell.x;

		public float CellHeight => cardcell.y;

		public int GridWidth => gridwidth;

		public int GridHeight => gridheight;

		public int PageWidth => (int)BrisaTec.Util.XMath.RoundUp(viewportrect.width / cardcell.x);

		public int PageHeight => (int)BrisaTec.Util.XMath.RoundUp(viewportrect.height / cardcell.y);

		/// <summary>
		/// Scroll range in content units, zero when the content fits inside the viewport.
		/// </summary>
		public float DenormalizedWidth => Mathf.Max(0f, contentrect.width - viewportrect.width);

		public float DenormalizedHeight => Mathf.Max(0f, contentrect.height - viewportrect.height);

		public bool SlugMode => slugMode;

		public bool IsVertical => scrollrect.vertical;

		public RectTransform.Axis ScaleAxis { get; private set; }

		public bool IsScrolling => scrollingToTarget;

		public float HorizontalNormalizedPosition
		{
			get
			{
				return scrollrect.horizontalNormalizedPosition;
			}
			set
			{
				scrollrect.horizontalNormalizedPosition = value;
			}
		}

		public float VerticalNormalizedPosition
		{
			get
			{
				return scrollrect.verticalNormalizedPosition;
			}
			set
			{
				scrollrect.verticalNormalizedPosition = value;
			}
		}

		public List<BaseEditorCard> Cards => cards;

		public List<BaseCardSlug> Slugs => slugs;

		/// <summary>
		/// A squared speed of 1000 is a speed of about 31.6 units per second.
		/// </summary>
		public bool HasVelocity => scrollrect.velocity.sqrMagnitude > 1000f;

		public virtual bool IsDragging => false;

		public virtual bool HasPendingFilterOperation { get; protected set; }

		/// <summary>
		/// The full card list is built at most once per process, guarded by the lock, and shared by
		/// every instance. OnRectTransformDimensionsChange runs at once to compute sizes for the
		/// chosen axis. Toggling the scroll rect object off and then on runs its disable and enable
		/// handlers.
		/// </summary>
		public void Init(IEditorCardContainer _container, RectTransform.Axis scaleAxis = RectTransform.Axis.Vertical)
		{
			container = _container;
			lock (fullCardListLock)
			{
				if (fullCardList == null)
				{
					fullCardList = buildFullCardList();
				}
			}
			lastSelectedCard = null;
			ScaleAxis = scaleAxis;
			OnRectTransformDimensionsChange();
			scrollrect.gameObject.SetActive(value: false);
			scrollrect.gameObject.SetActive(value: true);
		}

		public void StopMovement()
		{
			scrollrect.StopMovement();
		}

		/// <summary>
		/// Scrolling is blocked while the card zoom modal is active, while the selected card is not
		/// idle, or during an auto-scroll. Movement is stopped before disabling so no leftover
		/// inertia resumes when scrolling is enabled again.
		/// </summary>
		public void UpdateEnableScrolling()
		{
			bool flag = !ModalStates.Instance.IsActive(ModalState.CardZoom) && (selectedCard == null || selectedCard.IsIdle) && !scrollingToTarget;
			if (scrollrect.enabled != flag)
			{
				if (!flag)
				{
					StopMovement();
				}
				scrollrect.enabled = flag;
			}
		}

		/// <summary>
		/// Order matters: a pending resize sets refreshRequired, so the refresh in this same frame
		/// activates the cards that are now in view.
		/// </summary>
		public void Update()
		{
			if (resizeContentRequired)
			{
				resizeContent();
			}
			if (refreshRequired)
			{
				refreshCards();
				LayoutRebuilder.MarkLayoutForRebuild(scrollrect.GetComponent<RectTransform>());
			}
			if (scrollingToTarget)
			{
				float scrollToTargetAcceleration = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.DeckEditorAutoscrollAcceleration;
				float scrollToTargetMaxVelocity = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.DeckEditorAutoscrollMaxVelocity;
				// Auto-scroll step. With p at 0.2 and a target of 0.5, the direction is +1 and
				// velocity grows by the acceleration each frame up to the maximum. If a step lands
				// past the target, the sign test flips and the position snaps to the target,
				// ending the animation.
				float p = (scrollrect.horizontal ? scrollrect.horizontalNormalizedPosition : scrollrect.verticalNormalizedPosition);
				float direction = ((scrollTarget < p) ? (-1f) : 1f);
				scrollingVelocity = BrisaTec.Util.XMath.Min(scrollingVelocity + scrollToTargetAcceleration * Time.deltaTime, scrollToTargetMaxVelocity);
				float p2 = p + scrollingVelocity * Time.deltaTime * direction;
				if (((scrollTarget < p2) ? (-1f) : 1f) != direction)
				{
					p2 = scrollTarget;
				}
				if (scrollrect.horizontal)
				{
					scrollrect.horizontalNormalizedPosition = p2;
				}
				else
				{
					scrollrect.verticalNormalizedPosition = p2;
				}
				// Setting the normalized position in code is followed by an explicit refresh so
				// cards entering the view are activated.
				OnScroll(Vector2.zero);
				if (p2 == scrollTarget)
				{
					scrollingToTarget = false;
				}
			}
			// When free scrolling drops below the threshold and no drag is in progress, the card
			// now under the pointer becomes selected.
			bool hasVelocity = HasVelocity;
			if (!hasVelocity && prevFrameHadScrollVelocity && !IsDragging)
			{
				selectCardUnderPointer();
			}
			prevFrameHadScrollVelocity = hasVelocity;
			UpdateEnableScrolling();
		}

		/// <summary>
		/// Enumerates every GUID in the card database and sorts it, so DoFilter visits cards in
		/// display order.
		/// </summary>
		private static List<GUID> buildFullCardList()
		{
			List<GUID> list = new List<GUID>();
			foreach (KeyValuePair<GUID, CardData> item in BrisaTec.Util.MTSingleton<CardDatabase>.Instance.byguid)
			{
				list.Add(item.Key);
			}
			list.Sort(CardData.Sort);
			return list;
		}

		/// <summary>
		/// The pending flag is raised first and cleared only when results are applied. The new
		/// token is captured by both the worker and the main-thread delegate, so results finishing
		/// after a newer filter has started are discarded on the main thread, even when the worker
		/// had already completed.
		/// </summary>
		protected void ApplyFilterAsyncCancellingPrevious(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback = null)
		{
			HasPendingFilterOperation = true;
			cancelAsyncFilter();
			ApplyFilterCancel = new CancellationTokenSource();
			CancellationToken cancel = ApplyFilterCancel.Token;
			FilterAsync(func, filter, delegate(CardFilterResult infos)
			{
				BrisaTec.Util.GlobalSingleton<MainThreadDispatcher>.Instance.Dispatch(delegate
				{
					if (!cancel.IsCancellationRequested)
					{
						ApplyCachedFilterResults(infos, callback);
					}
				});
			}, cancel);
		}

		/// <summary>
		/// A null result is ignored, and the callback runs only after the results have been
		/// applied.
		/// </summary>
		private void ApplyCachedFilterResults(CardFilterResult filterResults, Action<CardFilterResult> callback)
		{
			if (filterResults != null)
			{
				ApplyFilterResults(filterResults);
				if (callback != null)
				{
					callback(filterResults);
				}
			}
		}

		/// <summary>
		/// Only signals cancellation; the worker stops after the card it is currently checking.
		/// </summary>
		protected void cancelAsyncFilter()
		{
			if (ApplyFilterCancel != null)
			{
				ApplyFilterCancel.Cancel();
			}
		}

		/// <summary>
		/// Runs DoFilterAsyncWorker on the thread pool, falling back to a dedicated thread if
		/// queuing returns false.
		/// </summary>
		private void FilterAsync(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback, CancellationToken cancel)
		{
			FilterParams filterParams = new FilterParams
			{
				GetEditorCardInfo = func,
				Filter = filter,
				Callback = callback,
				CancellationToken = cancel
			};
			if (!ThreadPool.QueueUserWorkItem(DoFilterAsyncWorker, filterParams))
			{
				Thread thread = new Thread(DoFilterAsyncWorker);
				thread.Start(filterParams);
			}
		}

		/// <summary>
		/// Runs off the main thread. Exceptions are reported through the main-thread dispatcher
		/// when one exists, otherwise directly on this thread.
		/// </summary>
		private void DoFilterAsyncWorker(object untypedFilterParams)
		{
			try
			{
				FilterParams filterParams = untypedFilterParams as FilterParams;
				if (XDebug.Verify(filterParams != null))
				{
					DoFilter(filterParams.GetEditorCardInfo, filterParams.Filter, filterParams.Callback, filterParams.CancellationToken);
				}
			}
			catch (Exception e)
			{
				MainThreadDispatcher instance = BrisaTec.Util.GlobalSingleton<MainThreadDispatcher>.Instance;
				if (instance != null)
				{
					instance.Dispatch(delegate
					{
						XDebug.Verify(b: false, "Uncaught exception while filtering editor cards: {0}", e);
					});
				}
				else
				{
					XDebug.Verify(b: false, "Uncaught exception while filtering editor cards: {0}", e);
				}
			}
		}

		/// <summary>
		/// A card is skipped when the lookup returns null for its GUID. Cancellation is checked
		/// after each card, and the callback still receives the partial result, which the caller
		/// then discards because its token is cancelled.
		/// </summary>
		private void DoFilter(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback, CancellationToken cancel)
		{
			CardFilterResult cardFilterResult = new CardFilterResult();
			foreach (GUID fullCard in fullCardList)
			{
				EditorCardInfo editorCardInfo = func(fullCard);
				if (editorCardInfo != null)
				{
					CardFilters.ApplyFilter(editorCardInfo, filter, cardFilterResult);
				}
				if (cancel.IsCancellationRequested)
				{
					break;
				}
			}
			if (callback != null)
			{
				callback(cardFilterResult);
			}
		}

		/// <summary>
		/// Nothing changes when this object is no longer in a scene.
		/// </summary>
		private void ApplyFilterResults(CardFilterResult result)
		{
			if (!this.ExistsInScene())
			{
				return;
			}
			XDebug.Verify(HasPendingFilterOperation);
			HasPendingFilterOperation = false;
			// The previous selection's GUID is remembered so the card showing the same GUID can be
			// reselected; otherwise the first matching card becomes lastSelectedCard.
			GUID guid = ((lastSelectedCard != null) ? lastSelectedCard.Guid : GUID.Invalid);
			lastSelectedCard = null;
			selectedCard = null;
			pathCardCount = 0;
			// Moves every current card into the recycle caches and empties cards, so the loop
			// below refills it in result order.
			buildRecycleList(ref cardsToRecycle, ref fullArtCardsToRecycle, ref pathCardsToRecycle);
			foreach (EditorCardInfo matchingCard in result.MatchingCards)
			{
				CardData data = matchingCard.Data;
				if (!XDebug.Verify(data != null))
				{
					continue;
				}
				BaseEditorCard baseEditorCard = null;
				EditorCard editorCard = null;
				EditorPathCard editorPathCard = null;
				if (data.UsePathCard)
				{
					// A cached path card showing the same GUID is preferred; otherwise any cached
					// path card is reused; a new one is created only when the cache is empty.
					baseEditorCard = (editorPathCard = this.getCardFromCache(matchingCard.cardguid, pathCardsToRecycle));
					if (baseEditorCard == null)
					{
						baseEditorCard = (editorPathCard = createPathCard());
					}
					if (baseEditorCard != null)
					{
						pathCardCount++;
					}
				}
				else
				{
					// Full-art and regular cards use separate caches because they are different
					// object types.
					baseEditorCard = (editorCard = (matchingCard.IsFullArt ? this.getCardFromCache(matchingCard.cardguid, fullArtCardsToRecycle) : this.getCardFromCache(matchingCard.cardguid, cardsToRecycle)));
					if (baseEditorCard == null)
					{
						baseEditorCard = (editorCard = createCard(matchingCard.IsFullArt));
					}
				}
				if (!XDebug.Verify(baseEditorCard != null))
				{
					continue;
				}
				baseEditorCard.info = matchingCard;
				// The index is the card's position in cards and drives its grid cell; every later
				// lookup by Index depends on it.
				baseEditorCard.info.index = cards.Count;
				if (editorCard != null)
				{
					editorCard.Phantom = matchingCard.phantom;
				}
				else if (editorPathCard != null)
				{
					editorPathCard.Phantom = matchingCard.phantom;
				}
				baseEditorCard.DisableInteractableHighlight();
				if (lastSelectedCard == null || matchingCard.cardguid == guid)
				{
					lastSelectedCard = baseEditorCard;
				}
				cards.Add(baseEditorCard);
				onCardAdded(baseEditorCard);
			}
			// Cached cards not reused are hidden but kept for the next refilter.
			deactivateRecycleList(cardsToRecycle.Values);
			deactivateRecycleList(fullArtCardsToRecycle.Values);
			deactivateRecycleList(pathCardsToRecycle.Values);
			if (SlugMode)
			{
				rebuildSlugs();
			}
			resizeContent();
		}

		protected virtual void onCardAdded(BaseEditorCard card)
		{
		}

		/// <summary>
		/// EditorCardEx is tested first because it can be stored as an EditorCard, so testing
		/// EditorCard first would file full-art cards in the regular cache. Dictionary.Add throws
		/// if two cards share a GUID, so cards must hold each GUID once. Each cache keeps leftovers
		/// from earlier calls.
		/// </summary>
		private void buildRecycleList(ref Dictionary<GUID, EditorCard> cardsToRecycle, ref Dictionary<GUID, EditorCardEx> fullArtCardsToRecycle, ref Dictionary<GUID, EditorPathCard> pathCardsToRecycle)
		{
			if (cardsToRecycle == null)
			{
				cardsToRecycle = new Dictionary<GUID, EditorCard>();
			}
			if (fullArtCardsToRecycle == null)
			{
				fullArtCardsToRecycle = new Dictionary<GUID, EditorCardEx>();
			}
			if (pathCardsToRecycle == null)
			{
				pathCardsToRecycle = new Dictionary<GUID, EditorPathCard>();
			}
			foreach (BaseEditorCard card in cards)
			{
				if (card is EditorCardEx editorCardEx)
				{
					fullArtCardsToRecycle.Add(card.Guid, editorCardEx);
					continue;
				}
				if (card is EditorCard editorCard)
				{
					cardsToRecycle.Add(card.Guid, editorCard);
					continue;
				}
				if (card is EditorPathCard editorPathCard)
				{
					pathCardsToRecycle.Add(card.Guid, editorPathCard);
					continue;
				}
				XDebug.Verify(b: false);
			}
			cards.Clear();
		}

		private void deactivateRecycleList<T>(IEnumerable<T> cache) where T : BaseEditorCard
		{
			foreach (T item in cache)
			{
				item.SetGameObjectActive(active: false);
			}
		}

		/// <summary>
		/// Takes the entry for the same GUID when present, otherwise removes and returns the first
		/// entry, whose info is then overwritten by the caller. The card is reset to Idle. Returns
		/// null when the cache is null or empty.
		/// </summary>
		private T getCardFromCache<T>(GUID cardguid, Dictionary<GUID, T> cache) where T : BaseEditorCard
		{
			if (cache == null || cache.Count <= 0)
			{
				return null;
			}
			if (!cache.TryRemove(cardguid, out var value))
			{
				KeyValuePair<GUID, T> keyValuePair = cache.First();
				value = keyValuePair.Value;
				cache.Remove(keyValuePair.Key);
			}
			value.SetState(BaseEditorCard.State.Idle);
			return value;
		}

		/// <summary>
		/// New cards are parented under the content and start inactive; refreshCards sets them up
		/// only once they are in view.
		/// </summary>
		private EditorCard createCard(bool fullArt)
		{
			if (!XDebug.Verify(container != null))
			{
				return null;
			}
			EditorCard editorCard = EditorCard.InstantiateEditorCard(fullArt, scrollrect.content.gameObject.transform);
			if (!XDebug.Verify(editorCard != null))
			{
				return null;
			}
			editorCard.gameObject.SetActive(value: false);
			editorCard.container = container;
			editorCard.transform.localScale = cardscale;
			editorCard.SetState(BaseEditorCard.State.Idle);
			return editorCard;
		}

		/// <summary>
		/// Returns null when the path card prefab or the container is missing, and
		/// ApplyFilterResults then skips the card.
		/// </summary>
		private EditorPathCard createPathCard()
		{
			if (!XDebug.Verify(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard != null && container != null))
			{
				return null;
			}
			EditorPathCard editorPathCard = UnityEngine.Object.Instantiate(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, scrollrect.content.gameObject.transform);
			if (!XDebug.Verify(editorPathCard != null))
			{
				return null;
			}
			editorPathCard.container = container;
			editorPathCard.transform.localScale = pathcardscale;
			editorPathCard.SetState(BaseEditorCard.State.Idle);
			return editorPathCard;
		}

		/// <summary>
		/// With gridwidth 4, index 9 is row 9 / 4 = 2 and column 9 % 4 = 1.
		/// </summary>
		private int getCardRow(int index)
		{
			return index / gridwidth;
		}

		private int getCardColumn(int index)
		{
			return index % gridwidth;
		}

		private int getCardRow(BaseEditorCard card)
		{
			return card.Index / gridwidth;
		}

		private int getCardColumn(BaseEditorCard card)
		{
			return card.Index % gridwidth;
		}

		/// <summary>
		/// In horizontal mode, cards form a single row, so column equals index. Path cards are
		/// restacked vertically in column 0: with two path cards, index 1 becomes row 1, column 0.
		/// Regular cards shift left by pathCardCount columns and right by the path column's width,
		/// so index 5 lands in regular column 3. An index at or past cards.Count maps to the slot
		/// just after the last column. Vertical layout places every card in the plain grid.
		/// </summary>
		private Vector3 calcGridPosition(int index)
		{
			int column = getCardColumn(index);
			int row = getCardRow(index);
			if (scrollrect.horizontal)
			{
				float posX;
				float posY;
				if (index >= cards.Count)
				{
					row = 0;
					column = gridwidth;
				}
				if (index < pathCardCount)
				{
					float pathOffsetX = pathcardscale.x * PathBorders.Left;
					float pathOffsetY = pathcardscale.y * PathBorders.Top;
					row = column;
					column = 0;
					posX = pathcardcell.x * ((float)column + 0.5f) + pathOffsetX;
					posY = pathcardcell.y * ((float)row + 0.5f) + pathOffsetY;
				}
				else
				{
					float offsetX = cardscale.x * Borders.Left;
					float offsetY = cardscale.y * Borders.Top;
					float pathColumnWidth = ((pathCardCount > 0 && pathcardcell.x > 0f) ? (pathcardcell.x + pathcardscale.x * (PathBorders.Left + PathBorders.Right)) : 0f);
					offsetX += pathColumnWidth;
					column -= pathCardCount;
					posX = cardcell.x * ((float)column + 0.5f) + offsetX;
					posY = cardcell.y * ((float)row + 0.5f) + offsetY;
				}
				return new Vector3(posX, contentrect.height - posY, CardOffsetZ);
			}
			float x = cardcell.x * ((float)column + 0.5f) + cardscale.x * Borders.Left;
			float y = cardcell.y * ((float)row + 0.5f) + cardscale.y * Borders.Top;
			// The returned y is the content height minus the distance from the top edge, so row 0
			// sits at the top.
			return new Vector3(x, contentrect.height - y, CardOffsetZ);
		}

		/// <summary>
		/// Only the selected card is moved, by SelectedOffset along the direction from the camera
		/// (converted into content space) to its grid position.
		/// </summary>
		public Vector3 CalcGridPosition(BaseEditorCard card)
		{
			Vector3 vector = calcGridPosition(card.Index);
			if (card == selectedCard && Camera.main != null && scrollrect != null)
			{
				Vector3 vector2 = scrollrect.content.InverseTransformPoint(Camera.main.transform.position);
				Vector3 vector3 = vector - vector2;
				vector += vector3.normalized * SelectedOffset;
			}
			return vector;
		}

		/// <summary>
		/// Returns early while either viewport side is approximately zero. The normalized scroll
		/// position is saved and restored around the size change so the view does not jump.
		/// </summary>
		protected void resizeContent()
		{
			if (BrisaTec.Util.XMath.Approximately(0f, viewportrect.width, 10f) || BrisaTec.Util.XMath.Approximately(0f, viewportrect.height, 10f))
			{
				return;
			}
			CardTooltipCollection.HideAll();
			RectTransform content = scrollrect.content;
			if (scrollrect.horizontal)
			{
				float horizontalNormalizedPosition = scrollrect.horizontalNormalizedPosition;
				gridheight = 1;
				float width;
				float extraWidth = 0f;
				int columns;
				if (SlugMode)
				{
					// Horizontal slug mode lays regular slugs out in columns of SlugRows; 10 slugs
					// with SlugRows 3 give (10 + 2) / 3 = 4 columns. The path slug band adds its
					// own width.
					int regularSlugCount = ((pathCardCount > 0) ? Mathf.Max(0, slugs.Count - pathCardCount) : slugs.Count);
					columns = (gridwidth = ((SlugRows == 0 || regularSlugCount <= 0) ? 1 : BrisaTec.Util.XMath.Max(1, (regularSlugCount + SlugRows - 1) / SlugRows)));
					width = slugcell.x;
					extraWidth = slugscale.x * (SlugBorders.Left + SlugBorders.Right);
					if (pathCardCount > 0 && pathslugcell.x > 0f)
					{
						extraWidth += (float)pathCardCount * pathslugcell.x + pathslugborder.Left + pathslugborder.Right;
					}
				}
				else
				{
					gridwidth = BrisaTec.Util.XMath.Max(1, cards.Count);
					// The horizontal strip holds one card per column. The path cards are excluded
					// here because their column width is added separately to extraWidth.
					columns = gridwidth - pathCardCount;
					width = cardcell.x;
					extraWidth = cardscale.x * (Borders.Left + Borders.Right);
					if (pathCardCount > 0 && pathcardcell.x > 0f)
					{
						extraWidth += pathcardcell.x + pathcardscale.x * (PathBorders.Left + PathBorders.Right);
					}
				}
				// Content is never smaller than the viewport, so short lists do not scroll.
				contentrect.width = BrisaTec.Util.XMath.Max(extraWidth + (float)columns * width, viewportrect.width);
				contentrect.height = viewportrect.height;
				content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, contentrect.width);
				scrollrect.horizontalNormalizedPosition = horizontalNormalizedPosition;
			}
			else
			{
				float verticalNormalizedPosition = scrollrect.verticalNormalizedPosition;
				float height;
				float extraHeight;
				if (SlugMode)
				{
					int regularSlugCount = ((pathCardCount > 0) ? Mathf.Max(0, slugs.Count - pathCardCount) : slugs.Count);
					// Vertical modes fit as many cells as the viewport width allows. A width of
					// 1000 with 240-unit cells gives 4 columns, and 10 regular cards then give (10
					// + 3) / 4 = 3 rows.
					gridwidth = BrisaTec.Util.XMath.Max(1, Mathf.FloorToInt(viewportrect.width / slugcell.x));
					gridheight = (regularSlugCount + gridwidth - 1) / gridwidth;
					height = slugcell.y;
					extraHeight = slugscale.y * (SlugBorders.Top + SlugBorders.Bottom);
					if (pathCardCount > 0 && pathslugcell.y > 0f)
					{
						extraHeight += (float)pathCardCount * pathslugcell.y + pathslugborder.Top + pathslugborder.Bottom;
					}
				}
				else
				{
					int regularCardCount = ((pathCardCount > 0) ? Mathf.Max(0, cards.Count - pathCardCount) : cards.Count);
					gridwidth = BrisaTec.Util.XMath.Max(1, Mathf.FloorToInt(viewportrect.width / cardcell.x));
					gridheight = (regularCardCount + gridwidth - 1) / gridwidth;
					height = cardcell.y;
					extraHeight = cardscale.y * (Borders.Top + Borders.Bottom);
					if (pathCardCount > 0 && pathcardcell.y > 0f)
					{
						extraHeight += pathcardcell.y + pathcardscale.y * (PathBorders.Top + PathBorders.Bottom);
					}
				}
				contentrect.width = viewportrect.width;
				contentrect.height = BrisaTec.Util.XMath.Max((float)gridheight * height + extraHeight, viewportrect.height);
				content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentrect.height);
				scrollrect.verticalNormalizedPosition = verticalNormalizedPosition;
			}
			// Only idle cards are snapped to their new cell and scale; cards in another state keep
			// their current transform.
			foreach (BaseEditorCard card in cards)
			{
				if (card.IsIdle)
				{
					card.transform.localScale = (card.IsPathCard ? pathcardscale : cardscale);
					card.transform.localPosition = CalcGridPosition(card);
				}
			}
			for (int i = 0; i < slugs.Count; i++)
			{
				BaseCardSlug baseCardSlug = slugs[i];
				if (XDebug.Verify(baseCardSlug != null))
				{
					positionSlug(baseCardSlug, i);
				}
			}
			// After the layout changes, the last selected card is scrolled back into view without
			// animation.
			if (lastSelectedCard != null)
			{
				ScrollToTarget(lastSelectedCard, instant: true);
			}
			resizeContentRequired = false;
			refreshRequired = true;
		}

		/// <summary>
		/// Called by Unity when the rect changes, and once from Init. Returns early when no
		/// GameDatabase instance exists or the viewport is nearly empty, and keeps the previous
		/// sizes. Path card and path slug sizes change only when their default scalers are
		/// non-zero.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			if (BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance == null)
			{
				return;
			}
			viewportrect = scrollrect.viewport.GetComponent<RectTransform>().rect;
			viewportrect.height = BrisaTec.Util.XMath.Abs(viewportrect.height);
			if (BrisaTec.Util.XMath.Approximately(0f, viewportrect.height, 10f) || BrisaTec.Util.XMath.Approximately(0f, viewportrect.width, 10f))
			{
				return;
			}
			float axisSize = ((ScaleAxis == RectTransform.Axis.Horizontal) ? viewportrect.width : viewportrect.height);
			float d = DefaultCardScaler * axisSize;
			cardscale = new Vector3(d, d, d);
			cardcell = defaultCellScaler * d;
			if (DefaultPathCardScaler != 0f)
			{
				d = DefaultPathCardScaler * axisSize;
				pathcardscale = new Vector3(d, d, d);
				pathcardcell = DefaultPathCellScaler * d;
			}
			d = DefaultSlugScale * axisSize;
			slugscale = new Vector3(d, d, d);
			slugcell = DefaultSlugSpacing * d;
			slugborder = BrisaTec.Util.Geometry.Scale(SlugBorders, axisSize);
			if (DefaultPathSlugScale != 0f)
			{
				d = DefaultPathSlugScale * axisSize;
				pathslugscale = new Vector3(d, d, d);
				pathslugcell = DefaultPathSlugSpacing * d;
				pathslugborder = BrisaTec.Util.Geometry.Scale(PathSlugBorders, axisSize);
			}
			if (scrollrect.horizontal)
			{
				gridwidth = BrisaTec.Util.XMath.Max(1, cards.Count);
				gridheight = 1;
			}
			else if (SlugMode)
			{
				// Fits whole columns into the width left after the borders, then stretches the
				// cell to fill it. With a viewport width of 1000, a 40-unit border and 250-unit
				// cells, the 960 units give 3 columns and each cell becomes 320 wide.
				float borderWidth = (SlugBorders.Left + SlugBorders.Right) * axisSize;
				float f = viewportrect.width - borderWidth;
				gridwidth = BrisaTec.Util.XMath.Max(1, Mathf.FloorToInt(f / slugcell.x));
				slugcell.x = f / (float)gridwidth;
			}
			else
			{
				float borderWidth = (Borders.Left + Borders.Right) * axisSize;
				float f2 = viewportrect.width - borderWidth;
				gridwidth = BrisaTec.Util.XMath.Max(1, Mathf.FloorToInt(f2 / cardcell.x));
				cardcell.x = f2 / (float)gridwidth;
			}
			resizeContentRequired = true;
		}

		/// <summary>
		/// Both lookups compare GUIDs, so a different object showing the same card still matches.
		/// </summary>
		public BaseEditorCard FindCard(GUID cardguid)
		{
			return cards.Find((BaseEditorCard x) => x.Guid == cardguid);
		}

		public int GetCardIndex(BaseEditorCard card)
		{
			return cards.FindIndex((BaseEditorCard x) => x.Guid == card.Guid);
		}

		/// <summary>
		/// With row set, the step is a whole row (gridwidth), so this returns the card above.
		/// Without wrap, a step that crosses a row boundary returns null: with gridwidth 4, the
		/// card before index 4 is at index 3 in row 0, so the result is null.
		/// </summary>
		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
		{
			int cardIndex = GetCardIndex(card);
			int step = (row ? gridwidth : 1);
			if (cardIndex - step >= 0)
			{
				BaseEditorCard baseEditorCard = cards[cardIndex - step];
				if (!wrap)
				{
					if (row)
					{
						if (getCardColumn(card) != getCardColumn(baseEditorCard))
						{
							return null;
						}
					}
					else if (getCardRow(card) != getCardRow(baseEditorCard))
					{
						return null;
					}
				}
				return baseEditorCard;
			}
			return null;
		}

		/// <summary>
		/// Mirror of GetPrevCard, stepping forward by one card or one row and returning null past
		/// the end of the list.
		/// </summary>
		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
		{
			int cardIndex = GetCardIndex(card);
			int step = (row ? gridwidth : 1);
			if (cardIndex + step < cards.Count)
			{
				BaseEditorCard baseEditorCard = cards[cardIndex + step];
				if (!wrap)
				{
					if (row)
					{
						if (getCardColumn(card) != getCardColumn(baseEditorCard))
						{
							return null;
						}
					}
					else if (getCardRow(card) != getCardRow(baseEditorCard))
					{
						return null;
					}
				}
				return baseEditorCard;
			}
			return null;
		}

		/// <summary>
		/// Used to pick a neighbour to select when a card is removed: the next card, or the
		/// previous one when the removed card is last.
		/// </summary>
		public BaseEditorCard GetNextOrPrevCard(BaseEditorCard card)
		{
			BaseEditorCard baseEditorCard = GetNextCard(card, row: false, wrap: true);
			if (baseEditorCard == null)
			{
				baseEditorCard = GetPrevCard(card, row: false, wrap: true);
			}
			return baseEditorCard;
		}

		protected int findSlugIndex(GUID cardguid)
		{
			return slugs.FindIndex((BaseCardSlug ii) => ii.CardData.guid == cardguid);
		}

		protected BaseCardSlug findSlug(GUID cardguid)
		{
			return slugs.Find((BaseCardSlug ii) => ii.CardData.guid == cardguid);
		}

		/// <summary>
		/// The selection moves to a neighbour before removal. The card object is destroyed, not
		/// recycled. Later cards are renumbered so Index keeps matching list position, and the
		/// matching slug is removed in slug mode.
		/// </summary>
		public void RemoveCard(EditorCard card)
		{
			GUID guid = card.Guid;
			int cardIndex = cards.FindIndex((BaseEditorCard x) => x.Guid == guid);
			if (!XDebug.Verify(cardIndex >= 0 && cardIndex < cards.Count))
			{
				return;
			}
			BaseEditorCard baseEditorCard = cards[cardIndex];
			if (lastSelectedCard == card)
			{
				lastSelectedCard = GetNextOrPrevCard(lastSelectedCard);
			}
			cards.RemoveAt(cardIndex);
			UnityEngine.Object.Destroy(baseEditorCard.gameObject);
			for (int i = cardIndex; i < cards.Count; i++)
			{
				cards[i].info.index = i;
			}
			if (SlugMode)
			{
				int slugIndex = findSlugIndex(guid);
				if (slugIndex >= 0)
				{
					BaseCardSlug baseCardSlug = slugs[slugIndex];
					slugs.RemoveAt(slugIndex);
					UnityEngine.Object.Destroy(baseCardSlug.gameObject);
				}
			}
			resizeContent();
		}

		/// <summary>
		/// Returns the first position whose card sorts at or after the given GUID, keeping sorted
		/// order; it returns cards.Count when every card sorts before it.
		/// </summary>
		private int findInsertionPoint(GUID cardguid)
		{
			if (SlugMode)
			{
				for (int i = 0; i < slugs.Count; i++)
				{
					if (CardData.Sort(slugs[i].CardData.guid, cardguid) >= 0)
					{
						return i;
					}
				}
				return cards.Count;
			}
			for (int j = 0; j < cards.Count; j++)
			{
				if (CardData.Sort(cards[j].Guid, cardguid) >= 0)
				{
					return j;
				}
			}
			return cards.Count;
		}

		/// <summary>
		/// Returns the cell rectangle centred on the computed position, in content space, using
		/// slug cells in slug mode and path cells for the leading path indices.
		/// </summary>
		private Rect getCardRectForIndex(int index)
		{
			if (SlugMode)
			{
				Vector3 vector = calcSlugLocalPosition(index);
				return new Rect(vector.x - slugcell.x * 0.5f, vector.y - slugcell.y * 0.5f, slugcell.x, slugcell.y);
			}
			Vector3 vector2 = calcGridPosition(index);
			if (index < pathCardCount)
			{
				return new Rect(vector2.x - pathcardcell.x * 0.5f, vector2.y - pathcardcell.y * 0.5f, pathcardcell.x, pathcardcell.y);
			}
			return new Rect(vector2.x - cardcell.x * 0.5f, vector2.y - cardcell.y * 0.5f, cardcell.x, cardcell.y);
		}

		/// <summary>
		/// Visible area in content space. With content 3000 high, a viewport of 800 and a vertical
		/// position of 0.25, the view's lower edge is at 2200 * 0.25 = 550.
		/// </summary>
		public Rect GetCurrentView()
		{
			float y = (contentrect.height - viewportrect.height) * scrollrect.verticalNormalizedPosition;
			return new Rect((contentrect.width - viewportrect.width) * scrollrect.horizontalNormalizedPosition, y, viewportrect.width, viewportrect.height);
		}

		public bool IsInView(BaseEditorCard card)
		{
			return IsInView(card, GetCurrentView());
		}

		/// <summary>
		/// Always false in slug mode, so refreshCards hides every card while slugs are shown.
		/// </summary>
		private bool IsInView(BaseEditorCard card, Rect viewrect)
		{
			if (SlugMode)
			{
				return false;
			}
			return getCardRectForIndex(card.Index).Overlaps(viewrect, allowInverse: true);
		}

		public bool IsFullyInView(BaseEditorCard card)
		{
			if (SlugMode)
			{
				return false;
			}
			return BrisaTec.Util.Geometry.Contains(GetCurrentView(), getCardRectForIndex(card.Index));
		}

		/// <summary>
		/// Normalized position that centres pos in the view. Position 1500 in 3000-unit content
		/// with an 800-unit viewport gives (1500 - 400) / 2200 = 0.5. Returns 0.5 when the content
		/// fits.
		/// </summary>
		private float calcScrollTarget(float pos, float contentwidth, float viewportwidth)
		{
			if (viewportwidth >= contentwidth)
			{
				return 0.5f;
			}
			return Mathf.Clamp((pos - viewportwidth / 2f) / (contentwidth - viewportwidth), 0f, 1f);
		}

		/// <summary>
		/// Instant moves apply the position and refresh at once and cancel any running animation;
		/// otherwise Update animates from zero velocity.
		/// </summary>
		public void ScrollToTarget(float value, bool instant)
		{
			if (instant)
			{
				if (scrollrect.horizontal)
				{
					scrollrect.horizontalNormalizedPosition = value;
				}
				else
				{
					scrollrect.verticalNormalizedPosition = value;
				}
				OnScroll(Vector2.zero);
				scrollingToTarget = false;
			}
			else
			{
				scrollingToTarget = true;
				scrollingVelocity = 0f;
				scrollTarget = value;
			}
		}

		/// <summary>
		/// Does nothing in slug mode or before the content has a size.
		/// </summary>
		public void ScrollToTarget(BaseEditorCard card, bool instant)
		{
			if (contentrect.width <= 0f || contentrect.height <= 0f || SlugMode)
			{
				return;
			}
			_ = card.transform.localPosition;
			Rect cardRectForIndex = getCardRectForIndex(card.Index);
			Rect currentView = GetCurrentView();
			if (scrollrect.horizontal)
			{
				// Horizontally, it scrolls only when the card's cell sticks out, just far enough
				// to bring the overhanging edge to the view's edge.
				if (cardRectForIndex.xMin < currentView.xMin)
				{
					float pos = cardRectForIndex.xMin + viewportrect.width / 2f;
					float normalizedTarget = calcScrollTarget(pos, contentrect.width, viewportrect.width);
					ScrollToTarget(normalizedTarget, instant);
				}
				else if (cardRectForIndex.xMax > currentView.xMax)
				{
					float pos2 = cardRectForIndex.xMax - viewportrect.width / 2f;
					float normalizedTarget = calcScrollTarget(pos2, contentrect.width, viewportrect.width);
					ScrollToTarget(normalizedTarget, instant);
				}
			}
			else
			{
				// Vertically, the card's current transform y is always centred, rather than its
				// grid cell.
				float normalizedTarget = calcScrollTarget(card.transform.localPosition.y, contentrect.height, viewportrect.height);
				ScrollToTarget(normalizedTarget, instant);
			}
		}

		/// <summary>
		/// An existing card is updated in place and must be an EditorCard. Otherwise a card is
		/// taken from the matching recycle cache or created, then the whole list is re-sorted and
		/// renumbered, and in slug mode a slug is added and the slug list re-sorted.
		/// </summary>
		public void SetCardCount(GUID cardguid, uint count, bool owned, bool gallery, bool phantom, bool scrollTo)
		{
			if (!XDebug.Verify(count >= 0))
			{
				count = 0u;
			}
			int cardIndex = cards.FindIndex((BaseEditorCard x) => x.Guid == cardguid);
			if (cardIndex >= 0)
			{
				EditorCard editorCard = cards[cardIndex] as EditorCard;
				if (!XDebug.Verify(editorCard != null))
				{
					return;
				}
				editorCard.IsOwned = owned;
				editorCard.AllowGallery = gallery;
				editorCard.Count = count;
				editorCard.Phantom = phantom;
				editorCard.Setup(force: true);
				if (SlugMode)
				{
					editorCard.SetActive(active: false);
					updateSlugCount(editorCard, count);
				}
				if (scrollTo)
				{
					ScrollToTarget(editorCard, instant: false);
				}
				return;
			}
			EditorCardInfo editorCardInfo = new EditorCardInfo(cardguid, count, owned, gallery, phantom);
			EditorCard editorCard2 = (editorCardInfo.IsFullArt ? this.getCardFromCache(cardguid, fullArtCardsToRecycle) : this.getCardFromCache(cardguid, cardsToRecycle));
			if (editorCard2 == null)
			{
				editorCard2 = createCard(editorCardInfo.IsFullArt);
			}
			editorCard2.info = editorCardInfo;
			editorCard2.DisableInteractableHighlight();
			editorCard2.Setup(force: true);
			cards.Add(editorCard2);
			cards.Sort((BaseEditorCard a, BaseEditorCard b) => CardData.Sort(a.CardData, b.CardData));
			for (int i = 0; i < cards.Count; i++)
			{
				cards[i].info.index = i;
			}
			if (SlugMode)
			{
				editorCard2.SetActive(active: false);
				initSlug(editorCard2);
				slugs.Sort((BaseCardSlug a, BaseCardSlug b) => CardData.Sort(a.CardData, b.CardData));
			}
			onCardAdded(editorCard2);
			resizeContent();
			if (scrollTo)
			{
				ScrollToTarget(editorCard2, instant: false);
			}
		}

		/// <summary>
		/// Any running gallery is ended first. Cards in view are set up when newly shown or when a
		/// refresh is pending; cards outside the view are deactivated. refreshRequired is read
		/// inside the loop and cleared only afterwards, so a pending refresh reaches every visible
		/// card.
		/// </summary>
		private void refreshCards()
		{
			if (BrisaTec.Util.SceneSingleton<GalleryController>.Instance.IsActive)
			{
				BrisaTec.Util.SceneSingleton<GalleryController>.Instance.GalleryEnd(true);
			}
			Rect viewrect = GetCurrentView();
			foreach (BaseEditorCard card in cards)
			{
				if (IsInView(card, viewrect))
				{
					if (!card.gameObject.activeSelf || refreshRequired)
					{
						card.Setup();
					}
				}
				else if (card.gameObject.activeSelf)
				{
					card.SetActive(active: false);
				}
			}
			refreshRequired = false;
		}

		/// <summary>
		/// Called after every programmatic scroll in this class; subclasses can add behaviour.
		/// </summary>
		public virtual void OnScroll(Vector2 vec)
		{
			refreshCards();
		}

		/// <summary>
		/// Falls back to the first card and stores it, so it is null only when the list is empty.
		/// </summary>
		public BaseEditorCard LastSelectedCard
		{
			get
			{
				if (lastSelectedCard == null && cards.Count > 0)
				{
					lastSelectedCard = cards[0];
				}
				return lastSelectedCard;
			}
		}

		public void SetLastSelectedCard(BaseEditorCard card)
		{
			if (card != null)
			{
				lastSelectedCard = card;
			}
		}

		/// <summary>
		/// Vertical mode stacks path slugs in one column at the top and fills a grid of regular
		/// slugs below that band: with gridwidth 3 and two path slugs, index 7 becomes regular
		/// index 5, column 2, row 1. Horizontal mode puts path slugs in a row at the left and fills
		/// regular slugs column by column, SlugRows per column; with SlugRows 3, regular index 4 is
		/// column 1, row 1.
		/// </summary>
		private Vector3 calcSlugLocalPosition(int index)
		{
			if (IsVertical)
			{
				if (index < pathCardCount)
				{
					return new Vector3((float)pathslugborder.Left + pathslugcell.x * 0.5f, contentrect.height - (float)pathslugborder.Top - pathslugcell.y * ((float)index + 0.5f));
				}
				index -= pathCardCount;
				float pathSlugsHeight = ((pathCardCount > 0 && pathslugcell.y > 0f) ? ((float)(pathslugborder.Top + pathslugborder.Bottom) + (float)pathCardCount * pathslugcell.y) : 0f);
				return new Vector3((float)slugborder.Left + slugcell.x * ((float)(index % gridwidth) + 0.5f), contentrect.height - pathSlugsHeight - (float)slugborder.Top - slugcell.y * ((float)(index / gridwidth) + 0.5f));
			}
			if (index < pathCardCount)
			{
				return new Vector3((float)pathslugborder.Left + pathslugcell.x * ((float)index + 0.5f), contentrect.height - (float)pathslugborder.Top - pathslugcell.y * 0.5f);
			}
			index -= pathCardCount;
			float pathSlugsWidth = ((pathCardCount > 0 && pathslugcell.x > 0f) ? ((float)(pathslugborder.Left + pathslugborder.Right) + (float)pathCardCount * pathslugcell.x) : 0f);
			// A SlugRows value of zero becomes int.MaxValue, so every regular slug shares column
			// 0.
			int slugRows = ((SlugRows > 0) ? SlugRows : int.MaxValue);
			return new Vector3(pathSlugsWidth + (float)slugborder.Left + slugcell.x * ((float)(index / slugRows) + 0.5f), contentrect.height - (float)slugborder.Top - slugcell.y * ((float)(index % slugRows) + 0.5f));
		}

		private void positionSlug(BaseCardSlug slug, int index)
		{
			slug.transform.localScale = ((index < pathCardCount) ? pathslugscale : slugscale);
			slug.transform.localPosition = calcSlugLocalPosition(index);
			slug.Redraw();
		}

		/// <summary>
		/// The card itself is hidden. Power path cards, other path cards and regular cards each use
		/// their own prefab, with a V variant in vertical mode. Only regular card slugs show a
		/// count. Returns null when the needed prefab is missing.
		/// </summary>
		private BaseCardSlug initSlug(BaseEditorCard card)
		{
			card.SetActive(active: false);
			BaseCardSlug baseCardSlug = null;
			CardSlug cardSlug = null;
			bool flag = false;
			if (card.IsPathCard)
			{
				if (card.CardData.type == CardType.Power)
				{
					PathCardSlug pathCardSlug = (IsVertical ? BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.PowerSlugV : BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.PowerSlug);
					if (XDebug.Verify(pathCardSlug != null))
					{
						baseCardSlug = UnityEngine.Object.Instantiate(pathCardSlug, scrollrect.content, worldPositionStays: false);
					}
				}
				else
				{
					PathCardSlug pathCardSlug2 = (IsVertical ? BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlugV : BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlug);
					if (XDebug.Verify(pathCardSlug2 != null))
					{
						baseCardSlug = UnityEngine.Object.Instantiate(pathCardSlug2, scrollrect.content, worldPositionStays: false);
					}
				}
				EditorPathCard editorPathCard = card as EditorPathCard;
				if (XDebug.Verify(editorPathCard != null))
				{
					flag = editorPathCard.Phantom;
				}
			}
			else
			{
				if (XDebug.Verify(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug != null))
				{
					baseCardSlug = (cardSlug = UnityEngine.Object.Instantiate(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug, scrollrect.content, worldPositionStays: false));
				}
				EditorCard editorCard = card as EditorCard;
				if (XDebug.Verify(editorCard != null))
				{
					flag = editorCard.Phantom;
				}
			}
			if (!XDebug.Verify(baseCardSlug != null))
			{
				return null;
			}
			slugs.Add(baseCardSlug);
			baseCardSlug.Init(card.CardData, flag);
			// SlugContainer is null unless a subclass implements ISlugContainer.
			baseCardSlug.SlugContainer = this as ISlugContainer;
			if (cardSlug != null && card is EditorCard editorCard2)
			{
				cardSlug.UpdateCount((int)editorCard2.Count, editorCard2.Phantom);
			}
			baseCardSlug.SourceCard = card;
			return baseCardSlug;
		}

		protected void updateSlugCount(EditorCard card, uint count)
		{
			BaseCardSlug baseCardSlug = findSlug(card.Guid);
			if (baseCardSlug != null)
			{
				CardSlug cardSlug = baseCardSlug as CardSlug;
				if (XDebug.Verify(cardSlug != null))
				{
					cardSlug.UpdateCount((int)count, card.Phantom);
				}
				baseCardSlug.Redraw();
			}
		}

		/// <summary>
		/// Slugs are created in card order, so each slug's index matches its card's index.
		/// </summary>
		protected void rebuildSlugs()
		{
			destroySlugs();
			for (int i = 0; i < cards.Count; i++)
			{
				positionSlug(initSlug(cards[i]), i);
			}
		}

		/// <summary>
		/// Leaving slug mode reactivates only fully visible cards at once. The resize that follows
		/// requests a refresh, which handles the rest.
		/// </summary>
		protected void showSlugs(bool value, bool delayRefresh = false)
		{
			if (slugMode != value)
			{
				slugMode = value;
				if (slugMode)
				{
					rebuildSlugs();
				}
				else
				{
					destroySlugs();
					foreach (BaseEditorCard card in cards)
					{
						if (IsFullyInView(card))
						{
							card.SetActive(active: true);
						}
					}
				}
				resizeContent();
			}
		}

		private void destroySlugs()
		{
			foreach (BaseCardSlug slug in slugs)
			{
				UnityEngine.Object.Destroy(slug.gameObject);
			}
			slugs.Clear();
		}

		/// <summary>
		/// Returns the slug's world position when one exists in slug mode, otherwise the card's.
		/// </summary>
		public Vector3 GetCardOrSlugPosition(EditorCard card)
		{
			if (SlugMode)
			{
				BaseCardSlug baseCardSlug = findSlug(card.Guid);
				if (baseCardSlug != null)
				{
					return baseCardSlug.transform.position;
				}
			}
			return card.transform.position;
		}

		/// <summary>
		/// World point where the card would sit at its sorted position in the current layout.
		/// </summary>
		public Vector3 GetCardDestination(EditorCard card)
		{
			int index = findInsertionPoint(card.Guid);
			Rect cardRectForIndex = getCardRectForIndex(index);
			return scrollrect.content.transform.TransformPoint(new Vector3(cardRectForIndex.x + cardRectForIndex.width / 2f, cardRectForIndex.y + cardRectForIndex.height / 2f));
		}

		/// <summary>
		/// World-space card size: the content's accumulated scale times the card scale.
		/// </summary>
		public Vector3 GetCardScale()
		{
			return Vector3.Scale(scrollrect.content.transform.lossyScale, cardscale);
		}

		/// <summary>
		/// Wraps onZoom so the handler also receives the card.
		/// </summary>
		public virtual BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
		{
			card.Zoom(zoomTarget, cardInfoPanel, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, delegate(bool b)
			{
				onZoom?.Invoke(card, b);
			});
			return card;
		}

		public virtual BaseEditorCard Zoom(BaseCardSlug slug, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
		{
			return slug.Zoom(zoomTarget, cardInfoPanel, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, onZoom);
		}

		/// <summary>
		/// The card flies back to its grid cell converted to world space, at its path or regular
		/// scale multiplied by the parent's world scale. An active animation on its art ends the
		/// gallery first.
		/// </summary>
		public virtual void Unzoom(BaseEditorCard card)
		{
			if (!(card != null))
			{
				return;
			}
			Vector3 originalPosition = scrollrect.content.transform.TransformPoint(CalcGridPosition(card));
			if (AnimPath.GetActive(card.artMesh.gameObject) != null)
			{
				BrisaTec.Util.SceneSingleton<GalleryController>.Instance.GalleryEnd();
			}
			Vector3 originalScale = Vector3.Scale((card.transform.parent != null) ? card.transform.parent.lossyScale : Vector3.one, card.IsPathCard ? pathcardscale : cardscale);
			card.Unzoom(originalPosition, base.transform.rotation, originalScale, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed);
		}

		public void HideTooltipCard(GUID cardGuid)
		{
			if (SlugMode)
			{
				BaseCardSlug baseCardSlug = findSlug(cardGuid);
				if (baseCardSlug != null)
				{
					baseCardSlug.HideTooltip();
				}
			}
			else
			{
				BaseEditorCard baseEditorCard = FindCard(cardGuid);
				if (baseEditorCard != null)
				{
					baseEditorCard.ShowTooltipCollection(value: false);
				}
			}
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
		}

		public virtual void Select(BaseEditorCard card)
		{
		}

		/// <summary>
		/// Only cards belonging to this container are selected.
		/// </summary>
		protected virtual void selectCardUnderPointer()
		{
			EditorCard pointerOverObject = FramePointerData.Current.GetPointerOverObject<EditorCard>();
			if (pointerOverObject != null && pointerOverObject.container == this)
			{
				Select(pointerOverObject);
			}
		}

		/// <summary>
		/// Scales with the viewport; with PageScrollVelocity 2000 and an 800-unit viewport, a page
		/// adds 1600.
		/// </summary>
		protected float pageScrollVelocity
		{
			get
			{
				float viewportSize = (IsVertical ? ScrollRect.viewport.rect.height : ScrollRect.viewport.rect.width);
				return PageScrollVelocity * viewportSize / 1000f;
			}
		}

		protected float scrollVelocity
		{
			get
			{
				if (!IsVertical)
				{
					return ScrollRect.velocity.x;
				}
				return ScrollRect.velocity.y;
			}
			// The normalized position is kept inside 0.0001 to 0.9999 before the velocity is set
			// on the scroll axis.
			set
			{
				if (!XDebug.Verify(ScrollRect != null))
				{
					return;
				}
				if (IsVertical)
				{
					ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.0001f, 0.9999f);
					ScrollRect.velocity = new Vector2(0f, value);
				}
				else
				{
					ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.0001f, 0.9999f);
					ScrollRect.velocity = new Vector2(value, 0f);
				}
			}
		}

		/// <summary>
		/// ClientController.SmoothScroll chooses between adding scroll velocity and jumping by a
		/// fixed fraction of the view.
		/// </summary>
		protected void pagePrev()
		{
			if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.SmoothScroll)
			{
				smoothPage(-1f);
			}
			else
			{
				nonSmoothPage(-1f);
			}
		}

		protected void pageNext()
		{
			if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.SmoothScroll)
			{
				smoothPage(1f);
			}
			else
			{
				nonSmoothPage(1f);
			}
		}

		/// <summary>
		/// Horizontal direction is flipped because positive content velocity on x reveals earlier
		/// items. The clamp keeps the result on the requested side of zero: from -500, a next step
		/// with a page of 1600 gives 1100, while from -3000 it gives -1400, which clamps to 0.
		/// </summary>
		private void smoothPage(float dir)
		{
			if (scrollrect.horizontal)
			{
				dir *= -1f;
			}
			float min = ((dir > 0f) ? 0f : (0f - MaxPageScrollVelocity));
			float max = ((dir > 0f) ? MaxPageScrollVelocity : 0f);
			scrollVelocity = BrisaTec.Util.XMath.Clamp(scrollVelocity + pageScrollVelocity * dir, min, max);
		}

		/// <summary>
		/// Jumps by 80% of the view. With content 5000 wide, a view of 1000 and position 0.5, the
		/// offset is 2000, and a next step gives (2000 + 800) / 4000 = 0.7. When the range is under
		/// one unit, the view is centred at 0.5.
		/// </summary>
		private void nonSmoothPage(float dir)
		{
			Rect currentView = GetCurrentView();
			if (scrollrect.horizontal)
			{
				float width = contentrect.width;
				float width2 = currentView.width;
				float scrollRange = width - width2;
				float scrollOffset = scrollrect.horizontalNormalizedPosition * scrollRange;
				float f = ((scrollRange < 1f) ? 0.5f : ((scrollOffset + width2 * dir * 0.8f) / scrollRange));
				scrollrect.horizontalNormalizedPosition = Mathf.Clamp(f, 0f, 1f);
				return;
			}
			float height = contentrect.height;
			float height2 = currentView.height;
			float verticalRange = height - height2;
			float verticalOffset = scrollrect.verticalNormalizedPosition * verticalRange;
			// The vertical direction is negated because normalized position 1 is the top of the
			// content.
			float f2 = ((verticalRange < 1f) ? 0.5f : ((verticalOffset + height2 * (0f - dir) * 0.8f) / verticalRange));
			scrollrect.verticalNormalizedPosition = Mathf.Clamp(f2, 0f, 1f);
		}
	}
}
