// Stand-in for the game's trade goods (Assembly-CSharp): Good, the component of an item that is
// cargo to buy and sell at the ports. The crate of this small world is one: a crate of the
// markets' first good.
using UnityEngine;

public class Good : MonoBehaviour
{
    /// <summary>Which good the item is: its index in the markets' stock.</summary>
    public int goodIndex;
}
