/*
 * Build version constants; because they are const, their values are inlined into any code that
 * reads them.
 */
namespace BrisaTec.Ccg
{
  public static class CCGVersion
  {
    public const string Text = "0.16.1.18";
    public const string Branch = "v16.1";
    public const int BuildNumber = 18;
    public const int Revision = 14537;
  }
}
