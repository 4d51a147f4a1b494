/*
 * Crucible event kinds and map node data; each node lists the nodes it connects to, so the nodes
 * form a graph.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{

  public enum CrucibleEventType
  {
    Gold = 0,
    Chest = 1,
    OneOf = 2,
    AllOf = 3
  }

  public struct CrucibleNodeData
  {
    public int Id;
    public float PositionX;
    public float PositionY;
    public string Mob;
    public List<CrucibleNodeData> Connections;
  }
}
