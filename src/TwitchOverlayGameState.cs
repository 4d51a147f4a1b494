/*
 * Data classes describing game state for a Twitch overlay. They cover a versioned wrapper around a
 * data string, a scene holding a list of entities, and tooltips with a title, a description and
 * value strings. They also cover contained entities carrying an IID, a GUID and their tooltips.
 * Fields are public, and several classes keep a private parameterless constructor alongside the
 * public one.
 */
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  internal class TwitchOverlayGameStateWrapper
  {
    public int version;
    public string data;

    private TwitchOverlayGameStateWrapper()
    {
    }

    public TwitchOverlayGameStateWrapper(int version, string data)
    {
      this.version = version;
      this.data = data;
    }
  }

  internal class TwitchOverlayGameState
  {
    public TwitchOverlayGameStateScene scene;
    public List<TwitchOverlayEntity> entities;

    private TwitchOverlayGameState()
    {
    }

    public TwitchOverlayGameState(TwitchOverlayGameStateScene scene)
    {
      // Only the scene is set; entities stays null until assigned.
      this.scene = scene;
    }
  }

  internal class TwitchOverlayTooltip
  {
    public string title;
    public string description;
    public string[] values;

    /// <summary>
    /// values takes any number of extra strings, and with none it is an empty array.
    /// </summary>
    public TwitchOverlayTooltip(string title, string description, params string[] values)
    {
      this.title = title;
      this.description = description;
      this.values = values;
    }
  }

  internal class TwitchOverlayContainedEntity
  {
    public IID iid;
    public GUID guid;
    public List<TwitchOverlayTooltip> tooltips;

    private TwitchOverlayContainedEntity()
    {
    }

    public TwitchOverlayContainedEntity(IID iid, GUID guid)
    {
      this.iid = iid;
      this.guid = guid;
    }
  }
}
