/*
 * Graphics setting levels for anisotropic filtering and MSAA, with zero meaning disabled.
 */
namespace BrisaTec.Ccg
{
  public enum AnisoLevelT
  {
    Disabled = 0,
    PerTexture,
    ForceOn,
  }

  public enum AntiAliasLevelT
  {
    Disabled = 0,
    MSAAx2,
    MSAAx4,
  }
}
