/*
 * Answers tag and effect-flag queries for any ISEntity by dispatching on its ActionTargetType, and
 * converts entity sequences to ActionTarget arrays.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public static class ISEntityExtensions {

    /// <summary>
    /// An entity with no target type, or a card without an SCard, matches only null or empty tags;
    /// the latter is checked with MoveNext instead of a full count.
    /// </summary>
    public static bool HasTags(this ISEntity entity, IEnumerable<string> tags) {
      switch (entity.ActionTargetType) {
        case ActionTarget.Type.None:
          return tags == null || tags.Count() == 0;

        case ActionTarget.Type.Player:
          return tags == null || (entity as SPlayer).Tags.IsSupersetOf(tags);

        case ActionTarget.Type.LibraryCard:
          return TagCollection.HasTags(entity.CardData.TagCache, tags);

        default:
          var scard = entity.SCard;
          if (scard != null) {
            return scard.HasTags(tags);
          } else {
            return tags == null || !tags.GetEnumerator().MoveNext();
          }
      }
    }

    public static bool HasTag(this ISEntity entity, string tag) {
      switch (entity.ActionTargetType) {
        case ActionTarget.Type.None:
          return false;

        case ActionTarget.Type.Player:
          return (entity as SPlayer)?.Tags?.Contains(tag) == true;

        default:
          return (entity.SCard as SCard)?.Tags?.Contains(tag) == true;
      }
    }

    /// <summary>
    /// An empty sequence yields a one-element array holding ActionTarget.None, not an empty array.
    /// The sequence is enumerated twice, once to count and once to fill.
    /// </summary>
    public static ActionTarget[] ToActionTargetArray(this IEnumerable<ISEntity> entities) {
      if (entities == null) {
        return null;
      }

      var count = entities.Count();
      if (count == 0) {
        return new[] { ActionTarget.None };
      }
      
      var array = new ActionTarget[count];
      int index = 0;
      foreach (var entity in entities) {
        array[index++] = entity.BuildActionTarget();
      }

      return array;
    }

    /// <summary>
    /// Every requested bit must be present, so asking for two flags when the entity has only one
    /// gives false; an entity without CardData also gives false.
    /// </summary>
    public static bool HasEffectFlag(this ISEntity sentity, CardEffectFlagSet flags) {
      var cardData = sentity.CardData;
      return (cardData != null) && (sentity.Abilities.GetEffectFlags(cardData) & flags) == flags;
    }

    public static bool HasEffectFlag(this ISEntity sentity, CardEffectFlag flag) {
      return HasEffectFlag(sentity, new CardEffectFlagSet(flag));
    }
  }
}
