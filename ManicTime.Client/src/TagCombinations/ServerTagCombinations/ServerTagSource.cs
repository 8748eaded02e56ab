/*
 * Exposes a fixed list id of 1 through a static field; instances carry no state.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagSource
    {
        public ServerTagSource()
        {
        }

        public static readonly int TagCombinationListId = 1;
    }
}
