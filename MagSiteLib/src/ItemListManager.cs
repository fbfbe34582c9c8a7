/*
 * Reset takes no action, so calling it has no effect.
 */
namespace MagSiteLib
{
    public class ItemListManager
    {
        public static void Reset()
        {

        }

    }
}
