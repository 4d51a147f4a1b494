/*
 * Which card container layer is meant; Both is 3, the Visual bit and the Logical bit together.
 */
namespace BrisaTec.Ccg
{
  [System.Flags]
  public enum ContainerFlags
  {
    Visual = 0x00000001,
    Logical = 0x00000002,
    Both = Visual | Logical,
  }
}
