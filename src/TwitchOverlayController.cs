/*
 * Publishes a live snapshot of the game screen to a Twitch extension overlay. One coroutine,
 * DoUpdate, loops about once a second: it waits for player data, a valid logged-in account and the
 * streaming preference, then fetches and refreshes a Twitch id and access token from the server by
 * message. It then builds a TwitchOverlayGameState of on-screen hotspots, each with a viewport
 * rectangle and tooltips, and POSTs it, compressed and wrapped, to the PubSub endpoint from
 * GameSettings. The loop, the message handlers and Reset share the coroutine handle, the cached
 * TwitchData and the account id. The loop clears its own handle before it stops, so TryStartUpdate
 * can start it again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Ccg
{
	public class TwitchOverlayController : GlobalSingleton< TwitchOverlayController >
	{
		/// <summary>
		/// When true, Log writes its messages; otherwise only warnings and publish errors reach the
		/// log.
		/// </summary>
		public bool DebugTrace = false;

		/// <summary>
		/// Handle of the running DoUpdate loop, or null when none runs. TryStartUpdate tests it,
		/// and DoUpdate nulls it just before each yield break.
		/// </summary>
		private Coroutine DoUpdateCoroutine;

		/// <summary>
		/// Set once the first token request is sent, so only one is outstanding. If the reply is
		/// not the expected type, TwitchData stays null and no new request goes out until Reset
		/// clears this flag.
		/// </summary>
		private bool requestedTwitchData;

		/// <summary>
		/// Time the last refresh request was sent. Its default, DateTime.MinValue, lets the first
		/// refresh go out at once, and the response handler sets it back to MinValue.
		/// </summary>
		private DateTime requestedTwitchTokenRefreshTimestamp;

		private TwitchData TwitchData;

		private DBID AccountId;

		private const string PlayerPrefsKeyEnableTwitchStreaming = "EnableTwitchStreaming";

		private bool hasLoggedPublishError;

		public bool IsStreamingEnabled
		{
			// A missing key reads as 1, so streaming is on by default.
			get => PlayerPrefs.GetInt( PlayerPrefsKeyEnableTwitchStreaming, 1 ) != 0;
			set
			{
				PlayerPrefs.SetInt( PlayerPrefsKeyEnableTwitchStreaming, value ? 1 : 0 );

				// Enabling restarts the loop if it had stopped. Disabling does not stop it here;
				// the loop exits at its next streaming check.
				if ( value )
					TryStartUpdate();
			}
		}

		/// <summary>
		/// Sent as the wrapper's version next to the compressed data, so the overlay can tell the
		/// payload format.
		/// </summary>
		private readonly int Version = 2;

		private static TimeSpan UpdateRate = TimeSpan.FromSeconds( 1 );

		/// <summary>
		/// A token within two minutes of expiry is refreshed before it can lapse.
		/// </summary>
		private static TimeSpan AccessTokenExpiryRefreshWindow = TimeSpan.FromMinutes( 2 );

		/// <summary>
		/// Minimum gap between refresh requests while an earlier one has no reply yet.
		/// </summary>
		private static TimeSpan RefreshTwitchTokenTimeout = TimeSpan.FromSeconds( 30 );

		void Start()
		{
			TryStartUpdate();

			// Linking Twitch clears the cached account data, and new player data restarts the loop
			// if it had stopped.
			ClientController.Instance.MessageHandler.Register( EMessage.LinkOAuthProviderBrowserLinked, this.onOAuthLinked );
			ClientController.Instance.MessageHandler.Register( EMessage.GetPlayerData, this.onGetPlayerData );
		}

		private void onOAuthLinked( NetMessage untypedMessage )
		{
			LinkOAuthProviderBrowserLinked_FeCl typedMessage = untypedMessage as LinkOAuthProviderBrowserLinked_FeCl;

			// Reset only drops the cached state; it does not start the loop itself.
			if ( typedMessage != null && typedMessage.OAuthProvider == OAuthProvider.Twitch )
				this.Reset();
		}

		private void onGetPlayerData( NetMessage untypedMessage )
		{
			this.TryStartUpdate();
		}

		private void TryStartUpdate()
		{
			// Starts the loop only when no handle is held, so the three callers never run two
			// loops at once.
			if ( this.DoUpdateCoroutine == null )
				MonoBehaviourUtil.SafeStartCoroutine( this, ref this.DoUpdateCoroutine, this.DoUpdate() );
		}

		/// <summary>
		/// Clearing AccountId makes the next loop pass see a changed account and store it afresh.
		/// Clearing the other two fields forces a new token request.
		/// </summary>
		private void Reset()
		{
			this.AccountId = DBID.Invalid;
			this.TwitchData = null;
			this.requestedTwitchData = false;
		}

		private System.Collections.IEnumerator DoUpdate()
		{
			// Each pass goes through its gates in order, and every early exit waits one UpdateRate
			// before trying again. The gates are player data, account change, valid account,
			// logged-in state, streaming preference, Twitch data and a linked id.
			while ( true )
			{
				PlayerData playerData = ClientController.Instance.PlayerData;

				if ( playerData == null )
				{
					XDebug.LogWarning( "Null player data" );
					yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
					continue;
				}

				// A different account, including the first one seen, drops any token cached for
				// the previous account.
				if ( this.AccountId != playerData.AccountId )
				{
					this.Reset();
					this.AccountId = playerData.AccountId;
				}

				if ( !this.AccountId.IsValid )
				{
					yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
					continue;
				}

				if ( ClientController.Instance.ConnectionState != ConnectionState.LoggedIn )
				{
					yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
					continue;
				}

				// This check comes after the login gates, so while logged out the loop keeps
				// polling even if streaming is off.
				if ( !this.IsStreamingEnabled )
				{
					this.Log( "Stopping TwitchOverlayController.DoUpdate because streaming is disabled." );
					this.DoUpdateCoroutine = null;
					yield break;
				}

				if ( this.TwitchData == null )
				{
					if ( !this.requestedTwitchData )
					{
						// The handler runs when the reply arrives, usually on a later pass. Until
						// then TwitchData stays null and this branch only waits.
						ulong requestIid = ClientController.Instance.RegisterMessageHandler( this, (untypedResponse, callbackContext) =>
						{
							TwitchTokenGetResponse_FeCl typedResponse = untypedResponse as TwitchTokenGetResponse_FeCl;

							if ( typedResponse != null )
								this.TwitchData = new TwitchData( id: typedResponse.Id, login: null, preferredName: null, email: null, accessToken: typedResponse.AccessToken, accessTokenExpiry: DateTime.UtcNow + typedResponse.Expiry, refreshToken: null );
							else
								XDebug.LogWarning( "Unhandled response: {0}", untypedResponse );
						});

						this.requestedTwitchData = true;
						ClientController.Instance.Send( new TwitchTokenGet_ClFe( requestIid ) );
					}

					yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
					continue;
				}

				// An empty id in the server's reply means the account has no Twitch link, so the
				// loop stops until something calls TryStartUpdate again.
				if ( String.IsNullOrEmpty( this.TwitchData.Id ) )
				{
					this.Log( String.Format( "Stopping TwitchOverlayController.DoUpdate account {0} is not linked to twitch", this.AccountId ) );
					this.DoUpdateCoroutine = null;
					yield break;
				}

				// Both conditions must hold. For example, a token that expires in 90 seconds is
				// inside the 2-minute window; the request then goes out and the timestamp blocks
				// repeats for 30 seconds unless a reply resets it first.
				if ( DateTime.UtcNow > this.TwitchData.AccessTokenExpiry - AccessTokenExpiryRefreshWindow &&
				     DateTime.UtcNow > this.requestedTwitchTokenRefreshTimestamp + RefreshTwitchTokenTimeout )
				{
					ulong requestIid = ClientController.Instance.RegisterMessageHandler( this, (untypedResponse, callbackContext) =>
					{
						TwitchTokenGetResponse_FeCl typedResponse = untypedResponse as TwitchTokenGetResponse_FeCl;

						if ( typedResponse != null )
						{
							XDebug.Verify( this.TwitchData.Id == typedResponse.Id );
							this.TwitchData.AccessToken = typedResponse.AccessToken;
							this.TwitchData.AccessTokenExpiry = DateTime.UtcNow + typedResponse.Expiry;
						}
						else
						{
							XDebug.LogWarning( "Unhandled response: {0}", untypedResponse );
						}

						this.requestedTwitchTokenRefreshTimestamp = DateTime.MinValue;
					});

					ClientController.Instance.Send( new TwitchTokenGet_ClFe( requestIid ) );
					// Stamped after Send so the 30-second gate counts from this request.
					this.requestedTwitchTokenRefreshTimestamp = DateTime.UtcNow;
				}

				TwitchOverlayGameState gameState = null;

				UnityEngine.SceneManagement.Scene activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();

				// While story playback runs, an empty combat state is published, so no hotspots
				// are shown.
				if ( GameController.IsInstantiated &&
				     GameController.Instance.StoryController != null &&
				     GameController.Instance.StoryController.IsPlaying )
				{
					gameState = new TwitchOverlayGameState( TwitchOverlayGameStateScene.Combat );
					gameState.entities = new List<TwitchOverlayEntity>();
				}
				else if ( GameController.IsGameValid )
				{
					Camera camera = Camera.main;
					gameState = new TwitchOverlayGameState( TwitchOverlayGameStateScene.Combat );
					gameState.entities = new List<TwitchOverlayEntity>();

					// Scratch buffer reused for every rectangle; each add call reads it before the
					// next fill.
					Vector3[] corners = new Vector3[ 4 ];

					Player localPlayer = GameController.Instance.LocalPlayer;

					foreach ( Player player in GameController.Instance.Players )
					{
						PathObject pathObject = player.Path;

						if ( pathObject != null &&
						     pathObject.HasCard &&
						     pathObject.GetGetWorldCorners( corners, camera ) )
						{
							this.addRectCardEntity( gameState, corners, pathObject, camera );
						}

						PathIcon pathIcon = player?.Portrait?.pathIcon;

						if ( pathIcon != null )
						{
							RectTransform rectTransform = pathIcon.PointerHitRect;

							if ( XDebug.Verify( rectTransform != null ) )
							{
								rectTransform.GetWorldCorners( corners );
								this.addRectCardEntity( gameState, corners, pathObject, camera );
							}
						}

						// Power
						PowerObject powerObject = player.Power;

						if ( powerObject != null && powerObject.HasCard )
						{
							RectTransform rectTransform = powerObject.PointerHitRect;

							if ( XDebug.Verify( rectTransform != null ) )
							{
								rectTransform.GetWorldCorners( corners );
								this.addRectCardEntity( gameState, corners, powerObject, camera );
							}
						}

						// Hand slots may hold a Placeholder instead of a Card, in which case the
						// placeholder's card is used.
						for ( int ci = 0; ci < player.Hand.transform.childCount; ci++ )
						{
							Transform cardTransform = player.Hand.transform.GetChild( ci );
							Card card;
							Placeholder placeholder = cardTransform.gameObject.GetComponent< Placeholder >();

							if ( placeholder != null )
								card = placeholder.card as Card;
							else
								card = cardTransform.gameObject.GetComponent< Card >();

							if ( card != null )
							{
								// With a local player, a card is shown only if that player can see
								// the owner's hidden info and the card is revealed to them.
								// Without one, the card must be revealed to all.
								if ( ( localPlayer != null && localPlayer.CanSeeHiddenInfoFrom( player.Index ) && card.IsRevealed( localPlayer ) ) ||
								     ( localPlayer == null && card.IsRevealedToAll( GameController.Instance.SGame ) ) )
								{
									Vector3 position;
									Vector3 scale;
									Quaternion rotation;
									// Position comes from the hand layout for slot ci, not from
									// the card's current transform.
									player.Hand.GetPositionInHand( ci, out position, out rotation, out scale, false, true );

									var viewSpacePosition = camera.WorldToViewportPoint( position );

									var cardSize = card.Collider.size;
									// Size is the collider's half-extents projected to viewport
									// units; see GetCardSize.
									var cardPos = this.GetCardSize( position, rotation, scale, cardSize, camera );
									CardData cardData = card.CardDataOrStealthCardData;

									var twitchCard = new TwitchOverlayEntity( TwitchOverlayHotspotType.Card, card.Iid, cardData.guid,
									 viewSpacePosition, cardPos )
									{
										tooltips = this.GetTooltips( cardData, card.Energy )
									};

									gameState.entities.Add( twitchCard );
								}
							}
						}

						foreach ( PlayerModifier playerModifier in player.PlayerModifiers )
						{
							if ( playerModifier != null && playerModifier.HasCard )
							{
								RectTransform rectTransform = playerModifier.PointerHitRect;

								if ( XDebug.Verify( rectTransform != null ) )
								{
									rectTransform.GetWorldCorners( corners );

									this.addRectCardEntity( gameState, corners, playerModifier, camera );
								}
							}
						}

						// Boneyard
						if ( player.Graveyard.CardCount > 0 )
						{
							RectTransform rectTransform = player.Graveyard.PointerHitRect;

							if ( XDebug.Verify( rectTransform != null ) )
							{
								rectTransform.GetWorldCorners( corners );
								TwitchOverlayEntity boneyardEntity = this.addRectEntity( gameState, corners, player.Graveyard, TwitchOverlayHotspotType.Boneyard, camera );
								boneyardEntity.subentities = new List< TwitchOverlayContainedEntity >();
								this.addContainedCards( boneyardEntity.subentities, player.Graveyard.Cards );
							}
						}

						// Deck
						if ( player.Library.KnownCount > 0 )
						{
							RectTransform rectTransform = player.Library.PointerHitRect;

							if ( XDebug.Verify( rectTransform != null ) )
							{
								rectTransform.GetWorldCorners( corners );
								TwitchOverlayEntity deckEntity = this.addRectEntity( gameState, corners, player.Library, TwitchOverlayHotspotType.Deck, camera );
								deckEntity.subentities = new List< TwitchOverlayContainedEntity >();
								this.addContainedCards( deckEntity.subentities, player.Library.KnownCards );
							}
						}
					} // For each player

					foreach ( Team team in GameController.Instance.Teams )
					{
						for ( int laneIndex = 0; laneIndex < team.Lanes.Count; laneIndex++ )
						{
							Lane lane = team.Lanes.Get( laneIndex );

							if ( XDebug.Verify( lane != null ) )
							{
								RectTransform rectTransform = lane.PointerHitRect;

								if ( XDebug.Verify( rectTransform != null ) )
								{
									// Split the lane into creature and enchantment halves for adding as entities.
									rectTransform.GetWorldCorners( corners );

									Creature creature = team.Lanes.GetCreature( laneIndex );
									LaneEnchantment enchantment = team.Lanes.GetEnchantment( laneIndex );

									bool hasValidCreature = ( creature != null && creature.HasCard );
									bool hasValidEnchantment = ( enchantment != null && enchantment.HasCard );

									// RectTransform corners run bottom-left, top-left, top-right,
									// bottom-right. The creature takes the top half, from the side
									// midpoints up, and the enchantment takes the bottom half.
									if ( hasValidCreature && hasValidEnchantment )
									{
										Vector3[] creatureCorners =
										{
											( corners[ 0 ] + corners[ 1 ] ) * 0.5f,
											corners[ 1 ],
											corners[ 2 ],
											( corners[ 2 ] + corners[ 3 ] ) * 0.5f
										};

										Vector3[] enchantmentCorners =
										{
											corners[ 0 ],
											( corners[ 0 ] + corners[ 1 ] ) * 0.5f,
											( corners[ 2 ] + corners[ 3 ] ) * 0.5f,
											corners[ 3 ]
										};

										this.addRectEntity( gameState, creatureCorners, creature.Iid, creature.CardDataOrStealthCardData, creature.Energy, TwitchOverlayHotspotType.Card, camera );
										this.addRectCardEntity( gameState, enchantmentCorners, enchantment, camera );
									}
									else if ( hasValidCreature )
									{
										// With one occupant, it takes the whole lane rectangle.
										this.addRectEntity( gameState, corners, creature.Iid, creature.CardDataOrStealthCardData, creature.Energy, TwitchOverlayHotspotType.Card, camera );
									}
									else if ( hasValidEnchantment )
									{
										this.addRectCardEntity( gameState, corners, enchantment, camera );
									}
								}
							}
						}
					} // For each team
				} // If game, not story
				else if ( XString.EqualsIgnoreCase( "MainMenu2", activeScene.name ) )
				{
					gameState = new TwitchOverlayGameState( TwitchOverlayGameStateScene.MainMenu );
				}

				if ( gameState != null )
				{
					GameSettings gameSettings = ClientController.Instance.GameSettings;
					string baseUrl = gameSettings.TwitchOverlayPubSubUrlBase;
					string url = HttpUtil.JoinPath( baseUrl, $"extensions/message/{this.TwitchData.Id}" );
					var request = new UnityWebRequest( url, UnityWebRequest.kHttpVerbPOST );
					// Payload chain: game state JSON with enum names, then UTF-8, then gzip, then
					// base64, then version wrapper JSON, then PubSub message JSON, then the POST
					// body.
					string gameStateStr = Json.Write( gameState, Json.OptionFlags.WriteEnumsAsStrings, Int32.MaxValue );
					var gzipStream = new MemoryStream();

					// The gzip stream must be disposed before the buffer is read so its last block
					// is written. leaveOpen keeps the MemoryStream usable afterwards.
					using ( var zipper = new GZipStream( gzipStream, CompressionMode.Compress, leaveOpen: true ) )
					{
						byte[] bytes = Encoding.UTF8.GetBytes( gameStateStr );
						zipper.Write( bytes, 0, bytes.Length );
					}

					// GetBuffer can return more bytes than were written, so only Length bytes are
					// encoded.
					string gameDataStr = Convert.ToBase64String( gzipStream.GetBuffer(), 0, (int) gzipStream.Length );

					var payload = new TwitchOverlayGameStateWrapper( version: this.Version, data: gameDataStr );

					var pubsubRequest = new TwitchPubSubMessage( message: Json.Write( payload, Json.OptionFlags.None, Int32.MaxValue ),
						targets: new [] { TwitchPubSubMessageTarget.broadcast } );

					string requestBodyStr = Json.Write( pubsubRequest, Json.OptionFlags.WriteEnumsAsStrings, Int32.MaxValue );
					this.Log( "Http " + request.method + " " + request.url + " body: " + requestBodyStr );
					byte[] bodyRaw = Encoding.UTF8.GetBytes( requestBodyStr );
					using ( var uploadHandler = new UploadHandlerRaw( bodyRaw ) )
					using ( var downloadHandler = new DownloadHandlerBuffer() )
					{
						uploadHandler.contentType = "application/json";
						request.uploadHandler = uploadHandler;
						request.downloadHandler = downloadHandler;

						string accessToken = this.TwitchData.AccessToken;

						request.SetRequestHeader( "Content-Type", "application/json" );
						request.SetRequestHeader( "Client-Id", gameSettings.TwitchOverlayOAuthClientId );
						request.SetRequestHeader( "Authorization", $"Bearer {accessToken}" );

						// Get rid of the "Expect: 100-continue" header added by Unity
						request.chunkedTransfer = false;

						var requestSendOperation = request.SendWebRequest();

						// Always wait at least one update interval per request
						// to avoid sending too many PubSub messages.
						yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
						// The send began before the wait, so each pass takes at least one second,
						// or longer if the request is slower.
						yield return requestSendOperation;

						// Network and HTTP errors are only logged; the loop goes on and posts the
						// next snapshot.
						if ( request.isNetworkError )
						{
							this.LogPublishError( "Failed to http " + request.method + " to " + request.url + " body: " + requestBodyStr + ": Network error" );
						}
						else
						{
							string responseBody = downloadHandler.text;

							if ( request.isHttpError )
							{
								this.LogPublishError( $"Failed to http {request.method} to {request.url} body: {requestBodyStr}, status: {request.responseCode} response body: {responseBody}" );
							}
							else
							{
								this.Log( $"Successfully http {request.method} to {request.url} body: {requestBodyStr}, status: {request.responseCode} response body: {responseBody}" );
							}
						}
					}
				}
				else
				{
					// Nothing to publish for this scene, so just wait one interval.
					yield return new WaitForSecondsRealtime( (float) UpdateRate.TotalSeconds );
				}
			} // While (true)
		}

		/// <summary>
		/// Returns null when cardData is null or no tooltip was added. One guid set is shared by
		/// keywords and abilities, so an ability that is also a keyword appears once.
		/// </summary>
		private List< TwitchOverlayTooltip > GetTooltips( CardData carddata, int energy )
		{
			List< TwitchOverlayTooltip > tooltips = null;

			if ( carddata != null )
			{
				// A negative energy, such as the -1 fallback from addRectEntity, suppresses the
				// Energy tooltip.
				if ( carddata.HasEnergy && energy >= 0 )
					XList.GetAndCreateIfNull( ref tooltips ).Add( new TwitchOverlayTooltip( "Energy", "EnergyTooltip" ) );

				var createdGuids = new HashSet< GUID >();

				CardEffectFlagSet allFlags = carddata.EffectFlags;

				// Keywords
				foreach ( CardEffect.KeywordData ability in CardEffect.KeywordList )
				{
					// A keyword matches when its first effect shares any flag with the card.
					// Keywords whose effect has no flags are skipped, since they could never
					// match.
					CardEffectFlagSet abilityFlags = ability.data.effects[ 0 ].Effect.Flags;

					if ( abilityFlags == CardEffectFlagSet.None )
						continue;

					if ( ( allFlags & abilityFlags ).HasAnyFlags )
					{
						string[] values = null;

						CardEffect.EffectCache cacheIndex = ability.data.effects[ 0 ].Effect.CacheIndex;

						if ( cacheIndex != CardEffect.EffectCache.None )
						{
							int value = carddata.GetEffectCacheValue( cacheIndex );

							// A cached value of 0 gives no value argument, and the tooltip is
							// built with values null.
							if ( value != 0 )
								values = new[] { value.ToString() };
						}

						this.createTooltip( ref tooltips, createdGuids, CardTooltipCollection.CreateDummyAbility( ability.data, values ) );
					}
				}

				// Abilities
				foreach ( SCardAbility ability in carddata.Abilities )
				{
					if ( ability.IsAlive )
						this.createTooltip( ref tooltips, createdGuids, ability );
				}
			}

			return tooltips;
		}

		private void createTooltip( ref List< TwitchOverlayTooltip > result, HashSet< GUID > createdGuids, SCardAbility ability )
		{
			// The guid is marked before building, so tooltip additions that point back to this
			// ability do not add it again.
			if ( !createdGuids.Contains( ability.Data.guid ) )
			{
				createdGuids.Add( ability.Data.guid );
				this.createAndAddAbilityTooltip( ref result, ability );

				if ( ability.Data.IsAwaken )
				{
					CardAbilityData awakenAbility = CardAbilityDatabase.Instance.Awaken;

					if ( XDebug.Verify( awakenAbility != null ) )
					{
						// Marking the Awaken guid stops a later Awaken ability or addition from
						// adding a second copy.
						createdGuids.Add( awakenAbility.guid );
						this.createAndAddAbilityTooltip( ref result, CardTooltipCollection.CreateDummyAbility( awakenAbility, null ) );
					}
				}

				if ( ability.Data.tooltipAdditionGuids != null )
				{
					foreach ( CardAbilityData.TooltipAdditionGuid tooltipAdditionGuid in ability.Data.tooltipAdditionGuids )
					{
						if ( !createdGuids.Contains( tooltipAdditionGuid.Guid ) )
						{
							// The guid is marked even when the lookup fails, so each missing
							// addition logs one warning per GetTooltips call.
							createdGuids.Add( tooltipAdditionGuid.Guid );

							if ( CardAbilityDatabase.Instance.byguid.TryGetValue( tooltipAdditionGuid.Guid, out CardAbilityData tooltipAddition ) )
							{
								this.createAndAddAbilityTooltip( ref result, CardTooltipCollection.CreateDummyAbility( tooltipAddition, tooltipAdditionGuid.Values ) );
							}
							else
							{
								XDebug.LogWarning( "In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipAdditionGuid.Guid );
							}
						}
					}
				}
			}
		}

		private void createAndAddAbilityTooltip( ref List< TwitchOverlayTooltip > result, SCardAbility ability )
		{
			// Abilities with no tooltip text produce nothing, though their guid stays marked by
			// the caller.
			if ( String.IsNullOrEmpty( ability.Data.tooltip ) )
				return;

			string[] values = null;

			if ( ability.Values != null &&
			     ability.Values.Length > 0 )
			{
				// Each value is evaluated against a fresh, empty activation context, not a live
				// game one.
				var context = new SActivationContext();
				values = new string[ ability.Values.Length ];

				for ( var i = 0; i < ability.Values.Length; ++i )
				{
					try
					{
						values[ i ] = ability.Values[ i ].EvaluateLong( ref context ).ToString();
					}
					catch
					{
						// A failed evaluation yields an empty string, so each index still lines up
						// with its value.
						values[ i ] = string.Empty;
					}
				}
			}

			XList.GetAndCreateIfNull( ref result ).Add( new TwitchOverlayTooltip( ability.Data.name, ability.Data.tooltip, values ) );
		}

		/// <summary>
		/// Projects the four corners of a box with half-extents sz, rotated by rot around pos, to
		/// the viewport. Width averages the +x minus -x spans: corners 0 and 1 against 2 and 3.
		/// Height averages the +y minus -y spans: corners 0 and 2 against 1 and 3. For example, x
		/// values of 0.6 and 0.6 against 0.4 and 0.4 give width 0.2.
		/// </summary>
		private Vector2 GetCardSize( Vector3 pos, Quaternion rot, Vector3 sca, Vector3 size, Camera camera )
		{
			Vector3 sz = size * 0.5f;

			var corners = new[]
			{
				camera.WorldToViewportPoint( pos + rot * new Vector3( sz.x, sz.y ) ),
				camera.WorldToViewportPoint( pos + rot * new Vector3( sz.x, -sz.y ) ),
				camera.WorldToViewportPoint( pos + rot * new Vector3( -sz.x, sz.y ) ),
				camera.WorldToViewportPoint( pos + rot * new Vector3( -sz.x, -sz.y ) ),
			};

			return new Vector2( ( corners[ 0 ].x + corners[ 1 ].x - ( corners[ 2 ].x + corners[ 3 ].x ) ) * 0.5f,
				( corners[ 0 ].y + corners[ 2 ].y - ( corners[ 1 ].y + corners[ 3 ].y ) ) * 0.5f );
		}

		private Vector2 GetRectWorldPosToViewport( Vector3[] corners, Camera camera )
		{
			// Centre is the mean of the four world corners, projected once.
			Vector3 pos = ( corners[ 0 ] + corners[ 1 ] + corners[ 2 ] + corners[ 3 ] ) * 0.25f;
			return camera.WorldToViewportPoint( pos );
		}

		/// <summary>
		/// Expects RectTransform corner order: bottom-left, top-left, top-right, bottom-right.
		/// Width averages the bottom and top edges (3−0, 2−1), and height averages the left and
		/// right edges (1−0, 2−3). For example, viewport x values of 0.1, 0.1, 0.3 and 0.3 give
		/// width 0.2.
		/// </summary>
		private Vector2 GetRectWorldSizeToViewport( Vector3[] corners, Camera camera )
		{
			var viewportCorners = new[] { camera.WorldToViewportPoint( corners[ 0 ] ), camera.WorldToViewportPoint( corners[ 1 ] ), camera.WorldToViewportPoint( corners[ 2 ] ), camera.WorldToViewportPoint( corners[ 3 ]) };
			return new Vector2( (viewportCorners[ 3 ].x - viewportCorners[ 0 ].x + ( viewportCorners[ 2 ].x - viewportCorners[ 1 ].x )) * 0.5f,
				(viewportCorners[ 1 ].y - viewportCorners[ 0 ].y + ( viewportCorners[ 2 ].y - viewportCorners[ 3 ].y ) ) * 0.5f );
		}

		private TwitchOverlayEntity addRectCardEntity( TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, Camera camera )
		{
			return this.addRectEntity( gs, corners, entity, TwitchOverlayHotspotType.Card, camera );
		}

		private TwitchOverlayEntity addRectEntity( TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, TwitchOverlayHotspotType type, Camera camera )
		{
			// Energy comes from the live card if there is one, else from the card data, else -1,
			// which GetTooltips treats as no energy.
			int energy = entity?.Card?.Energy ?? entity?.CardData?.Energy ?? -1;
			// entity must not be null: Iid is read here without a check.
			return this.addRectEntity( gs, corners, entity.Iid, entity.CardData, energy, type, camera );
		}

		private TwitchOverlayEntity addRectEntity( TwitchOverlayGameState gs, Vector3[] corners, IID iid, CardData cardData, int energy, TwitchOverlayHotspotType type, Camera camera )
		{
			Vector2 pos = this.GetRectWorldPosToViewport( corners, camera );
			Vector2 size = this.GetRectWorldSizeToViewport( corners, camera );
			var entity = new TwitchOverlayEntity( type, iid, (cardData != null ? cardData.guid : GUID.Invalid), pos, size );

			entity.tooltips = this.GetTooltips( cardData, energy );

			gs.entities.Add( entity );
			return entity;
		}

		private void addContainedCards( List< TwitchOverlayContainedEntity > container, IEnumerable< Card > containedCards )
		{
			foreach ( Card c in containedCards )
			{
				// Contained cards carry no rectangle, only identity and tooltips.
				var te = new TwitchOverlayContainedEntity( c.Iid, c.CardGuid );
				te.tooltips = this.GetTooltips( c.CardData, c.Energy );

				container.Add( te );
			}
		}

		private void LogPublishError( string message )
		{
			// Only the first publish failure in the object's lifetime is a warning; later ones go
			// to the plain log, because the flag is never cleared.
			if ( !this.hasLoggedPublishError )
			{
				this.hasLoggedPublishError = true;

				this.LogWarning( message );

				return;
			}

			XDebug.Log( message );
		}

		private void Log( string message )
		{
			if ( this.DebugTrace )
				XDebug.Log( message );
		}

		private void LogWarning( string message )
		{
			XDebug.LogWarning( message );
		}
	}
} // namespace BrisaTec.Ccg
