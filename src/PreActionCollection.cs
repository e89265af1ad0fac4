/*
 * Defines the Split and Merge pre-action kinds and a list of PreActionBase items whose Add returns
 * the new item's index.
 */
using System.Collections;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public enum PreActionTypes
    {
        Split,
        Merge
    }

    public class PreActionCollection : CollectionBase
    {
        public PreActionCollection()
        {
        }

        public int Add(PreActionBase preAction)
        {
            return List.Add(preAction);
        }
    }
}
