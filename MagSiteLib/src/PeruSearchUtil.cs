/*
 * Returns the index list stored in the assembly's resources.
 */
namespace MagSiteLib {
  public static class PeruSearchUtil {
    public static string GetPeruSearchIndexes ()
    {
      return Properties.Resources.PeruSearchIndexList;
    }
  }
}
