// Stand-in for the game's trade goods (Assembly-CSharp): Good, the component of an item that is
// cargo to buy and sell at the ports. The items of this small world are not goods.
using UnityEngine;

public class Good : MonoBehaviour
{
}
