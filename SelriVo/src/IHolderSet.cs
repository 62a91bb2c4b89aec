/*
 * Declares a check for whether any holders exist and whether a given body object is one of them.
 */
using UnityEngine;

namespace SelriVo
{
    internal interface IHolderSet
    {
        bool HasHolders { get; }

        bool Holds(GameObject body);
    }
}
